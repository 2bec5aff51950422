using System;
using System.IO;
using System.Runtime.InteropServices;
using ThermoFisher.oapcli;

/// <summary>
/// Writes an analysis of three scans to the file named on the command line, then opens it again
/// and prints its header and scans as read back from the file.
/// </summary>
unsafe static class Program
{
    /// <summary>
    /// The scans written: start time, MS level, precursor m/z and (m/z, intensity) peaks.
    /// </summary>
    static readonly (double time, int level, double precursor, double[] peaks)[] scans =
    {
        (0.5, 1, 0.0, new[] { 100.1, 2000.0, 250.5, 1500.0 }),
        (1.0, 2, 250.5, new[] { 120.2, 300.0, 180.7, 450.0, 230.1, 90.0 }),
        (1.5, 1, 0.0, new[] { 101.3, 2100.0 }),
    };

    /// <summary>
    /// Returns a copy of a string on the native heap.
    /// </summary>
    static nuint Native(string s)
    {
        return (nuint)Marshal.StringToHGlobalAnsi(s);
    }

    static int Main(string[] args)
    {
        sbyte* name = (sbyte*)Native(args[0]);
        using Analysis analysis = new Analysis(null);

        _analysis_header header = new _analysis_header();
        header.analysis_file_name = Native(Path.GetFileName(args[0]));
        header.analysis_format = Native("centroid");
        header.instrument_model = Native("Example");
        header.instrument_software_version = Native("1.0");
        header.first_valid_scan = 1;
        if (!analysis.OpenWrite(name) || !analysis.SetAnalysisHeader(&header))
            return 1;
        foreach (var s in scans)
        {
            // The scan owns its header and peaks, and releases them when disposed.
            using Scan scan = new Scan();
            _oap_scan_header* scan_head = (_oap_scan_header*)NativeMethods.@new((uint)sizeof(_oap_scan_header));
            _oap_data_peak* peaks = (_oap_data_peak*)NativeMethods.@new((uint)(s.peaks.Length * sizeof(double)));
            scan_head->start_time = s.time;
            scan_head->ms_level = s.level;
            scan_head->precursor_mz = s.precursor;
            Marshal.Copy(s.peaks, 0, (IntPtr)peaks, s.peaks.Length);
            scan.SetHeader(scan_head);
            scan.SetReadings(peaks, s.peaks.Length / 2);
            analysis.SetScan(scan);
        }
        analysis.Close();

        if (!analysis.Open(name))
            return 1;
        _analysis_header* read = analysis.GetAnalysisHeader();
        Console.WriteLine($"file {new string((sbyte*)read->analysis_file_name)}, format {new string((sbyte*)read->analysis_format)}, " +
            $"instrument {new string((sbyte*)read->instrument_model)} {new string((sbyte*)read->instrument_software_version)}");
        Console.WriteLine($"{read->num_scans} scans, first valid scan {read->first_valid_scan}");
        int pos = 0;
        for (Scan scan; (scan = analysis.GetNextScan(&pos)) != null; scan.Dispose())
        {
            _oap_scan_header* h = scan.GetHeader();
            Console.Write($"scan {pos}: time {h->start_time}, MS level {h->ms_level}, precursor {h->precursor_mz}, peaks");
            for (int i = 0; i < scan.GetNumReadings(); i++)
                Console.Write($" ({scan.GetReadings()[i].x}, {scan.GetReadings()[i].y})");
            Console.WriteLine();
        }
        analysis.Close();
        return 0;
    }
}
