using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.Num;
using ObdaLio.Basic;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Data;
using ObdaLio.Search;
using MsLib.Data.ModPep;
using MsLib.Filenames;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using ObdaLio.Features;
using MsLib.Data.Peptide;
using MsLib.Annot;
using MsLib.Data.Protein;

namespace ObdaLio.Dependent
{
    /// <summary>
    /// Holds no mutable fields; data passes between steps only through the run tables and method
    /// arguments.
    /// </summary>
    public static class DependentSearch
    {
        #region Re-calculate cluster properties
        /// <summary>
        /// Absolute tolerance on a cluster mean, used by IsMatch when a known composition defines
        /// no mass window; e.g. a composition of mass 10.0000 then matches means strictly between
        /// 9.9971 and 10.0029.
        /// </summary>
        const double massMatchTol = 0.0029;
        /// <summary>
        /// Reads the parameter file, then renumbers and re-describes the existing clusters across
        /// every run listed in it; the cluster count that ReCalculateClusterProperties returns is
        /// not used here.
        /// </summary>
        internal static void DependentCalculation(string mqparFile, int nThreads)
        {
            DorleRaParams para = DorleRaParams.Read(mqparFile);
            ReCalculateClusterProperties(para.FilePaths, nThreads);
        }
        /// <summary>
        /// Builds and applies the model twice, first for multiplet rows and then for isotope rows,
        /// so each table type gets its own model from the rows of all runs.
        /// </summary>
        internal static void CalcPep(string mqparFile, int nThreads)
        {
            DorleRaParams para = DorleRaParams.Read(mqparFile);
            CalcPep(para.FilePaths, false, nThreads);
            CalcPep(para.FilePaths, true, nThreads);
        }
        /// <summary>
        /// Checks one run, chosen by its position in FilePaths, for both its multiplet and its
        /// isotope table, each read and written separately.
        /// </summary>
        internal static void IncompletePeptides(string mqparFile, int index)
        {
            DorleRaParams para = DorleRaParams.Read(mqparFile);
            IncompletePeptides(false, para.dependentPeptideMassBin, para, index);
            IncompletePeptides(true, para.dependentPeptideMassBin, para, index);
        }
        /// <summary>
        /// Pools the rows of all runs by their current cluster index, computes each cluster's mean
        /// and spread of mass differences, and writes these back with new indices; returns the
        /// number of clusters. Both passes read the same files, so every index met in the second
        /// pass was collected in the first.
        /// </summary>
        private static int ReCalculateClusterProperties(IList<string> rawFiles, int nThreads)
        {
            int i;
            // One dictionary per file, each filled by a single thread, so the parallel pass needs
            // no locks.
            Dictionary<int, MassCluster2>[] clusterMap1 = new Dictionary<int, MassCluster2>[rawFiles.Count];
            for (i = 0; i < rawFiles.Count; i++)
                clusterMap1[i] = new Dictionary<int, MassCluster2>();
            new ThreadDistributor(nThreads, rawFiles.Count, delegate(int j) { ReCalculateClusterProperties1(rawFiles[j], clusterMap1[j]); })
                .Start();
            Dictionary<int, MassCluster2> clusterMap = new Dictionary<int, MassCluster2>();
            for (i = 0; i < rawFiles.Count; i++)
            {
                // The first file to hold a key supplies the shared MassCluster2; entries of later
                // files with the same key are passed to its Add.
                foreach (KeyValuePair<int, MassCluster2> pair in clusterMap1[i])
                {
                    if (!clusterMap.ContainsKey(pair.Key))
                        clusterMap.Add(pair.Key, pair.Value);
                    else
                        clusterMap[pair.Key].Add(pair.Value);
                }
            }
            // Sorting the old indices lets the second pass find each one by binary search, and its
            // position in this array becomes the new cluster index; e.g. old indices 7, 3 and 12
            // become 1, 0 and 2.
            int[] oldClusterIndices = ArrayUtils.GetKeys(clusterMap);
            Array.Sort(oldClusterIndices);
            double[] means = new double[oldClusterIndices.Length];
            double[] sdevs = new double[oldClusterIndices.Length];
            for (i = 0; i < means.Length; i++)
            {
                double[] masses = clusterMap[oldClusterIndices[i]].GetMasses();
                int count = clusterMap[oldClusterIndices[i]].Count;

                means[i] = ArrayUtils.Mean(masses);
                // Population standard deviation, dividing by the number of masses rather than one
                // less; a single-row cluster gets NaN. E.g. masses 1.0 and 1.2 give mean 1.1 and
                // spread 0.1.
                if (count > 1)
                {
                    foreach (var t in masses)
                    {
                        double d = t - means[i];
                        sdevs[i] += d * d;
                    }
                    sdevs[i] /= masses.Length;
                    sdevs[i] = Math.Sqrt(sdevs[i]);
                }
                else
                    sdevs[i] = Double.NaN;
            }
            // Second pass writes the new index, the mean, the spread and the pooled total and
            // decoy counts onto every row of every run.
            new ThreadDistributor(nThreads, rawFiles.Count, delegate(int j) { ReCalculateClusterProperties2(rawFiles[j], clusterMap, oldClusterIndices, means, sdevs); })
                .Start();
            return oldClusterIndices.Length;
        }
        /// <summary>
        /// First pass for one run: adds every multiplet row, then every isotope row, to the
        /// MassCluster2 of its current cluster index, creating that entry on first sight.
        /// </summary>
        private static void ReCalculateClusterProperties1(string rawFile, IDictionary<int, MassCluster2> clusterMap1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multi = layer.MultiDpi;
            DependentIdentifications iso = layer.IsoDpi;

            int count = multi.Count;
            for (int i = 0; i < count; i++)
            {
                double massDiff = multi.GetMassDifference(i);
                bool decoy = multi.GetDecoy(i);
                int c = multi.GetClusterIndex(i);
                if (!clusterMap1.ContainsKey(c)) clusterMap1.Add(c, new MassCluster2());
                clusterMap1[c].Add(massDiff, decoy);
            }
            count = iso.Count;
            for (int i = 0; i < count; i++)
            {
                double massDiff = iso.GetMassDifference(i);
                bool decoy = iso.GetDecoy(i);
                int c = iso.GetClusterIndex(i);
                if (!clusterMap1.ContainsKey(c)) clusterMap1.Add(c, new MassCluster2());
                clusterMap1[c].Add(massDiff, decoy);
            }
            layer.Dispose();
        }
        /// <summary>
        /// Second pass for one run: looks up each row's old cluster index in the pooled map and in
        /// the sorted index array, updates the row, and writes both tables. A row whose index was
        /// not seen in the first pass would throw at the dictionary lookup.
        /// </summary>
        private static void ReCalculateClusterProperties2(string rawFile,
            IDictionary<int, MassCluster2> clusterMap, int[] oldClusterIndices, IList<double> means, IList<double> sdevs)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multi = layer.MultiDpi;
            DependentIdentifications iso = layer.IsoDpi;
            int count = multi.Count;
            for (int i = 0; i < count; i++)
            {
                int c = multi.GetClusterIndex(i);
                MassCluster2 clust = clusterMap[c];
                int index = Array.BinarySearch(oldClusterIndices, c);
                multi.UpdateClusterInfo(i, index, means[index], sdevs[index], clust.Count, clust.DecoyCount);
            }
            multi.Write();
            count = iso.Count;
            for (int i = 0; i < count; i++)
            {
                int c = iso.GetClusterIndex(i);
                MassCluster2 clust = clusterMap[c];
                int index = Array.BinarySearch(oldClusterIndices, c);
                iso.UpdateClusterInfo(i, index, means[index], sdevs[index], clust.Count, clust.DecoyCount);
            }
            iso.Write();
            layer.Dispose();
        }
        /// <summary>
        /// Gives a diffuse label to means that lie strictly within 0.3 of an integer from 1 to 7,
        /// and null otherwise; e.g. 3.25 gives Diffuse:3, while 3.5, 3.3 and any negative mean give
        /// null. CalcMassHistogram uses it only when no known composition matches.
        /// </summary>
        private static string GetSpecialName(double d)
        {
            if (d > 0.7 && d < 1.3) return "Diffuse:2";
            else if (d > 1.7 && d < 2.3) return "Diffuse:2";
            else if (d > 2.7 && d < 3.3) return "Diffuse:3";
            else if (d > 3.7 && d < 4.3) return "Diffuse:4";
            else if (d > 4.7 && d < 5.3) return "Diffuse:5";
            else if (d > 5.7 && d < 6.3) return "Diffuse:6";
            else if (d > 6.7 && d < 7.3) return "Diffuse:7";
            else return null;
        }
        /// <summary>
        /// A composition with a mass window (WindowMin not NaN) matches only means strictly inside
        /// that window; otherwise the mean must lie within massMatchTol of knownMass.
        /// </summary>
        private static bool IsMatch(DependentComposition knownMod, double knownMass, double mean)
        {
            if (!Double.IsNaN(knownMod.WindowMin)) return mean > knownMod.WindowMin && mean < knownMod.WindowMax;
            else return Math.Abs(knownMass - mean) < massMatchTol;
        }
        #endregion

