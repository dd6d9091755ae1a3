/*
 * Turns a stream of spectra, one Next call per scan, into ranked candidates for MS/MS sequencing.
 * Each scan is centroided, and its centroids are chained onto peaks from the few earlier scans
 * kept in a short cache. Every peak still reachable from that cache is then regrouped from scratch
 * into charge-assigned isotope clusters and, depending on multiplicity, into singlet, pair or
 * triplet label clusters, whose indices are written back onto the shared RealTimePeak objects.
 * Peaks marked through an optional template peak list are taken first, and the subclass's
 * SequencingLogic fills the remaining topx slots. When a scan leaves the cache, clusters that
 * ended in it are written to peakList and can train the retention-time extrapolator.
 * SetSequencedCandidates feeds sequencing decisions back and relies on the cluster numbering of
 * the latest Next call.
 */
using System;
using System.Collections.Generic;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Features;
using MsLib.Search;
using MsLib.Util;
using BaseLib.Data;
using HashSet = System.Collections.Generic.HashSet<int>;

namespace ObdaLio.Realtime
{
    public abstract class RealTimeAnalyzer
    {
        /// <summary>
        /// Number of scans a peak may be missing and still be extended. Next keeps missingScans + 2
        /// centroid lists, so with 1 a centroid can still join a peak last seen two scans earlier.
        /// </summary>
        private const int missingScans = 1;
        /// <summary>
        /// Minimum cosine similarity of two peaks' intensity profiles before CalcClusterIndices
        /// links them. It is also passed to DeIsotoping.GetMatches when SplitIsotopeCluster
        /// searches a charge state.
        /// </summary>
        private const double correlationThreshold = 0.6;
        /// <summary>
        /// isotopeValleyFactor and ppmTol are only handed through to DeIsotoping.GetMatches in
        /// SplitIsotopeCluster.
        /// </summary>
        private const double isotopeValleyFactor = 1.2;
        public static int nBoots = 75;
        private const double ppmTol = 1;
        /// <summary>
        /// Tolerance in ppm, relative to the mean of the two masses, used by UpdatePeaks through
        /// MassMatch when a new centroid is tied to a peak from a cached scan.
        /// </summary>
        private const double massMatchPpm = 7;
        /// <summary>
        /// Number of template candidates, closest in mass first, that MatchIsotope inspects per
        /// isotope cluster. With 1, only the nearest candidate is checked.
        /// </summary>
        private const int maxTolerance = 1;
        /// <summary>
        /// timeTol and massPpmTol are passed to every MatchIsotope and MatchSilac call on the
        /// template peak list.
        /// </summary>
        public static readonly float timeTol = 5f;
        public static readonly double massPpmTol = 12;
        /// <summary>
        /// Minimum difference-space correlation from Correlate that a label partition needs in
        /// IsSilacPair before it can become the best one.
        /// </summary>
        private const double silacTimeCorrelationThreshold = 0.5;
        /// <summary>
        /// Threshold given to LabelAssembly.IsotopePatternsMatch for the convolved patterns of the
        /// two clusters of a candidate pair.
        /// </summary>
        private const double silacIsotopeCorrelationThreshold = 0.5;
        /// <summary>
        /// A singlet, pair or triplet whose TheorIsotopeCorr, its fit to the MolUtil average
        /// isotope pattern, falls below this is dropped by ExtractIsotopeCorrelation.
        /// </summary>
        private const double theorIsotopeCorrelationThreshold = 0.6;
        private const CentroidPosition centroidPosition = CentroidPosition.gaussian;

        #region Fields

        /// <summary>
        /// Number of label channels. FindSilacPartners has branches for 1, 2 and 3.
        /// </summary>
        private readonly byte multiplicity;
        protected readonly string[] labels1;
        protected readonly string[] labels2;

        /// <summary>
        /// Upper bound on labeled amino acids when LabelCombinations are built for pairs and
        /// triplets.
        /// </summary>
        private int maxLabeledAa = 3;
        private int minCharge = 1;
        private int maxCharge = 6;
        private int topx = 5;

        /// <summary>
        /// Rebuilt on every scan by DetectIsotopeClusters. Members are indices into peaks, so an
        /// IsotopeClusterIndex stored on a peak is only meaningful until the next Next call.
        /// </summary>
        private RealTimeIsotopeCluster[] isotopeClusters;
        /// <summary>
        /// Isotope cluster indices bucketed by Charge - minCharge. FindPairs reads one bucket per
        /// charge.
        /// </summary>
        private int[][] isotopeClusterIdsByCharge;
        private RealTimeSilacCluster[] silacClusters;
        /// <summary>
        /// Every peak taking part in the current scan's clustering, sorted by CenterMass. The
        /// arrays mz, mzErr and intens below are parallel to it.
        /// </summary>
        private RealTimePeak[] peaks = new RealTimePeak[0];
        private AminoAcid[] allAas;
        /// <summary>
        /// Parallel to peaks and ascending. CalcClusterIndices relies on this order for its
        /// CeilIndex search.
        /// </summary>
        private double[] mz;
        private float[] mzErr;
        private float[] intens;
        private bool dynamicTimeWindow = true;
        private double intensityThreshold;
        private RealTimeTargetingMode targeting = RealTimeTargetingMode.None;
        /// <summary>
        /// Retention time per scan index, so times[p.LastScanIndex] is when a peak was last seen.
        /// Indices before the first processed scan hold NaN when FirstScanIndex was set.
        /// </summary>
        private readonly List<double> times = new List<double>();
        /// <summary>
        /// Optional list of earlier results. When it is set, clusters are matched against it to
        /// inherit sequenced and marked states and to add points to the extrapolator.
        /// </summary>
        private RealTimePeakList templatePeakList;
        private readonly RealTimePeakList peakList = new RealTimePeakList();
        /// <summary>
        /// Scratch lists filled by ImproveIsotopeClusterIndices. DetectIsotopeClusters creates them
        /// before its loop and nulls them afterwards, so the improvement step cannot run outside
        /// that method.
        /// </summary>
        private List<int[]> resultClusters = new List<int[]>();
        private List<byte> resultClusterCharges = new List<byte>();

        /// <summary>
        /// Scan index of the first Next call. Both bounds of the eviction loop are clamped to it,
        /// so nothing is evicted until the cache holds enough scans.
        /// </summary>
        private int initialIndex;
        /// <summary>
        /// Running counter. GetPeaksForSequencing increments it once per returned peak and stores
        /// the new value as that peak's MsmsScanNumber.
        /// </summary>
        private int msmsId = 1000000;
        private readonly RealTimeExtrapolator extrapolator = new RealTimeExtrapolator();
        /// <summary>
        /// The two lists always grow together, one entry each per template-marked peak in
        /// GetPeaksForSequencing: the template's marked scan number and the number assigned in this
        /// run.
        /// </summary>
        private readonly List<int> msmsScanNumberPairs1 = new List<int>();
        private readonly List<int> msmsScanNumberPairs2 = new List<int>();

        /// <summary>
        /// Centroid lists of the latest scans, oldest first. After each Next step, cache[0] is scan
        /// minInd, so scan s sits at cache[s - minInd].
        /// </summary>
        private readonly List<RealTimeCentroidList> cache = new List<RealTimeCentroidList>();
        /// <summary>
        /// Index of the scan being processed. It starts at -1 so the first Next makes it 0, unless
        /// FirstScanIndex moved it.
        /// </summary>
        private int index = -1;
        private bool firstPass = true;
        /// <summary>
        /// time1 to time3 accumulate Environment.TickCount milliseconds spent on peak building,
        /// isotope clustering and label pairing.
        /// </summary>
        private int time1;
        private int time2;
        private int time3;

        #endregion

        #region Properties

        protected RealTimeAnalyzer()
        {
        }

        /// <summary>
        /// labels1 defines the second channel for pairs and triplets. labels2 is only read by
        /// FindSilacTriplets.
        /// </summary>
        protected RealTimeAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
        {
            this.multiplicity = multiplicity;
            this.labels1 = labels1;
            this.labels2 = labels2;
        }

        public RealTimeTargetingMode Targeting
        {
            get { return targeting; }
            set { targeting = value; }
        }

        public int[][] MsmsScanNumberPairs
        {
            // Builds a new array on each call. Entry i pairs the template scan number with the
            // number assigned here. Both lists always have equal length because they are appended
            // together.
            get
            {
                var list1 = msmsScanNumberPairs1.ToArray();
                var list2 = msmsScanNumberPairs2.ToArray();
                var res = new int[list1.Length][];
                for (int i = 0; i < list1.Length; i++)
                {
                    res[i] = new[] { list1[i], list2[i] };
                }
                return res;
            }
        }

        public RealTimeExtrapolator Extrapolator
        {
            get { return extrapolator; }
        }

        public RealTimePeakList PeakList
        {
            get
            {
                // The list is sorted on every read, so a caller always sees it ordered even though
                // WriteFinishedClusters appends unsorted.
                peakList.SortMe();
                return peakList;
            }
        }

        public RealTimePeakList TemplatePeakList
        {
            set { templatePeakList = value; }
        }

        public int MinCharge
        {
            set { minCharge = value; }
        }

        public int MaxCharge
        {
            set { maxCharge = value; }
        }

        /// <summary>
        /// Subclass hook called once per scan by GetPeaksForSequencing. Its argument is the count
        /// of slots left after template-marked peaks, and it is never negative because those are
        /// capped at topx. The returned peaks receive MsmsScanNumber values and become candidates.
        /// The protected GetBestPeaks, GetUnsequenced* and SetSequenced helpers work on the current
        /// scan's clusters for it.
        /// </summary>
        protected abstract RealTimePeak[] SequencingLogic(int topx);

        public int FirstScanIndex
        {
            // Must be set before the first Next call. It pads times so that times[index] is the
            // current scan's time. Example: value 5 adds NaN at positions 0 to 4 and sets index to
            // 4; the next Next appends its time at 5 and raises index to 5.
            set
            {
                index = value - 1;
                for (int i = 0; i < value; i++)
                    times.Add(double.NaN);
            }
        }

        /// <summary>
        /// Only peaks from clusters exceeding this intensity are considered for sequencing.
        /// </summary>
        public double IntensityThreshold
        {
            set { intensityThreshold = value; }
        }

        public int Topx
        {
            get { return topx; }
            set { topx = value; }
        }

        public int MaxLabeledAa
        {
            get { return maxLabeledAa; }
            set { maxLabeledAa = value; }
        }

        public RealTimePeak[] Peaks
        {
            get { return peaks; }
        }

        #endregion

        public Candidate[] Next(double[,] spec, double time)
        {
            // Delegates with ionInjectTime 1, so each candidate's IonCount becomes LastIntensity /
            // 1000.
            return Next(spec, time, 1);
        }

