/*
 * Picks up to topx peaks to sequence from the latest real-time data in three tiers: unsequenced
 * SILAC clusters first, then unsequenced isotope clusters inside SILAC clusters, then any other
 * unsequenced isotope clusters. Each tier gets its best peaks, sorts them together with their
 * clusters, keeps only as many as slots remain and marks those clusters sequenced. The method
 * returns as soon as the slots are filled, so later tiers are only queried when earlier ones fall
 * short.
 */
using BaseLib.Util;

namespace ObdaLio.Realtime
{
    public class SilacSilacIsotopeAnalyzer : RealTimeAnalyzer
    {
        public SilacSilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
            : base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            //直近のms1scanでとれたsilacclusterのisotopeClusterFeaturesから
            //evalが高い上位Ｘ個のisotope featureのsilacclusterを選択する

            //SILACの候補のリストをとる
            RealTimeSilacCluster[] silacClustersTmp = GetUnsequencedSilacClusters();

            //SILACのpeakをとる
            RealTimeIsotopeCluster[] isoClustersForSilac;
            RealTimePeak[] silacPeaks = GetBestPeaks(silacClustersTmp, out isoClustersForSilac);

            // The clusters and peaks are sorted as a pair, so index i in both arrays still refers
            // to the same candidate.
            SortCandidates(ref isoClustersForSilac, ref silacPeaks);

            //Evalの高い上位TopX個に絞る
            isoClustersForSilac = ArrayUtils.SubArray(isoClustersForSilac, topx);
            silacPeaks = ArrayUtils.SubArray(silacPeaks, topx);

            // This runs before the early return, so the clusters behind every returned SILAC peak
            // are marked.
            SetSequenced(isoClustersForSilac);

            //上位TopX個に収まってしまった場合
            if (silacPeaks.Length == topx)
            {
                return silacPeaks;
            }

            //IsotopeClusterの候補をとる
            var isoClustersInSilac = GetUnsequencedIsotopeClustersInSilac();
            
            //IsotopeClusterのピークを取る
            RealTimeIsotopeCluster[] isoClustersTmp;
            RealTimePeak[] peaksTmp = GetBestPeaks(isoClustersInSilac, out isoClustersTmp);

            SortCandidates(ref isoClustersTmp, ref peaksTmp);

            //Evalの高い上位TopX個に絞る
            int num = topx - silacPeaks.Length;
            isoClustersTmp = ArrayUtils.SubArray(isoClustersTmp, num);
            peaksTmp = ArrayUtils.SubArray(peaksTmp, num);

            SetSequenced(isoClustersTmp);

            //上位TopX個に収まってしまった場合
            if (silacPeaks.Length + peaksTmp.Length == topx)
            {
                return ArrayUtils.Concat(silacPeaks, peaksTmp);
            }

            //IsotopeClusterの候補をとる
            var isoClustersIntact = GetUnsequencedIsotopeClusters();
            
            //IsotopeClusterのピークを取る
            RealTimeIsotopeCluster[] isoClustersIntact2;
            RealTimePeak[] peaksIntact = GetBestPeaks(isoClustersIntact, out isoClustersIntact2);

            SortCandidates(ref isoClustersIntact2, ref peaksIntact);

            //Evalの高い上位TopX個に絞る
            num = topx - silacPeaks.Length - peaksTmp.Length;
            isoClustersIntact2 = ArrayUtils.SubArray(isoClustersIntact2, num);
            peaksIntact = ArrayUtils.SubArray(peaksIntact, num);

            SetSequenced(isoClustersIntact2);

            return ArrayUtils.Concat(ArrayUtils.Concat(silacPeaks, peaksTmp), peaksIntact);
        }
    }
}
