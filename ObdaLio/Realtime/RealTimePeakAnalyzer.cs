/*
 * Provides numeric and data-holding pieces for real-time peak detection. Pointy computes plain and
 * resampled intensity-weighted means, which RealTimePeak uses for its center m/z and its bootstrap
 * error. RealTimeCentroidList wraps one scan's centroid arrays and has a slot per centroid for the
 * RealTimePeak that claims it. RealTimeExtrapolator follows how the differences between matched
 * query and template times drift. It groups those differences into consecutive one-unit bins of
 * query time, summarises each full bin with box-plot statistics and smooths them. It restarts its
 * series whenever the data thin out or jump ahead.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;

namespace ObdaLio.Realtime
{
    public class Pointy
    {
        /// <summary>
        /// Builds a resample of x and weights at the given positions and returns its weighted mean.
        /// indices needs at least x.Length entries, and each must be a valid position in both x and
        /// weights, since the pointer reads are not bounds checked. A repeated index weights that
        /// point more.
        /// </summary>
        public static unsafe Double BootstrapWeightedMean(Double[] x, Single[] weights, Int32[] indices)
        {
            Int32 n = x.Length;
            Double[] bootX = new Double[n];
            Single[] bootWeights = new Single[n];
            fixed (Double* a = bootX, x0 = x)
            {
                fixed (Single* b = bootWeights, w = weights)
                {
                    for (Int32 j = 0; j < n; j++)
                    {
                        Int32 ind = indices[j];
                        a[j] = x0[ind];
                        b[j] = w[ind];
                    }
                }
            }
            return WeightedMean(bootX, bootWeights);
        }

        /// <summary>
        /// Returns sum(x*w)/sum(w): x of 10 and 20 with weights 1 and 3 give 70/4 = 17.5. weights
        /// needs at least x.Length entries, because the pointer reads are not bounds checked. Empty
        /// input or all-zero weights give 0/0, which is NaN.
        /// </summary>
        public static unsafe Double WeightedMean(Double[] x, Single[] weights)
        {
            Double sumX = 0;
            Double sumW = 0;
            fixed(Double* x0 = x)
            {
                fixed (Single* w = weights)
                {
                    for (Int32 k = 0; k < x.Length; k++)
                    {
                        sumX += x0[k]*w[k];
                        sumW += w[k];
                    }
                }
            }
            return sumX/sumW;
        }
    }

    public class RealTimeCentroidList
    {
        public Double[] MzCentroid { get; private set; }
        public Single[] MzMin { get; private set; }
        public Single[] MzMax { get; private set; }
        public Single[] Intensity { get; private set; }
        /// <summary>
        /// One slot per centroid, null until RealTimePeak.Grow claims that centroid.
        /// </summary>
        public RealTimePeak[] Peaks { get; internal set; }

        public RealTimeCentroidList(global::ObdaLio.Features.Ms1CentroidList ms1CentroidList)
        {
            MzCentroid = ms1CentroidList.mzCentroid;
            MzMin = ms1CentroidList.MzMin;
            MzMax = ms1CentroidList.MzMax;
            Intensity = ms1CentroidList.PeakIntensity;
            Peaks = new RealTimePeak[ms1CentroidList.Count];
        }

        /// <summary>
        /// Return the number of centroids
        /// </summary>
        public Int32 Count { get { return MzCentroid.Length; } }

        /// <summary>
        /// Return the index of the centroid that is closest to the given mz value.
        /// Return -1 if there are no centroids.
        /// </summary>
        public Int32 GetClosestIndex(Double mass)
        {
            // Requires MzCentroid sorted ascending, as Array.BinarySearch does. Masses outside the
            // range clamp to the first or last centroid, which also keeps ind + 1 in range below.
            if (Count == 0) return -1;
            if (mass <= MzCentroid[0]) return 0;
            if (mass >= MzCentroid[Count - 1]) return Count - 1;

            Int32 ind = Array.BinarySearch(MzCentroid, mass);
            if (ind < 0)
            {
                // BinarySearch returned the complement of the insertion point, and -2 - ind is the
                // centroid just below the mass. For centroids 100, 200, 300 and mass 180,
                // BinarySearch gives -2 and ind becomes 0; since 80 is not less than 20, the
                // result is 1. Equal distances go to the upper centroid.
                ind = -2 - ind;
                if (Math.Abs(MzCentroid[ind] - mass) < Math.Abs(MzCentroid[ind + 1] - mass))
                    return ind;
                return ind + 1;
            }
            return ind;
        }

        public void Dispose()
        {
            // Drops every array and peak reference, so any later use of this list, Count included,
            // throws.
            MzCentroid = null;
            MzMin = null;
            MzMax = null;
            Intensity = null;
            for (int i = 0; i < Peaks.Length; i++)
            {
                Peaks[i] = null;
            }
            Peaks = null;
        }
    }

    /// <summary>
    /// Attempts to extrapolate the data for the given time.
    ///
    /// The number of data points can be obtained from
    /// Count.
    /// </summary>
    public class RealTimeExtrapolator
    {
        /// <summary>
        /// NaN marks an empty series; otherwise holds the query time of the series' first point,
        /// from which bin indices are counted.
        /// </summary>
        private Double timeStart = Double.NaN;
        /// <summary>
        /// One list of time differences per bin; the last list is the open bin at currentBinIndex.
        /// </summary>
        private readonly List<List<Double>> timeDiffs = new List<List<Double>>();
        /// <summary>
        /// Per closed bin, these hold the median and its distances to the high and low values, and
        /// the Sm lists hold smoothed versions. All six grow together by one entry per closed bin.
        /// </summary>
        private readonly List<Double> center = new List<Double>();
        private readonly List<Double> lowerStd = new List<Double>();
        private readonly List<Double> upperStd = new List<Double>();
        private readonly List<Double> centerSm = new List<Double>();
        private readonly List<Double> lowerStdSm = new List<Double>();
        private readonly List<Double> upperStdSm = new List<Double>();
        /// <summary>
        /// Index of the open bin. It also equals the number of closed bins, since it advances by
        /// one each time a bin closes and resets with them.
        /// </summary>
        private int currentBinIndex;
        private const Double binsize = 1.0;
        /// <summary>
        /// A bin needs this many points before the next bin may open; with fewer, the series
        /// restarts.
        /// </summary>
        private const int minBinCount = 20;
        private const double nsigmas = 3.0;
        /// <summary>
        /// Smoothing weights of the newest bin: 0.8 for the median, 0.3 for the spreads.
        /// </summary>
        private const double alphaMean = 0.8;
        private const double alphaSig = 0.3;

        /// <summary>
        /// The number of data points.
        /// </summary>
        public int Count { get { return matches.Count; } }

        /// <summary>
        /// The fit query times.
        /// </summary>
        public double[] QueryTimes
        {
            get
            {
                double[] result = new double[Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = matches[i].QueryTime;
                }
                return result;
            }
        }

        /// <summary>
        /// The deviations from the raw data.
        /// </summary>
        public double[] TimeDiffs
        {
            get
            {
                double[] result = new double[Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = matches[i].TimeDiff;
                }
                return result;
            }
        }

        public List<RealTimePeakMatch> Matches { get { return matches; }}

        /// <summary>
        /// The start of each bin.
        /// </summary>
        public double[] BinTimes
        {
            get
            {
                // Midpoints of the closed bins: timeStart 10 gives 10.5, 11.5 and so on.
                if (Double.IsNaN(timeStart)) return new double[] {};
                double[] result = new double[currentBinIndex];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = timeStart + (i + 0.5)*binsize;
                }
                return result;
            }
        }

        public double[] AverageTimeDiffs
        {
            get
            {
                // Smoothed medians, one per closed bin.
                if (Double.IsNaN(timeStart)) return new double[] {};
                else return centerSm.ToArray();
            }
        }

        public double[] UpperTimeDiffs
        {
            get
            {
                // Smoothed median plus three smoothed upper spreads for each closed bin;
                // LowerTimeDiffs subtracts three smoothed lower spreads instead.
                if (Double.IsNaN(timeStart)) return new double[] { };
                var diffs = new double[center.Count];
                for (int i = 0; i < diffs.Length; i++)
                {
                    diffs[i] = centerSm[i] + nsigmas * upperStdSm[i];
                }
                return diffs;
            }
        }

        public double[] LowerTimeDiffs
        {
            get
            {
                if (Double.IsNaN(timeStart)) return new double[] { };
                var diffs = new double[center.Count];
                for (int i = 0; i < diffs.Length; i++)
                {
                    diffs[i] = centerSm[i] - nsigmas * lowerStdSm[i];
                }
                return diffs;
            }
        }



        public bool HasMeans(double time)
        {
            // True when at least one bin has closed and time lies no further than the bin after
            // the open one; times before the open bin count as the open bin.
            if (center.Count == 0) return false;
            int index = (int)Math.Floor((time - timeStart)/binsize);
            index = Math.Max(index, currentBinIndex);
            if (index > currentBinIndex + 1) return false;

            return true;
        }

        /// <summary>
        /// These throw when no bin has closed. LastMean gives the unsmoothed median, while
        /// LastLower and LastUpper give three times the smoothed spreads.
        /// </summary>
        public double LastMean { get { return center[centerSm.Count - 1]; } }
        public double LastLower { get { return nsigmas * lowerStdSm[lowerStd.Count - 1]; } }
        public double LastUpper { get { return nsigmas * upperStdSm[upperStd.Count - 1]; } }

        public void AddPoint(Single queryTime, Single templateTime)
        {
            // Records the pair in matches and files its time difference into a bin by query time.
            // With timeStart 10 and open bin 0, a query time of 10.7 joins bin 0, 11.3 goes to bin
            // 1, and 12.5 jumps two bins and restarts the series.
            var match = new RealTimePeakMatch(queryTime, templateTime);
            matches.Add(match);
            if (Double.IsNaN(timeStart))
            {
                timeStart = queryTime;
                timeDiffs.Add(new List<Double>());
                timeDiffs[0].Add(match.TimeDiff);
            }
            else
            {
                int index = (int)Math.Floor((queryTime - timeStart) / binsize);
                // Points earlier than the open bin, including out-of-order ones, are counted in
                // the open bin.
                if (index < currentBinIndex) index = currentBinIndex;
                if (index == currentBinIndex)
                {
                    timeDiffs[index].Add(match.TimeDiff);
                }
                else if (index == currentBinIndex + 1)
                {
                    // Opening the next bin needs at least minBinCount points in the current one;
                    // otherwise the statistics are discarded and this point starts a new series.
                    if (timeDiffs[currentBinIndex].Count < minBinCount)
                    {
                        StartNew();
                        matches.RemoveAt(matches.Count - 1);
                        // After StartNew timeStart is NaN, so this call only opens a bin and does
                        // not recurse again. The entry added above is removed first, so matches
                        // holds the point once.
                        AddPoint(queryTime, templateTime);
                    }
                    else
                    {
                        // The bin is added before it is indexed below; after the add, index equals
                        // timeDiffs.Count - 1.
                        timeDiffs.Add(new List<Double>()); // Add the next bin

                        // Statistics are taken only for the bin being closed.
                        UpdateAverages(timeDiffs[currentBinIndex].ToArray());

                        timeDiffs[index].Add(match.TimeDiff);
                        currentBinIndex = index;
                    }
                }
                else if (index > currentBinIndex + 1)
                {
                    // A gap of more than one bin also restarts the series, however full the
                    // current bin is.
                    StartNew();
                    matches.RemoveAt(matches.Count - 1);
                    AddPoint(queryTime, templateTime);
                }
                else
                {
                    throw new Exception("Never get here.");
                }
            }
        }

        private void UpdateAverages(Double[] diffs)
        {
            Double[] lows;
            Double[] medians;
            Double[] highs;
            Double[] nums;
            // Only the first entry of each output is used. The spreads are the distances from the
            // median to the high and low values.
            NumUtils.MovingBoxPlot(diffs, diffs, 1, out lows, out medians, out highs, out nums, BaseLib.Num.Test.TestSide.Both);
            // Each closed bin appends one raw entry and one smoothed entry to each list.
            center.Add(medians[0]);
            upperStd.Add(highs[0] - medians[0]);
            lowerStd.Add(medians[0] - lows[0]);
            // The first closed bin seeds the smoothed values unchanged.
            if (center.Count == 1)
            {
                centerSm.Add(center[0]);
                upperStdSm.Add(upperStd[0]);
                lowerStdSm.Add(lowerStd[0]);
            }
            else
            {
                // Exponential smoothing: a previous smoothed median of 2.0 and a new median of 4.0
                // give 0.8*4.0 + 0.2*2.0 = 3.6.
                centerSm.Add(alphaMean * center[center.Count - 1] + (1 - alphaMean)*centerSm[centerSm.Count - 1]);
                upperStdSm.Add(alphaSig * upperStd[upperStd.Count - 1] + ((1 - alphaSig) * upperStdSm[upperStdSm.Count - 1]));
                lowerStdSm.Add(alphaSig * lowerStd[lowerStd.Count - 1] + ((1 - alphaSig) * lowerStdSm[lowerStdSm.Count - 1]));

            }
        }

        private void StartNew()
        {
            // Clears all bin statistics and marks the series empty; matches is kept, so Count,
            // QueryTimes and TimeDiffs span every restart.
            timeDiffs.Clear();
            center.Clear();
            lowerStd.Clear();
            upperStd.Clear();
            centerSm.Clear();
            lowerStdSm.Clear();
            upperStdSm.Clear();
            currentBinIndex = 0;
            timeStart = Double.NaN;
        }

        /// <summary>
        /// Every accepted point in arrival order; on a restart, AddPoint removes its own entry
        /// before adding it again.
        /// </summary>
        private readonly List<RealTimePeakMatch> matches = new List<RealTimePeakMatch>();
}
}
