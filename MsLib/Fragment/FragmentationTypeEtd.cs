/*
 * Describes the ETD fragmentation type, which builds fragment masses through FragmentSeriesEtd.
 * The ETD routine returns no dependent array, so each entry point builds one itself: it is as long
 * as the annotation, with every slot set to -1. The instance override calls the series routine
 * without an EtdSeriesType. The static overloads take one and can run without an instance. The
 * static GetQueryMassesNoAnnot goes through the static GetQueryMasses and drops the annotation.
 */
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment {
    public class FragmentationTypeEtd : FragmentationType {
        public FragmentationTypeEtd(int index)
            : base(index) {
        }

        public override string Name {
            get { return "ETD"; }
        }

        public override double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod) {
            // Of the option flags, only includeNeutralLoss and higherCharges reach the ETD
            // routine. The secondLoss, includeWater, includeAmmonia and dependentLosses arguments
            // are not passed on.
            var result = FragmentSeriesEtd.GetEtdQueryMasses(sequence, fixedMods, varMods, charge, out annotation, includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);

            // The array is sized from the annotation that the call above has just set. For
            // example, five annotated peaks give {-1, -1, -1, -1, -1}.
            dependent = new int[annotation.Length];
            for (var i = 0; i < dependent.Length; i++) {
                dependent[i] = -1;
            }

            return result;
        }

        /// <summary>
        /// This runs the same steps as the override, but the caller picks the ETD series through
        /// type, which is passed on to FragmentSeriesEtd.
        /// </summary>
        public static double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type) {
            var result = FragmentSeriesEtd.GetEtdQueryMasses(sequence, fixedMods, varMods, charge, out annotation, includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);

            dependent = new int[annotation.Length];
            for (var i = 0; i < dependent.Length; i++) {
                dependent[i] = -1;
            }
            return result;
        }

        public static int GetQueryMassesNoAnnot(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods,
            int charge, out double[] masses, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges,
            bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, 
            Modification fixedNtermMod, Modification fixedCtermMod,
            EtdSeriesType type) {
            PeakAnnotation[] annot;
            // The annotation is still computed here and then discarded, and the count returned is
            // just masses.Length.
            masses = GetQueryMasses(sequence, fixedMods, varMods, charge, out annot, out dependent, includeNeutralLoss, secondLoss,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);
            return masses.Length;
        }
    }
}
