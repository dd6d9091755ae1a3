/*
 * Four ways to determine an intensity, numbered 0 to 3 with Maximum first.
 */
namespace MsLib.Util
{
    public enum IntensityDetermination
    {
        Maximum,
        SumTotal,
        SumFwhm,
        SumSmoothFwhm
    }
}
