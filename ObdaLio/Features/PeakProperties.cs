/*
 * Computes per-run quality values from a run's peak list and its raw MS1 and MS2 spectra, and
 * stores them on the run's peak list layer. CalcPeakProperties reads the parameters and, depending
 * on a flag and the file's run type, runs up to three passes; each pass builds its own Run from
 * the same path. Each pass walks isotope clusters or MS2 scans in order. Peaks are bulk-loaded in
 * batches of collected indices through the GetNextPeakInds helpers, and the last MS1 spectrum is
 * kept until the MS1 scan changes. Values that cannot be computed are set to NaN, or to -1 or 0
 * for integer arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseLib.Data;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Raw;
using MsLib.Util;

namespace ObdaLio.Features
{
    public static class PeakProperties
    {
        /// <summary>
        /// Limit on how many peak indices a batch collects before ReadPeaks is called, and the
        /// MaxEntries of the cache in the MS1 pass. The collectors check the count only between
        /// clusters or scans, so a batch can exceed it by the indices of one cluster or scan.
        /// </summary>
        private const int MAX_PEAKS = 2000000;

        // Calculate additional peak properties based on the raw file or the peak file for the given index.
        public static void CalcPeakProperties(string mqparFile, int fileIndex)
        {
            // Parameters are read from the mqpar file on every call; fileIndex selects both the
            // file path and the group parameters.
            var param = DorleRaParams.Read(mqparFile);
            var hasDoneSomething = false; // this is useful for dia data which does neither

            // calc reporter intensity fractions
            if (param.calcPeakProperties || param.GetGroupParamsForFile(fileIndex).lcmsRunType == LcmsRunType.ReporterIon)
            {
                // Runs when the flag is set or the file's group is a reporter-ion run, so
                // reporter-ion runs get these values even with the flag off.
                CalcIntensityPercentageMsms(param.FilePaths[fileIndex]);
                hasDoneSomething = true;
            }

            // calc intensity fractions of peptides
            if (param.calcPeakProperties)
            {
                // Both of these passes run only under calcPeakProperties.
                CalcIntensityPercentageMs(param.FilePaths[fileIndex]);
                CalcPrecursorIntensity(param.FilePaths[fileIndex]);
                hasDoneSomething = true;
            }

            // wait half a second when nothing was calculated
            if (!hasDoneSomething)
            {
                // Fixed half-second pause when no pass ran.
                Thread.Sleep(500);
            }
        }

        // Calculation of the precursor intensity percentage compared to all intensities in the precursor scan.
        private static void CalcIntensityPercentageMs(string filename)
        {
            // Computes, for each isotope cluster, the share of MS1 intensity inside an isolation
            // window around the cluster's m/z that falls within the cluster's own peaks.
            var run = new Run(filename);
            var posLayer = run.GetPosLayer();
            var rawFile = posLayer.RawFileLayer;
            var peaks = posLayer.PeakListLayer;
            double[] massesAll = null;
            float[] intensAll = null;
            // -1 forces the first spectrum read; after that, arrays are reused while consecutive
            // clusters map to the same MS1 scan.
            var lastLoadedMs = -1;

            // One entry per isotope cluster, indexed like the clusters.
            var intensityFractionsMs = new float[peaks.IsotopeClusterCount];

            // Median MS2 isolation width, or 4 without MS2 scans; for example, width 2 at m/z 500
            // gives the window 499 to 501.
            var isolationWidth = GetIsolationWidth(rawFile);
            var nextPeaksCache = new Cache<int, Peak>
            {
                MaxEntries = MAX_PEAKS
            };

            // ci marks the first cluster not covered by a loaded batch; when j reaches it, the
            // next batch is collected and ci moves past it.
            int ci = 0, j = 0;
            while (j < peaks.IsotopeClusterCount)
            {
                if (j == ci)
                {
                    nextPeaksCache.Clear();
                    var inds = GetNextPeakInds3(ref ci, MAX_PEAKS, peaks);
                    peaks.ReadPeaks(nextPeaksCache, inds);
                }

                var isotope = peaks.GetIsotopeCluster(j);
                var rt = isotope.RetentionTime;
                var ms1Scan = rawFile.GetMs1IndexFromRt(rt);

                if (ms1Scan != lastLoadedMs)
                {
                    try
                    {
                        // A failed read marks only this cluster as NaN; lastLoadedMs is not
                        // updated, so the next cluster on the same scan tries the read again.
                        rawFile.GetMs1SpectrumArray(ms1Scan, false, out massesAll, out intensAll);
                        lastLoadedMs = ms1Scan;
                    }
                    catch (Exception)
                    {
                        intensityFractionsMs[j] = float.NaN;
                        j++;
                        continue;
                    }
                }

                var inds2 = isotope.GetStandardMembers(peaks.CenterMz[isotope.Members[0]]);
                // Same test that GetNextPeakInds3 uses to leave a cluster's peaks out of a batch;
                // the first standard member's center m/z anchors the window.
                if (inds2.Length == 0)
                {
                    intensityFractionsMs[j] = float.NaN;
                    j++;
                    continue;
                }
                var centerInd = inds2[0];
                var mz = peaks.CenterMz[centerInd];
                var minMz = mz - isolationWidth/2;
                var maxMz = mz + isolationWidth/2;
                // CeilIndex and FloorIndex give the first and last spectrum points inside [minMz,
                // maxMz]; a negative result from either yields NaN.
                var minInd = ArrayUtils.CeilIndex(massesAll, minMz);
                var maxInd = ArrayUtils.FloorIndex(massesAll, maxMz);
                if (minInd < 0 || maxInd < 0)
                {
                    intensityFractionsMs[j] = float.NaN;
                    j++;
                    continue;
                }
                // total intensity
                double totalIntensity = 0;
                for (var i = minInd; i <= maxInd; i++)
                {
                    totalIntensity += intensAll[i];
                }

                // peak intensity
                double peakIntensity = 0;
                foreach (var peakInd in isotope.Members)
                {
                    var peak = peaks.GetPeak(peakInd);
                    // Only members with a point in this MS1 scan contribute; ScanIndex is
                    // binary-searched, so it must be sorted ascending.
                    var peakPosInd = Array.BinarySearch(peak.ScanIndex, ms1Scan);
                    if (peakPosInd < 0)
                        continue;
                    // Each member's m/z range in this scan is clipped to the isolation window, so
                    // its points are also counted in totalIntensity.
                    var peakMinMz = Math.Max(peak.GetMinMz(peakPosInd), minMz);
                    var peakMaxMz = Math.Min(peak.GetMaxMz(peakPosInd), maxMz);
                    var peakMinInd = ArrayUtils.CeilIndex(massesAll, peakMinMz);
                    var peakMaxInd = ArrayUtils.FloorIndex(massesAll, peakMaxMz);
                    for (var i = peakMinInd; i <= peakMaxInd; i++)
                    {
                        peakIntensity += intensAll[i];
                    }
                }
                // Example: a window sum of 1000 with member points summing to 250 gives 0.25. A
                // window sum of 0 gives NaN or infinity by floating-point division.
                intensityFractionsMs[j] = (float) (peakIntensity/totalIntensity);

                j++;
            }

            // Only assigns the array to the layer; this pass calls no write method.
            peaks.IntensityFractionsMs = intensityFractionsMs;
        }

        // Returns indices of the peaks of the next peak isotope clusters.
        private static int[] GetNextPeakInds3(ref int i, int maxPeaks, PeakListLayer peakList)
        {
            // loop over next isotope clusters and collect all corresponding peaks
            var inds = new List<int>();
            // Collects member peak indices of consecutive clusters from i onward until the count
            // reaches maxPeaks or the clusters run out; i is left at the first uncollected
            // cluster.
            while (inds.Count < maxPeaks && i < peakList.IsotopeClusterCount)
            {
                IsotopeCluster ic = peakList.GetIsotopeCluster(i);
                int[] standard = ic.GetStandardMembers(peakList.CenterMz[ic.Members[0]]);
                // i advances before the skip, so clusters without standard members are still
                // consumed.
                i++;
                if (standard.Length == 0)
                    continue;
                inds.AddRange(ic.Members);
            }
            // return indices of the relevant peaks
            return ArrayUtils.UniqueValues(inds.ToArray());
        }

        // Returns the median isolation width of MS2 scans.
        private static double GetIsolationWidth(RawFileLayer file)
        {
            // With no MS2 scans a fixed width of 4 is returned, and no median of an empty array is
            // taken.
            if (file.Ms2Count == 0)
                return 4;

            var isolationWidths = new double[file.Ms2Count];
            for (var i = 0; i < isolationWidths.Length; i++)
            {
                // Width of each scan's isolation window, upper bound minus lower bound.
                isolationWidths[i] = file.GetMs2IsolationMax(i) - file.GetMs2IsolationMin(i);
            }
            return ArrayUtils.Median(isolationWidths);
        }

        // Calculate Precursor Intensity and some other properties/assessments
        // Code was only adapted to use peaklist file
        private static void CalcPrecursorIntensity(string filename)
        {
            // For each MS2 scan position i, fills the precursor MS1 scan number, the precursor
            // peak's original intensity at that scan, that intensity relative to the profile
            // maximum, the scan offset from the apex and the matching retention time difference,
            // then persists them with WritePrecursorData.
            var run = new Run(filename);
            var posLayer = run.GetPosLayer();
            var rawFile = posLayer.RawFileLayer;
            var peaks = posLayer.PeakListLayer;

            peaks.PrecursorFullScanNumbers = new int[rawFile.Ms2Count];
            peaks.PrecursorIntensities = new float[rawFile.Ms2Count];
            peaks.PrecursorApexFractions = new float[rawFile.Ms2Count];
            peaks.PrecursorApexOffsets = new int[rawFile.Ms2Count];
            peaks.PrecursorApexOffsetsTime = new float[rawFile.Ms2Count];

            var nextPeaksCache = new Dictionary<int, Peak>();
            var ci = 0;
            for (var i = 0; i < rawFile.Ms2Count; i++)
            {
                // load peaks in read order to minimize random access
                if (i == ci)
                {
                    nextPeaksCache.Clear();
                    // Batches cover MS2 scans from ci onward until MAX_PEAKS indices are
                    // collected; ci is advanced past them.
                    var inds = GetNextPeakInds(ref ci, rawFile.Ms2Count, MAX_PEAKS, rawFile, peaks);
                    peaks.ReadPeaks(nextPeaksCache, inds);
                }

                // find corresponding peak
                var ms2ScanNumber = rawFile.Ms2ScanNumbers[i];
                // -1 means no peak is linked to this MS2 scan; the defaults are NaN for floats, -1
                // for the scan number and 0 for the offset.
                var index = peaks.GetPeakIndexForMsmsScanNumber(ms2ScanNumber);
                if (index == -1)
                {
                    peaks.PrecursorIntensities[i] = float.NaN;
                    peaks.PrecursorFullScanNumbers[i] = -1;
                    peaks.PrecursorApexFractions[i] = float.NaN;
                    peaks.PrecursorApexOffsets[i] = 0;
                    peaks.PrecursorApexOffsetsTime[i] = float.NaN;
                    continue;
                }
                // Looked up in the batch, which GetNextPeakInds built with the same scan-to-peak
                // lookup.
                var peak = nextPeaksCache[index];

                // find nearest ms1 scan number
                var ms2Index = rawFile.GetClosestMs1IndForMs2Ind(i);
                var ms1ScanNumber = rawFile.Ms1ScanNumbers[ms2Index];
                if (ms1ScanNumber > ms2ScanNumber)
                    ms1ScanNumber = rawFile.Ms1ScanNumbers[--ms2Index];
                // Position of that MS1 index within the peak's scan list; -1 means the peak does
                // not span the precursor scan.
                var ms1Index = ArrayUtils.IndexOf(peak.ScanIndex, ms2Index);
                if (ms1Index == -1)
                {
                    peaks.PrecursorIntensities[i] = float.NaN;
                    peaks.PrecursorFullScanNumber[i] = -1;
                    peaks.PrecursorApexFractions[i] = float.NaN;
                    peaks.PrecursorApexOffsets[i] = 0;
                    peaks.PrecursorApexOffsetsTime[i] = float.NaN;
                    continue;
                }

                // compute apex fraction
                var ind = ArrayUtils.MaxInd(peak.OrigIntensityProfile);
                peaks.PrecursorFullScanNumber[i] = ms1ScanNumber;
                peaks.PrecursorIntensities[i] = peak.GetOriginalIntensity(ms1Index);
                // Example: 300 at the precursor scan with an apex of 1200 gives 0.25; the value is
                // 1 when the precursor scan is the apex.
                peaks.PrecursorApexFraction[i] = peaks.PrecursorIntensities[i]/peak.OrigIntensityProfile[ind];
                // Positive when the precursor scan lies after the apex, counted in positions of
                // the peak's profile.
                peaks.PrecursorApexOffsets[i] = ms1Index - ind;
                // Shifts the MS1 index by the same number of positions to reach the apex scan, for
                // example ms2Index 50, ms1Index 3, ind 5 gives 52; results outside the MS1 range
                // give NaN.
                var ms2IndexApex = ms2Index + (ind - ms1Index);
                if (ms2IndexApex >= rawFile.Ms1Rt.Length || ms2IndexApex < 0)
                {
                    peaks.PrecursorApexOffsetsTime[i] = float.NaN;
                    continue;
                }
                // Retention time of the precursor scan minus that of the apex scan, positive when
                // the precursor came after the apex.
                peaks.PrecursorApexOffsetsTime[i] = rawFile.Ms1Rt[ms2Index] - rawFile.Ms1Rt[ms2IndexApex];
            }

            peaks.WritePrecursorData();
        }

        // Returns indices of the next peaks to load.
        // We want to load peaks in one read for arrays to minimize seek and random access time.
        private static int[] GetNextPeakInds(ref int i, int maxI, int maxPeaks, RawFileLayer rawFile, PeakListLayer peakList)
        {
            // loop over next ms2 scans and collect all possible peaks indices
            var inds = new List<int>();
            // Same batching rule as GetNextPeakInds3, but per MS2 scan using the peak linked to
            // each scan; indices are sorted ascending before ReadPeaks.
            while (inds.Count < maxPeaks && i < maxI)
            {
                var ms2ScanNumber = rawFile.Ms2ScanNumbers[i];
                var precursorCount = rawFile.GetPrecursorCount(i);
                for (byte id = 0; id < precursorCount; id++)
                {
                    var ind = peakList.GetPeakIndexForMsmsScanNumber(ms2ScanNumber);
                    if (ind == -1)
                        continue;
                    inds.Add(ind);
                }
                // i ends at the first MS2 scan not collected, which becomes the caller's next
                // batch start.
                i++;
            }
            var indices = inds.ToArray();
            Array.Sort(indices);
            // return indices of the relevant peaks
            return indices;
        }

        // Calculation of reporter intensity fraction.
        private static void CalcIntensityPercentageMsms(string filename)
        {
            // For each MS2 scan, computes precursor statistics from the MS2 spectrum, then
            // fractions from the nearest MS1 spectrum: cluster intensity within the isolation
            // window, over the whole scan, and relative to the base peak.
            var run = new Run(filename);
            var posLayer = run.GetPosLayer();
            var rawFile = posLayer.RawFileLayer;
            var peaks = posLayer.PeakListLayer;
            double[] massesAll = null;
            float[] intensAll = null;
            var lastLoadedMs = -1;

            // Six arrays, each indexed by MS2 scan position.
            peaks.IntensityFractionsWindow = new float[rawFile.Ms2Count];
            peaks.IntensityFractionsTotal = new float[rawFile.Ms2Count];
            peaks.BasePeakFractions = new float[rawFile.Ms2Count];
            peaks.FractionsIntensityBelowPrecursor = new float[rawFile.Ms2Count];
            peaks.FractionsIntensityRemainPrecursor = new float[rawFile.Ms2Count];
            peaks.FractionsPeakBelowPrecursor = new float[rawFile.Ms2Count];

            var nextPeaksCache = new Dictionary<int, Peak>();
            var ci = 0;
            for (var i = 0; i < rawFile.Ms2Count; i++)
            {
                // load peaks in read order to minimize random access
                if (i == ci)
                {
                    nextPeaksCache.Clear();
                    var inds = GetNextPeakInds2(ref ci, rawFile.Ms2Count, MAX_PEAKS, rawFile, peaks);
                    peaks.ReadPeaks(nextPeaksCache, inds);
                }
                var ms2ScanNumber = rawFile.Ms2ScanNumbers[i];

                // Runs before the MS1 read, so its three values are set even when the read fails
                // or no cluster is linked.
                CalcRemainPrecursor(peaks, rawFile, i);

                // load complete ms scan only when it changes
                var ms1Index = rawFile.GetClosestMs1IndForMs2Ind(i);
                if (ms1Index != lastLoadedMs)
                {
                    try
                    {
                        rawFile.GetMs1SpectrumArray(ms1Index, false, out massesAll, out intensAll);
                        lastLoadedMs = ms1Index;
                    }
                    catch (Exception)
                    {
                        peaks.IntensityFractionsWindow[i] = float.NaN;
                        peaks.IntensityFractionsTotal[i] = float.NaN;
                        peaks.BasePeakFractions[i] = float.NaN;
                        continue;
                    }
                }

                // compute total intensity
                var totalIntensity = ArrayUtils.Sum(intensAll);

                // compute maximum intensity
                var maxIntensity = ArrayUtils.Max(intensAll);

                // find corresponding peak
                var index = peaks.GetIsotopeIndexForMsmsScanNumber(ms2ScanNumber);
                var cluster = peaks.GetIsotopeCluster(index);
                // -1 means no isotope cluster is linked to this MS2 scan; all three MS1 fractions
                // become NaN.
                if (index == -1)
                {
                    peaks.IntensityFractionsWindow[i] = float.NaN;
                    peaks.IntensityFractionsTotal[i] = float.NaN;
                     peaks.BasePeakFractions[i] = float.NaN;
                    continue;
                }

                // find mz precursor window
                var minMz = rawFile.GetMs2IsolationMin(i);
                var maxMz = rawFile.GetMs2IsolationMax(i);
                // Unlike the MS1 pass, the window uses this scan's own isolation bounds rather
                // than the median width.
                var minMzInd = ArrayUtils.CeilIndex(massesAll, minMz);
                var maxMzInd = ArrayUtils.FloorIndex(massesAll, maxMz);

                // take peaks from isotope cluster in window and compute their intensity
                double peakIntensityWindow = 0;
                double maxPeakIntensity = 0;
                // Sums the cluster members' MS1 points inside the window and tracks the largest
                // single point for BasePeakFractions.
                foreach (var peakInd in cluster.Members)
                {
                    // Members come from the batch GetNextPeakInds2 built for this scan.
                    var peak = nextPeaksCache[peakInd];
                    var posInd = Array.BinarySearch(peak.ScanIndex, ms1Index);
                    if (posInd < 0)
                        continue;
                    var minPeakMz = Math.Max(peak.GetMinMz(posInd), minMz);
                    var maxPeakMz = Math.Min(peak.GetMaxMz(posInd), maxMz);
                    var minPeakMzInd = ArrayUtils.CeilIndex(massesAll, minPeakMz);
                    var maxPeakMzInd = ArrayUtils.FloorIndex(massesAll, maxPeakMz);
                    for (var j = minPeakMzInd; j <= maxPeakMzInd; j++)
                    {
                        peakIntensityWindow += intensAll[j];
                        if (intensAll[j] > maxPeakIntensity)
                            maxPeakIntensity = intensAll[j];
                    }
                }

                // compute total window intensity
                if (minMzInd < 0 || maxMzInd < 0)
                {
                    // Only the window fraction needs valid window indices; the whole-scan
                    // fractions below are still computed.
                    peaks.IntensityFractionsWindow[i] = float.NaN;
                }
                else
                {
                    double totalWindowIntensity = 0;
                    for (var j = minMzInd; j <= maxMzInd; j++)
                    {
                        totalWindowIntensity += intensAll[j];
                    }

                    // Example: cluster points summing to 400 in a window totalling 800 give 0.5.
                    var intensityWindowFraction = (float) (peakIntensityWindow/totalWindowIntensity);
                    peaks.IntensityFractionsWindow[i] = intensityWindowFraction;
                }

                // compute intensity fraction over the complete scan
                var intensityTotalFraction = (float)(peakIntensityWindow / totalIntensity);
                // Example: a largest member point of 5e5 in a scan whose base peak is 1e6 gives
                // 0.5.
                var maxIntensityFraction = (float) (maxPeakIntensity/maxIntensity);
                peaks.IntensityFractionsTotal[i] = intensityTotalFraction;
                peaks.BasePeakFractions[i] = maxIntensityFraction;
            }

            peaks.WriteIntensityFractions();
            // Both writes follow the loop, so results are persisted once per file.
            peaks.WriteRemainPrecursorPercentage();
        }

        /// <summary>
        /// Splits the MS2 spectrum of scan i around its parent m/z. Points within tolerance of the
        /// parent count as remaining precursor; other points below it count as below-precursor.
        /// Both are stored as a percentage of total MS2 intensity, along with the below-precursor
        /// point count as a percentage of all points. Any exception sets all three to NaN.
        /// </summary>
        private static void CalcRemainPrecursor(PeakListLayer peakList, RawFileLayer rawFile, int i)
        {
            try
            {
                // 20 ppm of m/z 500 is 0.01, so points within 500 ± 0.01 match.
                var tol = new Tolerance(20, Unit.Ppm);
                MsLib.Search.Spectrum spectrum = rawFile.GetMs2Spectrum(i, false);
                double mass = rawFile.GetMs2ParentMz(i);
                float int1 = 0;
                float peak1 = 0;
                float int2 = 0;
                for (int j = 0; j < spectrum.Count; j++)
                {
                    bool match = tol.Matches(spectrum.masses[j], mass);
                    if (match)
                        int2 = int2 + spectrum.intensities[j];
                    else if (spectrum.masses[j] < mass)
                    {
                        int1 = int1 + spectrum.intensities[j];
                        // Counts points, not intensity, for FractionsPeakBelowPrecursor.
                        ++peak1;
                    }
                }
                //calculations
                float pint1 = int1/spectrum.intensities.Sum()*100;
                // Example: 40 of 200 points below the precursor gives 20.
                float ppeak1 = peak1/spectrum.Count*100;
                float pint2 = int2/spectrum.intensities.Sum()*100;
                peakList.FractionsIntensityBelowPrecursor[i] = pint1;
                peakList.FractionsPeakBelowPrecursor[i] = ppeak1;
                peakList.FractionsIntensityRemainPrecursor[i] = pint2;
            }
            catch (Exception)
            {
                peakList.FractionsIntensityBelowPrecursor[i] = float.NaN;
                peakList.FractionsPeakBelowPrecursor[i] = float.NaN;
                peakList.FractionIntensityRemainPrecursor[i] = float.NaN;
            }
        }

        // Returns indices of the next peaks to load.
        // We want to load peaks in one read for arrays to minimize seek and random access time.
        private static int[] GetNextPeakInds2(ref int i, int maxI, int maxPeaks, RawFileLayer rawFile, PeakListLayer peakList)
        {
            // loop over next ms2 scans and collect all possible peaks indices
            var inds = new List<int>();
            // Like GetNextPeakInds, but collects every member of each linked isotope cluster and
            // returns unique values.
            while (inds.Count < maxPeaks && i < maxI)
            {
                var ms2ScanNumber = rawFile.Ms2ScanNumbers[i];
                var precursorCount = rawFile.GetPrecursorCount(i);
                for (byte id = 0; id < precursorCount; id++)
                {
                    var ind2 = peakList.GetIsotopeIndexForMsmsScanNumber(ms2ScanNumber);
                    if (ind2 == -1)
                        continue;
                    var cluster = peakList.GetIsotopeCluster(ind2);
                    inds.AddRange(cluster.Members);
                }
                i++;
            }
            // return indices of the relevant peaks
            return ArrayUtils.UniqueValues(inds.ToArray());
        }
    }
}
