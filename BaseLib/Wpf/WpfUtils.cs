/*
 * Produces frozen WPF images from GDI+ drawing. LoadBitmap round-trips a System.Drawing bitmap
 * through an in-memory PNG. Icon gives each glyph a fresh 32x32 antialiased canvas with a 4-pixel
 * pen and a solid brush in one color, and hands them to a drawing delegate. Each public Get method
 * supplies one such delegate, either strokes and fills or centered text through Text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace BaseLib.Wpf
{
    /// <summary>
    /// Conversion of System.Drawing bitmaps for WPF, and the stock icons of the ribbons, drawn
    /// here as simple 32x32 glyphs.
    /// </summary>
    public static class WpfUtils
    {
        public static BitmapSource LoadBitmap(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                // The stream must be rewound after Save, or the decoder would start reading at its
                // end.
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                image.Freeze();
                return image;
            }
        }

        private delegate void Draw(Graphics g, Pen pen, Brush brush);

        private static BitmapSource Icon(Color color, Draw draw)
        {
            using (Bitmap b = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(b))
            using (Pen pen = new Pen(color, 4))
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                draw(g, pen, brush);
                // The bitmap is converted before the using blocks dispose it.
                return LoadBitmap(b);
            }
        }

        private static BitmapSource Text(string s, Color color)
        {
            return Icon(color, (g, pen, brush) =>
            {
                // Text longer than one character, such as PDF, gets an 11-point font instead of 20
                // so that it fits in 32 pixels.
                using (Font font = new Font("Arial", s.Length > 1 ? 11 : 20, System.Drawing.FontStyle.Bold))
                {
                    // Centering in both directions inside the full 32x32 rectangle places the text
                    // in the middle of the icon.
                    StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(s, font, brush, new RectangleF(0, 0, 32, 32), f);
                }
            });
        }

        public static BitmapSource GetPlusBitmap() => Icon(Color.DarkGreen, (g, p, b) =>
        {
            g.DrawLine(p, 16, 5, 16, 27);
            g.DrawLine(p, 5, 16, 27, 16);
        });

        public static BitmapSource GetMinusBitmap() => Icon(Color.DarkRed, (g, p, b) => g.DrawLine(p, 5, 16, 27, 16));

        public static BitmapSource GetExitBitmap() => Icon(Color.DarkRed, (g, p, b) =>
        {
            g.DrawLine(p, 7, 7, 25, 25);
            g.DrawLine(p, 25, 7, 7, 25);
        });

        public static BitmapSource GetMinMaxRibbonBitmap() => Icon(Color.DimGray, (g, p, b) =>
        {
            g.DrawLine(p, 6, 20, 16, 10);
            g.DrawLine(p, 16, 10, 26, 20);
        });

        public static BitmapSource GetOpenBitmap() => Icon(Color.Goldenrod, (g, p, b) =>
            g.FillPolygon(b, new[] { new Point(3, 8), new Point(12, 8), new Point(15, 11), new Point(29, 11), new Point(29, 26), new Point(3, 26) }));

        public static BitmapSource GetSaveBitmap() => Icon(Color.SteelBlue, (g, p, b) =>
        {
            g.FillRectangle(b, 4, 4, 24, 24);
            // The white brushes are shared stock objects from Brushes and are not disposed here.
            g.FillRectangle(Brushes.White, 9, 6, 14, 8);
            g.FillRectangle(Brushes.White, 10, 19, 12, 8);
        });

        public static BitmapSource GetToolsBitmap() => Icon(Color.DimGray, (g, p, b) =>
        {
            g.DrawLine(p, 8, 24, 20, 12);
            g.DrawEllipse(p, 17, 5, 10, 10);
        });

        public static BitmapSource GetHelpBitmap() => Text("?", Color.RoyalBlue);
        public static BitmapSource GetPdfBitmap() => Text("PDF", Color.Firebrick);
    }
}
