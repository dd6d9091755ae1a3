using System;
using System.Collections.Generic;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Data;

namespace ObdaLio.Features
{
    /// <summary>
    /// Ratios between the label states of a multiplet. Each state's isotope cluster is convolved
    /// with the label difference distribution of the other states, so all describe the same
    /// composition; the (isotope slot, scan) intensities of two states are then compared.
    /// </summary>
    public static class RatioCalculation
    {
        /// <summary>
        /// Per state, the map (isotope slot, scan) -> intensity. masses[j][i] is the neutral mass of
        /// member i of state j (null: state absent), its profile intensityProfiles[j][i] over
        /// scanIndices[j][i]; each member is spread over the masses of diffDistributions[j]
        /// (weights normalised to sum 1). Slots are whole mass steps above the lightest convolved
        /// mass, and the scans of state j are moved by offsets[j].
        /// </summary>
        public static Dictionary<Tuple<int, int>, double>[] Vectorize(double[][] masses, float[][][] intensityProfiles,
            int[][][] scanIndices, int charge, double[][][] diffDistributions, int[] offsets)
        {
            int n = masses.Length;
            double minMass = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                if (masses[j] == null)
                {
                    continue;
                }
                foreach (double m in masses[j])
                {
                    minMass = Math.Min(minMass, m + diffDistributions[j][0][0]);
                }
            }
            var result = new Dictionary<Tuple<int, int>, double>[n];
            for (int j = 0; j < n; j++)
            {
                result[j] = new Dictionary<Tuple<int, int>, double>();
                if (masses[j] == null)
                {
                    continue;
                }
                double[] dMasses = diffDistributions[j][0];
                double[] dWeights = diffDistributions[j][1];
                double wsum = ArrayUtils.Sum(dWeights);
                for (int i = 0; i < masses[j].Length; i++)
                {
                    float[] profile = intensityProfiles[j][i];
                    int[] scans = scanIndices[j][i];
                    for (int d = 0; d < dMasses.Length; d++)
                    {
                        int slot = (int)Math.Round(masses[j][i] + dMasses[d] - minMass);
                        double w = dWeights[d] / wsum;
                        for (int s = 0; s < scans.Length; s++)
                        {
                            if (profile[s] <= 0)
                            {
                                continue;
                            }
                            var key = new Tuple<int, int>(slot, scans[s] + offsets[j]);
                            result[j].TryGetValue(key, out double v);
                            result[j][key] = v + w * profile[s];
                        }
                    }
                }
            }
            return result;
        }

        public static void CalcRatiosDoublets(int[] clusterIds, double[][][] isotopeDistributions, int scanIndexOffset,
            out double ratio, out int timeShift, IPeakListLayer layer, IList<IsotopeCluster> isotopeClusters,
            double[] centerMz, bool rtShift)
        {
            StateData[] states = GetStates(clusterIds, layer, isotopeClusters, centerMz);
            ratio = CalcRatio(states, isotopeDistributions, 1, 0, scanIndexOffset, rtShift, out timeShift);
        }

        /// <summary>
        /// offsets are the scan offsets of the pairs (1,0), (2,0) and (2,1); ratios are state i
        /// over state j, NaN where a state has no cluster.
        /// </summary>
        public static void CalcRatiosTriplets(int[] clusterIds, double[][][] isotopeDistributions, IList<int> offsets,
            out double ratio10, out double ratio20, out double ratio21, out int shift10, out int shift20, out int shift21,
            IPeakListLayer layer, IList<IsotopeCluster> isotopeClusters, double[] centerMz, bool rtShift)
        {
            StateData[] states = GetStates(clusterIds, layer, isotopeClusters, centerMz);
            ratio10 = CalcRatio(states, isotopeDistributions, 1, 0, offsets[0], rtShift, out shift10);
            ratio20 = CalcRatio(states, isotopeDistributions, 2, 0, offsets[1], rtShift, out shift20);
            ratio21 = CalcRatio(states, isotopeDistributions, 2, 1, offsets[2], rtShift, out shift21);
        }

