using System;

namespace ThermoFisher.oapcli
{
    /// <summary>
    /// Holds at most one DataFile at a time. Close, a failed Open and Dispose all dispose it.
    /// </summary>
    unsafe public class Analysis : IDisposable
    {
        // ---------  ATTRIBUTES  ----------

        /// <summary>
        /// The dataFile.
        /// </summary>
        protected DataFile file;


        // ---------  METHODS  ---------

        public _analysis_header* GetAnalysisHeader()
        {
            // Requires an open analysis; with no file this throws NullReferenceException.
            return file.GetAnalysisHeader();
        }

        /// <summary>
        /// Returns the data file pointer.
        /// </summary>
        /// <returns>The DataFile.</returns>
        public DataFile GetDataFilePointer()
        {
            return file;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Analysis(sbyte *name)
        {
            file = null;
            /* try to open the file */
            if (name != null)
	        {
                Open(name);
	        }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        private void _Analysis()
        {
            if (file != null)
                file.Dispose();
        }

        /// <summary>
        /// Opens an analysis for a given name.
        /// </summary>
        public bool Open(sbyte *name , FileMode mode)
        {
            /* always close any file which is already open */
            if (this.file != null)
            {
                Close ();
            }
            if (name == null)
                return false;
            this.file = new OAPDataFile(name,mode);
            if (this.file.IsOpen (FileMode.OAP_NONE))
                return true;
            // A file that did not open is disposed and dropped, so IsOpen reports false and no
            // native memory stays held.
            this.file.Dispose();
            this.file = null;
            return false;
        }

        /// <summary>
        /// Opens an analysis for a given name in read mode.
        /// </summary>
        /// <param name="name">The name of the file.</param>
        public bool Open(sbyte *name)
        {
            return Open(name, FileMode.OAP_READ);
        }

        /// <summary>
        /// Opens an analysis for a given name in write (new) mode.
        /// </summary>
        /// <param name="name">The name of the file.</param>
        public bool OpenWrite(sbyte *name)
        {
            return Open(name, FileMode.OAP_NEW);
        }

        /// <summary>
        /// Closes the analysis.
        /// </summary>
        public bool Close()
        {
            bool closed = true;

            // Returns the result of file.Close(), or true when nothing was open. The DataFile is
            // disposed after closing, so pointers obtained from it are invalid afterwards.
            if (file != null)
            {
                closed = file.Close ();
                file.Dispose();
            }
            file = null;

            return closed;
        }

        /// <summary>
        /// Tests whether or not the analysis is open.
        /// </summary>
        public bool IsOpen()
        {
            return file != null;
        }

        /// <summary>
        /// Returns the scan at a given position in the analysis.
        /// </summary>
        /// <param name="pos">The position in the analysis (e.g., 100th scan).</param>
        /// <returns>The scan.</returns>
        public Scan GetScan(int pos)
        {
            return (this.file != null) ? this.file.GetScan(pos) : null;
        }

        /// <summary>
        /// *pos is the caller's cursor and is advanced in place, and the search starts at *pos + 1.
        /// With no filters that next scan is returned unchecked. Example: *pos = 4, scan 5 fails,
        /// scan 6 passes, so *pos becomes 6 and scan 6 is returned.
        /// </summary>
        public Scan GetNextScan(int* pos, OAPScanFilter* filters, int num_filters)
        {
            Scan scScan = null;
            /* get the next scan which passes the filters */
            try {
                // This Scan only serves as the receiver for TestScan. It is never returned and is
                // disposed in the finally block.
                scScan = new Scan ();
                if (num_filters == 0)
                {
                    /* going up one from here is the next scan */
                    (*pos)++;
                    return GetScan(*pos);
                }
                else
                {
                    _oap_scan_header* scan_head;
                    /* go up to the next scan which passes filters */
                    (*pos)++;
                    scan_head = file.GetScanHeader (*pos);
                    if (scan_head != null)
                    {
                        while (true)
                        {
                            if (scScan.TestScan (filters, num_filters, scan_head))
                                break;
                            NativeMethods.delete (scan_head);

                            (*pos)++;
                            scan_head = file.GetScanHeader (*pos);
                            // A null header marks the end of the file. Null is then returned with
                            // *pos left on that missing position.
                            if (scan_head == null)
                                break;
                        }
                        if (scan_head == null)
                            return null;
                    }
                    else
                        return null;

                    /* now we need to get the scan we tested */
                    NativeMethods.delete (scan_head);

                    return GetScan(*pos);

                }
            } finally {
                    scScan.Dispose();
            }
        }

        /// <summary>
        /// Returns the next scan in the analysis.
        /// </summary>
        /// <param name="pos">The position.</param>
        /// <returns>The next scan.</returns>
        public Scan GetNextScan(int* pos)
        {
            return GetNextScan (pos, null, 0);
        }

        /// <summary>
        /// Returns the position of a scan associated with a given time.
        /// </summary>
        /// <param name="scan_time">The scan time.</param>
        /// <returns>The scan position at that time.</returns>
        public int FindScanPosition(double scan_time)
        {
            int hi;
            _oap_scan_header* lo_scan;
            int lo;
            _oap_scan_header* hi_scan;
            _oap_scan_header* guess_scan;
            int pos, guess;

            // Scans are numbered 1 to num_scans. Returns 0 when no file is open or the file has no
            // scans.
            if (this.file == null)
                return 0;

            if (this.file.GetAnalysisHeader()->num_scans <= 0)
                return 0;

            lo = 1;
            lo_scan = this.file.GetScanHeader(lo);
            if (lo_scan->start_time >= scan_time)
            {
                /* special case, first scan triggers search */
                NativeMethods.delete(lo_scan);
                return 1;
            }

            /* check the end now */
            hi = this.file.GetAnalysisHeader()->num_scans;
            hi_scan = this.file.GetScanHeader(hi);
            if (hi_scan->start_time < scan_time)
            {
                /* special case, no results in this analysis */
                NativeMethods.delete(lo_scan);
                NativeMethods.delete(hi_scan);
                return hi;
            }

            // lo_scan starts before scan_time and hi_scan starts at or after it. Each step keeps the
            // header of the moved bound and deletes the one it replaces, so exactly two headers
            // stay live.
            while (hi > lo + 1)
            {
                guess = (hi + lo) / 2;
                guess_scan = this.file.GetScanHeader(guess);
                if (guess_scan->start_time < scan_time)
                {
                    /* still too low */
                    NativeMethods.delete(lo_scan);
                    lo_scan = guess_scan;
                    lo = guess;
                }
                else
                {
                    /* too high */
                    NativeMethods.delete(hi_scan);
                    hi_scan = guess_scan;
                    hi = guess;
                }
            }   /* this terminates with the closest scan found */
            // Picks the nearer bound, and a tie goes to hi. Example: with 10.0 at lo and 10.4 at
            // hi, a scan_time of 10.1 gives lo and 10.2 gives hi.
            if (scan_time - lo_scan->start_time < hi_scan->start_time - scan_time)
                pos = lo;
            else
	            pos = hi;
            NativeMethods.delete(lo_scan);
            NativeMethods.delete(hi_scan);
            return pos;
        }

        /// <summary>
        /// Gets all scan filters from the analysis index.
        /// </summary>
        /// <param name="num_filters">The number of scan filters found for this analysis.</param>
        /// <returns>The scan filters.</returns>
        public OAPScanFilter* GetFilters(int *num_filters)
        {
            // At most max_filters distinct filters are kept, and further new ones are dropped
            // without error. The block from NativeMethods.@new is returned to the caller to
            // release.
            const int max_filters = 1000;
            _oap_scan_header* scan_head;
            Scan scScan = null;
            int pos;
            OAPScanFilter *ret, f;
            int i;
            try
            {
                scScan = new Scan ();

                pos = 0; /* get scan headers counter */
                if (this.file == null)
                    return null;

                *num_filters = 0;

                ret = (OAPScanFilter *) NativeMethods.@new (max_filters * (uint)sizeof(OAPScanFilter));

                scan_head = this.file.GetScanHeader(0); /* 0 is the analysis header */
                if (scan_head == null)
                    return ret;
                do
                {
                    /* test each scan */
                    pos++;
                    // A header matches an existing entry when TestScan accepts it against that
                    // single filter. Only unmatched headers add an entry.
                    for (i = 0, f = ret; i < *num_filters; i++, f++)
                    {
                        if (scScan.TestScan (f, 1, scan_head))
                            break;
                    }
                    if (i == *num_filters && *num_filters < max_filters)
                    {
                        /* found a new filter */
                        (*num_filters)++;
                        f = &ret[i];
                        f->ms_level = scan_head->ms_level;
                        // Level 0 entries always store a precursor of 0.0, whatever precursor_mz
                        // holds.
                        if (scan_head->ms_level == 0)
                            f->dPrecursorMass = 0.0;
                        else
                            f->dPrecursorMass = scan_head->precursor_mz;
                    }
                    NativeMethods.delete(scan_head);
                    // Headers are read from position 0 upward until the first null header.
                    scan_head = this.file.GetScanHeader (pos);
                } while (scan_head != null);
                return ret;
            } finally {
                scScan.Dispose();
            }
        }


        /// <summary>
        /// Replaces the analysis header.
        /// </summary>
        /// <param name="header">The new analysis header.</param>
        public bool SetAnalysisHeader(_analysis_header *header)
        {
            return this.file != null ? this.file.SetAnalysisHeader (header) : false;
        }

        public int SetScan(Scan scan)
        {
            return this.file != null ? this.file.SetScan (scan) : 0;
        }

        /// <summary>
        /// Runs only when *nFirstValidScan is 1, and needs an open file. Starting at
        /// first_valid_scan, it steps forward while a scan starts later than the next one. Example:
        /// times 5.0, 0.1, 0.2 from position 1 give 2.
        /// </summary>
        public void CheckScanViability(int *nFirstValidScan)
        {
            /* only do this check once */
            if (*nFirstValidScan == 1)
            {
                int pos = this.file.GetAnalysisHeader()->first_valid_scan;
                Scan scanLast = GetScan (pos);
                if (scanLast != null)
                {
                    Scan scanCurrent = GetScan (pos + 1);
                    if (scanCurrent != null)
                    {
                        while (scanLast.GetHeader()->start_time > scanCurrent.GetHeader()->start_time)
                        {   /* set first scan back */
                            pos++;
                            if (scanLast != null)
                                scanLast.Dispose();
                            scanLast = scanCurrent;
                            scanCurrent = GetScan (pos + 1);
                            if (scanCurrent == null)
                                break;
                        }
                        if (scanLast != null)
                            scanLast.Dispose();
                        if (scanCurrent != null)
                            scanCurrent.Dispose();
                        *nFirstValidScan = pos;
                    }
                    else
                        scanLast.Dispose();
                }
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Analysis();
            }
        }

        /// <summary>
        /// Releases the analysis.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
