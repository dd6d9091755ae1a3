namespace BaseLib.Forms.Colors
{
    /// <summary>
    /// Which sides of a marker show an arrow.
    /// </summary>
    public enum Arrows
    {
        None,
        Left,
        Right,
        Both
    }
}
