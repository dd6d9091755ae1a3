/*
 * Chooses up to topx precursors from unsequenced full SILAC clusters and, if those fall short,
 * from unsequenced isotope clusters that belong to SILAC clusters. Each stage sorts its
 * candidates, keeps only the remaining number of slots and marks the chosen clusters through
 * SetSequenced; SILAC picks come first in the result.
 */
using BaseLib.Util;
using UtilsC;

namespace ObdaLio.Realtime
{
    public class SilacSilacAnalyzer : RealTimeAnalyzer
    {
        public SilacSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2):base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            //first try current full SILAC clusters
            RealTimeSilacCluster[] unsequencedSilacClusters = GetUnsequencedSilacClusters();
            RealTimeIsotopeCluster[] bestIsotopeClusters;
            RealTimePeak[] bestIsotopeClusterPeaks = GetBestPeaks(unsequencedSilacClusters, out bestIsotopeClusters);
            SortCandidates(ref bestIsotopeClusters, ref bestIsotopeClusterPeaks);
            bestIsotopeClusters = bestIsotopeClusters.SubArray(topx);
            bestIsotopeClusterPeaks = bestIsotopeClusterPeaks.SubArray(topx);
            SetSequenced(bestIsotopeClusters);

            // Stops here when the SILAC stage filled every slot, so the second search only runs on
            // a shortfall.
            if (bestIsotopeClusterPeaks.Length == topx)
                return bestIsotopeClusterPeaks;

            //in case not all SILAC peaks have been selected, choose the rest from the best isotope clusters
            RealTimeIsotopeCluster[] unsequencedIsotopeClustersInSilacCls =
                        GetUnsequencedIsotopeClustersInSilac();
            RealTimeIsotopeCluster[] bestIsotopeClusters2;
            RealTimePeak[] bestIsotopeClusterPeaks2 = GetBestPeaks(unsequencedIsotopeClustersInSilacCls,
                                                                   out bestIsotopeClusters2);
            SortCandidates(ref bestIsotopeClusters2, ref bestIsotopeClusterPeaks2);
            // rest2 is the number of slots left: topx 8 with 5 SILAC picks leaves 3.
            int rest2 = topx - bestIsotopeClusterPeaks.Length;
            bestIsotopeClusters2 = bestIsotopeClusters2.SubArray(rest2);
            bestIsotopeClusterPeaks2 = bestIsotopeClusterPeaks2.SubArray(rest2);
            SetSequenced(bestIsotopeClusters2);
            return bestIsotopeClusterPeaks.Concat(bestIsotopeClusterPeaks2);
        }
    }
}
