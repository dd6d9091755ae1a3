namespace BaseLib.Forms.Axis
{
    /// <summary>
    /// How an axis reacts to zooming: None (and its aliases) keeps showing the total range and
    /// ignores the mouse; Zoom (and its aliases) zooms to a range dragged on the axis and zooms
    /// around the centre; Left keeps the lower end of the range fixed when zooming.
    /// </summary>
    public enum AxisZoomType
    {
        None = 0,
        notUsed = None,
        Fixed = None,
        FixedRange = None,
        Zoom = 1,
        BOTH = Zoom,
        CENTER = Zoom,
        Minor = Zoom,
        ResetRange = Zoom,
        Vertical = Zoom,
        Horizontal = Zoom,
        horizontal = Zoom,
        LEFT = 2
    }
}
