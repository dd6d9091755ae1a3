using BaseLib.Util;

namespace ObdaLio.Features
{
    /// <summary>
    /// Two isotope clusters that differ by a label: Index1 carries the first label state, Index2
    /// the second; LabelCounts holds the labelled amino-acid counts.
    /// </summary>
    public class LabelPair
    {
        public LabelPair(int index1, int index2, int[] labelCounts, double isotopeCorrelation, double timeCorrelation,
            double ratio, int scanIndexOffset)
        {
            Index1 = index1;
            Index2 = index2;
            LabelCounts = labelCounts;
            IsotopeCorrelation = isotopeCorrelation;
            TimeCorrelation = timeCorrelation;
            Ratio = ratio;
            ScanIndexOffset = scanIndexOffset;
        }

        public int Index1 { get; }
        public int Index2 { get; }
        public int[] LabelCounts { get; }
        public double IsotopeCorrelation { get; }
        public double TimeCorrelation { get; }
        public double Ratio { get; }
        public int ScanIndexOffset { get; }

        public bool EqualLabeledAaCounts(LabelPair other)
        {
            return ArrayUtils.EqualArrays(LabelCounts, other.LabelCounts);
        }
    }
}