        /// <summary>
        /// Lower-triangular ratios[i][j] (state i over state j, j &lt; i) and shifts; offsets[i][j]
        /// is the scan offset of the pair, int.MaxValue when no pair was found (then 0 is used).
        /// </summary>
        public static void CalcRatiosNplets(int[] clusterIds, double[][][] isotopeDistributions, IList<int[]> offsets,
            out double[][] ratios, out int[][] shifts, IPeakListLayer layer, IList<IsotopeCluster> isotopeClusters,
            double[] centerMz, bool rtShift)
        {
            StateData[] states = GetStates(clusterIds, layer, isotopeClusters, centerMz);
            int n = clusterIds.Length;
            ratios = new double[n][];
            shifts = new int[n][];
            for (int i = 0; i < n; i++)
            {
                ratios[i] = new double[i];
                shifts[i] = new int[i];
                for (int j = 0; j < i; j++)
                {
                    int off = offsets[i] == null || offsets[i][j] == int.MaxValue ? 0 : offsets[i][j];
                    ratios[i][j] = CalcRatio(states, isotopeDistributions, i, j, off, rtShift, out shifts[i][j]);
                }
            }
        }

        /// <summary>The neutral masses, profiles and scans of the members of one state.</summary>
        internal class StateData
        {
            internal double[] masses;
            internal float[][] profiles;
            internal int[][] scans;
        }

        private static StateData[] GetStates(int[] clusterIds, IPeakListLayer layer, IList<IsotopeCluster> isotopeClusters,
            double[] centerMz)
        {
            var states = new StateData[clusterIds.Length];
            for (int j = 0; j < states.Length; j++)
            {
                if (clusterIds[j] < 0)
                {
                    continue;
                }
                IsotopeCluster c = isotopeClusters[clusterIds[j]];
                states[j] = GetState(c.Members, c.Charge, layer, centerMz);
            }
            return states;
        }

        internal static StateData GetState(IList<int> members, int charge, IPeakListLayer layer, double[] centerMz)
        {
            var s = new StateData
            {
                masses = new double[members.Count], profiles = new float[members.Count][], scans = new int[members.Count][]
            };
            for (int i = 0; i < members.Count; i++)
            {
                s.masses[i] = charge * (centerMz[members[i]] - Molecule.massProton);
                Peak p = layer.GetPeak(members[i]);
                s.profiles[i] = p.OrigIntensityProfile;
                s.scans[i] = p.ScanIndex;
            }
            return s;
        }

        /// <summary>
        /// Ratio of state i over state j: the median of the paired intensity ratios over the
        /// (isotope, scan) keys both have. With rtShift, state i's scans are shifted by the offset
        /// of the pair and its neighbours and the best correlating shift is kept; else shift 0.
        /// </summary>
        internal static double CalcRatio(StateData[] states, double[][][] distributions, int i, int j, int offset,
            bool rtShift, out int shift)
        {
            shift = 0;
            if (states[i] == null || states[j] == null)
            {
                return double.NaN;
            }
            var masses = new[] {states[j].masses, states[i].masses};
            var profiles = new[] {states[j].profiles, states[i].profiles};
            var scans = new[] {states[j].scans, states[i].scans};
            var distrs = new[] {distributions[j], distributions[i]};
            Dictionary<Tuple<int, int>, double>[] best = null;
            double bestCorr = double.MinValue;
            int from = rtShift ? offset - 1 : 0, to = rtShift ? offset + 1 : 0;
            for (int d = from; d <= to; d++)
            {
                Dictionary<Tuple<int, int>, double>[] v = Vectorize(masses, profiles, scans, 0, distrs, new[] {0, d});
                double corr = to > from ? LabelAssembly.Correlate(v[0], v[1]) : 0;
                if (best == null || corr > bestCorr)
                {
                    best = v;
                    bestCorr = corr;
                    shift = d;
                }
            }
            var logRatios = new List<double>();
            foreach (KeyValuePair<Tuple<int, int>, double> e in best[1])
            {
                if (best[0].TryGetValue(e.Key, out double denom))
                {
                    logRatios.Add(Math.Log(e.Value / denom));
                }
            }
            return logRatios.Count == 0 ? double.NaN : Math.Exp(ArrayUtils.Median(logRatios));
        }
    }
}
