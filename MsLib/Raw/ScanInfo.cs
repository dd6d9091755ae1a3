using MsLib.Analyzer;
using MsLib.Fragment;

namespace MsLib.Raw
{
    /// <summary>
    /// Header of one scan as a reader plug-in reports it. Public fields, because plug-ins pass them
    /// as out arguments. Retention time is in minutes; NaN marks a value the file does not have.
    /// </summary>
    public class ScanInfo
    {
        public bool positiveIonMode;
        public MsLevel msLevel;
        public bool isSim;
        public bool hasProfile;
        public bool hasCentroid;
        /// <summary>
        /// m/z range of the scan.
        /// </summary>
        public double min;
        public double max;
        public double ms2ParentMz;
        public double ms2MonoMz;
        public double ms2IsolationMin;
        public double ms2IsolationMax;
        public FragmentationTypeEnum ms2FragType;
        public float energy;
        public MsmsMassAnalyzerEnum analyzer;
        public float rt;
        public float tic;
        public float basepeakIntensity;
        public float resolution;
        public float ionInjectionTime;
        public float elapsedTime;
        public float summations;
        public double intenseCompFactor;
        public double emIntenseComp;
        public double rawOvFtT;
        public float agcFill;
    }
}
