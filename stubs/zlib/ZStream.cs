// Stand-in for the zlib.net library (namespace zlib): the inflate side of ZStream that MzMl.cs
// calls, over System.IO.Compression.DeflateStream.
using System;
using System.IO;
using System.IO.Compression;

namespace zlib
{
    public static class zlibConst
    {
        public const int Z_OK = 0;
        public const int Z_STREAM_END = 1;
        public const int Z_DATA_ERROR = -3;
    }

    public class ZStreamException : IOException
    {
        public ZStreamException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Inflates a zlib stream (2-byte header, deflate data, checksum). The first inflate call
    /// decompresses all of next_in; each call then fills next_out from next_out_index with up to
    /// avail_out bytes and returns Z_STREAM_END once everything has been handed out.
    /// </summary>
    public class ZStream
    {
        public byte[] next_in;
        public int next_in_index;
        public int avail_in;
        public byte[] next_out;
        public int next_out_index;
        public int avail_out;
        public string msg;
        private byte[] output;
        private int outputPos;

        public int inflateInit()
        {
            output = null;
            outputPos = 0;
            msg = null;
            return zlibConst.Z_OK;
        }

        public int inflate(int flush)
        {
            if (output == null)
            {
                if (avail_in < 2 || (next_in[next_in_index] & 0x0f) != 8 ||
                    (next_in[next_in_index] * 256 + next_in[next_in_index + 1]) % 31 != 0)
                {
                    msg = "incorrect header check";
                    return zlibConst.Z_DATA_ERROR;
                }
                try
                {
                    using (var input = new MemoryStream(next_in, next_in_index + 2, avail_in - 2))
                    using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
                    using (var result = new MemoryStream())
                    {
                        deflate.CopyTo(result);
                        output = result.ToArray();
                    }
                }
                catch (InvalidDataException e)
                {
                    msg = e.Message;
                    return zlibConst.Z_DATA_ERROR;
                }
                next_in_index += avail_in;
                avail_in = 0;
            }
            int n = Math.Min(avail_out, output.Length - outputPos);
            Buffer.BlockCopy(output, outputPos, next_out, next_out_index, n);
            outputPos += n;
            next_out_index += n;
            avail_out -= n;
            return outputPos == output.Length ? zlibConst.Z_STREAM_END : zlibConst.Z_OK;
        }

        public int inflateEnd()
        {
            output = null;
            return zlibConst.Z_OK;
        }
    }
}
