/*
 * Wraps a PeakListLayer behind the IPeakListLayer interface and forwards nearly every property and
 * call unchanged to it, so values read or assigned through this object are the wrapped layer's own
 * state. GetAifParentIndex and PrecalcIntensities are the members that do more than forward.
 * PrecalcIntensities walks the isotope clusters in order and loads their Peak objects in batches
 * through FillCache. For each cluster it finds the apex scan of the most intense member, samples
 * every member at that scan, turns each m/z into a mass estimate and stores the result of
 * LabelAssembly.CalcIntensity as the cluster's Intensity.
 */
using System;
using System.Collections.Generic;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Features;

namespace ObdaLio.Data {
    public class PeakListFullScan : IPeakListLayer {
        /// <summary>
        /// Holds every array, dictionary and interpolator this wrapper exposes, so a setter here
        /// replaces the value on the wrapped layer itself.
        /// </summary>
        private readonly PeakListLayer peakList; 

        /// <summary>
        /// Stores the reference without checking it, so a null layer fails only on the first member
        /// access.
        /// </summary>
        public PeakListFullScan(PeakListLayer peakList) {
            this.peakList = peakList;
        }

        public float GetCalibratedRtFromRt(float t) {
            return peakList.GetCalibratedRtFromRt(t);
        }

        public double GetMultipletMassError(int id) {
            return peakList.GetMultipletMassError(id);
        }

        public double GetMultipletMassError(int id, double mass) {
            return peakList.GetMultipletMassError(id, mass);
        }

        public int Count {
            get { return peakList.PeakCount; }
        }

        public int[] IsotopeClusterIndices {
            get { return peakList.IsotopeClusterIndices; }
            set { peakList.IsotopeClusterIndices = value; }
        }

        public long[] FilePos {
            get { return peakList.FilePos; }
        }

        public IsotopeCluster[] IsotopeClusters {
            get { return peakList.IsotopeClusters; }
            set { peakList.IsotopeClusters = value; }
        }

        public int[][] IsoClusterIdsByCharge {
            get { return peakList.IsoClusterIdsByCharge; }
            set { peakList.IsoClusterIdsByCharge = value; }
        }

        public Peak GetPeak(int i) {
            return peakList.GetPeak(i);
        }

        public int IsotopeClusterCount {
            get { return peakList.IsotopeClusterCount; }
        }

        public double[] CenterMz {
            get { return peakList.CenterMz; }
            set { peakList.CenterMz = value; }
        }

        public float[] Intensities {
            get { return peakList.Intensities; }
            set { peakList.Intensities = value; }
        }

        public Multiplet[] Multiplets {
            get { return peakList.Multiplets; }
            set { peakList.Multiplets = value; }
        }

        public float[] MinTimes {
            get { return peakList.MinTimes; }
            set { peakList.MinTimes = value; }
        }

        public float[] MaxTimes {
            get { return peakList.MaxTimes; }
            set { peakList.MaxTimes = value; }
        }

        public int MultipletCount {
            get { return peakList.MultipletCount; }
        }

        public Dictionary<int, LinearInterpolator> Medians10 {
            get { return peakList.Medians10; }
            set { peakList.Medians10 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians20 {
            get { return peakList.Medians20; }
            set { peakList.Medians20 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians21 {
            get { return peakList.Medians21; }
            set { peakList.Medians21 = value; }
        }

        public float GetIsotopeClusterIntensity(int i) {
            // Passes this wrapper back so the wrapped layer computes the intensity through this
            // view.
            return peakList.GetIsotopeClusterIntensity(i, this);
        }

        public IsotopeCluster GetIsotopeCluster(int i) {
            return peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i) {
            return peakList.GetMultiplet(i);
        }

        public double GetMultipletIntensity(int i) {
            // Forwards to GetMultipletClusterIntensity, again passing this wrapper as the view.
            return peakList.GetMultipletClusterIntensity(i, this);
        }

        public void WriteQuartiles() {
            peakList.WriteQuartiles();
        }

        public double GetMz(int i, double intensity) {
            return peakList.GetMz(i, intensity);
        }

        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax, bool recalTimes) {
            return peakList.GetPeaksInRectangle(mzRangeMin, mzRangeMax, rtRangeMin, rtRangeMax, recalTimes);
        }

        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic) {
            return peakList.GetMostIntensePeakIndexOfIsotopeCluster(ic);
        }

        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses, float[][] intens, int[][] indices, double[][] d2, double approxMass) {
            return peakList.Vectorize(c, d1, masses, intens, indices, d2, approxMass);
        }

        public int GetMultipletCharge(int index) {
            return peakList.GetMultipletCharge(index);
        }

        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts) {
            return peakList.GetMassEstimate(isoClusterIndices, isoPatternStart, massShifts);
        }

