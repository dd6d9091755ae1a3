/*
 * Holds per-scan attributes of MS3 scans in separate growable lists, together with a running mass
 * range. Everything is an internal field with no methods, so code in the same assembly fills the
 * lists directly and must add to each list itself. The class enforces no rule that the lists stay
 * the same length.
 */
using System.Collections.Generic;
using MsLib.Analyzer;
using MsLib.Fragment;

namespace MsLib.Raw {
    class Ms3Lists {
        /// <summary>
        /// The range starts at opposite extremes, so until a mass is recorded the minimum is
        /// greater than the maximum.
        /// </summary>
        internal double ms3MassMin = double.MaxValue;
        internal double ms3MassMax = double.MinValue;
        /// <summary>
        /// Stores int values that refer to MS2 scans by index; how they are resolved happens
        /// outside this class.
        /// </summary>
        internal List<int> ms3PrevMs2IndexList = new List<int>();
        internal List<int> ms3ScansList = new List<int>();
        internal List<float> ms3RtList = new List<float>();
        internal List<double> ms3MzList = new List<double>();
        internal List<FragmentationTypeEnum> ms3FragmentTypeList = new List<FragmentationTypeEnum>();
        internal List<float> ms3IonInjectionTimesList = new List<float>();
        internal List<float> ms3BasepeakIntensityList = new List<float>();
        internal List<float> ms3ElapsedTimesList = new List<float>();
        internal List<float> ms3EnergiesList = new List<float>();
        internal List<float> ms3SummationsList = new List<float>();
        internal List<double> ms3MonoisotopicMzList = new List<double>();
        internal List<float> ms3TicList = new List<float>();
        internal List<bool> ms3HasCentroidList = new List<bool>();
        internal List<bool> ms3HasProfileList = new List<bool>();
        internal List<MsmsMassAnalyzerEnum> ms3AnalyzerList = new List<MsmsMassAnalyzerEnum>();
        internal List<double> ms3MinMassList = new List<double>();
        internal List<double> ms3MaxMassList = new List<double>();
        internal List<double> ms3IsolationMzMinList = new List<double>();
        internal List<double> ms3IsolationMzMaxList = new List<double>();
        internal List<float> ms3ResolutionList = new List<float>();
        internal List<double> ms3IntenseCompFactor = new List<double>();
        internal List<double> ms3EmIntenseComp = new List<double>();
        internal List<double> ms3RawOvFtT = new List<double>();
        internal List<float> ms3AgcList = new List<float>();
        internal List<float> ms3AgcFillList = new List<float>();
    }
}
