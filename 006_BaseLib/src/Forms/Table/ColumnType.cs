namespace BaseLib.Forms.Table
{
    /// <summary>
    /// Type of a table column. The callers use several spellings of the same type; these are
    /// aliases with equal values.
    /// </summary>
    public enum ColumnType
    {
        String = 0,
        Text = String,
        TEXT = String,
        STRING = String,
        str = String,
        S = String,
        ShortText = String,
        StringComplex = String,
        VS = String,
        Category = String,
        Annotation = String,
        MultiInteger = String,
        Integer = 1,
        Int = Integer,
        INT = Integer,
        INTEGER = Integer,
        Int32 = Integer,
        I32 = Integer,
        IntegerNumber = Integer,
        Double = 2,
        DOUBLE = Double,
        F64 = Double,
        Number = Double,
        Decimal = Double,
        Decimals3 = Double,
        Scientific = Double,
        NonLogDouble = Double,
        DOUBLE_NOT_LOGABLE = Double,
        LogDouble = Double,
        NORMALIZED_DOUBLE = Double,
        ShadedDouble = Double,
        Ratio2Digits = Double,
        RatioNormalized = Double,
        ViridisScale = Double,
        RyGbScale = Double,
        Float = 3,
        F32 = Float,
        FloatNumber = Float,
        ShortRealNumber = Float,
        Boolean = 4,
        Bool = Boolean,
        BOOLEAN = Boolean,
        Date = 5,
        FloatArray = 6,
        ByteArray = 7
    }
}
