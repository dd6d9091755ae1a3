/*
 * Tracks one m/z peak across successive MS1 scans in real time. Each Grow call appends, to
 * parallel lists, the scan index, the centroid's min, max and center m/z and its intensity, and
 * registers the peak in the centroid list's Peaks slot for that centroid. Derived values are
 * computed from these lists on demand: the intensity-weighted center m/z, a bootstrap spread of
 * that center, and the summed and maximum intensity with an interpolated apex time. Flags and
 * numbers such as Marked, Sequenced and the MS/MS scan numbers are plain state that callers set.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;

namespace ObdaLio.Realtime
{
    public class RealTimePeak
    {
        /// <summary>
        /// The five lists are parallel: entry i of each describes the same scan, and Count reads
        /// their shared length from centerMz.
        /// </summary>
        private readonly List<Int32> scanIndices = new List<Int32>();
        private readonly List<Double> minMz = new List<Double>();
        private readonly List<Double> maxMz = new List<Double>();
        private readonly List<Double> centerMz = new List<Double>();
        private readonly List<Single> intensities = new List<Single>();
        /// <summary>
        /// Cached result of MzError; it keeps its last value once the peak holds more than 20
        /// points.
        /// </summary>
        private Double mzError;
        private bool visited;
        private int uid;
        private bool marked;
        private bool sequenced;
        /// <summary>
        /// Both MS/MS scan numbers start at -1 until a caller sets them.
        /// </summary>
        private int msmsScanNumber = -1;
        private int markedMsmsScanNumber = -1;
        private int sequenceCount;
        private int labelIndex;
        private int isotopeClusterIndex; 

        public RealTimePeak()
        {
            Uid = -1;
            Visited = false;
        }

        /// <summary>
        /// Returns false and changes nothing when the last stored scan equals scanInd, so a peak
        /// takes at most one centroid per scan when scans arrive in order. Only the last scan is
        /// compared, so an earlier scan index passed again is accepted.
        /// </summary>
        public bool Grow(int scanInd, int peakIndex, RealTimeCentroidList peakList)
        {
            if (scanIndices.Count > 0 && scanIndices[scanIndices.Count - 1] == scanInd)
                return false;

            scanIndices.Add(scanInd);
            minMz.Add(peakList.MzMin[peakIndex]);
            maxMz.Add(peakList.MzMax[peakIndex]);
            centerMz.Add(peakList.MzCentroid[peakIndex]);
            intensities.Add(peakList.Intensity[peakIndex]);
            // Back-reference: the centroid list now records which peak claimed this centroid,
            // overwriting any earlier owner.
            peakList.Peaks[peakIndex] = this;
            return true;
        }

        public bool Visited
        {
            get { return visited; }
            set { visited = value; }
        }

        public int Count { get { return centerMz.Count; } }
        public int Uid
        {
            get { return uid; }
            set { uid = value; }
        }

        public bool Marked
        {
            get { return marked; }
            set { marked = value; }
        }

        public bool Sequenced
        {
            get { return sequenced; }
            set { sequenced = value; }
        }

        public int SequenceCount
        {
            get { return sequenceCount; }
            set { sequenceCount = value; }
        }

        public int LabelIndex
        {
            get { return labelIndex; }
            set { labelIndex = value; }
        }

        public int IsotopeClusterIndex
        {
            get { return isotopeClusterIndex; }
            set { isotopeClusterIndex = value; }
        }

        public int GetScanIndex(int i)
        {
            // Indices past the end give -1 rather than throwing; a negative i still throws from
            // the list.
            if (i >= scanIndices.Count) return -1;
            return scanIndices[i];
        }

        public int[] GetScanIndices()
        {
            return scanIndices.ToArray();
        }

        /// <summary>
        /// Both give -1 for an empty peak.
        /// </summary>
        public int LastScanIndex { get { return Count == 0 ? -1 : scanIndices[Count - 1]; } }
        public int FirstScanIndex { get { return Count == 0 ? -1 : scanIndices[0]; } }

        public double GetMinMass(int i)
        {
            return i >= minMz.Count ? Double.NaN : minMz[i];
        }

        public double GetMaxMass(int i)
        {
            return i >= maxMz.Count ? Double.NaN : maxMz[i];
        }

        /// <summary>
        /// Intensity-weighted mean of all stored centers: centers 500.0 and 500.2 with intensities
        /// 1 and 3 give (500.0+1500.6)/4 = 500.15; an empty peak gives 0/0, which is NaN.
        /// </summary>
        public Double CenterMass { get { return Pointy.WeightedMean(centerMz.ToArray(), intensities.ToArray());; } }

        public double GetCenterMass(int i)
        {
            return i >= centerMz.Count ? Double.NaN : centerMz[i];
        }

        /// <summary>
        /// Throws when the peak is empty, as does LastIntensity.
        /// </summary>
        public double LastMz { get { return centerMz[Count-1]; }}

        public Double MzError
        {
            get
            {
                // Recomputed only while the peak has at most 20 points; for longer peaks the value
                // from the last computation is returned, or 0 if none ever ran.
                if (Count <= 20)
                {
                    Double[] centerMzArr = centerMz.ToArray();
                    Single[] intensitiesArr = intensities.ToArray();
                    Double[] bootMeans = new Double[RealTimeAnalyzer.nBoots];
                    // Draws nBoots resamples of the stored centers, each from a set of indices
                    // supplied by Bootstrap, and takes each resample's intensity-weighted mean.
                    for (int i = 0; i < RealTimeAnalyzer.nBoots; i++)
                    {
                        Int32[] indices = Bootstrap.GetBootstrapIndices(centerMzArr.Length);
                        bootMeans[i] = Pointy.BootstrapWeightedMean(centerMzArr, intensitiesArr, indices);
                    }
                    Double mean = 0;
                    for (int i = 0; i < RealTimeAnalyzer.nBoots; i++) mean += bootMeans[i];
                    mean /= RealTimeAnalyzer.nBoots;
                    // The result is the population standard deviation (divided by nBoots, not
                    // nBoots - 1) of those bootstrap means.
                    mzError = 0;
                    for (int i = 0; i < RealTimeAnalyzer.nBoots; i++) mzError += (mean - bootMeans[i]) * (mean - bootMeans[i]);
                    mzError /= RealTimeAnalyzer.nBoots;
                    mzError = Math.Sqrt(mzError);
                }
                return mzError;
            }
        }

        public Double Intensity
        {
            get
            {
                Double sumIntensity = 0;
                // Sums over every scan of the peak, not just its maximum.
                foreach (Single intensity in intensities) sumIntensity += intensity;
                return sumIntensity;
            }
        }

        public float[] GetIntensities()
        {
            return intensities.ToArray();
        }

        public double GetIntensity(int index0)
        {
            return intensities[index0];
        }

        public Single LastIntensity
        {
            get { return intensities[Count - 1]; }
        }

        /// <summary>
        /// Get the maximum intensity of the feature.
        /// </summary>
        /// <param name="times">the times of the scans</param>
        /// <param name="time">the intensity-weighted time around the maximum</param>
        public Single GetMaxIntensity(List<Double> times, out Double time)
        {
            int index = -1;
            Single max = float.MinValue;
            // Strict > keeps the first scan when several share the maximum intensity.
            for (int i = 0; i < scanIndices.Count; i++)
            {
                if (intensities[i] > max)
                {
                    max = intensities[i];
                    index = i;
                }
            }

            // With neighbours on both sides, the apex time is the intensity-weighted mean of three
            // scan times: times 1.0, 1.1 and 1.2 with intensities 100, 300 and 100 give 550/500 =
            // 1.1. The neighbours' stored intensities are paired with the times of the scan
            // numbers one below and one above the apex scan.
            if (index > 0 && index < scanIndices.Count - 1 && scanIndices[index] > 0 && scanIndices[index] < times.Count - 1)
            {
                time = (times[scanIndices[index] - 1] * intensities[index - 1] +
                        times[scanIndices[index]] * intensities[index] +
                        times[scanIndices[index] + 1] * intensities[index + 1]) /
                       (intensities[index - 1] + intensities[index] + intensities[index + 1]);
            }
            else if (index > 0 && scanIndices[index] > 0)
            {
                // Reached when the apex has no usable following neighbour (it is the last stored
                // point, or its scan has the last time); uses the apex and the point before it.
                time = (times[scanIndices[index] - 1] * intensities[index - 1] +
                        times[scanIndices[index]] * intensities[index]) /
                       (intensities[index - 1] + intensities[index]);
            }
            else if (index < scanIndices.Count - 1 && scanIndices[index] < times.Count - 1)
            {
                // Reached when the apex is the first stored point or its scan is 0; uses the apex
                // and the point after it.
                time = (times[scanIndices[index]] * intensities[index] +
                        times[scanIndices[index] + 1] * intensities[index + 1]) /
                       (intensities[index] + intensities[index + 1]);
            }
            else
            {
                // A single-point peak, or an apex with no usable neighbour, takes the apex scan's
                // time directly.
                time = times[scanIndices[index]];
            }
            return max;
        }

        public int MsmsScanNumber
        {
            get { return msmsScanNumber; }
            set { msmsScanNumber = value; }
        }

        public int MarkedMsmsScanNumber
        {
            get { return markedMsmsScanNumber; }
            set { markedMsmsScanNumber = value; }
        }
    }
}
