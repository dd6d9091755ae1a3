using System;

namespace BaseLib.Util
{
    /// <summary>
    /// Decoding of binary number arrays (e.g. the base64-decoded arrays of mzML files).
    /// </summary>
    public static class ByteArray
    {
        public const bool endianLittle = true;

        /// <summary>
        /// Reads the bytes as 32- or 64-bit floating point numbers (<paramref name="precision"/>) of
        /// the given byte order.
        /// </summary>
        public static double[] ToDoubleArray(byte[] bytes, bool littleEndian, int precision)
        {
            int size = precision / 8;
            double[] result = new double[bytes.Length / size];
            byte[] value = new byte[size];
            for (int i = 0; i < result.Length; i++)
            {
                Array.Copy(bytes, i * size, value, 0, size);
                if (littleEndian != BitConverter.IsLittleEndian)
                {
                    Array.Reverse(value);
                }
                result[i] = size == 8 ? BitConverter.ToDouble(value, 0) : BitConverter.ToSingle(value, 0);
            }
            return result;
        }
    }
}
