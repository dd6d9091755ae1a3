using System.Windows.Forms;
using BaseLib.Graphic;

namespace BaseLib.Forms.Base
{
    /// <summary>
    /// UserControl whose drawing can also be sent to an IGraphics (image export): subclasses paint
    /// their background and content in DoPaintBackground and DoPaint.
    /// </summary>
    public class BasicUserControl : UserControl
    {
        public BasicUserControl()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        public virtual void DoPaint(IGraphics g)
        {
        }

        public virtual void DoPaintBackground(IGraphics g)
        {
        }
    }
}
