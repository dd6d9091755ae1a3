using System;
using System.Collections.Generic;
using System.Windows.Forms.Integration;
using BaseLib.Forms.Table;

namespace BaseLib.Wpf
{
    /// <summary>
    /// WPF element hosting a TableView. Row numbers are model rows; none of the Set methods
    /// raises SelectionChanged, FireSelectionChange does.
    /// </summary>
    public class TableViewWpf : WindowsFormsHost
    {
        private readonly TableView tableView = new TableView();

        public event EventHandler SelectionChanged;

        public TableViewWpf()
        {
            Child = tableView;
            tableView.SelectionChanged += (sender, e) => SelectionChanged?.Invoke(this, e);
        }

        public ITableModel TableModel
        {
            get { return tableView.TableModel; }
            set { tableView.TableModel = value; }
        }

        public int RowCount => tableView.RowCount;

        public int VisibleY
        {
            get { return tableView.VisibleY; }
            set { tableView.VisibleY = value; }
        }

        public int ColumnHeaderHeight
        {
            get { return tableView.ColumnHeaderHeight; }
            set { tableView.ColumnHeaderHeight = value; }
        }

        public bool Sortable
        {
            get { return tableView.Sortable; }
            set { tableView.Sortable = value; }
        }

        public bool MultiSelect
        {
            get { return tableView.MultiSelect; }
            set { tableView.MultiSelect = value; }
        }

        /// <summary>
        /// Repaints the table, e.g. after rows were added to its model.
        /// </summary>
        public void Invalidate(bool invalidateChildren)
        {
            tableView.Invalidate(invalidateChildren);
        }

        public int[] GetSelectedRows() => tableView.GetSelectedRows();
        public int GetSelectedRow() => tableView.GetSelectedRow();
        public bool HasSelectedRows() => tableView.HasSelectedRows();
        public void FireSelectionChange() => tableView.FireSelectionChange();
        public void ScrollToRow(int row) => tableView.ScrollToRow(row);
        public void BringSelectionToTop() => tableView.BringSelectionToTop();
        public void SetSelectedRows(IEnumerable<int> rows) => tableView.SetSelectedRows(rows);

        /// <summary>
        /// Selects only this row.
        /// </summary>
        public void SetSelectedRow(int row)
        {
            tableView.SetSelectedRow(row, false, false);
        }

        /// <summary>
        /// Selects the row as a click with ctrl (toggles it) or shift (range) would.
        /// </summary>
        public void SetSelectedRow(int row, bool ctrl, bool shift)
        {
            tableView.SetSelectedRow(row, ctrl, shift);
        }

        public void SetSelectedRowAndMove(int row)
        {
            SetSelectedRow(row);
            ScrollToRow(row);
        }

        public void SetSelectedRowsAndMove(IEnumerable<int> rows)
        {
            SetSelectedRows(rows);
            BringSelectionToTop();
        }
    }
}
