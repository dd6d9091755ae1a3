using System.Collections.Generic;

namespace MsLib.Decoy
{
    /// <summary>
    /// Makes decoy sequences; residues in specialAas keep their place relative to their neighbour.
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

        public abstract string ProcessProtein(string protSeq);
        public abstract string ProcessPeptide(string pepSeq);
        public abstract DecoyMode DecoyMode { get; }
    }
}
