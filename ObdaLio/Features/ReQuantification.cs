/*
 * Re-quantifies identified isotope clusters of a labelled run by looking for their label partners
 * among the raw peaks. ReQuantify and ReQuantifyDependentPeptides each read the parameters for one
 * file and turn identifications into (MS/MS scan number, sequence, label state) items. They pass
 * these items to Calculate and store its per-cluster output under the run's base path plus
 * Suffix.Requant. For each cluster, Calculate shifts the member m/z values by the label mass
 * differences, picks partners with FindPartners and builds one state per label. It then asks
 * RatioCalculation.CalcRatio for every lower-triangular state pair. For each cluster id, the raw
 * ratios, normalised ratios and chosen scan shifts are kept, together with the summed intensity of
 * each state.
 */
using System;
using System.Collections.Generic;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using MsLib.Filenames;
using MsLib.Search;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Search;

namespace ObdaLio.Features
{
    /// <summary>
    /// Re-quantification of identified isotope clusters that have no label partner: the partners
    /// are looked up among the raw peaks at the label-shifted m/z, their ratios taken and
    /// normalised, and the result written to the run's ReQuantResult file.
    /// </summary>
    public static class ReQuantification
    {
        public static void ReQuantify(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            RunLayer runLayer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            // With a multiplicity of 1 there is no pair to compare, so nothing is computed or
            // stored, but the run layer is still disposed below.
            if (param.multiplicity > 1)
            {
                Identifications ids = runLayer.IsotopeIdentifications;
                char[] aas = AminoAcids.GetSingleLetters(param.GetAllAas());
                var items = new List<Tuple<int, string, int>>();
                for (int i = 0; i < ids.Count; i++)
                {
                    // Only the first peptide listed at each identification is used for the
                    // sequence and the label state.
                    AndromedaPeptide pep = ids.GetPeptidesAt(i)[0];
                    items.Add(new Tuple<int, string, int>(ids.IdentificationIndex[i].ScanNumber, pep.Sequence,
                        pep.CalcLabelIndex(aas, param.multiplicity, param.Labels)));
                }
                Calculate(items, param, mqpar.rtShift, runLayer.PeakListLayer, out Dictionary<int, float[][]> ratioInfo,
                    out Dictionary<int, float[]> intensityInfo);
                new ReQuantResult(runLayer.BasePath + Suffix.Requant, ratioInfo, intensityInfo);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Adds the isotope clusters of accepted dependent (modified) peptides to the run's
        /// re-quantification result; clusters already there keep their values.
        /// </summary>
        public static void ReQuantifyDependentPeptides(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            RunLayer runLayer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            if (param.multiplicity > 1)
            {
                var dpi = runLayer.IsoDpi;
                var items = new List<Tuple<int, string, int>>();
                for (int i = 0; i < dpi.Count; i++)
                {
                    // Decoy entries are left out, so only target dependent peptides are
                    // re-quantified.
                    if (!dpi.GetDecoy(i))
                    {
                        items.Add(new Tuple<int, string, int>(dpi.GetModScanNumber(i), dpi.GetBaseSequence(i), dpi.GetLabelIndex(i)));
                    }
                }
                Calculate(items, param, mqpar.rtShift, runLayer.PeakListLayer, out Dictionary<int, float[][]> ratioInfo,
                    out Dictionary<int, float[]> intensityInfo);
                var result = new ReQuantResult(runLayer.BasePath + Suffix.Requant);
                result.Add(ratioInfo, intensityInfo);
                result.Write();
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// For each (MS/MS scan number, sequence, label state), the isotope cluster of the scan is
        /// taken as that label state; the other states are built from the peaks found at the
        /// label-shifted m/z of each member within the cluster's time range.
        /// </summary>
        private static void Calculate(IEnumerable<Tuple<int, string, int>> items, GroupParams param, bool rtShift,
            PeakListLayer peakList, out Dictionary<int, float[][]> ratioInfo, out Dictionary<int, float[]> intensityInfo)
        {
            ratioInfo = new Dictionary<int, float[][]>();
            intensityInfo = new Dictionary<int, float[]>();
            int n = param.multiplicity;
            string[][] labels = param.Labels;
            char[] aas = AminoAcids.GetSingleLetters(param.GetAllAas());
            var labelled = new HashSet<char>();
            foreach (string[] ls in labels)
            {
                foreach (string l in ls)
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(l);
                    if (aa != null)
                    {
                        labelled.Add(aa.Letter);
                    }
                }
            }
            var layer = new PeakListFullScan(peakList);
            double[] centerMz = peakList.CenterMz;
            // The order array maps each position in sortedMz back to its peak index. It is built
            // once per call and shared by the partner searches of all items.
            int[] order = centerMz.Order();
            double[] sortedMz = centerMz.SubArray(order);
            foreach (Tuple<int, string, int> item in items)
            {
                int clusterId = peakList.GetIsotopeIndexForMsmsScanNumber(item.Item1);
                string sequence = item.Item2;
                int state = item.Item3;
                // Any later item that maps to an already handled cluster is skipped, so the first
                // item wins and the Add calls at the end cannot meet a duplicate key.
                if (clusterId < 0 || state < 0 || ratioInfo.ContainsKey(clusterId))
                {
                    continue;
                }
                IsotopeCluster c = peakList.GetIsotopeCluster(clusterId);
                // The deltas are relative to the identified state, so deltas[state] is 0.
                double[] deltas = CalcDeltasForNplets(state, CalcDeltaMasses(labels, sequence));
                double maxDelta = deltas.Max();
                var states = new RatioCalculation.StateData[n];
                var distributions = new double[n][][];
                float[] intensities = new float[n];
                for (int k = 0; k < n; k++)
                {
                    // Every state is moved onto the mass of the heaviest state. For example, with
                    // deltas {-4, 0, 4} the shifts are {8, 4, 0}, so the same isotope of every
                    // state lands in the same slot when CalcRatio vectorizes the states.
                    distributions[k] = new[] {new[] {maxDelta - deltas[k]}, new[] {1.0}};
                    // The identified state uses the cluster itself. Every other state uses the
                    // peaks found at the member m/z plus the mass delta divided by the charge.
                    List<int> members = k == state ? new List<int>(c.Members)
                        : FindPartners(c, deltas[k] / c.Charge, centerMz, sortedMz, order, peakList);
                    foreach (int m in members)
                    {
                        intensities[k] += peakList.Intensities[m];
                    }
                    // A state without members stays null, and CalcRatio then returns NaN for every
                    // pair that includes it.
                    if (members.Count > 0)
                    {
                        states[k] = RatioCalculation.GetState(members, c.Charge, layer, centerMz);
                    }
                }
                int[] counts = new int[aas.Length];
                for (int a = 0; a < aas.Length; a++)
                {
                    // Only amino acids that carry a label are counted; all other amino acids get
                    // 0, so they cannot split the normalisation groups.
                    counts[a] = labelled.Contains(aas[a]) ? GetAaCount(aas[a], sequence) : 0;
                }
                float total = intensities.Sum();
                // Each pair of states gets one column. For n = 3 there are 3 pairs: (1,0), (2,0)
                // and (2,1).
                int pairs = n * (n - 1) / 2;
                float[][] data = {new float[pairs], new float[pairs], new float[pairs]};
                for (int i = 1; i < n; i++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        int p = ArrayUtils.TriangleToLinearIndex(i, j);
                        // The offset is 0, so with rtShift the tried scan shifts are -1, 0 and 1;
                        // without it the shift is always 0.
                        float r = (float)RatioCalculation.CalcRatio(states, distributions, i, j, 0, rtShift, out int shift);
                        float rnorm = r;
                        // Only the pairs (1,0), (2,0) and (2,1) are normalised; for any other pair
                        // the normalised ratio stays equal to the raw one.
                        if (i == 1 && j == 0)
                        {
                            peakList.GetRatioNorm10(r, total, out rnorm, counts, param.maxLabeledAa);
                        }
                        else if (i == 2 && j == 0)
                        {
                            peakList.GetRatioNorm20(r, total, out rnorm, counts, param.maxLabeledAa);
                        }
                        else if (i == 2 && j == 1)
                        {
                            peakList.GetRatioNorm21(r, total, out rnorm, counts, param.maxLabeledAa);
                        }
                        // The rows of data are the raw ratio, the normalised ratio and the scan
                        // shift, in that order.
                        data[0][p] = r;
                        data[1][p] = rnorm;
                        data[2][p] = shift;
                    }
                }
                ratioInfo.Add(clusterId, data);
                intensityInfo.Add(clusterId, intensities);
            }
        }

        /// <summary>
        /// For each member, the closest unused peak within DorleRaConstants.matchPpm of its m/z
        /// moved by dmz that overlaps the cluster's time range.
        /// </summary>
        private static List<int> FindPartners(IsotopeCluster c, double dmz, double[] centerMz, double[] sortedMz, int[] order,
            PeakListLayer peakList)
        {
            var result = new List<int>();
            foreach (int m in c.Members)
            {
                double target = centerMz[m] + dmz;
                // The tolerance is relative to the target. For example, a matchPpm of 10 gives a
                // window of ±0.005 around m/z 500.
                double tol = target * DorleRaConstants.matchPpm * 1e-6;
                int best = -1;
                // The scan starts at the position CeilIndex gives for the lower bound of the
                // window. It stops at the first sorted m/z above the upper bound, or at the end of
                // the array.
                for (int k = sortedMz.CeilIndex(target - tol); k >= 0 && k < sortedMz.Length && sortedMz[k] <= target + tol; k++)
                {
                    int p = order[k];
                    // A peak qualifies only if its time span overlaps the cluster's retention-time
                    // range. A peak already given to an earlier member is skipped, so no peak
                    // serves two members.
                    if (peakList.MinTimes[p] > c.RetentionTimeMax || peakList.MaxTimes[p] < c.RetentionTimeMin ||
                        result.Contains(p))
                    {
                        continue;
                    }
                    // The strict comparison keeps the lower-m/z candidate when two are equally
                    // close.
                    if (best < 0 || Math.Abs(centerMz[p] - target) < Math.Abs(centerMz[best] - target))
                    {
                        best = p;
                    }
                }
                // A member without a match adds nothing, so the result can be shorter than the
                // member list.
                if (best >= 0)
                {
                    result.Add(best);
                }
            }
            return result;
        }

        /// <summary>
        /// The mass added by the labels of each state to the sequence: terminal labels once,
        /// residue labels once per occurrence of their amino acid.
        /// </summary>
        private static double[] CalcDeltaMasses(string[][] labels, string sequence)
        {
            var result = new double[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                foreach (string label in labels[i])
                {
                    Modification mod = Tables.Modifications[label];
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(label);
                    // A label with a residue adds its mass once per occurrence: a delta of 8 with
                    // two matching residues in the sequence adds 16. Other internal labels add
                    // nothing, and non-internal labels add their mass once.
                    result[i] += mod.IsInternal ? aa == null ? 0 : mod.DeltaMass * GetAaCount(aa.Letter, sequence) : mod.DeltaMass;
                }
            }
            return result;
        }

        /// <summary>
        /// Ratio divided by the intensity-dependent median of the ratios with the same labelled
        /// amino acid counts (key LabelAssembly.CountsToIndex(aaCounts, nbase)), or of all ratios
        /// (key -1) when that group has none; ratios that are not positive and finite, and empty
        /// medians, leave the ratio as it is.
        /// </summary>
        public static void GetRatioNorm(float ratio, float intensity, out float rnorm, Dictionary<int, LinearInterpolator> medians,
            int[] aaCounts, int nbase)
        {
            rnorm = ratio;
            // The negated comparison also rejects NaN, so NaN, zero, negative and infinite ratios
            // are returned unchanged.
            if (!(ratio > 0) || float.IsInfinity(ratio))
            {
                return;
            }
            if (!medians.TryGetValue(LabelAssembly.CountsToIndex(aaCounts, nbase), out LinearInterpolator li) &&
                !medians.TryGetValue(-1, out li))
            {
                return;
            }
            // The ratio is divided by the exponent of the median log ratio interpolated at the log
            // intensity. For example, a ratio of 2 with a median of ln 1.25 gives 1.6.
            rnorm = (float)Math.Exp(Math.Log(ratio) - li.Get(Math.Log(intensity)));
        }

        /// <summary>
        /// Counts the exact matches of the character in the sequence; an empty sequence gives 0.
        /// </summary>
        public static int GetAaCount(char aa, string sequence)
        {
            int count = 0;
            foreach (char c in sequence)
            {
                if (c == aa)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>The mass offset of every state relative to state multiplexIndex (0 for itself).</summary>
        public static double[] CalcDeltasForNplets(int multiplexIndex, double[] deltaMass)
        {
            var result = new double[deltaMass.Length];
            for (int i = 0; i < result.Length; i++)
            {
                // For example, deltaMass {0, 4, 8} with multiplexIndex 1 gives {-4, 0, 4}.
                result[i] = deltaMass[i] - deltaMass[multiplexIndex];
            }
            return result;
        }
    }
}
