/*
 * Signature of the parameterless notification raised when a colour scale changes.
 */
namespace BaseLib.Forms.Colors
{
    public delegate void ColorChangeHandler();
}
