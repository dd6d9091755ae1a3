/*
 * Defines the x fragment ion series as C-terminal only, picks its mass series with or without
 * neutral losses, and converts those masses to m/z for a given charge.
 */
namespace MsLib.Annot.Ions
{
    public class XIon : IonType
    {
        protected override string Name { get { return "x"; } }
        protected override string Name2 { get { return "x"; } }
        public override bool IsNTerminal { get { return false; } }
        public override bool IsCTerminal { get { return true; } }

        protected override double[] GetSeries(string sequence, Data.Peptide.PeptideModificationState fixedMods, Data.Peptide.PeptideModificationState varMods, bool neutralLoss, out PeakAnnotation[] des)
        {
            // The neutralLoss flag picks which FragmentSeries calculation runs, and either one
            // also returns annotations through des.
            return neutralLoss ? Fragment.FragmentSeries.GetNeutralLossXSeries(sequence, fixedMods, varMods, out des) : Fragment.FragmentSeries.GetXSeries(sequence, fixedMods, varMods, out des);
        }

        protected override double CalcMass(double mass, int charge)
        {
            // Adds one proton mass for each charge above one, then divides by the charge, so
            // charge 1 returns the mass unchanged and mass 500 at charge 2 gives about 250.5.
            return (mass + BaseLib.Mol.Molecule.massProton * (charge - 1)) / charge;
        }
    }
}
