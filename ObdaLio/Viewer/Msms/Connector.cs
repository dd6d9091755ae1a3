/*
 * Builds a one- or two-segment right-angled line from a point to a rectangle, then draws it. The
 * constructor chooses the route from where the point lies relative to the rectangle. It stores the
 * line three ways: as segments in the inherited GraphicsPath, which Draw renders with the pen; as
 * thin rectangles in List, one per segment; and as the corner points, in order.
 */
using BaseLib.Graphic;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ObdaLio.Viewer.Msms
{
    class Connector : GraphicObject
    {
        /// <summary>
        /// One rectangle per segment, each one unit thick, set across the segment's length.
        /// </summary>
        private readonly List<RectangleF> list = new List<RectangleF>();

        public List<RectangleF> List
        {
            get { return list; }
        }

        /// <summary>
        /// Start, corner and end points of the route, in drawing order.
        /// </summary>
        private readonly List<PointF> points = new List<PointF>();

        internal Connector(PointF p0, RectangleF r, Pen pen)
            : base(pen)
        {
            points.Clear();
            List.Clear();
            Path.Reset();
            Pen = pen;

            // Example with r = (10, 20, 40, 30): center is (30, 35) and the bottom edge is at y =
            // 50.
            var center = new PointF((float)(r.X + r.Width * .5), (float)(r.Y + r.Height * .5));
            // Same X as the center: a single vertical segment to the bottom edge, added only when
            // p0 is below the center; otherwise the path stays empty.
            if (p0.X == center.X)
            {
                if (p0.Y > center.Y)
                {
                    Path.AddLine(p0, new PointF(center.X, r.Y + r.Height));
                    List.Add(new RectangleF(p0, new SizeF(1, (float)Math.Abs(p0.Y - (r.Y + r.Height)))));
                    points.Add(p0);
                    points.Add(new PointF(center.X, r.Y + r.Height));
                }
            }
            else
            {
                // p0 lies strictly between the left and right edges. With r above, p0 = (15, 100)
                // goes down to (15, 50), then along the bottom edge to (30, 50).
                if (p0.X > r.X && p0.X < r.X + r.Width)
                {
                    Path.AddLine(p0.X, p0.Y, p0.X, r.Y + r.Height);
                    Path.AddLine(p0.X, r.Y + r.Height, center.X, r.Y + r.Height);
                    List.Add(new RectangleF(p0, new SizeF(1, (float)Math.Abs(p0.Y - (r.Y + r.Height)))));
                    List.Add(new RectangleF(new PointF(p0.X, r.Y + r.Height), new SizeF((float)Math.Abs(p0.X - center.X), 1)));
                    points.Add(new PointF(p0.X, p0.Y));
                    points.Add(new PointF(p0.X, r.Y + r.Height));
                    points.Add(new PointF(center.X, r.Y + r.Height));
                }
                else
                {
                    // p0 lies outside the rectangle horizontally, so the route runs vertically to
                    // the center's height and then horizontally to the nearer side. With r above,
                    // p0 = (70, 100) goes to (70, 35), then to the right edge at (50, 35).
                    if (p0.X > center.X)
                    {
                        Path.AddLine(p0.X, p0.Y, p0.X, center.Y);
                        Path.AddLine(p0.X, center.Y, r.X + r.Width, center.Y);
                        List.Add(new RectangleF(p0, new SizeF(1, (float)Math.Abs(p0.Y - center.Y))));
                        List.Add(new RectangleF(new PointF(p0.X, center.Y), new SizeF((float)Math.Abs(p0.X - (r.X + r.Width)), 1)));
                        points.Add(new PointF(p0.X, p0.Y));
                        points.Add(new PointF(p0.X, center.Y));
                        points.Add(new PointF(r.X + r.Width, center.Y));
                    }
                    else
                    {
                        Path.AddLine(p0.X, p0.Y, p0.X, center.Y);
                        Path.AddLine(p0.X, center.Y, r.X, center.Y);
                        List.Add(new RectangleF(p0, new SizeF(1, (float)Math.Abs(p0.Y - center.Y))));
                        List.Add(new RectangleF(new PointF(p0.X, center.Y), new SizeF((float)Math.Abs(p0.X - r.X), 1)));
                        points.Add(new PointF(p0.X, p0.Y));
                        points.Add(new PointF(p0.X, center.Y));
                        points.Add(new PointF(r.X, center.Y));
                    }
                }
            }
        }

        /// <summary>
        /// Errors from drawing are written to the console with the first path point, so a failed
        /// connector does not stop the caller's drawing.
        /// </summary>
        public void Draw(IGraphics g)
        {
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawPath(Pen, Path);
            }
            catch (Exception e)
            {
                Console.WriteLine(Path.PathPoints[0] + e.Message);
            }
        }
    }
}
