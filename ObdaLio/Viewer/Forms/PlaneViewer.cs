/*
 * Assembles the LC-MS map view from a four-by-four TableLayoutPanel holding two axis pairs, the
 * heat map and two info strips, and keeps their zoom in step. A zoom can start from any axis, from
 * a rectangle on the map, from the zoom and move commands or from WidenRange. The setter routes
 * end in SetHorizontalZoom or SetVerticalZoom, which write both axes of the pair and the heat map,
 * refresh tics and images and raise the matching event. The heat map and strips arrive after
 * construction through the Initialize methods, so most code checks them for null, while the
 * commands that use heatMap or MainWindow directly need them set first. Appearance settings are
 * written to all four axes and read back from the bottom one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Axis;
using BaseLib.Forms.Base;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using ObdaLio.Viewer.Forms.MassInfo;
using ObdaLio.Viewer.Forms.TimeInfo;
using Utils.Util;

namespace ObdaLio.Viewer.Forms
{
    /// <summary>
    /// The zoomable LC-MS map: the heat map in the middle, the retention-time strip on its left and
    /// the m/z strip below it, framed by numeric axes (m/z horizontal, time vertical, increasing
    /// upwards). The zoom lives in the bottom and left axes; every change is passed to the heat map
    /// and the strips and reported through OnHorizontalZoomChange / OnVerticalZoomChange.
    /// </summary>
    public class PlaneViewer : BasicUserControl
    {
        /// <summary>
        /// Thickness of the strip column and strip row, shared so both strips get the same width.
        /// </summary>
        private const int stripWidth = 20;
        /// <summary>
        /// Columns hold the left axis, time strip, map and right axis; rows hold the top axis, map,
        /// mass strip and bottom axis. Only the map column and map row stretch.
        /// </summary>
        private readonly TableLayoutPanel layout = new TableLayoutPanel
            { ColumnCount = 4, RowCount = 4, Dock = DockStyle.Fill, Margin = new Padding(0) };
        private readonly NumericAxis topAxis = CreateAxis(AxisPositioning.Top);
        private readonly NumericAxis bottomAxis = CreateAxis(AxisPositioning.Bottom);
        private readonly NumericAxis leftAxis = CreateAxis(AxisPositioning.Left);
        private readonly NumericAxis rightAxis = CreateAxis(AxisPositioning.Right);
        /// <summary>
        /// Null until InitializeZoomablePlane runs; UpdateTics and the zoom setters skip it while
        /// it is null.
        /// </summary>
        private HeatMapView heatMap;
        private PlaneControl plane;
        private TimeInfoStrip timeStrip;
        private MassInfoStrip massStrip;

        public event ZoomChangeHandler OnHorizontalZoomChange;
        public event ZoomChangeHandler OnVerticalZoomChange;

        /// <summary>
        /// Used only by SetWindowToZoom, which needs it set.
        /// </summary>
        public ViewerControl MainWindow { get; set; }

        public PlaneViewer()
        {
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, stripWidth));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, stripWidth));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            // Cell (2,1) is left for the plane, (1,1) for the time strip and (2,2) for the mass
            // strip.
            layout.Controls.Add(topAxis, 2, 0);
            layout.Controls.Add(leftAxis, 0, 1);
            layout.Controls.Add(rightAxis, 3, 1);
            layout.Controls.Add(bottomAxis, 2, 3);
            Controls.Add(layout);
            // Both axes of a pair route to the same setter, which writes the zoom back into both,
            // so the pair stays equal whichever axis is used.
            bottomAxis.GetView().OnZoomChange += (s, min, max) => SetHorizontalZoom(min, max);
            topAxis.GetView().OnZoomChange += (s, min, max) => SetHorizontalZoom(min, max);
            leftAxis.GetView().OnZoomChange += (s, min, max) => SetVerticalZoom(min, max);
            rightAxis.GetView().OnZoomChange += (s, min, max) => SetVerticalZoom(min, max);
        }

        private static NumericAxis CreateAxis(AxisPositioning pos)
        {
            NumericAxis axis = new NumericAxis { Dock = DockStyle.Fill, Margin = new Padding(0), Font = FormUtil.defaultFont };
            axis.GetView().Positioning = pos;
            axis.GetView().ZeroPoint = double.NaN;
            // The vertical (time) axes are reversed; the horizontal m/z axes are not.
            axis.GetView().Reverse = pos == AxisPositioning.Left || pos == AxisPositioning.Right;
            return axis;
        }

        /// <summary>Hosts the heat-map view in the centre cell.</summary>
        private class PlaneControl : BasicControl
        {
            /// <summary>
            /// Stores the view as this control's view and activates it on this control, so the heat
            /// map draws in the centre cell.
            /// </summary>
            public PlaneControl(BasicView v)
            {
                view = v;
                v.Activate(this);
            }
        }

        public void InitializeZoomablePlane(HeatMapView hm)
        {
            heatMap = hm;
            heatMap.IndicatorColor = Color.FromArgb(60, Color.Blue);
            heatMap.MouseMode = ZoomablePlaneMouseMode.Zoom;
            // The plane takes FillColor when it is created, so a FillColor set earlier still
            // applies.
            plane = new PlaneControl(hm) { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = FillColor };
            // Tics depend on the plane's pixel size, so a resize recomputes them.
            plane.Resize += (s, e) => UpdateTics();
            heatMap.OnZoomChange += ZoomFromPlane;
            layout.Controls.Add(plane, 2, 1);
        }

        public void InitializeVerticalInfoStrip(TimeInfoStrip strip)
        {
            timeStrip = strip;
            strip.Dock = DockStyle.Fill;
            strip.Margin = new Padding(0);
            layout.Controls.Add(strip, 1, 1);
        }

        public void InitializeHorizontalInfoStrip(MassInfoStrip strip)
        {
            massStrip = strip;
            strip.Dock = DockStyle.Fill;
            strip.Margin = new Padding(0);
            layout.Controls.Add(strip, 2, 2);
        }

        /// <summary>
        /// A rectangle in plane pixels (y growing downwards) becomes the zoom; the rectangle of a
        /// double click (not relative to the visible axes) shows the full ranges.
        /// </summary>
        private void ZoomFromPlane(object source, int imin, int imax, int jmin, int jmax, bool relativeToVisibleAxis)
        {
            // A rectangle that is not relative to the visible axes is taken as a request for the
            // full ranges.
            if (!relativeToVisibleAxis)
            {
                FullRanges();
                return;
            }
            int w = plane.Width;
            int h = plane.Height;
            // Pixel columns scale linearly onto the zoom: width 200, MinX 400, MaxX 600, imin 50
            // and imax 150 give 450 to 550.
            double x1 = MinX + imin * (MaxX - MinX) / w;
            double x2 = MinX + imax * (MaxX - MinX) / w;
            // Rows count downwards while time grows upwards, so jmax (the lower edge) gives the
            // lower time. With h 100, MinY 10, MaxY 20, jmin 20 and jmax 60, y1 = 10 + 39 * 10 /
            // 100 = 13.9 and y2 = 17.9.
            double y1 = MinY + (h - 1 - jmax) * (MaxY - MinY) / h;
            double y2 = MinY + (h - 1 - jmin) * (MaxY - MinY) / h;
            SetHorizontalZoom(x1, x2);
            SetVerticalZoom(y1, y2);
        }

        /// <summary>
        /// The bottom and left axes are the reference for the current zoom; the top and right ones
        /// hold copies.
        /// </summary>
        public double MinX => bottomAxis.GetView().ZoomMin;
        public double MaxX => bottomAxis.GetView().ZoomMax;
        public double MinY => leftAxis.GetView().ZoomMin;
        public double MaxY => leftAxis.GetView().ZoomMax;

        public void SetHorizontalZoom(double min, double max)
        {
            // Equal, reversed and NaN bounds are rejected here; only a range with max > min
            // reaches the axes and the heat map.
            if (!(max > min))
            {
                return;
            }
            // The axes are set first, then the heat map, then the mass strip's data, whose
            // contents depend on the m/z range. ZoomChanged then recomputes tics from the updated
            // bottom axis before the event reports the new range.
            SetZoom(bottomAxis, topAxis, min, max);
            if (heatMap != null)
            {
                heatMap.ZoomXMin = min;
                heatMap.ZoomXMax = max;
            }
            massStrip?.GetView().InvalidateData();
            massStrip?.Invalidate();
            ZoomChanged();
            OnHorizontalZoomChange?.Invoke(this, min, max);
        }

        public void SetVerticalZoom(double min, double max)
        {
            if (!(max > min))
            {
                return;
            }
            SetZoom(leftAxis, rightAxis, min, max);
            if (heatMap != null)
            {
                heatMap.ZoomYMin = min;
                heatMap.ZoomYMax = max;
            }
            // The time strip is only repainted; unlike the mass strip, its data is not
            // invalidated.
            timeStrip?.Invalidate();
            ZoomChanged();
            OnVerticalZoomChange?.Invoke(this, min, max);
        }

        private static void SetZoom(NumericAxis a1, NumericAxis a2, double min, double max)
        {
            foreach (NumericAxis a in new[] { a1, a2 })
            {
                a.GetView().ZoomMin = min;
                a.GetView().ZoomMax = max;
                a.Invalidate();
            }
        }

        private void ZoomChanged()
        {
            UpdateTics();
            if (heatMap != null)
            {
                // The heat map's rendered image is discarded and a repaint is requested, so the
                // new zoom and tics show.
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            }
        }

        private void UpdateTics()
        {
            if (heatMap == null || plane == null)
            {
                return;
            }
            // Tics are computed for the plane's pixel extent, width for x and height for y, so the
            // map's grid lines match the axes.
            heatMap.XTics = bottomAxis.GetView().GetTics(plane.Width, 0);
            heatMap.YTics = leftAxis.GetView().GetTics(0, plane.Height);
        }

        /// <summary>
        /// Extends the total ranges to include the given ones; the zoom becomes the total range when
        /// full is set or no zoom exists yet.
        /// </summary>
        public void WidenRange(double xMin, double xMax, double yMin, double yMax, bool full)
        {
            // Both axes of each pair are widened the same way, keeping the pair's total ranges
            // equal.
            foreach (NumericAxis a in new[] { bottomAxis, topAxis })
            {
                a.GetView().WidenRange(xMin, xMax, full);
            }
            foreach (NumericAxis a in new[] { leftAxis, rightAxis })
            {
                a.GetView().WidenRange(yMin, yMax, full);
            }
            // Without a heat map the axes still take the new ranges.
            if (heatMap == null)
            {
                return;
            }
            // The axes now hold the merged totals and possibly a new zoom, so the heat map copies
            // them from the reference axes rather than from the arguments.
            heatMap.TotalXMin = bottomAxis.GetView().TotalMin;
            heatMap.TotalXMax = bottomAxis.GetView().TotalMax;
            heatMap.TotalYMin = leftAxis.GetView().TotalMin;
            heatMap.TotalYMax = leftAxis.GetView().TotalMax;
            heatMap.ZoomXMin = MinX;
            heatMap.ZoomXMax = MaxX;
            heatMap.ZoomYMin = MinY;
            heatMap.ZoomYMax = MaxY;
            ZoomChanged();
        }

        public void FullRanges()
        {
            // Each call goes through its usual setter and raises its own zoom event.
            SetHorizontalZoom(bottomAxis.GetView().TotalMin, bottomAxis.GetView().TotalMax);
            SetVerticalZoom(leftAxis.GetView().TotalMin, leftAxis.GetView().TotalMax);
        }

        /// <summary>
        /// Pixel extent used for zoom and move steps: the plane's size, or the axis's before the
        /// plane exists, and never below 1.
        /// </summary>
        private double XLength => Math.Max(1, plane?.Width ?? bottomAxis.Width);
        private double YLength => Math.Max(1, plane?.Height ?? leftAxis.Height);

        public void ZoomIn()
        {
            // Only the bottom and left axes are changed here. The handlers wired in the
            // constructor are what carry an axis zoom on to its partner axis and the heat map.
            bottomAxis.GetView().ZoomIn(XLength);
            leftAxis.GetView().ZoomIn(YLength);
        }

        public void ZoomOut()
        {
            ZoomOutHorizontal();
            ZoomOutVertical();
        }

        public void ZoomOutHorizontal()
        {
            bottomAxis.GetView().ZoomOut(XLength);
        }

        public void ZoomOutVertical()
        {
            leftAxis.GetView().ZoomOut(YLength);
        }

        public void MoveUp()
        {
            leftAxis.GetView().MoveUp(YLength);
        }

        public void MoveDown()
        {
            leftAxis.GetView().MoveDown(YLength);
        }

        public void MoveLeft()
        {
            // Moving left uses the axis's MoveDown and moving right its MoveUp, the same calls
            // that move the vertical axis down and up.
            bottomAxis.GetView().MoveDown(XLength);
        }

        public void MoveRight()
        {
            bottomAxis.GetView().MoveUp(XLength);
        }

        public void ZoomToolStripMenu()
        {
            // These menu handlers use heatMap directly, so InitializeZoomablePlane must have run.
            heatMap.MouseMode = ZoomablePlaneMouseMode.Zoom;
        }

        public void MoveToolStripMenu()
        {
            heatMap.MouseMode = ZoomablePlaneMouseMode.Move;
        }

        public void SelectToolStripMenu()
        {
            heatMap.MouseMode = ZoomablePlaneMouseMode.Select;
        }

        public void DefineWindowToolStripMenu()
        {
            heatMap.MouseMode = ZoomablePlaneMouseMode.DefineWindow;
        }

        /// <summary>The next rectangle drawn on the map becomes the window.</summary>
        public void DefineWindow()
        {
            DefineWindowToolStripMenu();
        }

        public void SetWindowToZoom()
        {
            // MainWindow must be set; the plane is repainted afterwards so the new window shows.
            MainWindow.SetWindowFromView();
            plane.Invalidate();
        }

        public void ZoomToWindow()
        {
            if (heatMap.HasWindow)
            {
                // Min and Max order the window corners, because they may be stored either way
                // round; an unordered pair would be rejected by the zoom setters.
                SetHorizontalZoom(Math.Min(heatMap.WindowXMin, heatMap.WindowXMax), Math.Max(heatMap.WindowXMin, heatMap.WindowXMax));
                SetVerticalZoom(Math.Min(heatMap.WindowYMin, heatMap.WindowYMax), Math.Max(heatMap.WindowYMin, heatMap.WindowYMax));
            }
        }

        public void DeleteWindow()
        {
            // The window is cleared by setting all four bounds to NaN.
            heatMap.DefineWindow(double.NaN, double.NaN, double.NaN, double.NaN);
            plane.Invalidate();
        }

        public void SaveAs()
        {
            ExportGraphics.ExportGraphic(this, "map");
        }

        public override void DoPaint(IGraphics g)
        {
            // Delegates to ExportGraphics so the layout and its child controls are drawn into g.
            ExportGraphics.DoPaint(g, layout);
        }

        public override void DoPaintBackground(IGraphics g)
        {
            using (SolidBrush b = new SolidBrush(BackColor))
            {
                g.FillRectangle(b, 0, 0, Width, Height);
            }
        }

        /// <summary>Edits grid, colours, ticks and fonts of the map in the properties dialog.</summary>
        public void Configure()
        {
            // The dialog starts from the current settings: grid and zero lines from the heat map,
            // and ticks, line width and fonts from the bottom axis.
            using (PlanePropertiesForm form = new PlanePropertiesForm(heatMap.HorizontalGridColor,
                heatMap.VerticalGridColor, heatMap.HorizontalGrid, heatMap.VerticalGrid, heatMap.HorizontalGridWidth,
                heatMap.VerticalGridWidth, FillColor, BackColor, LineColor, MajorTickLength, MajorTickLineWidth,
                MinorTickLength, MinorTickLineWidth, topAxis.Visible, rightAxis.Visible, LineWidth,
                (int)NumbersFont.Size, NumbersFont.Bold, (int)LabelFont.Size, LabelFont.Bold,
                heatMap.HorizontalZeroColor, heatMap.VerticalZeroColor, heatMap.HorizontalZeroWidth,
                heatMap.VerticalZeroWidth, heatMap.HorizontalZeroVisible, heatMap.VerticalZeroVisible))
            {
                form.ShowDialog();
                // Cancelling leaves every setting unchanged.
                if (!form.Ok)
                {
                    return;
                }
                heatMap.HorizontalGrid = form.HorizontalGrid;
                heatMap.VerticalGrid = form.VerticalGrid;
                heatMap.HorizontalGridColor = form.HorizontalGridColor;
                heatMap.VerticalGridColor = form.VerticalGridColor;
                heatMap.HorizontalGridWidth = form.HorizontalGridWidth;
                heatMap.VerticalGridWidth = form.VerticalGridWidth;
                heatMap.HorizontalZeroColor = form.HorizontalZeroColor;
                heatMap.VerticalZeroColor = form.VerticalZeroColor;
                heatMap.HorizontalZeroWidth = form.HorizontalZeroWidth;
                heatMap.VerticalZeroWidth = form.VerticalZeroWidth;
                heatMap.HorizontalZeroVisible = form.HorizontalZeroVisible;
                heatMap.VerticalZeroVisible = form.VerticalZeroVisible;
                FillColor = form.FillColor;
                BackColor = form.BackgroundColor;
                LineColor = form.LineColor;
                topAxis.Visible = form.TopAxesVisible;
                rightAxis.Visible = form.RightAxesVisible;
                MajorTickLength = form.MajorTickLength;
                MajorTickLineWidth = form.MajorTickLineWidth;
                MinorTickLength = form.MinorTickLength;
                MinorTickLineWidth = form.MinorTickLineWidth;
                LineWidth = form.LineWidth;
                // The font families are fixed; only size and bold come from the dialog, and the
                // sizes were passed in truncated to whole points.
                NumbersFont = new Font("Arial", form.NumbersFontSize, form.NumbersFontBold ? FontStyle.Bold : FontStyle.Regular);
                LabelFont = new Font("Arial Unicode MS", form.TitleFontSize, form.TitleFontBold ? FontStyle.Bold : FontStyle.Regular);
                heatMap.InvalidateImage();
                // Passing true also repaints the child controls, so the axes and plane pick up the
                // new settings.
                Invalidate(true);
            }
        }

        /// <summary>
        /// A new array on every read, listing all four axes for the setters below.
        /// </summary>
        private NumericAxis[] Axes => new[] { topAxis, bottomAxis, leftAxis, rightAxis };

        /// <summary>Background of the map itself (BackColor is that of the frame and axes).</summary>
        public Color FillColor
        {
            get { return fillColor; }
            set
            {
                // When the plane does not exist yet, the colour is kept in fillColor and applied
                // once the plane is created.
                fillColor = value;
                if (plane != null)
                {
                    plane.BackColor = value;
                }
            }
        }
        private Color fillColor = Color.White;

        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                // The frame, layout and all four axes share this background; the map itself keeps
                // FillColor.
                base.BackColor = value;
                layout.BackColor = value;
                foreach (NumericAxis a in Axes)
                {
                    a.BackColor = value;
                }
            }
        }

        public Color LineColor
        {
            // Read from the bottom axis only; the setter writes all four, so they agree as long as
            // they are set through this property.
            get { return bottomAxis.ForeColor; }
            set
            {
                foreach (NumericAxis a in Axes)
                {
                    a.ForeColor = value;
                }
            }
        }

        public float LineWidth
        {
            get { return bottomAxis.GetView().LineWidth; }
            set { foreach (NumericAxis a in Axes) a.GetView().LineWidth = value; }
        }

        public int MajorTickLength
        {
            get { return bottomAxis.GetView().MajorTickLength; }
            set { foreach (NumericAxis a in Axes) a.GetView().MajorTickLength = value; }
        }

        public int MinorTickLength
        {
            get { return bottomAxis.GetView().MinorTickLength; }
            set { foreach (NumericAxis a in Axes) a.GetView().MinorTickLength = value; }
        }

        public float MajorTickLineWidth
        {
            get { return bottomAxis.GetView().MajorTickLineWidth; }
            set { foreach (NumericAxis a in Axes) a.GetView().MajorTickLineWidth = value; }
        }

        public float MinorTickLineWidth
        {
            get { return bottomAxis.GetView().MinorTickLineWidth; }
            set { foreach (NumericAxis a in Axes) a.GetView().MinorTickLineWidth = value; }
        }

        public Font NumbersFont
        {
            get { return bottomAxis.GetView().numbersFont; }
            set { foreach (NumericAxis a in Axes) a.GetView().numbersFont = value; }
        }

        public Font LabelFont
        {
            get { return bottomAxis.GetView().labelFont; }
            set { foreach (NumericAxis a in Axes) a.GetView().labelFont = value; }
        }

        /// <summary>Shows the top and right axes beside the bottom and left ones.</summary>
        public bool FullAxesVisible
        {
            // Reads the top axis only; the setter always sets the top and right axes together.
            get { return topAxis.Visible; }
            set
            {
                topAxis.Visible = value;
                rightAxis.Visible = value;
            }
        }

        public string XLabel
        {
            get { return bottomAxis.Text; }
            set { bottomAxis.Text = value; }
        }

        public string YLabel
        {
            get { return leftAxis.Text; }
            set { leftAxis.Text = value; }
        }

        /// <summary>Name of the intensity dimension (the colour scale); no axis shows it.</summary>
        public string ZLabel { get; set; }

        public bool XIsLogarithmic
        {
            get { return bottomAxis.GetView().IsLogarithmic; }
            set
            {
                // Switches the horizontal pair together; YIsLogarithmic does the same for the
                // vertical pair.
                bottomAxis.GetView().IsLogarithmic = value;
                topAxis.GetView().IsLogarithmic = value;
            }
        }

        public bool YIsLogarithmic
        {
            get { return leftAxis.GetView().IsLogarithmic; }
            set
            {
                leftAxis.GetView().IsLogarithmic = value;
                rightAxis.GetView().IsLogarithmic = value;
            }
        }
    }
}
