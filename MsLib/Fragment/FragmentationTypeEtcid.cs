/*
 * Describes ETCID fragmentation, which takes its query masses straight from the shared ETD routine
 * and marks no query as depending on another. Of the flags it passes on only neutral loss and
 * higher charges; secondLoss, water, ammonia and dependentLosses are not passed on.
 */
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment
{
    public class FragmentationTypeEtcid : FragmentationType
    {
        public FragmentationTypeEtcid(int index) : base(index) { }

        public override string Name
        {
            get { return "ETCID"; }
        }

        public override double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss,
            bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Delegates to FragmentSeriesEtd.GetEtdQueryMasses and passes on its annotations, so
            // both results come entirely from that routine.
            double[] masses =
                FragmentSeriesEtd.GetEtdQueryMasses(sequence, fixedMods, varMods, charge, out annotation,
                    includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);

            // No query depends on another - set all entries to -1;
            dependent = new int[annotation.Length];
            // The dependent array is sized from the annotations, so it lines up with masses only
            // while the ETD routine returns arrays of equal length.
            for (int i = 0; i < dependent.Length; i++)
            {
                dependent[i] = -1;
            }

            return masses;
        }

    }
}
