/*
 * Builds theoretical CID/HCD query spectra by passing the b and y ion types to
 * FragmentSeries.Build. Both methods choose the maximum fragment charge the same way. The first
 * returns annotated masses including diagnostic ions. The second leaves out diagnostic ions and
 * annotations, returning the masses through an out parameter and their count as the result.
 */
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment
{
    /// <summary>
    /// Theoretical CID/HCD spectrum: b and y ions (charge 2 too with higherCharges for precursors
    /// above charge 2), their water, ammonia and modification losses, diagnostic ions.
    /// </summary>
    public static class FragmentSeriesCid
    {
        private static readonly IonType[] types = {IonType.B, IonType.Y};

        public static double[] GetCidQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater,
            bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Maximum fragment charge is 2 only when higherCharges is set and the precursor charge
            // exceeds 2. Example: charge 3 gives 2, while charge 2 gives 1.
            return FragmentSeries.Build(types, higherCharges && charge > 2 ? 2 : 1, sequence, fixedMods, varMods, includeNeutralLoss, secondLoss, includeWater,
                includeAmmonia, dependentLosses, true, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, true, out annotation, out dependent);
        }

        /// <summary>Same without diagnostic ions and annotations; returns the number of masses.</summary>
        public static int GetCidQueryMassesNoDiagnosticNoAnnot(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods,
            int charge, out double[] masses, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater,
            bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            PeakAnnotation[] annotation;
            // Diagnostic ions and annotations are switched off, so the annotation out value is
            // null and is discarded.
            masses = FragmentSeries.Build(types, higherCharges && charge > 2 ? 2 : 1, sequence, fixedMods, varMods, includeNeutralLoss, secondLoss, includeWater,
                includeAmmonia, dependentLosses, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, false, out annotation, out dependent);
            return masses.Length;
        }
    }
}
