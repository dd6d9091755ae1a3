/*
 * Stores one m/z value with its intensity, index and scan count, plus a set of linked AifMs1Multi
 * objects; mass matching goes through the static AifMs2Multi.MassMatch, and after Dispose the set
 * is null, so no link call may follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Util;
using MsLib.Util;
namespace ObdaLio.Aif
{
    class AifMs2IsoPeak : IDisposable
    {
        internal double Mz { get; private set; }
        internal float Intensity { get; private set; }
        internal int Index { get; private set; }
        internal int Nscans { get; private set; }
        private HashSet<AifMs1Multi> ms1Sil = new HashSet<AifMs1Multi>();
        internal AifMs2IsoPeak(double mz, float intens, int index, int nscans)
        {
            Mz = mz; Intensity = intens; Index = index; Nscans = nscans;
        }

        internal void Add(AifMs1Multi ms1Sil1)
        {
            ms1Sil.Add(ms1Sil1);
        }

        /// <summary>
        /// Keeps only the link to ms1S: every other linked object has its Index added to recalc and
        /// is asked to Remove this peak, then ms1S is added even if it was not linked before.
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
            return AifMs2Multi.MassMatch(Mz, matchedMz, tolerance);
        }

        public void Dispose()
        {
            ms1Sil.Clear();
            ms1Sil = null;
        }
    }
}
