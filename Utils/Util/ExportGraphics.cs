using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using iTextSharp.text.pdf;

namespace Utils.Util
{
    /// <summary>
    /// Draws a control and its children into an IGraphics, e.g. to save a viewer as an image.
    /// </summary>
    public static class ExportGraphics
    {
        private const string filter = "PDF document (*.pdf)|*.pdf|PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|" +
                                      "BMP image (*.bmp)|*.bmp|GIF image (*.gif)|*.gif|TIFF image (*.tif)|*.tif";

        /// <summary>
        /// Saves the drawing of the control as an image, or as a one-page PDF holding it for a .pdf
        /// file. With the dialog the user picks the file (name is the suggested file name), without
        /// it the file is name, as PNG when it has no known extension.
        /// </summary>
        public static void ExportGraphic(Control c, string name, bool showDialog = true)
        {
            string file = name;
            if (showDialog)
            {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = filter, FileName = name ?? "" })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    file = dialog.FileName;
                }
            }
            string extension = Path.GetExtension(file).ToLowerInvariant();
            ImageFormat format = GetFormat(extension);
            if (format == null)
            {
                file += ".png";
                format = ImageFormat.Png;
            }
            using (Bitmap bitmap = new Bitmap(System.Math.Max(1, c.Width), System.Math.Max(1, c.Height)))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(c.BackColor);
                    Paint(new CGraphics(g), c, true);
                }
                if (extension == ".pdf")
                {
                    SavePdf(bitmap, file, format);
                }
                else
                {
                    bitmap.Save(file, format);
                }
            }
        }

        /// <summary>
        /// Writes the bitmap, as an image of the given format, as the page of a PDF file, one point
        /// per pixel.
        /// </summary>
        private static void SavePdf(Bitmap bitmap, string file, ImageFormat format)
        {
            iTextSharp.text.Document document = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(bitmap.Width, bitmap.Height));
            PdfWriter.GetInstance(document, new FileStream(file, FileMode.Create));
            document.Open();
            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(bitmap, format);
            image.SetAbsolutePosition(0, 0);
            document.Add(image);
            document.Close();
        }

        private static ImageFormat GetFormat(string extension)
        {
            switch (extension)
            {
                // A PDF holds the drawing as a lossless image.
                case ".pdf":
                case ".png":
                    return ImageFormat.Png;
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Draws the control at its location within its parent (the origin of g).
        /// </summary>
        public static void DoPaint(IGraphics g, Control c)
        {
            if (c == null)
            {
                return;
            }
            g.TranslateTransform(c.Left, c.Top);
            Paint(g, c, c.Parent == null || !c.Parent.Visible || c.Visible);
            g.TranslateTransform(-c.Left, -c.Top);
        }

        /// <summary>
        /// Draws the control with its top left at the origin of g. A child is left out when it is
        /// hidden while its parent shows (controls off screen count as hidden, so visibility is
        /// only checked below a visible parent).
        /// </summary>
        private static void Paint(IGraphics g, Control c, bool visible)
        {
            if (!visible)
            {
                return;
            }
            switch (c)
            {
                case BaseDrawControl d:
                    d.DoPaintBackground(g);
                    d.DoPaint(g);
                    return;
                case BasicUserControl u:
                    u.DoPaintBackground(g);
                    u.DoPaint(g);
                    return;
                case Label label:
                    PaintLabel(g, label);
                    return;
            }
            if (c.Controls.Count == 0)
            {
                using (Bitmap b = new Bitmap(System.Math.Max(1, c.Width), System.Math.Max(1, c.Height)))
                {
                    c.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                    g.DrawImageUnscaled(b, 0, 0);
                }
                return;
            }
            for (int i = c.Controls.Count - 1; i >= 0; i--)
            {
                Control child = c.Controls[i];
                g.TranslateTransform(child.Left, child.Top);
                Paint(g, child, !c.Visible || child.Visible);
                g.TranslateTransform(-child.Left, -child.Top);
            }
        }

        private static void PaintLabel(IGraphics g, Label label)
        {
            StringFormat format = new StringFormat();
            int a = (int)label.TextAlign;
            // ContentAlignment: bits 0-2 top, 4-6 middle, 8-10 bottom row; left, center, right.
            format.LineAlignment = a >= 256 ? StringAlignment.Far : a >= 16 ? StringAlignment.Center : StringAlignment.Near;
            int column = a >= 256 ? a / 256 : a >= 16 ? a / 16 : a;
            format.Alignment = column == 1 ? StringAlignment.Near : column == 2 ? StringAlignment.Center : StringAlignment.Far;
            using (SolidBrush brush = new SolidBrush(label.ForeColor))
            {
                g.DrawString(label.Text, label.Font, brush, new RectangleF(0, 0, label.Width, label.Height), format);
            }
        }
    }
}
