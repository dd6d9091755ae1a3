/*
 * Tolerance units; Ppm is 0 and so the default, Dalton is 1.
 */
namespace MsLib.Util
{
    public enum Unit
    {
        Ppm,
        Dalton
    }
}
