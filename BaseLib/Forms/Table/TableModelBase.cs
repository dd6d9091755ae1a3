/*
 * Holds a table's column definitions in parallel lists indexed by column position, plus a map from
 * column name to position. Each AddColumn appends one entry to every list, so the lists keep the
 * same length and ColumnCount is their length. Subclasses supply the rows through RowCount and
 * through GetEntry and SetEntry by index, and the name-based GetEntry translates the name through
 * the map first. NewRow gives every row this same map, so a row made earlier also finds columns
 * added later by name, while its item array keeps its old length.
 */
using System.Collections.Generic;

namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Column definitions shared by the in-memory, the virtual and the written tables.
    /// </summary>
    public abstract class TableModelBase : ITable, ITableModel
    {
        protected readonly Dictionary<string, int> columnIndex = new Dictionary<string, int>();
        private readonly List<string> columnNames = new List<string>();
        private readonly List<string> columnDescriptions = new List<string>();
        private readonly List<int> columnWidths = new List<int>();
        private readonly List<bool> columnVisible = new List<bool>();

        protected TableModelBase(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public abstract int RowCount { get; }
        public int ColumnCount => columnNames.Count;

        public void AddColumn(string name, int width, ColumnType type)
        {
            AddColumn(name, width, type, "", true);
        }

        public void AddColumn(string name, int width, ColumnType type, string description)
        {
            AddColumn(name, width, type, description, true);
        }

        /// <summary>
        /// A repeated name keeps pointing at its first column.
        /// </summary>
        public void AddColumn(string name, int width, ColumnType type, string description, bool visible)
        {
            // E.g. adding "A", "B", "A" maps A to 0 and B to 1 while ColumnCount is 3, and the
            // third column can only be reached by index.
            if (!columnIndex.ContainsKey(name))
            {
                columnIndex.Add(name, columnNames.Count);
            }
            columnNames.Add(name);
            columnWidths.Add(width);
            // A null description is stored as empty text, so the header writer and the tooltips
            // always get a string.
            columnDescriptions.Add(description ?? "");
            columnVisible.Add(visible);
        }

        public string GetColumnName(int col) => columnNames[col];
        public string GetColumnDescription(int col) => columnDescriptions[col];
        public int GetColumnWidth(int col) => columnWidths[col];
        public bool IsColumnVisible(int col) => columnVisible[col];

        /// <summary>
        /// -1 when there is no column of that name.
        /// </summary>
        public int GetColumnIndex(string name)
        {
            int i;
            return columnIndex.TryGetValue(name, out i) ? i : -1;
        }

        public DataRow2 NewRow()
        {
            // The map is passed by reference, so later AddColumn calls are seen by existing rows'
            // name indexers.
            return new DataRow2(columnIndex, ColumnCount);
        }

        public abstract object GetEntry(int row, int col);

        public object GetEntry(int row, string colName)
        {
            int col = GetColumnIndex(colName);
            // An unknown name gives null without calling the subclass's GetEntry.
            return col < 0 ? null : GetEntry(row, col);
        }

        public abstract void SetEntry(int row, int col, object value);
    }
}
