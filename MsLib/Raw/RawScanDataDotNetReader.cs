/*
 * Holds acquisition values for MS1 and MS2 scans as separate growable lists, one list per
 * attribute, plus a running mass range for each level. Both classes only store data: they have no
 * methods, and every field is internal and mutable, so code in the same assembly fills and reads
 * them directly. Nothing here ties the list lengths together, so pairing entries across lists by
 * index relies on whoever fills them.
 */
using System.Collections.Generic;
using BaseLib.Mol;
using MsLib.Analyzer;
using MsLib.Fragment;

namespace MsLib.Raw
{
    internal class Ms1Lists
    {
        /// <summary>
        /// The range starts inverted, so a running min/max update takes the first value seen; if
        /// nothing updates it, min stays above max. Note that double.MinValue is the most negative
        /// double, not the smallest positive one.
        /// </summary>
        internal double ms1MassMin = double.MaxValue;
        internal double ms1MassMax = double.MinValue;
        /// <summary>
        /// Every list starts empty, and entries keep their insertion order.
        /// </summary>
        internal List<int> ms1ScansList = new List<int>();
        internal List<float> ms1RtList = new List<float>();
        internal List<float> ms1IonInjectionTimesList = new List<float>();
        internal List<float> ms1BasepeakIntensityList = new List<float>();
        internal List<float> ms1ElapsedTimesList = new List<float>();
        internal List<float> ms1TicList = new List<float>();
        internal List<bool> ms1HasCentroidList = new List<bool>();
        internal List<bool> ms1HasProfileList = new List<bool>();
        internal List<MsmsMassAnalyzerEnum> ms1AnalyzerList = new List<MsmsMassAnalyzerEnum>();
        internal List<double> ms1MinMassList = new List<double>();
        internal List<double> ms1MaxMassList = new List<double>();
        internal List<float> ms1ResolutionList = new List<float>();
        internal List<double> ms1IntenseCompFactor = new List<double>();
        internal List<double> ms1EmIntenseComp = new List<double>();
        internal List<double> ms1RawOvFtT = new List<double>();
        internal List<float> ms1AgcFillList = new List<float>();

    }

    internal class Ms2Lists
    {
        /// <summary>
        /// Same inverted starting range as the MS1 bounds, with the same meaning when nothing
        /// updates it.
        /// </summary>
        internal double ms2MassMin = double.MaxValue;
        internal double ms2MassMax = double.MinValue;
        internal List<int> ms2PrevMs1IndexList = new List<int>();
        internal List<int> ms2ScansList = new List<int>();
        internal List<float> ms2RtList = new List<float>();
        internal List<double> ms2MzList = new List<double>();
        internal List<FragmentationTypeEnum> ms2FragmentTypeList = new List<FragmentationTypeEnum>();
        internal List<float> ms2IonInjectionTimesList = new List<float>();
        internal List<float> ms2BasepeakIntensityList = new List<float>();
        internal List<float> ms2ElapsedTimesList = new List<float>();
        internal List<float> ms2EnergiesList = new List<float>();
        internal List<float> ms2SummationsList = new List<float>();
        internal List<double> ms2MonoisotopicMzList = new List<double>();
        internal List<float> ms2TicList = new List<float>();
        internal List<bool> ms2HasCentroidList = new List<bool>();
        internal List<bool> ms2HasProfileList = new List<bool>();
        internal List<MsmsMassAnalyzerEnum> ms2AnalyzerList = new List<MsmsMassAnalyzerEnum>();
        internal List<double> ms2MinMassList = new List<double>();
        internal List<double> ms2MaxMassList = new List<double>();
        internal List<double> ms2IsolationMzMinList = new List<double>();
        internal List<double> ms2IsolationMzMaxList = new List<double>();
        internal List<float> ms2ResolutionList = new List<float>();
        internal List<double> ms2IntenseCompFactor = new List<double>();
        internal List<double> ms2EmIntenseComp = new List<double>();
        internal List<double> ms2RawOvFtT = new List<double>();
        internal List<float> ms2AgcList = new List<float>();
        internal List<float> ms2AgcFillList = new List<float>();

    }
}
