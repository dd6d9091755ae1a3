/*
 * Rescales PEPs so that groups sharing a modification key tuple become comparable. The constructor
 * takes parallel lists of PEPs, correctness flags and keys. It counts the items for each key and
 * pools the small groups. For each group it finds the PEP at which, in ascending order, incorrect
 * items first exceed 1% of correct items, then divides all limits by the smallest one. CorrectPep
 * then maps a PEP onto the scale of the group with the most items.
 */
using BaseLib.Util;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ObdaLio.Search
{
    public class PepCorrectionCombined
    {
        /// <summary>
        /// Used as the allowed ratio of incorrect to correct items, not as a share of all items.
        /// </summary>
        public const double fdr = 0.01;
        /// <summary>
        /// Keys with fewer items than this are pooled and share one limit.
        /// </summary>
        private const int minCounts = 10;
        // corr pep = pep/pepLimits*pepLimits of largest group
        private readonly Dictionary<Tuple<ModificationKey, short, short>, double> pepLimits;

        /// <summary>
        /// Key with the most items. On a tie, the first one met in dictionary enumeration wins.
        /// </summary>
        private readonly Tuple<ModificationKey, short, short> largest;

        public PepCorrectionCombined(IList<double> peps, IList<bool> correct, IList<Tuple<ModificationKey, short, short>> modificationKey)
        {
            Dictionary<Tuple<ModificationKey, short, short>, int> modCounts = CalcMods(modificationKey);
            HashSet<Tuple<ModificationKey, short, short>> toBeMerged = GetToBeMerged(modCounts);
            pepLimits = new Dictionary<Tuple<ModificationKey, short, short>, double>();
            foreach (Tuple<ModificationKey, short, short> type in modCounts.Keys)
            {
                if (toBeMerged.Contains(type))
                {
                    continue;
                }
                pepLimits[type] = CalcLimit(peps, correct, modificationKey, type);
            }
            // The pooled keys share a single limit computed from all of their items together.
            double mergedLimit = CalcLimitMerged(peps, correct, modificationKey, toBeMerged);
            foreach (Tuple<ModificationKey, short, short> type in toBeMerged)
            {
                pepLimits[type] = mergedLimit;
            }
            // Dividing by the minimum makes the smallest limit 1 and keeps the ratios between
            // groups, which are all CorrectPep uses.
            double minLimit = ArrayUtils.Min(ArrayUtils.GetValues(pepLimits));
            foreach (Tuple<ModificationKey, short, short> type in ArrayUtils.GetKeys(pepLimits))
            {
                pepLimits[type] /= minLimit;
            }
            largest = GetLargestGroup(modCounts);
        }

        internal double CorrectPep(double pep, Tuple<ModificationKey, short, short> correction)
        {
            if (pepLimits == null || pepLimits.Count == 0)
            {
                return pep;
            }
            // correction must be a key seen at construction, or the lookup throws. Example: group
            // limit 2 and largest-group limit 4 turn a PEP of 0.01 into 0.02.
            return pep / pepLimits[correction] * pepLimits[largest];
        }

        /// <summary>
        /// find the mod type with most members, which is considered the 'busiest'
        /// </summary>
        private static Tuple<ModificationKey, short, short> GetLargestGroup(Dictionary<Tuple<ModificationKey, short, short>, int> modCounts)
        {
            // Every count is at least 1, so starting at -1 guarantees a key is chosen whenever any
            // exist.
            int max = -1;
            Tuple<ModificationKey, short, short> largest = null;
            foreach (Tuple<ModificationKey, short, short> count in modCounts.Keys)
            {
                if (modCounts[count] > max)
                {
                    max = modCounts[count];
                    largest = count;
                }
            }
            return largest;
        }

        private static HashSet<Tuple<ModificationKey, short, short>> GetToBeMerged(Dictionary<Tuple<ModificationKey, short, short>, int> modCounts)
        {
            var res = new HashSet<Tuple<ModificationKey, short, short>>();
            foreach (Tuple<ModificationKey, short, short> count in modCounts.Keys.ToArray())
            {
                if (modCounts[count] < minCounts)
                {
                    res.Add(count);
                }
            }
            // if the sum of counts in res is below minCounts, add the smallest type not yet in res
            int multiSum = 0;
            foreach (Tuple<ModificationKey, short, short> mul in res)
            {
                multiSum += modCounts[mul];
            }
            // Stops when the pooled items already total at least minCounts, or when every key is
            // small.
            if (multiSum >= minCounts || modCounts.Count == res.Count)
            {
                return res;
            }
            // Otherwise the smallest group outside the pool joins it. Example: counts A=3, B=4,
            // C=50, D=20 pool A and B (7 items), then add D. If no key is small, the sum is 0, so
            // the smallest key is pooled alone. For non-empty input the pool is therefore never
            // empty.
            int min = int.MaxValue;
            Tuple<ModificationKey, short, short> argmin = null;
            foreach (Tuple<ModificationKey, short, short> count in modCounts.Keys)
            {
                if (!res.Contains(count))
                {
                    int tmp = modCounts[count];
                    if (tmp < min)
                    {
                        min = tmp;
                        argmin = count;
                    }
                }
            }
            if (argmin != null)
            {
                res.Add(argmin);
            }
            return res;
        }

        private static Dictionary<Tuple<ModificationKey, short, short>, int> CalcMods(IEnumerable<Tuple<ModificationKey, short, short>> modificationKeys)
        {
            var modCounts = new Dictionary<Tuple<ModificationKey, short, short>, int>();
            foreach (Tuple<ModificationKey, short, short> modCode in modificationKeys)
            {
                if (!modCounts.ContainsKey(modCode))
                {
                    modCounts.Add(modCode, 0);
                }
                modCounts[modCode]++;
            }
            return modCounts;
        }

        private static double CalcLimit(IList<double> peps, IList<bool> correct, IList<Tuple<ModificationKey, short, short>> modificationKeys, Tuple<ModificationKey, short, short> type)
        {
            var myPeps = new List<double>();
            var myCorrect = new List<bool>();
            for (int j = 0; j < peps.Count; j++)
            {
                // Tuple equality compares the components, so matching depends on ModificationKey's
                // own Equals.
                if (modificationKeys[j].Equals(type))
                {
                    myPeps.Add(peps[j]);
                    myCorrect.Add(correct[j]);
                }
            }
            return CalcLimit(myPeps.ToArray(), myCorrect.ToArray());
        }

        private static double CalcLimitMerged(IList<double> peps, IList<bool> correct, IList<Tuple<ModificationKey, short, short>> modificationKeys, ICollection<Tuple<ModificationKey, short, short>> toBeMerged)
        {
            var myPeps = new List<double>();
            var myCorrect = new List<bool>();
            for (int j = 0; j < peps.Count; j++)
            {
                if (toBeMerged.Contains(modificationKeys[j]))
                {
                    myPeps.Add(peps[j]);
                    myCorrect.Add(correct[j]);
                }
            }
            return CalcLimit(myPeps.ToArray(), myCorrect.ToArray());
        }



        private static double CalcLimit(double[] peps, bool[] correct)
        {
            // Sorts the PEPs ascending and reorders the flags with the same permutation, so each
            // flag stays with its PEP.
            int[] idx = ArrayUtils.Order(peps);
            peps = ArrayUtils.SubArray(peps, idx);
            correct = ArrayUtils.SubArray(correct, idx);

            int countOP = 0, countClose = 0;
            for (int i = 0; i < peps.Length; i++)
            {
                if (correct[i])
                {
                    countOP++;
                }
                else
                {
                    countClose++;
                }
                // Returns at the first item where incorrect items exceed fdr times the correct
                // items seen so far. Example: an incorrect first item gives 1 > 0, so the limit
                // sits just under peps[0]. After 150 correct items, one incorrect item gives 1 >
                // 1.5, which is false, so the scan goes on.
                if (countClose > countOP * fdr)
                {
                    return peps[i] * 0.9999; // to avoid rounding problems
                }
            }

            // If the threshold is never crossed, the limit lies just above the largest PEP.
            return peps[peps.Length - 1] * 1.0001;
        }
    }
}
