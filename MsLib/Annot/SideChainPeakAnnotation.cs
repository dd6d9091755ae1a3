/*
 * Annotates a peak as a side chain: the base constructor gets the m/z that Molecule.ConvertToMz
 * derives from the side-chain mass and charge. The label is the residue letter and formula, the
 * sequence is that one letter whatever peptide is passed, and it never reports a modification.
 */
using BaseLib.Mol;
using MsLib.Data.Peptide;

namespace MsLib.Annot
{
    public class SideChainPeakAnnotation : PeakAnnotation
    {
        private readonly SideChain sideChain;

        public SideChainPeakAnnotation(SideChain sideChain, int charge)
            : base(charge, Molecule.ConvertToMz(sideChain.Mass, charge))
        {
            this.sideChain = sideChain;
        }

        public override string TypeName
        {
            get { return "SideChain"; }
        }

        public override string ToString()
        {
            return sideChain.Aa + " " + sideChain.Formula;
        }

        public override string GetSequence(string peptideSeq)
        {
            return sideChain.Aa.ToString();
        }

        public override bool ContainsModification(PeptideModificationState pms)
        {
            return false;
        }
    }
}