        public Candidate[] Next(double[,] spec, double time, double ionInjectTime)
        {
            // Appending before the increment below keeps times[index] equal to this scan's time.
            times.Add(time);

            var t1 = Environment.TickCount;

            // firstPass is only true on the first call, so initialIndex records the first
            // processed scan.
            index = index + 1;
            if (firstPass)
            {
                initialIndex = index;
            }
            // With missingScans 1 and initialIndex 0: index 0, 1 and 2 give an empty loop while
            // the cache fills to three lists. Index 3 gives minInd 1 and maxInd 0, so exactly one
            // list is evicted per scan from then on.
            int minInd = Math.Max(initialIndex, index - missingScans - 1);
            int maxInd = Math.Max(initialIndex, index - missingScans - 2);
            for (int i = maxInd; i < minInd; i++)
            {
                // pos = index - cache.Count is the scan held in cache[0], which is about to go.
                // Peaks that ended there can no longer grow, because UpdatePeaks only looks back
                // through cached scans. The clusters written are those from the previous call's
                // detection, since detection for this scan has not yet run.
                WriteFinishedClusters(index - cache.Count);
                cache[0].Dispose();
                cache.RemoveAt(0);
            }
            firstPass = false;

            {
                double[] masses;
                float[] intensities;
                // spec row 0 holds masses and row 1 intensities, one column per data point.
                ConvertSpec(spec, out masses, out intensities);
                var currSpec = new Spectrum(masses, intensities);
                var filter = PeakDetection.DetectPeaksSimple(currSpec, centroidPosition);
                cache.Add(new RealTimeCentroidList(filter));
                currSpec.Dispose();
            }
            // Must follow the Add above, because UpdatePeaks reads the new list at cache[index -
            // minInd].
            UpdatePeaks(minInd);

            var t2 = Environment.TickCount;
            time1 += t2 - t1;
            t1 = Environment.TickCount;

            // The order matters. FindSilacPartners needs the isotope clusters and
            // isotopeClusterIdsByCharge built here, and MatchIsotope and the candidate getters
            // below need the label indices it writes.
            DetectIsotopeClusters();

            t2 = Environment.TickCount;
            time2 += t2 - t1;
            t1 = Environment.TickCount;

            FindSilacPartners();

            t2 = Environment.TickCount;
            time3 += t2 - t1;

            if (templatePeakList != null)
            {
                MatchIsotope();
            }

            // All arrays below are parallel to marked, so element i of each describes the same
            // peak.
            var marked = GetPeaksForSequencing();
            var intensities1 = GetSumIntensities(marked);
            var intensities2 = GetMaxIntensities(marked);
            var lastIntensity = GetLastIntensities(marked);
            var charges1 = GetCharges(marked);
            double[][] mz2;
            float[][] intensities3;
            int[][] aaCounts;
            GetSilac(marked, out mz2, out intensities3, out aaCounts);
            var sn = GetSn(marked);
            var mz1 = GetMz(marked);
            var result = new Candidate[mz1.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new Candidate(intensities1[i], intensities2[i], mz1[i], charges1[i], mz2[i], intensities3[i], marked[i]);
                // AaCounts, mz2 and intensities3 stay null for peaks outside a label cluster.
                // LabelCount then becomes -1 instead of a sum.
                result[i].AaCounts = aaCounts[i];
                result[i].TemplateUid = marked[i].MarkedMsmsScanNumber;
                result[i].LabelCount = aaCounts[i] != null ? ArrayUtils.Sum(aaCounts[i]) : -1;
                result[i].PredictedSn = sn[i];
            }
            // Sort by lastIntensity
            int[] orderLastI = ArrayUtils.Order(lastIntensity);
            // ArrayUtils.Order sorts ascending, so reversing it puts the highest last intensity
            // first.
            ArrayUtils.Revert(orderLastI);
            var result1 = new Candidate[result.Length];
            for (int i = 0; i < orderLastI.Length; i++)
            {
                result1[i] = result[orderLastI[i]];
                // Example: LastIntensity 2,000,000 and ionInjectTime 50 give IonCount (2,000,000 /
                // 1000) * 50 = 100,000.
                result1[i].IonCount = (result1[i].RefPeak.LastIntensity / 1000) * ionInjectTime;
            }
            return result1;
        }

