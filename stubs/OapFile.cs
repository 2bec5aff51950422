// Stand-in for the native analysis file library behind the oap_ calls, which cannot be had here.
// It keeps an analysis and its scans in the named file itself, as a run of records: a tag, the
// size of what follows, and the bytes of the native struct (a scan's spectrum, then its data block).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ThermoFisher.oapcli
{
    /// <summary>
    /// An open file of the native file library.
    /// </summary>
    public struct oap_file
    {
        /// <summary>
        /// The GCHandle of the file's OapRecords.
        /// </summary>
        public IntPtr records;
    }

    /// <summary>
    /// The stream of an open file and where its records start.
    /// </summary>
    internal sealed class OapRecords
    {
        /// <summary>
        /// The file's stream.
        /// </summary>
        public FileStream stream;

        /// <summary>
        /// The offset of the last analysis record, or -1 while there is none.
        /// </summary>
        public long analysis = -1;

        /// <summary>
        /// The offsets of the scan records, scan 1 first.
        /// </summary>
        public List<long> scans = new List<long>();
    }

    unsafe public static partial class NativeMethods
    {
        /// <summary>
        /// The tag of an analysis record.
        /// </summary>
        private const int analysis_record = 1;

        /// <summary>
        /// The tag of a scan record.
        /// </summary>
        private const int scan_record = 2;

        /// <summary>
        /// Opens a file.
        /// </summary>
        /// <param name="name">The name of the file.</param>
        /// <param name="flags">With bit 0x8000 (as in 49152u) a new file is created for writing;
        /// otherwise an existing file is opened for reading.</param>
        /// <returns>The open file, or null when it cannot be opened.</returns>
        public static oap_file* oap_open(sbyte* name, uint flags)
        {
            OapRecords records = new OapRecords();
            int* head = stackalloc int[2];
            oap_file* file;
            try
            {
                if ((flags & 0x8000) != 0)
                    records.stream = new FileStream(new string(name), System.IO.FileMode.Create, FileAccess.ReadWrite);
                else
                    records.stream = new FileStream(new string(name), System.IO.FileMode.Open, FileAccess.Read);
                /* index the records */
                for (long offset = 0; offset < records.stream.Length; offset += 2 * sizeof(int) + head[1])
                {
                    Read(records, offset, head, 2 * sizeof(int));
                    if (head[0] == analysis_record)
                        records.analysis = offset;
                    else
                        records.scans.Add(offset);
                }
            }
            catch (Exception)
            {
                // A native call reports failure with null, not with an exception.
                records.stream?.Dispose();
                return null;
            }
            file = (oap_file*)@new((uint)sizeof(oap_file));
            file->records = GCHandle.ToIntPtr(GCHandle.Alloc(records));
            return file;
        }

        /// <summary>
        /// Closes a file and releases it.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>Nonzero on success.</returns>
        public static int oap_close(oap_file* file)
        {
            GCHandle handle = GCHandle.FromIntPtr(file->records);
            ((OapRecords)handle.Target).stream.Dispose();
            handle.Free();
            delete(file);
            return 1;
        }

        /// <summary>
        /// Writes the analysis of a file opened for writing; the last one written is the file's.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="header">The analysis.</param>
        /// <returns>Nonzero on success.</returns>
        public static int oap_write_analysis(oap_file* file, analysis* header)
        {
            OapRecords records = Records(file);
            records.analysis = Write(records, analysis_record, header, sizeof(analysis), null, 0);
            return 1;
        }

        /// <summary>
        /// Writes a scan to the end of a file opened for writing.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="scan">The scan.</param>
        /// <param name="data_block">The scan's data block.</param>
        /// <param name="data_size">The size of the data block in bytes.</param>
        /// <returns>The position of the new scan.</returns>
        public static int oap_write_scan(oap_file* file, spectrum* scan, void* data_block, int data_size)
        {
            OapRecords records = Records(file);
            records.scans.Add(Write(records, scan_record, scan, sizeof(spectrum), data_block, data_size));
            return records.scans.Count;
        }

        /// <summary>
        /// Reads the analysis of a file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="header">Filled with the analysis.</param>
        /// <returns>Nonzero when the file has an analysis.</returns>
        public static int oap_read_analysis(oap_file* file, analysis* header)
        {
            OapRecords records = Records(file);
            if (records.analysis < 0)
                return 0;
            Read(records, records.analysis + 2 * sizeof(int), header, sizeof(analysis));
            return 1;
        }

        /// <summary>
        /// Returns the number of scans in a file.
        /// </summary>
        /// <param name="file">The file.</param>
        public static int oap_num_scans(oap_file* file)
        {
            return Records(file).scans.Count;
        }

        /// <summary>
        /// Reads the spectrum of a scan.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="pos">The scan's position, from 1.</param>
        /// <param name="scan">Filled with the spectrum.</param>
        /// <returns>Nonzero when the file has a scan at that position.</returns>
        public static int oap_read_spectrum(oap_file* file, int pos, spectrum* scan)
        {
            OapRecords records = Records(file);
            if (pos < 1 || pos > records.scans.Count)
                return 0;
            Read(records, records.scans[pos - 1] + 2 * sizeof(int), scan, sizeof(spectrum));
            return 1;
        }

        /// <summary>
        /// Reads the data block of a scan.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="pos">The scan's position, from 1.</param>
        /// <param name="data_size">Set to the size of the block in bytes.</param>
        /// <returns>The block, which delete releases, or null when there is no scan at that
        /// position.</returns>
        public static void* oap_read_data(oap_file* file, int pos, int* data_size)
        {
            OapRecords records = Records(file);
            int* head = stackalloc int[2];
            void* data_block;
            if (pos < 1 || pos > records.scans.Count)
                return null;
            Read(records, records.scans[pos - 1], head, 2 * sizeof(int));
            *data_size = head[1] - sizeof(spectrum);
            data_block = @new((uint)*data_size);
            Read(records, records.scans[pos - 1] + 2 * sizeof(int) + sizeof(spectrum), data_block, *data_size);
            return data_block;
        }

        /// <summary>
        /// Returns the records of an open file.
        /// </summary>
        private static OapRecords Records(oap_file* file)
        {
            return (OapRecords)GCHandle.FromIntPtr(file->records).Target;
        }

        /// <summary>
        /// Reads bytes of the file at an offset.
        /// </summary>
        private static void Read(OapRecords records, long offset, void* to, int size)
        {
            records.stream.Position = offset;
            records.stream.ReadExactly(new Span<byte>(to, size));
        }

        /// <summary>
        /// Appends a record of two parts to the file.
        /// </summary>
        /// <returns>The offset of the record.</returns>
        private static long Write(OapRecords records, int tag, void* first, int first_size, void* second, int second_size)
        {
            int* head = stackalloc int[2] { tag, first_size + second_size };
            long offset = records.stream.Seek(0, SeekOrigin.End);
            records.stream.Write(new ReadOnlySpan<byte>(head, 2 * sizeof(int)));
            records.stream.Write(new ReadOnlySpan<byte>(first, first_size));
            records.stream.Write(new ReadOnlySpan<byte>(second, second_size));
            return offset;
        }
    }
}
