namespace BaseLib.Mol
{
    /// <summary>
    /// Whether a modification creates a new protein terminus (PROT_* are the spellings of the scoring code).
    /// </summary>
    public enum NewTerminusType
    {
        None,
        Nterm,
        Cterm,
        PROT_N_TERM = Nterm,
        PROT_C_TERM = Cterm
    }
}
