using System.Windows;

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
        void AddColumn(string name, int width, ColumnType type, string description, Visibility visibility);
    }
}
