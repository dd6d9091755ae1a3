namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Definition side of a table: the result-table classes add their columns through it.
    /// </summary>
    public interface ITable
    {
        string Description { get; set; }
        void AddColumn(string name, int width, ColumnType type);
        void AddColumn(string name, int width, ColumnType type, string description);

        /// <summary>
        /// The form with System.Windows.Visibility is the extension method in TableExtensions,
        /// so that the table classes load under Mono, which has no WPF.
        /// </summary>
        void AddColumn(string name, int width, ColumnType type, string description, bool visible);
    }
}
