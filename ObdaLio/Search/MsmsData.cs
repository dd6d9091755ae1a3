/*
 * Gives access to stored spectra either one after another from the start of the spectrum file, or
 * by scan number through an offset index. The index is written by the four-argument constructor,
 * or loaded lazily by ReadIndex the first time Count, ScanNumbers or a scan lookup needs it;
 * GetIndex then builds a scan-to-position map once. A single BinaryReader is shared by sequential
 * reading and by scan lookups, so a lookup moves the stream position that Next continues from.
 * Dispose closes the reader and drops every cached index, which is then reloaded on the next use.
 */
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;
using MsLib.Search;

namespace ObdaLio.Search
{
    /// <summary>
    /// Reads the run's processed MS/MS spectra (MsmsSpectrum.Write records) from a binary file
    /// through an index file holding an Int32 count, then the byte offsets and then the scan
    /// numbers of the spectra.
    /// </summary>
    public class MsmsData
    {
        private readonly string filename;
        private readonly string indexName;
        /// <summary>
        /// Byte offset of each spectrum record in the spectrum file; null until the index is given
        /// or read, which is what IsInitialized tests.
        /// </summary>
        private long[] filePointers;
        /// <summary>
        /// Scan number of each record, at the same position as its offset in filePointers.
        /// </summary>
        private int[] scanNumbers;
        /// <summary>
        /// Built on the first scan lookup; a scan number listed twice maps to its last position.
        /// </summary>
        private Dictionary<int, int> scanToIndex;
        /// <summary>
        /// Opened by InitReader or by the first Seek, then used by both Next and the scan lookups.
        /// </summary>
        private BinaryReader reader;

        public MsmsData(string filename, string indexName)
        {
            this.filename = filename;
            this.indexName = indexName;
        }

        public MsmsData(string filename, string indexName, long[] filePointers, int[] scanNumbers) : this(filename, indexName)
        {
            this.filePointers = filePointers;
            this.scanNumbers = scanNumbers;
            // The index is written in the layout ReadIndex expects. The count comes from
            // filePointers alone, so scanNumbers must have the same length for the file to read
            // back correctly.
            BinaryWriter w = FileUtils.GetBinaryWriter(indexName);
            w.Write(filePointers.Length);
            foreach (long p in filePointers) w.Write(p);
            foreach (int s in scanNumbers) w.Write(s);
            w.Close();
        }

        public bool IsInitialized()
        {
            // An empty index, set up when the index file is missing, also counts as initialized,
            // so ReadIndex is not retried.
            return filePointers != null;
        }

        /// <summary>
        /// A missing index leaves the data empty.
        /// </summary>
        public void ReadIndex()
        {
            if (!File.Exists(indexName))
            {
                filePointers = new long[0];
                scanNumbers = new int[0];
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(indexName);
            // The reads must follow the write order of the constructor: the count, then all Int64
            // offsets, then all Int32 scan numbers.
            int n = r.ReadInt32();
            filePointers = new long[n];
            scanNumbers = new int[n];
            for (int i = 0; i < n; i++) filePointers[i] = r.ReadInt64();
            for (int i = 0; i < n; i++) scanNumbers[i] = r.ReadInt32();
            r.Close();
        }

        public int Count
        {
            get
            {
                // The first access loads the index, so Count works without an explicit ReadIndex
                // call.
                if (!IsInitialized()) ReadIndex();
                return filePointers.Length;
            }
        }

        public int[] ScanNumbers
        {
            get
            {
                if (!IsInitialized()) ReadIndex();
                return scanNumbers;
            }
        }

        /// <summary>
        /// Opens the spectrum file at its start for sequential reading with Next.
        /// </summary>
        public void InitReader()
        {
            // Closing the previous reader first keeps only one handle open; reading then restarts
            // at the first record.
            if (reader != null) reader.Close();
            reader = FileUtils.GetBinaryReader(filename);
        }

        public MsmsSpectrum Next()
        {
            // InitReader, or an earlier scan lookup, must have opened the reader; reading
            // continues wherever the last read or seek left the stream.
            return ReadSpectrum(reader);
        }

        /// <summary>
        /// Null when the scan has no stored spectrum.
        /// </summary>
        public MsmsSpectrum GetSpectrumFromScanNumber(int scanNumber)
        {
            int ind = GetIndex(scanNumber);
            // GetIndex returns -1 for scans that are not in the index.
            if (ind < 0) return null;
            Seek(ind);
            return ReadSpectrum(reader);
        }

        public int GetSpectrumPeakCountFromScanNumber(int scanNumber)
        {
            int ind = GetIndex(scanNumber);
            if (ind < 0) return 0;
            Seek(ind);
            // The peak count is the first Int32 of a record, so only four bytes are read instead
            // of the whole spectrum.
            return reader.ReadInt32();
        }

        private int GetIndex(int scanNumber)
        {
            if (scanToIndex == null)
            {
                if (!IsInitialized()) ReadIndex();
                scanToIndex = new Dictionary<int, int>();
                // Later duplicates overwrite earlier ones in the map.
                for (int i = 0; i < scanNumbers.Length; i++) scanToIndex[scanNumbers[i]] = i;
            }
            int ind;
            return scanToIndex.TryGetValue(scanNumber, out ind) ? ind : -1;
        }

        private void Seek(int ind)
        {
            if (reader == null) reader = FileUtils.GetBinaryReader(filename);
            reader.BaseStream.Seek(filePointers[ind], SeekOrigin.Begin);
        }

        /// <summary>
        /// Reads one record in the layout of MsmsSpectrum.Write.
        /// </summary>
        private static MsmsSpectrum ReadSpectrum(BinaryReader r)
        {
            // Each peak takes 16 bytes (Double mass, Single intensity, Int32 charge). A 3-peak
            // record therefore has 4 + 48 bytes before its two length-prefixed strings.
            int n = r.ReadInt32();
            double[] masses = new double[n];
            float[] intensities = new float[n];
            int[] charges = new int[n];
            for (int i = 0; i < n; i++)
            {
                masses[i] = r.ReadDouble();
                intensities[i] = r.ReadSingle();
                charges[i] = r.ReadInt32();
            }
            string massAnalyzer = r.ReadString();
            string fragType = r.ReadString();
            return new MsmsSpectrum(masses, intensities, charges, massAnalyzer, fragType);
        }

        public void Dispose()
        {
            // Clearing filePointers makes IsInitialized false, so later calls reload the index and
            // reopen the reader on demand.
            if (reader != null) reader.Close();
            reader = null;
            filePointers = null;
            scanNumbers = null;
            scanToIndex = null;
        }
    }
}
