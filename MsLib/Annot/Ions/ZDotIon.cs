/*
 * Describes the C-terminal fragment ion labelled "z°". Its masses come from
 * FragmentSeries.GetZDotSeries, and it has no neutral-loss series. CalcMass turns a singly charged
 * mass into the m/z of a higher charge state.
 */
using BaseLib.Mol;
using MsLib.Data.Peptide;
using MsLib.Fragment;

namespace MsLib.Annot.Ions
{
    public class ZDotIon : IonType
    {
        protected override string Name
        {
            get { return "z°"; }
        }

        protected override string Name2
        {
            get { return "z°"; }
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
            // Asking for a neutral-loss series gives null for both the masses and the annotations,
            // so callers must check for null.
            if (neutralLoss)
            {
                des = null;
                return null;
            }
            return FragmentSeries.GetZDotSeries(sequence, fixedMods, varMods, out des);
        }

        protected override double CalcMass(double mass, int charge)
        {
            // Adds charge-1 protons and divides by the charge, so charge 1 returns the mass
            // unchanged. For mass 1000 at charge 2 the result is (1000 + massProton) / 2.
            return (mass + Molecule.massProton * (charge - 1)) / (double)charge;
        }
    }
}
