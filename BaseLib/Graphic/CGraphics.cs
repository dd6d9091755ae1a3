/*
 * Adapts a System.Drawing.Graphics to IGraphics, so paint code written against the interface can
 * target either a screen or a bitmap. Every member forwards its arguments unchanged to the wrapped
 * object. State such as the transform and the smoothing mode therefore lives in that object and
 * persists between calls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BaseLib.Graphic
{
    /// <summary>
    /// IGraphics over a System.Drawing.Graphics (screen or bitmap).
    /// </summary>
    public class CGraphics : IGraphics
    {
        /// <summary>
        /// Nothing here disposes this object; whoever created the Graphics owns it and must keep it
        /// valid for as long as this wrapper is used.
        /// </summary>
        private readonly Graphics g;

        public CGraphics(Graphics g)
        {
            this.g = g;
        }

        /// <summary>
        /// Reading and writing both go straight to the wrapped Graphics, so a change affects all
        /// later drawing on it, including drawing done without this wrapper.
        /// </summary>
        public SmoothingMode SmoothingMode
        {
            get { return g.SmoothingMode; }
            set { g.SmoothingMode = value; }
        }

        public void DrawLine(Pen pen, int x1, int y1, int x2, int y2) => g.DrawLine(pen, x1, y1, x2, y2);
        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2) => g.DrawLine(pen, x1, y1, x2, y2);
        public void DrawLines(Pen pen, PointF[] points) => g.DrawLines(pen, points);
        public void DrawString(string s, Font font, Brush brush, float x, float y) => g.DrawString(s, font, brush, x, y);

        public void DrawString(string s, Font font, Brush brush, RectangleF rect, StringFormat format) =>
            g.DrawString(s, font, brush, rect, format);

        public SizeF MeasureString(string s, Font font) => g.MeasureString(s, font);
        public void DrawRectangle(Pen pen, int x, int y, int width, int height) => g.DrawRectangle(pen, x, y, width, height);
        public void FillRectangle(Brush brush, int x, int y, int width, int height) => g.FillRectangle(brush, x, y, width, height);

        public void FillRectangle(Brush brush, float x, float y, float width, float height) =>
            g.FillRectangle(brush, x, y, width, height);

        public void DrawEllipse(Pen pen, int x, int y, int width, int height) => g.DrawEllipse(pen, x, y, width, height);
        public void DrawCurve(Pen pen, Point[] points) => g.DrawCurve(pen, points);
        public void FillClosedCurve(Brush brush, Point[] points) => g.FillClosedCurve(brush, points);
        public void FillPolygon(Brush brush, Point[] points) => g.FillPolygon(brush, points);
        public void DrawPath(Pen pen, GraphicsPath path) => g.DrawPath(pen, path);
        public void DrawImageUnscaled(Image image, int x, int y) => g.DrawImageUnscaled(image, x, y);
        /// <summary>
        /// Offsets add to the current transform of the wrapped Graphics and stay in effect for all
        /// later calls, so a caller that translates for one part of a drawing has to translate back
        /// afterwards.
        /// </summary>
        public void TranslateTransform(float dx, float dy) => g.TranslateTransform(dx, dy);
    }
}
