/*
 * Builds elution profiles for multiplets by placing the profiles of their isotope clusters on one
 * shared index range, and uses these profiles to pair multiplets that have different charges,
 * close masses, overlapping retention time ranges and correlated profiles. Each profile method
 * collects the cluster profiles with their start indices, takes the smallest start and largest
 * end, and writes every cluster at its offset from that start. The two merging variants then form
 * a weighted average, while the separate variant keeps one padded row per cluster. FindChargePairs
 * sorts multiplets by mass and builds profiles only for multiplets that have candidates.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib;
using MsLib.Search;
using BaseLib.Mol;
using MsLib.Raw;

namespace ObdaLio.Features
{
    public static class ChargePairDetection
    {
 
        /// <summary>
        /// Weights each cluster's smoothed profile by its intensity from GetIsotopeClusterIntensity
        /// and divides by the summed weights: with weights 3 and 1, a point where the profiles read
        /// 1.0 and 0.5 becomes (3·1.0 + 1·0.5)/4 = 0.875.
        /// </summary>
        public static float[] CalcMultipletProfile(Multiplet cl, out int minIndex, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList, float[] intensities)
        {
            int[] isoInds = cl.IsotopeClusterIndices;
            int isoN = isoInds.Length;
            if (isoN == 1)
            {
                IsotopeCluster ic = isotopeClusters[isoInds[0]];
                float[] profile = LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndex, peakList, true);
                return profile;
            }
            float[][] profiles = new float[isoN][];
            int[] minIndices = new int[isoN];
            int[] maxIndices = new int[isoN];
            float[] sectionInts = new float[isoN];
            for (int i = 0; i < isoN; i++)
            {
                // An index of −1 marks an empty slot; it leaves profiles[i] null and keeps 0 in
                // minIndices and maxIndices, and those zeros take part in the Min and Max below.
                if (isoInds[i] == -1)
                    continue;
                IsotopeCluster ic = isotopeClusters[isoInds[i]];
                profiles[i] = LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndices[i], peakList, true);
                sectionInts[i] = LabelAssembly.GetIsotopeClusterIntensity(ic, intensities, peakList);
                // maxIndices holds an exclusive end: a start of 5 with 3 points gives 8.
                maxIndices[i] = minIndices[i] + profiles[i].Length;
            }
            minIndex = ArrayUtils.Min(minIndices);
            int maxIndex = ArrayUtils.Max(maxIndices);
            // Example: cluster A starts at 5 with 3 points (end 8) and B at 7 with 4 points (end
            // 11); minIndex is 5, the merged length is 6, and B is written from offset 2.
            int newN = maxIndex - minIndex;
            float[] p = new float[newN];
            float totalInt = 0;
            for (int i = 0; i < isoN; i++)
            {
                if (isoInds[i] == -1)
                    continue;
                totalInt += sectionInts[i];
                int index = minIndices[i] - minIndex;
                for (int j = 0; j < profiles[i].Length; j++)
                    p[j + index] += profiles[i][j] * sectionInts[i];
            }
            // Dividing by the total weight turns the accumulated sum into a weighted mean.
            for (int i = 0; i < newN; i++)
                p[i] /= totalInt;
            return p;
        }

        /// <summary>
        /// Same merge as CalcMultipletProfile, but on unsmoothed profiles, and each cluster's
        /// weight is the sum of its own profile points instead of a value taken from an intensities
        /// array.
        /// </summary>
        public static float[] CalcMultipletProfileNoSmooth(Multiplet cl, out int minIndex, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList)
        {
            int[] isoInds = cl.IsotopeClusterIndices;
            int isoN = isoInds.Length;
            if (isoN == 1)
            {
                IsotopeCluster ic = isotopeClusters[isoInds[0]];
                float[] profile = LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndex, peakList, false);
                return profile;
            }
            float[][] profiles = new float[isoN][];
            int[] minIndices = new int[isoN];
            int[] maxIndices = new int[isoN];
            float[] sectionInts = new float[isoN];
            for (int i = 0; i < isoN; i++)
            {
                if (isoInds[i] == -1)
                    continue;
                IsotopeCluster ic = isotopeClusters[isoInds[i]];
                profiles[i] = LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndices[i], peakList, false);
                sectionInts[i] = ArrayUtils.Sum(profiles[i]);
                maxIndices[i] = minIndices[i] + profiles[i].Length;
            }
            minIndex = ArrayUtils.Min(minIndices);
            int maxIndex = ArrayUtils.Max(maxIndices);
            int newN = maxIndex - minIndex;
            float[] p = new float[newN];
            float totalInt = 0;
            for (int i = 0; i < isoN; i++)
            {
                if (isoInds[i] == -1)
                    continue;
                totalInt += sectionInts[i];
                int index = minIndices[i] - minIndex;
                for (int j = 0; j < profiles[i].Length; j++)
                    p[j + index] += profiles[i][j] * sectionInts[i];
            }
            for (int i = 0; i < newN; i++)
                p[i] /= totalInt;
            return p;
        }

        /// <summary>
        /// This returns the separate profiles of the isotope clusters of a multiplet.
        /// </summary>
        public static float[][] CalcMultipletProfilesSeparate(Multiplet cl, out int minIndex, byte multiplicity, 
            IsotopeCluster[] isotopeClusters, IPeakListLayer peakList, float[] intensities, bool smooth)
        {
            // Unlike the merging methods, each cluster keeps its own row, placed at its offset in
            // a zero-filled array of the shared length; rows for −1 slots stay all zero, and a
            // single cluster is returned unpadded with its own start index.
            int[] isoInds = cl.IsotopeClusterIndices;
            int isoN = isoInds.Length;
            if (isoN == 1)
            {
                IsotopeCluster ic = isotopeClusters[isoInds[0]];
                return new float[][] { LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndex, peakList, smooth) };
            }
            float[][] profiles = new float[isoN][];
            int[] minIndices = new int[isoN];
            int[] maxIndices = new int[isoN];
            
            for (int i = 0; i < isoN; i++)
            {
                if (isoInds[i] == -1)
                    continue;
                IsotopeCluster ic = isotopeClusters[isoInds[i]];
                profiles[i] = LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndices[i], peakList, smooth);
                maxIndices[i] = minIndices[i] + profiles[i].Length;
            }
            minIndex = ArrayUtils.Min(minIndices);
            int maxIndex = ArrayUtils.Max(maxIndices);
            int newN = maxIndex - minIndex;
            float[][] results = new float[isoN][];

            for(int i = 0; i < isoN; i++)
            {
                results[i] = new float[newN];
            }

            for (int i = 0; i < isoN; i++)
            {
                if (isoInds[i] == -1)
                    continue;

                int index = minIndices[i] - minIndex;
                for (int j = 0; j < profiles[i].Length; j++)
                    results[i][j + index] = profiles[i][j];
            }

            return results;
        }

        /// <summary>
        /// Returns pairs {i, j} of original multiplet indices, where j has a lighter or equal mass,
        /// a different charge, a retention time range overlapping that of i, and a profile
        /// correlation above timeCorrelation.
        /// </summary>
        public static int[][] FindChargePairs(double matchTol, bool matchInPpm, double timeCorrelation, Multiplet[] multiplets, IsotopeCluster[] isotopeClusters, 
            IPeakListLayer peakList, float[] intensities, double[] centerMz)
        {
            double[] masses = new double[multiplets.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                Multiplet multiplet = multiplets[i]; ;
                masses[i] = MassCalc.GetUncalibratedSilacMass(multiplet, isotopeClusters, centerMz,
                    intensities);
            }
            // Masses are sorted ascending, and order maps each sorted position back to the
            // original multiplet index, which is what the result stores.
            int[] order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);
            List<int[]> result = new List<int[]>();
            for (int i = 0; i < masses.Length; i++)
            {
                Multiplet cl = multiplets[order[i]];
                int charge = isotopeClusters[cl.IsotopeClusterIndices[0]].Charge;
                double mass = masses[i];
                // With matchInPpm the tolerance scales with mass: 10 ppm at 2000 gives 0.02, so
                // candidates start from the index found for mass − 0.012.
                double tol = matchInPpm ? matchTol * 1e-6 * mass : matchTol;
                int startIndex = ArrayUtils.CeilIndex(masses, mass - 0.6 * tol);
                List<int> pairCandidates = new List<int>();
                // Only positions before i are visited, so each pair is searched from its
                // later-sorted member.
                for (int j = startIndex; j < i; j++)
                {
                    Multiplet cl2 = multiplets[order[j]];
                    int charge2 = isotopeClusters[cl2.IsotopeClusterIndices[0]].Charge;
                    if (charge == charge2)
                        continue;
                    if (cl2.RetentionTimeMin > cl.RetentionTimeMax)
                        continue;
                    if (cl2.RetentionTimeMax < cl.RetentionTimeMin)
                        continue;
                    pairCandidates.Add(order[j]);
                }
                if (pairCandidates.Count > 0)
                {
                    int minIndex;
                    // The profile of multiplet i is built once, and only when at least one
                    // candidate survives the charge and time filters.
                    float[] profile = CalcMultipletProfile(cl, out minIndex, isotopeClusters, peakList, intensities);
                    foreach (int j in pairCandidates)
                    {
                        Multiplet cl2 = multiplets[j];
                        int charge2 = isotopeClusters[cl2.IsotopeClusterIndices[0]].Charge;
                        if (charge == charge2)
                            continue;
                        int minIndex2;
                        float[] profile2 = CalcMultipletProfile(cl2, out minIndex2, isotopeClusters, peakList, intensities);
                        // Correlate receives both start indices, so profiles with different
                        // offsets can be compared; only a value strictly above timeCorrelation
                        // forms a pair.
                        double corr = LabelAssembly.Correlate(profile, minIndex, profile2, minIndex2);
                        if (corr > timeCorrelation)
                        {
                            result.Add(new int[] { order[i], j });
                            // Candidates are tried in ascending mass order, and the first one that
                            // passes ends the search, so each multiplet i adds at most one pair.
                            break;
                        }
                    }
                }
            }
            return result.ToArray();
        }
    }
}
