/*
 * Describes the PQD fragmentation type by forwarding both fragment-mass queries unchanged to the
 * CID series builders in FragmentSeriesCid. A PQD spectrum is therefore matched against the same
 * ion series and losses as CID. Only the name and the constructor index belong to this class.
 */
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment
{
    /// <summary>
    /// Pulsed-Q dissociation: a resonance CID variant, so the CID fragment series apply.
    /// </summary>
    public class FragmentationTypePqd : FragmentationType
    {
        /// <summary>
        /// Hands the index to FragmentationType unchanged.
        /// </summary>
        public FragmentationTypePqd(int index)
            : base(index)
        {
        }

        public override string Name
        {
            get { return "PQD"; }
        }

        /// <summary>
        /// Passes every argument, including the out parameters annotation and dependent, straight
        /// to GetCidQueryMasses and returns its result as computed.
        /// </summary>
        public override double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater,
            bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            return FragmentSeriesCid.GetCidQueryMasses(sequence, fixedMods, varMods, charge, out annotation, out dependent, includeNeutralLoss, secondLoss,
                higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }

        /// <summary>
        /// Forwards the same way to GetCidQueryMassesNoDiagnosticNoAnnot, which fills masses in
        /// place of annotations; its int result is returned as is.
        /// </summary>
        public override int GetQueryMassesNoAnnot(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out double[] masses, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            return FragmentSeriesCid.GetCidQueryMassesNoDiagnosticNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, includeNeutralLoss,
                secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }
    }
}
