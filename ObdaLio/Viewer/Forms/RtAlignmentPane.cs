/*
 * Draws one plot of either a profile or a set of mass traces, taking its data, tick positions and
 * logarithmic flag from an attached RtAlignmentViewer. RtAlignmentPane is the control;
 * RtAlignmentPaneView does all the painting. The background pass fills the area and draws major
 * and optional minor grid lines at the viewer's ticks plus optional zero lines; OnPaint then draws
 * the data, or asks the viewer for data and returns when none is present. Values map to pixels
 * through XMin..XMax and YMin..YMax, and Style chooses lines, crosses or sticks.
 */
using BaseLib.Forms.Base;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Param;
using BaseLib.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ObdaLio.Viewer.Forms
{
    /// <summary>
    /// Custom plot pane responsible for drawing spectrum and mass traces.
    /// </summary>
    public class RtAlignmentPane : BasicControl
    {
        /// <summary>
        /// Creates the view and attaches it to this control; GetView casts it back.
        /// </summary>
        public RtAlignmentPane()
        {
            view = new RtAlignmentPaneView();
            view.Activate(this);
        }

        public RtAlignmentPaneView GetView()
        {
            return (RtAlignmentPaneView)view;
        }
    }

    /// <summary>
    /// Custom plot pane responsible for drawing spectrum and mass traces.
    /// </summary>
    public class RtAlignmentPaneView : BasicView
    {
        /// <summary>
        /// Color and pen width of the grid lines in each direction.
        /// </summary>
        Color horizontalGridColor;
        Color verticalGridColor;
        int horizontalGridWidth;
        int verticalGridWidth;

        Color horizontalZeroColor;
        Color verticalZeroColor;
        int horizontalZeroWidth;
        int verticalZeroWidth;
        bool horizontalZeroVisible;
        bool verticalZeroVisible;

        /// <summary>
        /// None draws no grid in that direction, All draws major and minor ticks, any other value
        /// only major ones.
        /// </summary>
        GridType horizontalGrid;
        GridType verticalGrid;

        /// <summary>
        /// Model range mapped onto the pane; YMin equal to YMax turns off the connecting lines in
        /// PaintLine.
        /// </summary>
        double xMin;
        double xMax;
        double yMin;
        double yMax;

        RtAlignmentViewer msSpectrumPlot;

        private SpectrumPlotStyle style = SpectrumPlotStyle.Line;

        public Color HorizontalGridColor
        {
            get { return horizontalGridColor; }
            set { horizontalGridColor = value; }
        }

        public Color VerticalGridColor
        {
            get { return verticalGridColor; }
            set { verticalGridColor = value; }
        }

        public int HorizontalGridWidth
        {
            get { return horizontalGridWidth; }
            set { horizontalGridWidth = value; }
        }

        public int VerticalGridWidth
        {
            get { return verticalGridWidth; }
            set { verticalGridWidth = value; }
        }

        public Color HorizontalZeroColor
        {
            get { return horizontalZeroColor; }
            set { horizontalZeroColor = value; }
        }

        public Color VerticalZeroColor
        {
            get { return verticalZeroColor; }
            set { verticalZeroColor = value; }
        }

        public int HorizontalZeroWidth
        {
            get { return horizontalZeroWidth; }
            set { horizontalZeroWidth = value; }
        }

        public int VerticalZeroWidth
        {
            get { return verticalZeroWidth; }
            set { verticalZeroWidth = value; }
        }

        public bool HorizontalZeroVisible
        {
            get { return horizontalZeroVisible; }
            set { horizontalZeroVisible = value; }
        }

        public bool VerticalZeroVisible
        {
            get { return verticalZeroVisible; }
            set { verticalZeroVisible = value; }
        }

        public GridType HorizontalGrid
        {
            get { return horizontalGrid; }
            set { horizontalGrid = value; }
        }

        public GridType VerticalGrid
        {
            get { return verticalGrid; }
            set { verticalGrid = value; }
        }

        public double XMin
        {
            get { return xMin; }
            set { xMin = value; }
        }

        public double XMax
        {
            get { return xMax; }
            set { xMax = value; }
        }

        public double YMin
        {
            get { return yMin; }
            set { yMin = value; }
        }

        public double YMax
        {
            get { return yMax; }
            set { yMax = value; }
        }

        /// <summary>
        /// The getter is private; OnPaint reads it to detect width changes.
        /// </summary>
        public int OldWidth
        {
            private get { return oldWidth; }
            set { oldWidth = value; }
        }

        /// <summary>
        /// Source of data, ticks and the logarithmic flag; while null, neither paint method draws
        /// beyond the background fill.
        /// </summary>
        public RtAlignmentViewer MsSpectrumPlot
        {
            private get { return msSpectrumPlot; }
            set { msSpectrumPlot = value; }
        }

        /// <summary>
        /// -1 matches no real width, so the first paint always invalidates the viewer's data.
        /// </summary>
        public RtAlignmentPaneView()
        {
            oldWidth = -1;
        }

        public SpectrumPlotStyle Style
        {
            get { return style; }
            // Redraws at once so a style change shows without new data.
            set
            {
                style = value;
                Invalidate();
            }
        }

        protected override void OnPaintBackground(IGraphics g, int width, int height)
        {
            SolidBrush brush = new SolidBrush(BackColor);
            g.FillRectangle(brush, 0, 0, width, height);
            brush.Dispose();
            if (MsSpectrumPlot == null)
            {
                return;
            }
            if (MsSpectrumPlot.GetXTics() != null && VerticalGrid != GridType.None)
            {
                Pen pen = new Pen(VerticalGridColor, verticalGridWidth);
                // GetXTics holds major ticks at index 0 and minor ticks at index 1; GetYTics
                // follows the same layout.
                double[][] xtics = MsSpectrumPlot.GetXTics();
                double[] mtics = xtics[0];
                foreach (double xtic in mtics)
                {
                    int x = ModelToViewX(xtic, width);
                    g.DrawLine(pen, x, 0, x, height - 1);
                }
                if (VerticalGrid == GridType.All)
                {
                    double[] minors = xtics[1];
                    foreach (double xtic in minors)
                    {
                        int x = ModelToViewX(xtic, width);
                        g.DrawLine(pen, x, 0, x, height - 1);
                    }
                }
                pen.Dispose();
            }
            if (MsSpectrumPlot.GetYTics() != null && HorizontalGrid != GridType.None)
            {
                Pen pen = new Pen(HorizontalGridColor, horizontalGridWidth);
                double[][] ytics = MsSpectrumPlot.GetYTics();
                double[] mtics = ytics[0];
                foreach (double ytic in mtics)
                {
                    // Horizontal grid lines use the same log mapping as the data, so they line up
                    // with the curve.
                    int y = ModelToViewY(ytic, MsSpectrumPlot.Logarithmic, height);
                    g.DrawLine(pen, 0, y, width - 1, y);
                }
                if (HorizontalGrid == GridType.All)
                {
                    double[] minors = ytics[1];
                    foreach (double ytic in minors)
                    {
                        int y = ModelToViewY(ytic, MsSpectrumPlot.Logarithmic, height);
                        g.DrawLine(pen, 0, y, width - 1, y);
                    }
                }
                pen.Dispose();
            }

            if (HorizontalZeroVisible)
            {
                // In log mode 0 is clamped to 1, so the zero line sits where ln 1 = 0 maps.
                int y = ModelToViewY(0, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(new Pen(HorizontalZeroColor, horizontalZeroWidth), 0, y, width - 1, y);
            }

            if (VerticalZeroVisible)
            {
                int x = ModelToViewX(0, width);
                g.DrawLine(new Pen(VerticalZeroColor, verticalZeroWidth), x, 0, x, height - 1);
            }
        }

        int oldWidth;

        /// <summary>
        /// Returns without drawing when hidden or when no viewer is attached.
        /// </summary>
        protected override void OnPaint(IGraphics g, int width, int height)
        {
            if (!Visible)
            {
                return;
            }
            if (MsSpectrumPlot == null)
            {
                return;
            }
            // A width change invalidates the viewer's data and records the width, so this happens
            // once per change.
            if (width != OldWidth)
            {
                MsSpectrumPlot.InvalidateData();
                OldWidth = width;
            }
            // Mass traces read Values and the profile reads Data; when the needed one is null,
            // FireDataNeeded is called and nothing is drawn this time.
            if (MsSpectrumPlot.ShowMassTraces)
            {
                if (MsSpectrumPlot.Values == null)
                {
                    MsSpectrumPlot.FireDataNeeded();
                    return;
                }
                float[,] traces = MsSpectrumPlot.Values;
                PaintTraces(g, traces, width, height);
            }
            else
            {
                if (MsSpectrumPlot.Data == null)
                {
                    MsSpectrumPlot.FireDataNeeded();
                    return;
                }
                Pen pen = new Pen(Color.Black);
                double[][] data = MsSpectrumPlot.Data;
                // Data[0] is passed as the low values and Data[1] as the high values of each
                // point.
                PaintProfile(g, pen, data[0], data[1], width, height);
            }
        }

        /// <summary>
        /// Values is indexed [point, trace]; column i becomes trace i, drawn in MassTraceColors[i].
        /// The same array is passed as both low and high values, so PaintLine draws no vertical
        /// bars for traces.
        /// </summary>
        private void PaintTraces(IGraphics g, float[,] traces, int width, int height)
        {
            for (int i = 0; i < traces.GetLength(1); i++)
            {
                double[] trace = new double[traces.GetLength(0)];
                for (int j = 0; j < trace.Length; j++)
                {
                    trace[j] = traces[j, i];
                }
                Pen pen = new Pen(MsSpectrumPlot.ViewerMainPanel.HeatMapData.MassTraceColors[i]);
                PaintProfile(g, pen, trace, trace, width, height);
            }
        }

        /// <summary>
        /// valids are indices into the arrays and are used directly as x pixel positions, so point
        /// k is drawn at column k. Adjacent valid points are joined on their low values, each point
        /// gets a vertical bar from low to high where these map to different rows, and a zero value
        /// at either end is continued along the bottom edge to the pane border.
        /// </summary>
        private void PaintLine(IGraphics g, System.Drawing.Pen pen, IList<double> minVals, IList<double> maxVals, IList<int> valids, int width, int height)
        {
            for (int i = 0; i < valids.Count - 1; i++)
            {
                double p1v1 = minVals[valids[i]];
                double p2v1 = minVals[valids[i + 1]];

                // Joining lines are skipped when YMin equals YMax.
                if (yMin != yMax)
                {
                    int p1y1 = ModelToViewY(p1v1, MsSpectrumPlot.Logarithmic, height);
                    int p2y1 = ModelToViewY(p2v1, MsSpectrumPlot.Logarithmic, height);
                    g.DrawLine(pen, valids[i], p1y1, valids[i + 1], p2y1);
                }
            }
            foreach (int valid in valids)
            {
                double p1v1 = maxVals[valid];
                double p2v1 = minVals[valid];
                int p3y1 = ModelToViewY(p1v1, MsSpectrumPlot.Logarithmic, height);
                int p4y1 = ModelToViewY(p2v1, MsSpectrumPlot.Logarithmic, height);
                if (p3y1 != p4y1)
                {
                    g.DrawLine(pen, valid, p3y1, valid, p4y1);
                }
            }
            // Guards the end checks below, which read valids[0].
            if (valids.Count < 1)
            {
                return;
            }
            // E.g. first valid point at x 5 with value 0: a line runs along the bottom from x 0 to
            // 5.
            if (valids[0] > 0 && minVals[valids[0]] == 0)
            {
                g.DrawLine(pen, 0, height - 1, valids[0], height - 1);
            }
            if (valids[valids.Count - 1] < width - 1 && minVals[valids[valids.Count - 1]] == 0)
            {
                g.DrawLine(pen, valids[valids.Count - 1], height - 1, width, height - 1);
            }
        }

        /// <summary>
        /// Draws a 5-pixel cross at each valid point, at its high value.
        /// </summary>
        private void PaintPoints(IGraphics g, System.Drawing.Pen pen, IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (int valid in valids)
            {
                double pv1 = maxVals[valid];
                int py1 = ModelToViewY(pv1, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, valid + 2, py1 + 2, valid - 2, py1 - 2);
                g.DrawLine(pen, valid + 2, py1 - 2, valid - 2, py1 + 2);
            }
        }

        /// <summary>
        /// Draws a vertical stick from each point's high value down to the bottom row.
        /// </summary>
        private void PaintSticks(IGraphics g, System.Drawing.Pen pen, IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (int valid in valids)
            {
                double pv1 = maxVals[valid];
                int py1 = ModelToViewY(pv1, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, valid, py1, valid, height - 1);
            }
        }

        /// <summary>
        /// Indices come from NumUtil.ValidEntries applied to the low values only. LinesPoints draws
        /// both lines and crosses; Sticks draws only sticks.
        /// </summary>
        private void PaintProfile(IGraphics g, System.Drawing.Pen pen, double[] minVals, IList<double> maxVals, int width, int height)
        {
            int[] valids = Utils.Num.NumUtil.ValidEntries(minVals);
            if (Style == SpectrumPlotStyle.Line || Style == SpectrumPlotStyle.LinesPoints)
            {
                PaintLine(g, pen, minVals, maxVals, valids, width, height);
            }
            if (Style == SpectrumPlotStyle.LinesPoints)
            {
                PaintPoints(g, pen, maxVals, valids, height);
            }
            if (Style == SpectrumPlotStyle.Sticks)
            {
                PaintSticks(g, pen, maxVals, valids, height);
            }
        }

        /// <summary>
        /// Linear: XMin maps to 0 and XMax to width-1; for range 0..10 and width 101, 5 maps to 50.
        /// </summary>
        public int ModelToViewX(double val, int width)
        {
            return (int)Math.Round((((val - XMin)) / (XMax - XMin)) * (width - 1));
        }

        /// <summary>
        /// Returns 0 when either bound is NaN. In log mode t becomes ln(max(1, t)), so values below
        /// 1 land at 0; YMin and YMax are not transformed here. The result is flipped so YMin sits
        /// at height-1: with YMin 0, YMax 100 and height 200, t 25 gives w 50 and y 149.
        /// </summary>
        public int ModelToViewY(double t, bool logarithmic, int height)
        {
            if (Double.IsNaN(YMin) || Double.IsNaN(YMax))
            {
                return 0;
            }
            if (logarithmic)
            {
                t = Math.Log(Math.Max(1, t));
            }
            int w =(int) Math.Round((((t - YMin)) / (YMax - YMin)) * height);
            return height - w - 1;
        }
    }
}
