/*
 * Decoy modes; None is explicitly 0, so it is the default value.
 */
namespace MsLib.Decoy
{
    public enum DecoyMode
    {
        None = 0,
        Revert,
        Randomize,
        Reward
    }
}
