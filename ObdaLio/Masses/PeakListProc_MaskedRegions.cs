/*
 * Defines m/z intervals to mask for each ion mode and a lookup that tells whether a peak mass
 * falls inside one. Each list is built by a static initializer that also stores the regions' lower
 * bounds in a parallel array, which the lookup searches. The negative-mode list is empty, and the
 * positive-mode list holds fixed intervals in ascending order of minMz.
 */
using System.Collections.Generic;
using BaseLib.Util;
namespace ObdaLio.Masses {
    public class MaskedRegion {
        public double minMz;
        public double maxMz;
        public string parentComposition;
        public MaskedRegion(double minMz, double maxMz, string parentComposition) {this.minMz = minMz; this.maxMz = maxMz; this.parentComposition = parentComposition;}
    }
    public static class MaskedRegions {
        private static double[] minMzsPositive;
        private static double[] minMzsNegative;
        /// <summary>
        /// Static initializers run in textual order, and each Init method fills its minMzs array as
        /// a side effect, keeping it aligned with its list.
        /// </summary>
        public static List<MaskedRegion> regionsNegativeMode = InitNegative();
        public static List<MaskedRegion> regionsPositiveMode = InitPositive();
        private static List<MaskedRegion> InitNegative() {
            List<MaskedRegion> result = new List<MaskedRegion>();
            minMzsNegative = GetMins(result);
            return result;
        }
        private static List<MaskedRegion> InitPositive() {
            List<MaskedRegion> result = new List<MaskedRegion>{ 
                new MaskedRegion(78.9478,78.949,"ONaK"),
                new MaskedRegion(78.9625,78.9635,"ONaK"),
                new MaskedRegion(79.0130,79.0150, "H6C2OS"),
                new MaskedRegion(79.0280,79.0302, "H6C2OS"),
                new MaskedRegion(88.0665,88.0675,"H9C4NO"),
                new MaskedRegion(88.0835,88.0850,"H9C4NO"),
                new MaskedRegion(100.0636,100.0660,"H5C4NO2"),
                new MaskedRegion(100.0850, 100.0878, "H5C4NO2"),
                new MaskedRegion(103.8920, 103.8942, "H13C5NO"),
                new MaskedRegion(103.9850, 103.9878, "H13C5NO"),
                new MaskedRegion(104.0089, 104.0108, "H13C5NO"),
                new MaskedRegion(104.0722, 104.0880, "H13C5NO"),
                new MaskedRegion(104.0935, 104.0970, "H13C5NO"),
                new MaskedRegion(104.1166, 104.1202, "H13C5NO"),
                new MaskedRegion(104.1270, 104.1342, "H13C5NO"),
                new MaskedRegion(104.1349, 104.1992, "H13C5NO"),
                new MaskedRegion(104.2039, 104.2060, "H13C5NO"),
                new MaskedRegion(104.2264, 104.2294, "H13C5NO"),
                new MaskedRegion(104.3207, 104.3224, "H13C5NO"),
                new MaskedRegion(117.829, 117.8303, "H11C5NO2"),
                new MaskedRegion(117.9390, 117.9422, "H11C5NO2"),
                new MaskedRegion(117.9840, 117.9870, "H11C5NO2"),
                new MaskedRegion(118.1860, 118.1890, "H11C5NO2"),
                new MaskedRegion(118.2302, 118.2340, "H11C5NO2"),
                new MaskedRegion(118.3445, 118.3465, "H11C5NO2"),
            };
            minMzsPositive = GetMins(result);
            return result;
        }
        /// <summary>
        /// Keeps list order, so entry i is the lower bound of region i.
        /// </summary>
        private static double[] GetMins(List<MaskedRegion> x) {
            double[] res = new double[x.Count];
            for (int i = 0; i < res.Length; i++) { res[i] = x[i].minMz; }
            return res;
        }
        public static bool IsMasked (double peakMass, bool positiveMode) { return false; }
        /// <summary>
        /// regions and minMzs must be parallel, sorted by minMz and free of overlap, because only
        /// the region at the floor index is checked against maxMz. A negative index means no region
        /// starts at or below the mass. For example, 88.067 lands on the region from 88.0665 to
        /// 88.0675 and is masked, while 88.070 lands on the same region but exceeds its maxMz.
        /// </summary>
        public static bool IsMasked(double peakMass, List<MaskedRegion> regions, double[] minMzs) {
            int iLow = ArrayUtils.FloorIndex(minMzs, peakMass); if (iLow < 0) { return false; }
            return peakMass < regions[iLow].maxMz;
        }
    }
}
