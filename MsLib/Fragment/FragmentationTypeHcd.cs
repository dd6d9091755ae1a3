/*
 * Describes the HCD fragmentation type. Apart from its Name of "HCD", it makes the same calls as
 * the CID type. Both mass queries forward all arguments unchanged to FragmentSeriesCid. So a
 * sequence queried as HCD gets the same CID-series masses, annotation and dependent arrays,
 * including the neutral loss, water, ammonia and dependent-loss options.
 */
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment {
	public class FragmentationTypeHcd : FragmentationType {
        /// <summary>
        /// The index is passed to the base constructor, and this class keeps no fields of its own.
        /// </summary>
        public FragmentationTypeHcd(int index)
            : base(index) {
        }

        public override string Name {
            get { return "HCD"; }
        }

        public override double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod) {
            return FragmentSeriesCid.GetCidQueryMasses(sequence, fixedMods, varMods, charge, out annotation, out dependent, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }

        /// <summary>
        /// Returns whatever count FragmentSeriesCid reports, with masses and dependent filled
        /// through the out parameters and no annotation built.
        /// </summary>
        public override int GetQueryMassesNoAnnot(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod) {
            return FragmentSeriesCid.GetCidQueryMassesNoDiagnosticNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }
    }
}
