namespace BaseLib.Mol
{
    /// <summary>
    /// Digestion specificity. SemiSpecificNterm is "semispecific, free N-terminus": the C-terminus
    /// stays specific (and the reverse for SemiSpecificCterm).
    /// </summary>
    public enum EnzymeMode
    {
        Specific,
        SemiSpecificNterm,
        SemiSpecificCterm,
        Semispecific,
        Unspecific
    }
}
