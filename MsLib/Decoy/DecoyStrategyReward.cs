using System;

namespace MsLib.Decoy
{
    /// <summary>
    /// The decoy protein keeps the target sequence; each peptide digested from it is reversed.
    /// </summary>
    public class DecoyStrategyReward : DecoyStrategy
    {
        public DecoyStrategyReward(string specialAas)
            : base(specialAas)
        {
        }

        public override string ProcessProtein(string protSeq)
        {
            return protSeq;
        }

        public override string ProcessPeptide(string pepSeq)
        {
            // Keep residues stay at their positions and the others are reversed among themselves.
            // Example with K and R in keep: AAKBCR becomes CBKAAR.
            char[] ret = pepSeq.ToCharArray();
            int i = 0, j = ret.Length - 1;
            while (i < j)
            {
                if (keep.Contains(ret[i]))
                {
                    i++;
                }
                else if (keep.Contains(ret[j]))
                {
                    j--;
                }
                else
                {
                    char t = ret[i];
                    ret[i++] = ret[j];
                    ret[j--] = t;
                }
            }
            return new String(ret);
        }

        public override int GetHashCode()
        {
            return StableHash("reward" + specialAas);
        }

        public override DecoyMode DecoyMode
        {
            get { return DecoyMode.Reward; }
        }
    }
}
