/*
 * Two drawing styles, Gradient and Brush, valued 0 and 1 in order.
 */
namespace MsLib.Util
{
    public enum BrushStyle
    {
        Gradient,
        Brush
    }
}
