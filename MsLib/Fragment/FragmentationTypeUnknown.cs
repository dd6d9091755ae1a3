/*
 * Names the fragmentation type "Unknown" and runs the CID calculations for it. Both queries
 * forward all arguments unchanged to FragmentSeriesCid, just as the CID and HCD types do. A
 * sequence queried under this type therefore gets the same masses, annotation and dependent arrays
 * as under CID.
 */
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment {
	public class FragmentationTypeUnknown : FragmentationType {
        /// <summary>
        /// The index goes to the base constructor unchanged, and this class has no fields of its
        /// own.
        /// </summary>
        public FragmentationTypeUnknown(int index)
            : base(index) {
        }

        public override string Name {
            get { return "Unknown"; }
        }

        public override double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod) {
            return FragmentSeriesCid.GetCidQueryMasses(sequence, fixedMods, varMods, charge, out annotation, out dependent, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }
        /// <summary>
        /// Returns the count from FragmentSeriesCid, with masses and dependent set through the out
        /// parameters and no annotation built.
        /// </summary>
        public override int GetQueryMassesNoAnnot(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod) {
            return FragmentSeriesCid.GetCidQueryMassesNoDiagnosticNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }
    }
}
