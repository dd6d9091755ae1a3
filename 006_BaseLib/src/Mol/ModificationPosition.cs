namespace BaseLib.Mol
{
    /// <summary>
    /// Where a modification may sit in a peptide. The code uses several spellings of each position;
    /// they are aliases of the same value. Internal, Nterminal and Cterminal are the positions of
    /// isobaric labels (any residue, any peptide N-terminus, any peptide C-terminus).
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
        NotTerm,
        Internal = Anywhere,
        AnyCTerm = AnyCterm,
        ANY_CTERM = AnyCterm,
        PeptideCTerm = AnyCterm,
        Cterminal = AnyCterm,
        AnyNTerm = AnyNterm,
        ANY_NTERM = AnyNterm,
        PeptideNTerm = AnyNterm,
        Nterminal = AnyNterm,
        ProteinCTerm = ProteinCterm,
        PROT_CTERM = ProteinCterm,
        ProteinNTerm = ProteinNterm,
        PROT_NTERM = ProteinNterm,
        NotCTerm = NotCterm,
        NOT_CTERM = NotCterm,
        NotNTerm = NotNterm,
        NOT_NTERM = NotNterm,
        NOT_TERM = NotTerm
    }
}
