namespace BaseLib.Mol
{
    /// <summary>
    /// Group of an element in the periodic table, as coloured by the periodic table control.
    /// </summary>
    public enum ChemElementType
    {
        OtherNonMetal,
        RareGases,
        AlcaliMetal,
        AlcaliMetalEasth,
        OtherMetal,
        Halogen,
        Poormetal,
        Transitionmetal,
        LanthanoidesMetal,
        ActiniodesMetal
    }
}
