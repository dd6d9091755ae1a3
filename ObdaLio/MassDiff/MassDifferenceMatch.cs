/*
 * Gathers, for one target feature, each candidate explanation as a base feature plus a
 * modification, stored column-wise in six parallel lists. Each AddMatch call appends one entry to
 * every list, so index k refers to the same candidate in all of them.
 */
using System.Collections.Generic;
using BaseLib.Mol;
using MsLib.Search;

namespace ObdaLio.MassDiff
{
    public class MassDifferenceMatch
    {
        internal List<int> baseInds;
        internal List<float> deltaTs;
        internal List<ushort> mods;
        internal List<double> merrs;
        internal List<int> baseScanNums;
        internal List<AndromedaPeptide> peptides;

        public MassDifferenceMatch()
        {
            baseInds = new List<int>();
            deltaTs = new List<float>();
            mods = new List<ushort>();
            merrs = new List<double>();
            baseScanNums = new List<int>();
            peptides = new List<AndromedaPeptide>();
        }

        public void AddMatch(int baseInd, float deltaT, ushort mod, double merr,
            int baseScanNum, AndromedaPeptide peptide)
        {
            baseInds.Add(baseInd);
            deltaTs.Add(deltaT);
            mods.Add(mod);
            merrs.Add(merr);
            baseScanNums.Add(baseScanNum);
            peptides.Add(peptide);
        }
    }
}
