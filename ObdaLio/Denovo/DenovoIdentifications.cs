/*
 * Keeps an array of de novo results and saves or loads it as a single binary file at a given path:
 * a count followed by one record per result. One constructor allocates empty slots to fill; the
 * other defers loading until Count or Read is called.
 */
using System.IO;
using BaseLib.Util;
using ObdaLio.Basic;

namespace ObdaLio.Denovo
{
    public class DenovoIdentifications
    {
        private string path;

        public DenovoResult[] Result { get; private set; }

        public DenovoIdentifications(string path, int len)
        {
            this.path = path;
            // The slots start empty, and every one must hold a result before Write, since each
            // result is asked to write itself.
            Result = new DenovoResult[len];
        }

        public DenovoIdentifications(string path)
        {
            this.path = path;
        }

        public int Count
        {
            get
            {
                // Reads from disk on first use. If the file does not exist, Read leaves Result
                // unset.
                if (Result == null)
                {
                    Read();
                }
                return Result.Length;
            }
        }

        public void Read()
        {
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            int n = reader.ReadInt32();
            Result = new DenovoResult[n];
            for (int i = 0; i < n; i++)
            {
                Result[i] = new DenovoResult(reader);
            }
            reader.Close();
        }

        public void Write()
        {
            // An existing file is deleted first, so the new file contains only the current
            // results.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            int n = Result.Length;
            writer.Write(n);
            for (int i = 0; i < n; i++)
            {
                Result[i].Write(writer);
            }
            writer.Close();
        }

        public void Dispose()
        {
            path = null;
            Result = null;
        }
    }
}
