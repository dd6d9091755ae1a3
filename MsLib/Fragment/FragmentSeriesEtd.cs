/*
 * Builds theoretical ETD query spectra through FragmentSeries.Build, choosing the ion types from
 * EtdSeriesType. The shorter overload uses Restricted. Water and ammonia losses, second losses,
 * dependent losses and diagnostic ions are always off; modification losses appear only with
 * includeNeutralLoss. The dependency array from Build is discarded.
 */
using System;
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment
{
    /// <summary>
    /// Theoretical ETD spectrum: c and z° ions; Complete adds z' ions, the PlusY types y ions.
    /// higherCharges adds charges up to the precursor charge minus one (at most 3).
    /// </summary>
    public static class FragmentSeriesEtd
    {
        public static double[] GetEtdQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out PeakAnnotation[] annotation, bool includeNeutralLoss, bool higherCharges, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod)
        {
            return GetEtdQueryMasses(sequence, fixedMods, varMods, charge, out annotation, includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas,
                fixedNtermMod, fixedCtermMod, EtdSeriesType.Restricted);
        }

        public static double[] GetEtdQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out PeakAnnotation[] annotation, bool includeNeutralLoss, bool higherCharges, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type)
        {
            bool complete = type == EtdSeriesType.Complete || type == EtdSeriesType.CompletePlusY;
            bool plusY = type == EtdSeriesType.RestrictedPlusY || type == EtdSeriesType.CompletePlusY;
            IonType[] types = complete
                ? (plusY ? new[] {IonType.C, IonType.ZDot, IonType.ZPrime, IonType.Y} : new[] {IonType.C, IonType.ZDot, IonType.ZPrime})
                : (plusY ? new[] {IonType.C, IonType.ZDot, IonType.Y} : new[] {IonType.C, IonType.ZDot});
            int[] dependent;
            // Without higherCharges the maximum charge is 1. Otherwise it is the precursor charge
            // minus one, clamped to 1..3. Examples: charge 2 gives 1, charge 5 gives 3, and charge
            // 1 gives Max(1, 0) = 1.
            return FragmentSeries.Build(types, higherCharges ? Math.Max(1, Math.Min(charge - 1, 3)) : 1, sequence, fixedMods, varMods, includeNeutralLoss,
                false, false, false, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, true, out annotation, out dependent);
        }
    }
}
