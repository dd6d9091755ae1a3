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
        /// True if the enzyme cuts before <paramref name="aa"/> for some preceding residue.
        /// </summary>
        public bool CleavesAnyNterm(char aa)
        {
            foreach (string s in specificity)
            {
                if (s[1] == aa)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if the enzyme cuts after <paramref name="aa"/> for some following residue.
        /// </summary>
        public bool CleavesAnyCterm(char aa)
        {
            foreach (string s in specificity)
            {
                if (s[0] == aa)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
