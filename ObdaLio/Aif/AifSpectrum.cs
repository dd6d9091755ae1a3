/*
 * Stores a peak list as parallel arrays, one entry per peak, that every operation keeps aligned by
 * index. RemoveRedundancies merges runs of neighbouring peaks whose masses match and whose label
 * state and amino acid counts allow it, and it rewrites all arrays in place. TopX keeps the peaks
 * that are among the strongest in a mass window centred on them and builds a new spectrum from
 * them through Extract. Dispose nulls every array, after which Count and the getters throw.
 */
using System;
using System.Collections.Generic;
using BaseLib.Util;
using MsLib.Util;

namespace ObdaLio.Aif
{
    /// <summary>
    /// Contains values defining a spectrum with possibly multiplet information
    /// </summary>
    public class AifSpectrum : IDisposable 
    {
        public double[] Masses { get; private set; }
        public float[] Intensities { get; private set; }
        public int[] Weights { get; private set; }
        /// <summary>
        /// A value of -1 marks a peak with no label state; CanCombine lets such a peak merge with
        /// any other.
        /// </summary>
        public int[] MultipletInds { get; private set; }
        public string[] Aacounts { get; private set; }
        public float[] Corrs { get; private set; }
        public bool[] IsCharge1 { get; private set; }
        public int[] FragmentLengths { get; private set; }

        /// <summary>
        /// All arrays must have the same length as masses, since every method indexes them with the
        /// same position.
        /// </summary>
        public AifSpectrum(double[] masses, float[] intensities, int[] multipletState, int[] weight, string[] aacounts, float[] corr, bool[] isCharge1, int[] fragLengths)
        {
            Masses = masses; Intensities = intensities; MultipletInds = multipletState; Weights = weight; Aacounts = aacounts; Corrs = corr; IsCharge1 = isCharge1; FragmentLengths = fragLengths;
        }

        public int Count { get { return Masses.Length; } }

        /// <summary>
        /// Remove peak redundancies, i.e., merge peaks with similar masses together
        /// </summary>
        /// <param name="tolerance"></param>
        public void RemoveRedundancies(double tolerance)
        {
            // An empty spectrum is left as is; below, element 0 is read unconditionally.
            if (Masses.Length == 0)
            {
                return;
            }

            List<double> newMasses = new List<double>();
            List<float> newInts = new List<float>();
            List<int> newMulteds = new List<int>();
            List<int> newWeights = new List<int>();
            List<string> newAaCounts = new List<string>();
            List<float> newCorrs = new List<float>();
            List<bool> newCharge1s = new List<bool>();
            List<int> newMinFragLens = new List<int>();
            // The first peak seeds the output; each later peak is either folded into the last
            // output peak or appended as a new one.
            newMasses.Add(Masses[0]);
            newInts.Add(Intensities[0]);
            newMulteds.Add(MultipletInds[0]);
            newWeights.Add(Weights[0]);
            newAaCounts.Add(Aacounts[0]);
            newCorrs.Add(Corrs[0]);
            newCharge1s.Add(IsCharge1[0]);
            newMinFragLens.Add(FragmentLengths[0]);

            for (int i = 1; i < Masses.Length; i++)
            {

                // Only the most recent output peak is compared, so merging only joins peaks that
                // are adjacent in array order, and a run can keep growing as its merged mass
                // shifts with each addition.
                if (MolUtil.MassMatch(newMasses[newMasses.Count - 1], Masses[i], tolerance, true)
                    && CanCombine(newMulteds[newMulteds.Count - 1], MultipletInds[i], newAaCounts[newMulteds.Count - 1], Aacounts[i]))
                {
                    // Merged mass is the intensity-weighted mean: 500.000 at intensity 1 and
                    // 500.002 at intensity 3 give (500.000*1 + 500.002*3)/4 = 500.0015, and the
                    // intensity becomes 4.
                    newMasses[newMasses.Count - 1] = (newMasses[newMasses.Count - 1] * newInts[newInts.Count - 1]
                        + Masses[i] * Intensities[i]) / (newInts[newInts.Count - 1] + Intensities[i]);
                    newInts[newInts.Count - 1] = newInts[newInts.Count - 1] + Intensities[i];
                    // Weight, label state, correlation and fragment length take the larger value,
                    // so a known label state replaces -1; the amino acid counts keep the first
                    // non-null string and the charge-1 flags are combined with OR.
                    newWeights[newInts.Count - 1] = Math.Max(newWeights[newInts.Count - 1], Weights[i]);
                    newMulteds[newInts.Count - 1] = Math.Max(newMulteds[newInts.Count - 1], MultipletInds[i]);
                    newAaCounts[newInts.Count - 1] = newAaCounts[newInts.Count - 1] ?? Aacounts[i];
                    newCorrs[newInts.Count - 1] = Math.Max(newCorrs[newInts.Count - 1], Corrs[i]);
                    newCharge1s[newInts.Count - 1] = newCharge1s[newInts.Count - 1] || IsCharge1[i];
                    newMinFragLens[newInts.Count - 1] = Math.Max(newMinFragLens[newInts.Count - 1], FragmentLengths[i]);
                }
                else
                {
                    newMasses.Add(Masses[i]);
                    newInts.Add(Intensities[i]);
                    newMulteds.Add(MultipletInds[i]);
                    newWeights.Add(Weights[i]);
                    newAaCounts.Add(Aacounts[i]);
                    newCorrs.Add(Corrs[i]);
                    newCharge1s.Add(IsCharge1[i]);
                    newMinFragLens.Add(FragmentLengths[i]);
                }
            }

            // All arrays are replaced together, so they keep equal lengths.
            Masses = newMasses.ToArray();
            Intensities = newInts.ToArray();
            MultipletInds = newMulteds.ToArray();
            Weights = newWeights.ToArray();
            Aacounts = newAaCounts.ToArray();
            Corrs = newCorrs.ToArray();
            IsCharge1 = newCharge1s.ToArray();
            FragmentLengths = newMinFragLens.ToArray();
        }

