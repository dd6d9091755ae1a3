/*
 * Holds a group of m/z values with intensities, counts, an index and a scan count, linked to a set
 * of AifMs1Multi objects that Remove1 narrows to one and Remove2 trims. MassMatch reports whether
 * any of its m/z values lies within tolerance of the closest entry of a reference list. The static
 * overload is shared with AifMs2IsoPeak, so both classes match masses the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Util;
using MsLib.Util;

namespace ObdaLio.Aif
{
    class AifMs2Multi : IDisposable
    {
        internal double[] Mz { get; private set; }
        internal float[] Intensities { get; private set; }
        internal int[] AaCounts { get; private set; }
        internal int Index { get; private set; }
        internal int Nscans { get; private set; }
        private HashSet<AifMs1Multi> ms1Sil = new HashSet<AifMs1Multi>();
        internal AifMs2Multi(double[] mz, float[] intens, int index, int[] aacounts, int nscans)
        {
            Mz = mz; Intensities = intens; Index = index; AaCounts = aacounts; Nscans = nscans;
        }

        internal void Add(AifMs1Multi ms1Sil1)
        {
            ms1Sil.Add(ms1Sil1);
        }

        /// <summary>
        /// Same narrowing as in AifMs2IsoPeak: other links are reported through recalc and asked to
        /// remove this object before only ms1S is kept.
        /// </summary>
        internal void Remove1(AifMs1Multi ms1S, HashSet<int> recalc)
        {
            foreach (AifMs1Multi sil in ms1Sil.Where(sil => !sil.Equals(ms1S)))
            {
                recalc.Add(sil.Index);
                sil.Remove(this);
            }
            ms1Sil.Clear();
            ms1Sil.Add(ms1S);
        }
        internal void Remove2(AifMs1Multi ms1S)
        {
            ms1Sil.Remove(ms1S);
        }

        internal bool MassMatch(double[] matchedMz, Tolerance tolerance)
        {
            foreach (double mz1 in Mz)
            {
                if (MassMatch(mz1, matchedMz, tolerance))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool MassMatch(double mz1, double[] matchedMz, Tolerance tolerance)
        {
            // An empty list can never match, and returning here keeps matchedMz[index] from being
            // read out of range.
            if (matchedMz.Length == 0)
            {
                return false;
            }
            int index = ArrayUtils.ClosestIndex(matchedMz, mz1);
            return tolerance.Matches(matchedMz[index], mz1);
        }

        public void Dispose()
        {
            ms1Sil.Clear();
            ms1Sil = null;
        }
    }
}
