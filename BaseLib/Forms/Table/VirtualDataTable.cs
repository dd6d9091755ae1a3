namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Table whose rows are fetched on demand by the subclass (e.g. from the .ser files).
    /// </summary>
    public abstract class VirtualDataTable : TableModelBase
    {
        private readonly int rowCount;
        private int cachedRow = -1;
        private object[] cachedData;

        protected VirtualDataTable(string name, string description, int rowCount) : base(name, description)
        {
            this.rowCount = rowCount;
        }

        public override int RowCount => rowCount;

        public abstract object[] GetRowData(int row);

        /// <summary>
        /// The last fetched row is kept, since a view reads a row column by column.
        /// </summary>
        public override object GetEntry(int row, int col)
        {
            if (row != cachedRow)
            {
                cachedData = GetRowData(row);
                cachedRow = row;
            }
            return cachedData != null && col < cachedData.Length ? cachedData[col] : null;
        }

        public override void SetEntry(int row, int col, object value)
        {
            throw new System.NotSupportedException("A virtual table is read-only.");
        }
    }
}