        /// <summary>
        /// Selects peaks with TopXIndices over Intensities and builds a new spectrum from those
        /// positions, leaving this one unchanged.
        /// </summary>
        public AifSpectrum TopX(int topX, double window)
        {
            int[] inds = TopXIndices(topX, window, Intensities);
            return Extract(inds);
        }

        /// <summary>
        /// Every array is subset with the same index list, so the peak fields stay aligned.
        /// </summary>
        public AifSpectrum Extract(int[] inds)
        {
            return new AifSpectrum(Masses.SubArray(inds), Intensities.SubArray(inds), MultipletInds.SubArray(inds)
                , Weights.SubArray(inds), Aacounts.SubArray(inds), Corrs.SubArray(inds), IsCharge1.SubArray(inds), FragmentLengths.SubArray(inds));
        }

        /// <summary>
        /// Return the indices that are the top x highest peaks in a given window
        /// </summary>
        /// <param name="topx"></param>
        /// <param name="window"></param>
        /// <param name="yvals"></param>
        /// <returns></returns>
        private int[] TopXIndices(int topx, double window, IList<float> yvals)
        {
            // With at most topx peaks every peak qualifies, so all indices are returned without a
            // window scan.
            if (Masses.Length <= topx)
            {
                return ArrayUtils.ConsecutiveInts(Masses.Length);
            }
            double halfWindow = window / 2d;
            List<int> inds = new List<int>();
            // The first and last masses serve as the spectrum bounds, which assumes Masses is
            // ascending.
            double minMass = Masses[0];
            double maxMass = Masses[Masses.Length - 1];
            for (int i = 0; i < Count; i++)
            {
                double mass = Masses[i];
                int lowMassInd = ArrayUtils.CeilIndex(Masses, mass - halfWindow);
                int highMassInd = ArrayUtils.FloorIndex(Masses, mass + halfWindow);
                int topxLocal = topx;
                // Near the ends of the spectrum the allowance shrinks by topx times the part of
                // the window that falls past the first or last mass; for topx 6 and an overhang of
                // half the window it drops by 3.
                if (mass - halfWindow < minMass)
                {
                    topxLocal -= (int) Math.Round((minMass - mass + halfWindow)/window*topx);
                }
                if (mass + halfWindow > maxMass)
                {
                    topxLocal -= (int) Math.Round((mass + halfWindow - maxMass)/window*topx);
                }

                float yval = yvals[i];
                // Counts strictly stronger peaks in the window, excluding this one; equal
                // intensities do not count, so ties can let more than topx peaks in one window
                // survive.
                int larger = 0;
                for (int j = lowMassInd; j <= highMassInd; j++)
                {
                    if (j == i)
                    {
                        continue;
                    }
                    if (yvals[j] > yval)
                    {
                        larger++;
                    }
                }

                // Example: with topx 2 and two stronger peaks in the window, larger is 2, which is
                // not below 2, so the peak is dropped; with one stronger peak it is kept.
                if (larger < topxLocal)
                {
                    inds.Add(i);
                }
            }
            return inds.ToArray();
        }

        /// <summary>
        /// Peaks merge when either has label state -1, or when both states and both amino acid
        /// count strings are equal.
        /// </summary>
        private static bool CanCombine(int labelState1, int labelState2, IEquatable<string> aacount1, string aacount2)
        {
            if (labelState1 == -1 || labelState2 == -1)
            {
                return true;
            }
            return labelState1 == labelState2 && aacount1.Equals(aacount2);
        }

        public double GetMass(int i)
        {
            return Masses[i];
        }
        public float GetIntensity(int i)
        {
            return Intensities[i];
        }
        public int GetMultipletState(int i)
        {
            return MultipletInds[i];
        }
        public int GetWeight(int i)
        {
            return Weights[i];
        }
        public string GetAacounts(int i)
        {
            return Aacounts[i];
        }
        /// <summary>
        /// Nulls all arrays; the spectrum cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            Masses = null; Intensities = null; Weights = null; MultipletInds = null; Aacounts = null; Corrs = null; IsCharge1 = null; FragmentLengths = null;
        }

        public float GetCorrelation(int i)
        {
            return Corrs[i];
        }
    }
}
