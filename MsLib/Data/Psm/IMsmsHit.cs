using MsLib.Data.Peptide;

namespace MsLib.Data.Psm
{
    /// <summary>
    /// A spectrum - peptide hit of a peptide to the fragment peaks of a spectrum.
    /// </summary>
    public interface IMsmsHit
    {
        /// <summary>
        /// The score of the fit.
        /// </summary>
        float Score { get; }

        /// <summary>
        /// The distance between the score of the first and the second ranked isomass.
        /// </summary>
        float DeltaScore { get; }

        /// <summary>
        /// the known modifications
        /// </summary>
        PeptideModificationState TrueModifications { get; }
    }
}
