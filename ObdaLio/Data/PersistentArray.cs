/*
 * Keeps a typed array backed by a binary file. The array is loaded lazily on the first read and
 * written through on every non-null assignment. The cache in _data and the file at _path form the
 * shared state: Nullify drops only the cache so the next read reloads from disk, PrependPath
 * changes where later reads and writes go, and Dispose forgets both. Only float, double, ushort,
 * bool, string, byte, int and long elements are handled. Any other T throws when storing, or when
 * loading from an existing file.
 */
using System;
using System.IO;
using BaseLib.Util;

namespace ObdaLio.Data
{
    public class PersistentArray<T>
    {
        private string _path;
        /// <summary>
        /// Null means nothing is loaded yet. While it stays null, every read of Data checks the
        /// file again.
        /// </summary>
        private T[] _data;

        public PersistentArray(string path)
        {
            _path = path;
        }

        public T[] Data
        {
            get
            {
                // Loads only while the cache is empty. Once loaded, later reads return the same
                // array without touching the file, even if the file has changed.
                if (_data == null)
                {
                    // A missing file is not an error: Data simply returns null.
                    if (File.Exists(_path))
                    {
                        BinaryReader r = FileUtils.GetBinaryReader(_path);
                        // Each branch reads the concrete array type and casts it to T[]. The cast
                        // matches because typeof(T) chose the branch.
                        if (typeof(T) == typeof(float))
                            _data = FileUtils.ReadFloatArray(r) as T[];
                        else if (typeof(T) == typeof(ushort))
                            _data = FileUtils.ReadUshortArray(r) as T[];
                        else if (typeof(T) == typeof(bool))
                            _data = FileUtils.ReadBooleanArray(r) as T[];
                        else if (typeof(T) == typeof(string))
                            _data = FileUtils.ReadStringArray(r) as T[];
                        else if (typeof(T) == typeof(byte))
                            _data = FileUtils.ReadByteArray(r) as T[];
                        else if (typeof(T) == typeof(double))
                            _data = FileUtils.ReadDoubleArray(r) as T[];
                        else if (typeof(T) == typeof(int))
                            _data = FileUtils.ReadInt32Array(r) as T[];
                        else if (typeof(T) == typeof(long))
                            _data = FileUtils.ReadInt64Array(r) as T[];
                        else
                            throw new Exception("Class PersistentArray does not know how to read data of type " +
                                                typeof(T));
                        r.Close();
                    }
                }
                return _data;
            }
            set
            {
                // A null value skips the write, so it clears only the cache and leaves any
                // existing file alone; the next read loads that file again.
                if (value != null)
                {
                    BinaryWriter w = FileUtils.GetBinaryWriter(_path);
                    if (typeof(T) == typeof(float))
                        FileUtils.Write(value as float[], w);
                    else if (typeof(T) == typeof(double))
                        FileUtils.Write(value as double[], w);
                    else if (typeof(T) == typeof(ushort))
                        FileUtils.Write(value as ushort[], w);
                    else if (typeof(T) == typeof(bool))
                        FileUtils.Write(value as bool[], w);
                    else if (typeof(T) == typeof(string))
                        FileUtils.Write(value as string[], w);
                    else if (typeof(T) == typeof(byte))
                        FileUtils.Write(value as byte[], w);
                    else if (typeof(T) == typeof(int))
                        FileUtils.Write(value as int[], w);
                    else if (typeof(T) == typeof(long))
                        FileUtils.Write(value as long[], w);
                    else
                        throw new Exception("Class PersistentArray does not know how to write data of type " +
                                            typeof(T));
                    w.Close();
                }
                // The cache is updated only after the file write, so a throw for an unsupported
                // type leaves the previous cached array in place.
                _data = value;
            }
        }

        public void PrependPath(string basepath)
        {
            // This is plain string concatenation with no separator inserted. Base "out/" with path
            // "peaks.bin" gives "out/peaks.bin", but base "out" gives "outpeaks.bin". Calling it
            // twice prepends twice.
            _path = basepath + _path;
        }

        public void Nullify()
        {
            _data = null;
        }

        public void Dispose()
        {
            // After Dispose the path is null. File.Exists returns false for null, so Data then
            // reads as null.
            _path = null;
            _data = null;
        }
    }
}
