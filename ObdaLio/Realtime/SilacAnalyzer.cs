/*
 * Chooses the next precursors from full SILAC clusters only: it takes the best peak of each
 * unsequenced cluster, sorts the candidates, keeps at most topx, marks those clusters through
 * SetSequenced and returns their peaks. Nothing else fills the result when fewer clusters are
 * available.
 */
using BaseLib.Util;
using UtilsC;

namespace ObdaLio.Realtime
{
    public class SilacAnalyzer : RealTimeAnalyzer
    {
        public SilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2):base(multiplicity, labels1, labels2)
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
            return bestSilacClusterPeaks;
        }
    }
}
