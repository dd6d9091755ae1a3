using System.Collections.Generic;

namespace MsLib.Decoy
{
    /// <summary>
    /// Makes decoy sequences; residues in specialAas keep their role: Revert keeps their place
    /// relative to their neighbour, Randomize and Reward keep their positions.
    /// </summary>
    public abstract class DecoyStrategy
    {
        protected readonly string specialAas;
        protected readonly HashSet<char> keep;

        protected DecoyStrategy(string specialAas)
        {
            this.specialAas = specialAas;
            keep = new HashSet<char>(specialAas ?? "");
        }

        public string SpecialAas
        {
            get { return specialAas; }
        }

        /// <summary>
        /// FNV-1a hash of the characters (null as empty): the same in every process and runtime,
        /// unlike string.GetHashCode.
        /// </summary>
        protected static int StableHash(string s)
        {
            uint hash = 2166136261;
            foreach (char c in s ?? "")
            {
                hash = unchecked((hash ^ c) * 16777619);
            }
            return unchecked((int)hash);
        }

        public abstract string ProcessProtein(string protSeq);
        public abstract string ProcessPeptide(string pepSeq);
        public abstract DecoyMode DecoyMode { get; }
    }
}