        #region Re-cluster
        /// <summary>
        /// Sorts the mass differences ascending and starts one cluster per value, each remembering
        /// its original position so that members map back to rows; Split and MergeClustersImpl rely
        /// on this sorted order.
        /// </summary>
        private static MassCluster[] Clustering(IList<double> massDiffs, double massBinSize, int nthreads)
        {
            int[] order = ArrayUtils.Order(massDiffs);
            int n = order.Length;
            MassCluster[] clusters = new MassCluster[n];
            for (int i = 0; i < n; i++) clusters[i] = new MassCluster(massDiffs[order[i]], order[i]);
            return MergeClusters(clusters, massBinSize, nthreads);
        }
        /// <summary>
        /// Cuts the sorted clusters into groups at gaps wider than massBinSize and merges each
        /// group on its own thread; each thread writes only its own slot of splits, and Concat
        /// keeps the groups in ascending mass order. Members of different groups are never merged,
        /// even where a special tolerance or composition window is wider than the gap.
        /// </summary>
        private static MassCluster[] MergeClusters(IList<MassCluster> clusters, double massBinSize, int nThreads)
        {
            MassCluster[][] splits = Split(clusters, massBinSize);
            new ThreadDistributor(nThreads, splits.Length,
                delegate(int i) { splits[i] = MergeClustersImpl(splits[i], massBinSize); })
                .Start();
            return ArrayUtils.Concat(splits);
        }
        /// <summary>
        /// Starts a new group whenever the next mass exceeds the last mass of the current group by
        /// more than massBinSize, so a chain of small steps stays in one group however wide it
        /// gets. E.g. bin 0.01 and masses 1.000, 1.005, 1.020, 1.025 give groups {1.000, 1.005} and
        /// {1.020, 1.025}. Each returned group has at least one member, and an empty input gives no
        /// groups.
        /// </summary>
        private static MassCluster[][] Split(IList<MassCluster> clusters, double massBinSize)
        {
            if (clusters.Count == 0) return new MassCluster[0][];
            List<MassCluster[]> ret = new List<MassCluster[]>();
            List<MassCluster> curr = new List<MassCluster>() { clusters[0] };
            for (int i = 1; i < clusters.Count; i++)
            {
                if (clusters[i].MassDiff > (curr[curr.Count - 1].MassDiff + massBinSize))
                {
                    ret.Add(curr.ToArray());
                    curr.Clear();
                }
                curr.Add(clusters[i]);
            }
            ret.Add(curr.ToArray());
            return ret.ToArray();
        }
        /// <summary>
        /// Agglomerative merge within one group: each round scans neighbouring live clusters from
        /// left to right and merges one pair, and a null slot marks a cluster that has been
        /// absorbed. At most n - 1 rounds run, and a round that finds no pair ends the loop.
        /// </summary>
        private static MassCluster[] MergeClustersImpl(MassCluster[] clusters, double massBinSize)
        {
            int n = clusters.Length;
            for (int p = 0; p < n - 1; p++)
            {
                // Skips to the first live cluster; a merge always keeps the left partner, so the
                // first live slot is never nulled.
                int i = 0;
                while (clusters[i] == null) i++;

                int bestClust1 = -1;
                int bestClust2 = -1;
                double bestDiff = Double.MaxValue;
                bool found = false;
                bool found2 = false;
                while (true)
                {
                    // j becomes the next live cluster after i; found marks that none is left,
                    // which ends the scan.
                    int j = i + 1;
                    if (j == n) break;
                    while (clusters[j] == null)
                    {
                        j++;
                        if (j == n)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found) break;

                    double m1 = clusters[i].MassDiff;
                    double m2 = clusters[j].MassDiff;

                    // If both masses fall in the same composition window, this pair is merged at
                    // once and replaces any gap-based choice made earlier in the scan.
                    if (FitsMinMax(m1, m2))
                    {
                        bestClust1 = i;
                        bestClust2 = j;
                        found2 = true;
                        break;
                    }
                    // Otherwise the pair competes on its gap, and the smallest gap strictly below
                    // the tolerance wins. E.g. bin 0.01 with no special mass or window involved
                    // and masses 1.000, 1.003, 1.010: gaps 0.003 and 0.007 both qualify, and 1.000
                    // merges with 1.003.
                    double diff = m2 - m1;
                    double tol = GetTolerance(m1, m2, massBinSize);
                    if (diff < bestDiff && diff < tol)
                    {
                        bestDiff = diff;
                        bestClust1 = i;
                        bestClust2 = j;
                        found2 = true;
                    }
                    i = j;
                }
                // The right cluster is folded into the left one and its slot is set to null, so
                // later scans skip it.
                if (found2)
                {
                    clusters[bestClust1].Merge(clusters[bestClust2]);
                    clusters[bestClust2] = null;
                }
                else
                    break;
            }
            // Keeps the live clusters and drops any whose mass difference is Double.MaxValue, the
            // value that CalcMassHistogram1 gives placeholder rows; the result stays in position
            // order.
            List<int> which = new List<int>();
            for (int i = 0; i < clusters.Length; i++)
                if (clusters[i] != null && clusters[i].MassDiff != Double.MaxValue) which.Add(i);
            clusters = ArrayUtils.SubArray(clusters, which.ToArray());
            return clusters;
        }
        /// <summary>
        /// True only when m1 lies in a composition's min-max window and m2 lies in that same
        /// window, bounds included.
        /// </summary>
        private static bool FitsMinMax(double m1, double m2)
        {
            int minmaxInd = GetMinMaxIndex(m1);
            if (minmaxInd < 0) return false;
            return m2 >= DependentCompositions.minMasses[minmaxInd] && m2 <= DependentCompositions.maxMasses[minmaxInd];
        }
        /// <summary>
        /// Takes the window that FloorIndex picks from minMasses for m1 and accepts it only if m1
        /// is also at most that window's maximum; otherwise returns -1.
        /// </summary>
        private static int GetMinMaxIndex(double m1)
        {
            int minmaxInd = ArrayUtils.FloorIndex(DependentCompositions.minMasses, m1);
            if (minmaxInd < 0) return -1;
            if (m1 <= DependentCompositions.maxMasses[minmaxInd]) return minmaxInd;
            return -1;
        }
        /// <summary>
        /// Returns the tolerance of the first special mass, in array order, that lies within its
        /// own tolerance of either mass, and massBinSize if none does; a special tolerance can be
        /// wider or narrower than the bin.
        /// </summary>
        private static double GetTolerance(double d1, double d2, double massBinSize)
        {
            for (int i = 0; i < DependentCompositions.specialMasses.Length; i++)
            {
                double sm = DependentCompositions.specialMasses[i];
                if (Math.Abs(sm - d1) < DependentCompositions.specialTols[i]) return DependentCompositions.specialTols[i];
                if (Math.Abs(sm - d2) < DependentCompositions.specialTols[i]) return DependentCompositions.specialTols[i];
            }
            return massBinSize;
        }
        /// <summary>
        /// Clusters the mass differences of the dependent peptides of all runs and gives every row
        /// its cluster with the cluster's mean, spread, forward and reverse counts and known name.
        /// </summary>
        internal static void CalcMassHistogram(string mqparFile, int nThreads)
        {
            DorleRaParams para = DorleRaParams.Read(mqparFile);
            IList<string> rawFiles = para.FilePaths;
            // One list per file for each quantity; each thread fills only its own file's lists.
            List<int>[] pos1 = rawFiles.Select(f => new List<int>()).ToArray();
            List<double>[] massDiffs1 = rawFiles.Select(f => new List<double>()).ToArray();
            List<bool>[] decoy1 = rawFiles.Select(f => new List<bool>()).ToArray();
            List<string>[] baseSequence1 = rawFiles.Select(f => new List<string>()).ToArray();
            new ThreadDistributor(nThreads, rawFiles.Count,
                delegate(int j) { CalcMassHistogram1(rawFiles[j], pos1[j], massDiffs1[j], decoy1[j], baseSequence1[j]); }).Start();
            // Block starts: the multiplet block of file i at 2i, its isotope block at 2i + 1.
            List<int> pos = new List<int>();
            // Turns the block sizes into block starts in file order. E.g. sizes 3, 1, 2, 4 (file 0
            // multiplet and isotope, then file 1) give starts 0, 3, 4, 6. Every size is at least 1
            // because an empty table gets a placeholder row, so the starts rise strictly and each
            // flat index falls in exactly one block.
            int start = 0;
            foreach (int count in pos1.SelectMany(p => p))
            {
                pos.Add(start);
                start += count;
            }
            // Flattened in the same file-then-table order as pos, so a cluster member k is a row
            // of the block whose start is the last one not above k.
            double[] massDiffs = massDiffs1.SelectMany(x => x).ToArray();
            bool[] decoy = decoy1.SelectMany(x => x).ToArray();
            // Members of the returned clusters are flat row indices, and the position j of a
            // cluster in this array becomes its new cluster index.
            MassCluster[] clusters = Clustering(massDiffs, para.dependentPeptideMassBin, nThreads);
            double[] mean = new double[clusters.Length];
            double[] err = new double[clusters.Length];
            int[] forwardCount = new int[clusters.Length];
            int[] reverseCount = new int[clusters.Length];
            string[] modName = new string[clusters.Length];
            for (int j = 0; j < clusters.Length; j++)
            {
                // For each cluster: mean and population spread of the member masses (NaN for a
                // single member), reverse and forward counts from the decoy flags, and a name.
                // E.g. members 2.0 and 2.2 give mean 2.1 and spread 0.1.
                double[] x = clusters[j].Members.Select(k => massDiffs[k]).ToArray();
                double m = mean[j] = x.Average();
                err[j] = x.Length > 1 ? Math.Sqrt(x.Select(v => (v - m) * (v - m)).Average()) : Double.NaN;
                reverseCount[j] = clusters[j].Members.Count(k => decoy[k]);
                forwardCount[j] = x.Length - reverseCount[j];
                // The first composition in list order that matches the mean names the cluster;
                // failing that, GetSpecialName decides, and the name can remain null.
                DependentComposition known = DependentCompositions.compositions.FirstOrDefault(c => IsMatch(c, c.Mass, m));
                modName[j] = known != null ? known.Name : GetSpecialName(m);
            }
            // Each file's thread writes only its own rows but scans every cluster to find them.
            new ThreadDistributor(nThreads, rawFiles.Count,
                delegate(int i) { CalcMassHistogram2(i, rawFiles[i], clusters, pos, mean, err, forwardCount, reverseCount, modName); }).Start();
        }
        /// <summary>
        /// Writes cluster data onto the rows of run i and saves both tables. With starts 0, 3, 4,
        /// 6, member 5 falls in block 2, which is row 1 of file 1's multiplet table; block 3 would
        /// be its isotope table. Placeholder rows never arrive here because MergeClustersImpl drops
        /// them.
        /// </summary>
        private static void CalcMassHistogram2(int i, string rawFile,
            IList<MassCluster> clusters, List<int> pos, IList<double> mean, IList<double> err,
            IList<int> forwardCount, IList<int> reverseCount, IList<string> modName)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multi = layer.MultiDpi;
            DependentIdentifications iso = layer.IsoDpi;

