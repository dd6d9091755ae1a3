namespace BaseLib.Forms.Axis
{
    /// <summary>
    /// Side of the plot the axis sits on; the lower- and upper-case spellings are aliases.
    /// </summary>
    public enum AxisPositioning
    {
        Top = 0,
        TOP = Top,
        Bottom = 1,
        BOTTOM = Bottom,
        bottom = Bottom,
        Left = 2,
        LEFT = Left,
        left = Left,
        Right = 3,
        RIGHT = Right
    }
}
