using System;

namespace ThermoFisher.oapcli
{
    /// <summary>
    /// Represents a single scan.
    /// </summary>
    unsafe public partial class Scan : IDisposable
    {
        // --------  Attributes  --------

        /// <summary>
        /// Pointer to the header for this scan.
        /// </summary>
        protected _oap_scan_header* header;

        /// <summary>
        /// Pointer to the array of readings.
        /// </summary>
        protected _oap_data_peak* readings;

        /// <summary>
        /// Pointer to the raw data array.
        /// </summary>
        protected void* pRawDataArray;

        /// <summary>
        /// Pointer to the raw data offset index array
        /// </summary>
        protected void* pRawIndexArray;

        /// <summary>
        /// The number of readings.
        /// </summary>
        protected int num_readings;

        /// <summary>
        /// The number of members in the raw data array
        /// </summary>
        protected int nNumberofRawDataPoints;

        /// <summary>
        /// The number of members in the raw data offset index array
        /// </summary>
        protected int nNumberofRawIndexStructs; 

        // -------- Accessor Functions --------

        /// <summary>
        /// Returns the scan header.
        /// </summary>
        /// <returns>A pointer to the scan header.</returns>
        public _oap_scan_header* GetHeader()
        {
            return header;
        }

        /// <summary>
        /// Returns the array of readings. Each reading is a data point (m/z, intensity).
        /// </summary>
        /// <returns>The array of readings.</returns>
        public _oap_data_peak* GetReadings()
        {
            return readings;
        }

        /// <summary>
        /// Returns the number of readings.
        /// </summary>
        /// <returns>The number of readings.</returns>
        public int GetNumReadings()
        {
            return num_readings;
        }

        /// <summary>
        /// Returns the raw data array.
        /// </summary>
        /// <returns>The raw data array.</returns>
        public void* GetRawDataArray()
        {
            return pRawDataArray;
        }

        /// <summary>
        /// Returns the raw data offset index array.
        /// </summary>
        /// <returns>The raw data offset index array.</returns>
        public void* GetRawIndexArray()
        {
            return pRawIndexArray;
        }

        /// <summary>
        /// Sets the raw data array.
        /// </summary>
        /// <param name="p">Pointer to a raw data array.</param>
        public void SetRawDataArray(void* p)
        {
            // Only the pointer is stored. The matching count is set separately through
            // SetNumberOfRawDataPoints, and nothing checks that the two agree.
            pRawDataArray = p;
        }
        /// <summary>
        /// Sets the raw data offset index array.
        /// </summary>
        /// <param name="p">Pointer to a raw data offset index array.</param>
        public void SetRawIndexArray(void* p)
        {
            pRawIndexArray = p;
        }

        /// <summary>
        /// Sets the number of points in the raw data array.
        /// </summary>
        /// <param name="nPoints">The number of points in the raw data array.</param>
        public void SetNumberOfRawDataPoints(int nPoints)
        {
            nNumberofRawDataPoints = nPoints;
        }

        /// <summary>
        /// Sets the number of members in the raw data offset index array.
        /// </summary>
        /// <param name="nStructs">The number of members in the raw data offset index array.</param>
        public void SetNumberOfRawIndexArrayStructures(int nStructs)
        {
            nNumberofRawIndexStructs = nStructs;
        }

        /// <summary>
        /// Returns the number of points in the raw data array.
        /// </summary>
        /// <returns>The number of points in the raw data array.</returns>
        public int GetNumberOfRawDataPoints()
        {
            return nNumberofRawDataPoints;
        }

        /// <summary>
        /// Returns the number of members in the raw data offset index array.
        /// </summary>
        /// <returns>The number of members in the raw data offset index array.</returns>
        public int GetNumberOfRawIndexArrayStructures()
        {
            return nNumberofRawIndexStructs;
        }

        /// <summary>
        /// Sets the scan header.
        /// </summary>
        /// <param name="scan_head">A pointer to the scan header.</param>
        public void SetHeader(_oap_scan_header* scan_head)
        {
            header = scan_head;
        }

        /// <summary>
        /// Sets the readings array.
        /// </summary>
        /// <param name="pkts">Pointer to the array of readings.</param>
        /// <param name="num_pkts">The number of readings.</param>
        public void SetReadings (_oap_data_peak *pkts, int num_pkts)
        {
            // The count must match the number of elements behind pkts, because FindPeakPosition
            // reads indices 0 to num_pkts - 1 without bounds checks. Only the pointer is stored,
            // so the array must stay valid while this scan uses it.
            readings = pkts;
            num_readings = num_pkts;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Scan()
        {
            // All pointers start null and all counts zero, so FindPeakPosition returns null until
            // SetReadings is called.
            header = null;
            readings = null;
            pRawDataArray = null;
            pRawIndexArray = null;
            num_readings = 0;
            nNumberofRawDataPoints = 0;
            nNumberofRawIndexStructs = 0;
        }


        /// <summary>
        /// Finds the peak whose m/z position is measured.
        /// </summary>
        /// <param name="position">The m/z position of the peak.</param>
        /// <returns>A pointer to the peak.</returns>
        public _oap_data_peak* FindPeakPosition(double position)
        {
            int hi;
            _oap_data_peak *t_readings;
            int lo, guess;

            // Binary search for the first reading whose x is at or above position, so the readings
            // must be sorted by ascending x. An empty or missing array gives null.
            if ((hi = num_readings) == 0) return null;

            if ((t_readings = readings) == null) return null;

            /* check extremes for special case */
            if (t_readings[0].x >= position)
                return t_readings;

            lo = 0;
            hi--;
            // If even the last reading is below position there is no match, and null is returned
            // instead of a pointer past the end.
            if (t_readings[hi].x < position)
                return null;

            // In the loop readings[lo].x < position <= readings[hi].x holds. With hi == 1 the
            // answer is already index 1, so the loop is skipped. Example: x = 100, 200, 300, 400
            // with position 250 probes index 1 (lo = 1), then index 2 (hi = 2), and returns the
            // reading at 300.
            if (hi > 1)
            {
                do
                {
                    guess = (hi + lo) / 2;
                    if (t_readings[guess].x < position)
                        lo = guess;
                    else
                        hi = guess;
                } while (hi > lo + 1);
            }

            /* we may be one short, but the next call needs the ability for that */
            return &t_readings[hi];
        }

        /// <summary>
        /// Tests whether a scan header passes any of the filters.
        /// </summary>
        /// <param name="filters">The filters.</param>
        /// <param name="num_filters">The number of filters.</param>
        /// <param name="scan_head">The scan header.</param>
        /// <returns>True when a filter matches the header.</returns>
        public bool TestScan(OAPScanFilter* filters, int num_filters, _oap_scan_header* scan_head)
        {
            // A filter matches on the MS level and, above level 0, on the precursor m/z too.
            for (int i = 0; i < num_filters; i++)
            {
                if (filters[i].ms_level == scan_head->ms_level &&
                    (scan_head->ms_level == 0 || filters[i].dPrecursorMass == scan_head->precursor_mz))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        private void _Scan()
        {
            // The scan owns all that it holds, each from NativeMethods.@new; delete ignores null.
            NativeMethods.delete(header);
            NativeMethods.delete(readings);
            NativeMethods.delete(pRawDataArray);
            NativeMethods.delete(pRawIndexArray);
            header = null;
            readings = null;
            pRawDataArray = null;
            pRawIndexArray = null;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path runs _Scan. A call with disposing false releases nothing.
            if (disposing)
            {
                _Scan();
            }
        }

        /// <summary>
        /// Releases the scan.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
