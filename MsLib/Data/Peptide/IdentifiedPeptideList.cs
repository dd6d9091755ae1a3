/*
 * Keeps identified peptides on disk and only their offsets in memory. The writing constructor
 * opens path.Data, and Add records the stream position before it serializes each peptide.
 * FillingFinished closes that writer before Get opens a reader on the same file. Write saves the
 * offset table at path, and the reading constructor loads it back. Get seeks to the stored offset
 * and caches a single peptide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// Peptides are written one after another to a ".Data" file beside path; the offset table,
    /// written at path itself, allows random access.
    /// </summary>
    public class IdentifiedPeptideList : IDisposable
    {
        private string path;
        private List<long> filePosList = new List<long>();
        private BinaryWriter dataWriter;
        private BinaryReader dataReader;
        private IdentifiedPeptide cachedPeptide;
        /// <summary>
        /// −1 means nothing is cached, since index 0 is valid.
        /// </summary>
        private int cachedPeptideIndex = -1;

        public IdentifiedPeptideList(string path)
        {
            this.path = path;
            dataWriter = FileUtils.GetBinaryWriter(path + ".Data");
        }

        /// <summary>Loads the offset table; the data file is opened by Get.</summary>
        public IdentifiedPeptideList(BinaryReader reader, string path)
        {
            this.path = path;
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                filePosList.Add(reader.ReadInt64());
            }
        }

        public void Add(IdentifiedPeptide pep)
        {
            // The position is taken before writing, so it points at the start of the record.
            filePosList.Add(dataWriter.BaseStream.Position);
            pep.Write(dataWriter);
        }

        public int Count
        {
            get { return filePosList.Count; }
        }

        /// <summary>The last peptide read is cached. Reads must follow FillingFinished.</summary>
        public IdentifiedPeptide Get(int i)
        {
            // Repeated calls with the same index return the same instance, so every caller shares
            // it.
            if (i == cachedPeptideIndex)
            {
                return cachedPeptide;
            }
            if (dataReader == null)
            {
                dataReader = FileUtils.GetBinaryReader(path + ".Data");
            }
            dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
            cachedPeptide = new IdentifiedPeptide(dataReader);
            cachedPeptideIndex = i;
            return cachedPeptide;
        }

        public string GetSequence(int i)
        {
            return Get(i).Sequence;
        }

        public bool IsUniqueGroup(int i)
        {
            return Get(i).UniqueGroup;
        }

        public void Delete()
        {
            CloseIo();
            File.Delete(path + ".Data");
        }

        /// <summary>
        /// Closes both streams first, because a file cannot be moved while a stream is open on it.
        /// The cache is reset so the next Get rereads from the new file. The offset file at path is
        /// not moved.
        /// </summary>
        public void Move(string path1)
        {
            CloseIo();
            File.Move(path + ".Data", path1 + ".Data");
            path = path1;
            cachedPeptideIndex = -1;
        }

        public void CloseIo()
        {
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (dataWriter != null)
            {
                dataWriter.Close();
                dataWriter = null;
            }
        }

        /// <summary>Writes the offset table at path.</summary>
        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            writer.Write(filePosList.Count);
            foreach (long pos in filePosList)
            {
                writer.Write(pos);
            }
            writer.Close();
        }

        /// <summary>
        /// Needs the writer opened by the path constructor; the reading constructor never opens
        /// one.
        /// </summary>
        public void FillingFinished()
        {
            dataWriter.Close();
            dataWriter = null;
        }

        /// <summary>
        /// Closes the streams and forgets the offsets, but deletes no files.
        /// </summary>
        public void Dispose()
        {
            CloseIo();
            filePosList.Clear();
        }
    }
}
