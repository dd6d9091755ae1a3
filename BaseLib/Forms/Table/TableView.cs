/*
 * Draws an ITableModel as a scrollable grid through the paint and mouse hooks of
 * CompoundScrollableControl, while row order and selection are kept in a TableViewState that the
 * view forwards to. Screen line r shows model row GetModelRow(r), so sorting changes only that
 * mapping, and the selection stays with the model rows. Painting and hit tests use only visible
 * columns, laid out left to right by their widths, and every line has the same font-derived
 * height. Setters called from code redraw the view, while clicks and SetSetectedViewIndex also
 * raise SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Scroll;
using BaseLib.Graphic;

namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Grid view of an ITableModel: one line per row, sortable by a click on a column header,
    /// rows selected by clicks (ctrl and shift for several).
    /// </summary>
    public class TableView : CompoundScrollableControl
    {
        private readonly TableViewState state = new TableViewState();
        private readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Cells stay on one line, are cut with an ellipsis when too wide, and are centred
        /// vertically.
        /// </summary>
        private readonly StringFormat cellFormat = new StringFormat(StringFormatFlags.NoWrap)
        {
            Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center
        };
        private readonly StringFormat headerFormat = new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center,
            Alignment = StringAlignment.Center
        };
        /// <summary>
        /// Column whose description the tooltip holds, -1 for none; it keeps the tooltip from being
        /// reset on every mouse move within one column.
        /// </summary>
        private int helpColumn = -1;

        public event EventHandler SelectionChanged;

        public TableView()
        {
            BackColor = Color.White;
        }

        public ITableModel TableModel
        {
            get { return state.Model; }
            set
            {
                // The state drops sorting and selection for the new model, and the view scrolls
                // back to the top-left corner.
                state.Model = value;
                VisibleX = 0;
                VisibleY = 0;
                UpdateScrollBars();
            }
        }

        public bool Sortable { get; set; } = true;

        public bool MultiSelect
        {
            get { return state.MultiSelect; }
            set { state.MultiSelect = value; }
        }

        /// <summary>
        /// Whether a column header shows the column description as tooltip.
        /// </summary>
        public bool HasHelp { get; set; }

        public int ColumnFooterHeight { get; set; }
        public int RowFooterWidth { get; set; }

        public int RowHeight => Font.Height + 4;
        public int RowCount => state.RowCount;

        public override int TotalWidth
        {
            get
            {
                int w = 0;
                // Hidden columns take no width, so the scroll range covers the visible columns
                // only.
                foreach (int col in VisibleColumns())
                {
                    w += TableModel.GetColumnWidth(col);
                }
                return w;
            }
        }

        public override int TotalHeight => state.RowCount * RowHeight;

        private List<int> VisibleColumns()
        {
            List<int> result = new List<int>();
            // Without a model there are no columns, so the sums and hit tests give 0 and -1.
            for (int i = 0; i < (TableModel?.ColumnCount ?? 0); i++)
            {
                if (TableModel.IsColumnVisible(i))
                {
                    result.Add(i);
                }
            }
            return result;
        }

        public int[] GetSelectedRows()
        {
            return state.GetSelectedRows();
        }

        /// <summary>
        /// Selects the model rows flagged true.
        /// </summary>
        public void SetSetection(bool[] selection)
        {
            // Like the other setters called from code, this redraws the view but does not raise
            // SelectionChanged.
            state.SetSelection(selection);
            Invalidate();
        }

        public void SetSelectedRows(IEnumerable<int> rows)
        {
            state.SetSelectedRows(rows);
            Invalidate();
        }

        /// <summary>
        /// The first selected model row, -1 without selection.
        /// </summary>
        public int GetSelectedRow()
        {
            int[] rows = state.GetSelectedRows();
            // The selected rows come in ascending model order, so after sorting this is not always
            // the topmost selected line on screen.
            return rows.Length > 0 ? rows[0] : -1;
        }

        /// <summary>
        /// Selects the model row as a click with ctrl (toggle) or shift (range) would.
        /// </summary>
        public void SetSelectedRow(int row, bool ctrl, bool shift)
        {
            state.SetSelectedRow(row, ctrl, shift);
            Invalidate();
        }

        /// <summary>
        /// Selects only the row at this position on screen (after sorting) and raises
        /// SelectionChanged.
        /// </summary>
        public void SetSetectedViewIndex(int viewRow)
        {
            state.SelectAt(viewRow, false, false);
            Invalidate();
            FireSelectionChange();
        }

        public bool HasSelectedRows()
        {
            return state.GetSelectedRows().Length > 0;
        }

        public void FireSelectionChange()
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Scrolls so that the model row is the first visible line.
        /// </summary>
        public void ScrollToRow(int modelRow)
        {
            // A model row outside the table gives -1, and then the view does not scroll.
            int viewRow = state.GetViewRow(modelRow);
            if (viewRow >= 0)
            {
                VisibleY = viewRow * RowHeight;
            }
        }

        /// <summary>
        /// Scrolls to the first selected row in view order.
        /// </summary>
        public void BringSelectionToTop()
        {
            // Walks the rows in view order so it reaches the topmost selected line on screen,
            // unlike GetSelectedRow.
            for (int i = 0; i < state.RowCount; i++)
            {
                if (state.IsSelected(state.GetModelRow(i)))
                {
                    VisibleY = i * RowHeight;
                    return;
                }
            }
        }

        protected override void OnMouseDownColumnHeader(int x, MouseEventArgs e)
        {
            int col = ColumnAt(x);
            if (!Sortable || col < 0)
            {
                return;
            }
            // A second click on the same column reverses the direction; the state keeps the
            // selection because it is stored by model row.
            state.Sort(col);
            Invalidate();
        }

        protected override void OnMouseDownMainView(int x, int y, MouseEventArgs e)
        {
            // A click below the last line selects nothing and raises no event.
            int viewRow = y / RowHeight;
            if (viewRow >= state.RowCount)
            {
                return;
            }
            // The state ignores ctrl and shift when MultiSelect is off.
            state.SelectAt(viewRow, (ModifierKeys & Keys.Control) != 0, (ModifierKeys & Keys.Shift) != 0);
            Invalidate();
            FireSelectionChange();
        }

        protected override void OnMouseMoveColumnHeader(int x)
        {
            int col = ColumnAt(x);
            // Nothing changes when help is off or the pointer is still over the same column.
            if (!HasHelp || col == helpColumn)
            {
                return;
            }
            helpColumn = col;
            // Past the last column the caption is set to null.
            toolTip.SetToolTip(this, col < 0 ? null : TableModel.GetColumnDescription(col));
        }

        /// <summary>
        /// Finds the visible column under x; e.g. with widths 50 and 80, x = 30 is the first
        /// column, x = 100 is the second, and x = 130 gives -1.
        /// </summary>
        private int ColumnAt(int x)
        {
            int left = 0;
            foreach (int col in VisibleColumns())
            {
                left += TableModel.GetColumnWidth(col);
                if (x < left)
                {
                    return col;
                }
            }
            return -1;
        }

        protected override void OnPaintMainView(IGraphics g, int x, int y, int width, int height)
        {
            if (TableModel == null)
            {
                return;
            }
            int rh = RowHeight;
            List<int> cols = VisibleColumns();
            int first = y / rh;
            int last = Math.Min(state.RowCount - 1, (y + height) / rh);
            using (SolidBrush selBrush = new SolidBrush(Color.FromArgb(200, 220, 255)))
            using (SolidBrush textBrush = new SolidBrush(ForeColor))
            using (Pen gridPen = new Pen(Color.FromArgb(225, 225, 225)))
            {
                for (int r = first; r <= last; r++)
                {
                    int row = state.GetModelRow(r);
                    // Line positions are relative to the painted area, so the scroll offset is
                    // subtracted.
                    int top = r * rh - y;
                    if (state.IsSelected(row))
                    {
                        g.FillRectangle(selBrush, 0, top, width, rh);
                    }
                    int left = -x;
                    foreach (int col in cols)
                    {
                        int w = TableModel.GetColumnWidth(col);
                        // Cells wholly left or right of the area are not drawn, but left still
                        // moves on and their grid lines are drawn.
                        if (left + w > 0 && left < width)
                        {
                            // Cells use the same text as the written file: empty for null, numbers
                            // in invariant culture, and array elements joined by ';'.
                            string s = DataTableWriterSerializer.ToText(TableModel.GetEntry(row, col));
                            g.DrawString(s, Font, textBrush, new RectangleF(left + 2, top, w - 4, rh), cellFormat);
                        }
                        left += w;
                        g.DrawLine(gridPen, left - 1, top, left - 1, top + rh - 1);
                    }
                    g.DrawLine(gridPen, 0, top + rh - 1, width, top + rh - 1);
                }
            }
        }

        protected override void OnPaintColumnHeaderView(IGraphics g, int x, int width)
        {
            g.FillRectangle(SystemBrushes.Control, 0, 0, width, ColumnHeaderHeight);
            if (TableModel == null)
            {
                return;
            }
            int left = -x;
            foreach (int col in VisibleColumns())
            {
                int w = TableModel.GetColumnWidth(col);
                string name = TableModel.GetColumnName(col);
                // The sort column's header gets a down arrow when descending and an up arrow when
                // ascending.
                if (col == state.SortColumn)
                {
                    name += state.Descending ? " \u25BC" : " \u25B2";
                }
                g.DrawString(name, Font, SystemBrushes.ControlText, new RectangleF(left + 1, 0, w - 2, ColumnHeaderHeight),
                    headerFormat);
                g.DrawLine(SystemPens.ControlDark, left + w - 1, 0, left + w - 1, ColumnHeaderHeight);
                left += w;
            }
        }

        protected override void OnPaintRowHeaderView(IGraphics g, int y, int height)
        {
            g.FillRectangle(SystemBrushes.Control, 0, 0, RowHeaderWidth, height);
            int rh = RowHeight;
            int last = Math.Min(state.RowCount - 1, (y + height) / rh);
            for (int r = y / rh; r <= last; r++)
            {
                int top = r * rh - y;
                // Row headers number the screen position, not the model row, so after sorting they
                // still count 1, 2, 3 from the top.
                g.DrawString("" + (r + 1), Font, SystemBrushes.ControlText, new RectangleF(2, top, RowHeaderWidth - 4, rh),
                    cellFormat);
                g.DrawLine(SystemPens.ControlDark, 0, top + rh - 1, RowHeaderWidth, top + rh - 1);
            }
        }

        protected override void OnPaintCornerView(IGraphics g)
        {
            g.FillRectangle(SystemBrushes.Control, 0, 0, RowHeaderWidth, ColumnHeaderHeight);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tooltip is disposed with the view; the GDI objects made while painting are
                // freed by their using blocks.
                toolTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
