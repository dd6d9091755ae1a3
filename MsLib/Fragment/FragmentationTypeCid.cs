/*
 * Describes the CID fragmentation type. It is an index-numbered FragmentationType whose Name is
 * "CID". Both of its mass queries pass every argument unchanged to FragmentSeriesCid.
 * GetQueryMasses returns the mass array and sets the PeakAnnotation and dependent arrays.
 * GetQueryMassesNoAnnot fills masses and dependent through out parameters and returns the int from
 * the no-annotation routine.
 */
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment {
    public class FragmentationTypeCid : FragmentationType {
        /// <summary>
        /// The index goes to the base constructor unchanged, and this class keeps no fields of its
        /// own.
        /// </summary>
        public FragmentationTypeCid(int index)
            : base(index) {
        }

        public override string Name {
            get { return "CID"; }
        }

        /// <summary>
        /// Besides the masses, the result includes annotation and dependent arrays as
        /// FragmentSeriesCid builds them.
        /// </summary>
        public override double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod) {
            return FragmentSeriesCid.GetCidQueryMasses(sequence, fixedMods, varMods, charge, out annotation, out dependent, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }
        /// <summary>
        /// This differs from GetQueryMasses only in the routine it calls: no annotation is
        /// produced, and the returned count comes straight from FragmentSeriesCid.
        /// </summary>
        public override int GetQueryMassesNoAnnot(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod) {
            return FragmentSeriesCid.GetCidQueryMassesNoDiagnosticNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }
    }
}
