namespace BaseLib.Mol
{
    /// <summary>
    /// Kind of a modification.
    /// </summary>
    public enum ModificationType
    {
        Standard,
        Label,
        IsobaricLabel
    }
}
