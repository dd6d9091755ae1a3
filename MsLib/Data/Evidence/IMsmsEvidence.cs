namespace MsLib.Data.Evidence
{
    /// <summary>
    /// Summary description for IMsmsEvidence.
    /// </summary>
    public interface IMsmsEvidence
    {
        /// <summary>
        /// The array of reporter intensities.
        /// </summary>
        float[] ReporterIntensities { get; set; }

        /// <summary>
        /// The array of reporter intensities.
        /// </summary>
        float[] ReporterIntensitiesNoCorrection { get; set; }

        /// <summary>
        /// The PIF value of the reporter.
        /// </summary>
        float ReporterPif { get; set; }

        /// <summary>
        /// The fraction value of the reporter.
        /// </summary>
        float ReporterFraction { get; set; }

        /// <summary>
        /// Index of the raw file this evidence belongs to.
        /// </summary>
        int RawFileIndex { get; }
    }
}
