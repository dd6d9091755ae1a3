using System.Windows;

namespace BaseLib.Forms.Table
{
    public static class TableExtensions
    {
        /// <summary>
        /// Adds a column that the views show unless visibility is Hidden or Collapsed.
        /// </summary>
        public static void AddColumn(this ITable table, string name, int width, ColumnType type, string description,
            Visibility visibility)
        {
            table.AddColumn(name, width, type, description, visibility == Visibility.Visible);
        }
    }
}
