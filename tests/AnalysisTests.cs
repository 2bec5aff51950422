/*
 * The tests write analysis files into the temp folder through AnalysisFile.Write, then open them
 * again through Analysis or OAPDataFile and assert what is read back: header strings, scan count,
 * scans by position, filtered stepping, distinct filters, and time and m/z lookup.
 * OAPDataFileTests instead write raw analysis and spectrum records themselves and read them back
 * through Analysis. Every test writes its own file under a fresh name, so no test depends on
 * another's file; the shared scans array is only read.
 */
using System;
using System.Text;
using ThermoFisher.oapcli;
using Xunit;
using static AnalysisFile;

unsafe public class AnalysisTests
{
    /// <summary>
    /// Scans of mixed levels and precursors, in time order.
    /// </summary>
    static readonly (double, int, double, double[])[] scans =
    {
        (1.0, 1, 0.0, new[] { 100.0, 10.0, 200.0, 20.0, 300.0, 30.0, 400.0, 40.0 }),
        (2.0, 2, 250.5, new[] { 120.0, 5.0 }),
        (3.0, 2, 300.2, new double[0]),
        (4.0, 2, 250.5, new[] { 130.0, 6.0 }),
        (5.0, 0, 99.0, new[] { 110.0, 11.0 }),
    };

    [Fact]
    public void OpensAndClosesAnAnalysis()
    {
        string name = Write(scans);
        using Analysis analysis = new Analysis(Native(name));
        // Given a name, the constructor is expected to open the file for reading, with no Open
        // call.
        Assert.True(analysis.IsOpen());
        Assert.True(analysis.Close());
        Assert.False(analysis.IsOpen());
        // Close must leave the object reusable, so Open succeeds again on the same name.
        Assert.True(analysis.Open(Native(name), FileMode.OAP_READ));
        // A second Open closes the first file.
        Assert.True(analysis.Open(Native(name)));
        Assert.True(analysis.IsOpen());
        // Disposing twice, here and at the end of the block, frees nothing twice.
        analysis.Dispose();

        // Opening an open file again with a null name closes it and opens nothing.
        using OAPDataFile file = new OAPDataFile(Native(name), FileMode.OAP_READ);
        Assert.False(file.Open(null, FileMode.OAP_READ));
    }

    [Fact]
    public void MissingFileOrNullNameLeavesNothingOpen()
    {
        using Analysis analysis = new Analysis(Native(NewName()));
        // NewName only builds a name and creates nothing, so the constructor has no file to open
        // and the object stays closed.
        Assert.False(analysis.IsOpen());
        Assert.False(analysis.Open(Native(NewName())));
        Assert.False(analysis.IsOpen());
        Assert.False(analysis.Open(null));
        Assert.False(analysis.IsOpen());
    }

