/*
 * Three query kinds, Multiplet, Isotope and Peak, numbered 0 to 2 in order.
 */
namespace MsLib.Util
{
    public enum QueryType
    {
        Multiplet,
        Isotope,
        Peak
    }
}