            for (int j = 0; j < clusters.Count; j++)
            {
                foreach (int k in clusters[j].Members)
                {
                    int ind = ArrayUtils.FloorIndex(pos, k);
                    int ind2 = ind / 2;
                    if (ind2 != i) continue;
                    int ind3 = k - pos[ind];

                    if (ind % 2 == 0)
                        multi.SetClusterInfo(ind3, j, mean[j], err[j], forwardCount[j], reverseCount[j], modName[j]);
                    else
                        iso.SetClusterInfo(ind3, j, mean[j], err[j], forwardCount[j], reverseCount[j], modName[j]);
                }
            }
            multi.Write();
            iso.Write();
            layer.Dispose();
        }
        /// <summary>
        /// Appends one run's rows to the per-file lists, the multiplet table first and then the
        /// isotope table, and records each table's size in pos1. An empty table records size 1 and
        /// one placeholder row (mass Double.MaxValue, decoy, empty sequence), which keeps the block
        /// starts distinct and the flat indices aligned.
        /// </summary>
        private static void CalcMassHistogram1(string rawFile, ICollection<int> pos1, ICollection<double> massDiffs1,
            ICollection<bool> decoy1, ICollection<string> baseSequence1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multi = layer.MultiDpi;
            DependentIdentifications iso = layer.IsoDpi;

            int count = multi.Count;
            pos1.Add(count > 0 ? count : 1);
            for (int j = 0; j < count; j++)
            {
                massDiffs1.Add(multi.GetMassDifference(j));
                decoy1.Add(multi.GetDecoy(j));
                baseSequence1.Add(multi.GetBaseSequence(j));
            }
            if (count == 0)
            {
                massDiffs1.Add(Double.MaxValue);
                decoy1.Add(true);
                baseSequence1.Add("");
            }
            count = iso.Count;
            pos1.Add(count > 0 ? count : 1);
            for (int j = 0; j < count; j++)
            {
                massDiffs1.Add(iso.GetMassDifference(j));
                decoy1.Add(iso.GetDecoy(j));
                baseSequence1.Add(iso.GetBaseSequence(j));
            }
            if (count == 0)
            {
                massDiffs1.Add(Double.MaxValue);
                decoy1.Add(true);
                baseSequence1.Add("");
            }
            layer.Dispose();
        }
        #endregion

        #region Filtering FDR
        /// <summary>
        /// Pools the target flags and PEP values of every row of every run, finds the largest PEP
        /// at which the running decoy-to-target ratio stays within the FDR threshold, and has each
        /// run filter by that PEP.
        /// </summary>
        internal static void CalcAndFilterFdr(string mqparFile, int nThreads)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IList<string> rawFiles = mqpar.FilePaths;
            double fdrThreshold = mqpar.dependentPeptideFdr;
            List<bool>[] correct1 = new List<bool>[rawFiles.Count];
            List<double>[] pep1 = new List<double>[rawFiles.Count];
            for (int i = 0; i < rawFiles.Count; i++)
            {
                correct1[i] = new List<bool>();
                pep1[i] = new List<double>();
            }
            new ThreadDistributor(nThreads, rawFiles.Count,
                delegate(int i) { CalcAndFilterFdr1(rawFiles[i], correct1[i], pep1[i]); })
                .Start();

            List<bool> correct = new List<bool>();
            List<double> pep = new List<double>();
            for (int i = 0; i < rawFiles.Count; i++)
            {
                correct.AddRange(correct1[i]);
                pep.AddRange(pep1[i]);
            }
            // Rows are sorted by ascending PEP, and the target flags are reordered the same way so
            // both arrays stay aligned.
            double[] pep2 = pep.ToArray();
            int[] order = ArrayUtils.Order(pep2);
            pep2 = ArrayUtils.SubArray(pep2, order);
            bool[] corr = ArrayUtils.SubArray(correct.ToArray(), order);

            // Walks down the sorted list counting decoys; m is the number of targets among the
            // first i + 1 rows, so fdr is decoys over targets and becomes infinite while only
            // decoys have been seen.
            int falsePos = 0;
            List<double> allowedPeps = new List<double>();
            for (int i = 0; i < pep2.Length; i++)
            {
                if (!corr[i]) falsePos++;
                double m = 1 + i - falsePos; //+1: avoid 0
                double fdr = (double)falsePos / m;
                // A row is allowed whenever its own running FDR passes, even after earlier rows
                // failed. E.g. threshold 0.4 and flags target, target, decoy, target give 0, 0,
                // 0.5 and 0.33, so rows 0, 1 and 3 pass and the cutoff is the PEP of row 3.
                if (fdr <= fdrThreshold)
                    allowedPeps.Add(pep2[i]);
            }
            // The cutoff is the largest allowed PEP, not the end of an unbroken run of passing
            // rows.
            double pepThreshold = ArrayUtils.Max(allowedPeps.ToArray());
            new ThreadDistributor(nThreads, rawFiles.Count,
                delegate(int i) { CalcAndFilterFdr2(rawFiles[i], fdrThreshold, pepThreshold); })
                .Start();
        }
        /// <summary>
        /// A threshold of 1 or more leaves both tables unfiltered; the isotope table also goes
        /// through LimitPep in every case before both tables are saved.
        /// </summary>
        private static void CalcAndFilterFdr2(string rawFile, double fdrThreshold, double pepThreshold)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multi = layer.MultiDpi;
            DependentIdentifications iso = layer.IsoDpi;
            if (fdrThreshold < 1)
                multi.FilterPep(pepThreshold);
            multi.Write();
            if (fdrThreshold < 1)
                iso.FilterPep(pepThreshold);
            iso.LimitPep();
            iso.Write();
            layer.Dispose();
        }
        /// <summary>
        /// Records whether each row is a target and what its PEP is, multiplet rows first and then
        /// isotope rows, appending to both lists in step so index j names the same row in each.
        /// </summary>
        private static void CalcAndFilterFdr1(string rawFile, ICollection<bool> correct1, ICollection<double> pep1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multi = layer.MultiDpi;
            DependentIdentifications iso = layer.IsoDpi;
            int count = multi.Count;
            for (int j = 0; j < count; j++)
            {
                correct1.Add(!multi.GetDecoy(j));
                pep1.Add(multi.GetPep(j));
            }
            count = iso.Count;
            for (int j = 0; j < count; j++)
            {
                correct1.Add(!iso.GetDecoy(j));
                pep1.Add(iso.GetPep(j));
            }
            layer.Dispose();
        }
        #endregion

        #region Incomplete peptides
        /// <summary>
        /// Runs CheckPeptideLengthChange on the rows of one table of one run and saves the table.
        /// </summary>
        private static void IncompletePeptides(bool iso, double dpiMassBin, DorleRaParams mqpar, int index)
        {
            RunLayer layer = new Run(mqpar.FilePaths[index]).GetPosLayer();
            DependentIdentifications dpi = iso ? layer.IsoDpi : layer.MultiDpi;
            int count = dpi.Count;
            ProteinSet proteinSet = mqpar.GetProteinSet();
            for (int i = 0; i < count; i++)
            {
                // Rows whose mass difference is below 57 in absolute value are left as they are;
                // e.g. -30 is skipped, while -120 and 120 are checked.
                if (Math.Abs(dpi.GetMassDifference(i)) < 57) continue;
                dpi.CheckPeptideLengthChange(i, mqpar.GetGroupParamsForFile(index), dpiMassBin, proteinSet, mqpar);
            }
            dpi.Write();
            layer.Dispose();
        }
        #endregion

        #region Better FDR estimation with bimodal distribution
        //https://www.ncbi.nlm.nih.gov/pubmed/28018978
        private static void CalcPep(IList<string> rawFiles, bool iso, int nThreads)
        {
            int i;
            // One set of lists per file, so each thread appends only to its own; concatenation in
            // file order below keeps the three lists aligned row by row.
            List<bool>[] correctMod1 = new List<bool>[rawFiles.Count];
            List<double>[] scoresMod1 = new List<double>[rawFiles.Count];
            List<double>[] clusterSizeMod1 = new List<double>[rawFiles.Count];
            for (i = 0; i < rawFiles.Count; i++)
            {
                correctMod1[i] = new List<bool>();
                scoresMod1[i] = new List<double>();
                clusterSizeMod1[i] = new List<double>();
            }
            new ThreadDistributor(nThreads, rawFiles.Count,
                delegate(int j) { CalcPep1(rawFiles[j], iso, correctMod1[j], scoresMod1[j], clusterSizeMod1[j]); })
                .Start();

            List<bool> correct = new List<bool>();
            List<double> scores = new List<double>();
            List<double> clusterSize = new List<double>();
            for (i = 0; i < rawFiles.Count; i++)
            {
                correct.AddRange(correctMod1[i]);
                scores.AddRange(scoresMod1[i]);
                clusterSize.AddRange(clusterSizeMod1[i]);
            }
            // The two-dimensional model over score and log cluster size is built only when rows of
            // both classes exist; it is dropped again if not valid, and CalcPep2 then receives
            // null.
            BayesianInversion2D biMod = null;
            if (correct.Count > 0 && !MissingSupport(correct))
                biMod = new BayesianInversion2D(scores, clusterSize, correct, nThreads);
            if (biMod != null && !biMod.IsValid()) biMod = null;
            // The single model built from all runs is applied to each run's table of the same
            // type.
            new ThreadDistributor(nThreads, rawFiles.Count,
                delegate(int j) { CalcPep2(rawFiles[j], iso, biMod); })
                .Start();
        }
        /// <summary>
        /// Applies the model to one table of one run and saves the table.
        /// </summary>
        private static void CalcPep2(string rawFile, bool iso, BayesianInversion2D biMod)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications dpi = iso ? layer.IsoDpi : layer.MultiDpi;
            dpi.CalcPep(biMod);
            dpi.Write();
            layer.Dispose();
        }
        /// <summary>
        /// Collects, for each row of one table, its target flag, its score and the natural log of
        /// its total cluster size (a cluster of 20 rows gives about 3.0); these are the inputs of
        /// the model.
        /// </summary>
        private static void CalcPep1(string rawFile, bool iso, ICollection<bool> correctMod1,
            ICollection<double> scoresMod1, ICollection<double> clusterSizeMod1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications dpi = iso ? layer.IsoDpi : layer.MultiDpi;
            int n = dpi.Count;
            for (int i = 0; i < n; i++)
            {
                correctMod1.Add(!dpi.GetDecoy(i));
                scoresMod1.Add(dpi.GetScore(i));

                clusterSizeMod1.Add(Math.Log(dpi.GetTotalClusterSize(i)));
            }
            layer.Dispose();
        }
        /// <summary>
        /// True when the flags hold only one of the two values, or none at all; returns false as
        /// soon as both have been seen. E.g. true, true gives true, and true, false gives false at
        /// the second item.
        /// </summary>
        private static bool MissingSupport(IEnumerable<bool> correct)
        {
            bool containsTrue = false, containsFalse = false;
            foreach (bool b in correct)
            {
                if (b) containsTrue = true;
                else containsFalse = true;
                bool contains = containsTrue && containsFalse;
                if (contains) return false;
            }
            return true;
        }
        #endregion

        #region Locate dependent peptides
        /// <summary>
        /// Rebuilds one run's dependent tables: it builds a library of identified forward spectra
        /// and their reversed copies, scores each candidate MS/MS spectrum of a multiplet, and then
        /// of an isotope cluster outside any multiplet, against that library, and writes one table
        /// for each.
        /// </summary>
        internal static void FindDependentPeptides(int fileIndex, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            int[] preScanNumbers;
            int[] preCharges;
            double[][] preMasses;
            double[] preTimes;
            double[][][] massLists;
            PeakAnnotation[][] peakAnnotations;
            string[] sequences;
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            RunLayer layer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            // Existing dependent files of this run are deleted before the search, and both are
            // written anew below.
            FileUtils.DeleteFile(layer.BasePath + Suffix.Dep(QueryType.Multiplet));
            FileUtils.DeleteFile(layer.BasePath + Suffix.Dep(QueryType.Isotope));

            ProteinSet proteinSet = mqpar.GetProteinSet();
            // Library entries are parallel arrays holding scan number, charge, parent mass per
            // label channel, retention time, fragment mass lists per channel, matched peak
            // annotations and sequence; passing true adds a reversed copy after each forward
            // entry.
            GetIdentifiedPeptideSpectra(mqpar.FilePaths[fileIndex], param,
                out preScanNumbers, out preCharges, out preMasses, out preTimes, out massLists, out peakAnnotations, out sequences,
                true, proteinSet, mqpar);

            PeakListLayer pl = layer.PeakListLayer;
            pl.ReadCalibration();
            MsmsData msmsData = layer.MsmsData;
            Identifications multi = layer.MultiIdentifications;
            Identifications iso = layer.IsotopeIdentifications;
            List<bool> correct = new List<bool>();
            List<double> pep = new List<double>();
            List<double[]> mprofile = new List<double[]>();
            List<int> mpos = new List<int>();
            List<double> mdiff = new List<double>();
            List<double> mtime = new List<double>();
            List<AndromedaPeptide> mpep = new List<AndromedaPeptide>();
            List<ushort[]> mfix = new List<ushort[]>();
            List<int> msmsId = new List<int>();
            List<int> msms = new List<int>();
            List<int> mult = new List<int>();
            List<int> ss = new List<int>();
            // Multiplet pass: every MS/MS spectrum linked to a multiplet is a candidate.
            for (int mi = 0; mi < pl.MultipletCount; mi++)
            {
                int[] msmsIds = pl.GetMsmsIdsForMultiplet(mi);
                if (msmsIds == null || msmsIds.Length <= 0) continue;
                int charge = pl.GetMultipletCharge(mi);
                Multiplet multiplet = pl.GetMultiplet(mi);
                double multipeakMass = multiplet.Mass;
                foreach (int msmsId1 in msmsIds)
                {
                    int msmsId3 = msmsId1;
                    int msmsScanNumber2 = pl.Ms2ScanNumbers[msmsId3];
                    // A spectrum whose top identification is already a forward peptide is not
                    // searched; unidentified spectra and spectra identified as reversed are.
                    int indIdent2 = multi.GetIndexByScanNumber(msmsScanNumber2);
                    if (indIdent2 >= 0)
                    {
                        AndromedaPeptide pep2ep = multi.GetPeptidesAt(indIdent2)[0];
                        if (pep2ep.IsForward(proteinSet)) continue;
                    }
                    // Element 1 of the multiplet info is passed as which, and a non-negative value
                    // restricts scoring to that label channel's mass list.
                    int which = pl.GetMultipletInfoForMsmsScanNumber(msmsScanNumber2)[1];
                    MsmsSpectrum dependent = msmsData.GetSpectrumFromScanNumber(msmsScanNumber2);
                    if (dependent == null) continue;
                    string massAnalyzer = dependent.massAnalyzer;
                    double[] specMasses = dependent.masses;
                    float[] specIntensities = dependent.intensities;
                    // Spectra without peaks are skipped.
                    if (specMasses == null) continue;
                    FragmentSpectrumSettings fsettings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    double topX = mqpar.topxWindow;
                    double bestScore;
                    double[] bestProfile;
                    int bestPosition;
                    double bestDeltaMass;
                    // Returns the index of the best library entry, or -1 when no entry scores
                    // above 0; which is replaced by the channel of the winning entry.
                    int ind = GetBestPositionScore(preCharges, preMasses, massLists, peakAnnotations, sequences,
                        ref which, multipeakMass, charge, specMasses, specIntensities, out bestScore, out bestProfile, out bestPosition, out bestDeltaMass, fsettings, topX);
                    if (ind < 0) continue;
                    bool forward = ind % 2 == 1;
                    // The library entry's identification is looked up in the multiplet
                    // identifications first and in the isotope identifications second; without
                    // one, the match is dropped.
                    int indIdent = multi.GetIndexByScanNumber(preScanNumbers[ind]);
                    AndromedaPeptide peptide = null;
                    ushort[] fixedMods = null;
                    if (indIdent >= 0)
                    {
                        peptide = multi.GetPeptidesAt(indIdent)[0];
                        fixedMods = multi.FixedModifications[indIdent];
                    }
                    else
                    {
                        indIdent = iso.GetIndexByScanNumber(preScanNumbers[ind]);
                        if (indIdent >= 0)
                        {
                            peptide = iso.GetPeptidesAt(indIdent)[0];
                            fixedMods = iso.FixedModifications[indIdent];
                        }
                    }
                    if (peptide == null) continue;
                    // All twelve lists grow together, so one index describes one dependent match
                    // in every list.
                    correct.Add(forward);
                    pep.Add(bestScore);
                    mprofile.Add(bestProfile);
                    mpos.Add(bestPosition);
                    mdiff.Add(bestDeltaMass);
                    // Time is the dependent precursor's retention time minus the library
                    // peptide's.
                    mtime.Add(multiplet.RetentionTime - preTimes[ind]);
                    mpep.Add(peptide);
                    msmsId.Add(preScanNumbers[ind]);
                    msms.Add(msmsScanNumber2);
                    mult.Add(mi);
                    ss.Add(which);
                    mfix.Add(fixedMods);
                }
            }
            // The multiplet table is saved and attached to the layer before the lists are reset
            // for the isotope pass.
            DependentIdentifications mult1 = new DependentIdentifications(
                layer.BasePath + Suffix.Dep(QueryType.Multiplet),
                correct.ToArray(), pep.ToArray(), mprofile.ToArray(),
                mpos.ToArray(), mdiff.ToArray(), mtime.ToArray(), mpep.ToArray(),
                mfix.ToArray(), msmsId.ToArray(), msms.ToArray(), mult.ToArray(),
                ss.ToArray());
            mult1.Write();
            layer.MultiDpi = mult1;

            correct = new List<bool>();
            pep = new List<double>();
            mprofile = new List<double[]>();
            mpos = new List<int>();
            mdiff = new List<double>();
            mtime = new List<double>();
            mpep = new List<AndromedaPeptide>();
            msmsId = new List<int>();
            msms = new List<int>();
            mult = new List<int>();
            ss = new List<int>();
            mfix = new List<ushort[]>();
            // Isotope pass: clusters that belong to a multiplet were covered above and are
            // skipped.
            for (int mi = 0; mi < pl.IsotopeClusterCount; mi++)
            {
                IsotopeCluster cluster = pl.GetIsotopeCluster(mi);
                if (cluster.MultipletIndex >= 0) continue;
                IList<int> msmsIds = pl.GetMsmsIdsForIsotopeCluster(mi);
                if (msmsIds == null || msmsIds.Count <= 0) continue;
                int charge = cluster.Charge;
                // Mass estimate from this single cluster, starting at its isotope pattern start.
                double multipeakMass = pl.GetMassEstimate(new[] { mi }, new[] { cluster.IsotopePatternStart }, new double[1]);
                foreach (int msmsId1 in msmsIds)
                {
                    int msmsId3 = msmsId1;
                    int msmsScanNumber2 = pl.Ms2ScanNumbers[msmsId3];
                    int indIdent2 = iso.GetIndexByScanNumber(msmsScanNumber2);
                    if (indIdent2 >= 0)
                    {
                        AndromedaPeptide pep2ep = iso.GetPeptidesAt(indIdent2)[0];
                        if (pep2ep.IsForward(proteinSet)) continue;
                    }
                    MsmsSpectrum dependent = msmsData.GetSpectrumFromScanNumber(msmsScanNumber2);
                    if (dependent == null) continue;
                    string massAnalyzer = dependent.massAnalyzer;
                    double[] specMasses = dependent.masses;
                    float[] specIntensities = dependent.intensities;
                    if (specMasses == null) continue;
                    // No label channel is known here, so -1 lets GetBestPositionScore try every
                    // channel.
                    int which = -1;
                    FragmentSpectrumSettings fsettings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    double topX = mqpar.topxWindow;
                    int ind = GetBestPositionScore(preCharges, preMasses, massLists, peakAnnotations, sequences,
                        ref which, multipeakMass, charge, specMasses, specIntensities, out double bestScore, out double[] bestProfile, out int bestPosition, out double bestDeltaMass, fsettings, topX);
                    if (ind < 0) continue;
                    bool forward = ind % 2 == 1;
                    // Same lookup order as in the multiplet pass: multiplet identifications before
                    // isotope ones.
                    int indIdent = multi.GetIndexByScanNumber(preScanNumbers[ind]);
                    AndromedaPeptide peptide = null;
                    ushort[] fixedMods = null;
                    if (indIdent >= 0)
                    {
                        peptide = multi.GetPeptidesAt(indIdent)[0];
                        fixedMods = multi.FixedModifications[indIdent];
                    }
                    else
                    {
                        indIdent = iso.GetIndexByScanNumber(preScanNumbers[ind]);
                        if (indIdent >= 0)
                        {
                            peptide = iso.GetPeptidesAt(indIdent)[0];
                            fixedMods = iso.FixedModifications[indIdent];
                        }
                    }
                    if (peptide == null) continue;
                    correct.Add(forward);
                    pep.Add(bestScore);
                    mprofile.Add(bestProfile);
                    mpos.Add(bestPosition);
                    mdiff.Add(bestDeltaMass);
                    mtime.Add(cluster.RetentionTime - preTimes[ind]);
                    mpep.Add(peptide);
                    msmsId.Add(preScanNumbers[ind]);
                    msms.Add(msmsScanNumber2);
                    mult.Add(mi);
                    ss.Add(which);
                    mfix.Add(fixedMods);
                }
            }
            // Saved and attached to the layer in the same way as the multiplet table.
            DependentIdentifications iso1 = new DependentIdentifications(
                layer.BasePath + Suffix.Dep(QueryType.Isotope),
                correct.ToArray(), pep.ToArray(), mprofile.ToArray(),
                mpos.ToArray(), mdiff.ToArray(), mtime.ToArray(), mpep.ToArray(),
                mfix.ToArray(), msmsId.ToArray(), msms.ToArray(), mult.ToArray(), ss.ToArray());
            iso1.Write();
            layer.IsoDpi = iso1;
        }
        /// <summary>
        /// Scores the dependent spectrum against each library entry of the same charge and keeps
        /// the entry with the strictly highest score, so ties keep the earlier entry. Entries whose
        /// channel-0 parent mass differs from the dependent mass by a ratio of 1.8 or more, or is
        /// at least 800 heavier, are skipped: library 1000 with dependent 1700 is scored, with
        /// dependent 1900 (ratio 1.9) it is not, and library 2000 with dependent 1150 (difference
        /// -850) is not.
        /// </summary>
        private static int GetBestPositionScore(IList<int> charges, IList<double[]> masses, IList<double[][]> massLists,
            IList<PeakAnnotation[]> peakAnnotations, IList<string> sequences, ref int which, double mass, int charge,
            double[] specMasses, float[] specIntensities, out double bestScore, out double[] bestProfile, out int bestPosition, out double bestDeltaMass,
            FragmentSpectrumSettings ftd, double topxWindow)
        {
            bestScore = 0;
            bestProfile = null;
            int ans = -1;
            bestPosition = -1;
            bestDeltaMass = Double.NaN;
            int fixedWhich = which;
            for (int i = 0; i < massLists.Count; i++)
            {
                if (charges[i] != charge) continue;
                double bestDeltaMass1 = Double.NaN;
                int which1 = fixedWhich;
                double score = -1;
                double[] profile = null;
                int position = -1;
                double mr = Math.Max(mass / masses[i][0], masses[i][0] / mass);
                if (mr >= 1.8 || mass - masses[i][0] <= -800) continue;
                // With a fixed channel, the mass difference is taken against the channel-0 parent
                // mass and only the fixed channel's mass list is scored.
                if (fixedWhich >= 0)
                {
                    bestDeltaMass1 = mass - masses[i][0];
                    score = CalcScore(massLists[i][which], peakAnnotations[i], specMasses, specIntensities, bestDeltaMass1,
                        sequences[i].Length, ftd.MatchTolerance, ftd.MatchToleranceInPpm, out profile, out position, ftd.Topx,
                        topxWindow, mass, mr);
                }
                else
                {
                    // Otherwise every channel is scored with the difference to its own parent mass
                    // and its own mass ratio, and the strictly best channel is kept.
                    for (int j = 0; j < massLists[i].Length; j++)
                    {
                        double deltaM = mass - masses[i][j];
                        double mr2 = Math.Max(mass / masses[i][j], masses[i][j] / mass);
                        double score1 = CalcScore(massLists[i][j], peakAnnotations[i], specMasses, specIntensities, deltaM,
                            sequences[i].Length, ftd.MatchTolerance, ftd.MatchToleranceInPpm, out double[] profile1, out int position1,
                            ftd.Topx, topxWindow, mass, mr2);
                        if (score1 <= score) continue;
                        score = score1;
                        profile = profile1;
                        position = position1;
                        bestDeltaMass1 = deltaM;
                        which1 = j;
                    }
                }
                // Only a score above 0 can replace the initial best, so ans stays -1 when no entry
                // scores above 0.
                if (score <= bestScore) continue;
                bestScore = score;
                ans = i;
                which = which1;
                bestProfile = profile;
                bestPosition = position;
                bestDeltaMass = bestDeltaMass1;
            }
            // TransformProfile turns the winning position profile into normalised weights.
            if (bestProfile != null)
                bestProfile = TransformProfile(bestProfile);
            return ans;
        }
        /// <summary>
        /// Maps each positional score s to exp((s - 100) * NumUtils.log10 / 10) and divides by the
        /// sum, so the weights add up to 1; the shift by 100 cancels in the ratio. E.g. equal
        /// scores 50 and 50 give 0.5 and 0.5.
        /// </summary>
        private static double[] TransformProfile(IList<double> profile)
        {
            double[] ret = new double[profile.Count];
            double sum = 0;
            for (int i = 0; i < profile.Count; i++)
            {
                ret[i] = Math.Exp(((double)profile[i] - 100) * NumUtils.log10 / 10);
                sum += ret[i];
            }
            for (int i = 0; i < profile.Count; i++)
                ret[i] /= sum;
            return ret;
        }
        /// <summary>
        /// Scores every placement of the mass shift along the peptide and returns the highest score
        /// together with its position. Positions scoring 0 or less, or NaN, are never chosen; if
        /// every position does, bestPos is -1 and 0 is returned.
        /// </summary>
        private static double CalcScore(IList<double> massList, IList<PeakAnnotation> annotations, double[] specMasses,
            float[] specIntensities, double deltaMass, int pepLen, double tolerance, bool inPpm, out double[] profile,
            out int bestPos, int topx, double topxWindow, double mass, double massRatio)
        {

            profile = CalcScoreProfile(massList, annotations, specMasses, specIntensities, deltaMass, pepLen, tolerance,
                inPpm, topx, topxWindow, mass, massRatio);
            bestPos = -1;
            double maxScore = 0;
            for (int i = 0; i < profile.Length; i++)
            {
                if (!(profile[i] > maxScore)) continue;
                maxScore = profile[i];
                bestPos = i;
            }
            return maxScore;
        }

        /// <summary>
        /// Position 0 puts the shift on every N-terminal fragment; each later step moves it off the
        /// N-terminal fragments whose Index equals the step and onto the C-terminal fragments whose
        /// Index equals length minus the step. The steps build on each other through the changed
        /// list, so they must run in order. E.g. at position 2 of length 4, N-terminal fragments
        /// with Index 3 still carry the shift, and C-terminal ones with Index 2 or 3 carry it.
        /// </summary>
        private static double[] CalcScoreProfile(IList<double> massList, IList<PeakAnnotation> annotations,
            double[] specMasses, float[] specIntensities, double deltaMass, int pepLen, double tolerance, bool inPpm,
            int topx, double topxWindow, double mass, double massRatio)
        {
            // Peak ranks are computed once per profile and shared by every position.
            int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, topxWindow);
            double[] ret = new double[pepLen];
            double[] massList1 = Shift0(massList, annotations, deltaMass);
            ret[0] = Score(massList1, (int[])null, specMasses, specIntensities, specTopx, tolerance, inPpm, topx, mass,
                0, 0, false, massRatio);
            for (int i = 1; i < pepLen; i++)
            {
                Shift(massList1, annotations, i, pepLen, deltaMass);
                ret[i] = Score(massList1, (int[])null, specMasses, specIntensities, specTopx, tolerance, inPpm, topx, mass,
                    0, 0, false, massRatio);
            }
            return ret;
        }
        /// <summary>
        /// Overload for scoring without annotations; the matched-annotation output is discarded.
        /// </summary>
        private static double Score(double[] masses, int[] dependent,
            double[] specMasses, float[] specIntensities, int[] specTopx, double tolerance, bool inPpm, int topx,
            double mass, int nmods, int ncleave, bool consecutiveCleave, double massRatio)
        {
            return Score(masses, null, dependent, specMasses, specIntensities, specTopx, tolerance, inPpm, out PeakAnnotation[] _, topx,
            mass, nmods, ncleave, consecutiveCleave, massRatio);
        }
        /// <summary>
        /// Counts matches per rank level and scores them with AndromedaScorePositioning.ScoreFunc,
        /// passing the number of tried theoretical masses scaled by massRatio and truncated, so 40
        /// masses with ratio 1.5 count as 60. The description output holds the annotations of the
        /// matched masses when descriptions is given.
        /// </summary>
        public static double Score(double[] masses, PeakAnnotation[] descriptions, int[] dependent,
            double[] specMasses, float[] specIntensities, int[] specTopx, double tolerance, bool inPpm, out PeakAnnotation[] description, int topx,
            double mass, int nmods, int ncleave, bool consecutiveCleave, double massRatio)
        {
            int[] a = CountMatchesSafe(masses, descriptions, dependent, specMasses, specIntensities, specTopx,
                tolerance, inPpm, out description, out float[] _, out float[] _, out double[] _, out int n, topx);
            Func<double, int, int, bool, double> f = null;
            return AndromedaScorePositioning.ScoreFunc((int)((double)n * massRatio), a, mass, nmods, ncleave, consecutiveCleave, false, f);
        }
        /// <summary>
        /// Matches each theoretical mass to its closest measured peak within tolerance, in ppm of
        /// the theoretical mass or absolute. factors[t] counts matches whose peak rank is at most
        /// t: with topx 4, a match on a peak of rank 2 adds 1 to factors[2] and factors[3], and a
        /// peak ranked 4 or more adds nothing. n counts the masses that were tried.
        /// </summary>
        private static int[] CountMatchesSafe(double[] massesArray, PeakAnnotation[] descriptionsArray, int[] dependentArray,
           double[] specMasses, float[] specIntensities, int[] specTopx, double tolerance, bool isPpm, out PeakAnnotation[] description, out float[] intensities,
           out float[] massDiffs, out double[] matchedMasses, out int n, int topx)
        {
            int[] factors = new int[topx];
            // A null or empty spectrum gives n = 0, all-zero factors and empty outputs.
            if (specMasses == null)
            {
                n = 0;
                description = new PeakAnnotation[0];
                intensities = new float[0];
                massDiffs = new float[0];
                matchedMasses = new double[0];
                return factors;
            }
            int numMassMeasured = specMasses.Length;
            if (numMassMeasured == 0)
            {
                n = 0;
                description = new PeakAnnotation[0];
                intensities = new float[0];
                massDiffs = new float[0];
                matchedMasses = new double[0];
                return factors;
            }
            n = 0;
            var descriptions = new List<PeakAnnotation>();
            List<float> intensities1 = null;
            List<float> massDiffs1 = null;
            List<double> matchedMasses1 = null;
            if (descriptionsArray != null)
            {
                descriptions = new List<PeakAnnotation>();
                intensities1 = new List<float>();
                massDiffs1 = new List<float>();
                matchedMasses1 = new List<double>();
            }
            HashSet<int> depInds = new HashSet<int>();
            for (int i = 0; i < massesArray.Length; i++)
            {
                // A mass with a non-negative dependent entry is tried only if the mass it points
                // to has already matched; otherwise it is skipped and not counted in n. Because
                // depInds holds only earlier indices, the referenced mass must come earlier in the
                // array.
                if (dependentArray != null && dependentArray[i] >= 0 && !depInds.Contains(dependentArray[i])) continue;
                double mass = massesArray[i];
                n++;
                int j = AndromedaScorePositioning.ClosestIndexSafe(specMasses, numMassMeasured, mass);
                // A mass without a closest peak still counts in n but cannot match.
                if (j == -1) continue;
                bool match = isPpm ? Math.Abs(mass - specMasses[j]) / mass * 1e6 <= tolerance : Math.Abs(mass - specMasses[j]) <= tolerance;
                if (!match) continue;
                // depInds records matched indices so that later dependent masses can check them.
                depInds.Add(i);
                for (int t = specTopx[j]; t < topx; t++)
                    factors[t]++;
                // The annotation outputs are filled only when descriptionsArray is given;
                // otherwise they are returned as null.
                if (descriptionsArray == null) continue;
                descriptions.Add(descriptionsArray[i]);
                intensities1.Add(specIntensities[j]);
                massDiffs1.Add((float)(mass - specMasses[j]));
                matchedMasses1.Add(specMasses[j]);
            }
            depInds.Clear();
            description = null;
            intensities = null;
            massDiffs = null;
            matchedMasses = null;
            if (descriptionsArray != null)
            {
                description = descriptions.ToArray();
                intensities = intensities1.ToArray();
                massDiffs = massDiffs1.ToArray();
                matchedMasses = matchedMasses1.ToArray();
            }
            return factors;
        }
        /// <summary>
        /// Copies the mass list and adds deltaMass divided by the fragment charge to every
        /// N-terminal fragment; e.g. a delta of 30 on a doubly charged fragment adds 15.
        /// </summary>
        private static double[] Shift0(IList<double> massList, IList<PeakAnnotation> annotations, double deltaMass)
        {
            double[] ret = new double[massList.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = massList[i];
                if (!annotations[i].IsNTerminal) continue;
                int charge = annotations[i].Charge;
                ret[i] += deltaMass / charge;
            }
            return ret;
        }
        /// <summary>
        /// Moves the shift one step in place: it subtracts it from N-terminal fragments whose Index
        /// equals index and adds it to C-terminal fragments whose Index equals length - index, each
        /// scaled by the fragment charge.
        /// </summary>
        private static void Shift(IList<double> massList, IList<PeakAnnotation> annotations, int index, int length, double deltaMass)
        {
            for (int i = 0; i < massList.Count; i++)
            {
                int ind = annotations[i].Index;
                int charge = annotations[i].Charge;
                if (annotations[i].IsNTerminal)
                {
                    if (ind != index) continue;
                    massList[i] -= deltaMass / charge;
                }
                else
                {
                    if (ind != (length - index)) continue;
                    massList[i] += deltaMass / charge;
                }
            }
        }
        /// <summary>
        /// Builds the search library from one run: for each multiplet, and then each isotope
        /// cluster outside a multiplet, Process picks the best-identified MS/MS spectrum and
        /// appends it, with a reversed copy when decoy is set. All out arrays share one index per
        /// entry.
        /// </summary>
        private static void GetIdentifiedPeptideSpectra(string file, GroupParams param,
            out int[] scanNumbersOut, out int[] chargesOut,
            out double[][] massesOut, out double[] timesOut, out double[][][] massListsOut,
            out PeakAnnotation[][] peakAnnotationsOut, out string[] sequencesOut, bool decoy, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            RunLayer layer = new Run(file).GetPosLayer();
            PeakListLayer pl = layer.PeakListLayer;
            MsmsData msmsData = layer.MsmsData;
            List<int> scanNumbers = new List<int>();
            List<int> charges = new List<int>();
            List<double[]> parentMass = new List<double[]>();
            List<double> times = new List<double>();
            List<double[][]> massList = new List<double[][]>();
            List<PeakAnnotation[]> peakAnnotation = new List<PeakAnnotation[]>();
            List<string> sequences = new List<string>();

            for (int i = 0; i < pl.MultipletCount; i++)
            {
                int[] msmsIds = pl.GetMsmsIdsForMultiplet(i);
                if (msmsIds == null || msmsIds.Length <= 0) continue;
                int charge = pl.GetMultipletCharge(i);
                Multiplet multiplet = pl.GetMultiplet(i);
                double elutionTime = multiplet.RetentionTime;
                Process(msmsIds, pl, msmsData, layer.MultiIdentifications, param, charge, elutionTime,
                    scanNumbers, charges, parentMass, times, massList, peakAnnotation, sequences, decoy, proteinSet, mqpar);
            }
            for (int i = 0; i < pl.IsotopeClusterCount; i++)
            {
                IsotopeCluster cluster = pl.GetIsotopeCluster(i);
                if (cluster.MultipletIndex >= 0) continue;
                double elutionTime = cluster.RetentionTime;
                IList<int> msmsIds = pl.GetMsmsIdsForIsotopeCluster(i);
                if (msmsIds == null || msmsIds.Count <= 0) continue;
                int charge = cluster.Charge;
                Process(msmsIds, pl, msmsData, layer.IsotopeIdentifications, param, charge, elutionTime,
                    scanNumbers, charges, parentMass, times, massList, peakAnnotation, sequences, decoy, proteinSet, mqpar);
            }
            scanNumbersOut = scanNumbers.ToArray();
            chargesOut = charges.ToArray();
            massesOut = parentMass.ToArray();
            timesOut = times.ToArray();
            massListsOut = massList.ToArray();
            peakAnnotationsOut = peakAnnotation.ToArray();
            sequencesOut = sequences.ToArray();
            layer.Dispose();
        }
        /// <summary>
        /// Returns the linked MS/MS id whose top identification has the highest score, counting
        /// unidentified scans and invalid sequences as 0, or -1 when no score is above 0. Any other
        /// result therefore has an identification, which Process relies on.
        /// </summary>
        private static int GetBestMsmsId(IList<int> msmsIds, PeakListLayer pl, Identifications identifications)
        {
            if (msmsIds == null || msmsIds.Count == 0) return -1;
            double[] scores = new double[msmsIds.Count];
            string[] seq = new string[msmsIds.Count];
            for (int i = 0; i < scores.Length; i++)
            {
                seq[i] = "";
                int msmsId = msmsIds[i];
                int msmsScanNumber = pl.Ms2ScanNumbers[msmsId];
                int indIdent = identifications.GetIndexByScanNumber(msmsScanNumber); if (indIdent < 0) continue;
                AndromedaPeptide pep = identifications.GetPeptidesAt(indIdent)[0];
                if (!AminoAcids.ValidSequence(pep.Sequence)) continue;
                seq[i] = pep.Sequence;
                scores[i] = pep.Score;
            }
            int ind = ArrayUtils.MaxInd(scores);
            if (ind < 0) return -1;
            if (scores[ind] <= 0) return -1;
            return msmsIds[ind];
        }
        /// <summary>
        /// Finds which theoretical fragments of the given sequence, with its fixed and variable
        /// modifications, match the spectrum, and returns only the annotations of the matched
        /// fragments.
        /// </summary>
        private static PeakAnnotation[] GetPeakAnnotations(double[] specMasses, float[] specIntensities, string sequence,
            PeptideModificationState varMods, double mass, int charge, Modification[] fixedMods, double tolerance, bool inPpm,
            FragmentSpectrumSettings ftd, double topxWindow, FragmentationType fragType, bool higherCharges)
        {
            Peptide pep = new Peptide(sequence);
            pep.ApplyFixedModifications(fixedMods);
            ModifiedPeptide modPep = new ModifiedPeptide(pep.MonoIsotopicMass, 0, sequence.Length) { modifications = varMods, mass = mass };
            var specTopx = AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, topxWindow);
            return GetAnnotations(specMasses, specIntensities, specTopx, pep, tolerance, inPpm, charge, ftd.Topx, modPep.modifications,
                fragType, higherCharges, ftd.IncludeWater, ftd.IncludeAmmonia, ftd.DependentLosses, mass);
        }
        /// <summary>
        /// Generates the theoretical fragment masses with their annotations and dependency indices
        /// and scores them with a mass ratio of 1, keeping only the matched annotations; the score
        /// itself is discarded.
        /// </summary>
        private static PeakAnnotation[] GetAnnotations(double[] specMasses, float[] specIntensities, int[] specTopx,
            Peptide pep, double tolerance, bool inPpm, int charge, int topx, PeptideModificationState modifications,
            FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass)
        {
            double[] massList1 = fragType.GetQueryMasses(pep.Sequence, pep.FixedModifications, modifications, charge,
                out PeakAnnotation[] annotations1, out int[] dependent1, true, true,
                higherCharges, includeWater, includeAmmonia, dependentLosses, new double[0], new char[0], null, null);
            Score(massList1, annotations1, dependent1, specMasses, specIntensities, specTopx, tolerance, inPpm, out PeakAnnotation[] description1, topx, mass, 0, 0, false, 1);
            return description1;
        }


        /// <summary>
        /// Adds the best-identified spectrum of one feature to the library, or nothing when its top
        /// peptide is not forward. Its mass lists cover only the fragments that matched the
        /// measured spectrum.
        /// </summary>
        private static void Process(IList<int> msmsIds, PeakListLayer pl, MsmsData msmsData, Identifications identifications,
           GroupParams param, int charge, double elutionTime, ICollection<int> scanNumbers, ICollection<int> charges, ICollection<double[]> parentMass,
           ICollection<double> times, ICollection<double[][]> massList, ICollection<PeakAnnotation[]> peakAnnotation, ICollection<string> sequences,
           bool decoy, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            int msmsId = GetBestMsmsId(msmsIds, pl, identifications);
            if (msmsId < 0) return;
            int msmsScanNumber = pl.Ms2ScanNumbers[msmsId];
            int indIdent = identifications.GetIndexByScanNumber(msmsScanNumber);
            // indIdent is non-negative here because GetBestMsmsId returns only identified scans.
            AndromedaPeptide ident = identifications.GetPeptidesAt(indIdent)[0];
            if (!ident.IsForward(proteinSet)) return;
            string sequence = ident.Sequence;
            PeptideModificationState varMods = ident.Modifications;
            double mass = ident.Mass;
            Modification[] fixedMods = identifications.GetFixedModifications(indIdent);
            MsmsSpectrum dependent = msmsData.GetSpectrumFromScanNumber(msmsScanNumber);
            string fragTypeS = dependent.fragType;
            string massAnalyzer = dependent.massAnalyzer;
            double[] specMasses = dependent.masses;
            float[] specIntensities = dependent.intensities;
            FragmentSpectrumSettings fsettings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
            FragmentationType fragType = FragmentationType.FromName(fragTypeS);
            // Higher fragment charges are considered only when the spectra are not deisotoped.
            PeakAnnotation[] peakAnnotations = GetPeakAnnotations(specMasses, specIntensities, sequence, varMods, mass, charge,
                fixedMods, fsettings.MatchTolerance, fsettings.MatchToleranceInPpm, fsettings, mqpar.topxWindow, fragType, !fsettings.Deisotope);
            // Only Standard fixed modifications are passed on; AddPeptide adds each label
            // channel's modifications itself.
            List<Modification> fixedMods1 = new List<Modification>();
            fixedMods1.AddRange(fixedMods.Where(mod => mod.ModificationType == ModificationType.Standard));
            var fixedMods2 = fixedMods1.ToArray();
            AddPeptide(peakAnnotations, sequence, varMods, fixedMods2, param, charge,
                elutionTime, msmsScanNumber, fragType, scanNumbers, charges, parentMass, times, massList, peakAnnotation, sequences, !fsettings.Deisotope,
                fsettings.IncludeWater, fsettings.IncludeAmmonia, fsettings.DependentLosses);
            // The reversed copy is annotated against the same measured spectrum and appended
            // directly after the forward entry, so with decoy set the entries come in
            // forward-reversed pairs.
            if (!decoy) return;
            string sequence2 = Revert(sequence);
            PeptideModificationState varMods2 = varMods.Revert();
            peakAnnotations = GetPeakAnnotations(specMasses, specIntensities, sequence2, varMods2, mass, charge,
                fixedMods, fsettings.MatchTolerance, fsettings.MatchToleranceInPpm, fsettings, mqpar.topxWindow, fragType, !fsettings.Deisotope);
            AddPeptide(peakAnnotations, sequence2, varMods2, fixedMods2, param, charge,
                elutionTime, msmsScanNumber, fragType, scanNumbers, charges, parentMass, times, massList, peakAnnotation, sequences,
                !fsettings.Deisotope, fsettings.IncludeWater, fsettings.IncludeAmmonia, fsettings.DependentLosses);
        }
        /// <summary>
        /// Reverses all residues except the first and the last, so ABCDE gives ADCBE; sequences
        /// shorter than 2 come back unchanged.
        /// </summary>
        private static string Revert(string sequence)
        {
            if (sequence.Length < 2) return sequence;
            StringBuilder sb = new StringBuilder();
            sb.Append(sequence[0]);
            for (int i = sequence.Length - 2; i >= 1; i--)
                sb.Append(sequence[i]);
            sb.Append(sequence[sequence.Length - 1]);
            return sb.ToString();
        }
        /// <summary>
        /// Appends one library entry: for up to three label channels, the fragment masses of the
        /// annotated fragments and the parent mass, each computed with that channel's label
        /// modifications. Label modifications are first removed from the variable ones, so labels
        /// come only from the channel.
        /// </summary>
        private static void AddPeptide(PeakAnnotation[] peakAnnotations, string sequence, PeptideModificationState varMods,
            IList<Modification> fixedMods, GroupParams param, int charge, double time, int scanNumber, FragmentationType fragType,
            ICollection<int> scanNumbers, ICollection<int> charges, ICollection<double[]> parentMass, ICollection<double> times, ICollection<double[][]> massList,
            ICollection<PeakAnnotation[]> peakAnnotation, ICollection<string> sequences, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses)
        {
            double[][] masses = new double[(int)param.multiplicity][];
            double[] parentMass1 = new double[(int)param.multiplicity];
            varMods = varMods.RemoveLabelModifications();
            masses[0] = ConstructMsmsMasses(sequence, ArrayUtils.Concat(fixedMods, param.GetModificationsByLabels(0)),
                varMods, peakAnnotations, out parentMass1[0], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses);
            // Channels 1 and 2 are computed only when the multiplicity allows.
            if (masses.Length > 1)
                masses[1] = ConstructMsmsMasses(sequence, ArrayUtils.Concat(fixedMods, param.GetModificationsByLabels(1)),
                    varMods, peakAnnotations, out parentMass1[1], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses);
            if (masses.Length > 2)
                masses[2] = ConstructMsmsMasses(sequence, ArrayUtils.Concat(fixedMods, param.GetModificationsByLabels(2)),
                    varMods, peakAnnotations, out parentMass1[2], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses);
            // All seven lists grow together, so one index names one entry.
            scanNumbers.Add(scanNumber);
            charges.Add(charge);
            parentMass.Add(parentMass1);
            massList.Add(masses);
            peakAnnotation.Add(peakAnnotations);
            sequences.Add(sequence);
            times.Add(time);
        }

        /// <summary>
        /// Computes the theoretical fragment masses for one channel and keeps, in annotation order,
        /// the mass of each given annotation, found by IndexOf among this channel's annotations.
        /// The mass lists of all channels therefore line up index for index with the shared
        /// annotations, which CalcScoreProfile relies on when it shifts by annotation.
        /// </summary>
        private static double[] ConstructMsmsMasses(string sequence, Modification[] fixedMods, PeptideModificationState varMods,
            IList<PeakAnnotation> annotations, out double parentMass, FragmentationType fragType,
            int charge, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses)
        {
            Peptide pep = new Peptide(sequence);
            pep.ApplyFixedModifications(fixedMods);
            ModifiedPeptide modPep = pep.SetVariableModifications(varMods, 0);
            // parentMass is the mass of the modified peptide for this channel.
            parentMass = modPep.mass;
            double[] queryMasses = fragType.GetQueryMasses(sequence, pep.FixedModifications, varMods, charge,
                out PeakAnnotation[] annotations2, out int[] _, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, new double[0], new char[0], null, null);
            double[] ret = new double[annotations.Count];
            for (int i = 0; i < annotations.Count; i++)
            {
                int index = ArrayUtils.IndexOf(annotations2, annotations[i]);
                ret[i] = queryMasses[index];
            }
            return ret;
        }
        #endregion
    }
}