    [Fact]
    public void WrittenAnalysisIsReadBack()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        // Five scans were written, so num_scans is 5; GetScan(5) returns the last one, time 5.0,
        // which shows that positions count from 1.
        Assert.Equal(5, analysis.GetAnalysisHeader()->num_scans);
        using Scan scan = analysis.GetScan(5);
        Assert.Equal(5.0, scan.GetHeader()->start_time);
    }

    [Fact]
    public void ReadsTheAnalysisHeader()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        _analysis_header* header = analysis.GetAnalysisHeader();
        Assert.Equal(new[] { "run.oap", "centroid", "model", "1.0" },
            new[] { Text(header->analysis_file_name), Text(header->analysis_format),
                    Text(header->instrument_model), Text(header->instrument_software_version) });
        // Write always sets first_valid_scan to 1; num_scans comes from the five scans in the
        // file.
        Assert.Equal((5, 1), (header->num_scans, header->first_valid_scan));
    }

    [Fact]
    public void ReadsAScan()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        using Scan scan = analysis.GetScan(2);
        // Scan 2 was written as (2.0, 2, 250.5) with the single peak (120.0, 5.0).
        Assert.Equal((2.0, 2, 250.5), (scan.GetHeader()->start_time, scan.GetHeader()->ms_level, scan.GetHeader()->precursor_mz));
        Assert.Equal(new[] { 120.0, 5.0 }, Peaks(scan));
        // The test frees this header itself with delete.
        _oap_scan_header* header = analysis.GetDataFilePointer().GetScanHeader(4);
        Assert.Equal(4.0, header->start_time);
        NativeMethods.delete(header);
        // Past the last scan there is nothing.
        Assert.Null(analysis.GetScan(6));
        Assert.True(analysis.GetDataFilePointer().GetScanHeader(6) == null);
    }

    [Fact]
    public void FileOpenedForReadingTakesNoWrites()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        using Scan scan = NewScan(9.0, 1, 0.0, new[] { 1.0, 2.0 });
        _analysis_header header = new _analysis_header();
        // Write expects positions 1, 2, 3 from SetScan on a file opened for writing; on a
        // read-only file the expected result is 0.
        Assert.Equal(0, analysis.SetScan(scan));
        Assert.False(analysis.SetAnalysisHeader(&header));
    }

    [Fact]
    public void DeleteAnalysisHeaderFreesItsStrings()
    {
        using OAPDataFile file = new OAPDataFile(Native(Write(scans)), FileMode.OAP_READ);
        _analysis_header* header = (_analysis_header*)NativeMethods.@new((uint)sizeof(_analysis_header));
        // The ten string fields come first in the header.
        nuint* strings = (nuint*)header;
        // Ten nuint fields lead the struct: four named strings and six reserved ones. Each gets
        // its own _strdup copy, so deleting the header must free all ten.
        for (int i = 0; i < 10; i++)
            strings[i] = (nuint)NativeMethods._strdup(Native("string"));
        Assert.True(file.DeleteAnalysisHeader(header) == null);
    }

    [Fact]
    public void StepsThroughScans()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        int pos = 0;
        // With no filter, each call moves pos on by one, 1 through 5. A sixth call past scan 5
        // gives null.
        for (int expected = 1; expected <= 5; expected++)
        {
            using Scan scan = analysis.GetNextScan(&pos);
            Assert.Equal(expected, pos);
        }
        Assert.Null(analysis.GetNextScan(&pos));

        // Only scans 2 and 4 match. Scan 3 is also level 2, but its precursor is 300.2, not 250.5.
        OAPScanFilter filter = new OAPScanFilter { ms_level = 2, dPrecursorMass = 250.5 };
        pos = 0;
        using (Scan scan = analysis.GetNextScan(&pos, &filter, 1))
            Assert.Equal((2, 2.0), (pos, scan.GetHeader()->start_time));
        using (Scan scan = analysis.GetNextScan(&pos, &filter, 1))
            Assert.Equal(4, pos);
        Assert.Null(analysis.GetNextScan(&pos, &filter, 1));

        // A filter that matches nothing.
        filter.ms_level = 3;
        pos = 0;
        Assert.Null(analysis.GetNextScan(&pos, &filter, 1));
    }

    [Fact]
    public void ListsTheDistinctFilters()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        int n;
        OAPScanFilter* filters = analysis.GetFilters(&n);
        // Position 0 gives level 0, and at level 0 the precursor does not count.
        var found = new (int, double)[n];
        for (int i = 0; i < n; i++)
            found[i] = (filters[i].ms_level, filters[i].dPrecursorMass);
        // Scan 1 gives (1, 0.0). Scans 2 and 4 share (2, 250.5), which is listed once. Scan 3
        // gives (2, 300.2). Scan 5, at level 0, gives (0, 0.0) and its 99.0 is dropped.
        Assert.Equal(new[] { (0, 0.0), (1, 0.0), (2, 250.5), (2, 300.2) }, found);
        NativeMethods.delete(filters);
    }

    [Fact]
    public void FindsTheScanNearestATime()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        // Times 0.5 and 9.0 fall outside 1.0 to 5.0 and give the first and last scans. 2.4 is
        // nearer 2.0 and gives scan 2; 2.6 is nearer 3.0 and gives scan 3.
        Assert.Equal(1, analysis.FindScanPosition(0.5));
        Assert.Equal(5, analysis.FindScanPosition(9.0));
        Assert.Equal(2, analysis.FindScanPosition(2.4));
        Assert.Equal(3, analysis.FindScanPosition(2.6));
    }

    [Fact]
    public void FindsAPeakByMz()
    {
        using Analysis analysis = new Analysis(Native(Write(scans)));
        using Scan scan = analysis.GetScan(1);
        // Scan 1 has peaks at 100, 200, 300 and 400. 250.0 lies midway between 200 and 300 and
        // yields 300. 50.0 yields the first peak, and 450.0, past the last peak, yields null.
        Assert.Equal(300.0, scan.FindPeakPosition(250.0)->x);
        Assert.Equal(100.0, scan.FindPeakPosition(50.0)->x);
        Assert.True(scan.FindPeakPosition(450.0) == null);
    }

    [Fact]
    public void SkipsScansOutOfTimeOrderAtTheStart()
    {
        using Analysis analysis = new Analysis(Native(Write(
            (5.0, 1, 0.0, new double[0]), (0.1, 1, 0.0, new double[0]), (0.2, 1, 0.0, new double[0]))));
        int first = 1;
        // Scan 1, at 5.0, starts later than scans 2 and 3 (0.1 and 0.2), so first moves from 1 to
        // 2.
        analysis.CheckScanViability(&first);
        Assert.Equal(2, first);
    }
}

