using System;
using System.Collections.Generic;

namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Row order and selection of a table view, apart from the drawing. Rows are addressed in two
    /// ways: the view row (position on screen, after sorting) and the model row (index in the
    /// ITableModel). Selections are kept by model row, so sorting does not change them.
    /// </summary>
    public class TableViewState
    {
        private ITableModel model;
        private int[] order = new int[0];
        private bool[] selected = new bool[0];
        private int anchor = -1;

        public ITableModel Model
        {
            get { return model; }
            set
            {
                model = value;
                SortColumn = -1;
                Descending = false;
                Reset();
            }
        }

        public bool MultiSelect { get; set; } = true;

        /// <summary>
        /// Column the rows are sorted by, -1 for the order of the model.
        /// </summary>
        public int SortColumn { get; private set; } = -1;

        public bool Descending { get; private set; }

        public int RowCount
        {
            get
            {
                Sync();
                return order.Length;
            }
        }

        public int GetModelRow(int viewRow)
        {
            Sync();
            return order[viewRow];
        }

        public int GetViewRow(int modelRow)
        {
            Sync();
            return Array.IndexOf(order, modelRow);
        }

        /// <summary>
        /// Sorts by the column; sorting again by the same column reverses the direction. Equal
        /// values keep the model order, empty entries (null, NaN) come last in both directions.
        /// </summary>
        public void Sort(int col)
        {
            Sync();
            Descending = col == SortColumn && !Descending;
            SortColumn = col;
            ApplySort();
        }

        private void ApplySort()
        {
            int n = model?.RowCount ?? 0;
            int[] o = new int[n];
            for (int i = 0; i < n; i++)
            {
                o[i] = i;
            }
            if (SortColumn >= 0 && n > 0)
            {
                object[] keys = new object[n];
                for (int i = 0; i < n; i++)
                {
                    keys[i] = model.GetEntry(i, SortColumn);
                }
                int sign = Descending ? -1 : 1;
                List<int> list = new List<int>(o);
                list.Sort((a, b) =>
                {
                    bool ea = IsEmpty(keys[a]);
                    bool eb = IsEmpty(keys[b]);
                    int c = ea || eb ? ea.CompareTo(eb) : sign * CompareValues(keys[a], keys[b]);
                    return c != 0 ? c : a.CompareTo(b);
                });
                o = list.ToArray();
            }
            order = o;
            anchor = -1;
        }

        private static bool IsEmpty(object o)
        {
            return o == null || o is DBNull || (o is double d && double.IsNaN(d)) || (o is float f && float.IsNaN(f));
        }

        /// <summary>
        /// Numbers compare by value, values of one comparable type by their order, anything else
        /// by its text, ignoring case.
        /// </summary>
        public static int CompareValues(object a, object b)
        {
            if (IsNumber(a) && IsNumber(b))
            {
                return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            }
            if (a.GetType() == b.GetType() && a is IComparable ca)
            {
                return a is string ? string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase) :
                    ca.CompareTo(b);
            }
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNumber(object o)
        {
            return o is double || o is float || o is int || o is long || o is short || o is byte || o is sbyte ||
                   o is ushort || o is uint || o is ulong || o is decimal;
        }

        /// <summary>
        /// A click on a view row: alone it selects only that row, with ctrl it toggles the row,
        /// with shift it selects the range from the last clicked row. Without multi-selection
        /// every click selects only the clicked row.
        /// </summary>
        public void SelectAt(int viewRow, bool ctrl, bool shift)
        {
            Select(viewRow, MultiSelect && ctrl, MultiSelect && shift);
        }

        /// <summary>
        /// Selects a model row as a click with the given keys would (see SelectAt), also where
        /// multi-selection is off, so that code can toggle rows one by one.
        /// </summary>
        public void SetSelectedRow(int modelRow, bool ctrl, bool shift)
        {
            Select(GetViewRow(modelRow), ctrl, shift);
        }

        private void Select(int viewRow, bool ctrl, bool shift)
        {
            Sync();
            if (viewRow < 0 || viewRow >= order.Length)
            {
                return;
            }
            if (shift && anchor >= 0)
            {
                if (!ctrl)
                {
                    Array.Clear(selected, 0, selected.Length);
                }
                for (int i = Math.Min(anchor, viewRow); i <= Math.Max(anchor, viewRow); i++)
                {
                    selected[order[i]] = true;
                }
                return;
            }
            if (ctrl)
            {
                selected[order[viewRow]] = !selected[order[viewRow]];
            }
            else
            {
                Array.Clear(selected, 0, selected.Length);
                selected[order[viewRow]] = true;
            }
            anchor = viewRow;
        }

        public bool IsSelected(int modelRow)
        {
            Sync();
            return selected[modelRow];
        }

        /// <summary>
        /// The selected model rows in ascending order.
        /// </summary>
        public int[] GetSelectedRows()
        {
            Sync();
            List<int> result = new List<int>();
            for (int i = 0; i < selected.Length; i++)
            {
                if (selected[i])
                {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Selects the model rows flagged true; indices beyond the table are ignored.
        /// </summary>
        public void SetSelection(bool[] sel)
        {
            Sync();
            for (int i = 0; i < selected.Length; i++)
            {
                selected[i] = i < sel.Length && sel[i];
            }
        }

        public void SetSelectedRows(IEnumerable<int> rows)
        {
            Sync();
            Array.Clear(selected, 0, selected.Length);
            foreach (int row in rows)
            {
                if (row >= 0 && row < selected.Length)
                {
                    selected[row] = true;
                }
            }
        }

        /// <summary>
        /// When the model changed its number of rows, the order is rebuilt (sorted as before) and
        /// the selection cleared.
        /// </summary>
        private void Sync()
        {
            if ((model?.RowCount ?? 0) != order.Length)
            {
                Reset();
            }
        }

        private void Reset()
        {
            ApplySort();
            selected = new bool[order.Length];
        }
    }
}