        public void SetSequencedCandidates(List<Candidate> candidates)
        {
            // A null list is ignored. Each candidate's RefPeak must come from the latest Next
            // call, because IsotopeClusterIndex and LabelIndex are renumbered on every scan.
            if (candidates != null)
            {
                foreach (Candidate c in candidates)
                {
                    // PredictedSn was copied from the MsmsScanNumber assigned in
                    // GetPeaksForSequencing, so the peak keeps the number it was offered under.
                    c.RefPeak.MsmsScanNumber = c.PredictedSn;
                    c.RefPeak.MarkedMsmsScanNumber = c.PredictedSn;
                    c.RefPeak.Sequenced = true;
                    c.RefPeak.Marked = false;
                    RealTimeIsotopeCluster ic;
                    // The whole isotope cluster of the reference peak is flagged, so no other
                    // member is offered again. Marked is cleared so the template no longer forces
                    // it.
                    ic = isotopeClusters[c.RefPeak.IsotopeClusterIndex];
                    ic.Uid = c.RefPeak.Uid;
                    foreach (int m in ic.Members)
                    {
                        int k = m;
                        peaks[k].Sequenced = true;
                        peaks[k].SequenceCount++;
                        peaks[k].Marked = false;
                    }
                    int labelIndex = c.RefPeak.LabelIndex;
                    // For a peak in a label cluster, every peak with the same LabelIndex and all
                    // members of those peaks' isotope clusters are flagged too. This way the
                    // partner channels are not sequenced separately.
                    if (labelIndex != -1)
                    {
                        foreach (RealTimePeak p in peaks)
                        {
                            if (p.LabelIndex == labelIndex)
                            {
                                p.Sequenced = true;
                                p.SequenceCount++;
                                p.Marked = false;
                                ic = isotopeClusters[p.IsotopeClusterIndex];
                                foreach (int m in ic.Members)
                                {
                                    int k = m;
                                    peaks[k].Sequenced = true;
                                    peaks[k].SequenceCount++;
                                    peaks[k].Marked = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        public List<double> RetentionTimes
        {
            get { return times; }
        }

        /// <param name="spec">2d array: first dim marks masses and intensities</param>
        private static void ConvertSpec(double[,] spec, out double[] masses, out float[] intensities)
        {
            // Copies the two rows into separate arrays, narrowing intensities to float.
            var n = spec.GetLength(1);
            masses = new double[n];
            intensities = new float[n];
            for (var i = 0; i < n; i++)
            {
                masses[i] = spec[0, i];
                intensities[i] = (float)spec[1, i];
            }
        }

        private RealTimePeak[] GetPeaksForSequencing()
        {
            // Template-marked peaks from the current scan take the first slots, and the subclass
            // only fills what is left of topx.
            var fromSelectedRegions = GetTopMarkedPeaks();
            // The template counter follows the same increments as msmsId in the loop below.
            // Example: msmsId 1000000 and two marked peaks record pairs ending in 1000001 and
            // 1000002, and those two peaks, first in all, receive exactly those scan numbers. A
            // third peak from SequencingLogic gets 1000003.
            var template = msmsId;
            for (var i = 0; i < fromSelectedRegions.Length; i++)
            {
                template++;
                msmsScanNumberPairs1.Add(fromSelectedRegions[i].MarkedMsmsScanNumber);
                msmsScanNumberPairs2.Add(template);
            }
            // In Sequenced targeting with a template, only peaks inherited from the template are
            // returned and SequencingLogic is not consulted.
            var fromSelectedPeaks = targeting == RealTimeTargetingMode.Sequenced && templatePeakList != null
                ? new RealTimePeak[0]
                : SequencingLogic(topx - fromSelectedRegions.Length);
            var all = ArrayUtils.Concat(fromSelectedRegions, fromSelectedPeaks);
            for (var i = 0; i < all.Length; i++)
            {
                msmsId++;
                all[i].MsmsScanNumber = msmsId;
            }
            return all;
        }

        private RealTimePeak[] GetTopMarkedPeaks()
        {
            var marked = new List<RealTimePeak>();
            // Only peaks marked through the template, not yet sequenced, and seen in the current
            // scan qualify.
            foreach (RealTimePeak p in GetMarkedPeaks())
            {
                if (p.LastScanIndex == index)
                {
                    marked.Add(p);
                }
            }

            var fromSelectedRegions = marked.ToArray();
            var lastIntens = new double[fromSelectedRegions.Length];
            for (var i = 0; i < lastIntens.Length; i++)
            {
                // Negating the intensities lets the ascending Order sort from the most intense to
                // the least.
                lastIntens[i] = -fromSelectedRegions[i].LastIntensity;
            }
            var ord = ArrayUtils.Order(lastIntens);
            fromSelectedRegions = ArrayUtils.SubArray(fromSelectedRegions, ord);
            // Don't dynamically limit this count.
            if (fromSelectedRegions.Length > topx)
            {
                // After sorting, this keeps the topx most intense peaks.
                fromSelectedRegions = ArrayUtils.SubArray(fromSelectedRegions, topx);
            }
            return fromSelectedRegions;
        }

        private RealTimePeak[] GetMarkedPeaks()
        {
            var marked = new List<RealTimePeak>();
            foreach (RealTimePeak p in peaks)
            {
                if (p.Marked && !p.Sequenced)
                {
                    marked.Add(p);
                }
            }

            return marked.ToArray();
        }

        private void MatchIsotope()
        {
            // For each current isotope cluster, a monoisotopic m/z is estimated from its most
            // intense member and looked up in the template list near that member's last retention
            // time.
            foreach (RealTimeIsotopeCluster cl in isotopeClusters)
            {
                var members = cl.Members;
                var l = ArrayUtils.SubArray(intens, members);
                int ind = ArrayUtils.MaxInd(l);
                int memb = members[ind];
                // The member's position inside the theoretical pattern is its index in the cluster
                // plus IsotopePatternStart. The average mass offset of that isotope from the
                // monoisotope is converted to m/z by dividing by the charge and then subtracted.
                var m = mz[memb] - MolUtil.GetAverageDifferenceToMonoisotope(mz[memb] * cl.Charge, ind + cl.IsotopePatternStart) / cl.Charge;
                int charge = cl.Charge;
                var time = (float)times[peaks[memb].LastScanIndex];
                int[] cands = templatePeakList.MatchIsotope(m, charge, time, massPpmTol, timeTol,
                                extrapolator, true, dynamicTimeWindow);
                if (cands.Length == 0) continue;
                var ddm = new double[cands.Length];
                for (var i = 0; i < ddm.Length; i++)
                {
                    ddm[i] = Math.Abs(m - templatePeakList.GetMonoMz(cands[i]));
                }
                // Candidates are tried in order of increasing absolute m/z difference, and at most
                // maxTolerance of them are tried.
                var ord = ArrayUtils.Order(ddm);
                for (var i = 0; i < Math.Min(ord.Length, maxTolerance); i++)
                {
                    bool foundMatch = false;
                    int best = cands[ord[i]];
                    // A template entry that was sequenced and not marked makes the local peak
                    // count as sequenced.
                    if (templatePeakList.IsSequenced(best) && !templatePeakList.IsMarked(best))
                    {
                        peaks[memb].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(best);
                        peaks[memb].Sequenced = true;
                        peaks[memb].SequenceCount++;
                        foundMatch = true;
                    }
                    // A marked template entry marks the local peak and stores the template's scan
                    // number, which GetTopMarkedPeaks and MsmsScanNumberPairs later use. The loop
                    // stops at the first candidate that matched either way.
                    if (templatePeakList.IsMarked(best))
                    {
                        peaks[memb].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(best);
                        peaks[memb].Marked = true;
                        peaks[memb].MarkedMsmsScanNumber = templatePeakList.GetMsmsScanNumber(best);
                        foundMatch = true;
                    }
                    if(foundMatch) break;
                }
            }
        }

        private void MatchSilac()
        {
            foreach (RealTimeSilacCluster cl in silacClusters)
            {
                // Repeats the template lookup of MatchIsotope for each channel of each label
                // cluster. Here the isotope position comes from the label cluster's per-channel
                // pattern start, and the channel index and amino acid counts also go into the
                // match.
                int[] iCis = cl.GetIsotopeClusterIndices(multiplicity);
                int[] aaCounts = cl.AaCounts;
                int[] ips = cl.GetIsotopePatternStart(multiplicity);
                for (int si = 0; si < iCis.Length; si++)
                {
                    int i = iCis[si];
                    RealTimeIsotopeCluster ic = isotopeClusters[i];
                    var l = ArrayUtils.SubArray(intens, ic.Members);
                    int ind = ArrayUtils.MaxInd(l);
                    var memb = ic.Members[ind];
                    var m = mz[memb] - MolUtil.GetAverageDifferenceToMonoisotope(mz[memb] * ic.Charge, ips[si] + ind) / ic.Charge;
                    int charge = ic.Charge;
                    int labelInd = si;
                    var time = (float)times[peaks[memb].LastScanIndex];
                    int[] cands = templatePeakList.MatchSilac(m, charge, labelInd, time, aaCounts, massPpmTol, timeTol,
                                    extrapolator, true, dynamicTimeWindow);
                    if (cands.Length == 0) continue;
                    // One candidate is chosen by GetBestCandidate instead of a sorted scan over
                    // several candidates.
                    int best = templatePeakList.GetBestCandidate(m, cands);
                    if (templatePeakList.IsSequenced(best) && !templatePeakList.IsMarked(best))
                    {
                        peaks[memb].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(best);
                        peaks[memb].Sequenced = true;
                        peaks[memb].SequenceCount++;
                    }
                    if (templatePeakList.IsMarked(best))
                    {
                        peaks[memb].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(best);
                        peaks[memb].Marked = true;
                        peaks[memb].MarkedMsmsScanNumber = templatePeakList.GetMsmsScanNumber(best);
                    }
                }
            }
        }

        private void WriteFinishedClusters(int pos)
        {
            // Every index list below is computed from the previous scan's peaks and clusters for
            // the scan leaving the cache. Label clusters come first, then isotope clusters without
            // a label cluster, then sequenced peaks outside any isotope cluster.
            int[] finishedSilacClusters = GetFinishedSilacClusters(pos);
            foreach (int icInd in finishedSilacClusters)
            {
                RealTimeSilacCluster sc = silacClusters[icInd];
                var clusters = ArrayUtils.SubArray(isotopeClusters, sc.GetIsotopeClusterIndices(multiplicity));
                var ps = sc.GetIsotopePatternStart(multiplicity);
                peakList.AddSilac(sc, clusters, mz, mzErr, peaks, intens, times, ps, targeting);
                if (templatePeakList != null)
                {
                    // MatchLastSilac reads the entry just appended by AddSilac, so it must run
                    // right after each AddSilac.
                    MatchLastSilac();
                }
            }

            int[] finishedIsotopeClusters = GetFinishedUnpairedIsotopeClusters(pos);
            foreach (int icInd in finishedIsotopeClusters)
            {
                RealTimeIsotopeCluster c = isotopeClusters[icInd];
                double[] d;
                // The pattern's first mass is the neutral mass of the lowest-m/z member. It is
                // fitted to the average pattern at that mass, and the fitted start index is stored
                // with the cluster.
                double[][] e = GetIsotopePattern(c, out d, mz, mzErr, intens);
                double[] f = e[1];
                double g = e[0][0];
                double[][] h = MolUtil.GetAverageIsotopePattern(g, true);
                double fit;
                int startInd = h[1].Fit(f, out fit);
                peakList.AddIso(c, -1, -1, mz, mzErr, peaks, intens, times, startInd, targeting);
            }

            int[] finishedSingleSequencedPeaks = GetFinishedSequencedSinglePeaks(pos);
            foreach (int peakInd in finishedSingleSequencedPeaks)
            {
                peakList.AddPeak(peaks[peakInd], times);
            }
        }

        public void MatchLastSilac()
        {
            // Uses the label cluster most recently added to peakList. For each of its isotope
            // entries it looks up a template match and, for the best one, adds a point that pairs
            // this run's apex time with the template's time to the extrapolator.
            var sci = peakList.SilacCount - 1;
            var cis = peakList.GetIsoIndices(sci);
            var aaCounts = peakList.GetAaCounts(sci);
            for (var i = 0; i < cis.Length; i++)
            {
                var memb = cis[i];
                var m = peakList.GetMonoMz(memb);
                var charge = peakList.GetCharge(memb);
                var labelInd = i;
                var time = peakList.GetMaxTime(memb);
                int[] cands = templatePeakList.MatchSilac(m, charge, labelInd, time, aaCounts, massPpmTol, timeTol,
                                extrapolator, false, dynamicTimeWindow);
                if (cands.Length == 0) continue;
                int best = templatePeakList.GetBestCandidate(m, cands);
                extrapolator.AddPoint(time, templatePeakList.GetMaxTime(best));
            }
        }

        private int[] GetFinishedSequencedSinglePeaks(int pos)
        {
            // Peaks outside any isotope cluster are only written when they carry a Uid other than
            // -1 and ended at pos.
            var res = new List<int>();
            for (int i = 0; i < peaks.Length; i++)
                if (peaks[i].IsotopeClusterIndex == -1 && peaks[i].Uid != -1 && peaks[i].LastScanIndex == pos)
                    res.Add(i);

            return res.ToArray();
        }

        private int[] GetFinishedUnpairedIsotopeClusters(int pos)
        {
            // Isotope clusters with a label cluster are skipped here because AddSilac already
            // wrote them.
            int[] ind = GetUnpairedIsotopeIndices(peaks);
            var res = new List<int>();
            foreach (int i in ind)
            {
                RealTimeIsotopeCluster c = isotopeClusters[i];
                int minScanNum = GetLastScanNumber(c);
                if (minScanNum == pos)
                    res.Add(i);
            }
            return res.ToArray();
        }

        private int[] GetFinishedSilacClusters(int pos)
        {
            var res = new List<int>();
            for (int i = 0; i < silacClusters.Length; i++)
            {
                RealTimeSilacCluster c = silacClusters[i];
                int minScanNum = GetLastScanNumber(c);
                if (minScanNum == pos)
                    res.Add(i);
            }
            return res.ToArray();
        }

        private int GetLastScanNumber(RealTimeIsotopeCluster c)
        {
            // The last scan is the largest LastScanIndex of any member. A cluster with no members
            // returns int.MinValue and so never equals a scan index.
            int maxInd = int.MinValue;
            foreach (int i in c.Members)
            {
                RealTimePeak ps = peaks[i];
                int maxIndPs = ps.LastScanIndex;
                if (maxIndPs > maxInd)
                    maxInd = maxIndPs;
            }
            return maxInd;
        }

        private int GetLastScanNumber(RealTimeSilacCluster c)
        {
            // Same as for an isotope cluster, but over the members of every isotope cluster in the
            // label cluster, so it is finished only once all channels have ended.
            int maxInd = int.MinValue;
            int[] ics = c.GetIsotopeClusterIndices(multiplicity);
            foreach (int ic in ics)
            {
                RealTimeIsotopeCluster cl = isotopeClusters[ic];
                foreach (int i in cl.Members)
                {
                    RealTimePeak ps = peaks[i];
                    int maxIndPs = ps.LastScanIndex;
                    if (maxIndPs > maxInd)
                        maxInd = maxIndPs;
                }
            }
            return maxInd;
        }

        private static int[] GetUnpairedIsotopeIndices(IEnumerable<RealTimePeak> p)
        {
            // Uses the HashSet<int> alias, so each cluster index appears once. The order of the
            // returned array is not defined.
            var inds = new HashSet();
            foreach (RealTimePeak ps in p)
            {
                if (ps.LabelIndex == -1 && ps.IsotopeClusterIndex != -1)
                {
                    inds.Add(ps.IsotopeClusterIndex);
                }
            }
            return ArrayUtils.ToArray(inds);
        }

        private int[] GetCharges(RealTimePeak[] p)
        {
            // A peak outside any isotope cluster keeps charge 0.
            var res = new int[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int isoInd = p[i].IsotopeClusterIndex;
                if (isoInd >= 0)
                    res[i] = isotopeClusters[isoInd].Charge;
            }
            return res;
        }

        private void GetSilac(RealTimePeak[] p, out double[][] mzs, out float[][] intensities, out int[][] aaCounts)
        {
            // For peaks in a label cluster, each channel contributes the LastMz and Intensity of
            // its best peak in the current scan, or NaN if it has none. Peaks in no label cluster
            // keep null entries in all three outputs.
            mzs = new double[p.Length][];
            intensities = new float[p.Length][];
            aaCounts = new int[p.Length][];
            // AA content
            for (int i = 0; i < p.Length; i++)
            {
                int ici = p[i].IsotopeClusterIndex;
                if (ici >= 0)
                {
                    int sci = isotopeClusters[ici].SilacClusterIndex;
                    if (sci >= 0)
                    {
                        RealTimeSilacCluster sc = silacClusters[sci];
                        int[] isoInds = sc.GetIsotopeClusterIndices(multiplicity);
                        var mzsInner = new double[isoInds.Length];
                        var intensitiesInner = new float[isoInds.Length];
                        for (int ii = 0; ii < isoInds.Length; ii++)
                        {
                            RealTimeIsotopeCluster iso = isotopeClusters[isoInds[ii]];
                            RealTimePeak peak = GetBestPeak(iso);
                            mzsInner[ii] = peak != null ? peak.LastMz : double.NaN;
                            intensitiesInner[ii] = peak != null ? (float)peak.Intensity : float.NaN;
                        }
                        mzs[i] = mzsInner;
                        intensities[i] = intensitiesInner;
                        aaCounts[i] = sc.AaCounts;
                    }
                }
            }
        }

        private int[][] GetAaContent(RealTimePeak[] p)
        {
            // Returns each peak's label cluster amino acid counts, or null for peaks outside a
            // label cluster.
            var res = new int[p.Length][];
            for (int i = 0; i < p.Length; i++)
            {
                int ici = p[i].IsotopeClusterIndex;
                if (ici >= 0)
                {
                    int sci = isotopeClusters[ici].SilacClusterIndex;
                    if (sci >= 0)
                        res[i] = silacClusters[sci].AaCounts;
                }
            }
            return res;
        }

        private float[] GetSumIntensities(RealTimePeak[] p)
        {
            // Only members seen in the current scan contribute, so the sum reflects this spectrum
            // and not the whole elution profile. A peak without an isotope cluster gets 0.
            var res = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int isoInd = p[i].IsotopeClusterIndex;
                if (isoInd >= 0)
                    res[i] = GetSumIntensity(isotopeClusters[isoInd]);
            }
            return res;
        }

        private float[] GetMaxIntensities(RealTimePeak[] p)
        {
            // Same restriction to the current scan as the sum, with 0 when no member qualifies.
            var res = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int isoInd = p[i].IsotopeClusterIndex;
                if (isoInd >= 0)
                    res[i] = GetMaxIntensity(isotopeClusters[isoInd]);
            }
            return res;
        }

        private float[] GetLastIntensities(RealTimePeak[] p)
        {
            var res = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                res[i] = p[i].LastIntensity;
            }
            return res;
        }

        protected void SetSequenced(IEnumerable<RealTimeSilacCluster> sc)
        {
            // Flags every member of every isotope cluster of the given label clusters and
            // increments each SequenceCount. Marked is left unchanged.
            foreach (RealTimeSilacCluster s in sc)
            {
                int[] iCis = s.GetIsotopeClusterIndices(multiplicity);
                foreach (int i in iCis)
                {
                    RealTimeIsotopeCluster ic = isotopeClusters[i];
                    foreach (int member in ic.Members)
                    {
                        RealTimePeak p = peaks[member];
                        p.Sequenced = true;
                        p.SequenceCount++;
                    }
                }
            }
        }

        protected void SetSequenced(IEnumerable<RealTimeIsotopeCluster> sc)
        {
            foreach (RealTimeIsotopeCluster eachIc in sc)
            {
                foreach (int member in eachIc.Members)
                {
                    RealTimePeak p = peaks[member];
                    p.Sequenced = true;
                    p.SequenceCount++;
                }
            }
        }

        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeSilacCluster[] scOut)
        {
            // The two narrow overloads call the three-output version and throw away the output
            // they do not need.
            RealTimeIsotopeCluster[] _;
            return GetBestPeaks(sc, out scOut, out _);
        }

        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeIsotopeCluster[] icOut)
        {
            RealTimeSilacCluster[] _;
            return GetBestPeaks(sc, out _, out icOut);
        }

        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeSilacCluster[] scOut, out RealTimeIsotopeCluster[] icOut)
        {
            // For each label cluster, the most intense peak across all channels in the current
            // scan is picked. Clusters whose best intensity is below intensityThreshold are left
            // out, so the three outputs stay parallel.
            var res = new List<RealTimePeak>();
            var scOut1 = new List<RealTimeSilacCluster>();
            var icOut1 = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeSilacCluster clS in sc)
            {
                float maxInt = 0;
                RealTimePeak maxPeak = null;
                RealTimeIsotopeCluster maxIso = null;
                foreach (int i in clS.GetIsotopeClusterIndices(multiplicity))
                {
                    RealTimeIsotopeCluster clI = isotopeClusters[i];
                    foreach (int peakInd in clI.Members)
                    {
                        RealTimePeak p = peaks[peakInd];
                        if (p.LastScanIndex != index) continue; // reject features from past scans (due to missing scans)
                        var i1 = p.LastIntensity;
                        // maxInt starts at 0 and the comparison is strict, so peaks with zero,
                        // negative or NaN intensity are never chosen.
                        if (!(i1 > maxInt)) continue;
                        maxInt = i1;
                        maxPeak = p;
                        maxIso = clI;
                    }
                }

                if (maxPeak != null && maxInt >= intensityThreshold)
                {
                    res.Add(maxPeak);
                    scOut1.Add(clS);
                    icOut1.Add(maxIso);
                }
            }
            scOut = scOut1.ToArray();
            icOut = icOut1.ToArray();
            return res.ToArray();
        }

        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeIsotopeCluster> sc, out RealTimeIsotopeCluster[] scOut)
        {
            // Same selection as the label version, applied to single isotope clusters.
            var res = new List<RealTimePeak>();
            var scOut1 = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeIsotopeCluster clI in sc)
            {
                float maxInt = 0;
                RealTimePeak maxPeak = null;
                foreach (int peakInd in clI.Members)
                {
                    RealTimePeak p = peaks[peakInd];
                    if (p.LastScanIndex != index) continue; // reject features from past scans (due to missing scans)
                    var i = p.LastIntensity;
                    if (!(i > maxInt)) continue;
                    maxInt = i;
                    maxPeak = p;
                }

                if (maxPeak != null && maxInt >= intensityThreshold)
                {
                    res.Add(maxPeak);
                    scOut1.Add(clI);
                }
            }
            scOut = scOut1.ToArray();
            return res.ToArray();
        }

        protected RealTimePeak GetBestPeak(RealTimeIsotopeCluster sc)
        {
            // Starting at -1 lets a zero-intensity peak be chosen. The result is null when no
            // member was seen in the current scan, which GetSilac turns into NaN.
            float maxI = -1;
            RealTimePeak maxP = null;
            foreach (int peakInd in sc.Members)
            {
                RealTimePeak p = peaks[peakInd];
                if (p.LastScanIndex != index) continue; // reject features from past scans (due to missing scans)
                var i = p.LastIntensity;
                if (!(i > maxI)) continue;
                maxI = i;
                maxP = p;
            }
            return maxP;
        }

        private float GetSumIntensity(RealTimeIsotopeCluster c)
        {
            var members = c.Members;
            float sum = 0;
            foreach (int mem in members)
            {
                RealTimePeak p = peaks[mem];
                if (p.LastScanIndex == index)
                {
                    var i = p.LastIntensity;
                    sum += i;
                }
            }
            return sum;
        }

        private float GetMaxIntensity(RealTimeIsotopeCluster c)
        {
            var members = c.Members;
            float max = 0;
            foreach (int mem in members)
            {
                RealTimePeak p = peaks[mem];
                if (p.LastScanIndex == index)
                {
                    var i = p.LastIntensity;
                    max = Math.Max(i, max);
                }
            }
            return max;
        }

        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClusters()
        {
            var res = new List<RealTimeIsotopeCluster>();
            // Only isotope clusters outside any label cluster, with no sequenced member, and with
            // a neutral mass of at least 700 from the lowest-m/z member. Example: m/z 350.5 at
            // charge 2 gives (350.5 - 1.00728) * 2 ≈ 698.99, which is skipped.
            foreach (RealTimeIsotopeCluster c in isotopeClusters)
            {
                if (c.SilacClusterIndex != -1) continue;
                if ((mz[c.Members[0]] - Molecule.massProton)*c.Charge < 700) continue;
                bool unsequenced = true;
                foreach (int m in c.Members)
                {
                    RealTimePeak p = peaks[m];
                    if (p.Sequenced)
                    {
                        unsequenced = false;
                        break;
                    }
                }
                if (unsequenced)
                {
                    res.Add(c);
                }
            }
            return res.ToArray();
        }

        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClustersInSilac()
        {
            var res = new List<RealTimeIsotopeCluster>();
            // The counterpart for isotope clusters inside a label cluster. There is no mass cutoff
            // here.
            foreach (RealTimeIsotopeCluster c in isotopeClusters)
            {
                if (c.SilacClusterIndex == -1) continue;
                bool unsequenced = true;
                foreach (int m in c.Members)
                {
                    RealTimePeak p = peaks[m];
                    if (p.Sequenced)
                    {
                        unsequenced = false;
                        break;
                    }
                }
                if (unsequenced)
                {
                    res.Add(c);
                }
            }

            return res.ToArray();
        }

        protected RealTimeSilacCluster[] GetUnsequencedSilacClusters()
        {
            var res = new List<RealTimeSilacCluster>();
            // A label cluster counts as unsequenced only if no member peak of any of its channels
            // is flagged.
            foreach (RealTimeSilacCluster sc in silacClusters)
            {
                // See if any of the IsotopeClusters has been sequenced in the past
                bool unsequenced = true;
                foreach (int i in sc.GetIsotopeClusterIndices(multiplicity))
                {
                    foreach (int m in isotopeClusters[i].Members)
                    {
                        RealTimePeak p = peaks[m];
                        if (p.Sequenced)
                        {
                            unsequenced = false;
                            break;
                        }
                    }
                    if (!unsequenced)
                        break;
                }
                if (unsequenced)
                {
                    res.Add(sc);
                }
            }
            return res.ToArray();
        }


        #region Building of isotope profiles
        private void UpdatePeaks(int minInd)
        {
            // curr is the scan just added and is always the last cached list.
            RealTimeCentroidList curr = cache[index - minInd];

            // atMax[k] becomes true once centroid k of curr has been attached to an existing peak.
            // Claimed centroids are skipped when older scans are searched.
            var atMax = new bool[curr.Count];
            // Older scans are visited from the most recent backwards, so a centroid is attached to
            // the latest peak it matches. Older scans only serve peaks that skipped a scan.
            for (int prevIndex = index - 1; prevIndex >= minInd; prevIndex--)
            {
                // Contains centroids with matches and lists of matching centroid indices in curr as values.
                var ratio2 = new Dictionary<int, List<int>>();
                var prev = cache[prevIndex - minInd];
                for (int currIndex = 0; currIndex < curr.Count; currIndex++)
                {
                    if (atMax[currIndex]) continue;
                    var currMz = curr.MzCentroid[currIndex];
                    // -1 means the previous list returned no centroid. Otherwise the nearest
                    // centroid must still pass the ppm test.
                    var prevNN = prev.GetClosestIndex(currMz);
                    if (prevNN == -1) continue;
                    var prevMz = prev.MzCentroid[prevNN];
                    if (!MassMatch(currMz, prevMz, massMatchPpm)) continue;
                    // Several current centroids can share the same nearest previous centroid. They
                    // are grouped under that previous index so only one of them extends the peak.
                    if (!ratio2.ContainsKey(prevNN))
                        ratio2.Add(prevNN, new List<int>());
                    ratio2[prevNN].Add(currIndex);
                }
                foreach (KeyValuePair<int, List<int>> kv in ratio2)
                {
                    if (kv.Value.Count > 1)
                    {
                        List<int> l = kv.Value;
                        double diff = double.MaxValue;
                        int keepInd = -1;
                        for (int i = 0; i < l.Count; i++)
                        {
                            var dm = Math.Abs(curr.MzCentroid[l[i]] - prev.MzCentroid[kv.Key]);
                            // The strict comparison keeps the first closest centroid on ties.
                            // Centroids that lose stay unclaimed and may match an older scan or
                            // start a new peak.
                            if (!(dm < diff))
                            {
                                continue;
                            }
                            diff = dm;
                            keepInd = i;
                        }
                        if (atMax[l[keepInd]]) continue;
                        {
                            RealTimePeak pp = prev.Peaks[kv.Key];
                            // Only a successful Grow claims the centroid. If Grow fails, the
                            // centroid remains free for older scans.
                            bool grew = pp.Grow(index, l[keepInd], curr);
                            if (grew)
                                atMax[l[keepInd]] = true;
                        }
                    }
                    else
                    {
                        if (atMax[kv.Value[0]]) continue;
                        {
                            RealTimePeak pp = prev.Peaks[kv.Key];
                            bool grew = pp.Grow(index, kv.Value[0], curr);
                            if (grew)
                                atMax[kv.Value[0]] = true;
                        }
                    }
                }
            }
            // Centroids no earlier peak took are given a fresh RealTimePeak through Grow.
            for (int i = 0; i < curr.Count; i++)
            {
                if (atMax[i]) continue;
                var rtp = new RealTimePeak();
                rtp.Grow(index, i, curr);
            }
        }

        public static bool MassMatch(double m1, double m2, double ppm)
        {
            // The difference is taken relative to the mean mass. Example: 500.000 and 500.003 give
            // 2 * 0.003 / 1000.003 * 1e6 ≈ 6.0 ppm, which passes at 7 ppm.
            double delta = 2 * Math.Abs(m1 - m2) / (m1 + m2) * 1000000;
            return delta <= ppm;
        }

        #endregion


        private RealTimePeak[] CurrentPeaks
        {
            // Collects every peak attached to a cached centroid whose Count is above 1, so a peak
            // seen in only one scan is not clustered yet.
            get
            {
                if (cache == null)
                    return new RealTimePeak[0];

                var ics = new HashSet<int>();
                var scs = new HashSet<int>();
                var ps = new HashSet<RealTimePeak>();
                foreach (RealTimeCentroidList p in cache)
                {
                    var rtp = p.Peaks;
                    foreach (RealTimePeak pp in rtp)
                    {
                        RealTimePeak peaki = pp;
                        if (peaki != null && peaki.Count > 1)
                        {
                            ps.Add(peaki);
                            if (peaki.IsotopeClusterIndex >= 0)
                                ics.Add(peaki.IsotopeClusterIndex);
                            if (peaki.LabelIndex >= 0)
                                scs.Add(peaki.LabelIndex);
                        }
                    }
                }
                // peaks still holds the previous scan's array, whose indices match those just
                // collected. This keeps peaks that left the cache while an isotope cluster member
                // or label partner is still cached. The HashSet drops duplicates, and the result
                // is unordered until DetectIsotopeClusters sorts it.
                foreach (RealTimePeak p in peaks)
                {
                    RealTimePeak peaki = p;
                    if (ics.Contains(peaki.IsotopeClusterIndex) || scs.Contains(peaki.LabelIndex))
                        ps.Add(peaki);
                }
                return ArrayUtils.ToArray(ps);
            }
        }

        public bool DynamicTimeWindow
        {
            get { return dynamicTimeWindow; }
            set { dynamicTimeWindow = value; }
        }

        public double GetIsotopeClusterIntensity(RealTimeIsotopeCluster ic, float[] intensities)
        {
            // Returns the largest member intensity from the given array, indexed like peaks, or 0
            // when all are non-positive.
            var d = 0d;
            var mems = ic.Members;
            for (var j = 0; j < mems.Length; j++)
            {
                var d2 = intensities[mems[j]];
                if (d2 > d)
                    d = d2;

            }
            return d;
        }

        private void FindSilacPartners()
        {
            List<RealTimeSilacCluster> res;
            // Each branch replaces silacClusters. CalcSilacProperties then writes the new label
            // indices onto clusters and peaks.
            switch (multiplicity)
            {
                // Singlets: every isotope cluster becomes its own label cluster. It is kept only
                // if its pattern fits the average isotope pattern at its first neutral mass with
                // correlation of at least theorIsotopeCorrelationThreshold.
                case 1:
                    res = new List<RealTimeSilacCluster>();
                    for (var i = 0; i < isotopeClusters.Length; i++)
                    {
                        var cl = new RealTimeSilacCluster(i);
                        double[] d;
                        double[][] pattern1 = GetIsotopePattern(isotopeClusters[cl.IsotopeClusterindex1], out d, mz, mzErr,
                            intens);
                        double[] intensities1 = pattern1[1];
                        double mass1 = pattern1[0][0];
                        double[][] testPattern = MolUtil.GetAverageIsotopePattern(mass1, true);
                        double corr;
                        int ipsi = testPattern[1].Fit(intensities1, out corr);
                        cl.TheorIsotopeCorr = corr;
                        cl.IsotopePatternStart1 = ipsi;
                        res.Add(cl);
                    }
                    silacClusters = res.ToArray();
                    silacClusters = ExtractIsotopeCorrelation(silacClusters, theorIsotopeCorrelationThreshold);
                    allAas = new AminoAcid[0];
                    break;
                case 2:
                    res = new List<RealTimeSilacCluster>();

                    // Pairs are only searched between isotope clusters of the same charge, one
                    // charge at a time from minCharge to maxCharge.
                    int chargeCount = maxCharge - minCharge + 1;
                    var lpsByCharge = new LabelPair[chargeCount][];
                    allAas = MolUtil.CalcAllAas(new[] {labels1});
                    char[] singleLetters = AminoAcids.GetSingleLetters(allAas);
                    var labelCombis =
                        new LabelCombinations(
                            labels1,
                            maxLabeledAa, singleLetters);
                    for (var i = 0; i < chargeCount; i++)
                    {
                        lpsByCharge[i] = FindPairs(minCharge + i, labelCombis);
                        lpsByCharge[i] = LabelAssembly.MakeConsistent(lpsByCharge[i]);
                        for (var j = 0; j < lpsByCharge[i].Length; j++)
                        {
                            var lp = lpsByCharge[i][j];
                            var c = new RealTimeSilacCluster(lp);
                            double[] d;
                            double[][] pattern1 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex1], out d, mz, mzErr,
                                intens);
                            double[][] pattern2 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex2], out d, mz, mzErr,
                                intens);
                            // The first cluster's pattern is convolved with the CalcDiff2
                            // distribution and the second's with the CalcDiff1 distribution.
                            // SumWeights merges both into diffDist and returns in ind offsets that
                            // are added to the fitted start below.
                            Molecule heavy = labelCombis.CalcDiff2(c.AaCounts);
                            Molecule light = labelCombis.CalcDiff1(c.AaCounts);
                            double[][] pattHeavy = heavy.GetIsotopeDistribution(0.2);
                            double[][] pattLight = light.GetIsotopeDistribution(0.2);
                            double mass = pattern1[0][0];
                            double[][] convolvedHeavy = Molecule.Convolute(pattern1, pattHeavy, 0.2, 1);
                            double[][] convolvedLight = Molecule.Convolute(pattern2, pattLight,
                                0.2, 1);
                            int[] ind;
                            double[] diffDist = LabelAssembly.SumWeights(new[]
                            {
                                convolvedHeavy,
                                convolvedLight,
                            }, out ind);
                            // The reference is the average pattern at the first cluster's neutral
                            // mass, convolved with the same CalcDiff2 distribution as the first
                            // cluster, so both sides of the fit include that difference.
                            double[][] testPattern = MolUtil.GetAverageIsotopePattern(mass, true);
                            testPattern = Molecule.Convolute(testPattern, pattHeavy, 0.2, 1e-6);
                            double corr;
                            int ipsi = testPattern[1].Fit(diffDist, out corr);
                            c.TheorIsotopeCorr = corr;
                            c.IsotopePatternStart1 = ipsi + ind[0];
                            c.IsotopePatternStart2 = ipsi + ind[1];
                            res.Add(c);
                        }
                    }
                    silacClusters = res.ToArray();
                    silacClusters = ExtractIsotopeCorrelation(silacClusters, theorIsotopeCorrelationThreshold);
                    break;
                case 3:
                    FindSilacTriplets();
                    break;
            }
            CalcSilacProperties();
        }

        private static RealTimeSilacCluster[] ExtractIsotopeCorrelation(IEnumerable<RealTimeSilacCluster> clusters, double threshold)
        {
            var res = new List<RealTimeSilacCluster>();
            foreach (RealTimeSilacCluster c in clusters)
            {
                // The comparison is inclusive, so a correlation exactly at the threshold is kept.
                if (c.TheorIsotopeCorr >= threshold)
                {
                    res.Add(c);
                }
            }
            return res.ToArray();
        }

        private void FindSilacTriplets()
        {
            // Pairs are searched between channels 0 and 1, 0 and 2, and 1 and 2 for each charge.
            // Triangles built from them become triplets, and fitting with filtering follows after
            // all charges.
            int chargeCount = maxCharge - minCharge + 1;
            allAas = MolUtil.CalcAllAas(new[] { labels1, labels2 });
            char[] singleLetters = AminoAcids.GetSingleLetters(allAas);
            var labelCombis01 = new LabelCombinations(labels1, maxLabeledAa, singleLetters);
            var labelCombis02 = new LabelCombinations(labels2, maxLabeledAa, singleLetters);
            var labelCombis12 = new LabelCombinations(labels1, labels2, maxLabeledAa, singleLetters);
            var res = new List<RealTimeSilacCluster>();
            for (var i = 0; i < chargeCount; i++)
            {
                // used is shared by the full and two-sided triangle searches of one charge and
                // starts empty for every charge. The pair arrays are passed by ref, so the second
                // search sees what the first left.
                var used = new HashSet<int>();
                LabelPair[] pairs01 = FindPairs(minCharge + i, labelCombis01);
                LabelPair[] pairs02 = FindPairs(minCharge + i, labelCombis02);
                LabelPair[] pairs12 = FindPairs(minCharge + i, labelCombis12);
                LabelPair[,] fullTriangles = LabelAssembly.FindFullTriangles(ref pairs01, ref pairs02, ref pairs12, used);
                for (var j = 0; j < fullTriangles.GetLength(0); j++)
                {
                    res.Add(new RealTimeSilacCluster(fullTriangles[j, 0], fullTriangles[j, 1], fullTriangles[j, 2]));
                }
                LabelPair[,] twoSidedTriangles = LabelAssembly.FindTwoSidedTriangles(ref pairs01, ref pairs02, ref pairs12, used);
                for (var j = 0; j < twoSidedTriangles.GetLength(0); j++)
                {
                    res.Add(new RealTimeSilacCluster(twoSidedTriangles[j, 0], twoSidedTriangles[j, 1], twoSidedTriangles[j, 2]));
                }
            }
            silacClusters = res.ToArray();
            foreach (RealTimeSilacCluster c in silacClusters)
            {
                CalcSilacClusterProperties(c, labelCombis01, labelCombis02);
            }
            silacClusters = ExtractIsotopeCorrelation(silacClusters, theorIsotopeCorrelationThreshold);
        }

        public void CalcSilacClusterProperties(RealTimeSilacCluster c, LabelCombinations labelCombinations01, LabelCombinations labelCombinations02)
        {
            // Builds for each channel the composition it lacks relative to a common total maxAll.
            // Light parts are brought to their element-wise maximum via fill1 and fill2, heavy
            // parts are added on top, and each diffX becomes maxAll minus that channel's
            // composition.
            Molecule light1 = labelCombinations01.CalcDiff1(c.AaCounts);
            Molecule heavy1 = labelCombinations01.CalcDiff2(c.AaCounts);
            Molecule light2 = labelCombinations02.CalcDiff1(c.AaCounts);
            Molecule heavy2 = labelCombinations02.CalcDiff2(c.AaCounts);
            Molecule maxLight = Molecule.Max(light1, light2);
            Molecule fill1 = Molecule.GetDifferences(maxLight, light1).Item1;
            Molecule fill2 = Molecule.GetDifferences(maxLight, light2).Item1;
            Molecule diff0 = maxLight;
            Molecule diff1 = Molecule.Sum(heavy1, fill1);
            Molecule diff2 = Molecule.Sum(heavy2, fill2);
            Molecule maxAll = Molecule.Max(Molecule.Max(diff0, diff1), diff2);
            diff0 = Molecule.GetDifferences(maxAll, diff0).Item1;
            diff1 = Molecule.GetDifferences(maxAll, diff1).Item1;
            diff2 = Molecule.GetDifferences(maxAll, diff2).Item1;

            double[] massErrors;
            double[][] pattern0 = null;
            double[][] pattern1 = null;
            double[][] pattern2 = null;
            // A channel index of -1 leaves its pattern and convolution null, and null is what
            // SumWeights then receives for that channel.
            if (c.IsotopeClusterindex1 >= 0)
                pattern0 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex1], out massErrors, mz, mzErr, intens);
            if (c.IsotopeClusterindex2 >= 0)
                pattern1 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex2], out massErrors, mz, mzErr, intens);
            if (c.IsotopeClusterindex3 >= 0)
                pattern2 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex3], out massErrors, mz, mzErr, intens);

            double[][] dist0 = diff0.GetIsotopeDistribution(0.2);
            double[][] dist1 = diff1.GetIsotopeDistribution(0.2);
            double[][] dist2 = diff2.GetIsotopeDistribution(0.2);
            double[][] convolved0 = null;
            double[][] convolved1 = null;
            double[][] convolved2 = null;
            if (pattern0 != null)
                convolved0 = Molecule.Convolute(pattern0, dist0, 0.2, 1);
            if (pattern1 != null)
                convolved1 = Molecule.Convolute(pattern1, dist1, 0.2, 1);
            if (pattern2 != null)
                convolved2 = Molecule.Convolute(pattern2, dist2, 0.2, 1);
            int[] ind;
            double[] diffDist = LabelAssembly.SumWeights(new[] { convolved0, convolved1, convolved2 }, out ind);

            // The reference mass comes from the first channel present. The reference pattern is
            // convolved with diff0, the same distribution used for channel 0.
            double mass = double.NaN;
            if (pattern0 != null)
                mass = pattern0[0][0];
            else if (pattern1 != null)
                mass = pattern1[0][0];
            else if (pattern2 != null)
                mass = pattern2[0][0];
            double[][] testPattern = MolUtil.GetAverageIsotopePattern(mass, true);
            testPattern = Molecule.Convolute(testPattern, dist0, 0.2, 1e-6);
            double corr;
            int ipsi = testPattern[1].Fit(diffDist, out corr);
            c.IsotopePatternStart1 = ipsi + ind[0];
            c.IsotopePatternStart2 = ipsi + ind[1];
            c.IsotopePatternStart3 = ipsi + ind[2];
            c.TheorIsotopeCorr = corr;
        }

        public void CalcSilacProperties()
        {
            // Peaks and isotope clusters persist across scans, so all old label links are cleared
            // before the new silacClusters are written. If an isotope cluster appeared in several
            // label clusters, the last one wins.
            foreach (RealTimePeak p in peaks)
            {
                p.LabelIndex = -1;
            }
            foreach (RealTimeIsotopeCluster ic in isotopeClusters)
            {
                ic.SilacClusterIndex = -1;
            }
            for (int i = 0; i < silacClusters.Length; i++)
            {
                RealTimeSilacCluster sc = silacClusters[i];
                foreach (int ici in new[] { sc.IsotopeClusterindex1, sc.IsotopeClusterindex2, sc.IsotopeClusterindex3 })
                {
                    if (ici == -1) continue;
                    isotopeClusters[ici].SilacClusterIndex = i;
                    foreach (int member in isotopeClusters[ici].Members)
                    {
                        peaks[member].LabelIndex = i;
                    }
                }
            }
        }

        public RealTimePeak GetPeak(int peakIndex)
        {
            // Indices are only valid for the arrays built by the latest Next call.
            return peaks[peakIndex];
        }

        public RealTimeIsotopeCluster GetIsotopeCluster(int isotopeIndex)
        {
            return isotopeClusters[isotopeIndex];
        }

        private LabelPair[] FindPairs(int charge, LabelCombinations labelCombinations)
        {

            List<LabelPair> res = new List<LabelPair>();
            // cis holds the isotope clusters of this charge. The tolerance widens the m/z bounding
            // box by the largest label mass difference plus one, divided by the charge.
            int[] cis = isotopeClusterIdsByCharge[charge - minCharge];
            double mzTol = (labelCombinations.MaxMassDiff + 1) / charge;

            // Patterns, bounding boxes and time profiles are computed once per cluster, because
            // the double loop below visits each one many times.
            double[][][] isoPatts = new double[cis.Length][][];
            var parentMassErrors = new double[cis.Length][];
            for (int i = 0; i < cis.Length; i++)
            {
                isoPatts[i] = GetIsotopePattern(isotopeClusters[cis[i]],
                                      out parentMassErrors[i], mz, mzErr, intens);
            }
            var bbs = new double[cis.Length][];
            for (int i = 0; i < cis.Length; i++)
            {
                bbs[i] = GetBoundingBox(isotopeClusters[cis[i]]);
            }
            var profiles = new float[cis.Length][];
            var minIndices = new int[cis.Length];
            for (int i = 0; i < cis.Length; i++)
            {
                RealTimeIsotopeCluster ic = isotopeClusters[cis[i]];
                profiles[i] = CalcIsotopeClusterProfile(ic, out minIndices[i]);
            }
            for (int i = 0; i < cis.Length; i++)
            {
                double m1min = bbs[i][0];
                double m1max = bbs[i][1];
                // Both orders (i, j) and (j, i) are tested, because IsSilacPair convolves the two
                // patterns with different distributions.
                for (int j = 0; j < cis.Length; j++)
                {
                    if (i == j)
                        continue;
                    double m2min = bbs[j][0];
                    double m2max = bbs[j][1];
                    // The pair is skipped when the two bounding boxes, widened by mzTol, do not
                    // overlap.
                    if (m1min > m2max + mzTol)
                    {
                        continue;
                    }
                    if (m2min > m1max + mzTol)
                    {
                        continue;
                    }

                    int cOff;
                    // Correlates the summed intensity profiles over scans and returns through cOff
                    // the scan offset that IsSilacPair passes on to Correlate.
                    double cCorr = LabelAssembly.Correlate(profiles[i], minIndices[i],
                                                    profiles[j], minIndices[j], 1, out cOff);

                    if (cCorr < 0.5)
                        continue;
                    int[] labelCounts;
                    double diffIsotopeCorrelation;
                    double ratio;
                    if (IsSilacPair(cis[i], cis[j], isoPatts[i], parentMassErrors[i], isoPatts[j], parentMassErrors[j],
                                labelCombinations, cOff, out labelCounts,
                                out diffIsotopeCorrelation, out ratio))
                    {
                        res.Add(new LabelPair(cis[i], cis[j], labelCounts, diffIsotopeCorrelation, cCorr, ratio, cOff));
                    }
                }
            }

            return res.ToArray();
        }

        /// <summary>
        /// Properties of each pair of IsotoepClusters are aggregated as a profile over time.
        /// This method builds an absolute profile of a single IsotopeCluster along arbitrary time.
        /// Useful for matching IsotopeCluster time profiles. 
        /// </summary>
        private float[] CalcIsotopeClusterProfile(RealTimeIsotopeCluster cl, out int minIndex)
        {
            // Sums all members' intensities per scan into one profile. Each member's points are
            // interpolated across its gaps first.
            int[] items = cl.Members;
            int count = items.Length;
            var peaks1 = new RealTimePeak[count];
            for (int i = 0; i < count; i++)
            {
                peaks1[i] = peaks[items[i]];
            }
            var scanNumbers = new int[count][];
            var minScanInds = new int[count];
            var maxScanInds = new int[count];
            for (int i = 0; i < count; i++)
            {
                scanNumbers[i] = peaks1[i].GetScanIndices();
                minScanInds[i] = scanNumbers[i][0];
                maxScanInds[i] = scanNumbers[i][scanNumbers[i].Length - 1];
            }
            minIndex = ArrayUtils.Min(minScanInds);
            int maxIndex = ArrayUtils.Max(maxScanInds);
            int n = maxIndex - minIndex + 1;
            // Example: members spanning scans 10 to 12 give minIndex 10, n 3 and five slots. Scan
            // 10 lands in res[1], and after minIndex-- res[k] stands for scan 9 + k, with res[0]
            // and res[4] left at zero.
            var res = new float[n + 2];
            for (int j = 0; j < count; j++)
            {
                var sns = scanNumbers[j];
                var ints = new double[sns.Length];
                for (var i = 0; i < ints.Length; i++)
                {
                    ints[i] = peaks1[j].GetIntensity(i);
                }
                // Interpolation may lengthen sns and ints, so the loop bound uses the
                // interpolated count.
                LabelAssembly.Interpolate(ref sns, ref ints);
                for (int i = 0; i < sns.Length; i++)
                    res[sns[i] - minIndex + 1] += (float)ints[i];
            }
            // The profile must return an empty slot at the 1st position, thus minIndex is reduced by one
            minIndex--;
            return res;
        }

        private double[] GetBoundingBox(RealTimeIsotopeCluster c)
        {
            // Members are sorted by m/z in DetectIsotopeClusters, so the first and last give the
            // cluster's m/z range.
            int[] mems = c.Members;
            double min = mz[mems[0]];
            double max = mz[mems[mems.Length - 1]];
            return new[] { min, max };
        }

        private bool IsSilacPair(int isoId1, int isoId2, double[][] pattern1, double[] errors1, double[][] pattern2, double[] errors2, LabelCombinations labelCombinations, int offset, out int[] counts, out double isotopeCorrelation, out double ratio)
        {
            var maxCorrelation = double.MinValue;
            var bestInd = -1;
            double[] theor1 = null, theor2 = null, res1 = null, res2 = null;
            // Each label partition is tried. The first pattern is convolved with the partition's
            // second distribution and the second pattern with its first. A partition that passes
            // the pattern test is ranked by difference-space elution correlation.
            for (var lci = 0; lci < labelCombinations.PartitionCount; lci++)
            {
                var heavy = labelCombinations.GetIsotopeDistribution1(lci);
                var light = labelCombinations.GetIsotopeDistribution2(lci);
                double[] theor1Loop, theor2Loop, res1Loop, res2Loop;
                Molecule.ConvoluteWithoutErrors(pattern1[0], pattern1[1], light[0], light[1], 1, 1, out theor1Loop, out res1Loop);
                Molecule.ConvoluteWithoutErrors(pattern2[0], pattern2[1], heavy[0], heavy[1], 1, 1, out theor2Loop, out res2Loop);
                double correlation;
                if (LabelAssembly.IsotopePatternsMatch(theor1Loop, res1Loop, theor2Loop, res2Loop, silacIsotopeCorrelationThreshold,
                                                       out correlation, new Tolerance(1, Unit.Ppm)))
                {
                    int[] inds = { isoId1, isoId2 };
                    var prop = new[] { light, heavy };
                    double cor = Correlate(inds, prop, new[] { 0, offset });
                    // A partition needs at least silacTimeCorrelationThreshold and must beat the
                    // best so far strictly, so on ties the lowest partition index wins.
                    if (cor >= silacTimeCorrelationThreshold && cor > maxCorrelation)
                    {
                        maxCorrelation = cor;
                        bestInd = lci;
                        theor1 = theor1Loop;
                        theor2 = theor2Loop;
                        res1 = res1Loop;
                        res2 = res2Loop;
                    }
                }
            }
            // Counts, ratio and correlation are derived only for the winning partition. Without a
            // winner the outputs are null and NaN and the method returns false.
            if (bestInd != -1)
            {
                var heavy = labelCombinations.GetIsotopeDistribution1(bestInd);
                var light = labelCombinations.GetIsotopeDistribution2(bestInd);
                counts = labelCombinations.GetPartition(bestInd);
                ratio = LabelAssembly.CalcRatio(theor1, theor2, res1, res2);
                int[] inds = { isoId1, isoId2 };
                var prop = new[] { light, heavy };
                isotopeCorrelation = Correlate(inds, prop, new[] { 0, offset });
                return true;
            }
            counts = null;
            isotopeCorrelation = double.NaN;
            ratio = double.NaN;
            return false;
        }

        /// <summary>
        /// Calculates the isotopeCorrelation of two IsotopeClusters in difference space.
        /// </summary>
        private double Correlate(int[] isoInd, double[][][] diffDistr, int[] offsets)
        {
            // Only the first two vectors are compared, so this serves pairs.
            Dictionary<Tuple<int, int>, double>[] vectors = Vectorize(isoInd, diffDistr, offsets);
            return LabelAssembly.Correlate(vectors[0], vectors[1]);
        }

        /// <summary>
        /// Maps Isotopeclusters from mass space to difference space.
        /// </summary>
        private Dictionary<Tuple<int, int>, double>[] Vectorize(int[] isoInd, double[][][] diffDistr, int[] offsets)
        {
            // An index of -1 becomes a null cluster, which the overload below skips.
            var ics = new RealTimeIsotopeCluster[isoInd.Length];
            for (var i = 0; i < ics.Length; i++)
            {
                if (isoInd[i] != -1)
                    ics[i] = isotopeClusters[isoInd[i]];
            }

            return Vectorize(ics, diffDistr, offsets);
        }

        /// <summary>
        /// Maps Isotopeclusters from mass space to difference space.
        /// </summary>
        private Dictionary<Tuple<int, int>, double>[] Vectorize(RealTimeIsotopeCluster[] ics, double[][][] diffDistr,
                                                                int[] offsets)
        {
            // Member masses are converted to neutral masses and passed together with each member's
            // intensity and scan index series. charge is that of the last non-null cluster and
            // stays -1 when all are null.
            int arrCount = diffDistr.Length;
            var mzs2 = new double[arrCount][];
            var times2 = new float[arrCount][][];
            var scanNumbers2 = new int[arrCount][][];
            int charge = -1;
            for (int j = 0; j < arrCount; j++)
            {
                if (ics[j] == null)
                {
                    continue;
                }
                int[] mems = ics[j].Members;
                charge = ics[j].Charge;
                mzs2[j] = new double[mems.Length];
                times2[j] = new float[mems.Length][];
                scanNumbers2[j] = new int[mems.Length][];
                for (int i = 0; i < mems.Length; i++)
                {
                    mzs2[j][i] = charge * (mz[mems[i]] - Molecule.massProton);
                    RealTimePeak ps = peaks[mems[i]];
                    times2[j][i] = ps.GetIntensities();
                    scanNumbers2[j][i] = ps.GetScanIndices();
                }
            }
            return RatioCalculation.Vectorize(mzs2, times2, scanNumbers2,
                                              charge, diffDistr, offsets);
        }

        private void DetectIsotopeClusters()
        {
            // The scratch lists must exist before ImproveIsotopeClusterIndices clears and fills
            // them.
            resultClusters = new List<int[]>();
            resultClusterCharges = new List<byte>();
            peaks = CurrentPeaks;
            mz = new double[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                mz[i] = peaks[i].CenterMass;
            }
            // peaks, mz, mzErr and intens are reordered together by m/z. All member indices
            // produced afterwards refer to this order.
            int[] order = ArrayUtils.Order(mz);
            mz = ArrayUtils.SubArray(mz, order);
            peaks = ArrayUtils.SubArray(peaks, order);
            mzErr = new float[peaks.Length];
            intens = new float[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                mzErr[i] = (float)peaks[i].MzError;
                intens[i] = (float)peaks[i].Intensity;
            }

            // Every starting cluster gets charge 0, so the first improvement pass splits each one
            // and assigns its charges.
            int[][] clusterInd = CalcClusterIndices();
            var clusterCharges = new byte[clusterInd.Length];
            bool hasChanged;
            // A cluster of charge 0 is always split or assigned a charge, and a charge outside the
            // range is dropped. So the loop only stops once every remaining cluster has a charge
            // between minCharge and maxCharge.
            while (true)
            {
                clusterInd = ImproveIsotopeClusterIndices(clusterInd, ref clusterCharges, out hasChanged);
                if (!hasChanged)
                {
                    break;
                }
            }
            resultClusters = null;
            resultClusterCharges = null;

            // Peaks left in no cluster keep IsotopeClusterIndex -1.
            int[] icis = new int[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                icis[i] = -1;
            }
            for (int i = 0; i < clusterInd.Length; i++)
            {
                int n = clusterInd[i].Length;
                for (int j = 0; j < n; j++)
                {
                    icis[clusterInd[i][j]] = i;
                }
            }
            for (int i = 0; i < peaks.Length; i++)
            {
                RealTimePeak p = peaks[i];
                p.IsotopeClusterIndex = icis[i];
            }
            isotopeClusters = new RealTimeIsotopeCluster[clusterInd.Length];
            for (int i = 0; i < clusterInd.Length; i++)
            {
                int charge = clusterCharges[i];
                int[] members = clusterInd[i];
                var ms = new double[members.Length];
                for (int j = 0; j < members.Length; j++)
                {
                    ms[j] = mz[members[j]];
                }
                // Members are sorted by m/z again, which GetBoundingBox and the isotope pattern
                // code rely on.
                int[] order1 = ArrayUtils.Order(ms);
                members = ArrayUtils.SubArray(members, order1);
                isotopeClusters[i] = new RealTimeIsotopeCluster(members, charge);
            }
            FitIsotopeClusterDistribution();
            isotopeClusterIdsByCharge = SortIsotopeClusterIndicesByCharge();
        }

        private int[][] SortIsotopeClusterIndicesByCharge()
        {
            // One bucket per charge from minCharge to maxCharge. Every cluster's charge lies in
            // this range after the improvement loop.
            int n = maxCharge - minCharge + 1;
            var cis = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                cis[i] = new List<int>();
            }
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                RealTimeIsotopeCluster c = isotopeClusters[i];
                cis[c.Charge - minCharge].Add(i);
            }
            var res = new int[n][];
            for (int i = 0; i < n; i++)
            {
                res[i] = cis[i].ToArray();
            }
            return res;
        }

        private void FitIsotopeClusterDistribution()
        {
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                var cluster = isotopeClusters[i];
                double[] massError;
                // The pattern is fitted to the average isotope pattern at the neutral mass of its
                // lowest-m/z member. The fit quality and the matching start index within the
                // theoretical pattern are stored.
                double[][] pattern = GetIsotopePattern(cluster, out massError,
                                                       mz, mzErr, intens);
                double[] intensities = pattern[1];
                double monoMass = pattern[0][0];
                double[][] testPattern = MolUtil.GetAverageIsotopePattern(monoMass, true);
                double probability;
                int startInd = testPattern[1].Fit(intensities, out probability);
                cluster.IsotopeCorrelation = probability;
                cluster.IsotopePatternStart = startInd;
            }
        }

        private static double[][] GetIsotopePattern(RealTimeIsotopeCluster c, out double[] massErrors, double[] mz, float[] mzErr, float[] intensities)
        {
            // Returns neutral masses in row 0 and intensities in row 1, and scales the m/z errors
            // by the charge. Example: m/z 500.5 at charge 2 gives 2 * (500.5 - 1.00728) ≈ 998.985.
            int[] iso = c.Members;
            int charge = c.Charge;
            var pattern = new double[2][];
            pattern[0] = new double[iso.Length];
            pattern[1] = new double[iso.Length];
            massErrors = new double[iso.Length];
            for (int i = 0; i < iso.Length; i++)
            {
                pattern[0][i] = charge * (mz[iso[i]] - Molecule.massProton);
                pattern[1][i] = intensities[iso[i]];
                massErrors[i] = mzErr[iso[i]] * charge;
            }
            return pattern;
        }

        private int[][] CalcClusterIndices()
        {
            var nl = new NeighbourList();
            for (int i = 0; i < peaks.Length; i++)
            {
                // Peaks with Count above 150 never take part in an isotope link.
                if (peaks[i].Count > 150)
                    continue;
                var m = mz[i];
                var merr = mzErr[i];
                // mz is ascending, so only earlier peaks within 1.1 below m can be isotope
                // neighbours. This covers the C13 spacing even at charge 1.
                var minPossInd = ArrayUtils.CeilIndex(mz, m - 1.1);
                for (int j = minPossInd; j < i; j++)
                {
                    if (peaks[j].Count > 150)
                        continue;
                    var mprev = mz[j];
                    var merrprev = mzErr[j];
                    var dm = Math.Abs(mprev - m);
                    // The tolerance is five times the combined error of both peaks. Its square
                    // goes to FitsMassDifference.
                    var mtol = 5 * Math.Sqrt(merrprev * merrprev + merr * merr);
                    if (dm > Molecule.c13C12Diff + mtol)
                    {
                        continue;
                    }
                    // The spacing must suit some charge from minCharge to maxCharge, and the two
                    // elution profiles must correlate, before the link is stored.
                    if (!DeIsotoping.FitsMassDifference(dm, mtol * mtol, minCharge, maxCharge, Math.Min(mprev, m))) continue;
                    if (CalcCorrelation(peaks[j], peaks[i]) < correlationThreshold) continue;
                    nl.Add(j, i);
                }
            }
            var res = new List<int[]>();
            for (int i = 0; i < peaks.Length; i++)
            {
                // Each position whose neighbour entry is not empty yields the cluster
                // NeighbourList returns for it, sorted by m/z.
                if (nl.IsEmptyAt(i)) continue;
                var cl = nl.GetClusterAt(i);
                var sortedByMass = SortByMass(cl, mz);
                res.Add(sortedByMass);
            }
            return res.ToArray();
        }

        private static int[] SortByMass(int[] c, double[] mz)
        {
            var masses = new double[c.Length];
            for (int i = 0; i < c.Length; i++)
            {
                masses[i] = mz[c[i]];
            }
            int[] order = ArrayUtils.Order(masses);
            return ArrayUtils.SubArray(c, order);
        }

        private static double CalcCorrelation(RealTimePeak psI, RealTimePeak psJ)
        {
            // Both intensity series are placed on the shared scan range, with one zero slot added
            // at each end.
            var s1 = psI.GetScanIndices();
            var s2 = psJ.GetScanIndices();
            var minInd = Math.Min(s1[0], s2[0]);
            var maxInd = Math.Max(s1[s1.Length - 1], s2[s2.Length - 1]);
            var n = maxInd - minInd + 1;
            var invI = new double[n + 2];
            //Setze extreme 0.
            var iI = psI.GetIntensities();
            for (var i = 0; i < s1.Length; i++)
            {
                invI[s1[i] - minInd + 1] = iI[i];
            }
            var invJ = new double[n + 2];
            var iJ = psJ.GetIntensities();
            for (var i = 0; i < s2.Length; i++)
            {
                invJ[s2[i] - minInd + 1] = iJ[i];
            }
            // Remove data at positions where I and J are 0
            var count1 = 0;
            var invLen = invI.Length;
            var invInd = new int[invLen];
            for (var i = 0; i < invLen; i++)
            {
                // Scans where both peaks are zero are removed, but the two padding ends are kept,
                // so the cosine compares only scans where at least one peak was seen.
                if (invI[i] > 0 || invJ[i] > 0 || i == 0 || i == invLen - 1)
                {
                    invInd[count1++] = i;
                }
            }
            invInd = ArrayUtils.SubArray(invInd, count1);
            invI = ArrayUtils.SubArray(invI, invInd);
            invJ = ArrayUtils.SubArray(invJ, invInd);
            return ArrayUtils.Cosine(invI, invJ);
        }



        private int[][] SplitIsotopeCluster(int[] m, out int resultCharge)
        {
            int n = m.Length;
            // A cluster with fewer than two members cannot be split and throws.
            if (n < 2)
                throw new Exception("Cannot split cluster of length " + n + ".");
            int[] retNew = new int[0];
            // Clusters of more than 100 members are halved by position without a charge search.
            // Both halves keep charge 0 and are split again in the next pass.
            if (n > 100)
            {
                resultCharge = 0;
                retNew = new int[n / 2];
                for (int i = 0; i < retNew.Length; i++)
                    retNew[i] = i;
            }
            else
            {

                var correlationMatrix = new float[n][];
                var subPs = new RealTimePeak[n];
                for (int i = 0; i < n; i++)
                {
                    subPs[i] = peaks[m[i]];
                }

                // Lower-triangular matrix: entry [i][j] with j < i holds the profile correlation
                // of members i and j.
                for (int i = 0; i < n; i++)
                {
                    correlationMatrix[i] = new float[i];
                    for (int j = 0; j < i; j++)
                    {
                        correlationMatrix[i][j] = (float)CalcCorrelation(subPs[i], subPs[j]);
                    }
                }

                var clusterMZs = ArrayUtils.SubArray(mz, m);
                var clusterIntensities = ArrayUtils.SubArray(intens, m);

                int maxCharge2 = 0;
                // For each charge from high to low and each start member, the longest match set
                // wins. With strict comparison, a tie keeps the higher charge and the earlier
                // start.
                for (int charge = maxCharge; charge >= minCharge; charge--)
                {
                    for (int i = 0; i < n; i++) //startInd
                    {
                        int[] ret2 = DeIsotoping.GetMatches(charge, i, correlationThreshold,
                                                            correlationMatrix, clusterMZs,
                                                            clusterIntensities,
                                                            isotopeValleyFactor, ppmTol, true);
                        if (ret2.Length > retNew.Length)
                        {
                            retNew = ret2;
                            maxCharge2 = charge;
                        }
                    }
                }
                resultCharge = maxCharge2;
                for (int i = 0; i < n; i++)
                {
                    correlationMatrix[i] = null;
                }
            }
            retNew = ArrayUtils.UniqueValues(retNew);
            // Indices in retNew are positions within m. If they do not cover all of m, the matched
            // part comes first and the remainder second. Otherwise the cluster is returned whole,
            // with the charge found.
            if (retNew.Length < n)
            {
                int[] comp = ArrayUtils.Complement(retNew, n);
                return new[]
                {
                    ArrayUtils.SubArray(
                        m
                        , retNew),
                    ArrayUtils.SubArray(
                        m
                        , comp)
                };
            }
            return new[] { m };
        }

        private int[][] ImproveIsotopeClusterIndices(int[][] clusterInd, ref byte[] clusterCharges, out bool hasChanged)
        {
            hasChanged = false;
            resultClusters.Clear();
            resultClusterCharges.Clear();
            for (int i = 0; i < clusterInd.Length; i++)
            {
                var charge = clusterCharges[i];
                if (charge > 0)
                {
                    // Clusters with a charge outside minCharge to maxCharge are dropped, and this
                    // counts as a change so the loop runs again.
                    if (charge < minCharge || charge > maxCharge)
                        hasChanged = true;
                    else
                    {
                        resultClusters.Add(clusterInd[i]);
                        resultClusterCharges.Add(charge);
                    }
                }
                else
                {
                    int value;
                    int[][] clusterSplit = SplitIsotopeCluster(clusterInd[i], out value);
                    if (clusterSplit.Length > 1)
                        hasChanged = true;
                    for (int l = 0; l < clusterSplit.Length; l++)
                    {
                        // Single-member parts are not carried forward, so isolated peaks leave the
                        // clustering.
                        if (clusterSplit[l].Length == 1)
                        {
                        }
                        else if (clusterSplit[l].Length > 1)
                        {
                            resultClusters.Add(clusterSplit[l]);
                            // Only the first part, the matched set, receives the found charge. The
                            // remainder gets 0 and is split again in the next pass.
                            if (l == 0)
                            {
                                resultClusterCharges.Add((byte)value);
                            } // don't remove charges, keep monoisotopic peak information
                            else
                            {
                                resultClusterCharges.Add(0);
                            }
                        }
                        clusterSplit[l] = null;
                    }
                }
                clusterInd[i] = null;
            }
            for (int i = 0; i < clusterInd.Length; i++)
                clusterInd[i] = null;
            clusterCharges = resultClusterCharges.ToArray();
            return resultClusters.ToArray();
        }

        protected static int[] GetSn(RealTimePeak[] ps)
        {
            var res = new int[ps.Length];
            for (int i = 0; i < res.Length; i++)
            {
                // Returns each peak's MsmsScanNumber, which Next stores as PredictedSn.
                res[i] = ps[i].MsmsScanNumber;
            }
            return res;
        }

        protected static double[] GetMz(RealTimePeak[] ps)
        {
            var res = new double[ps.Length];
            for (int i = 0; i < res.Length; i++)
            {
                // Uses LastMz, the m/z from the peak's most recent scan.
                res[i] = ps[i].LastMz;
            }
            return res;
        }

        protected static void SortCandidates<T>(ref T[] candidates, ref RealTimePeak[] ps)
        {
            // Sorts both arrays together by decreasing LastIntensity. A NaN intensity is treated
            // as 0 and so sorts after all positive ones.
            var tmp2 = new float[ps.Length];
            for (var i = 0; i < ps.Length; i++)
            {
                tmp2[i] = !float.IsNaN(ps[i].LastIntensity) ? -ps[i].LastIntensity : 0;
            }
            var ord = ArrayUtils.Order(tmp2);
            candidates = ArrayUtils.SubArray(candidates, ord);
            ps = ArrayUtils.SubArray(ps, ord);
        }
    }
}
