/*
 * Draws a strip along one axis of a heat map that shows user-placed mass traces and grid masses,
 * and lets the user edit those traces with the mouse. Positions map linearly onto the heat map's
 * current ZoomXMin..ZoomXMax range. The trace positions and colours live in the two parallel lists
 * MassTraces and MassTraceColors of ViewerMainPanel.HeatMapData, and every edit changes both at
 * the same index. The mouse handlers share hover, drag and movement state: moving sets the hovered
 * index, pressing copies it as the drag target, dragging moves that trace, and releasing either
 * recolours, adds or removes a trace, or reports a finished drag through FireColorChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Forms.Colors;
using BaseLib.Graphic;

namespace ObdaLio.Viewer.Forms.MassInfo
{
    /// <summary>
    /// Control that hosts a MassInfoStripView and shows it in horizontal orientation.
    /// </summary>
    public sealed class MassInfoStrip : BasicControl
    {
        public MassInfoStrip()
            : base()
        {
            // The view is created and set to horizontal before Activate binds it to this control.
            view = new MassInfoStripView();
            ((MassInfoStripView)GetView()).Horizontal = true;
            view.Activate(this);
        }

        public new MassInfoStripView GetView()
        {
            return (MassInfoStripView)view;
        }
    }

    public sealed class MassInfoStripView : BasicView
    {
        /// <summary>
        /// Pixel depth of the arrow drawn on a hovered marker; the marker's foreground lines are
        /// cut short by this amount on each side that gets an arrow.
        /// </summary>
        private const int triangleHeight = 8;
        private const int triangleBase2 = 5;
        /// <summary>
        /// Backing delegate for OnMarkersChanged, invoked by FireColorChanged.
        /// </summary>
        private ColorChangeHandler eColorChanged;
        /// <summary>
        /// Index into MassTraces of the marker under the pointer, or -1 when none is hovered.
        /// </summary>
        internal int mouseOverIndex = -1;
        /// <summary>
        /// Trace moved by dragging; copied from mouseOverIndex on press and reset to -1 on release.
        /// </summary>
        internal int mouseDragIndex = -1;
        /// <summary>
        /// Pointer coordinate along the strip axis at the moment of pressing.
        /// </summary>
        internal int mouseStartPos = -1;
        /// <summary>
        /// Becomes true once a main-button drag leaves the press coordinate; on release it
        /// separates a click, which edits colours, from a drag.
        /// </summary>
        internal bool hasMoved;
        /// <summary>
        /// Size from the last completed paint, so SetSelectedMz can map a mass without a size
        /// argument.
        /// </summary>
        private int prevWidth;
        private int prevHeight;
        /// <summary>
        /// Pixel index along the strip of the selected mass; that grid mark is drawn in red.
        /// </summary>
        private int selInd;
        /// <summary>
        /// One flag per pixel along the strip marking grid masses; cached until InvalidateData
        /// clears it.
        /// </summary>
        private bool[] sel;

        /// <summary>
        /// Each accessor reads the current delegate, builds the combined or reduced one and stores
        /// it only if the field is still unchanged, retrying otherwise, so concurrent add and
        /// remove calls lose no handler.
        /// </summary>
        public event ColorChangeHandler OnMarkersChanged
        {
            add
            {
                ColorChangeHandler handler;
                ColorChangeHandler c;
                do
                {
                    handler = eColorChanged;
                    c = (ColorChangeHandler)System.Delegate.Combine(handler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref eColorChanged, c, handler) !=
                         handler);
            }
            remove
            {
                ColorChangeHandler handler;
                ColorChangeHandler c;
                do
                {
                    handler = eColorChanged;
                    c = (ColorChangeHandler)System.Delegate.Remove(handler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref eColorChanged, c, handler) !=
                         handler);
            }
        }

        /// <summary>
        /// Vertical or horizontal
        /// </summary>
        public bool Horizontal { get; set; }

        /// <summary>
        /// grid to scale correctly
        /// </summary>
        public HeatMapView HeatMap { private get; set; }

        /// <summary>
        /// for data
        /// </summary>
        public ViewerControl ViewerMainPanel { internal get; set; }

        /// <summary>
        /// which arrows to show with mouse over
        /// </summary>
        public Arrows Arrow { get; set; }

        /// <summary>
        /// Width of the band starting at the offset passed to PaintMarkers in which the foreground
        /// guide lines beside each marker are left out.
        /// </summary>
        public int StripWidth { get; set; }

        /// <summary>
        /// Alpha is 0, so the background fill is fully transparent.
        /// </summary>
        private static readonly Brush backgroundBrush = new SolidBrush(Color.FromArgb(0, 245, 245, 245));

        /// <summary>
        /// Tells the main panel first and then any OnMarkersChanged subscribers; called after an
        /// add, recolour, removal or finished drag.
        /// </summary>
        internal void FireColorChanged()
        {
            ViewerMainPanel.MassTracesChanged();

            if (eColorChanged != null)
            {
                eColorChanged();
            }
        }

        /// <summary>
        /// Draws nothing until the heat map, the panel and initialized heat map data are all
        /// present.
        /// </summary>
        protected override void OnPaint(IGraphics g, int width, int height)
        {
            if (HeatMap == null)
            {
                return;
            }

            if (ViewerMainPanel == null)
            {
                return;
            }

            if (ViewerMainPanel.HeatMapData == null)
            {
                return;
            }

            if (!ViewerMainPanel.HeatMapData.IsInitialized())
            {
                return;
            }

            // Kept for SetSelectedMz.
            prevHeight = height;
            prevWidth = width;

            Pen penMark = new Pen(Color.Pink);
            Pen penSel = new Pen(Color.Red);
            if (sel == null)
            {
                // Asks for one flag per pixel, starting at ZoomXMin with a step of the zoom range
                // divided by the pixel count; e.g. range 400..600 over 200 pixels gives step 1 and
                // 200 flags. A later size or zoom change is not picked up until InvalidateData
                // runs.
                sel = ViewerMainPanel.GetMassesOnGrid(HeatMap.ZoomXMin, (HeatMap.ZoomXMax - HeatMap.ZoomXMin) / GetLength(width, height), GetLength(width, height), out selInd);
            }

            // First pass: a full-length line at each flagged pixel, red for selInd and pink
            // otherwise; in vertical mode index 0 is the bottom row.
            for (int i = 0; i < sel.Length; i++)
            {
                if (sel[i])
                {
                    bool isSel = i == selInd;
                    Pen p = isSel ? penSel : penMark;
                    if (Horizontal)
                    {
                        g.DrawLine(p, i, 0, i, height);
                    }
                    else
                    {
                        g.DrawLine(p, 0, height - i - 1, width, height - i - 1);
                    }
                }
            }

            // Second pass, horizontal mode only: two more red lines one pixel either side of the
            // selected mark, from y = 2 to height - 4.
            for (int i = 0; i < sel.Length; i++)
            {
                if (sel[i])
                {
                    bool isSel = i == selInd;
                    Pen p = penSel;
                    if (Horizontal)
                    {
                        if (isSel)
                        {
                            g.DrawLine(p, i - 1, 2, i - 1, height - 4);
                            g.DrawLine(p, i + 1, 2, i + 1, height - 4);
                        }
                    }
                }
            }

            // Anti-aliasing is switched on only for the markers and their curved arrows, then
            // reset.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintMarkers(g, 0, width, height);
            g.SmoothingMode = SmoothingMode.Default;
        }

        /// <summary>
        /// Drops the cached grid flags so the next paint fetches them again; this does not trigger
        /// a repaint.
        /// </summary>
        public void InvalidateData()
        {
            sel = null;
        }

        /// <summary>
        /// Maps a mass to a pixel index using the size from the last paint, truncating; e.g. range
        /// 400..600 over 200 pixels gives step 1, so mz 450.7 selects index 50. It does not trigger
        /// a repaint.
        /// </summary>
        public void SetSelectedMz(double mz)
        {
            double len0 = HeatMap.ZoomXMin;
            double step = (HeatMap.ZoomXMax - HeatMap.ZoomXMin) / GetLength(prevWidth, prevHeight);
            selInd = (int)((mz - len0) / step);
        }

        /// <summary>
        /// For each trace, draws a one-pixel line in the trace colour across the strip, plus
        /// foreground lines one pixel to either side that skip the band from off to off +
        /// StripWidth. The hovered trace also gets arrow heads at the ends chosen by Arrow.
        /// </summary>
        private void PaintMarkers(IGraphics g, int off, int width, int height)
        {
            Pen penForeColor = new Pen(ForeColor);
            for (int index = 0; index < ViewerMainPanel.HeatMapData.MassTraceColors.Count; index++)
            {
                Pen penColor = new Pen(ViewerMainPanel.HeatMapData.MassTraceColors[index]);
                int pos = ModelToView(ViewerMainPanel.HeatMapData.MassTraces[index], width, height);
                // Start of the foreground lines: moved in by triangleHeight when a left arrow will
                // be drawn on this hovered marker.
                int dLeft = index == mouseOverIndex && (Arrow == Arrows.Left || Arrow == Arrows.Both) ? triangleHeight : 0;
                int dRight;

                // Vertical strip: markers are horizontal lines at row pos.
                if (!Horizontal)
                {
                    dRight = index == mouseOverIndex && (Arrow == Arrows.Right || Arrow == Arrows.Both)
                        ? width - 1 - triangleHeight
                        : width - 1;
                    g.DrawLine(penColor, 0, pos, width - 1, pos);
                    g.DrawLine(penForeColor, dLeft, pos - 1, off - 1, pos - 1);
                    g.DrawLine(penForeColor, dLeft, pos + 1, off - 1, pos + 1);
                    g.DrawLine(penForeColor, off + StripWidth + 1, pos - 1, dRight, pos - 1);
                    g.DrawLine(penForeColor, off + StripWidth + 1, pos + 1, dRight, pos + 1);
                }
                else
                {
                    dRight = index == mouseOverIndex && (Arrow == Arrows.Right || Arrow == Arrows.Both)
                        ? height - 1 - triangleHeight
                        : height - 1;
                    g.DrawLine(penColor, pos, 0, pos, height - 1);
                    g.DrawLine(penForeColor, pos - 1, dLeft, pos - 1, off - 1);
                    g.DrawLine(penForeColor, pos + 1, dLeft, pos + 1, off - 1);
                    g.DrawLine(penForeColor, pos - 1, off + StripWidth + 1, pos - 1, dRight);
                    g.DrawLine(penForeColor, pos + 1, off + StripWidth + 1, pos + 1, dRight);
                }

                // Arrow heads are five-point curves: pos ± 1 meets the marker line, pos ± 5 is the
                // wide base and the tip sits on the strip edge. Each is filled with the trace
                // colour and outlined in ForeColor.
                if (index == mouseOverIndex)
                {
                    Brush fillBrush = new SolidBrush(penColor.Color);

                    Point[] points;
                    if (!Horizontal)
                    {
                        if (Arrow == Arrows.Right || Arrow == Arrows.Both)
                        {
                            points = new[]
                                     {
                                         new Point(width - 1 - triangleHeight, pos - 1),
                                         new Point(width - 1 - triangleHeight, pos - 5),
                                         new Point(width - 1, pos),
                                         new Point(width - 1 - triangleHeight, pos + 5),
                                         new Point(width - 1 - triangleHeight, pos + 1)
                                     };
                            g.FillClosedCurve(fillBrush, points);
                            g.DrawCurve(penForeColor, points);
                        }
                        if (Arrow == Arrows.Left || Arrow == Arrows.Both)
                        {
                            points = new[]
                                     {
                                     new Point(triangleHeight, pos - 1),
                                     new Point(triangleHeight, pos - 5),
                                     new Point(0, pos),
                                     new Point(triangleHeight, pos + 5),
                                     new Point(triangleHeight, pos + 1)
                                 };
                            g.FillClosedCurve(fillBrush, points);
                            g.DrawCurve(penForeColor, points);
                        }
                    }
                    else
                    {
                        // In horizontal mode a single arrow is drawn, pointing to the top edge,
                        // whatever the value of Arrow.
                        points = new[]
                                 {
                                     new Point(pos - 1, triangleHeight),
                                     new Point(pos - 5, triangleHeight),
                                     new Point(pos, 0),
                                     new Point(pos + 5, triangleHeight),
                                     new Point(pos + 1, triangleHeight)
                                 };
                        g.FillClosedCurve(fillBrush, points);
                        g.DrawCurve(penForeColor, points);
                    }
                }
            }
        }

        /// <summary>
        /// Number of pixels along the strip axis.
        /// </summary>
        internal int GetLength(int width, int height)
        {
            return Horizontal ? width : height;
        }

        protected override void OnPaintBackground(IGraphics g, int width, int height)
        {
            g.FillRectangle(backgroundBrush, 0, 0, width, height);
        }

        /// <summary>
        /// Pixel to mass. Vertical mode flips first, so the bottom row maps to ZoomXMin; e.g. range
        /// 400..600 over 200 pixels turns horizontal pixel 50, or vertical row 149, into 450.
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!Horizontal)
            {
                m = GetLength(width, height) - 1 - m;
            }

            return HeatMap.ZoomXMin + (m * (HeatMap.ZoomXMax - HeatMap.ZoomXMin)) / (GetLength(width, height));
        }

        /// <summary>
        /// Mass to pixel, the inverse of ViewToModel, rounded to the nearest pixel; e.g. 450 in
        /// range 400..600 over 200 pixels gives 50, or row 149 when vertical. Masses outside the
        /// zoom range give positions off the strip.
        /// </summary>
        internal int ModelToView(double val, int width, int height)
        {
            int res = (int)Math.Round((val - HeatMap.ZoomXMin) * GetLength(width, height) / (HeatMap.ZoomXMax - HeatMap.ZoomXMin));
            if (!Horizontal)
            {
                res = GetLength(width, height) - 1 - res;
            }
            return res;
        }

        /// <summary>
        /// Whatever is hovered at press time becomes the drag target; -1 means a drag moves
        /// nothing.
        /// </summary>
        protected override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            mouseDragIndex = mouseOverIndex;
            mouseStartPos = (Horizontal ? e.X : e.Y);
            hasMoved = false;
        }

        /// <summary>
        /// A release without movement counts as a click: with the main button it opens a colour
        /// dialog to recolour the hovered trace or add a new one, and with another button it
        /// deletes the hovered trace. A release after a drag only reports the change.
        /// </summary>
        protected override void OnMouseIsUp(BasicMouseEventArgs e)
        {
            if (!hasMoved)
            {
                if (e.IsMainButton)
                {
                    ColorDialog dia = new ColorDialog();
                    if (dia.ShowDialog() == DialogResult.OK)
                    {
                        // Nothing hovered: a new trace is added at the clicked position, appending
                        // to both lists so they stay the same length.
                        if (mouseOverIndex == -1)
                        {
                            ViewerMainPanel.HeatMapData.MassTraceColors.Add(dia.Color);
                            ViewerMainPanel.HeatMapData.MassTraces.Add(ViewToModel(Horizontal ? e.X : e.Y, e.Width, e.Height));
                        }
                        else
                        {
                            ViewerMainPanel.HeatMapData.MassTraceColors[mouseOverIndex] = dia.Color;
                        }
                        mouseDragIndex = -1;
                        Invalidate();
                        // Notifies both the panel and the OnMarkersChanged subscribers about
                        // colour or add changes.
                        FireColorChanged();
                    }
                }
                else
                {
                    if (mouseOverIndex != -1)
                    {
                        // The hovered index and its entries are removed from both lists together,
                        // keeping them aligned.
                        if (ViewerMainPanel.HeatMapData.MassTraceColors.Count > 0)
                        {
                            ViewerMainPanel.HeatMapData.MassTraceColors.RemoveAt(mouseOverIndex);
                            ViewerMainPanel.HeatMapData.MassTraces.RemoveAt(mouseOverIndex);
                            mouseDragIndex = -1;
                            Invalidate();
                            FireColorChanged();
                        }
                    }
                }
            }
            else
            {
                FireColorChanged();
            }
            // Any release ends a drag.
            mouseDragIndex = -1;
        }

        /// <summary>
        /// Only main-button drags count. The dragged trace is clamped to the first and last pixel,
        /// so it stays inside the current zoom range, and is moved live; listeners hear of it only
        /// on release.
        /// </summary>
        protected override void OnMouseDragged(BasicMouseEventArgs e)
        {
            if (e.IsMainButton)
            {
                int pos = (Horizontal ? e.X : e.Y);
                if (pos != mouseStartPos)
                {
                    hasMoved = true;
                }
                if (mouseDragIndex != -1)
                {
                    pos = Math.Max(0, pos);
                    pos = Math.Min(pos, GetLength(e.Width, e.Height) - 1);
                    ViewerMainPanel.HeatMapData.MassTraces[mouseDragIndex] = ViewToModel(pos, e.Width, e.Height);
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Two passes: an exact pixel hit wins first, then a trace within one pixel; e.g. with
        /// traces at pixels 49 and 50 and the pointer at 50, trace 50 is hovered, not the earlier
        /// 49. Only a change of hover repaints and notifies the panel.
        /// </summary>
        protected override void OnMouseMoved(BasicMouseEventArgs e)
        {
            int pos = (Horizontal ? e.X : e.Y);

            for (int i = 0; i < ViewerMainPanel.HeatMapData.MassTraces.Count; i++)
            {
                int mtX = ModelToView(ViewerMainPanel.HeatMapData.MassTraces[i], e.Width, e.Height);
                if (mtX == pos)
                {
                    int diff = mouseOverIndex - i;
                    mouseOverIndex = i;
                    if (diff != 0)
                    {
                        Invalidate();
                        ViewerMainPanel.MassTracesChanged();
                    }
                    return;
                }
            }

            for (int i = 0; i < ViewerMainPanel.HeatMapData.MassTraces.Count; i++)
            {
                int mtX = ModelToView(ViewerMainPanel.HeatMapData.MassTraces[i], e.Width, e.Height);
                if (Math.Abs(mtX - pos) < 2)
                {
                    int diff = mouseOverIndex - i;
                    mouseOverIndex = i;
                    if (diff != 0)
                    {
                        Invalidate();
                        ViewerMainPanel.MassTracesChanged();
                    }
                    return;
                }
            }

            // op is nonzero only when a marker was hovered before, so leaving empty space repaints
            // just once.
            int op = mouseOverIndex + 1;
            mouseOverIndex = -1;
            if (op != 0)
            {
                Invalidate();
                ViewerMainPanel.MassTracesChanged();
            }
        }
    }
}
