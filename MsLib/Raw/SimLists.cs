/*
 * Holds the running state used while collecting SIM scan data. It consists of a set of lists, the
 * overall mass bounds, the limits of the previous region and a region index. The constructor only
 * records the first scan number; every other field starts empty or at a sentinel value.
 */
using MsLib.Analyzer;
using System;
using System.Collections.Generic;
namespace MsLib.Raw {
    class SimLists  {
        internal int previousSimScanNumber;
        /// <summary>
        /// The minimum starts at Double.MaxValue and the maximum at Double.MinValue (the most
        /// negative double), so the first comparison against any real mass replaces both.
        /// </summary>
        internal double simMassMin = Double.MaxValue;
        internal double simMassMax = Double.MinValue;
        internal List<int> simRegionList = new List<int>();
        internal List<float> simRtList = new List<float>();
        internal List<float> simIonInjectionTimesList = new List<float>();
        internal List<int> simPrevMs2IndexList = new List<int>();
        internal List<float> simElapsedTimesList = new List<float>();
        internal List<float> simticList = new List<float>();
        internal List<bool> simHasProfileList = new List<bool>();
        internal List<bool> simHasCentroidList = new List<bool>();
        internal List<MsmsMassAnalyzerEnum> simAnalyzerList = new List<MsmsMassAnalyzerEnum>();
        internal List<int> simScansList = new List<int>();
        internal List<double> simMzMin = new List<double>();
        internal List<double> simMzMax = new List<double>();
        internal List<double> simMzs = new List<double>();
        internal List<int> simCharges = new List<int>();

        /// <summary>
        /// Both limits start at Double.MinValue, so no real m/z range can equal them before a
        /// region is recorded.
        /// </summary>
        internal double previousSimMin = Double.MinValue;
        internal double previousSimMax = Double.MinValue;
        /// <summary>
        /// Starts at -1, which lies below any zero-based list index.
        /// </summary>
        internal int simRegionIndex = -1;
        internal List<float> simAgcFillList = new List<float>();

        internal SimLists(int firstScanNumber) {
            previousSimScanNumber = firstScanNumber;
        }
    }
}
