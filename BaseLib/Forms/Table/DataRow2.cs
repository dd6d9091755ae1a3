using System.Collections.Generic;

namespace BaseLib.Forms.Table
{
    /// <summary>
    /// One row of a table, its values addressed by column index or column name.
    /// </summary>
    public class DataRow2
    {
        private readonly Dictionary<string, int> columnIndex;

        internal DataRow2(Dictionary<string, int> columnIndex, int ncols)
        {
            this.columnIndex = columnIndex;
            ItemArray = new object[ncols];
        }

        /// <summary>
        /// The row's values; the getter returns the array itself, so changes to it change the row.
        /// </summary>
        public object[] ItemArray { get; set; }

        public object this[int col]
        {
            get { return ItemArray[col]; }
            set { ItemArray[col] = value; }
        }

        /// <summary>
        /// A name that is not a column of the table reads as null, and setting it does nothing
        /// (the tables fill optional columns that were not added).
        /// </summary>
        public object this[string name]
        {
            get
            {
                int i;
                return columnIndex.TryGetValue(name, out i) ? ItemArray[i] : null;
            }
            set
            {
                int i;
                if (columnIndex.TryGetValue(name, out i))
                {
                    ItemArray[i] = value;
                }
            }
        }
    }
}
