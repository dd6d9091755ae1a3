namespace BaseLib.Forms.Axis
{
    /// <summary>
    /// Side of the plot the axis sits on.
    /// </summary>
    public enum AxisPositioning
    {
        Top = 0,
        Bottom = 1,
        Left = 2,
        Right = 3
    }
}
