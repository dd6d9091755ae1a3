namespace MsLib.Fragment
{
    /// <summary>
    /// Fragmentation methods of spectra; unknown covers anything unrecognised.
    /// </summary>
    public enum FragmentationTypeEnum
    {
        cid,
        etd,
        hcd,
        pqd,
        ethcd,
        etcid,
        unknown
    }

    /// <summary>
    /// ETD ion series choices, with and without y ions.
    /// </summary>
    public enum EtdSeriesType
    {
        Restricted,
        RestrictedPlusY,
        Complete,
        CompletePlusY,
        Unknown
    }
}
