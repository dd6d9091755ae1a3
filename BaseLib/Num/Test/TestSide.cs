/*
 * Selects both tails, the left tail or the right tail of a test.
 */
namespace BaseLib.Num.Test
{
    public enum TestSide
    {
        Both,
        Left,
        Right
    }
}
