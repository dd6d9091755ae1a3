namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Type of a table column.
    /// </summary>
    public enum ColumnType
    {
        String = 0,
        Integer = 1,
        Double = 2,
        Float = 3,
        Boolean = 4,
        Date = 5,
        FloatArray = 6,
        ByteArray = 7
    }
}
