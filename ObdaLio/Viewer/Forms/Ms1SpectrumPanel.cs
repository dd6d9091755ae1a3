/*
 * Paints an MS1 spectrum plot: the background holds grid lines from Ms1SpectrumViewer's tic arrays
 * and optional zero lines, and the foreground draws the data as lines, lines with points, or
 * sticks. The data is two per-pixel-column arrays, minimum and maximum intensity, whose index is
 * used directly as the x pixel. When the width changes the viewer's data is invalidated, and while
 * it has no data the panel asks for some and paints nothing. X and Y mapping use the
 * XMin/XMax/YMin/YMax bounds set from outside.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using Utils.Num;
using Utils.Util;

namespace ObdaLio.Viewer.Forms
{
    public class Ms1SpectrumPanel : BaseDrawControl
    {
        public Color HorizontalGridColor { get; set; }

        public Color VerticalGridColor { get; set; }

        public int HorizontalGridWidth { get; set; }

        public int VerticalGridWidth { get; set; }

        public Color HorizontalZeroColor { get; set; }

        public Color VerticalZeroColor { get; set; }

        public int HorizontalZeroWidth { get; set; }

        public int VerticalZeroWidth { get; set; }

        public bool HorizontalZeroVisible { get; set; }

        public bool VerticalZeroVisible { get; set; }

        public GridType HorizontalGrid { get; set; }

        public GridType VerticalGrid { get; set; }

        public double XMin { get; set; }

        public double XMax { get; set; }

        public double YMin { get; set; }

        public double YMax { get; set; }

        /// <summary>
        /// Width the viewer's data was last prepared for; -1 forces an invalidation on the first
        /// paint.
        /// </summary>
        public int OldWidth { private get; set; }

        public Ms1SpectrumViewer MsSpectrumPlot { private get; set; }

        private SpectrumPlotStyle style = SpectrumPlotStyle.Line;

        public Ms1SpectrumPanel() : base()
        {
            OldWidth = -1;
            Name = "MsSpectrumPanel";
        }

        /// <summary>
        /// Changing the style repaints at once.
        /// </summary>
        public SpectrumPlotStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                Invalidate();
            }
        }

        /// <summary>
        /// WinForms graphics are wrapped in CGraphics so the shared DoPaint and DoPaintBackground
        /// code can also run against other IGraphics targets.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Fills with BackColor, then draws grid lines only once a viewer is attached and supplies
        /// tics.
        /// </summary>
        public override void DoPaintBackground(IGraphics g)
        {
            SolidBrush b = new SolidBrush(BackColor);
            g.FillRectangle(b, 0, 0, Width, Height);
            b.Dispose();

            if (MsSpectrumPlot == null)
            {
                return;
            }

            if (MsSpectrumPlot.GetXTics() != null && VerticalGrid != GridType.None)
            {
                Pen p = new Pen(VerticalGridColor, VerticalGridWidth);
                double[][] d = MsSpectrumPlot.GetXTics();
                double[] tics = d[0];
                for (int index = 0; index < tics.Length; index++)
                {
                    double v = tics[index];
                    // d[0] holds the major tics, and d[1] holds the minor ones that are drawn only
                    // for GridType.All.
                    int pos = ModelToViewX(v);
                    g.DrawLine(p, pos, 0, pos, Height - 1);
                }

                if (VerticalGrid == GridType.All)
                {
                    tics = d[1];
                    for (int index = 0; index < tics.Length; index++)
                    {
                        double v = tics[index];
                        int pos = ModelToViewX(v);
                        g.DrawLine(p, pos, 0, pos, Height - 1);
                    }
                }
                p.Dispose();
            }

            if (MsSpectrumPlot.GetYTics() != null && HorizontalGrid != GridType.None)
            {
                Pen p = new Pen(HorizontalGridColor, HorizontalGridWidth);
                double[][] d = MsSpectrumPlot.GetYTics();
                double[] tics = d[0];
                for (int index = 0; index < tics.Length; index++)
                {
                    double v = tics[index];
                    // Logarithmic mode applies to the grid as well, so horizontal lines follow the
                    // same scaling as the data.
                    int pos = ModelToViewY(v, MsSpectrumPlot.Logarithmic);
                    g.DrawLine(p, 0, pos, Width - 1, pos);
                }

                if (HorizontalGrid == GridType.All)
                {
                    tics = d[1];
                    for (int index = 0; index < tics.Length; index++)
                    {
                        double v = tics[index];
                        int pos = ModelToViewY(v, MsSpectrumPlot.Logarithmic);
                        g.DrawLine(p, 0, pos, Width - 1, pos);
                    }
                }

                p.Dispose();
            }

            if (HorizontalZeroVisible)
            {
                // In logarithmic mode 0 is clamped to 1 and log 1 = 0, so the zero line sits where
                // a log value of 0 maps.
                int pos = ModelToViewY(0, MsSpectrumPlot.Logarithmic);
                g.DrawLine(new Pen(HorizontalZeroColor, HorizontalZeroWidth), 0, pos, Width - 1, pos);
            }

            if (VerticalZeroVisible)
            {
                int pos = ModelToViewX(0);
                g.DrawLine(new Pen(VerticalZeroColor, VerticalZeroWidth), pos, 0, pos, Height - 1);
            }
        }

        public override void DoPaint(IGraphics g)
        {
            if (!Visible)
            {
                return;
            }
            if (MsSpectrumPlot == null)
            {
                return;
            }
            // A width change means one data point per column no longer fits, so cached data is
            // discarded.
            if (Width != OldWidth)
            {
                MsSpectrumPlot.InvalidateData();
                OldWidth = Width;
            }

            // No data yet: request it and skip drawing; the data supplier is expected to cause a
            // later repaint.
            if (MsSpectrumPlot.Data == null)
            {
                MsSpectrumPlot.FireDataNeeded();
                return;
            }
            Pen p = new Pen(Color.Black);
            double[][] d = MsSpectrumPlot.Data;
            // d[0] holds the minimum and d[1] the maximum value for each pixel column.
            PaintProfile(g, p, d[0], d[1]);
        }

        /// <summary>
        /// Three steps: join consecutive valid columns at their minimum values, draw a vertical bar
        /// from maximum to minimum in each column where they differ, and extend the bottom row to
        /// the left and right edges when the outermost valid column is zero.
        /// </summary>
        private void PaintLine(IGraphics g, Pen pen, System.Collections.Generic.IList<double> minVals, System.Collections.Generic.IList<double> maxVals,
            System.Collections.Generic.IList<int> valids)
        {
            for (int i = 0; i < valids.Count - 1; i++)
            {
                double t1 = minVals[valids[i]];
                double t2 = minVals[valids[i + 1]];
                // Connecting segments are drawn only for a nonzero Y range, since the Y mapping
                // divides by YMax - YMin.
                if (YMin != YMax)
                {
                    int pos1 = ModelToViewY(t1, MsSpectrumPlot.Logarithmic);
                    int pos2 = ModelToViewY(t2, MsSpectrumPlot.Logarithmic);
                    g.DrawLine(pen, valids[i], pos1, valids[i + 1], pos2);
                }
            }

            foreach (int i in valids)
            {
                double t1 = maxVals[i];
                double t2 = minVals[i];
                int pos1 = ModelToViewY(t1, MsSpectrumPlot.Logarithmic);
                int pos2 = ModelToViewY(t2, MsSpectrumPlot.Logarithmic);
                if (pos2 != pos1)
                {
                    g.DrawLine(pen, i, pos1, i, pos2);
                }
            }

            // Needed before valids[0] is read below.
            if (valids.Count < 1)
            {
                return;
            }

            if (valids[0] > 0)
            {
                if (minVals[valids[0]] == 0)
                {
                    g.DrawLine(pen, 0, Height - 1, valids[0], Height - 1);
                }
            }
            if (valids[valids.Count - 1] < Width - 1)
            {
                if (minVals[valids[valids.Count - 1]] == 0)
                {
                    g.DrawLine(pen, valids[valids.Count - 1], Height - 1, Width, Height - 1);
                }
            }

            //for horizontal lines at zero, go to left and right, needed for points which are non existent
        }

        /// <summary>
        /// Marks each column's maximum with a small diagonal cross reaching two pixels in every
        /// direction.
        /// </summary>
        private void PaintPoints(IGraphics g, Pen pen, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IEnumerable<int> valids)
        {
            foreach (int i in valids)
            {
                double t = maxVals[i];
                int pos = ModelToViewY(t, MsSpectrumPlot.Logarithmic);
                g.DrawLine(pen, i + 2, pos + 2, i - 2, pos - 2);
                g.DrawLine(pen, i + 2, pos - 2, i - 2, pos + 2);
            }
        }

        /// <summary>
        /// Draws a vertical stick from each column's maximum down to the bottom row.
        /// </summary>
        private void PaintSticks(IGraphics g, Pen pen, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IEnumerable<int> valids)
        {
            foreach (int i in valids)
            {
                double t = maxVals[i];
                int pos = ModelToViewY(t, MsSpectrumPlot.Logarithmic);
                g.DrawLine(pen, i, pos, i, Height - 1);
            }
        }

        private void PaintProfile(IGraphics g, Pen pen, double[] minVals, System.Collections.Generic.IList<double> maxVals)
        {
            // Only the column indices returned by NumUtil.ValidEntries are drawn; they serve
            // directly as x pixels.
            int[] valids = NumUtil.ValidEntries(minVals);
            // Line and LinesPoints both draw the line, LinesPoints adds crosses on top, and Sticks
            // draws sticks alone.
            if (Style == SpectrumPlotStyle.Line || Style == SpectrumPlotStyle.LinesPoints)
            {
                PaintLine(g, pen, minVals, maxVals, valids);
            }
            if (Style == SpectrumPlotStyle.LinesPoints)
            {
                PaintPoints(g, pen, maxVals, valids);
            }
            if (Style == SpectrumPlotStyle.Sticks)
            {
                PaintSticks(g, pen, maxVals, valids);
            }
        }

        /// <summary>
        /// XMin maps to column 0 and XMax to Width - 1; e.g. XMin 100, XMax 200, Width 101 puts 150
        /// at column 50.
        /// </summary>
        public int ModelToViewX(double val)
        {
            return (int)Math.Round((val - XMin) / (XMax - XMin) * (Width - 1));
        }

        /// <summary>
        /// Returns the top row when either bound is NaN. In logarithmic mode values below 1 count
        /// as 1 and are taken as natural logs, so YMin and YMax must be in log units then. Rows are
        /// flipped: with YMin 0, YMax 100 and Height 100, t = 25 gives row 74 and t = 0 the bottom
        /// row 99.
        /// </summary>
        public int ModelToViewY(double t, bool logarithmic)
        {
            if (double.IsNaN(YMin) || double.IsNaN(YMax))
            {
                return 0;
            }
            if (logarithmic)
            {
                t = Math.Log(Math.Max(1, t));
            }
            int pos = (int)Math.Round((t - YMin) / (YMax - YMin) * Height);
            return Height - pos - 1;
        }
    }
}
