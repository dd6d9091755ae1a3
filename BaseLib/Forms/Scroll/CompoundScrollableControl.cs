using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Graphic;

namespace BaseLib.Forms.Scroll
{
    /// <summary>
    /// A scrollable area of TotalWidth x TotalHeight pixels with a column header above and a row
    /// header left of it that scroll along, and a fixed corner. Subclasses paint the four parts;
    /// the coordinates passed are those of the whole area, the origin of the IGraphics is the
    /// top left of the visible part.
    /// </summary>
    public abstract class CompoundScrollableControl : Control
    {
        private readonly HScrollBar hScrollBar = new HScrollBar();
        private readonly VScrollBar vScrollBar = new VScrollBar();
        private int columnHeaderHeight = 20;
        private int rowHeaderWidth = 40;
        private int visibleX;
        private int visibleY;

        protected CompoundScrollableControl()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            hScrollBar.Dock = DockStyle.Bottom;
            vScrollBar.Dock = DockStyle.Right;
            hScrollBar.Scroll += (s, e) => VisibleX = e.NewValue;
            vScrollBar.Scroll += (s, e) => VisibleY = e.NewValue;
            Controls.Add(hScrollBar);
            Controls.Add(vScrollBar);
        }

        public abstract int TotalWidth { get; }
        public abstract int TotalHeight { get; }
        protected abstract void OnPaintMainView(IGraphics g, int x, int y, int width, int height);
        protected abstract void OnPaintRowHeaderView(IGraphics g, int y, int height);
        protected abstract void OnPaintColumnHeaderView(IGraphics g, int x, int width);
        protected abstract void OnPaintCornerView(IGraphics g);

        public int ColumnHeaderHeight
        {
            get { return columnHeaderHeight; }
            set
            {
                columnHeaderHeight = value;
                UpdateScrollBars();
            }
        }

        public int RowHeaderWidth
        {
            get { return rowHeaderWidth; }
            set
            {
                rowHeaderWidth = value;
                UpdateScrollBars();
            }
        }

        /// <summary>
        /// Left edge of the visible part, kept within the area.
        /// </summary>
        public int VisibleX
        {
            get { return visibleX; }
            set
            {
                visibleX = Math.Max(0, Math.Min(value, TotalWidth - MainWidth));
                UpdateScrollBars();
            }
        }

        /// <summary>
        /// Top edge of the visible part, kept within the area.
        /// </summary>
        public int VisibleY
        {
            get { return visibleY; }
            set
            {
                visibleY = Math.Max(0, Math.Min(value, TotalHeight - MainHeight));
                UpdateScrollBars();
            }
        }

        protected int MainWidth => Math.Max(0, Width - rowHeaderWidth - (vScrollBar.Visible ? vScrollBar.Width : 0));
        protected int MainHeight => Math.Max(0, Height - columnHeaderHeight - (hScrollBar.Visible ? hScrollBar.Height : 0));

        /// <summary>
        /// Shows a scroll bar only where the area does not fit and sets its range.
        /// </summary>
        protected void UpdateScrollBars()
        {
            hScrollBar.Visible = TotalWidth > Width - rowHeaderWidth;
            vScrollBar.Visible = TotalHeight > Height - columnHeaderHeight;
            SetRange(hScrollBar, TotalWidth, MainWidth, visibleX);
            SetRange(vScrollBar, TotalHeight, MainHeight, visibleY);
            Invalidate();
        }

        private static void SetRange(ScrollBar bar, int total, int visible, int value)
        {
            bar.Minimum = 0;
            bar.LargeChange = Math.Max(1, visible);
            bar.SmallChange = 20;
            bar.Maximum = Math.Max(0, total - 1);
            bar.Value = Math.Max(0, Math.Min(value, bar.Maximum));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            visibleX = Math.Max(0, Math.Min(visibleX, TotalWidth - MainWidth));
            visibleY = Math.Max(0, Math.Min(visibleY, TotalHeight - MainHeight));
            UpdateScrollBars();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            VisibleY -= e.Delta / 120 * 3 * 20;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = MainWidth;
            int h = MainHeight;
            PaintPart(g, 0, 0, rowHeaderWidth, columnHeaderHeight, cg => OnPaintCornerView(cg));
            PaintPart(g, rowHeaderWidth, 0, w, columnHeaderHeight, cg => OnPaintColumnHeaderView(cg, visibleX, w));
            PaintPart(g, 0, columnHeaderHeight, rowHeaderWidth, h, cg => OnPaintRowHeaderView(cg, visibleY, h));
            PaintPart(g, rowHeaderWidth, columnHeaderHeight, w, h, cg => OnPaintMainView(cg, visibleX, visibleY, w, h));
        }

        private static void PaintPart(Graphics g, int x, int y, int w, int h, Action<IGraphics> paint)
        {
            if (w <= 0 || h <= 0)
            {
                return;
            }
            var state = g.Save();
            g.SetClip(new Rectangle(x, y, w, h));
            g.TranslateTransform(x, y);
            paint(new CGraphics(g));
            g.Restore(state);
        }

        /// <summary>
        /// Paints the whole area with its headers unscrolled, e.g. for printing at full size.
        /// </summary>
        internal void PaintFullSize(Graphics g)
        {
            int w = TotalWidth;
            int h = TotalHeight;
            PaintPart(g, 0, 0, rowHeaderWidth, columnHeaderHeight, cg => OnPaintCornerView(cg));
            PaintPart(g, rowHeaderWidth, 0, w, columnHeaderHeight, cg => OnPaintColumnHeaderView(cg, 0, w));
            PaintPart(g, 0, columnHeaderHeight, rowHeaderWidth, h, cg => OnPaintRowHeaderView(cg, 0, h));
            PaintPart(g, rowHeaderWidth, columnHeaderHeight, w, h, cg => OnPaintMainView(cg, 0, 0, w, h));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Y < columnHeaderHeight && e.X >= rowHeaderWidth)
            {
                OnMouseDownColumnHeader(e.X - rowHeaderWidth + visibleX, e);
            }
            else if (e.Y >= columnHeaderHeight && e.X >= rowHeaderWidth)
            {
                OnMouseDownMainView(e.X - rowHeaderWidth + visibleX, e.Y - columnHeaderHeight + visibleY, e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Y < columnHeaderHeight && e.X >= rowHeaderWidth)
            {
                OnMouseMoveColumnHeader(e.X - rowHeaderWidth + visibleX);
            }
        }

        /// <summary>
        /// Mouse pressed on the column header at area coordinate x.
        /// </summary>
        protected virtual void OnMouseDownColumnHeader(int x, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Mouse pressed on the main view at area coordinates (x, y).
        /// </summary>
        protected virtual void OnMouseDownMainView(int x, int y, MouseEventArgs e)
        {
        }

        protected virtual void OnMouseMoveColumnHeader(int x)
        {
        }
    }
}
