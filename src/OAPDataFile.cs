using System;
using System.Linq;

namespace ThermoFisher.oapcli
{
    /// <summary>
    /// Represents a data file of type OAPDataFile.
    /// </summary>
    unsafe public partial class OAPDataFile : DataFile
    {
        // -------- Attributes --------
        /// <summary>
        /// The analysis header.
        /// </summary>
        private analysis *analysis_header;

        /// <summary>
        /// The file.
        /// </summary>
        protected oap_file *oap_file;

        /// <summary>
        /// The access mode.
        /// </summary>
        protected FileMode file_access;

        /// <summary>
        /// The current scan.
        /// </summary>
        protected spectrum *curr_scan;

        /// <summary>
        /// Boolean; notes whether or not this is the first scan.
        /// </summary>
        protected bool first_scan;

        // -------- Destructor --------

        private void _DataFileOap()
        {
            analysis *tmp;
            // Releases the native handle and the private analysis record. The inherited
            // anal_header is not touched here, because DataFile.Dispose frees that.
            if (oap_file != null)
            {
                NativeMethods.oap_close(oap_file);
            }
            /* if this happens to be the same header we got from the analysis constructor there is a danger
            of getting a double free.
            */
            tmp = this.analysis_header;
            if (tmp != null)
            {
                NativeMethods.delete((void *)this.analysis_header);
                this.analysis_header = null;
            }
        }

        // -------- Methods --------

        /// <summary>
        /// Opens the file for access.
        /// </summary>
        /// <param name="name">The name of the file.</param>
        /// <param name="access_mode">The access mode.</param>
        public override bool Open(sbyte *name ,FileMode access_mode )
        {
            sbyte *tmp;
            // Reusing this object for another file closes the previous native handle first.
            if(this.oap_file != null)
                {
                    NativeMethods.oap_close(this.oap_file);
                }
            if(name != null)
                {
                    /* some functions need the string to remain valid while using it */
                    tmp = NativeMethods._strdup(name);
                    // Only a new file resets the scan-writing state: first_scan is raised and no
                    // current scan is held.
                    if(access_mode == FileMode.OAP_NEW)
                        {
                            this.oap_file = NativeMethods.oap_open(tmp,49152u);
                            this.first_scan = true;
                            this.curr_scan = null;
                        }
                    else
                        {
                            this.oap_file = NativeMethods.oap_open(tmp,8192u);
                        }
                    NativeMethods.free((void*)tmp);
	            }

            // A failed open returns before file_access and anal_header are changed.
            if (this.oap_file == null)
                return false;

            file_access = access_mode;
            /* try to read an anal header */
            anal_header = ReadAnalysisHeader ();
            return true;
        }

        /// <summary>
        /// Closes the data file.
        /// </summary>
        public override bool Close()
        {
            int open_result = 1; /* assume that we haven't opened the file */

            if (oap_file != null)
            {
                // The header strings and struct are freed only when a handle was open, but
                // anal_header is cleared either way.
                open_result = NativeMethods.oap_close (oap_file);
                /* Delete the analysis header */
                this.anal_header = DeleteAnalysisHeader(anal_header);
            }
            /* make sure the analysis header is gone */
            this.anal_header = null;
            this.oap_file = null;

            return ((open_result == 0) ? 0 : 1) == 1;
        }

        /// <summary>
        /// Tests whether or not the file is open.
        /// </summary>
        /// <param name="mode">The access mode.</param>
        public override bool IsOpen(FileMode mode)
        {
            // Analysis.Open passes OAP_NONE, where this reduces to whether a native handle is
            // held. Any other mode reports true.
            if (oap_file == null && mode == FileMode.OAP_NONE)
                return false;
            return true;
        }

        /// <summary>
        /// Deletes the analysis header.
        /// </summary>
        /// <param name="pAnalHeader">Pointer to the analysis header.</param>
        public _analysis_header* DeleteAnalysisHeader(_analysis_header *pAnalHeader) 
 	    {
            // Each string field is freed before the struct itself, since the fields cannot be read
            // once the struct is deleted, and zero fields are skipped. Returns null so callers can
            // clear their pointer in one assignment. A null argument also returns null.
            if (pAnalHeader != null)
            {
                uint auiStringPointerAddresses;
                auiStringPointerAddresses = pAnalHeader->analysis_file_name;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->analysis_format;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->instrument_model;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->instrument_software_version;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->_Reserved2;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->_Reserved3;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->_Reserved4;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->_Reserved5;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->_Reserved6;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);
                auiStringPointerAddresses = pAnalHeader->_Reserved7;
                if (auiStringPointerAddresses != 0)
                    NativeMethods.free(auiStringPointerAddresses);

                NativeMethods.delete((void *)pAnalHeader);
                pAnalHeader = null;
            }
            return pAnalHeader;
        }

        /// <summary>
        /// Tests whether a header contains an OAP (m/z, intensity) centroid list.
        /// </summary>
        /// <param name="pHeader">Pointer to a spectrum.</param>
        /// <returns>0 if the header contains an OAP centroid list, 1 otherwise.</returns>
        public static int IsOAPCentroid(spectrum *pHeader)
        {
            // The result is inverted: 0 means a centroid list. All four tests must hold:
            // packet_type bit 64 set and bit 16 clear, analyzer bit 64 clear, and ionization_mode
            // not 1. Example: packet_type 0x40 qualifies, 0x50 does not. pHeader must be non-null.
            Byte tmPacketType = pHeader->packet_type;
            if ((tmPacketType & 64) != 0 && (pHeader->analyzer & 64) == 0 &&
                (tmPacketType & 16) == 0 && pHeader->ionization_mode != 1)
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Writes an instrument log entry to the data file.
        /// </summary>
        /// <param name="log_entry">Pointer to the instrument log entry.</param>
        public override bool WriteInstLog(void *log_entry)
        {
            if (this.oap_file != null && this.file_access == FileMode.OAP_NEW && log_entry != null)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Destructor
        /// </summary>
        protected override void Dispose(bool p)
        {
            if (p)
            {
                // The finally block makes sure the base header is released even if closing the
                // native file throws.
                try
                {
                    _DataFileOap();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // The non-disposing path frees nothing in either class.
                base.Dispose(false);
            }
        }

    }
}