unsafe public class OAPDataFileTests
{
    [Fact]
    public void RecordsInstrumentData()
    {
        string name = NewName();
        // Two (m/z, intensity) readings make four doubles, the 4 * sizeof(double) bytes passed
        // below.
        double[] peaks = { 100.0, 1.0, 200.0, 2.0 };
        analysis header = new analysis();
        spectrum centroid = new spectrum { start_time = 1.0, ms_level = 1 };
        spectrum other = new spectrum { start_time = 2.0, ms_level = 1 };
        // Only the first bytes of the 256-byte field are written; the rest stays zero and ends the
        // string.
        Encoding.ASCII.GetBytes("recorder", new Span<byte>(header.instrument_model, analysis.string_size));
        using (OAPDataFile file = new OAPDataFile(Native(name), FileMode.OAP_NEW))
        {
            Assert.False(file.WriteInstAnalysisHeader(null));
            Assert.True(file.WriteInstAnalysisHeader(&header));
            fixed (double* block = peaks)
            {
                // No scan header yet.
                Assert.False(file.WriteInstData(block, 4 * sizeof(double), 0x40));
                Assert.True(file.WriteInstScanHeader(&centroid));
                Assert.True(file.WriteInstData(block, 4 * sizeof(double), 0x40));
                Assert.True(file.WriteInstScanHeader(&other));
                Assert.True(file.WriteInstData(block, 4 * sizeof(double), 0x50));
            }
            Assert.True(file.Close());
        }
        using Analysis opened = new Analysis(Native(name));
        Assert.Equal("recorder", Text(opened.GetAnalysisHeader()->instrument_model));
        using Scan first = opened.GetScan(1), second = opened.GetScan(2);
        Assert.Equal(peaks, Peaks(first));
        Assert.Equal(0, second.GetNumReadings());
    }

    [Fact]
    public void FileOpenedForReadingTakesNoInstrumentData()
    {
        using OAPDataFile file = new OAPDataFile(Native(Write()), FileMode.OAP_READ);
        analysis header = new analysis();
        spectrum scan = new spectrum();
        double block = 0.0;
        Assert.False(file.WriteInstAnalysisHeader(&header));
        Assert.False(file.WriteInstScanHeader(&scan));
        Assert.False(file.WriteInstData(&block, sizeof(double), 0x40));
    }

    [Fact]
    public void OnlyACentroidListHasReadings()
    {
        spectrum scan = new spectrum { packet_type = 0x40 };
        // With packet type 0x40, analyzer 0 and ionization mode 0 give 0. Setting analyzer to 64,
        // or ionization mode to 1 while analyzer is 0, gives 1.
        Assert.Equal(0, OAPDataFile.IsOAPCentroid(&scan));
        scan.analyzer = 64;
        Assert.Equal(1, OAPDataFile.IsOAPCentroid(&scan));
        scan.analyzer = 0;
        scan.ionization_mode = 1;
        Assert.Equal(1, OAPDataFile.IsOAPCentroid(&scan));
    }
}
