/*
 * The precursor type, named M and tied to neither terminus, so its annotations span the whole
 * peptide. MsmsPeakAnnotation prints it without an index, e.g. M(2+) at charge 2. A singly charged
 * m/z m becomes (m + proton)/2 at that charge.
 */
namespace MsLib.Annot.Ions
{
    /// <summary>
    /// The precursor; its neutral-loss series loses water.
    /// </summary>
    public class ParentIon : IonType
    {
        protected override string Name { get { return "M"; } }
        protected override string Name2 { get { return "M"; } }
        public override bool IsNTerminal { get { return false; } }
        public override bool IsCTerminal { get { return false; } }

        protected override double[] GetSeries(string sequence, Data.Peptide.PeptideModificationState fixedMods, Data.Peptide.PeptideModificationState varMods, bool neutralLoss, out PeakAnnotation[] des)
        {
            return Fragment.FragmentSeries.GetSeries(this, sequence, fixedMods, varMods, neutralLoss, out des);
        }

        protected override double CalcMass(double mass, int charge)
        {
            return (mass + BaseLib.Mol.Molecule.massProton * (charge - 1)) / charge;
        }
    }
}
