using System;

namespace ThermoFisher.oapcli
{
    /// <summary>
    /// Represents a general data file. 
    /// </summary>
    unsafe public abstract class DataFile : IDisposable
    {
        // ----------  Attributes  ----------
        /// <summary>
        /// Pointer to the analysis header.
        /// </summary>
        protected _analysis_header *anal_header;

        // ----------  Methods  ----------

        /// <summary>
        /// Opens the file for access.
        /// </summary>
        /// <param name="name">The name of the file.</param>
        /// <param name="mode">The access mode.</param>
        public abstract bool Open(sbyte *name, FileMode mode);

        /// <summary>
        /// Closes the file.
        /// </summary>
        public abstract bool Close();

        /// <summary>
        /// Tests whether or not the file has been opened.
        /// </summary>
        /// <param name="mode">The access mode.</param>
        public abstract bool IsOpen(FileMode mode);

        /// <summary>
        /// Returns a pointer to the scan header for a given scan position.
        /// </summary>
        /// <param name="pos">The scan position.</param>
        /// <returns>A pointer to the scan header.</returns>
        public abstract _oap_scan_header* GetScanHeader(int pos);

        /// <summary>
        /// Returns the scan at a given position.
        /// </summary>
        /// <param name="pos">The scan position.</param>
        /// <returns>A pointer to the Scan.</returns>
        public abstract Scan GetScan(int pos);

        /// <summary>
        /// Replaces the analysis header.
        /// </summary>
        /// <param name="header">The new analysis header.</param>
        public abstract bool SetAnalysisHeader(_analysis_header* header);

        /// <summary>
        /// Fills an analysis header.
        /// </summary>
        /// <param name="header">The analysis header to fill.</param>
        public abstract bool FillAnalysisHeader(analysis* header);

        /// <summary>
        /// Writes a scan.
        /// </summary>
        /// <param name="scan">The scan.</param>
        public abstract int SetScan(Scan scan);

        /// <summary>
        /// Writes an instrument analysis header.
        /// </summary>
        /// <param name="header">Pointer to the instrument analysis header.</param>
        public abstract bool WriteInstAnalysisHeader(void* header);

        /// <summary>
        /// Writes an instrument scan header.
        /// </summary>
        /// <param name="header">Pointer to the instrument scan header.</param>
        public abstract bool WriteInstScanHeader(void* header);

        /// <summary>
        /// Writes a block of instrument data.
        /// </summary>
        /// <param name="data_block">Pointer to the data block.</param>
        /// <param name="data_size">The size of the data block.</param>
        /// <param name="pkt_type">The packet type.</param>
        public abstract bool WriteInstData(void* data_block, int data_size, int pkt_type);

        /// <summary>
        /// Writes an instrument log entry.
        /// </summary>
        /// <param name="log_entry">Pointer to the instrument log entry.</param>
        public abstract bool WriteInstLog(void* log_entry);

        /// <summary>
        /// Returns the analysis header.
        /// </summary>
        /// <returns>A pointer to the analysis header.</returns>
        public virtual _analysis_header* GetAnalysisHeader()
        {
            // The header stays owned by this file and is deleted on Dispose. Callers must not
            // delete it or use it after the file is disposed.
            return anal_header;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DataFile()
        {
            // The header starts null so Dispose can tell whether one was ever read.
            anal_header = null;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DataFile(sbyte *name, FileMode mode)
        {
            anal_header = null;
        }

        /// <summary>
        /// Destructor 
        /// </summary>
        private void _DataFile()
        {
            if (anal_header != null)
                NativeMethods.delete(anal_header);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The header is freed only on the disposing path. A call with disposing false frees
            // nothing.
            if (disposing)
            {
                // The header came from the native allocator, so it is released with
                // NativeMethods.delete and not left to the garbage collector, and cleared so that
                // a second Dispose frees nothing.
                if (anal_header != null)
                    NativeMethods.delete(anal_header);
                anal_header = null;
            }
        }

        /// <summary>
        /// Releases the data file.
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed once native memory has been released explicitly.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
