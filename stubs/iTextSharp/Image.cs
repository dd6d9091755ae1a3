// Stand-in for iTextSharp 5.x (see Document.cs): an image, kept as Flate-compressed RGB samples.
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace iTextSharp.text
{
    public class Image : IElement
    {
        internal int width;
        internal int height;
        internal byte[] samples;
        internal float absoluteX;
        internal float absoluteY;

        /// <summary>
        /// The pixels of image, losslessly whatever the format (iTextSharp encodes the image in
        /// format first), as zlib data of 8-bit RGB rows from the top.
        /// </summary>
        public static Image GetInstance(System.Drawing.Image image, ImageFormat format)
        {
            var result = new Image { width = image.Width, height = image.Height };
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9c);
            uint a = 1, b = 0;
            using (var bitmap = new System.Drawing.Bitmap(image))
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
            {
                BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                byte[] row = new byte[3 * image.Width];
                for (int y = 0; y < image.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int i = 0; i < row.Length; i++)
                    {
                        // Gdi+ keeps each pixel as blue, green, red.
                        if (i % 3 == 0)
                            (row[i], row[i + 2]) = (row[i + 2], row[i]);
                        a = (a + row[i]) % 65521;
                        b = (b + a) % 65521;
                    }
                    deflate.Write(row, 0, row.Length);
                }
                bitmap.UnlockBits(data);
            }
            uint adler = (b << 16) | a;
            output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            result.samples = output.ToArray();
            return result;
        }

        /// <summary>Places the lower left corner of the image at x, y on the page.</summary>
        public void SetAbsolutePosition(float absoluteX, float absoluteY)
        {
            this.absoluteX = absoluteX;
            this.absoluteY = absoluteY;
        }
    }
}
