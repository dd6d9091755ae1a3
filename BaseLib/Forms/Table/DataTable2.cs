/*
 * Keeps a table's rows in memory in a list, with the column definitions coming from
 * TableModelBase. Rows are made by NewRow, so each one shares the table's name-to-index map and
 * has as many cells as there were columns when it was made. Entries are read and written by row
 * and column index, and TableViewState reads RowCount and GetEntry to sort the rows and show them.
 */
using System.Collections.Generic;

namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Table held in memory as a list of rows.
    /// </summary>
    public class DataTable2 : TableModelBase, IDataTable
    {
        public DataTable2(string name) : this(name, "")
        {
        }

        public DataTable2(string name, string description) : base(name, description)
        {
            Rows = new List<DataRow2>();
        }

        public List<DataRow2> Rows { get; }
        public override int RowCount => Rows.Count;

        public DataRow2 GetRow(int row)
        {
            return Rows[row];
        }

        public void AddRow(DataRow2 row)
        {
            Rows.Add(row);
        }

        public void RemoveRow(int row)
        {
            Rows.RemoveAt(row);
        }

        public void RemoveRow(DataRow2 row)
        {
            Rows.Remove(row);
        }

        /// <summary>
        /// Removes the rows at the given indices, which refer to the table before the removal.
        /// </summary>
        public void RemoveRows(int[] rows)
        {
            // A set makes each index test cheap, and duplicate or out-of-range indices have no
            // further effect; e.g. removing {1, 1, 5} from a 3-row table keeps rows 0 and 2 in
            // their old order.
            HashSet<int> remove = new HashSet<int>(rows);
            List<DataRow2> keep = new List<DataRow2>();
            for (int i = 0; i < Rows.Count; i++)
            {
                if (!remove.Contains(i))
                {
                    keep.Add(Rows[i]);
                }
            }
            // Rows has no setter, so the same list is cleared and refilled with the kept rows
            // instead of being replaced.
            Rows.Clear();
            Rows.AddRange(keep);
        }

        public void Clear()
        {
            Rows.Clear();
        }

        public override object GetEntry(int row, int col)
        {
            object[] items = Rows[row].ItemArray;
            // A row made before later columns were added has a shorter ItemArray, and those
            // columns read as null instead of throwing.
            return col < items.Length ? items[col] : null;
        }

        public override void SetEntry(int row, int col, object value)
        {
            Rows[row][col] = value;
        }

        public void SetEntry(int row, string colName, object value)
        {
            // The row's indexer ignores a name that is not a column.
            Rows[row][colName] = value;
        }

        /// <summary>
        /// The entries of one column as strings, null entries as null.
        /// </summary>
        public string[] GetStringValuesInColumn(int col)
        {
            string[] result = new string[Rows.Count];
            for (int i = 0; i < result.Length; i++)
            {
                // Going through GetEntry makes cells past a short row's length come out as null.
                result[i] = GetEntry(i, col)?.ToString();
            }
            return result;
        }
    }
}
