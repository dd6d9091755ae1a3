/*
 * Holds two independent tallies of correct and incorrect identifications, one keyed by
 * modification count and one by a cleavage category. Call Add for each training item, then Finish
 * once to fix the caps on both keys, and only then call GetValue. GetValue multiplies the two
 * incorrect-to-correct ratios, each clipped at 1.
 */
using BaseLib.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio.Search
{
    public class PepCalculator
    {
        /// <summary>
        /// Each correct dictionary has the same keys as its incorrect partner, because Add inserts
        /// both entries together.
        /// </summary>
        private readonly Dictionary<int, int> nmodCorrectCount = new Dictionary<int, int>();
        private readonly Dictionary<int, int> nmodIncorrectCount = new Dictionary<int, int>();
        private readonly Dictionary<int, int> ncleaveCorrectCount = new Dictionary<int, int>();
        private readonly Dictionary<int, int> ncleaveIncorrectCount = new Dictionary<int, int>();
        /// <summary>
        /// From the second sorted key on, a key stays below the cap only if it has at least this
        /// many incorrect counts.
        /// </summary>
        private const int minCount = 10;
        private int maxNmod;
        private int maxNcleave;

        public double GetValue(int nmods, bool consecutiveCleave, int ncleave)
        {
            int ncleaveStored = CalcNcleaveStored(ncleave, consecutiveCleave);
            // Values above the cap share the top row. Example: nmods 3 with maxNmod 2 uses row 2.
            // If row 2 has 5 incorrect and 50 correct, its factor is 0.1. A cleavage row with 20
            // incorrect and 10 correct gives 2, clipped to 1, so the result is 0.1.
            nmods = Math.Min(nmods, maxNmod);
            ncleaveStored = Math.Min(ncleaveStored, maxNcleave);
            return Math.Min((double) nmodIncorrectCount[nmods]/nmodCorrectCount[nmods], 1) * Math.Min((double) ncleaveIncorrectCount[ncleaveStored]/ncleaveCorrectCount[ncleaveStored], 1);
        }

        public void Add(bool correct, int nmods, bool consecutiveCleave, int ncleave)
        {
            int ncleaveStored = CalcNcleaveStored(ncleave, consecutiveCleave);

            if (!nmodCorrectCount.ContainsKey(nmods))
            {
                nmodCorrectCount.Add(nmods, 0);
                nmodIncorrectCount.Add(nmods, 0);
            }
            if (!ncleaveCorrectCount.ContainsKey(ncleaveStored))
            {
                ncleaveCorrectCount.Add(ncleaveStored, 0);
                ncleaveIncorrectCount.Add(ncleaveStored, 0);
            }

            if (correct)
            {
                nmodCorrectCount[nmods]++;
                ncleaveCorrectCount[ncleaveStored]++;
            }
            else
            {
                nmodIncorrectCount[nmods]++;
                ncleaveIncorrectCount[ncleaveStored]++;
            }
        }

        /// <summary>
        /// Maps cleavages to distinct codes: 0 gives 0, one consecutive cleavage gives 1, one
        /// non-consecutive cleavage gives 2, and n of at least 2 gives n+1, so 2 gives 3.
        /// </summary>
        private static int CalcNcleaveStored(int ncleave, bool consecutiveCleave)
        {
            if (ncleave == 0)
                return 0;
            if (ncleave == 1)
                return consecutiveCleave ? 1 : 2;
            return ncleave + 1;
        }


        /// <summary>
        /// Needs at least one prior Add, since keys[0] is read. The cap is the last key before the
        /// first sorted key that has fewer than minCount incorrect counts or follows a gap.
        /// Example: for keys 0, 1, 2, 4, all with enough incorrect counts, the cap is 2.
        /// </summary>
        public void Finish()
        {
            // set maxNmod
            int[] keys = ArrayUtils.GetKeys(nmodCorrectCount);
            Array.Sort(keys);
            // The smallest key is always kept, whatever its counts.
            maxNmod = keys[0];
            bool foundCut = false;
            for (int k = 1; k < keys.Length; k++)
            {
                if (nmodIncorrectCount[keys[k]] < minCount || keys[k] > keys[k - 1] + 1)
                {
                    maxNmod = keys[k - 1];
                    foundCut = true;
                    break;
                }
            }
            // With no cut, every key is kept and the cap is the largest key.
            if (!foundCut)
            {
                maxNmod = keys[keys.Length - 1];
            }
            // set maxNcleave
            keys = ArrayUtils.GetKeys(ncleaveCorrectCount);
            Array.Sort(keys);
            maxNcleave = keys[0];
            foundCut = false;
            for (int k = 1; k < keys.Length; k++)
            {
                if (ncleaveIncorrectCount[keys[k]] < minCount || keys[k] > keys[k - 1] + 1)
                {
                    maxNcleave = keys[k - 1];
                    foundCut = true;
                    break;
                }
            }
            if (!foundCut)
            {
                maxNcleave = keys[keys.Length - 1];
            }
        }
    }
}
