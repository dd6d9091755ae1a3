/*
 * Draws the isotope simulation plot: first the background with optional grid and zero lines, then
 * the profile supplied by an IsotopeViewer. The viewer is the shared source of tics, the
 * logarithmic flag and the binned data. The panel holds the ranges in XMin..XMax and YMin..YMax
 * and maps values to pixels through ModelToViewX and ModelToViewY. Drawing works per pixel column,
 * so a width change discards the viewer's data and asks it for new data before drawing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using Utils.Util;

namespace ObdaLio.Viewer.Forms
{
    /// <summary>
    /// Plot area of the isotope simulation: grid and zero lines at the viewer's tics, and the
    /// simulated profile drawn per pixel column from the viewer's binned minima and maxima.
    /// </summary>
    public class IsotopePanel : BaseDrawControl
    {
        public Color HorizontalGridColor { get; set; } = Color.LightGray;
        public Color VerticalGridColor { get; set; } = Color.LightGray;
        public int HorizontalGridWidth { get; set; } = 1;
        public int VerticalGridWidth { get; set; } = 1;
        public Color HorizontalZeroColor { get; set; } = Color.Black;
        public Color VerticalZeroColor { get; set; } = Color.Black;
        public int HorizontalZeroWidth { get; set; } = 1;
        public int VerticalZeroWidth { get; set; } = 1;
        public bool HorizontalZeroVisible { get; set; }
        public bool VerticalZeroVisible { get; set; }
        public GridType HorizontalGrid { get; set; }
        public GridType VerticalGrid { get; set; }
        /// <summary>
        /// Ranges of the plotted values. On a logarithmic plot YMin and YMax are in log10 units,
        /// because ModelToViewY converts intensities before scaling.
        /// </summary>
        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
        /// <summary>
        /// While no viewer is set, only the background is painted.
        /// </summary>
        public IsotopeViewer IsotopePlot { private get; set; }
        /// <summary>
        /// -1 matches no real width, so the first paint always asks the viewer for fresh data.
        /// </summary>
        private int oldWidth = -1;

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        public override void DoPaintBackground(IGraphics g)
        {
            using (SolidBrush b = new SolidBrush(BackColor))
            {
                g.FillRectangle(b, 0, 0, Width, Height);
            }
            if (IsotopePlot == null)
            {
                return;
            }
            PaintGrid(g, IsotopePlot.GetXTics(), VerticalGrid, VerticalGridColor, VerticalGridWidth, true);
            PaintGrid(g, IsotopePlot.GetYTics(), HorizontalGrid, HorizontalGridColor, HorizontalGridWidth, false);
            // On a logarithmic plot ModelToViewY clamps 0 to 1e-4, so this line sits at -4 on the
            // log scale.
            if (HorizontalZeroVisible)
            {
                using (Pen p = new Pen(HorizontalZeroColor, HorizontalZeroWidth))
                {
                    int pos = ModelToViewY(0);
                    g.DrawLine(p, 0, pos, Width - 1, pos);
                }
            }
            if (VerticalZeroVisible)
            {
                using (Pen p = new Pen(VerticalZeroColor, VerticalZeroWidth))
                {
                    int pos = ModelToViewX(0);
                    g.DrawLine(p, pos, 0, pos, Height - 1);
                }
            }
        }

        /// <summary>Lines at the major tics, and at the minor ones too for GridType.All.</summary>
        private void PaintGrid(IGraphics g, double[][] tics, GridType type, Color color, int width, bool vertical)
        {
            if (tics == null || type == GridType.None)
            {
                return;
            }
            using (Pen p = new Pen(color, width))
            {
                // One pass over the major tics, tics[0]; GridType.All adds a second pass over the
                // minor ones, tics[1].
                for (int k = 0; k < (type == GridType.All ? 2 : 1); k++)
                {
                    foreach (double v in tics[k])
                    {
                        if (vertical)
                        {
                            int pos = ModelToViewX(v);
                            g.DrawLine(p, pos, 0, pos, Height - 1);
                        }
                        else
                        {
                            // Tic values go straight to ModelToViewYScaled, without the log step
                            // that ModelToViewY applies to intensities.
                            int pos = ModelToViewYScaled(v);
                            g.DrawLine(p, 0, pos, Width - 1, pos);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the viewer for data binned on the current width when there is none (or the width
        /// changed); each column gets a bar from its minimum to its maximum, joined to the next column.
        /// </summary>
        public override void DoPaint(IGraphics g)
        {
            if (!Visible || IsotopePlot == null)
            {
                return;
            }
            // The data has one bin per pixel column, so any width change makes it stale.
            if (Width != oldWidth)
            {
                IsotopePlot.InvalidateData();
                oldWidth = Width;
            }
            if (IsotopePlot.Data == null)
            {
                // FireDataNeeded lets the viewer supply Data; if Data is still null afterwards,
                // nothing is drawn.
                IsotopePlot.FireDataNeeded();
            }
            double[][] d = IsotopePlot.Data;
            // Without a valid, non-empty Y range there is no scale to map intensities onto.
            if (d == null || double.IsNaN(YMin) || double.IsNaN(YMax) || YMax <= YMin)
            {
                return;
            }
            using (Pen p = new Pen(ForeColor))
            {
                int prev = -1;
                // Column i is drawn at pixel x = i, and d[1] must have at least as many entries as
                // d[0].
                for (int i = 0; i < d[0].Length; i++)
                {
                    int y1 = ModelToViewY(d[0][i]);
                    int y2 = ModelToViewY(d[1][i]);
                    if (y1 != y2)
                    {
                        g.DrawLine(p, i, y1, i, y2);
                    }
                    // Joins the previous column's first value to this one's, so the profile stays
                    // connected even where a column has no bar.
                    if (prev >= 0)
                    {
                        g.DrawLine(p, i - 1, prev, i, y1);
                    }
                    prev = y1;
                }
            }
        }

        public int ModelToViewX(double val)
        {
            // For example, with XMin 0, XMax 10 and Width 101, the value 5 maps to round(0.5 *
            // 100) = 50.
            return (int)Math.Round((val - XMin) / (XMax - XMin) * (Width - 1));
        }

        /// <summary>Intensity to pixel row; on a logarithmic plot the value is taken to log10 first.</summary>
        public int ModelToViewY(double intensity)
        {
            // Intensities below 1e-4, including 0 and negatives, are raised to 1e-4 before log10;
            // 100 becomes 2.
            return ModelToViewYScaled(IsotopePlot != null && IsotopePlot.Logarithmic ? Math.Log10(Math.Max(intensity, 1e-4)) : intensity);
        }

        private int ModelToViewYScaled(double v)
        {
            if (double.IsNaN(YMin) || double.IsNaN(YMax))
            {
                return 0;
            }
            // Rows grow downwards, so the result is flipped: Height 201, YMin 0, YMax 4 and v 1
            // give 200 - round(0.25 * 200) = 150. A NaN bound maps every value to row 0.
            return Height - 1 - (int)Math.Round((v - YMin) / (YMax - YMin) * (Height - 1));
        }
    }
}
