/*
 * Shows a ColorScale in a tool window, with the bar painted column by column from the scale's
 * gradient, a tick at each stop and a label giving the value range. Clicking the bar opens a
 * colour dialog for the stop closest to the click. A close by the user only hides the window, so
 * the same instance and scale can be shown again.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BaseLib.Forms.Colors
{
    /// <summary>
    /// Window showing a ColorScale as a gradient bar; a click on the bar changes the colour of the
    /// nearest gradient stop. Closing the window only hides it.
    /// </summary>
    public class ColorsForm : Form
    {
        private readonly Panel bar = new Panel { Dock = DockStyle.Fill };
        private readonly Label maxLabel = new Label { Dock = DockStyle.Bottom, Height = 20 };

        public ColorsForm()
        {
            Text = "Colors";
            Size = new Size(420, 140);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ColorScale = new ColorScale();
            bar.Paint += PaintBar;
            bar.MouseClick += BarClick;
            Controls.Add(bar);
            Controls.Add(maxLabel);
        }

        public ColorScale ColorScale { get; }

        private void PaintBar(object sender, PaintEventArgs e)
        {
            int w = bar.ClientSize.Width;
            for (int x = 0; x < w; x++)
            {
                // Pixel column x gets fraction x / (w - 1), so the first column shows 0 and the
                // last shows 1; Math.Max avoids dividing by zero on a one-pixel bar.
                using (Pen p = new Pen(ColorScale.GetColorAt(x / (float)Math.Max(1, w - 1))))
                {
                    e.Graphics.DrawLine(p, x, 0, x, bar.ClientSize.Height);
                }
            }
            for (int i = 0; i < ColorScale.StopCount; i++)
            {
                int x = (int)(ColorScale.GetStopPosition(i) * (w - 1));
                e.Graphics.DrawLine(Pens.Black, x, bar.ClientSize.Height - 8, x, bar.ClientSize.Height);
            }
            maxLabel.Text = "0 .. " + ColorScale.Max.ToString("G4", CultureInfo.InvariantCulture) +
                            (ColorScale.IsLogarithmic ? " (log)" : "");
        }

        private void BarClick(object sender, MouseEventArgs e)
        {
            // The click maps to the same fraction the painting uses, so on a 501-pixel bar a click
            // at x = 110 gives 0.22, nearest the stop at 0.2; ties keep the lower index because
            // only a strictly smaller distance replaces it.
            float f = e.X / (float)Math.Max(1, bar.ClientSize.Width - 1);
            int nearest = 0;
            for (int i = 1; i < ColorScale.StopCount; i++)
            {
                if (Math.Abs(ColorScale.GetStopPosition(i) - f) < Math.Abs(ColorScale.GetStopPosition(nearest) - f))
                {
                    nearest = i;
                }
            }
            using (ColorDialog d = new ColorDialog { Color = ColorScale.GetStopColor(nearest) })
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    ColorScale.SetStopColor(nearest, d.Color);
                    bar.Invalidate();
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close requested by the user becomes a hide; other close reasons still let the
            // form close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
