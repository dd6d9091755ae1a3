using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// A protease of conf/enzymes.xml. Specificity lists the residue pairs it cleaves between, e.g.
    /// "KA" for a cut after K before A.
    /// </summary>
    public class Enzyme : StorableItem
    {
        private string[] specificity = new string[0];
        private bool[,] cleaves;

        [XmlAttribute]
        public string[] Specificity
        {
            get { return specificity; }
            set
            {
                specificity = value;
                cleaves = null;
            }
        }

        private bool[,] GetCleavageTable()
        {
            if (cleaves == null)
            {
                var c = new bool[128, 128];
                foreach (string s in specificity)
                {
                    c[s[0], s[1]] = true;
                }
                cleaves = c;
            }
            return cleaves;
        }

        /// <summary>
        /// True if the enzyme cuts between <paramref name="before"/> and <paramref name="after"/>.
        /// </summary>
        public bool Cleaves(char before, char after)
        {
            return before < 128 && after < 128 && GetCleavageTable()[before, after];
        }

        /// <summary>
        /// True if the enzyme cuts before <paramref name="aa"/> whatever residue precedes it, allowing
        /// exceptions (as "not after P"): for more than half of the amino acids.
        /// </summary>
        public bool CleavesAnyNterm(char aa)
        {
            return CountPartners(aa, 1) > AminoAcids.SingleLetterAas.Length / 2;
        }

        /// <summary>
        /// True if the enzyme cuts after <paramref name="aa"/> whatever residue follows it, allowing
        /// exceptions (as "not before P"): for more than half of the amino acids.
        /// </summary>
        public bool CleavesAnyCterm(char aa)
        {
            return CountPartners(aa, 0) > AminoAcids.SingleLetterAas.Length / 2;
        }

        private int CountPartners(char aa, int side)
        {
            int n = 0;
            foreach (string s in specificity)
            {
                if (s[side] == aa)
                {
                    n++;
                }
            }
            return n;
        }
    }
}
