/*
 * Chooses up to topx precursors in three stages, each run only if the earlier ones left slots
 * free: unsequenced full SILAC clusters, then all unsequenced isotope clusters, then unsequenced
 * isotope clusters inside SILAC clusters. Every stage sorts its candidates, keeps only the
 * remaining number, marks the chosen clusters through SetSequenced and appends their peaks in
 * stage order.
 */
using BaseLib.Util;
using UtilsC;

namespace ObdaLio.Realtime
{
    public class SilacIsotopeSilacAnalyzer : RealTimeAnalyzer
    {
        public SilacIsotopeSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2):base(multiplicity, labels1, labels2)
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
            
            if (bestIsotopeClusterPeaks.Length == topx)
                return bestIsotopeClusterPeaks;

            //next try individual isotope patterns in silac channels
            RealTimeIsotopeCluster[] unsequencedIsotopeClusters = GetUnsequencedIsotopeClusters();
            // bestIsotopeClusters is reused for the second stage; the first stage's clusters were
            // already marked above and are not read again.
            RealTimePeak[] bestPeaks = GetBestPeaks(unsequencedIsotopeClusters, out bestIsotopeClusters);
            
            SortCandidates(ref bestIsotopeClusters, ref bestPeaks);
            int rest = topx - bestIsotopeClusterPeaks.Length;
            bestIsotopeClusters = bestIsotopeClusters.SubArray(rest);
            bestPeaks = bestPeaks.SubArray(rest);
            SetSequenced(bestIsotopeClusters);
            // Returns here when the first two stages together filled topx, skipping the search
            // inside SILAC clusters.
            if(bestIsotopeClusterPeaks.Length + bestPeaks.Length == topx)
                return bestIsotopeClusterPeaks.Concat(bestPeaks);

            //in case not all SILAC peaks have been selected, choose the rest from the best isotope clusters
            RealTimeIsotopeCluster[] unsequencedIsotopeClustersInSilacCls =
                        GetUnsequencedIsotopeClustersInSilac();
            RealTimeIsotopeCluster[] bestIsotopeClusters2;
            RealTimePeak[] bestIsotopeClusterPeaks2 = GetBestPeaks(unsequencedIsotopeClustersInSilacCls,
                                                                   out bestIsotopeClusters2);
            SortCandidates(ref bestIsotopeClusters2, ref bestIsotopeClusterPeaks2);
            // rest2 subtracts both earlier stages: topx 10 with 4 and 3 picks leaves 3.
            int rest2 = topx - bestIsotopeClusterPeaks.Length - bestPeaks.Length;
            bestIsotopeClusters2 = bestIsotopeClusters2.SubArray(rest2);
            bestIsotopeClusterPeaks2 = bestIsotopeClusterPeaks2.SubArray(rest2);
            SetSequenced(bestIsotopeClusters2);
            return bestIsotopeClusterPeaks.Concat(bestPeaks).Concat(bestIsotopeClusterPeaks2);
        }
    }
}
