namespace MsLib.Parse
{
    /// <summary>
    /// Callback invoked once per parsed Unimod entry.
    /// </summary>
    public delegate void HandleUnimodEntry(UnimodEntry entry);

    /// <summary>
    /// Specificity classes a Unimod modification can carry.
    /// </summary>
    public enum UnimodSpecificityClassification
    {
        PostTranslational,
        Multiple,
        Artefact,
        ChemicalDerivative,
        IsotopicLabel,
        OtherGlycosylation,
        NLinkedGlycosylation,
        Other,
        PreTranslational,
        NonStandardResidue,
        CoTranslational,
        OLinkedGlycosylation,
        SynthPepProtectGp,
        AaSubstitution
    }
}
