using System;
using System.Collections.Generic;
using System.Linq;

namespace MsLib.Decoy
{
    /// <summary>
    /// The decoy protein is a shuffle of the target sequence; peptides are left alone.
    /// </summary>
    public class DecoyStrategyRandomize : DecoyStrategy
    {
        public DecoyStrategyRandomize(string specialAas)
            : base(specialAas)
        {
        }

        public override string ProcessProtein(string protSeq)
        {
            // Keep residues stay at their positions, so the decoy is cleaved at the same places;
            // the others are shuffled among themselves. The shuffle is seeded by the sequence, so
            // every process makes the same decoy.
            char[] ret = protSeq.ToCharArray();
            List<int> free = Enumerable.Range(0, ret.Length).Where(i => !keep.Contains(ret[i])).ToList();
            Random random = new Random(StableHash(protSeq));
            for (int i = free.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                char t = ret[free[i]];
                ret[free[i]] = ret[free[j]];
                ret[free[j]] = t;
            }
            return new String(ret);
        }

        public override string ProcessPeptide(string pepSeq)
        {
            return pepSeq;
        }

        public override int GetHashCode()
        {
            return StableHash("randomize" + specialAas);
        }

        public override DecoyMode DecoyMode
        {
            get { return DecoyMode.Randomize; }
        }
    }
}
