/*
 * Builds a disk-backed, deduplicated collection of database peptides and later reads peptides back
 * from it by position. While building, Add collects peptides in a dictionary keyed by mass and
 * sequence and spills sorted batches to temporary files. Finish spills the rest and passes pairs
 * of temp files to JoinTmpPeptideFiles until one name remains. It then copies that file into the
 * peptide file while recording each record's byte offset, and turns the offsets into an in-memory
 * index. Write saves that index and Init loads it again. GetPeptide, PositionAt and GetPeptides
 * seek to an indexed offset and read forward through one shared reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MsLib.Work;

namespace MsLib.Data.Peptide
{
    public class PeptideSet:IDisposable
    {
        /// <summary>
        /// Upper bound on index entries; with more peptides than this the index keeps one pointer
        /// per EntriesPerBin peptides instead of one per peptide.
        /// </summary>
        private const int maxIndexLength = 10000000;

        /// <summary>
        /// Byte offsets into the peptide file, parallel to entryIndex: filePointers[i] is where
        /// peptide number entryIndex[i] starts.
        /// </summary>
        private long[] filePointers;
        /// <summary>
        /// Indexes of peptides that correspond to filePointers.
        /// </summary>
        private long[] entryIndex;
        private readonly string folderName;
        /// <summary>
        /// When set, it is put into temp file names, so sets with different task indexes in one
        /// folder get different temp names.
        /// </summary>
        private readonly int? taskIndex;

        /// <summary>
        /// Opened on first read and shared by every read method, so its stream position carries
        /// over between calls; Dispose closes it.
        /// </summary>
        internal BinaryReader dataReader;

        public long Count { get; private set; }

		/// <summary>
		/// Peptides per index entry: 1 when every peptide is indexed, otherwise the integer
		/// quotient Count / index size.
		/// </summary>
		public int EntriesPerBin { get; private set; }

		private string PeptideFile => Path.Combine(this.folderName, MsLib.Filenames.Suffix.Peptides);
		private string ShortPeptideFile => Path.Combine(this.folderName, MsLib.Filenames.Suffix.PeptidesShort);
		private string IndexFile => Path.Combine(this.folderName, MsLib.Filenames.Suffix.PeptidesInd);
		private string StatFile => Path.Combine(this.folderName, MsLib.Filenames.Suffix.PeptidesStat);
		private string TmpIndexFile => Path.Combine(this.folderName, MsLib.Filenames.Suffix.PeptidesIndTmp);
		
        /// <summary>
        /// The name ends with the current number of temp files, so it must be read before the new
        /// name is added; taskIndex 3 with two earlier files gives "tmpPeptides3_2".
        /// </summary>
        private string TmpPeptidesPath
        {
            get
            {
                string prefix = "tmpPeptides";
                if (this.taskIndex.HasValue)
                    prefix += this.taskIndex + "_";
                prefix += this.tempFileNames.Count;
                return Path.Combine(this.folderName, prefix);
            }
        }

        internal List<string> tempFileNames = new List<string>();
        /// <summary>
        /// Buffer for peptides not yet spilled to disk; Finish and Finish2 set it to null, after
        /// which Add can no longer be used.
        /// </summary>
        private Dictionary<PeptideSetKey, DatabasePeptide> normalPeptides = new Dictionary<PeptideSetKey, DatabasePeptide>();

        BinaryReader shortDataReader;

        public PeptideSet(string folderName)
        {
            this.folderName = folderName;
            this.taskIndex = null;
        }
        public PeptideSet(string folderName, int taskIndex)
        {
            this.folderName = folderName;
            this.taskIndex = taskIndex;
        }

        /// <summary>
        /// Reads the layout Write produces: Int64 count, Int32 entries per bin, Int32 array length,
        /// then one (pointer, entry index) pair of Int64 per entry. Either this or Finish must run
        /// before any read method.
        /// </summary>
        public void Init()
        {
            BinaryReader reader = BaseLib.Util.FileUtils.GetBinaryReader(this.IndexFile);
            this.Count = reader.ReadInt64();
            this.EntriesPerBin = reader.ReadInt32();

            int filePointersLength = reader.ReadInt32();
            this.filePointers = new long[filePointersLength];
            this.entryIndex = new long[filePointersLength];
            for (int i = 0; i < filePointersLength; i++)
            {
                this.filePointers[i] = reader.ReadInt64();
                this.entryIndex[i] = reader.ReadInt64();
            }
            reader.Close();
        }
        public void WriteStatistics()
        {
        }

        /// <summary>
        /// Field order must match Init exactly, since Init reads positionally with no markers.
        /// </summary>
        public void Write()
        {
            BinaryWriter writer = BaseLib.Util.FileUtils.GetBinaryWriter(this.IndexFile);
            writer.Write(this.Count);
            writer.Write(this.EntriesPerBin);
            writer.Write(this.filePointers.Length);
            for (int i = 0; i < this.filePointers.Length; i++)
            {
                writer.Write(this.filePointers[i]);
                writer.Write(this.entryIndex[i]);
            }
            writer.Close();
        }

        /// <summary>
        /// The buffer is spilled once it holds 4,000,000 entries, before the new peptide is added.
        /// Deduplication only covers the current buffer, so a peptide added again after a spill
        /// starts a new entry.
        /// </summary>
        public void Add(string sequence, int proteinIndex, bool isNterm, bool isCterm, double nterm, double cterm, Dictionary<char, double> masses, MsLib.Decoy.DecoyStrategy decoyStrategy, bool decoy)
        {
            if (this.normalPeptides.Count >= 4000000)
                this.DumpTempFile();
            // The decoy transform runs only when both the flag is set and a strategy is given; the
            // key below then uses the transformed sequence.
            if (decoy && decoyStrategy != null)
                sequence = decoyStrategy.ProcessPeptide(sequence);
            DatabasePeptide newPeptide = new DatabasePeptide(sequence, proteinIndex, isNterm, isCterm);
            // Fixed modifications are applied before the key is built, so the key's mass includes
            // them.
            newPeptide.ApplyFixedModifications(nterm, cterm, masses, sequence);
            PeptideSetKey key = new PeptideSetKey(newPeptide.MonoisotopicMass, sequence);
            // On a duplicate key the new protein is added to the stored peptide and newPeptide is
            // discarded.
            if (this.normalPeptides.ContainsKey(key))
                this.normalPeptides[key].AddProtein(proteinIndex, isNterm, isCterm);
            else
                this.normalPeptides.Add(key, newPeptide);
        }

        public DatabasePeptide GetPeptide(long index)
        {
            if (this.dataReader == null)
                this.dataReader = BaseLib.Util.FileUtils.GetBinaryReader(this.PeptideFile);
            // Maps the requested number to an index entry, then skips forward inside that bin.
            // With entryIndex 0, 3, 6 and a request for 7, the entry is 6: seek to its pointer,
            // skip one record, return the next.
            int indexArrayPosition = BaseLib.Util.ArrayUtils.FloorIndex(this.entryIndex, index);
            this.dataReader.BaseStream.Seek(this.filePointers[indexArrayPosition], SeekOrigin.Begin);
            // The gap lies inside one bin, so it stays small enough for int.
            int diff = (int)(index - this.entryIndex[indexArrayPosition]);
            for (int i = 0; i < diff; i++)
                DatabasePeptide.Read(this.dataReader);
            return DatabasePeptide.Read(this.dataReader);
        }
        /// <summary>
        /// Seeks straight to a byte offset and reads one record, with no lookup in the index
        /// arrays.
        /// </summary>
        public DatabasePeptide GetPeptideFromFilePos(long filePos)
        {
            if (this.dataReader == null)
                this.dataReader = BaseLib.Util.FileUtils.GetBinaryReader(this.PeptideFile);
            this.dataReader.BaseStream.Seek(filePos, SeekOrigin.Begin);
            return DatabasePeptide.Read(this.dataReader);
        }

        /// <summary>
        /// Tries to position the reader at the given index. Does not read anything, next peptide read will start from next peptide.
        /// </summary>
        /// <param name="index"></param>
        public void PositionAt(long index)
        {
            if (this.dataReader == null)
                this.dataReader = BaseLib.Util.FileUtils.GetBinaryReader(this.PeptideFile);
            // Same lookup and skipping as GetPeptide, without the final read, so the next Read on
            // dataReader returns the peptide at index.
            int indexArrayPosition = BaseLib.Util.ArrayUtils.FloorIndex(this.entryIndex, index);
            this.dataReader.BaseStream.Seek(this.filePointers[indexArrayPosition], SeekOrigin.Begin);
            int diff = (int)(index - this.entryIndex[indexArrayPosition]);
            for (int i = 0; i < diff; i++)
                DatabasePeptide.Read(this.dataReader);
        }
        /// <summary>
        /// Does not work correctly if indices are very different from each other and nonadjacent.
        /// </summary>
        /// <param name="indices"></param>
        /// <returns></returns>
        public DatabasePeptide[] GetPeptides(long[] indices)
        {
            if (this.dataReader == null)
                this.dataReader = BaseLib.Util.FileUtils.GetBinaryReader(this.PeptideFile);
            DatabasePeptide[] peptides = new DatabasePeptide[indices.Length];
            int arrayIndex = 0;
            DatabasePeptide peptide;
            // readIndex is the number of the peptide the next Read will return; PositionAt makes
            // it indices[0] at the start.
            long readIndex = indices[0];
            this.PositionAt(indices[0]);
            // The loop also stops at end of file when Read returns null; slots not yet filled stay
            // null.
            while ((peptide = DatabasePeptide.Read(this.dataReader)) != null)
            {
                if (indices[arrayIndex] == readIndex)
                {
                    peptides[arrayIndex] = peptide;
                    arrayIndex++;
                }
                if (arrayIndex == indices.Length)
                    break;
                // Large gaps reposition through the index and small ones are read through. With
                // EntriesPerBin 1 the threshold is 50, so a gap of 60 seeks and a gap of 30 reads
                // 30 records.
                if (indices[arrayIndex] - indices[arrayIndex - 1] > Math.Max(50, 3 * this.EntriesPerBin))
                {
                    readIndex = indices[arrayIndex];
                    this.PositionAt(indices[arrayIndex]);
                }
                else
                {
                    readIndex++;
                }
            }
            return peptides;
        }

        private void DumpTempFile()
        {
            PeptideSetKey[] indices = BaseLib.Util.ArrayUtils.GetKeys(this.normalPeptides);
            // Sorting by PeptideSetKey writes each temp file in key order.
            Array.Sort(indices);
            string currentTmpFile = this.TmpPeptidesPath;
            this.tempFileNames.Add(currentTmpFile);
            BinaryWriter writer = BaseLib.Util.FileUtils.GetBinaryWriter(currentTmpFile);
            foreach (PeptideSetKey key in indices)
            {
                DatabasePeptide p = this.normalPeptides[key];
                p.Write(writer);
            }
            writer.Close();

            this.normalPeptides.Clear();
            // The buffer is cleared and a collection forced so the next batch starts with its
            // memory released.
            GC.Collect();
        }

        public void Finish(BaseLib.Mol.Modification[] fmods, int nCores, string infoFolder, bool externalCalculations)
        {
            if (this.normalPeptides.Count > 0)
                this.DumpTempFile();
            this.normalPeptides = null;

            // Reduction should leave exactly one temp file; any other count aborts the build.
            this.ReduceTmpFiles(nCores, infoFolder, externalCalculations);

            int numFiles = this.tempFileNames.Count;
            if (numFiles != 1)
                throw new Exception("Tmp files are not reduced.");

            BinaryReader reader = BaseLib.Util.FileUtils.GetBinaryReader(this.tempFileNames[0]);
            DatabasePeptide peptide = DatabasePeptide.Read(reader);

            BinaryWriter writerPeptides = BaseLib.Util.FileUtils.GetBinaryWriter(this.PeptideFile);
            BinaryWriter writerIndex = BaseLib.Util.FileUtils.GetBinaryWriter(this.TmpIndexFile);

            Stream peptideStream = writerPeptides.BaseStream;
            while (peptide != null)
            {
                // The offset is written before the record, so the temp index holds one Int64 per
                // peptide, in file order.
                writerIndex.Write(peptideStream.Position);
                peptide.Write(writerPeptides);

                // Count is incremented from its current value, so it ends up equal to the number
                // of peptides copied only when it starts at zero.
                this.Count++;
                peptide = DatabasePeptide.Read(reader);
            }
            writerPeptides.Close();
            writerIndex.Close();
            reader.Close();
            File.Delete(this.tempFileNames[0]);
            this.tempFileNames = null;


            // Dense index when Count fits within maxIndexLength, sparse otherwise.
            int indexSize = (int)Math.Min(this.Count, maxIndexLength);
            this.filePointers = new long[indexSize];
            this.entryIndex = new long[indexSize];
            BinaryReader indexReader = BaseLib.Util.FileUtils.GetBinaryReader(this.TmpIndexFile);
            if (indexSize == this.Count)
            {
                this.EntriesPerBin = 1;
                for (int i = 0; i < indexSize; i++)
                {
                    long pointer = indexReader.ReadInt64();
                    this.filePointers[i] = pointer;
                    this.entryIndex[i] = i;
                }
            }
            else
            {
                this.EntriesPerBin = (int)(this.Count / indexSize);
                long lastIndex = -1;
                for (int i = 0; i < indexSize; i++)
                {
                    // Spreads entries evenly: with Count 25,000,000 and indexSize 10,000,000,
                    // entries go to peptides 0, 2, 5, 7, 10 and so on, and EntriesPerBin is 2.
                    this.entryIndex[i] = this.Count * i / indexSize;
                    long pointer = long.MaxValue;
                    // Reads entryIndex[i] - lastIndex offsets and keeps the last one, which
                    // belongs to peptide entryIndex[i]. With lastIndex -1 the first pass reads one
                    // offset; going from 2 to 5 reads three.
                    for (int j = 0; j < this.entryIndex[i] - lastIndex; j++)
                        pointer = indexReader.ReadInt64();
                    this.filePointers[i] = pointer;
                    lastIndex = this.entryIndex[i];
                }
            }

            indexReader.Close();
            // After this the index exists only in memory until Write saves it.
            File.Delete(this.TmpIndexFile);
        }

        /// <summary>
        /// Only spills the buffer; temp files stay on disk and their names stay in tempFileNames,
        /// since no reduction or copy happens here.
        /// </summary>
        public void Finish2()
        {
            if (this.normalPeptides.Count > 0)
                this.DumpTempFile();
            this.normalPeptides = null;
        }

        private void ReduceTmpFiles(int nCores, string infoFolder, bool externalCalculations)
        {
            // Each round pairs the smallest chosen file with the largest, the second smallest with
            // the second largest, and so on. It then drops the order2 names, so each order1 file
            // stands for its pair afterwards. Five files with nCores 2 go 5, 3, 2, 1.
            while (this.tempFileNames.Count > 1)
            {
                int[] sizeOrder = this.GetSmallestFiles(nCores);
                int halfFiles = sizeOrder.Length / 2;
                string[] order1 = new string[halfFiles];
                string[] order2 = new string[halfFiles];
                for (int i = 0; i < halfFiles; i++)
                {
                    order1[i] = this.tempFileNames[sizeOrder[i]];
                    order2[i] = this.tempFileNames[sizeOrder[sizeOrder.Length - i - 1]];
                }

                JoinTmpPeptideFiles workDispatcher = new JoinTmpPeptideFiles(infoFolder, this.folderName, order1, order2, externalCalculations);
                workDispatcher.Start();
                foreach (string name in order2)
                {
                    this.tempFileNames.Remove(name);
                }
            }
        }

        /// <summary>
        /// Gets the indices of the smallest number of tmp files that can be reduced to right output.
        /// </summary>
        /// <returns></returns>
        private int[] GetSmallestFiles(int nCores)
        {
            long[] sizes = this.GetFileSizes();

            int[] sizeOrder = BaseLib.Util.ArrayUtils.Order(sizes);
            // Caps one round at nCores pairs.
            if (sizeOrder.Length > 2 * nCores)
                sizeOrder = BaseLib.Util.ArrayUtils.SubArray(sizeOrder, 2 * nCores);
            // An odd count drops the last entry so every chosen file has a partner; the loop
            // guarantees at least two files.
            if (sizeOrder.Length % 2 == 1)
                sizeOrder = BaseLib.Util.ArrayUtils.SubArray(sizeOrder, sizeOrder.Length - 1);
            return sizeOrder;
        }
        private long[] GetFileSizes()
        {
            long[] sizes = new long[this.tempFileNames.Count];
            for (int i = 0; i < sizes.Length; i++)
            {
                FileInfo info = new FileInfo(this.tempFileNames[i]);
                sizes[i] = info.Length;
            }
            return sizes;
        }

        /// <summary>
        /// Removes only the final output files; temp files are not touched here.
        /// </summary>
        public void DeleteFiles()
        {
            if (File.Exists(this.PeptideFile))
                File.Delete(this.PeptideFile);
            if (File.Exists(this.ShortPeptideFile))
                File.Delete(this.ShortPeptideFile);
            if (File.Exists(this.IndexFile))
                File.Delete(this.IndexFile);
            if (File.Exists(this.StatFile))
                File.Delete(this.StatFile);
        }

        /// <summary>
        /// Closes both readers and releases the arrays and buffers; no files are deleted.
        /// </summary>
        public void Dispose()
        {
            if (this.dataReader != null)
            {
                this.dataReader.Close();
                this.dataReader = null;
            }
            if (this.shortDataReader != null)
            {
                this.shortDataReader.Close();
                this.shortDataReader = null;
            }
            
            this.filePointers = null;
            this.entryIndex = null;

            if (this.tempFileNames != null)
            {
                this.tempFileNames.Clear();
                this.tempFileNames = null;
            }
            if (this.normalPeptides != null)
            {
                this.normalPeptides.Clear();
                this.normalPeptides = null;
            }
        }
    }
}
