namespace BaseLib.Mol
{
    /// <summary>
    /// Whether a modification creates a new protein terminus.
    /// </summary>
    public enum NewTerminusType
    {
        None,
        Nterm,
        Cterm
    }
}