        public double GetCalibratedMultipletMass(int i) {
            return peakList.GetCalibratedMultipletMass(i);
        }

        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file) {
            peakList.SetMsmsPeakMatches(matches, matchesPrecursors, file);
        }

        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) {
            peakList.GetRatioNorm10(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) {
            peakList.GetRatioNorm20(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) {
            peakList.GetRatioNorm21(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public double GetMassEstimate(int isoClusterIndices) {
            return peakList.GetMassEstimate(isoClusterIndices);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair() {
            // Forwards to GetMultipletCluster2ChargePair on the wrapped layer.
            return peakList.GetMultipletCluster2ChargePair();
        }

        /// <summary>
        /// Returns -1 for every index, so callers never get a parent index from this layer.
        /// </summary>
        public int GetAifParentIndex(int i) {
            return -1;
        }

        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber) {
            return peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
        }

        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber) {
            return peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
        }

        public double GetMultipletMass(int id, int index) {
            return peakList.GetMultipletMass(id, index);
        }

        public int GetPeakIndexForMsmsScanNumber(int scanNumber) {
            return peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
        }

        public LinearInterpolator IntensityCorrectionMz {
            get { return peakList.IntensityCorrectionMz; }
        }

        public LinearInterpolator IntensityCorrectionRt {
            get { return peakList.IntensityCorrectionRt; }
        }

       

        /// <summary>
        /// Needs IsotopeClusters, their Members and Intensities to be set. The capacity only sets
        /// where a cache fill stops collecting peak indices. It is not a hard limit on the number
        /// of Peak objects held.
        /// </summary>
        public void PrecalcIntensities(int capacity)
        {
            // Maps a peak index to its Peak object. It starts empty, so the first member lookup
            // triggers a fill.
            var dict = new Dictionary<int, Peak>();
            for (int i = 0; i < IsotopeClusters.Length; i++)
            {
                var ici = IsotopeClusters[i];
                var members = ici.Members;
                var peaks = new Peak[members.Length];
                for (int j = 0; j < peaks.Length; j++)
                {
                    // When the cache misses, it is thrown away and rebuilt starting at the current
                    // cluster. The new fill asks for all of cluster i's members and those of the
                    // clusters after it.
                    if (!dict.ContainsKey(members[j]))
                    {
                        dict.Clear();
                        dict = FillCache(capacity, IsotopeClusters, i);
                    }
                    peaks[j] = dict[members[j]];
                }
                // The apex is chosen from the stored per-peak Intensities, not from the Peak
                // objects. For example, members [5,6,7] with intensities 10, 40 and 20 give MaxInd
                // 1, so the apex is peak 6.
                var intens = ArrayUtils.SubArray(Intensities, members);
                var apex = peaks[ArrayUtils.MaxInd(intens)];
                // Every member is then sampled at this single scan, the one where the apex peak
                // reaches its maximum.
                int apexScan = apex.GetMaxIntensityScanIndex();
                var IsoCharge = ici.Charge;
                var pStart = ici.IsotopePatternStart;
                List<double> mzEstimatesL = new List<double>();
                List<float> intensEstimatesL = new List<float>();
                List<int> idsL = new List<int>();
                for (int j = 0; j < peaks.Length; j++)
                {
                    var peak = peaks[j];
                    double mz;
                    // A NaN intensity means the peak has no value at the apex scan. Such a peak is
                    // left out, so the three lists can be shorter than Members.
                    var intens2 = peak.GetIntensityAtScanIndex(apexScan, out mz);
                    if (!float.IsNaN(intens2))
                    {
                        // Converts m/z to a mass by removing one proton mass and multiplying by
                        // the charge. For example, m/z 500.5 at charge 2 gives about (500.5 -
                        // 1.00728) * 2 ≈ 998.99.
                        mzEstimatesL.Add((mz - Molecule.massProton) * IsoCharge);
                        intensEstimatesL.Add(intens2);
                        // Records the member's position within the isotope pattern, shifted by the
                        // pattern start, not its peak index.
                        idsL.Add(j + pStart);
                    }
                }
                var mzEstimates = mzEstimatesL.ToArray();
                var intensEstimates = intensEstimatesL.ToArray();
                // Gives the permutation that sorts the mass estimates in ascending order. The
                // masses and intensities are both reordered with this same permutation.
                int[] o = mzEstimates.Order();
                ici.Intensity = LabelAssembly.CalcIntensity(
                    mzEstimates.SubArray(o), intensEstimates.SubArray(o), idsL);
            }
        }

        /// <summary>
        /// Collects distinct member peak indices from the cluster at istart onward and fetches
        /// those peaks in one call. The capacity is checked only after a whole cluster has been
        /// added, so the last cluster is always complete and the count can overshoot. For example,
        /// with capacity 4 and two clusters of 3 distinct members each, the count goes 3, then 6,
        /// and the loop stops there. If capacity is zero or less, only the first cluster is taken.
        /// </summary>
        private Dictionary<int, Peak> FillCache(int capacity, IList<IsotopeCluster> isotopeClusters, int istart)
        {
            var set = new HashSet<int>();
            for (int i = istart; i < isotopeClusters.Count; i++)
            {
                var ici = isotopeClusters[i];
                var members = ici.Members;
                foreach (var index in members)
                    set.Add(index);
                if (set.Count >= capacity)
                    break;
            }
            return peakList.GetPeaks(set);
        }
    }
}
