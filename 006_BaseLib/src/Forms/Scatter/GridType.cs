namespace BaseLib.Forms.Scatter
{
    /// <summary>
    /// Grid lines of a plot: none, at the major ticks, or at major and minor ticks (All and its
    /// aliases).
    /// </summary>
    public enum GridType
    {
        None = 0,
        Off = None,
        Major = 1,
        All = 2,
        Both = All,
        Two = All,
        Medium = All,
        Major2 = All
    }
}
