namespace BaseLib.Forms.Axis
{
    /// <summary>
    /// How an axis reacts to zooming: None keeps showing the total range and ignores the mouse;
    /// Zoom zooms to a range dragged on the axis and zooms around the centre; LEFT keeps the lower
    /// end of the range fixed when zooming.
    /// </summary>
    public enum AxisZoomType
    {
        None = 0,
        Zoom = 1,
        LEFT = 2
    }
}
