/*
 * Builds reversed decoy protein sequences, moving residues from the keep set so they stay in front
 * of the residue that followed them; peptides pass through unchanged.
 */
using System;
using System.Linq;

namespace MsLib.Decoy
{
    public class DecoyStrategyRevert : DecoyStrategy
    {
        public DecoyStrategyRevert(string specialAas)
            : base(specialAas)
        {
        }

        public override string ProcessProtein(string protSeq)
        {
            char[] ret = new char[protSeq.Length];
            for (int i = 0; i < protSeq.Length; i++)
            {
                ret[i] = protSeq[protSeq.Length - i - 1];
            }
            // Single forward sweep swaps each kept residue with its left neighbour: "KAB" reverses
            // to "BAK", then K swaps with A to give "BKA".
            for (int i = 1; i < protSeq.Length; i++)
            {
                if (keep.Contains(ret[i]))
                {
                    char t = ret[i - 1];
                    ret[i - 1] = ret[i];
                    ret[i] = t;
                }
            }
            return new String(ret);
        }

        public override string ProcessPeptide(string pepSeq)
        {
            return pepSeq;
        }

        public override int GetHashCode()
        {
            // With no special residues the hash is 3 * 395 = 1185.
            return (specialAas == null ? 3 : specialAas.GetHashCode()) * 395;
        }

        public override DecoyMode DecoyMode
        {
            get { return DecoyMode.Revert; }
        }
    }
}
