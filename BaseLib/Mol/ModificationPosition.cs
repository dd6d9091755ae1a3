namespace BaseLib.Mol
{
    /// <summary>
    /// Where a modification may sit in a peptide.
    /// </summary>
    public enum ModificationPosition
    {
        Anywhere,
        AnyCterm,
        AnyNterm,
        ProteinCterm,
        ProteinNterm,
        NotCterm,
        NotNterm,
        NotTerm
    }
}
