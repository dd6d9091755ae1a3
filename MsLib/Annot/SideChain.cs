using BaseLib.Mol;

namespace MsLib.Annot
{
    /// <summary>
    /// A side-chain fragment of a residue, given by its formula.
    /// </summary>
    public class SideChain
    {
        public SideChain(char aa, string formula)
        {
            Aa = aa;
            Formula = formula;
            Mass = new Molecule(formula).MonoIsotopicMass;
        }

        public char Aa { get; private set; }
        public string Formula { get; private set; }
        public double Mass { get; private set; }
    }
}
