namespace BaseLib.Mol
{
    /// <summary>
    /// Digestion specificity. The code uses several spellings of each mode; they are aliases of the
    /// same value. SemiSpecificNterm is "semispecific, free N-terminus": the C-terminus stays
    /// specific, so the digestion code calls it Semi_CTerm (and the reverse for SemiSpecificCterm).
    /// </summary>
    public enum EnzymeMode
    {
        Specific,
        SemiSpecificNterm,
        SemiSpecificCterm,
        Semispecific,
        Unspecific,
        SpecificEnzyme = Specific,
        SpecificEnzymes = Specific,
        Normal = Specific,
        search = Specific,
        SemispecificNterm = SemiSpecificNterm,
        SemiN = SemiSpecificNterm,
        Semi_CTerm = SemiSpecificNterm,
        SemispecificCterm = SemiSpecificCterm,
        SemiC = SemiSpecificCterm,
        Semi_NTerm = SemiSpecificCterm,
        SemiSpecific = Semispecific,
        Semi = Semispecific
    }
}
