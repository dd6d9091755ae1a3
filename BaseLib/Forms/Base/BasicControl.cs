/*
 * Hosts a BasicView in a WinForms control: painting and mouse input become calls on the view
 * together with the control's current size, and the view is disposed with the control. Subclasses
 * set the view field and activate the view with this control, as NumericAxis does in its
 * constructor, so the view's Invalidate and colour settings reach the control.
 */
using System;
using System.Windows.Forms;
using BaseLib.Graphic;

namespace BaseLib.Forms.Base
{
    /// <summary>
    /// WinForms host of a BasicView: paints it double-buffered and passes the mouse events on.
    /// </summary>
    public class BasicControl : Control
    {
        protected BasicView view;
        private readonly ToolTip toolTip = new ToolTip();
        private string toolTipText;
        private bool mouseIsDown;

        public BasicControl()
        {
            // Double-buffered painting done entirely in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints the whole view on each resize, since views lay out from the size they are
            // given.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public BasicView GetView()
        {
            return view;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (view == null)
            {
                base.OnPaintBackground(e);
                return;
            }
            // Views may paint a transparent or partial background over the double buffer.
            e.Graphics.Clear(BackColor);
            view.PaintBackground(new CGraphics(e.Graphics), Width, Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            view?.Paint(new CGraphics(e.Graphics), Width, Height);
        }

        private BasicMouseEventArgs Args(MouseEventArgs e)
        {
            // Control key state is read from ModifierKeys at the time of the event, and only the
            // left button counts as main button; each event carries ShowToolTip so views can set
            // the tooltip.
            return new BasicMouseEventArgs(e.X, e.Y, Width, Height, (ModifierKeys & Keys.Control) == Keys.Control,
                e.Button == MouseButtons.Left, ShowToolTip);
        }

        private void ShowToolTip(string text)
        {
            // Only a changed text is handed to the ToolTip, so mouse moves reporting the same text
            // leave it alone.
            if (text == toolTipText)
            {
                return;
            }
            toolTipText = text;
            toolTip.SetToolTip(this, text);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Set for any button; it decides whether later moves reach the view as drags or as
            // plain moves.
            mouseIsDown = true;
            view?.MouseIsDown(Args(e));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            mouseIsDown = false;
            view?.MouseIsUp(Args(e));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (mouseIsDown)
            {
                view?.MouseDragged(Args(e));
            }
            else
            {
                view?.MouseMoved(Args(e));
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            view?.MouseClick(Args(e));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            view?.MouseDoubleClick(Args(e));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            view?.MouseLeave(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                toolTip.Dispose();
                // The control owns its view: disposing the control disposes the view, which drops
                // its link back to this control.
                view?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
