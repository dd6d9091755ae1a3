/*
 * Describes the C-terminal fragment ion labelled "z'". Its series comes from
 * FragmentSeries.GetZPrimeSeries, and there is no neutral-loss variant. CalcMass shifts a singly
 * charged mass to the m/z of a higher charge.
 */
using BaseLib.Mol;
using MsLib.Data.Peptide;
using MsLib.Fragment;

namespace MsLib.Annot.Ions
{
    public class ZPrimeIon : IonType
    {
        protected override string Name
        {
            get { return "z'"; }
        }

        protected override string Name2
        {
            get { return "z'"; }
        }
        public override bool IsNTerminal
        {
            get { return false; }
        }

        public override bool IsCTerminal
        {
            get { return true; }
        }

        protected override double[] GetSeries(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods,
            bool neutralLoss, out PeakAnnotation[] des)
        {
            // When a neutral-loss series is requested, both out values are null rather than empty
            // arrays.
            if (neutralLoss)
            {
                des = null;
                return null;
            }
            return FragmentSeries.GetZPrimeSeries(sequence, fixedMods, varMods, out des);
        }

        protected override double CalcMass(double mass, int charge)
        {
            // The input counts as already carrying one proton, so only charge-1 protons are added.
            // Charge 3 on mass 1500 gives (1500 + 2·massProton) / 3.
            return (mass + Molecule.massProton * (charge - 1)) / (double)charge;
        }
    }
}
