namespace BaseLib.Forms.Table
{
    /// <summary>
    /// A table that rows are written into.
    /// </summary>
    public interface IDataTable : ITable
    {
        DataRow2 NewRow();
        void AddRow(DataRow2 row);
        void Clear();
    }
}
