namespace BaseLib.Mol
{
    /// <summary>
    /// Kind of a modification. Normal and ReporterAa are the spellings of the configuration editor
    /// for Standard and Label.
    /// </summary>
    public enum ModificationType
    {
        Standard,
        Label,
        IsobaricLabel,
        Normal = Standard,
        ReporterAa = Label
    }
}
