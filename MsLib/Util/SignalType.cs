/*
 * Spectrum signal forms: Centroid is 0 and so the default, Profile is 1.
 */
namespace MsLib.Util
{
    public enum SignalType
    {
        Centroid,
        Profile
    }
}
