/*
 * Describes one SILAC cluster by the indices of its isotope clusters in up to three channels,
 * their isotope pattern starts, amino-acid label counts and two correlation scores. It is built
 * from one label pair, from up to three pairs, or from a single isotope cluster index; channel
 * indices that are never set stay -1. GetIsotopeClusterIndices and GetIsotopePatternStart return
 * as many entries as the multiplicity asks for.
 */
namespace ObdaLio.Realtime
{
    public class RealTimeSilacCluster
    {
        private float theorIsotopeCorr; //score between measured and expected silac ratios
        private float silacTimeCorr; //score between "time traces" of isotope envelopes in silac channels

        /// <summary>
        /// Label counts of the last pair applied by the constructor; an empty array for the
        /// single-index constructor.
        /// </summary>
        private readonly int[] aaCounts;
        /// <summary>
        /// Slots 0, 1 and 2 hold the counts of pairs 01, 02 and 12; the single-index constructor
        /// leaves this null.
        /// </summary>
        private readonly int[][] _aaCountsAll;

        private readonly int isotopeClusterIndex1 = -1;
        private readonly int isotopeClusterIndex2 = -1;
        private readonly int isotopeClusterIndex3 = -1;

        //the isotope start positions of the three clusters
        private int isotopePatternStart1;
        private int isotopePatternStart2;
        private int isotopePatternStart3;

        //construct a SILAC cluster from a single label pair
        public RealTimeSilacCluster(ObdaLio.Features.LabelPair pair)
        {
            // A single pair links channels 0 and 1, so only the first slot of _aaCountsAll is
            // filled, as pair01 fills it in the constructor below; the other slots stay null.
            _aaCountsAll = new int[3][];
            isotopeClusterIndex1 = pair.Index1;
            isotopeClusterIndex2 = pair.Index2;
            aaCounts = pair.LabelCounts;
            _aaCountsAll[0] = pair.LabelCounts;
            silacTimeCorr = (float)pair.TimeCorrelation;
        }

        //construct a SILAC cluster from up to three label pairs
        public RealTimeSilacCluster(ObdaLio.Features.LabelPair pair01,
                                    ObdaLio.Features.LabelPair pair02,
                                    ObdaLio.Features.LabelPair pair12)
        {
            _aaCountsAll = new int[3][];
            if (pair01 != null)
            {
                isotopeClusterIndex1 = pair01.Index1;
                isotopeClusterIndex2 = pair01.Index2;
                aaCounts = pair01.LabelCounts;
                _aaCountsAll[0] = pair01.LabelCounts;
                silacTimeCorr = (float)pair01.TimeCorrelation;
            }
            if (pair02 != null)
            {
                isotopeClusterIndex1 = pair02.Index1;
                isotopeClusterIndex3 = pair02.Index2;
                aaCounts = pair02.LabelCounts;
                _aaCountsAll[1] = pair02.LabelCounts;
                silacTimeCorr = (float)pair02.TimeCorrelation;
            }
            if (pair12 != null)
            {
                isotopeClusterIndex2 = pair12.Index1;
                isotopeClusterIndex3 = pair12.Index2;
                aaCounts = pair12.LabelCounts;
                _aaCountsAll[2] = pair12.LabelCounts;
                silacTimeCorr = (float)pair12.TimeCorrelation;
            }
        }

        //only used for creating SilacClusters from isotopic clusters
        public RealTimeSilacCluster(int index1)
        {
            isotopeClusterIndex1 = index1;
            aaCounts = new int[0];
        }

        public int IsotopePatternStart1
        {
            get { return isotopePatternStart1; }
            set { isotopePatternStart1 = value; }
        }

        public int IsotopePatternStart2
        {
            get { return isotopePatternStart2; }
            set { isotopePatternStart2 = value; }
        }

        public int IsotopePatternStart3
        {
            get { return isotopePatternStart3; }
            set { isotopePatternStart3 = value; }
        }

        /// <summary>
        /// Multiplicity 3 gives three indices, 2 gives two, and any other value gives only the
        /// first.
        /// </summary>
        public int[] GetIsotopeClusterIndices(byte multiplicity)
        {
            if (multiplicity == 3)
            {
                return new[] {isotopeClusterIndex1, isotopeClusterIndex2, isotopeClusterIndex3};
            }
            if (multiplicity == 2)
            {
                return new[] {isotopeClusterIndex1, isotopeClusterIndex2};
            }
            return new[] {isotopeClusterIndex1};
        }

        /// <summary>
        /// Follows the same multiplicity rule as GetIsotopeClusterIndices.
        /// </summary>
        public int[] GetIsotopePatternStart(byte multiplicity)
        {
            if (multiplicity == 3)
            {
                return new[] {isotopePatternStart1, isotopePatternStart2, isotopePatternStart3};
            }
            if (multiplicity == 2)
            {
                return new[] {isotopePatternStart1, isotopePatternStart2};
            }
            return new[] {isotopePatternStart1};
        }

        public int IsotopeClusterindex1
        {
            get { return isotopeClusterIndex1; }
        }

        public int IsotopeClusterindex2
        {
            get { return isotopeClusterIndex2; }
        }

        public int IsotopeClusterindex3
        {
            get { return isotopeClusterIndex3; }
        }

        /// <summary>
        /// Both scores are stored as float, so a double set here comes back with float precision.
        /// </summary>
        public double TheorIsotopeCorr
        {
            get { return theorIsotopeCorr; }
            set { theorIsotopeCorr = (float) value; }
        }

        public double SilacTimeCorr
        {
            get { return silacTimeCorr; }
            set { silacTimeCorr = (float) value; }
        }

        public int[] AaCounts
        {
            get { return aaCounts; }
        }

        public int[][] AaCountsAll
        {
            get { return _aaCountsAll; }
        }
    }
}
