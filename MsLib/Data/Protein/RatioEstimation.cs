/*
 * Declares two enums with explicit integer values: four ratio estimation choices and three
 * quantification modes.
 */
namespace MsLib.Data.Protein
{
    public enum RatioEstimation
    {
        Normal = 0,
        LeaveOutIso = 1,
        Linear = 2,
        Plateau = 3
    }
    public enum QuantMode
    {
        All = 0,
        Razor = 1,
        Unique = 2
    }
}
