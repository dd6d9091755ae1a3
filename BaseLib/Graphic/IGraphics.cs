using System.Drawing;
using System.Drawing.Drawing2D;

namespace BaseLib.Graphic
{
    /// <summary>
    /// The drawing calls of the viewers, with the overloads of System.Drawing.Graphics, so that the
    /// same paint code draws on screen and into exported images.
    /// </summary>
    public interface IGraphics
    {
        SmoothingMode SmoothingMode { get; set; }
        void DrawLine(Pen pen, int x1, int y1, int x2, int y2);
        void DrawLine(Pen pen, float x1, float y1, float x2, float y2);
        void DrawLines(Pen pen, PointF[] points);
        void DrawString(string s, Font font, Brush brush, float x, float y);
        void DrawString(string s, Font font, Brush brush, RectangleF rect, StringFormat format);
        SizeF MeasureString(string s, Font font);
        void DrawRectangle(Pen pen, int x, int y, int width, int height);
        void FillRectangle(Brush brush, int x, int y, int width, int height);
        void FillRectangle(Brush brush, float x, float y, float width, float height);
        void DrawEllipse(Pen pen, int x, int y, int width, int height);
        void DrawCurve(Pen pen, Point[] points);
        void FillClosedCurve(Brush brush, Point[] points);
        void FillPolygon(Brush brush, Point[] points);
        void DrawPath(Pen pen, GraphicsPath path);
        void DrawImageUnscaled(Image image, int x, int y);
        void TranslateTransform(float dx, float dy);
    }
}
