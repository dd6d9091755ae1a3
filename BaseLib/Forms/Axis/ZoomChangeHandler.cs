/*
 * Signature of NumericAxisView.OnZoomChange: the sender and the new zoom bounds.
 */
namespace BaseLib.Forms.Axis
{
    public delegate void ZoomChangeHandler(object sender, double min, double max);
}
