/*
 * Base of the views a BasicControl hosts: the control calls the internal Paint and mouse methods,
 * which forward to protected virtual hooks that subclasses override and that do nothing by default
 * except fill the background. Until Activate links a control, colours and font come from the
 * view's own fields and Invalidate does nothing; afterwards reads come from the control and writes
 * go to both. Dispose drops the link again.
 */
using System;
using System.Drawing;
using BaseLib.Graphic;

namespace BaseLib.Forms.Base
{
    /// <summary>
    /// A view painted through IGraphics and fed with mouse events by the BasicControl that hosts
    /// it. Colours and font are the host's once the view is activated.
    /// </summary>
    public abstract class BasicView : IDisposable
    {
        private BasicControl control;
        private Color foreColor = Color.Black;
        private Color backColor = Color.White;
        private Font font = FormUtil.defaultFont;

        public void Activate(BasicControl c)
        {
            control = c;
        }

        /// <summary>
        /// Without a host the view counts as visible.
        /// </summary>
        public bool Visible => control == null || control.Visible;

        public Color ForeColor
        {
            // Color is a struct, so control?.ForeColor is a nullable Color that is null only
            // without a host, and ?? then falls back to the stored field.
            get { return control?.ForeColor ?? foreColor; }
            set
            {
                // The field is written even with a host, so the value still applies after the
                // control is unlinked.
                foreColor = value;
                if (control != null)
                {
                    control.ForeColor = value;
                }
            }
        }

        public Color BackColor
        {
            get { return control?.BackColor ?? backColor; }
            set
            {
                backColor = value;
                if (control != null)
                {
                    control.BackColor = value;
                }
            }
        }

        public Font Font
        {
            get { return control?.Font ?? font; }
            set
            {
                font = value;
                if (control != null)
                {
                    control.Font = value;
                }
            }
        }

        /// <summary>
        /// Asks the host to repaint.
        /// </summary>
        public void Invalidate()
        {
            // Before Activate or after Dispose this does nothing, so range setters can run on a
            // view without a host.
            control?.Invalidate();
        }

        /// <summary>
        /// These internal entry points let the host reach the protected hooks, which code outside
        /// the class hierarchy cannot call directly.
        /// </summary>
        internal void Paint(IGraphics g, int width, int height) => OnPaint(g, width, height);
        internal void PaintBackground(IGraphics g, int width, int height) => OnPaintBackground(g, width, height);
        internal void MouseIsDown(BasicMouseEventArgs e) => OnMouseIsDown(e);
        internal void MouseIsUp(BasicMouseEventArgs e) => OnMouseIsUp(e);
        internal void MouseMoved(BasicMouseEventArgs e) => OnMouseMoved(e);
        internal void MouseDragged(BasicMouseEventArgs e) => OnMouseDragged(e);
        internal void MouseClick(BasicMouseEventArgs e) => OnMouseClick(e);
        internal void MouseDoubleClick(BasicMouseEventArgs e) => OnMouseDoubleClick(e);
        internal void MouseLeave(EventArgs e) => OnMouseLeave(e);

        protected virtual void OnPaint(IGraphics g, int width, int height)
        {
        }

        protected virtual void OnPaintBackground(IGraphics g, int width, int height)
        {
            // The default background is a fill with BackColor, which with a host is the control's
            // colour.
            using (SolidBrush b = new SolidBrush(BackColor))
            {
                g.FillRectangle(b, 0, 0, width, height);
            }
        }

        protected virtual void OnMouseIsDown(BasicMouseEventArgs e)
        {
        }

        protected virtual void OnMouseIsUp(BasicMouseEventArgs e)
        {
        }

        protected virtual void OnMouseMoved(BasicMouseEventArgs e)
        {
        }

        protected virtual void OnMouseDragged(BasicMouseEventArgs e)
        {
        }

        protected virtual void OnMouseClick(BasicMouseEventArgs e)
        {
        }

        protected virtual void OnMouseDoubleClick(BasicMouseEventArgs e)
        {
        }

        protected virtual void OnMouseLeave(EventArgs e)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the host link is dropped: later Invalidate calls are ignored and the properties
            // fall back to the stored fields, while the control itself is not disposed here.
            control = null;
        }
    }
}
