using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BaseLib.Util
{
    /// <summary>
    /// File and folder helpers and the binary format of the intermediate files: an array is its
    /// Int32 length (-1 for null) followed by its elements; a string is a bool "not null" followed
    /// by BinaryWriter.Write(string).
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Folder of the BaseLib assembly (the folder of the executables), without a trailing separator.
        /// </summary>
        public static readonly string executablePath = Path.GetDirectoryName(typeof(FileUtils).Assembly.Location);

        public const string fastaFilter = "Fasta file (*.fasta;*.fas;*.fa)|*.fasta;*.fas;*.fa|All files (*.*)|*.*";

        public static string GetConfigPath()
        {
            return Path.Combine(executablePath, "conf");
        }

        public static string GetContaminantFilePath()
        {
            return Path.Combine(GetConfigPath(), "contaminants.fasta");
        }

        /// <summary>
        /// The identifier is the header up to the first blank.
        /// </summary>
        public static string GetContaminantParseRule()
        {
            return ">([^ ]*)";
        }

        public static bool IsNet45OrNewer()
        {
            // ReflectionContext exists from .NET 4.5 on.
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }

        public static BinaryReader GetBinaryReader(string file)
        {
            return new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16));
        }

        public static BinaryWriter GetBinaryWriter(string file)
        {
            return new BinaryWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16));
        }

        /// <summary>
        /// A reader of a text file; a name ending in .gz is read through gzip decompression.
        /// </summary>
        public static StreamReader GetReader(string file)
        {
            Stream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            if (file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            {
                s = new GZipStream(s, CompressionMode.Decompress);
            }
            return new StreamReader(s);
        }

        public static string GetFileSizeString(this string file)
        {
            double size = new FileInfo(file).Length;
            string[] units = {"B", "KB", "MB", "GB", "TB"};
            int u = 0;
            while (size >= 1024 && u < units.Length - 1)
            {
                size /= 1024;
                u++;
            }
            return u == 0 ? size + " B" : size.ToString("0.0") + " " + units[u];
        }

        public static string GetMd5HashFromFile(string file)
        {
            using (var md5 = MD5.Create())
            using (var s = File.OpenRead(file))
            {
                var sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(s))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static void DeleteFile(string file)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Deletes the folder with its content; a missing folder is left alone.
        /// </summary>
        public static void Rmdir(string folder)
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Deletes the files in the folder whose names end with suffix.
        /// </summary>
        public static void RemoveFiles(string folder, string suffix)
        {
            foreach (string file in Directory.GetFiles(folder))
            {
                if (file.EndsWith(suffix))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Copies the file into the folder, replacing a file of the same name.
        /// </summary>
        public static void Copy(string file, string folder)
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        }

        /// <summary>
        /// Moves the file into the folder, replacing a file of the same name.
        /// </summary>
        public static void Move(string file, string folder)
        {
            string dest = Path.Combine(folder, Path.GetFileName(file));
            DeleteFile(dest);
            File.Move(file, dest);
        }

        /// <summary>
        /// Makes dest a copy of the content of source (dest is created if missing).
        /// </summary>
        public static void CopyFolder(string source, string dest, bool overwrite)
        {
            Directory.CreateDirectory(dest);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite);
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyFolder(dir, Path.Combine(dest, Path.GetFileName(dir)), overwrite);
            }
        }

        /// <summary>
        /// Moves source into the folder dest if dest exists, else to the path dest.
        /// </summary>
        public static void MoveFolder(string source, string dest)
        {
            if (Directory.Exists(dest))
            {
                dest = Path.Combine(dest, Path.GetFileName(source.TrimEnd('\\', '/')));
            }
            MoveFolderOld(source, dest);
        }

        /// <summary>
        /// Moves source to the path dest, merging into an existing dest and working across drives.
        /// </summary>
        public static void MoveFolderOld(string source, string dest)
        {
            if (!Directory.Exists(dest))
            {
                try
                {
                    Directory.Move(source, dest);
                    return;
                }
                catch (IOException)
                {
                    // another drive: copy and delete
                }
            }
            CopyFolder(source, dest, true);
            Rmdir(source);
        }

        private static void WritePrimitive(Array x, int size, BinaryWriter w)
        {
            w.Write(x?.Length ?? -1);
            if (x == null)
            {
                return;
            }
            byte[] b = new byte[x.Length*size];
            Buffer.BlockCopy(x, 0, b, 0, b.Length);
            w.Write(b);
        }

        private static T[] ReadPrimitive<T>(BinaryReader r, int size)
        {
            int n = r.ReadInt32();
            if (n < 0)
            {
                return null;
            }
            T[] x = new T[n];
            byte[] b = r.ReadBytes(n*size);
            if (b.Length != n*size)
            {
                throw new EndOfStreamException();
            }
            Buffer.BlockCopy(b, 0, x, 0, b.Length);
            return x;
        }

        private static void WriteArray<T>(T[] x, BinaryWriter w, Action<T> write)
        {
            w.Write(x?.Length ?? -1);
            if (x != null)
            {
                foreach (T t in x)
                {
                    write(t);
                }
            }
        }

        private static T[] ReadArray<T>(BinaryReader r, Func<T> read)
        {
            int n = r.ReadInt32();
            if (n < 0)
            {
                return null;
            }
            T[] x = new T[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = read();
            }
            return x;
        }

        public static void Write(float[] x, BinaryWriter w) { WritePrimitive(x, 4, w); }
        public static void Write(double[] x, BinaryWriter w) { WritePrimitive(x, 8, w); }
        public static void Write(int[] x, BinaryWriter w) { WritePrimitive(x, 4, w); }
        public static void Write(long[] x, BinaryWriter w) { WritePrimitive(x, 8, w); }
        public static void Write(ushort[] x, BinaryWriter w) { WritePrimitive(x, 2, w); }
        public static void Write(byte[] x, BinaryWriter w) { WritePrimitive(x, 1, w); }
        public static void Write(bool[] x, BinaryWriter w) { WritePrimitive(x, 1, w); }
        public static void Write(string[] x, BinaryWriter w) { WriteArray(x, w, s => WriteString(s, w)); }
        public static void Write(int[][] x, BinaryWriter w) { WriteArray(x, w, a => Write(a, w)); }
        public static void Write(double[][] x, BinaryWriter w) { WriteArray(x, w, a => Write(a, w)); }

        public static void Write(IList<long> x, BinaryWriter w)
        {
            w.Write(x.Count);
            foreach (long l in x)
            {
                w.Write(l);
            }
        }

        public static float[] ReadFloatArray(this BinaryReader r) { return ReadPrimitive<float>(r, 4); }
        public static float[] ReadSingleArray(this BinaryReader r) { return ReadPrimitive<float>(r, 4); }
        public static double[] ReadDoubleArray(this BinaryReader r) { return ReadPrimitive<double>(r, 8); }
        public static int[] ReadInt32Array(this BinaryReader r) { return ReadPrimitive<int>(r, 4); }
        public static long[] ReadInt64Array(this BinaryReader r) { return ReadPrimitive<long>(r, 8); }
        public static ushort[] ReadUshortArray(this BinaryReader r) { return ReadPrimitive<ushort>(r, 2); }
        public static byte[] ReadByteArray(this BinaryReader r) { return ReadPrimitive<byte>(r, 1); }
        public static bool[] ReadBooleanArray(this BinaryReader r) { return ReadPrimitive<bool>(r, 1); }
        public static string[] ReadStringArray(this BinaryReader r) { return ReadArray(r, () => ReadString(r)); }
        public static int[][] Read2DInt32Array(this BinaryReader r) { return ReadArray(r, () => ReadInt32Array(r)); }
        public static double[][] Read2DDoubleArray(this BinaryReader r) { return ReadArray(r, () => ReadDoubleArray(r)); }

        public static void WriteString(string s, BinaryWriter w)
        {
            w.Write(s != null);
            if (s != null)
            {
                w.Write(s);
            }
        }

        public static string ReadString(BinaryReader r)
        {
            return r.ReadBoolean() ? r.ReadString() : null;
        }
    }
}
