/*
 * Spectrum levels Ms1 to Ms3, numbered 0 to 2 by declaration order.
 */
namespace MsLib.Raw
{
    public enum MsLevel
    {
        Ms1,
        Ms2,
        Ms3
    }
}
