/*
 * Stores unidentified peptides in a side file named path plus ".DataU", and keeps only their byte
 * offsets in memory. Add appends a record and remembers where it starts, FillingFinished closes
 * the writer, and Get seeks to a stored offset, opening the reader on first use. Write saves the
 * offset index to path itself, and the reader constructor restores that index, so a reloaded list
 * reads peptides from the same ".DataU" file. Get keeps only the last peptide it read, so repeated
 * calls with the same index return the same object.
 */
using BaseLib.Util;
using System;
using System.IO;
using System.Collections.Generic;
using ObdaLio.Basic;
using System.IO.MemoryMappedFiles;

namespace ObdaLio.Data {
    public class UnidentifiedPeptideList : IDisposable {
        private string path;
        /// <summary>
        /// Entry i is the byte offset in ".DataU" where peptide i begins, so the list's order is
        /// its index order.
        /// </summary>
        private List<long> filePosList = new List<long>();
        private BinaryWriter dataWriter;
        private BinaryReader dataReader;
        private UnidentifiedPeptide cachedPeptide;
        /// <summary>
        /// -1 means nothing has been cached yet, because no valid index is negative.
        /// </summary>
        private int cachedPeptideIndex = -1;

        public UnidentifiedPeptideList(string path) {
            this.path = path;
            dataWriter = FileUtils.GetBinaryWriter(path + ".DataU");
        }

        public UnidentifiedPeptideList(BinaryReader reader, string path) {
            this.path = path;
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) {
                filePosList.Add(reader.ReadInt64());
            }
        }

        public void Add(UnidentifiedPeptide pep) {
            // The offset is taken before writing, so it points to the record's first byte.
            filePosList.Add(dataWriter.BaseStream.Position);
            pep.Write(dataWriter);
        }

        public int Count {
            get {
                return filePosList.Count;
            }
        }

        public UnidentifiedPeptide Get(int i) {
            // Only the most recent index is cached. Alternating between two indexes re-reads the
            // file each time and creates new objects.
            if (i == cachedPeptideIndex) {
                return cachedPeptide;
            }
            if (dataReader == null) {
                dataReader = FileUtils.GetBinaryReader(path + ".DataU");
            }
            // Seeking to the stored offset lets records be read in any order without scanning
            // through the earlier ones.
            dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
            cachedPeptide = new UnidentifiedPeptide(dataReader);
            cachedPeptideIndex = i;
            return cachedPeptide;
        }

        public void Delete() {
            CloseIo();
            File.Delete(path + ".DataU");
        }

        /// <summary>
        /// Closing the streams first lets the file be renamed. The reader is reopened from the new
        /// path on the next Get, and the cached peptide stays valid because its content does not
        /// change.
        /// </summary>
        public void Move(string path1) {
            CloseIo();
            File.Move(path + ".DataU", path1 + ".DataU");
            path = path1;
        }

        public void CloseIo() {
            if (dataReader != null) {
                dataReader.Close();
                dataReader = null;
            }
            if (dataWriter != null) {
                dataWriter.Close();
                dataWriter = null;
            }
        }

        /// <summary>
        /// After copying, the list refers to the copy, and the old file is left in place.
        /// </summary>
        public void Copy(string path1) {
            CloseIo();
            System.IO.File.Copy(path + ".DataU", path1 + ".DataU");
            path = path1;
        }

        /// <summary>
        /// Writes the count followed by each offset, which is the layout the reader constructor
        /// expects.
        /// </summary>
        public void Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            writer.Write(filePosList.Count);
            foreach (long pos in filePosList) {
                writer.Write(pos);
            }
            writer.Close();
        }

        public void FillingFinished() {
            dataWriter.Close();
            dataWriter = null;
        }

        public void Dispose() {
            CloseIo();
            filePosList.Clear();
            filePosList = null;
        }
    }




}
