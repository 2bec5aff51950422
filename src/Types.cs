using System;

namespace ThermoFisher.oapcli
{
    /// <summary>
    /// The access mode of a data file.
    /// </summary>
    public enum FileMode
    {
        /// <summary>
        /// No access; IsOpen with this mode asks whether the file is open at all.
        /// </summary>
        OAP_NONE,

        /// <summary>
        /// Reads an existing file.
        /// </summary>
        OAP_READ,

        /// <summary>
        /// Creates a new file for writing.
        /// </summary>
        OAP_NEW
    }

    /// <summary>
    /// The analysis header. Each string field holds the address of a string from the native
    /// allocator, or 0.
    /// </summary>
    public struct _analysis_header
    {
        /// <summary>
        /// The name of the analysis file.
        /// </summary>
        public nuint analysis_file_name;

        /// <summary>
        /// The format of the analysis.
        /// </summary>
        public nuint analysis_format;

        /// <summary>
        /// The model of the instrument.
        /// </summary>
        public nuint instrument_model;

        /// <summary>
        /// The version of the instrument's software.
        /// </summary>
        public nuint instrument_software_version;

        /// <summary>
        /// Reserved.
        /// </summary>
        public nuint _Reserved2;

        /// <summary>
        /// Reserved.
        /// </summary>
        public nuint _Reserved3;

        /// <summary>
        /// Reserved.
        /// </summary>
        public nuint _Reserved4;

        /// <summary>
        /// Reserved.
        /// </summary>
        public nuint _Reserved5;

        /// <summary>
        /// Reserved.
        /// </summary>
        public nuint _Reserved6;

        /// <summary>
        /// Reserved.
        /// </summary>
        public nuint _Reserved7;

        /// <summary>
        /// The number of scans; they are numbered 1 to num_scans.
        /// </summary>
        public int num_scans;

        /// <summary>
        /// The position of the first valid scan.
        /// </summary>
        public int first_valid_scan;
    }

    /// <summary>
    /// The header of a scan.
    /// </summary>
    public struct _oap_scan_header
    {
        /// <summary>
        /// The time at which the scan starts.
        /// </summary>
        public double start_time;

        /// <summary>
        /// The MS level; 0 for the analysis header.
        /// </summary>
        public int ms_level;

        /// <summary>
        /// The m/z of the precursor.
        /// </summary>
        public double precursor_mz;
    }

    /// <summary>
    /// A reading of a scan.
    /// </summary>
    public struct _oap_data_peak
    {
        /// <summary>
        /// The m/z.
        /// </summary>
        public double x;

        /// <summary>
        /// The intensity.
        /// </summary>
        public double y;
    }

    /// <summary>
    /// A scan filter.
    /// </summary>
    public struct OAPScanFilter
    {
        /// <summary>
        /// The MS level that passes.
        /// </summary>
        public int ms_level;

        /// <summary>
        /// The precursor mass that passes above level 0.
        /// </summary>
        public double dPrecursorMass;
    }

    /// <summary>
    /// A scan as the native file library keeps it.
    /// </summary>
    public struct spectrum
    {
        /// <summary>
        /// The time at which the scan starts.
        /// </summary>
        public double start_time;

        /// <summary>
        /// The MS level.
        /// </summary>
        public int ms_level;

        /// <summary>
        /// The m/z of the precursor.
        /// </summary>
        public double precursor_mz;

        /// <summary>
        /// The packet type of the scan's data block.
        /// </summary>
        public Byte packet_type;

        /// <summary>
        /// The analyzer.
        /// </summary>
        public Byte analyzer;

        /// <summary>
        /// The ionization mode.
        /// </summary>
        public Byte ionization_mode;
    }

    /// <summary>
    /// An analysis as the native file library keeps it.
    /// </summary>
    unsafe public struct analysis
    {
        /// <summary>
        /// The size of each string, its terminating zero included.
        /// </summary>
        public const int string_size = 256;

        /// <summary>
        /// The name of the analysis file.
        /// </summary>
        public fixed sbyte analysis_file_name[string_size];

        /// <summary>
        /// The format of the analysis.
        /// </summary>
        public fixed sbyte analysis_format[string_size];

        /// <summary>
        /// The model of the instrument.
        /// </summary>
        public fixed sbyte instrument_model[string_size];

        /// <summary>
        /// The version of the instrument's software.
        /// </summary>
        public fixed sbyte instrument_software_version[string_size];

        /// <summary>
        /// The position of the first valid scan.
        /// </summary>
        public int first_valid_scan;
    }
}
