using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Data;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using MsLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;

namespace ObdaLio.Features
{
    /// <summary>
    /// Groups 3D peaks into isotope clusters: peaks whose m/z spacing fits an isotope step of some
    /// charge and whose elution profiles correlate are linked, the connected components are split
    /// into charge-consistent chains, and each chain is placed on the averagine pattern.
    /// </summary>
    public static class DeIsotoping
    {
        private const double maxIsotopeGap = 1.1;
        private const int maxSplitSize = 100;
        private const double sulfurStep = (33.96786701 - Molecule.massS) / 2;

        private class Profile
        {
            internal int[] scans;
            internal float[] intensities;
        }

        /// <summary>
        /// Fills the layer's IsotopeClusters, IsotopeClusterIndices (peak -> cluster, -1 for none)
        /// and IsoClusterIdsByCharge (index charge - minCharge). Profiles are read from the peak
        /// data file at dataPath, the center times from the index file at indexPath.
        /// </summary>
        public static void FindIsotopeClusters(GroupParams param, int minCharge, IPeakListLayer layer, string dataPath,
            double tol, bool tolInPpm, string indexPath)
        {
            int n = layer.Count;
            int maxCharge = param.maxCharge;
            var clusters = new List<int[]>();
            var charges = new List<byte>();
            float[] centerTimes = null, peakIntens = null, peakMinTimes = null, peakMaxTimes = null;
            double[] peakMz = null;
            if (n > 0)
            {
                centerTimes = ReadCenterTimes(indexPath);
                peakMz = layer.CenterMz;
                peakIntens = layer.Intensities;
                peakMinTimes = layer.MinTimes;
                peakMaxTimes = layer.MaxTimes;
                int[] order = peakMz.Order();
                double[] mz = peakMz.SubArray(order);
                float[] minTimes = peakMinTimes.SubArray(order);
                float[] maxTimes = peakMaxTimes.SubArray(order);
                float[] intens = peakIntens.SubArray(order);
                long[] filePos = layer.FilePos.SubArray(order);
                var tols = new double[n];
                for (int i = 0; i < n; i++)
                {
                    tols[i] = tolInPpm ? tol * 1e-6 * mz[i] : tol;
                }
                BinaryReader reader = FileUtils.GetBinaryReader(dataPath);
                var cache = new Dictionary<int, Profile>();
                Func<int, Profile> getProfile = i =>
                {
                    if (!cache.TryGetValue(i, out Profile p))
                    {
                        reader.BaseStream.Seek(filePos[i], SeekOrigin.Begin);
                        Peak peak = new Peak(reader);
                        p = new Profile {scans = peak.ScanIndex, intensities = peak.SmoothIntensities};
                        cache.Add(i, p);
                    }
                    return p;
                };
                var nl = new NeighbourList();
                int low = 0;
                for (int i = 0; i < n; i++)
                {
                    while (mz[low] < mz[i] - maxIsotopeGap)
                    {
                        cache.Remove(low++);
                    }
                    for (int j = low; j < i; j++)
                    {
                        if (minTimes[j] > maxTimes[i] || minTimes[i] > maxTimes[j])
                        {
                            continue;
                        }
                        double t2 = tols[i] * tols[i] + tols[j] * tols[j];
                        if (!FitsMassDifference(mz[i] - mz[j], t2, minCharge, maxCharge, mz[j]))
                        {
                            continue;
                        }
                        if (Correlation(getProfile(j), getProfile(i)) >= param.isotopeTimeCorrelation)
                        {
                            nl.Add(j, i);
                        }
                    }
                }
                cache.Clear();
                var components = new List<int[]>();
                for (int i = 0; i < n; i++)
                {
                    if (!nl.IsEmptyAt(i))
                    {
                        int[] c = nl.GetClusterAt(i);
                        Array.Sort(c);
                        components.Add(c);
                    }
                }
                List<int[]> chains = SplitByCharge(components, maxSplitSize, charges, m =>
                {
                    int len = m.Length;
                    var corr = new float[len][];
                    var ps = new Profile[len];
                    for (int i = 0; i < len; i++)
                    {
                        ps[i] = getProfile(m[i]);
                        corr[i] = new float[i];
                        for (int j = 0; j < i; j++)
                        {
                            corr[i][j] = (float)Correlation(ps[i], ps[j]);
                        }
                    }
                    cache.Clear();
                    return BestChain(m, minCharge, maxCharge, param.isotopeTimeCorrelation, corr, mz, intens,
                        DorleRaConstants.isotopeValleyFactor, tols, null);
                });
                reader.Close();
                // Clusters in the m/z order of their lightest member.
                int[] byMz = chains.Select(c => c[0]).ToArray().Order();
                foreach (int k in byMz)
                {
                    clusters.Add(order.SubArray(chains[k]));
                }
                charges = charges.SubArray(byMz).ToList();
            }
            var result = new IsotopeCluster[clusters.Count];
            int[] clusterIndices = new int[n];
            for (int i = 0; i < n; i++)
            {
                clusterIndices[i] = -1;
            }
            var byCharge = new List<int>[maxCharge - minCharge + 1];
            for (int i = 0; i < byCharge.Length; i++)
            {
                byCharge[i] = new List<int>();
            }
            for (int i = 0; i < result.Length; i++)
            {
                int[] members = clusters[i];
                int charge = charges[i];
                double[] intensities = new double[members.Length];
                float rtMin = float.MaxValue, rtMax = float.MinValue, sum = 0;
                int apex = members[0];
                for (int j = 0; j < members.Length; j++)
                {
                    int k = members[j];
                    clusterIndices[k] = i;
                    intensities[j] = peakIntens[k];
                    sum += peakIntens[k];
                    rtMin = Math.Min(rtMin, peakMinTimes[k]);
                    rtMax = Math.Max(rtMax, peakMaxTimes[k]);
                    if (peakIntens[k] > peakIntens[apex])
                    {
                        apex = k;
                    }
                }
                double monoMass = charge * (peakMz[members[0]] - Molecule.massProton);
                int start = MolUtil.GetAverageIsotopePattern(monoMass, true)[1].Fit(intensities, out double _);
                result[i] = new IsotopeCluster(members, charge, start, sum, centerTimes[apex], rtMin, rtMax);
                byCharge[charge - minCharge].Add(i);
            }
            layer.IsotopeClusters = result;
            layer.IsotopeClusterIndices = clusterIndices;
            var ids = new int[byCharge.Length][];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = byCharge[i].ToArray();
            }
            layer.IsoClusterIdsByCharge = ids;
        }

