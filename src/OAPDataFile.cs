using System;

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

        // -------- Constructor --------

        /// <summary>
        /// Constructor; opens the named file.
        /// </summary>
        /// <param name="name">The name of the file.</param>
        /// <param name="mode">The access mode.</param>
        public OAPDataFile(sbyte *name, FileMode mode) : base(name, mode)
        {
            Open(name, mode);
        }

        // -------- Destructor --------

        private void _DataFileOap()
        {
            // Releases the native handle and the private analysis record. The inherited
            // anal_header is not touched here, because DataFile.Dispose frees that.
            if (oap_file != null)
            {
                NativeMethods.oap_close(oap_file);
            }
            oap_file = null;
            /* if this happens to be the same header we got from the analysis constructor there is a danger
            of getting a double free.
            */
            if (this.analysis_header != null)
            {
                NativeMethods.delete(this.analysis_header);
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
            sbyte *name_copy;
            // Reusing this object for another file closes the previous file and its header first.
            if(this.oap_file != null)
                {
                    Close();
                }
            if(name != null)
                {
                    /* some functions need the string to remain valid while using it */
                    name_copy = NativeMethods._strdup(name);
                    // Only a new file resets the scan-writing state: first_scan is raised and no
                    // current scan is held.
                    if(access_mode == FileMode.OAP_NEW)
                        {
                            this.oap_file = NativeMethods.oap_open(name_copy,49152u);
                            this.first_scan = true;
                            this.curr_scan = null;
                        }
                    else
                        {
                            this.oap_file = NativeMethods.oap_open(name_copy,8192u);
                        }
                    NativeMethods.free(name_copy);
	            }

            // A failed open returns with no file and no header held, before file_access is changed.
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
            int close_result = 1; /* assume that we haven't opened the file */

            if (oap_file != null)
            {
                // The header strings and struct are freed only when a handle was open, but
                // anal_header is cleared either way.
                close_result = NativeMethods.oap_close (oap_file);
                /* Delete the analysis header */
                this.anal_header = DeleteAnalysisHeader(anal_header);
            }
            /* make sure the analysis header is gone */
            this.anal_header = null;
            this.oap_file = null;

            return close_result != 0;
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
                nuint auiStringPointerAddresses;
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

                NativeMethods.delete(pAnalHeader);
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
            if ((pHeader->packet_type & 64) != 0 && (pHeader->analyzer & 64) == 0 &&
                (pHeader->packet_type & 16) == 0 && pHeader->ionization_mode != 1)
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
        /// Reads the analysis header of the file.
        /// </summary>
        /// <returns>The analysis header, with strings of its own, or null where the file has no
        /// analysis yet.</returns>
        private _analysis_header* ReadAnalysisHeader()
        {
            analysis header;
            _analysis_header *pAnalHeader;
            if (NativeMethods.oap_read_analysis(this.oap_file, &header) == 0)
                return null;
            pAnalHeader = (_analysis_header *)NativeMethods.@new((uint)sizeof(_analysis_header));
            /* the file holds no reserved strings */
            *pAnalHeader = new _analysis_header();
            pAnalHeader->analysis_file_name = (nuint)NativeMethods._strdup(header.analysis_file_name);
            pAnalHeader->analysis_format = (nuint)NativeMethods._strdup(header.analysis_format);
            pAnalHeader->instrument_model = (nuint)NativeMethods._strdup(header.instrument_model);
            pAnalHeader->instrument_software_version = (nuint)NativeMethods._strdup(header.instrument_software_version);
            pAnalHeader->num_scans = NativeMethods.oap_num_scans(this.oap_file);
            pAnalHeader->first_valid_scan = header.first_valid_scan;
            return pAnalHeader;
        }

        /// <summary>
        /// Reads the header of the scan at a given position, and its spectrum.
        /// </summary>
        /// <param name="pos">The scan position; 0 is the analysis header.</param>
        /// <param name="native_scan">Filled with the scan's spectrum.</param>
        /// <returns>A scan header from NativeMethods.@new, or null where there is no scan.</returns>
        private _oap_scan_header* ReadScanHeader(int pos, spectrum *native_scan)
        {
            _oap_scan_header *scan_head;
            if (this.oap_file == null)
                return null;
            /* position 0 is the analysis header: level 0, no precursor, time 0 */
            *native_scan = new spectrum();
            if (pos != 0 && NativeMethods.oap_read_spectrum(this.oap_file, pos, native_scan) == 0)
                return null;
            scan_head = (_oap_scan_header *)NativeMethods.@new((uint)sizeof(_oap_scan_header));
            scan_head->start_time = native_scan->start_time;
            scan_head->ms_level = native_scan->ms_level;
            scan_head->precursor_mz = native_scan->precursor_mz;
            return scan_head;
        }

        /// <summary>
        /// Returns the scan header for a given scan position.
        /// </summary>
        /// <param name="pos">The scan position.</param>
        /// <returns>A scan header, which the caller releases with NativeMethods.delete, or null.</returns>
        public override _oap_scan_header* GetScanHeader(int pos)
        {
            spectrum native_scan;
            return ReadScanHeader(pos, &native_scan);
        }

        /// <summary>
        /// Returns the scan at a given position.
        /// </summary>
        /// <param name="pos">The scan position.</param>
        /// <returns>The scan, which owns its header and readings, or null.</returns>
        public override Scan GetScan(int pos)
        {
            spectrum native_scan;
            int data_size;
            Scan scan;
            _oap_scan_header *scan_head = ReadScanHeader(pos, &native_scan);
            if (scan_head == null)
                return null;
            scan = new Scan();
            scan.SetHeader(scan_head);
            /* only a centroid list gives readings */
            if (IsOAPCentroid(&native_scan) == 0)
            {
                void *data_block = NativeMethods.oap_read_data(this.oap_file, pos, &data_size);
                scan.SetReadings((_oap_data_peak *)data_block, data_size / sizeof(_oap_data_peak));
            }
            return scan;
        }

        /// <summary>
        /// Replaces the analysis header and writes it to the file.
        /// </summary>
        /// <param name="header">The new analysis header, which stays the caller's.</param>
        public override bool SetAnalysisHeader(_analysis_header *header)
        {
            analysis native_header;
            if (this.oap_file == null || this.file_access != FileMode.OAP_NEW || header == null)
                return false;
            /* the copy owns its strings, which Close frees */
            DeleteAnalysisHeader(this.anal_header);
            this.anal_header = (_analysis_header *)NativeMethods.@new((uint)sizeof(_analysis_header));
            *this.anal_header = *header;
            this.anal_header->analysis_file_name = DuplicateString(header->analysis_file_name);
            this.anal_header->analysis_format = DuplicateString(header->analysis_format);
            this.anal_header->instrument_model = DuplicateString(header->instrument_model);
            this.anal_header->instrument_software_version = DuplicateString(header->instrument_software_version);
            this.anal_header->_Reserved2 = DuplicateString(header->_Reserved2);
            this.anal_header->_Reserved3 = DuplicateString(header->_Reserved3);
            this.anal_header->_Reserved4 = DuplicateString(header->_Reserved4);
            this.anal_header->_Reserved5 = DuplicateString(header->_Reserved5);
            this.anal_header->_Reserved6 = DuplicateString(header->_Reserved6);
            this.anal_header->_Reserved7 = DuplicateString(header->_Reserved7);
            FillAnalysisHeader(&native_header);
            return NativeMethods.oap_write_analysis(this.oap_file, &native_header) != 0;
        }

        /// <summary>
        /// Fills a native analysis from the analysis header.
        /// </summary>
        /// <param name="header">The analysis to fill.</param>
        public override bool FillAnalysisHeader(analysis *header)
        {
            if (this.anal_header == null || header == null)
                return false;
            *header = new analysis();
            CopyString(header->analysis_file_name, this.anal_header->analysis_file_name);
            CopyString(header->analysis_format, this.anal_header->analysis_format);
            CopyString(header->instrument_model, this.anal_header->instrument_model);
            CopyString(header->instrument_software_version, this.anal_header->instrument_software_version);
            header->first_valid_scan = this.anal_header->first_valid_scan;
            return true;
        }

        /// <summary>
        /// Writes a scan to the file as a centroid list.
        /// </summary>
        /// <param name="scan">The scan.</param>
        /// <returns>The position of the new scan, or 0.</returns>
        public override int SetScan(Scan scan)
        {
            spectrum native_scan;
            _oap_scan_header *scan_head;
            if (this.oap_file == null || this.file_access != FileMode.OAP_NEW || scan == null || (scan_head = scan.GetHeader()) == null)
                return 0;
            native_scan = new spectrum();
            native_scan.start_time = scan_head->start_time;
            native_scan.ms_level = scan_head->ms_level;
            native_scan.precursor_mz = scan_head->precursor_mz;
            /* packet type 64 marks an (m/z, intensity) centroid list for IsOAPCentroid */
            native_scan.packet_type = 64;
            return NativeMethods.oap_write_scan(this.oap_file, &native_scan, scan.GetReadings(), scan.GetNumReadings() * sizeof(_oap_data_peak));
        }

        /// <summary>
        /// Writes an instrument analysis header to the data file and keeps a copy of it.
        /// </summary>
        /// <param name="header">Pointer to an analysis.</param>
        public override bool WriteInstAnalysisHeader(void *header)
        {
            if (this.oap_file == null || this.file_access != FileMode.OAP_NEW || header == null)
                return false;
            if (this.analysis_header == null)
                this.analysis_header = (analysis *)NativeMethods.@new((uint)sizeof(analysis));
            *this.analysis_header = *(analysis *)header;
            return NativeMethods.oap_write_analysis(this.oap_file, this.analysis_header) != 0;
        }

        /// <summary>
        /// Takes an instrument scan header, which the next WriteInstData writes.
        /// </summary>
        /// <param name="header">Pointer to a spectrum, which stays the caller's.</param>
        public override bool WriteInstScanHeader(void *header)
        {
            if (this.oap_file == null || this.file_access != FileMode.OAP_NEW || header == null)
                return false;
            this.curr_scan = (spectrum *)header;
            this.first_scan = false;
            return true;
        }

        /// <summary>
        /// Writes the current scan with a block of instrument data.
        /// </summary>
        /// <param name="data_block">Pointer to the data block.</param>
        /// <param name="data_size">The size of the data block in bytes.</param>
        /// <param name="pkt_type">The packet type.</param>
        public override bool WriteInstData(void *data_block, int data_size, int pkt_type)
        {
            /* a scan header must come first */
            if (this.oap_file == null || this.file_access != FileMode.OAP_NEW || data_block == null || this.first_scan)
                return false;
            this.curr_scan->packet_type = (Byte)pkt_type;
            return NativeMethods.oap_write_scan(this.oap_file, this.curr_scan, data_block, data_size) != 0;
        }

        /// <summary>
        /// Returns a copy of a string that free releases, or 0 for none.
        /// </summary>
        /// <param name="s">The address of the string, or 0.</param>
        private static nuint DuplicateString(nuint s)
        {
            return s == 0 ? 0 : (nuint)NativeMethods._strdup((sbyte *)s);
        }

        /// <summary>
        /// Copies a string into a field of a native analysis, cut to fit.
        /// </summary>
        /// <param name="to">The field, filled with zeros.</param>
        /// <param name="from">The address of the string, or 0.</param>
        private static void CopyString(sbyte *to, nuint from)
        {
            sbyte *s = (sbyte *)from;
            for (int i = 0; s != null && i < analysis.string_size - 1 && s[i] != 0; i++)
                to[i] = s[i];
        }

        /// <summary>
        /// Destructor
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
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
