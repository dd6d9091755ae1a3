namespace BaseLib.Forms.Scatter
{
    /// <summary>
    /// Grid lines of a plot: none, at the major ticks, or at major and minor ticks.
    /// </summary>
    public enum GridType
    {
        None = 0,
        Major = 1,
        All = 2
    }
}
