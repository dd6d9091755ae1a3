namespace BaseLib.Mol
{
    public enum ModificationType
    {
        Standard,
        Normal = Standard,
        Label,
        IsobaricLabel,
        ReporterAa
    }
}
