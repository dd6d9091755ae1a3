/*
 * Draws a heat map of intensity over m/z (horizontal) and time (vertical) and turns mouse gestures
 * into zoom, pan, selection and window-definition actions. Painting has two stages. When the float
 * grid `values` is missing, OnPaint starts a worker thread that fetches it from the panel's
 * HeatMapData, caching it per raw file path in valuesBuffer, and then asks for a repaint. Once the
 * grid exists, it is colour-mapped into the backBuffer bitmap together with the grid lines,
 * file-specific marks and added points. That bitmap is copied on every paint, with the real-time
 * overlays, traces, window rectangle and drag indicator drawn over it. Changing any zoom bound,
 * the blur or the control size discards the grid and the cache, and the ModelToView/ViewToModel
 * pair converts between pixels and data units for both painting and mouse handling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Forms.Colors;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using BaseLib.Num;
using ObdaLio.Realtime;

namespace ObdaLio.Viewer.Forms
{
    public class HeatMapView : BasicView
    {
        /// <summary>
        /// Static, so it is shared by every instance; it is the colour of the points added through
        /// AddPoints.
        /// </summary>
        public static Color pointColor = Color.Magenta;

        /// <summary>
        /// Row 0 holds x offsets and row 1 holds y offsets, paired by index. Here the pairs trace a
        /// diamond of radius 2 around the point, e.g. (-2,0), (-1,1), (0,2).
        /// </summary>
        public static readonly int[][] pointSymbol = {new[] {-2, -1, 0, 1, 2, 1, 0, -1}, new[] {0, 1, 2, 1, 0, -1, -2, -1}};
        /// <summary>
        /// A square outline with half-side 3 in the same x/y-offset layout. It marks sequenced
        /// candidates in red.
        /// </summary>
        private static readonly int[][] identifiedMsmsSymbol = {new[] {-3, -3, -3, -3, -3, -3, -3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2}, new[] {-3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2, -3, -3, -3, -3, -3, -3}};
        /// <summary>
        /// A plus sign of arm length 3 (a vertical run at x=0, then horizontal runs at y=0). It
        /// marks unsequenced candidates in blue.
        /// </summary>
        private static readonly int[][] unidentifiedMsmsSymbol = {new[] {0, 0, 0, 0, 0, 0, 0, -3, -2, -1, 1, 2, 3 }, new[] {-3, -2, -1, 0, 1, 2, 3, 0, 0, 0, 0, 0, 0}};

        /// <summary>
        /// Passed to HeatMapData.GetValues on each recalculation; set it through Blur so the cached
        /// grids are dropped.
        /// </summary>
        internal int blur;
        /// <summary>
        /// Indexed [row, column], with row 0 at the lowest time (the bottom pixel row) and column
        /// equal to the pixel x. Null means the next paint must recalculate it.
        /// </summary>
        private float[,] values;
        /// <summary>
        /// Drawn with unidentifiedMsmsSymbol and mirrored into mzSeq/rtSeq for the tooltip hit
        /// test.
        /// </summary>
        private List<Candidate> candidates;
        private List<Candidate> sequenced;
        public double RealTime { get; set; }

        public event ViewZoom2DChangeHandler OnZoomChange;
        public event InvalidateDependantsHandler OnInvalidateDependants;

        public BaseLib.Forms.Colors.ColorScale ColorScale { get; set; }
        /// <summary>
        /// The visible data range. x is m/z and y is time, as shown in the status text.
        /// </summary>
        private double zoomXMin, zoomXMax, zoomYMin, zoomYMax;
        private ToolStripStatusLabel statusLabel;
        /// <summary>
        /// A rendered copy of the colour-mapped grid plus its overlays. Null means the next paint
        /// rebuilds it from values.
        /// </summary>
        private UnsafeBitmap backBuffer;
        /// <summary>
        /// Keyed only by raw file path. InvalidateData(true) replaces the whole dictionary rather
        /// than clearing it, so RecalcValuesImpl can detect a reset by comparing references.
        /// </summary>
        private Dictionary<string, float[,]> valuesBuffer = new Dictionary<string, float[,]>();

        private Color indicatorColor;
        /// <summary>
        /// The full data extent. MoveIntoRanges uses it to stop panning past the data, and the zoom
        /// setters widen it whenever a zoom bound lies outside it.
        /// </summary>
        private double totalXMin, totalXMax, totalYMin, totalYMax;

        /// <summary>
        /// Masses and Times are parallel lists: element i of each forms one point.
        /// </summary>
        public List<double> Masses { get; private set; }
        public List<double> Times { get; private set; }

        /// <summary>
        /// Copies of the candidate coordinates, index-aligned with candidates so that candidates[i]
        /// can be looked up for tooltip text.
        /// </summary>
        readonly List<double> mzSeq = new List<double>();
        readonly List<double> rtSeq = new List<double>();

        private Thread recalcValuesThread;
        /// <summary>
        /// True while the UI thread fills the back buffer, so an InvalidateImage call arriving from
        /// the worker thread cannot null it mid-paint.
        /// </summary>
        private bool lockBackBuffer;
        /// <summary>
        /// When set, background painting is skipped and these peaks are drawn as a transparent
        /// overlay on each paint.
        /// </summary>
        public ObdaLio.Realtime.RealTimePeak[] RealTimePeaks { private get; set; }
        public int RealTimeColoring { private get; set; }

        /// <summary>
        /// The four indicator fields hold drag pixels: X1/Y1 is where the button went down and
        /// X2/Y2 is the current drag point. -1 means no drag is in progress.
        /// </summary>
        private int indicatorX1 = -1;
        private int indicatorX2 = -1;
        private int indicatorY1 = -1;
        private int indicatorY2 = -1;
        /// <summary>
        /// The size used by the last paint; a different size on the next paint discards the grid.
        /// </summary>
        private int prevWidth = -1;
        private int prevHeight = -1;
        /// <summary>
        /// Controls whether the "Loading..." text is drawn.
        /// </summary>
        private bool paintBackground = true;

        private ViewerControl viewerMainPanel;
        private ZoomablePlaneMouseMode mouseMode;

        public ZoomablePlaneMouseMode MouseMode
        {
            get { return mouseMode; }
            set { mouseMode = value; }
        }

        public Color IndicatorColor
        {
            set { indicatorColor = value; }
        }

        public double TotalXMin
        {
            set { totalXMin = value; }
        }

        public double TotalXMax
        {
            set { totalXMax = value; }
        }

        public double TotalYMin
        {
            set { totalYMin = value; }
        }

        public double TotalYMax
        {
            set { totalYMax = value; }
        }

        /// <summary>
        /// NaN means no window is defined; HasWindow tests only windowXMin.
        /// </summary>
        private double windowXMin = double.NaN, windowXMax = double.NaN, windowYMin = double.NaN, windowYMax = double.NaN;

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

        /// <summary>
        /// Tic positions handed to ViewerFormUtils.PaintGrid along with the grid settings above.
        /// </summary>
        public double[][] XTics { get; set; }

        public double[][] YTics { get; set; }

        public GridType HorizontalGrid { get; set; }

        public GridType VerticalGrid { get; set; }

        /// <summary>
        /// Grid and zero lines start hidden with light-gray and black colours, mouse interaction is
        /// off, and RealTime starts as NaN.
        /// </summary>
        public HeatMapView()
        {
            this.VerticalGrid = GridType.None;
            this.HorizontalGrid = GridType.None;
            this.VerticalGridWidth = 1;
            this.HorizontalGridWidth = 1;
            this.VerticalGridColor = Color.LightGray;
            this.HorizontalGridColor = Color.LightGray;
            this.MouseMode = ZoomablePlaneMouseMode.None;
            this.VerticalZeroWidth = 1;
            this.HorizontalZeroWidth = 1;
            this.VerticalZeroColor = Color.Black;
            this.HorizontalZeroColor = Color.Black;
            this.MouseMode = ZoomablePlaneMouseMode.None;
            Times = new List<double>();
            Masses = new List<double>();
            RealTime = double.NaN;
        }

        /// <summary>
        /// The grid depends on the blur setting, so every cached grid is dropped and a repaint is
        /// requested, which starts a recalculation.
        /// </summary>
        public int Blur
        {
            set
            {
                blur = value;
                InvalidateData(true);
                Invalidate();
            }
        }


        /// <summary>
        /// Drops the grid, its cache and the bitmap, so the next paint recomputes everything.
        /// </summary>
        internal void FullInvalidate()
        {
            InvalidateData(true);
            InvalidateImage();
            Invalidate();
        }

        private bool RecalTimes
        {
            get { return viewerMainPanel != null && viewerMainPanel.RecalTimes; }
        }

        private bool ReadCentroids
        {
            get { return viewerMainPanel != null && viewerMainPanel.ReadCentroids; }
        }

        private bool RecalMasses
        {
            get { return viewerMainPanel != null && viewerMainPanel.RecalMasses; }
        }

        private bool ShowTraces { get { return viewerMainPanel != null && viewerMainPanel.ShowTraces; } }

        /// <summary>
        /// These return null or -1 without a panel; PaintOnGraphics reads them only when ShowTraces
        /// is true, which already requires a panel.
        /// </summary>
        private List<Color> MassTraceColors { get { return viewerMainPanel != null ? viewerMainPanel.HeatMapData.MassTraceColors : null; } }
        private List<double> MassTraces { get { return viewerMainPanel != null ? viewerMainPanel.HeatMapData.MassTraces : null; } }
        private int SelectedMs1Index { get { return viewerMainPanel != null ? viewerMainPanel.HeatMapData.selectedMs1Index : -1; } }

        /// <summary>
        /// With deleteBuffer false, the cache survives, so the next recalculation reuses the grid
        /// stored for the current file. With true, the dictionary is swapped out, so results still
        /// being computed for the old dictionary are thrown away.
        /// </summary>
        public void InvalidateData(bool deleteBuffer)
        {
            values = null;
            if (deleteBuffer)
            {
                valuesBuffer = new Dictionary<string, float[,]>();
            }
        }

        public bool ValuesNeedRecalc()
        {
            return values == null;
        }

        /// <summary>
        /// With real-time peaks, nothing is painted here. During a drag with a valid grid, the base
        /// background is skipped so the existing image is not cleared under the indicator.
        /// </summary>
        protected override void OnPaintBackground(IGraphics g, int width, int height)
        {
            if (RealTimePeaks != null)
            {
                return;
            }
            if (!IsDragging() || ValuesNeedRecalc())
            {
                base.OnPaintBackground(g, width, height);
            }
        }

        /// <summary>
        /// The two sequences are appended separately, so they need equal counts for the points to
        /// pair up. The bitmap is dropped so the new points get painted in.
        /// </summary>
        public void AddPoints(IEnumerable<double> mass, IEnumerable<double> time)
        {
            Masses.AddRange(mass);
            Times.AddRange(time);
            InvalidateImage();
            Invalidate();
        }

        private bool IsInitialized()
        {
            if (viewerMainPanel == null)
            {
                return false;
            }
            if (viewerMainPanel.HeatMapData == null)
            {
                return false;
            }
            return viewerMainPanel.HeatMapData.IsInitialized();
        }

        /// <summary>
        /// Draws each candidate's symbol centred on its (m/z, time) pixel into the given bitmap,
        /// which the caller has locked.
        /// </summary>
        private void PaintRealTimeSequencing(UnsafeBitmap b, int width, int height)
        {
            int[][] pointsToDraw;
            Candidate candidate;
            if (candidates != null)
            {
                pointsToDraw = unidentifiedMsmsSymbol;
                foreach (var candAsObject in candidates)
                {
                    candidate = candAsObject;
                    var mz = candidate.Mz;
                    var t = candidate.Time;

                    var x = ModelToViewX(mz, width);
                    var y = ModelToViewY(t, height);
                    b.DrawPath(Color.Blue, x, y, pointsToDraw[0], pointsToDraw[1]);
                }
            }
            if (sequenced != null)
            {
                pointsToDraw = identifiedMsmsSymbol;
                foreach (var seqAsObject in sequenced)
                {
                    candidate = seqAsObject;
                    var mz = candidate.Mz;
                    var t = candidate.Time;

                    var x = ModelToViewX(mz, width);
                    var y = ModelToViewY(t, height);
                    b.DrawPath(Color.Red, x, y, pointsToDraw[0], pointsToDraw[1]);
                }
            }
        }


        /// <summary>
        /// Needs backBuffer locked and values at least height×width. The colour scale is adjusted
        /// to the grid before any lookups. Grid row j goes to pixel row height-j-1, so with height
        /// 400 row 0 lands at y=399, the bottom. The grid lines, file specifics and points are then
        /// drawn in that order, each over the previous.
        /// </summary>
        private void PaintOnBackBuffer(int width, int height)
        {
            ColorScale.Adjust(values);
            for (var i = 0; i < width; i++)
            {
                for (var j = 0; j < height; j++)
                {
                    var c = ColorScale.GetColor(values[j, i]);
                    backBuffer.SetPixel(i, height - j - 1, c);
                }
            }


            ViewerFormUtils.PaintGrid(backBuffer, width, height, XTics, YTics, HorizontalGrid, VerticalGrid, HorizontalGridColor, VerticalGridColor,
                HorizontalGridWidth, VerticalGridWidth, HorizontalZeroVisible, VerticalZeroVisible, HorizontalZeroColor, VerticalZeroColor, HorizontalZeroWidth, VerticalZeroWidth, ModelToViewX, ModelToViewY);

            viewerMainPanel.HeatMapData.PaintSpecifics(backBuffer, width, height, ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, RecalTimes, RecalMasses,
                ModelToViewX, ModelToViewY, viewerMainPanel.HeatMapData.selectedFileIndex, viewerMainPanel.HeatMapData.PeakLineWidth);

            if (Masses.Count > 0)
            {
                ViewerFormUtils.PaintPoints(backBuffer, pointColor, pointSymbol, width, height, Masses, Times, ModelToViewX, ModelToViewY);
            }
        }

        /// <summary>
        /// Runs on the worker thread. A cached grid for the current file is used as is; this stays
        /// correct because every zoom, size or blur change replaces the dictionary.
        /// </summary>
        private void RecalcValuesImpl(int width, int height)
        {
            if (!viewerMainPanel.HeatMapData.IsInitialized())
            {
                return;
            }
            // The captured reference lets the later check tell whether an invalidation happened
            // while GetValues was running.
            var buffer = valuesBuffer;
            if (buffer == null)
            {
                return;
            }
            if (buffer.ContainsKey(viewerMainPanel.HeatMapData.RawFilePath))
            {
                values = buffer[viewerMainPanel.HeatMapData.RawFilePath];
            }
            else
            {
                var newValues = viewerMainPanel.HeatMapData.GetValues(width, height,
                    ZoomXMin, ZoomXMax,
                    ZoomYMin, ZoomYMax, blur, RecalMasses, RecalTimes, ReadCentroids, 0);
                // The dictionary was replaced during the computation, so this grid belongs to an
                // outdated zoom or size; it is dropped without storing or repainting.
                if (!ReferenceEquals(buffer, valuesBuffer))
                {
                    return;
                }
                buffer[viewerMainPanel.HeatMapData.RawFilePath] = newValues;
                values = newValues;
            }
            // The bitmap must be rebuilt from the new grid, and the repaint request triggers that.
            InvalidateImage();
            Invalidate();
        }

        /// <summary>
        /// x1/x2 and y1/y2 are pixels converted to data units. Because pixel y grows downward,
        /// callers pass the larger pixel y as y1 so that it maps to the lower time.
        /// </summary>
        private void Select(int x1, int x2, int y1, int y2, bool add, int width, int height)
        {
            if (!viewerMainPanel.HeatMapData.IsInitialized())
            {
                return;
            }
            viewerMainPanel.HeatMapData.Select(ViewToModelX(x1, width),
                ViewToModelX(x2, width),
                ViewToModelY(y1, height),
                ViewToModelY(y2, height), add, false);
        }

        /// <summary>
        /// Selects a box from 2 pixels left to 2 pixels right of the click; y+2 maps to the lower
        /// time and y-2 to the higher. Unlike Select, it passes true as the last argument, and it
        /// notifies the panel itself.
        /// </summary>
        private void SelectAt(int x, int y, bool add, int width, int height)
        {
            if (!viewerMainPanel.HeatMapData.IsInitialized())
            {
                return;
            }
            viewerMainPanel.HeatMapData.Select(ViewToModelX(x - 2, width),
                ViewToModelX(x + 2, width),
                ViewToModelY(y + 2, height),
                ViewToModelY(y - 2, height), add, true);
            viewerMainPanel.Ms2SelectionChanged();
        }

        /// <summary>
        /// Flips the view row to the grid row, e.g. with height 400, pixel y=0 reads row 399. Any
        /// index outside the grid, such as a grid computed for another size, yields NaN instead of
        /// throwing.
        /// </summary>
        private double GetIntensity(int i, int j, int height)
        {
            if(values == null)
            {
                return double.NaN;
            }
            try
            {
                return values[height - 1 - j, i];
            }
            catch (IndexOutOfRangeException)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Only stores the list; it is drawn on the next paint that has RealTimePeaks set.
        /// </summary>
        public void SetRealTimeSequencing(List<Candidate> seq)
        {
            this.sequenced = seq;
        }

        /// <summary>
        /// Rebuilds the coordinate copies used for tooltips; passing null leaves them empty.
        /// </summary>
        public void SetRealTimeCandidates(List<Candidate> can)
        {
            this.candidates = can;

            mzSeq.Clear();
            rtSeq.Clear();
            if (candidates != null)
            {
                foreach (var candidate in candidates)
                {
                    mzSeq.Add(candidate.Mz);
                    rtSeq.Add(candidate.Time);
                }
            }
        }

        /// <summary>
        /// Copies the bitmap at the origin, then layers the real-time overlay, the selected-scan
        /// line and the mass trace lines on top.
        /// </summary>
        private void PaintOnGraphics(IGraphics g, int width, int height)
        {
            if (backBuffer == null)
            {
                return;
            }
            // If copying the bitmap throws, nothing else is drawn during this paint.
            try
            {
                g.DrawImageUnscaled(backBuffer.Bitmap, 0, 0);
            }
            catch (Exception)
            {
                return;
            }
            if (RealTimePeaks != null)
            {
                // The overlay is drawn into a separate bitmap so the cached heat map stays
                // unchanged. MakeTransparent turns its default transparent colour see-through
                // before it is laid over the map.
                var temporary = new UnsafeBitmap(width, height);
                temporary.LockBitmap();

                viewerMainPanel.HeatMapData.PaintRealTimePeaks(temporary, RealTimePeaks, RealTimeColoring, width, height, ModelToViewX, ModelToViewY, ZoomYMin, ZoomYMax);
                PaintRealTimeSequencing(temporary, width, height);

                temporary.UnlockBitmap();

                var temporaryBitmap = temporary.Bitmap;
                temporaryBitmap.MakeTransparent();
                g.DrawImageUnscaled(temporaryBitmap, 0, 0);
                temporaryBitmap.Dispose();
            }

            // traces
            if (ShowTraces)
            {
                // A red horizontal line marks the retention time of the selected MS1 scan in the
                // selected file.
                var selMs1Index = SelectedMs1Index;
                if (selMs1Index >= 0)
                {
                    var rFile = viewerMainPanel.HeatMapData.GetRawFileLayer(viewerMainPanel.HeatMapData.selectedFileIndex);
                    var t = rFile.Ms1Rt[selMs1Index];

                    int vy = ModelToViewY(t, height);
                    g.DrawLine(Pens.Red, 0, vy, width, vy);
                }

                // One vertical line per trace mass; MassTraceColors[index] gives its colour, so
                // both lists must be the same length.
                for (var index = 0; index < MassTraces.Count; index++)
                {
                    var mass = MassTraces[index];
                    var color = MassTraceColors[index];
                    var pen = new Pen(color);
                    int x = ModelToViewX(mass, width);

                    g.DrawLine(pen, x, 0, x, height);
                }
            }
        }

        /// <summary>
        /// Shows m/z, time and abundance under the cursor, rounded to 7, 5 and 5 significant
        /// digits. The text is only replaced when the abundance is a number, so outside the grid
        /// the previous text stays, except in None mode, where it is cleared first.
        /// </summary>
        protected override void OnMouseMoved(BasicMouseEventArgs e)
        {
            if (statusLabel == null)
            {
                return;
            }
            if (MouseMode == ZoomablePlaneMouseMode.None)
            {
                statusLabel.Text = null;
            }
            var mz = ViewToModelX(e.X, e.Width);
            var time = ViewToModelY(e.Y, e.Height);
            var ab = GetIntensity(e.X, e.Y, e.Height);
            mz = NumUtils.RoundSignificantDigits(mz, 7);
            time = NumUtils.RoundSignificantDigits(time, 5);
            ab = NumUtils.RoundSignificantDigits(ab, 5);
            if (!double.IsNaN(ab))
            {
                statusLabel.Text = string.Format("m/z={0}, t={1}, Abundance={2}", mz, time, ab);
            }

            // candidates
            if (candidates != null)
            {
                // A ±5 pixel box around the cursor in data units. yMin comes from e.Y+5 because
                // lower on screen means lower time.
                var xMin = ViewToModelX(e.X - 5, e.Width);
                var xMax = ViewToModelX(e.X + 5, e.Width);
                var yMin = ViewToModelY(e.Y + 5, e.Height);
                var yMax = ViewToModelY(e.Y - 5, e.Height);
                var txt = "";
                for (var i = 0; i < mzSeq.Count && i < rtSeq.Count; i++)
                {
                    var mzInSeq = mzSeq[i];
                    var tInSeq = rtSeq[i];
                    var inX = mzInSeq >= xMin && mzInSeq <= xMax;
                    var inY = tInSeq >= yMin && tInSeq <= yMax;
                    if (inX && inY)
                    {
                        if (txt.Length > 0)
                        {
                            txt += "\n";
                        }
                        txt += "m/z=" + mzInSeq + ", t=" + tInSeq + ", Abundance=" + candidates[i].SumIntensity;
                    }
                }
                // Lists every candidate inside the box, one per line; the tooltip gets an empty
                // string when none match.
                e.ViewToolTip(txt);
            }
        }

        public virtual string SuggestedExportName
        {
            get { return null; }
        }

        /// <summary>
        /// A value different from the size of the next paint makes that paint discard the grid and
        /// its cache.
        /// </summary>
        public int PrevWidth
        {
            set { prevWidth = value; }
        }

        public int PrevHeight
        {
            set { prevHeight = value; }
        }


        /// <summary>
        /// DefineWindow sets all four bounds, and a click in DefineWindow mode resets them all to
        /// NaN, so checking one bound is enough here.
        /// </summary>
        public bool HasWindow
        {
            get { return !Double.IsNaN(windowXMin); }
        }

        public double WindowXMin
        {
            get { return windowXMin; }
            set { windowXMin = value; }
        }

        public double WindowXMax
        {
            get { return windowXMax; }
            set { windowXMax = value; }
        }

        public double WindowYMin
        {
            get { return windowYMin; }
            set { windowYMin = value; }
        }

        public double WindowYMax
        {
            get { return windowYMax; }
            set { windowYMax = value; }
        }

        public bool PaintBackground
        {
            set { paintBackground = value; }
        }

        public void SetStatusLabel(ToolStripStatusLabel statusLabel1)
        {
            statusLabel = statusLabel1;
        }

        /// <summary>
        /// Widens the total extent if needed, e.g. total 100..2000 with a new minimum of 50 gives a
        /// total of 50..2000. The cache is dropped, but no repaint is requested; the caller has to
        /// do that.
        /// </summary>
        public double ZoomXMin
        {
            get { return zoomXMin; }
            set
            {
                zoomXMin = value;
                totalXMin = Math.Min(zoomXMin, totalXMin);
                InvalidateData(true);
            }
        }

        public double ZoomXMax
        {
            get { return zoomXMax; }
            set
            {
                zoomXMax = value;
                totalXMax = Math.Max(zoomXMax, totalXMax);
                InvalidateData(true);
            }
        }

        public double ZoomYMin
        {
            get { return zoomYMin; }
            set
            {
                zoomYMin = value;
                totalYMin = Math.Min(zoomYMin, totalYMin);
                InvalidateData(true);
            }
        }


        public double ZoomYMax
        {
            get { return zoomYMax; }
            set
            {
                zoomYMax = value;
                totalYMax = Math.Max(zoomYMax, totalYMax);
                InvalidateData(true);
            }
        }

        /// <summary>
        /// A press sets X1 and X2 together and a release clears them together, so the X pair alone
        /// shows whether a drag is in progress.
        /// </summary>
        private bool IsDragging()
        {
            return indicatorX1 != -1 || indicatorX2 != -1;
        }

        /// <summary>
        /// A difference of a single pixel on either axis counts as movement.
        /// </summary>
        private bool HasMoved()
        {
            return indicatorX1 != indicatorX2 || indicatorY1 != indicatorY2;
        }

        /// <summary>
        /// Notifies dependants, stops any earlier worker, and starts a new one for the current
        /// size. Width and height are captured, so a later resize needs a new call.
        /// </summary>
        private void RecalcValues(int width, int height)
        {
            FireInvalidateDependants();
            if (recalcValuesThread != null)
            {
                recalcValuesThread.Abort();
            }
            recalcValuesThread = new Thread(() => RecalcValuesImpl(width, height));
            recalcValuesThread.Start();
        }

        private void FireInvalidateDependants()
        {
            if (OnInvalidateDependants != null)
            {
                OnInvalidateDependants(this, new EventArgs());
            }
        }

        protected override void OnPaint(IGraphics g, int width, int height)
        {
            if (!Visible)
            {
                return;
            }
            Brush b = new SolidBrush(ForeColor);
            // The text sits roughly at the centre and is covered when the bitmap is copied at the
            // origin, so it stays visible only while the grid is still being computed.
            if (paintBackground && IsInitialized() && !IsDragging())
            {
                g.DrawString(@"Loading...", Font, b, (float)(width / 2 - 20), (float)(height / 2 - 10));
            }
            if (!IsInitialized())
            {
                return;
            }
            // The grid has one cell per pixel, so a size change makes both it and the cache
            // unusable.
            if (width != prevWidth || height != prevHeight)
            {
                InvalidateData(true);
            }
            prevHeight = height;
            prevWidth = width;
            if (ValuesNeedRecalc())
            {
                // No recalculation starts mid-drag; the mouse-up repaint starts it instead.
                if (IsDragging())
                {
                    return;
                }
                RecalcValues(width, height);
            }
            else
            {
                // The lock flag stays set while the bitmap is filled, so a worker calling
                // InvalidateImage cannot discard it halfway.
                if (backBuffer == null)
                {
                    lockBackBuffer = true;
                    backBuffer = new UnsafeBitmap(width, height);
                    backBuffer.LockBitmap();
                    PaintOnBackBuffer(width, height);
                    backBuffer.UnlockBitmap();
                    lockBackBuffer = false;
                }
                PaintOnGraphics(g, width, height);

                // Min and Abs normalise the corners, because the time axis is inverted on screen.
                if (!double.IsNaN(windowXMin))
                {
                    var p = new Pen(Color.Blue);
                    var x1 = ModelToViewX(windowXMin, width);
                    var x2 = ModelToViewX(windowXMax, width);
                    var y1 = ModelToViewY(windowYMin, height);
                    var y2 = ModelToViewY(windowYMax, height);
                    g.DrawRectangle(p, Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x1 - x2), Math.Abs(y1 - y2));
                }

                // The indicator is drawn only while a drag is active.
                if (indicatorX1 == -1 || indicatorX2 == -1 || indicatorY1 == -1 || indicatorY2 == -1)
                {
                    return;
                }

                g.SmoothingMode = SmoothingMode.AntiAlias;
                var indicatorPen = new Pen(ForeColor);
                // Rectangle modes show a filled and outlined box between the two drag points; Move
                // mode shows small circles at both ends joined by a line.
                switch (MouseMode)
                {
                    case ZoomablePlaneMouseMode.Zoom:
                    case ZoomablePlaneMouseMode.Select:
                    case ZoomablePlaneMouseMode.DefineWindow:
                        Brush b2 = new SolidBrush(indicatorColor);
                        g.FillRectangle(b2, MinIndicatorX, MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
                        g.DrawRectangle(indicatorPen, MinIndicatorX, MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
                        break;
                    case ZoomablePlaneMouseMode.Move:
                        g.DrawEllipse(indicatorPen, indicatorX1 - 2, indicatorY1 - 2, 4, 4);
                        g.DrawEllipse(indicatorPen, indicatorX2 - 2, indicatorY2 - 2, 4, 4);
                        g.DrawLine(indicatorPen, indicatorX1, indicatorY1, indicatorX2, indicatorY2);
                        break;
                }

                g.SmoothingMode = SmoothingMode.Default;
            }
        }

        /// <summary>
        /// While the back buffer is being painted this does nothing, so that paint keeps its
        /// bitmap.
        /// </summary>
        public virtual void InvalidateImage()
        {
            if (!lockBackBuffer)
            {
                backBuffer = null;
            }
        }

        /// <summary>
        /// These helpers normalise the drag rectangle so it works in any drag direction.
        /// </summary>
        private int MinIndicatorX
        {
            get { return Math.Min(indicatorX1, indicatorX2); }
        }

        private int MaxIndicatorX
        {
            get { return Math.Max(indicatorX1, indicatorX2); }
        }

        private int DeltaIndicatorX
        {
            get { return Math.Abs(indicatorX1 - indicatorX2); }
        }

        private int MinIndicatorY
        {
            get { return Math.Min(indicatorY1, indicatorY2); }
        }

        private int MaxIndicatorY
        {
            get { return Math.Max(indicatorY1, indicatorY2); }
        }

        private int DeltaIndicatorY
        {
            get { return Math.Abs(indicatorY1 - indicatorY2); }
        }

        /// <summary>
        /// Limits the drag end so the pan it causes stays inside the total extent. Example: zoom
        /// 200..400, total 100..1000, width 200 (1 px = 1 unit) gives X1-600 ≤ X2 ≤ X1+100, so a
        /// rightward drag can only reveal down to 100. On y the bounds are swapped because the
        /// screen axis is inverted.
        /// </summary>
        private void MoveIntoRanges(int width, int height)
        {
            indicatorX2 = Math.Min(indicatorX2, (int)Math.Round(indicatorX1 + (zoomXMin - totalXMin) * width / (zoomXMax - zoomXMin)));
            indicatorX2 = Math.Max(indicatorX2, (int)Math.Round(indicatorX1 + (zoomXMax - totalXMax) * width / (zoomXMax - zoomXMin)));

            indicatorY2 = Math.Min(indicatorY2, (int)Math.Round(indicatorY1 + (totalYMax - zoomYMax) * height / (zoomYMax - zoomYMin)));
            indicatorY2 = Math.Max(indicatorY2, (int)Math.Round(indicatorY1 + (totalYMin - zoomYMin) * height / (zoomYMax - zoomYMin)));
        }

        /// <summary>
        /// Only stores the bounds; the rectangle appears on the next paint.
        /// </summary>
        public void DefineWindow(double minX, double maxX, double minY, double maxY)
        {
            windowXMax = maxX;
            windowXMin = minX;
            windowYMax = maxY;
            windowYMin = minY;
        }

        /// <summary>
        /// Reports the visible pixel range shifted by the drag. For example, dragging from x=100 to
        /// x=130 gives dX=-30, so the new range is -30..width-30. The last argument is true.
        /// </summary>
        private void FireMove(int width, int height)
        {
            var dX = indicatorX1 - indicatorX2;
            var dY = indicatorY1 - indicatorY2;
            if (OnZoomChange != null)
            {
                OnZoomChange(this, dX, width + dX, dY, height + dY, true);
            }
        }

        /// <summary>
        /// Rectangles of at most 2 pixels on both axes are ignored. After a double-click all
        /// indicators are -1, so this check is skipped and the event carries -1 for every bound
        /// with relativeToVisibleAxis false.
        /// </summary>
        private void FireZoom(bool relativeToVisibleAxis)
        {
            if (OnZoomChange != null)
            {
                if (MinIndicatorX >= 0 && Math.Abs(MaxIndicatorX - MinIndicatorX) <= 2 && Math.Abs(MaxIndicatorY - MinIndicatorY) <= 2)
                {
                    return;
                }
                OnZoomChange(this, MinIndicatorX, MaxIndicatorX, MinIndicatorY, MaxIndicatorY, relativeToVisibleAxis);
            }
        }

        /// <summary>
        /// The press records the start point and a zero-size drag; None mode ignores it.
        /// </summary>
        protected override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            if (MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            indicatorX1 = e.X;
            indicatorX2 = indicatorX1;
            indicatorY1 = e.Y;
            indicatorY2 = indicatorY1;
        }

        /// <summary>
        /// Acts according to the mode, then clears the drag state and repaints. In Select and
        /// DefineWindow, MaxIndicatorY comes first because the lower screen edge is the lower time.
        /// </summary>
        protected override void OnMouseIsUp(BasicMouseEventArgs e)
        {
            if (MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Zoom:
                    FireZoom(true);
                    break;
                case ZoomablePlaneMouseMode.Move:
                    if (HasMoved())
                    {
                        FireMove(e.Width, e.Height);
                    }
                    break;
                case ZoomablePlaneMouseMode.Select:
                    if (HasMoved())
                    {
                        var add = e.ControlPressed;
                        Select(MinIndicatorX, MaxIndicatorX, MaxIndicatorY, MinIndicatorY, add, e.Width, e.Height);
                        viewerMainPanel.Ms2SelectionChanged();
                    }
                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (HasMoved())
                    {
                        DefineWindow(ViewToModelX(MinIndicatorX, e.Width),
                            ViewToModelX(MaxIndicatorX, e.Width),
                            ViewToModelY(MaxIndicatorY, e.Height),
                            ViewToModelY(MinIndicatorY, e.Height));
                    }
                    break;
            }
            indicatorX1 = -1;
            indicatorX2 = -1;
            indicatorY1 = -1;
            indicatorY2 = -1;
            Invalidate();
        }

        /// <summary>
        /// Handles clicks with no drag. In Move mode the view is recentred: with width 400 and a
        /// click at x=300, X2=200 and dX=100, so the clicked point moves to the centre, subject to
        /// MoveIntoRanges. Zoom and Select modes select near the click, and DefineWindow clears the
        /// window before selecting.
        /// </summary>
        protected override void OnMouseClick(BasicMouseEventArgs e)
        {
            if (MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Move:
                    if (!HasMoved())
                    {
                        indicatorX1 = e.X;
                        indicatorX2 = e.Width / 2;
                        indicatorY1 = e.Y;
                        indicatorY2 = e.Height / 2;
                        MoveIntoRanges(e.Width, e.Height);
                        FireMove(e.Width, e.Height);
                        indicatorX1 = -1;
                        indicatorX2 = -1;
                        indicatorY1 = -1;
                        indicatorY2 = -1;
                        Invalidate();
                    }
                    break;
                case ZoomablePlaneMouseMode.Zoom:
                case ZoomablePlaneMouseMode.Select:
                    if (!HasMoved())
                    {
                        var add = e.ControlPressed;
                        SelectAt(e.X, e.Y, add, e.Width, e.Height);
                    }
                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (!HasMoved())
                    {
                        windowXMax = Double.NaN;
                        windowXMin = Double.NaN;
                        windowYMax = Double.NaN;
                        windowYMin = Double.NaN;
                        var add = e.ControlPressed;
                        SelectAt(e.X, e.Y, add, e.Width, e.Height);
                        Invalidate();
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears any drag and sends the all -1 zoom event described at FireZoom.
        /// </summary>
        protected override void OnMouseDoubleClick(BasicMouseEventArgs e)
        {
            indicatorX1 = -1;
            indicatorX2 = -1;
            indicatorY1 = -1;
            indicatorY2 = -1;
            FireZoom(false);
            Invalidate();
        }

        /// <summary>
        /// Keeps the drag end inside the control, 0..width-1 and 0..height-1; Move mode is then
        /// limited further to the data extent.
        /// </summary>
        protected override void OnMouseDragged(BasicMouseEventArgs e)
        {
            if (MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            indicatorX2 = e.X;
            indicatorX2 = Math.Max(0, indicatorX2);
            indicatorX2 = Math.Min(e.Width - 1, indicatorX2);
            indicatorY2 = e.Y;
            indicatorY2 = Math.Max(0, indicatorY2);
            indicatorY2 = Math.Min(e.Height - 1, indicatorY2);
            if (MouseMode == ZoomablePlaneMouseMode.Move)
            {
                MoveIntoRanges(e.Width, e.Height);
            }
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (statusLabel != null)
            {
                statusLabel.Text = null;
            }
        }

        /// <summary>
        /// Stops a running recalculation before the control goes away.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (recalcValuesThread != null)
            {
                recalcValuesThread.Abort();
                recalcValuesThread = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Maps data to pixels linearly. For example, zoom 100..300 with width 400 maps m=150 to
        /// 0.25×400 = 100.
        /// </summary>
        private int ModelToViewX(double m, int width)
        {
            return (int)Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
        }

        /// <summary>
        /// Flips the axis so higher times appear higher. For example, zoom 0..60 with height 300
        /// maps t=15 to y=75, returned as 300-75-1 = 224.
        /// </summary>
        private int ModelToViewY(double t, int height)
        {
            var y = (int)Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
            return height - y - 1;
        }

        /// <summary>
        /// The inverse of ModelToViewX, without rounding.
        /// </summary>
        private double ViewToModelX(int x, int width)
        {
            return ZoomXMin + (double)x * (ZoomXMax - ZoomXMin) / width;
        }

        /// <summary>
        /// Undoes the flip in ModelToViewY before scaling. The result is returned as float, so it
        /// carries less precision than ViewToModelX.
        /// </summary>
        private float ViewToModelY(int y, int height)
        {
            y = height - 1 - y;
            return (float)(ZoomYMin + (double)y * (ZoomYMax - ZoomYMin) / height);
        }

        /// <summary>
        /// The source of the data and settings. Select, SelectAt and the Select mouse-up path call
        /// it without a null check, so it has to be set before any mouse mode other than None is
        /// used.
        /// </summary>
        internal ViewerControl ViewerMainPanel
        {
            private get { return viewerMainPanel; }
            set { viewerMainPanel = value; }
        }
    }

}
