/*
 * Builds and reads a disk-backed list of modified peptides sorted by mass. While building, Add
 * buffers index and mass pairs in memory and writes each full buffer to a mass-sorted temporary
 * file. Finish joins those files in pairs through JoinTmpModPeptideFiles until one remains, then
 * merges what is left by mass into one peptide file. It also builds a sampled index of file
 * offsets and masses, which Write saves and Init reloads. Reading uses range queries, which seek
 * to index bins, or Reset followed by Next and MoveToMass; both paths share one reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;
using MsLib.Decoy;
using MsLib.Search;
using MsLib.Work;
using Math = System.Math;

#pragma warning disable 1591

namespace MsLib.Data.ModPep
{
	public class ModifiedPeptideSet : IDisposable
	{
		/// <summary>
		/// Caps both the number of buffered entries per temporary file and the number of entries in
		/// the sampled mass index.
		/// </summary>
		private const int maxIndexLength = 8000000;
		/// <summary>
		/// Byte offset in the peptide file of each index entry; it runs parallel to masses, and
		/// entry i points at record GetEntryIndex(i).
		/// </summary>
		private long[] filePointers;
		internal List<string> tempFileNames = new List<string>();
		/// <summary>
		/// Parallel build buffers: ind[k] and m[k] describe the same peptide. Finish and Finish2
		/// set both to null, so Add cannot be used after them.
		/// </summary>
		private List<long> ind = new List<long>();
		private List<double> m = new List<double>();
		private readonly string tempPrefix;
		internal long Count { get; private set; }
		private string PeptideFile
		{
			get { return Path.Combine(folderName, "modPeptides"); }
		}
		private string IndexFile
		{
			get { return Path.Combine(folderName, "modPeptides.ind"); }
		}
		private string StatFile
		{
			get { return Path.Combine(folderName, "modPeptides.stat"); }
		}
		private string TmpIndexFile
		{
			get { return Path.Combine(folderName, "modPeptides.ind_tm"); }
		}

		private string TempFile
		{
			// The name is built from the current number of temporary files, so it must be read
			// before the new name is added to tempFileNames.
			get { return Path.Combine(folderName, tempPrefix+tempFileNames.Count); }
		}

		private BinaryReader dataReader;

		private double[] masses;
		/// <summary>
		/// Length of the index arrays, equal to Count when Count is at most maxIndexLength;
		/// GetEntryIndex divides by it.
		/// </summary>
		private int min;
		/// <summary>
		/// Sequential cursor: position counts the records already returned by Next, and
		/// tablePosition is the index entry where MoveToMass starts scanning.
		/// </summary>
		private long position;
		private int tablePosition;
		private readonly string folderName;

		internal ModifiedPeptideSet(string folderName, string tempPrefix)
		{
			this.folderName = folderName;
			this.tempPrefix = tempPrefix;
		}

		internal void Init()
		{
			// Reads the layout that Write produces: peptide count, index length, min, then one
			// offset and mass pair per entry. A set that was not built in this instance needs this
			// call before range queries or MoveToMass.
			BinaryReader reader = FileUtils.GetBinaryReader(IndexFile);
			Count = reader.ReadInt64();
			var length = reader.ReadInt32();
			min = reader.ReadInt32();
			filePointers = new long[length];
			masses = new double[length];
			for (int i = 0; i < length; i++)
			{
				filePointers[i] = reader.ReadInt64();
				masses[i] = reader.ReadDouble();
			}
			reader.Close();
		}

		/// <summary>
		/// Works on the shared reader, which exists only after Reset or a range query has opened
		/// it; setting the stream does not update position, so Next's count no longer matches the
		/// stream.
		/// </summary>
		internal long FilePosition
		{
			get { return dataReader.BaseStream.Position; }
			set { dataReader.BaseStream.Seek(value, SeekOrigin.Begin); }
		}

		internal void WriteStatistics(string[] variableMods, string[][] labelMods, string folder,
			int maxMods, double maxPepMass, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
			string[] fixedMods, int nCores, string searchFolder, string infoFolder, string[] fastaFiles, DecoyStrategy decoyStrategy,
			bool includeContaminants, bool equalIl, string[] enzymes, BaseLib.Mol.EnzymeMode enzymeMode, int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
		{
			// Writes a tab-separated Key/Value text table of the build parameters; a null
			// decoyStrategy leaves decoyMode and specialAas empty.
			var writer = new StreamWriter(StatFile);
			writer.WriteLine("Key\tValue");
			writer.WriteLine("variableMods\t" + StringUtils.Concat(",", variableMods));
			writer.WriteLine("labelMods\t" + StringUtils.Concat(";", ",", labelMods));
			writer.WriteLine("folder\t" + folder);
			writer.WriteLine("maxMods\t" + maxMods);
			writer.WriteLine("maxPepMass\t" + maxPepMass);
			writer.WriteLine("hasAddtlVarMods\t" + hasAddtlVarMods);
			writer.WriteLine("addtlVarMods\t" + StringUtils.Concat(";", ",", addtlVarMods));
			writer.WriteLine("addtlVarModProteins\t" + StringUtils.Concat(";", ",", addtlVarModProteins));
			writer.WriteLine("fixedMods\t" + StringUtils.Concat(",", fixedMods));
			writer.WriteLine("nCores\t" + nCores);
			writer.WriteLine("searchFolder\t" + searchFolder);
			writer.WriteLine("infoFolder\t" + infoFolder);
			writer.WriteLine("fastaFiles\t" + StringUtils.Concat(",", fastaFiles));
			writer.WriteLine("decoyMode\t" + (decoyStrategy != null ? decoyStrategy.DecoyMode + "" : ""));
			writer.WriteLine("specialAas\t" + (decoyStrategy != null ? decoyStrategy.SpecialAas : ""));
			writer.WriteLine("includeContaminants\t" + includeContaminants);
			writer.WriteLine("equalIl\t" + equalIl);
			writer.WriteLine("enzyme\t" + StringUtils.Concat(",", enzymes));
			writer.WriteLine("enzymeMode\t" + enzymeMode);
			writer.WriteLine("maxMissedCleavages\t" + maxMissedCleavages);
			writer.WriteLine("minPepLenNoEnzyme\t" + minPepLenNoEnzyme);
			writer.WriteLine("maxPepLenNoEnzyme\t" + maxPepLenNoEnzyme);
			writer.Close();
		}

		internal void Write()
		{
			// Writes Count, the index length and min in exactly the order Init reads them,
			// followed by one offset and mass pair per entry.
			BinaryWriter writer = FileUtils.GetBinaryWriter(IndexFile);
			writer.Write(Count);
		  writer.Write(filePointers.Length);
		  writer.Write(min);
		  for (int i = 0; i < filePointers.Length; i++)
			{
				writer.Write(filePointers[i]);
				writer.Write(masses[i]);
			}
			writer.Close();
		}

		internal void Add(DatabaseModifiedPeptide pep)
		{
			// Spills the buffer once it holds maxIndexLength entries, so at most 8,000,000 pairs
			// stay in memory.
			if(! (ind.Count < maxIndexLength))
				DumpTempFile();
			ind.Add(pep.peptideIndex);
			m.Add(pep.mass);
		}

		internal void DeleteFiles()
		{
			// Removes only the three final output files; Finish deletes the temporary files.
			if (File.Exists(PeptideFile))
				File.Delete(PeptideFile);
			if (File.Exists(IndexFile))
				File.Delete(IndexFile);
			if(File.Exists(StatFile))
				File.Delete(StatFile);
		}

		private IEnumerable<DatabaseModifiedPeptide> GetPeptidesInBin(int index)
		{
			// Opens the peptide file on first use. Reset, Next and FilePosition use the same
			// reader, so a range query also moves the stream that sequential reading uses.
			if(dataReader == null)
				dataReader = FileUtils.GetBinaryReader(PeptideFile);
			int length = GetBinLength(index);
			dataReader.BaseStream.Seek(filePointers[index], SeekOrigin.Begin);
			var res = new DatabaseModifiedPeptide[length];
			for(int i = 0; i < length; i++)
				res[i] = DatabaseModifiedPeptide.Read(dataReader);
			return res;
		}

		private int GetBinLength(int index)
		{
			// A bin runs from its index entry to the next one, and the last bin runs to Count.
			// Example: Count 20,000,000 and min 8,000,000 put entries at records 0, 2 and 5, so
			// bin 0 holds 2 records and bin 1 holds 3.
			if(index < filePointers.Length - 1)
				return (int)(GetEntryIndex(index + 1) - GetEntryIndex(index));
			return (int) (Count - GetEntryIndex(index));
		}

		public DatabaseModifiedPeptide[] GetPeptidesInRange(double minMass, double maxMass)
		{
			return GetPeptidesInRange(minMass, maxMass, long.MaxValue);
		}

		internal DatabaseModifiedPeptide[] GetPeptidesInRange(double minMass, double maxMass, long maxNum)
		{
			// The start bin can hold peptides lighter than minMass, which is why each peptide's
			// mass is checked below; a -1 from FloorIndex is clamped to bin 0.
			int low = ArrayUtils.FloorIndex(masses, minMass);
			if (low == -1)
				low = 0;
			int high = ArrayUtils.FloorIndex(masses, maxMass);
			var list = new List<DatabaseModifiedPeptide>();
			for (int i = low; i <= high; i++)
			{
				IEnumerable<DatabaseModifiedPeptide> entries = GetPeptidesInBin(i);
				foreach (DatabaseModifiedPeptide peptide in entries)
				{
					if (peptide.mass >= minMass && peptide.mass <= maxMass)
						list.Add(peptide);
				}
				// maxNum is checked only after a whole bin has been read, so the result can exceed
				// it by up to one bin's matches.
				if (list.Count >= maxNum)
					return list.ToArray();
			}
			return list.ToArray();
		}

		private void DumpTempFile()
		{
			// Sorts the buffer by mass through an order permutation and writes the entries in that
			// order, so each temporary file is mass-sorted as the merge in Finish requires.
			double[] val = new double[m.Count];
			for (int i = 0; i < val.Length; i++)
				val[i] = m[i];
			int[] order = ArrayUtils.Order(val);
			string fileName = TempFile;
			tempFileNames.Add(fileName);
			BinaryWriter writer = FileUtils.GetBinaryWriter(fileName);
			for (int i = 0; i < val.Length; i++)
			{
				var pep = new DatabaseModifiedPeptide(ind[order[i]], m[order[i]]);
				pep.Write(writer);
			}
			writer.Close();
			ind.Clear();
			m.Clear();
			GC.Collect();
		}

		/// <summary>
		/// Writes out the remaining buffer without merging, leaving the temporary files listed in
		/// tempFileNames; no peptide file or index is built.
		/// </summary>
		internal void Finish2()
		{
			if (m.Count > 0)
				DumpTempFile();
			m = null;
			ind = null;
		}

		internal void Finish(int nCores, string infoFolder, bool externalCalculations)
		{
			if (m.Count > 0)
				DumpTempFile();
			m = null;
			ind = null;
			// Reduces the number of temporary files first, because the merge below keeps one open
			// reader per remaining file.
			ReduceTmpFiles(nCores, infoFolder, externalCalculations);
			int n = tempFileNames.Count;
			var readers = new BinaryReader[n];
			var peptides = new DatabaseModifiedPeptide[n];
			Count = 0;
			BinaryWriter peptideWriter = FileUtils.GetBinaryWriter(PeptideFile);
			BinaryWriter indexWriter = FileUtils.GetBinaryWriter(TmpIndexFile);
			for (int i = 0; i < n; i++)
			{
				readers[i] = FileUtils.GetBinaryReader(tempFileNames[i]);
				peptides[i] = DatabaseModifiedPeptide.Read(readers[i]);
			}
			Stream peptideStream = peptideWriter.BaseStream;
			// Each pass writes every head entry that has the smallest mass, records that entry's
			// file offset and mass in the temporary index, then refills those heads from their
			// readers; the loop ends once every head is null.
			while (true)
			{
				double minDouble = DigestionUtil.GetSmallest(peptides);
				var pepInds = DigestionUtil.GetIndices(peptides, minDouble);
				DatabaseModifiedPeptide[] currentPeptides = ArrayUtils.SubArray(peptides, pepInds);
				foreach (DatabaseModifiedPeptide currentPeptide in currentPeptides)
				{
					indexWriter.Write(peptideStream.Position);
					indexWriter.Write(currentPeptide.mass);
					currentPeptide.Write(peptideWriter);
					Count++;
				}
				foreach (int pepInd in pepInds)
				{
					int j = pepInd;
					peptides[j] = DatabaseModifiedPeptide.Read(readers[j]);
				}
				bool write = true;
				for (int j = 0; j < n; j++)
				{
					if (peptides[j] != null)
					{
						write = false;
						break;
					}
				}
				if (write)
				{
					break;
				}
			}
			peptideWriter.Close();
			indexWriter.Close();
			foreach (BinaryReader reader in readers)
				reader.Close();
			foreach (string fileName in tempFileNames)
				File.Delete(fileName);
			tempFileNames = null;
			// Builds the in-memory index: it keeps every entry when Count fits within
			// maxIndexLength, and otherwise min evenly spaced samples.
			min = (int) Math.Min(Count, maxIndexLength);
			filePointers = new long[min];
			masses = new double[min];
			BinaryReader tmpIndexReader = FileUtils.GetBinaryReader(TmpIndexFile);
			if (min == Count)
			{
				for (int i = 0; i < min; i++)
				{
					long filePointer = tmpIndexReader.ReadInt64();
					double mass = tmpIndexReader.ReadDouble();
					filePointers[i] = filePointer;
					masses[i] = mass;
				}
			}
			else
			{
				// previous starts at -1, so entry 0 reads exactly one record. Each later entry
				// reads GetEntryIndex(i) - previous records and keeps the last, which lands on
				// record GetEntryIndex(i); with the GetBinLength example, entry 1 reads records 1
				// and 2 and keeps record 2.
				long previous = -1;
				for (int i = 0; i < min; i++)
				{
					long filePointer = long.MaxValue;
					double mass = double.NaN;
					for (int j = 0; j < GetEntryIndex(i) - previous; j++)
					{
						filePointer = tmpIndexReader.ReadInt64();
						mass = tmpIndexReader.ReadDouble();
					}
					filePointers[i] = filePointer;
					masses[i] = mass;
					previous = GetEntryIndex(i);
				}
			}
			tmpIndexReader.Close();
			File.Delete(TmpIndexFile);
		}

		private void ReduceTmpFiles(int nCores, string infoFolder, bool externalCalculations)
		{
			// Each round joins the pairs chosen by GetSmallestFiles, then drops the second file of
			// each pair from the list.
			while (tempFileNames.Count > 1)
			{
				int[] indices = GetSmallestFiles(nCores);
				var files = new string[indices.Length / 2];
				var deleteFiles = new string[indices.Length / 2];
				for (int i = 0; i < indices.Length / 2; i++)
				{
					files[i] = tempFileNames[indices[i]];
					// Pairs the smallest chosen file with the largest: with sizes a<b<c<d the
					// pairs are (a,d) and (b,c).
					deleteFiles[i] = tempFileNames[indices[indices.Length - i - 1]];
				}
				var joinTmpPeptideFiles = new JoinTmpModPeptideFiles(infoFolder, folderName, files, deleteFiles, externalCalculations);
				joinTmpPeptideFiles.Start();
				foreach (string deleteFileName in deleteFiles)
					tempFileNames.Remove(deleteFileName);
			}
		}

		private int[] GetSmallestFiles(int nCores)
		{
			long[] fileSizes = GetFileSizes();
			int[] indices = ArrayUtils.Order(fileSizes);
			// Uses at most 2*nCores of the smallest files and drops one when the count is odd so
			// every file has a partner; with 5 files and nCores 2, the four smallest are used.
			if (indices.Length > 2 * nCores)
				indices = ArrayUtils.SubArray(indices, 2 * nCores);
			if (indices.Length % 2 == 1)
				indices = ArrayUtils.SubArray(indices, indices.Length - 1);
			return indices;
		}

		private long[] GetFileSizes()
		{
			var res = new long[tempFileNames.Count];
			for (int i = 0; i < res.Length; i++)
			{
				var fileInfo = new FileInfo(tempFileNames[i]);
				res[i] = fileInfo.Length;
			}
			return res;
		}

		private long GetEntryIndex(int i)
		{
			// Record number of index entry i, spreading min entries evenly over Count records;
			// Count*i is computed first and the integer division then rounds down.
			return (Count * i / min);
		}

		public void Dispose()
		{
			// Releases the reader and the in-memory arrays and lists; the files on disk stay in
			// place.
			if (dataReader != null)
			{
				dataReader.Close();
				dataReader = null;
			}
			filePointers = null;
			masses = null;
			if (tempFileNames != null)
				tempFileNames.Clear();
			tempFileNames = null;
			if (ind != null)
				ind.Clear();
			ind = null;
			if (m != null)
				m.Clear();
			m = null;
		}

		internal void Reset()
		{
			// Must run before Next; it opens or rewinds the shared reader and resets both cursors.
			if (dataReader == null)
				dataReader = FileUtils.GetBinaryReader(PeptideFile);
			else
				dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
			position = 0;
			tablePosition = 0;
		}

		internal DatabaseModifiedPeptide Next()
		{
			if (position >= Count)
				return null;
			position++;
			// Moves tablePosition forward once its entry's record number falls behind the read
			// position, so MoveToMass scans start near the cursor.
			if (GetEntryIndex(tablePosition) < position)
				tablePosition++;
			return DatabaseModifiedPeptide.Read(dataReader);
		}

		internal bool HasNext()
		{
			return position < Count;
		}

		internal void MoveToMass(double mass)
		{
			int newTablePosition = tablePosition;
			// Scans forward to the first entry whose mass is not below the target, or to the last
			// entry, then steps back one so the chosen entry lies below the target.
			while (newTablePosition < filePointers.Length - 1 && masses[newTablePosition] < mass)
				newTablePosition++;
			newTablePosition--;
			// Jumps only forward, and only when the target entry is more than 49 records ahead;
			// shorter gaps are left to Next. position and tablePosition are set to that entry so
			// Next stays in step with the seek.
			if (newTablePosition > tablePosition && GetEntryIndex(newTablePosition) - position > 49)
			{
				position = GetEntryIndex(newTablePosition);
				tablePosition = newTablePosition;
				dataReader.BaseStream.Seek(filePointers[newTablePosition], SeekOrigin.Begin);
			}
		}
	}
}