        /// <summary>
        /// The last float of each index record (see WritablePeak) is the peak's center time.
        /// </summary>
        private static float[] ReadCenterTimes(string indexPath)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(indexPath);
            int n = reader.ReadInt32();
            var result = new float[n];
            for (int i = 0; i < n; i++)
            {
                reader.BaseStream.Seek(8 + 8 + 4 + 4 + 4 + 4, SeekOrigin.Current);
                result[i] = reader.ReadSingle();
            }
            reader.Close();
            return result;
        }

        /// <summary>
        /// Cosine of two intensity profiles on their common scan axis with a zero slot at each end;
        /// scans where both are zero are left out.
        /// </summary>
        private static double Correlation(Profile p1, Profile p2)
        {
            int min = Math.Min(p1.scans[0], p2.scans[0]);
            int max = Math.Max(p1.scans[p1.scans.Length - 1], p2.scans[p2.scans.Length - 1]);
            var x = new double[max - min + 3];
            var y = new double[max - min + 3];
            for (int i = 0; i < p1.scans.Length; i++)
            {
                x[p1.scans[i] - min + 1] = p1.intensities[i];
            }
            for (int i = 0; i < p2.scans.Length; i++)
            {
                y[p2.scans[i] - min + 1] = p2.intensities[i];
            }
            var keep = new List<int>();
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] > 0 || y[i] > 0 || i == 0 || i == x.Length - 1)
                {
                    keep.Add(i);
                }
            }
            return ArrayUtils.Cosine(x.SubArray(keep), y.SubArray(keep));
        }

        /// <summary>
        /// Splits each component into the longest charge-consistent chain and the rest until every
        /// chain stands alone; chains of one peak are dropped. Components above maxSize are halved
        /// first. The charge of each result goes to charges.
        /// </summary>
        internal static List<int[]> SplitByCharge(IEnumerable<int[]> components, int maxSize, List<byte> charges,
            Func<int[], Tuple<int[], int>> bestChain)
        {
            var result = new List<int[]>();
            var todo = new Stack<int[]>(components);
            while (todo.Count > 0)
            {
                int[] m = todo.Pop();
                if (m.Length < 2)
                {
                    continue;
                }
                if (m.Length > maxSize)
                {
                    todo.Push(m.SubArray(m.Length / 2, m.Length));
                    todo.Push(m.SubArray(m.Length / 2));
                    continue;
                }
                Tuple<int[], int> best = bestChain(m);
                int[] chain = best.Item1.UniqueValues();
                if (chain.Length < 2)
                {
                    continue;
                }
                result.Add(m.SubArray(chain));
                charges.Add((byte)best.Item2);
                if (chain.Length < m.Length)
                {
                    todo.Push(m.SubArray(chain.Complement(m.Length)));
                }
            }
            return result;
        }

        /// <summary>
        /// The longest chain over all charges (highest first) and start peaks; with fitThreshold
        /// given, only chains whose averagine fit reaches it count.
        /// </summary>
        internal static Tuple<int[], int> BestChain(int[] m, int minCharge, int maxCharge, double corrThreshold,
            float[][] corr, IList<double> allMz, IList<float> allIntens, double valleyFactor, IList<double> allTols,
            double? fitThreshold)
        {
            double[] mz = allMz.SubArray(m);
            float[] intens = allIntens.SubArray(m);
            double[] tols = allTols.SubArray(m);
            int[] best = new int[0];
            int bestCharge = 0;
            for (int charge = maxCharge; charge >= minCharge; charge--)
            {
                for (int i = 0; i < m.Length; i++)
                {
                    int[] chain = GetMatches(charge, i, corrThreshold, corr, mz, intens, valleyFactor, tols);
                    if (chain.Length <= best.Length)
                    {
                        continue;
                    }
                    if (fitThreshold.HasValue)
                    {
                        double[] w = new double[chain.Length];
                        for (int j = 0; j < w.Length; j++)
                        {
                            w[j] = intens[chain[j]];
                        }
                        double monoMass = charge * (mz[chain[0]] - Molecule.massProton);
                        MolUtil.GetAverageIsotopePattern(monoMass, true)[1].Fit(w, out double score);
                        if (!(score >= fitThreshold.Value))
                        {
                            continue;
                        }
                    }
                    best = chain;
                    bestCharge = charge;
                }
            }
            return new Tuple<int[], int>(best, bestCharge);
        }

        /// <summary>
        /// True if dm fits the isotope spacing of a charge in minCharge..maxCharge within the
        /// squared tolerance; mass is the m/z of the lighter peak. sulfur allows the 34S steps.
        /// </summary>
        public static bool FitsMassDifference(double dm, double tolSquared, int minCharge, int maxCharge, double mass, bool sulfur = true)
        {
            // Only the charges whose step is nearest to dm can fit.
            int z = (int)Math.Round(Molecule.c13C12Diff / dm);
            for (int charge = Math.Max(minCharge, z - 1); charge <= Math.Min(maxCharge, z + 1); charge++)
            {
                double dev = SpacingDeviation(dm, charge, mass, sulfur);
                if (dev * dev <= tolSquared)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distance of dm from the isotope steps possible at this charge: from half the 34S-32S
        /// difference (34S pulls the higher steps of sulfur-containing peptides down towards it)
        /// up to the larger of the averagine spacing of the mass and the 13C-12C difference. Without
        /// sulfur (MS/MS spectra: no elution profiles to tell a 34S step from the 15N step between
        /// two reporter ions) the lower end is the smaller of the latter two.
        /// </summary>
        private static double SpacingDeviation(double dm, int charge, double mz, bool sulfur)
        {
            double mass = Math.Round(charge * (mz - Molecule.massProton) / 100) * 100;
            double s1 = MolUtil.GetAverageDifferenceToMonoisotope(mass, 1) / charge;
            double s2 = Molecule.c13C12Diff / charge;
            double lo = Math.Min(sulfur ? sulfurStep / charge : s2, Math.Min(s1, s2)), hi = Math.Max(s1, s2);
            return dm < lo ? lo - dm : dm > hi ? dm - hi : 0;
        }

        /// <summary>
        /// Positions (ascending) of the isotope chain of the given charge through startInd: from
        /// the start, the closest peak one isotope step away that correlates with the current one
        /// (lowerTriangularCorrelation[i][j], j &lt; i) is added in both directions; the chain is
        /// then cut at the first intensity valley deeper than valleyFactor.
        /// </summary>
        public static int[] GetMatches(int charge, int startInd, double corrThreshold, float[][] lowerTriangularCorrelation,
            double[] mz, float[] intens, double valleyFactor, double tol, bool tolInPpm)
        {
            var tols = new double[mz.Length];
            for (int i = 0; i < mz.Length; i++)
            {
                tols[i] = tolInPpm ? tol * 1e-6 * mz[i] : tol;
            }
            return GetMatches(charge, startInd, corrThreshold, lowerTriangularCorrelation, mz, intens, valleyFactor, tols);
        }

        private static int[] GetMatches(int charge, int startInd, double corrThreshold, float[][] corr, double[] mz,
            float[] intens, double valleyFactor, double[] tols)
        {
            var chain = new List<int> {startInd};
            double maxStep = Molecule.c13C12Diff / charge;
            for (int dir = -1; dir <= 1; dir += 2)
            {
                int cur = startInd;
                while (true)
                {
                    int next = -1;
                    double bestDev = double.MaxValue;
                    for (int k = cur + dir; k >= 0 && k < mz.Length; k += dir)
                    {
                        double dm = dir * (mz[k] - mz[cur]);
                        double t = Math.Sqrt(tols[k] * tols[k] + tols[cur] * tols[cur]);
                        if (dm > maxStep + t)
                        {
                            break;
                        }
                        double dev = SpacingDeviation(dm, charge, Math.Min(mz[k], mz[cur]), corr != null);
                        if (dev > t || dev >= bestDev)
                        {
                            continue;
                        }
                        if (corr != null && (k > cur ? corr[k][cur] : corr[cur][k]) < corrThreshold)
                        {
                            continue;
                        }
                        bestDev = dev;
                        next = k;
                    }
                    if (next < 0)
                    {
                        break;
                    }
                    if (dir < 0)
                    {
                        chain.Insert(0, next);
                    }
                    else
                    {
                        chain.Add(next);
                    }
                    cur = next;
                }
            }
            // Cut at valleys: after a decline, a rise above valleyFactor times the minimum starts
            // a new pattern; the minimum stays with the left part.
            int segStart = 0, segEnd = chain.Count;
            bool falling = false;
            double vmin = 0;
            int vpos = 0;
            for (int k = 1; k < chain.Count; k++)
            {
                double v = intens[chain[k]];
                if (!falling)
                {
                    if (v < intens[chain[k - 1]])
                    {
                        falling = true;
                        vmin = v;
                        vpos = k;
                    }
                }
                else if (v < vmin)
                {
                    vmin = v;
                    vpos = k;
                }
                else if (v > valleyFactor * vmin)
                {
                    if (chain[vpos] >= startInd)
                    {
                        segEnd = vpos + 1;
                        break;
                    }
                    segStart = vpos + 1;
                    falling = false;
                    k = vpos + 1;
                }
            }
            return chain.GetRange(segStart, segEnd - segStart).ToArray();
        }
    }
}
