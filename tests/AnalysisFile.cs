using System;
using System.IO;
using System.Runtime.InteropServices;
using ThermoFisher.oapcli;
using Xunit;

/// <summary>
/// Writes analysis files through Analysis, as a caller does, for the tests to read.
/// </summary>
unsafe static class AnalysisFile
{
    /// <summary>
    /// Returns a string on the native heap.
    /// </summary>
    public static sbyte* Native(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    /// <summary>
    /// Returns a native string as a string.
    /// </summary>
    public static string Text(nuint s)
    {
        return new string((sbyte*)s);
    }

    /// <summary>
    /// Returns the name of a file that does not exist yet.
    /// </summary>
    public static string NewName()
    {
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".oap");
    }

    /// <summary>
    /// Writes an analysis whose first valid scan is 1 and whose scans are given as start time,
    /// MS level, precursor m/z and (m/z, intensity) peaks; returns the file's name.
    /// </summary>
    public static string Write(params (double time, int level, double precursor, double[] peaks)[] scans)
    {
        string name = NewName();
        using Analysis analysis = new Analysis(null);
        _analysis_header header = new _analysis_header();
        header.analysis_file_name = (nuint)Native("run.oap");
        header.analysis_format = (nuint)Native("centroid");
        header.instrument_model = (nuint)Native("model");
        header.instrument_software_version = (nuint)Native("1.0");
        header.first_valid_scan = 1;
        Assert.True(analysis.OpenWrite(Native(name)));
        Assert.True(analysis.SetAnalysisHeader(&header));
        for (int i = 0; i < scans.Length; i++)
        {
            using Scan scan = NewScan(scans[i].time, scans[i].level, scans[i].precursor, scans[i].peaks);
            Assert.Equal(i + 1, analysis.SetScan(scan));
        }
        Assert.True(analysis.Close());
        return name;
    }

    /// <summary>
    /// Returns a scan that owns its header and peaks.
    /// </summary>
    public static Scan NewScan(double time, int level, double precursor, double[] peaks)
    {
        Scan scan = new Scan();
        _oap_scan_header* scan_head = (_oap_scan_header*)NativeMethods.@new((uint)sizeof(_oap_scan_header));
        _oap_data_peak* readings = (_oap_data_peak*)NativeMethods.@new((uint)(peaks.Length * sizeof(double)));
        scan_head->start_time = time;
        scan_head->ms_level = level;
        scan_head->precursor_mz = precursor;
        Marshal.Copy(peaks, 0, (IntPtr)readings, peaks.Length);
        scan.SetHeader(scan_head);
        scan.SetReadings(readings, peaks.Length / 2);
        return scan;
    }

    /// <summary>
    /// Returns the peaks of a scan as m/z, intensity pairs.
    /// </summary>
    public static double[] Peaks(Scan scan)
    {
        double[] peaks = new double[2 * scan.GetNumReadings()];
        Marshal.Copy((IntPtr)scan.GetReadings(), peaks, 0, peaks.Length);
        return peaks;
    }
}
