using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BaseLib.Forms.Base
{
    /// <summary>
    /// A 32-bit ARGB bitmap with fast pixel writes between LockBitmap and UnlockBitmap. Pixels
    /// outside the bitmap are skipped.
    /// </summary>
    public class UnsafeBitmap
    {
        private readonly int width;
        private readonly int height;
        private BitmapData data;
        private int[] pixels;

        public UnsafeBitmap(int width, int height)
        {
            this.width = width;
            this.height = height;
            Bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        }

        public Bitmap Bitmap { get; }

        public void LockBitmap()
        {
            data = Bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite,
                PixelFormat.Format32bppArgb);
            pixels = new int[width * height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }

        public void UnlockBitmap()
        {
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            Bitmap.UnlockBits(data);
            data = null;
            pixels = null;
        }

        public void SetPixel(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            pixels[y * width + x] = c.ToArgb();
        }

        /// <summary>
        /// A line of the given width (in pixels, across the line); dashed lines leave out every
        /// other pair of pixels along it.
        /// </summary>
        public void DrawLine(Color c, int x1, int y1, int x2, int y2, bool dashed, int lineWidth)
        {
            int dx = Math.Abs(x2 - x1);
            int dy = Math.Abs(y2 - y1);
            int n = Math.Max(dx, dy);
            int w = Math.Max(1, lineWidth);
            int off = (w - 1) / 2;
            for (int i = 0; i <= n; i++)
            {
                if (dashed && (i / 2) % 2 == 1)
                {
                    continue;
                }
                int x = n == 0 ? x1 : x1 + (int)Math.Round((x2 - x1) * (double)i / n);
                int y = n == 0 ? y1 : y1 + (int)Math.Round((y2 - y1) * (double)i / n);
                for (int k = 0; k < w; k++)
                {
                    if (dx >= dy)
                    {
                        SetPixel(x, y - off + k, c);
                    }
                    else
                    {
                        SetPixel(x - off + k, y, c);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the pixels (x + xs[i], y + ys[i]), e.g. a symbol outline placed at (x, y).
        /// </summary>
        public void DrawPath(Color c, int x, int y, int[] xs, int[] ys)
        {
            for (int i = 0; i < xs.Length; i++)
            {
                SetPixel(x + xs[i], y + ys[i], c);
            }
        }

        public void DrawRectangle(Color c, int x, int y, int w, int h)
        {
            DrawLine(c, x, y, x + w, y, false, 1);
            DrawLine(c, x, y + h, x + w, y + h, false, 1);
            DrawLine(c, x, y, x, y + h, false, 1);
            DrawLine(c, x + w, y, x + w, y + h, false, 1);
        }
    }
}
