/*
 * Renders a control into a bitmap and prints it on one page, shrunk to fit the page margins but
 * never enlarged. A CompoundScrollableControl is painted in full through PaintFullSize, headers
 * included, rather than only its visible part. Any other control is captured with DrawToBitmap at
 * its current size. Printing happens only if the user confirms the print dialog.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using BaseLib.Forms.Scroll;

namespace BaseLib.Forms.Base
{
    public static class Printing
    {
        /// <summary>
        /// Prints the control at its full size (a scrollable control with all of its area), scaled
        /// down to fit the page, after the user confirmed the print dialog.
        /// </summary>
        public static void PrintFullSize(Control c, string title)
        {
            Bitmap image;
            CompoundScrollableControl scrollable = c as CompoundScrollableControl;
            if (scrollable != null)
            {
                // Math.Max(1, ...) keeps the bitmap at least one pixel wide and high, because a
                // Bitmap cannot be created with a zero size.
                image = new Bitmap(Math.Max(1, scrollable.RowHeaderWidth + scrollable.TotalWidth),
                    Math.Max(1, scrollable.ColumnHeaderHeight + scrollable.TotalHeight));
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(c.BackColor);
                    scrollable.PaintFullSize(g);
                }
            }
            else
            {
                image = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height));
                c.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
            }
            using (PrintDocument doc = new PrintDocument { DocumentName = title })
            using (PrintDialog dialog = new PrintDialog { Document = doc })
            {
                doc.PrintPage += (s, e) =>
                {
                    Rectangle m = e.MarginBounds;
                    // The scale is capped at 1, so a 400 x 200 image in a 600 x 800 margin area
                    // prints at full size, while a 1200 x 200 image prints at 0.5.
                    float scale = Math.Min(1f, Math.Min(m.Width / (float)image.Width, m.Height / (float)image.Height));
                    e.Graphics.DrawImage(image, m.Left, m.Top, image.Width * scale, image.Height * scale);
                };
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    doc.Print();
                }
            }
            image.Dispose();
        }
    }
}
