/*
 * Models one plot axis: a total range covering all data and a zoom range being shown, both in
 * plain values, mapped onto pixel positions along the axis either linearly or on a log10 scale.
 * UpdateRange and WidenRange set the ranges from data, while ZoomIn, ZoomOut, MoveUp, MoveDown,
 * FullZoom and a mouse drag change the shown range through SetZoom, which repaints and raises
 * OnZoomChange. Painting asks GetTics for major and minor tick values, converts them with
 * ModelToView and draws them through AxisLine, which turns along/away coordinates into control
 * coordinates for the four sides. The hosting control supplies the mouse events and the size for
 * each paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using BaseLib.Forms.Base;
using BaseLib.Graphic;

namespace BaseLib.Forms.Axis
{
    /// <summary>
    /// A numeric axis: its total range (all data) and zoom range (shown), ticks at nice numbers,
    /// and zooming and moving of the shown range.
    /// </summary>
    public class NumericAxisView : BasicView
    {
        /// <summary>
        /// Sets how many major intervals fit: a 400-pixel axis asks for 400 / 80 = 5.
        /// </summary>
        private const int minPixelsPerMajorTick = 80;
        /// <summary>
        /// Step in pixels for ZoomIn, ZoomOut, MoveUp and MoveDown, turned into a fraction of the
        /// zoom range by dividing by the axis length.
        /// </summary>
        private const int stepPixels = 20;
        public Font numbersFont = new Font("Arial", 8F);
        public Font labelFont = new Font("Arial", 9F);
        /// <summary>
        /// Pixel positions along the axis of a mouse drag; -1 while no drag is in progress, which
        /// OnMouseDragged, OnMouseIsUp and OnPaint test.
        /// </summary>
        private int dragStart = -1;
        private int dragEnd = -1;

        public event ZoomChangeHandler OnZoomChange;

        public string Text { get; set; } = "";
        /// <summary>
        /// NaN means no range yet: WidenRange then takes the given bounds as they are, and a NaN
        /// zoom bound makes both range methods set the zoom range in full.
        /// </summary>
        public double TotalMin { get; set; } = double.NaN;
        public double TotalMax { get; set; } = double.NaN;
        /// <summary>
        /// The shown range; ModelToView, ViewToModel and GetTics map it onto the axis length.
        /// </summary>
        public double ZoomMin { get; set; } = double.NaN;
        public double ZoomMax { get; set; } = double.NaN;
        public AxisPositioning Positioning { get; set; } = AxisPositioning.Bottom;
        public AxisZoomType ZoomType { get; set; } = AxisZoomType.Zoom;

        /// <summary>
        /// Values grow to the left (horizontal) or upwards (vertical axes).
        /// </summary>
        public bool Reverse { get; set; }

        /// <summary>
        /// Values are placed on a log10 scale; the ranges stay in plain values.
        /// </summary>
        public bool IsLogarithmic { get; set; }

        /// <summary>
        /// Value marked by a double-length tick; NaN for none.
        /// </summary>
        public double ZeroPoint { get; set; } = 0;

        public float LineWidth { get; set; } = 1;
        public int MajorTickLength { get; set; } = 6;
        public int MinorTickLength { get; set; } = 3;
        public float MajorTickLineWidth { get; set; } = 1;
        public float MinorTickLineWidth { get; set; } = 1;

        public bool IsHorizontal => Positioning == AxisPositioning.Top || Positioning == AxisPositioning.Bottom;

        /// <summary>
        /// Pixel length of the axis in a control of the given size.
        /// </summary>
        public int GetLength(int width, int height)
        {
            return IsHorizontal ? width : height;
        }

        /// <summary>
        /// On a log axis all position arithmetic happens in log10 space, so values of 0 or below
        /// give -Infinity or NaN; GetTics returns no ticks for such ranges.
        /// </summary>
        private double Scale(double v) => IsLogarithmic ? Math.Log10(v) : v;
        private double Unscale(double v) => IsLogarithmic ? Math.Pow(10, v) : v;

        public int ModelToView(double value, int length)
        {
            // Linear interpolation in scaled space: zoom 0..50 and length 200 put the value 10 at
            // 10 / 50 * 200 = 40 pixels, or 160 with Reverse; on a log axis with zoom 1..1000 and
            // length 300, the value 10 lands at 1 / 3 * 300 = 100.
            double pos = (Scale(value) - Scale(ZoomMin)) / (Scale(ZoomMax) - Scale(ZoomMin)) * length;
            return (int)Math.Round(Reverse ? length - pos : pos);
        }

        public double ViewToModel(int pos, int length)
        {
            // Inverse of ModelToView: pixel 40 on a 200-pixel axis with zoom 0..50 gives 0 + 40 /
            // 200 * 50 = 10; Reverse mirrors the pixel first.
            double p = Reverse ? length - pos : pos;
            return Unscale(Scale(ZoomMin) + p / length * (Scale(ZoomMax) - Scale(ZoomMin)));
        }

        /// <summary>
        /// Ticks of the zoom range: [0] the major ticks (at 1, 2 or 5 times a power of ten, about
        /// one per 80 pixels), [1] the minor ticks between them. Empty without a valid range.
        /// </summary>
        public double[][] GetTics(int width, int height)
        {
            return GetTics(ZoomMin, ZoomMax, GetLength(width, height), IsLogarithmic);
        }

        public static double[][] GetTics(double min, double max, int length, bool logarithmic)
        {
            // Rejects NaN or infinite bounds, empty or inverted ranges, a non-positive length and
            // log ranges reaching zero or below; callers then get two empty arrays rather than
            // null.
            if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max) ||
                max <= min || length <= 0 || (logarithmic && min <= 0))
            {
                return new[] { new double[0], new double[0] };
            }
            if (logarithmic)
            {
                return GetLogTics(min, max);
            }
            // At least two intervals even on short axes, then the raw interval is rounded up to 1,
            // 2 or 5 times a power of ten. Example: min 0, max 7, length 400 gives n 5, raw 1.4,
            // mag 1, norm 1.4, nice 2, step 2.
            int n = Math.Max(2, length / minPixelsPerMajorTick);
            double raw = (max - min) / n;
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double norm = raw / mag;
            double nice = norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 5 ? 5 : 10;
            double step = nice * mag;
            // A step of 2 is split into four minor intervals and a step of 1, 5 or 10 into five;
            // step 2 above gives minorStep 0.5.
            double minorStep = step / (nice == 2 ? 4 : 5);
            // Decimals used to round tick values: two digits below the minor step's leading digit,
            // clamped to 0..15 as Math.Round requires; minorStep 0.5 gives 2 - (-1) = 3.
            int digits = Math.Max(0, Math.Min(15, 2 - (int)Math.Floor(Math.Log10(minorStep))));
            List<double> major = new List<double>();
            List<double> minor = new List<double>();
            // Ticks are the whole multiples of minorStep inside [min, max]; for 0..7 with step 0.5
            // that is k = 0..14.
            long first = (long)Math.Ceiling(min / minorStep);
            long last = (long)Math.Floor(max / minorStep);
            // Every perMajor-th multiple is a major tick: 2 / 0.5 = 4, so k = 0, 4, 8, 12 give
            // majors 0, 2, 4, 6 and the other k give minors. Counting from zero puts the majors on
            // multiples of step.
            int perMajor = (int)Math.Round(step / minorStep);
            for (long k = first; k <= last; k++)
            {
                // Rounding strips floating-point noise such as 3 * 0.1 = 0.30000000000000004, so
                // the label reads 0.3.
                double v = Math.Round(k * minorStep, digits);
                if (k % perMajor == 0)
                {
                    major.Add(v);
                }
                else
                {
                    minor.Add(v);
                }
            }
            return new[] { major.ToArray(), minor.ToArray() };
        }

        private static double[][] GetLogTics(double min, double max)
        {
            List<double> major = new List<double>();
            List<double> minor = new List<double>();
            // Walks the decades from floor(log10 min) to ceil(log10 max); in each, 1 x 10^e is
            // major and 2..9 x 10^e are minor, kept only inside [min, max]. Example: 3..250 gives
            // majors 10 and 100 and minors 3..9, 20..90 and 200.
            for (int e = (int)Math.Floor(Math.Log10(min)); e <= (int)Math.Ceiling(Math.Log10(max)); e++)
            {
                for (int m = 1; m < 10; m++)
                {
                    double v = m * Math.Pow(10, e);
                    if (v >= min && v <= max)
                    {
                        (m == 1 ? major : minor).Add(v);
                    }
                }
            }
            return new[] { major.ToArray(), minor.ToArray() };
        }

        /// <summary>
        /// Sets the total range; with full (or on an axis without zoom) the zoom range too,
        /// otherwise the zoom range is kept within the new total range.
        /// </summary>
        public void UpdateRange(double min, double max, bool full)
        {
            TotalMin = min;
            TotalMax = max;
            // A NaN zoom bound means no zoom yet, so the zoom range is set in full; otherwise the
            // old zoom is intersected with the new total, e.g. zoom 2..8 with total 5..20 becomes
            // 5..8. The bounds are written directly, so OnZoomChange is not raised and max > min
            // is not checked.
            if (full || ZoomType == AxisZoomType.None || double.IsNaN(ZoomMin) || double.IsNaN(ZoomMax))
            {
                ZoomMin = min;
                ZoomMax = max;
            }
            else
            {
                ZoomMin = Math.Max(ZoomMin, min);
                ZoomMax = Math.Min(ZoomMax, max);
            }
            Invalidate();
        }

        /// <summary>
        /// Extends the total range to include [min, max]; with full (or on an axis without zoom)
        /// the zoom range becomes the total range.
        /// </summary>
        public void WidenRange(double min, double max, bool full)
        {
            // NaN totals take the new bounds as they are; otherwise the range only grows, e.g.
            // total 0..10 widened by 5..15 becomes 0..15. A kept zoom range needs no clipping
            // because the total never shrinks here.
            TotalMin = double.IsNaN(TotalMin) ? min : Math.Min(TotalMin, min);
            TotalMax = double.IsNaN(TotalMax) ? max : Math.Max(TotalMax, max);
            if (full || ZoomType == AxisZoomType.None || double.IsNaN(ZoomMin) || double.IsNaN(ZoomMax))
            {
                ZoomMin = TotalMin;
                ZoomMax = TotalMax;
            }
            Invalidate();
        }

        public void FullZoom()
        {
            // Goes through SetZoom, so a NaN or empty total range leaves the zoom unchanged.
            SetZoom(TotalMin, TotalMax);
        }

        /// <summary>
        /// Shrinks the zoom range by 20 pixels at each end (at the upper end only for ZoomType
        /// Left), at most by a quarter of it.
        /// </summary>
        public void ZoomIn(double length)
        {
            // The fraction 20 / length of the zoom range, capped at a quarter: on a 400-pixel
            // axis, zoom 0..100 gives d = 5, so Zoom yields 5..95 and LEFT 0..95. Axes of 80
            // pixels or less use the 0.25 cap.
            double d = (ZoomMax - ZoomMin) * Math.Min(0.25, stepPixels / length);
            SetZoom(ZoomType == AxisZoomType.LEFT ? ZoomMin : ZoomMin + d, ZoomMax - d);
        }

        /// <summary>
        /// Widens the zoom range by 20 pixels at each end, within the total range.
        /// </summary>
        public void ZoomOut(double length)
        {
            // Same step as ZoomIn, with the result clamped to the total range; e.g. zoom 5..95
            // within total 0..100 on 400 pixels gives d = 4.5 and 0.5..99.5, while LEFT keeps
            // ZoomMin.
            double d = (ZoomMax - ZoomMin) * Math.Min(0.25, stepPixels / length);
            SetZoom(ZoomType == AxisZoomType.LEFT ? ZoomMin : Math.Max(TotalMin, ZoomMin - d),
                Math.Min(TotalMax, ZoomMax + d));
        }

        /// <summary>
        /// Moves the zoom range by 20 pixels towards larger values, stopping at the total range.
        /// </summary>
        public void MoveUp(double length)
        {
            // Shifts by 20 pixels' worth of the range but no further than TotalMax: zoom 0..50 on
            // a 200-pixel axis with total max 52 moves by min(5, 2) = 2 to 2..52. At the upper end
            // d is 0 or less and nothing changes.
            double d = Math.Min((ZoomMax - ZoomMin) * stepPixels / length, TotalMax - ZoomMax);
            if (d > 0)
            {
                SetZoom(ZoomMin + d, ZoomMax + d);
            }
        }

        /// <summary>
        /// Moves the zoom range by 20 pixels towards smaller values, stopping at the total range.
        /// </summary>
        public void MoveDown(double length)
        {
            // Mirror of MoveUp, limited by the distance from ZoomMin down to TotalMin.
            double d = Math.Min((ZoomMax - ZoomMin) * stepPixels / length, ZoomMin - TotalMin);
            if (d > 0)
            {
                SetZoom(ZoomMin - d, ZoomMax - d);
            }
        }

        private void SetZoom(double min, double max)
        {
            // Written as !(max > min) so NaN bounds are rejected as well as empty or inverted
            // ranges.
            if (!(max > min))
            {
                return;
            }
            ZoomMin = min;
            ZoomMax = max;
            Invalidate();
            // Raised after the bounds are stored, so handlers reading ZoomMin and ZoomMax see the
            // new values; it fires even when the range has not changed.
            OnZoomChange?.Invoke(this, min, max);
        }

        protected override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            if (ZoomType != AxisZoomType.None)
            {
                // Only the coordinate along the axis is kept; on an axis with zoom None no drag
                // starts, so the later move and up events do nothing.
                dragStart = IsHorizontal ? e.X : e.Y;
                dragEnd = dragStart;
            }
        }

        protected override void OnMouseDragged(BasicMouseEventArgs e)
        {
            if (dragStart >= 0)
            {
                // Only updates the highlight that OnPaint draws between dragStart and dragEnd.
                dragEnd = IsHorizontal ? e.X : e.Y;
                Invalidate();
            }
        }

        /// <summary>
        /// A range dragged along the axis (more than 3 pixels) becomes the zoom range.
        /// </summary>
        protected override void OnMouseIsUp(BasicMouseEventArgs e)
        {
            if (dragStart < 0)
            {
                return;
            }
            int length = GetLength(e.Width, e.Height);
            int a = dragStart;
            int b = IsHorizontal ? e.X : e.Y;
            // Drag state is cleared before the length check so a short click also ends the drag
            // and removes the highlight.
            dragStart = dragEnd = -1;
            Invalidate();
            // Moves of 3 pixels or less count as a click, not a range.
            if (Math.Abs(a - b) <= 3)
            {
                return;
            }
            // Pixels become values through the current zoom and are clipped to the total range:
            // dragging from 150 to 50 on a 200-pixel axis with zoom 0..100 gives 25..75. LEFT
            // keeps the lower zoom bound and takes only the upper end of the drag.
            double v1 = ViewToModel(a, length);
            double v2 = ViewToModel(b, length);
            double min = Math.Max(TotalMin, Math.Min(v1, v2));
            SetZoom(ZoomType == AxisZoomType.LEFT ? ZoomMin : min, Math.Min(TotalMax, Math.Max(v1, v2)));
        }

        protected override void OnPaint(IGraphics g, int width, int height)
        {
            int length = GetLength(width, height);
            using (Pen linePen = new Pen(ForeColor, LineWidth))
            using (Pen majorPen = new Pen(ForeColor, MajorTickLineWidth))
            using (Pen minorPen = new Pen(ForeColor, MinorTickLineWidth))
            using (SolidBrush brush = new SolidBrush(ForeColor))
            {
                // A translucent blue band marks the range being dragged across the full thickness
                // of the control.
                if (dragStart >= 0 && dragEnd != dragStart)
                {
                    using (SolidBrush sel = new SolidBrush(Color.FromArgb(60, Color.Blue)))
                    {
                        int p = Math.Min(dragStart, dragEnd);
                        int w = Math.Abs(dragEnd - dragStart);
                        if (IsHorizontal)
                        {
                            g.FillRectangle(sel, p, 0, w, height);
                        }
                        else
                        {
                            g.FillRectangle(sel, 0, p, width, w);
                        }
                    }
                }
                // Offset 0 away from the plot is the control edge facing the plot, so the axis
                // line runs along that edge.
                AxisLine(g, linePen, 0, 0, length, 0, width, height);
                double[][] tics = GetTics(width, height);
                // Minor ticks are drawn first so the zero mark and major ticks paint over them.
                foreach (double v in tics[1])
                {
                    int p = ModelToView(v, length);
                    AxisLine(g, minorPen, p, 0, p, MinorTickLength, width, height);
                }
                // The zero point gets a tick twice the major length, only while it lies inside the
                // zoom range.
                if (!double.IsNaN(ZeroPoint) && ZeroPoint >= ZoomMin && ZeroPoint <= ZoomMax)
                {
                    int p = ModelToView(ZeroPoint, length);
                    AxisLine(g, linePen, p, 0, p, 2 * MajorTickLength, width, height);
                }
                // One format for all labels, taken from the spacing of the majors, so they share a
                // decimal count.
                string format = NumberFormat(tics[0]);
                SizeF maxNumberSize = SizeF.Empty;
                foreach (double v in tics[0])
                {
                    int p = ModelToView(v, length);
                    AxisLine(g, majorPen, p, 0, p, MajorTickLength, width, height);
                    // Invariant culture keeps a dot as decimal separator whatever the system
                    // culture.
                    string s = v.ToString(format, CultureInfo.InvariantCulture);
                    SizeF size = g.MeasureString(s, numbersFont);
                    // Keeps only the extent away from the axis, height on horizontal and width on
                    // vertical axes, so the title can be placed past the largest number.
                    maxNumberSize = IsHorizontal ? new SizeF(0, Math.Max(maxNumberSize.Height, size.Height)) :
                        new SizeF(Math.Max(maxNumberSize.Width, size.Width), 0);
                    // Numbers start one pixel past the end of a major tick; the tick position
                    // minus half the text size centres each label on its tick.
                    float d = MajorTickLength + 1;
                    // Numbers stay inside the control, also at its ends.
                    float x = Math.Max(0, Math.Min(width - size.Width, p - size.Width / 2));
                    float y = Math.Max(0, Math.Min(height - size.Height, p - size.Height / 2));
                    switch (Positioning)
                    {
                        case AxisPositioning.Bottom:
                            g.DrawString(s, numbersFont, brush, x, d);
                            break;
                        case AxisPositioning.Top:
                            g.DrawString(s, numbersFont, brush, x, height - d - size.Height);
                            break;
                        case AxisPositioning.Left:
                            g.DrawString(s, numbersFont, brush, width - d - size.Width, y);
                            break;
                        default:
                            g.DrawString(s, numbersFont, brush, d, y);
                            break;
                    }
                }
                // The title starts 2 pixels past the major tick length plus the largest number
                // extent.
                PaintLabel(g, brush, width, height, MajorTickLength + 2 + (IsHorizontal ? maxNumberSize.Height : maxNumberSize.Width));
            }
        }

        private void PaintLabel(IGraphics g, Brush brush, int width, int height, float offset)
        {
            if (string.IsNullOrEmpty(Text))
            {
                return;
            }
            // The title is centred in a band of the label font height plus 2 pixels; on vertical
            // axes the text runs vertically in a column of that width.
            StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            float h = labelFont.Height + 2;
            switch (Positioning)
            {
                case AxisPositioning.Bottom:
                    g.DrawString(Text, labelFont, brush, new RectangleF(0, offset, width, h), f);
                    break;
                case AxisPositioning.Top:
                    g.DrawString(Text, labelFont, brush, new RectangleF(0, height - offset - h, width, h), f);
                    break;
                case AxisPositioning.Left:
                    f.FormatFlags = StringFormatFlags.DirectionVertical;
                    g.DrawString(Text, labelFont, brush, new RectangleF(width - offset - h, 0, h, height), f);
                    break;
                default:
                    f.FormatFlags = StringFormatFlags.DirectionVertical;
                    g.DrawString(Text, labelFont, brush, new RectangleF(offset, 0, h, height), f);
                    break;
            }
        }

        /// <summary>
        /// Line given in axis coordinates (along, away from the plot side) in the control.
        /// </summary>
        private void AxisLine(IGraphics g, Pen pen, int a1, int d1, int a2, int d2, int width, int height)
        {
            // Maps the along coordinate a and away coordinate d to x and y: Bottom uses them as
            // they are, Top mirrors d from the bottom edge, Left uses a as y and mirrors d from
            // the right edge, Right uses d as x and a as y. The -1 keeps mirrored lines on the
            // last pixel inside the control.
            switch (Positioning)
            {
                case AxisPositioning.Bottom:
                    g.DrawLine(pen, a1, d1, a2, d2);
                    break;
                case AxisPositioning.Top:
                    g.DrawLine(pen, a1, height - 1 - d1, a2, height - 1 - d2);
                    break;
                case AxisPositioning.Left:
                    g.DrawLine(pen, width - 1 - d1, a1, width - 1 - d2, a2);
                    break;
                default:
                    g.DrawLine(pen, d1, a1, d2, a2);
                    break;
            }
        }

        /// <summary>
        /// Enough decimals to tell neighbouring major ticks apart; exponent form for large values.
        /// </summary>
        private static string NumberFormat(double[] majors)
        {
            if (majors.Length == 0)
            {
                return "G";
            }
            // Majors come in ascending order, so the largest magnitude is at one of the ends; from
            // 1e6 upward labels switch to exponent form such as 1.5E+6.
            double maxAbs = Math.Max(Math.Abs(majors[0]), Math.Abs(majors[majors.Length - 1]));
            if (maxAbs >= 1e6)
            {
                return "0.##E+0";
            }
            // Decimals follow the spacing of the first two majors: step 0.05 gives -floor(-1.30) =
            // 2 and F2, and step 20 gives F0. A single major uses its own magnitude. The 1e-9
            // lifts a logarithm that lands just below a whole number, and the result is capped at
            // 10 decimals.
            double step = majors.Length > 1 ? majors[1] - majors[0] : maxAbs;
            int decimals = step > 0 ? Math.Max(0, -(int)Math.Floor(Math.Log10(step) + 1e-9)) : 0;
            return "F" + Math.Min(decimals, 10);
        }
    }
}
