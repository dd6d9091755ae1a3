namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Read side of a table, what the table views display.
    /// </summary>
    public interface ITableModel
    {
        string Name { get; }
        string Description { get; }
        int RowCount { get; }
        int ColumnCount { get; }
        string GetColumnName(int col);
        string GetColumnDescription(int col);
        int GetColumnWidth(int col);
        bool IsColumnVisible(int col);
        int GetColumnIndex(string name);
        object GetEntry(int row, int col);
        object GetEntry(int row, string colName);
        void SetEntry(int row, int col, object value);
    }
}
