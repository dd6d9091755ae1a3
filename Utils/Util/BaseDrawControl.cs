using System.Windows.Forms;
using BaseLib.Graphic;

namespace Utils.Util
{
    /// <summary>
    /// Double-buffered control whose drawing goes through IGraphics, so that ExportGraphics can
    /// send it to an image as well: subclasses paint in DoPaintBackground and DoPaint and call
    /// them from their OnPaintBackground and OnPaint.
    /// </summary>
    public class BaseDrawControl : UserControl
    {
        public BaseDrawControl()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public virtual void DoPaint(IGraphics g)
        {
        }

        public virtual void DoPaintBackground(IGraphics g)
        {
        }
    }
}
