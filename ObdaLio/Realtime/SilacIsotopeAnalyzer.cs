/*
 * Chooses up to topx precursors, first from unsequenced full SILAC clusters and then, if those
 * fall short, from unsequenced isotope clusters. Each stage sorts its candidates, keeps as many as
 * still fit and marks the chosen clusters through SetSequenced; SILAC picks come first in the
 * result.
 */
using BaseLib.Util;
using UtilsC;

namespace ObdaLio.Realtime
{
    public class SilacIsotopeAnalyzer : RealTimeAnalyzer
    {
        public SilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2):base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            //first try current full SILAC clusters
            RealTimeSilacCluster[] unsequencedSilacClusters = GetUnsequencedSilacClusters();
            RealTimeSilacCluster[] bestSilacClusters;
            RealTimePeak[] bestSilacClusterPeaks = GetBestPeaks(unsequencedSilacClusters, out bestSilacClusters);
            SortCandidates(ref bestSilacClusters, ref bestSilacClusterPeaks);
            bestSilacClusters = bestSilacClusters.SubArray(topx);
            bestSilacClusterPeaks = bestSilacClusterPeaks.SubArray(topx);
            SetSequenced(bestSilacClusters);

            // Returns at once when the SILAC stage filled every slot, so isotope clusters are only
            // searched on a shortfall.
            if (bestSilacClusterPeaks.Length == topx)
                return bestSilacClusterPeaks;

            //in case not all SILAC peaks have been selected, choose the rest from the best isotope clusters
            RealTimeIsotopeCluster[] unsequencedIsotopeClusters = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] bestIsotopeClusters;
            RealTimePeak[] bestIsotopeClusterPeaks = GetBestPeaks(unsequencedIsotopeClusters, out bestIsotopeClusters);
            SortCandidates(ref bestIsotopeClusters, ref bestIsotopeClusterPeaks);
            // rest is the number of slots left: topx 10 with 7 SILAC picks leaves 3 for isotope
            // clusters.
            int rest = topx - bestSilacClusterPeaks.Length;
            bestIsotopeClusters = bestIsotopeClusters.SubArray(rest);
            bestIsotopeClusterPeaks = bestIsotopeClusterPeaks.SubArray(rest);
            SetSequenced(bestIsotopeClusters);
            return bestSilacClusterPeaks.Concat(bestIsotopeClusterPeaks);
        }
    }
}
