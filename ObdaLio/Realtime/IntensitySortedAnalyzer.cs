using System.Collections.Generic;

namespace ObdaLio.Realtime
{
    /// <summary>
    /// Merges the labelled-group and isotope-group candidates by the latest intensity of their best
    /// peak, then marks the ones it picked as sequenced.
    /// </summary>
    public class IntensitySortedAnalyzer : RealTimeAnalyzer
    {
        /// <summary>
        /// This class sorts the current isotope clusters and the 
        /// silac cluster by their last intensity. It then merges
        /// to the two sorted lists by doing a sequence from the 
        /// highest to the lowest intensity.
        /// </summary>
        public IntensitySortedAnalyzer(byte multiplicity, string[] labels1, string[] labels2) : base(multiplicity, labels1, labels2)
        {
            
        }
        /// <summary>
        /// Returns at most topx peaks, highest LastIntensity first. Even when topx is zero or less,
        /// one peak is still taken if any candidate exists, because the limit is checked after each
        /// pick.
        /// </summary>
        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            
            #region Silac clusters
            // Get the peaks for putative silacClusters
            RealTimeSilacCluster[] unseqSilacClusters = GetUnsequencedSilacClusters();
            RealTimeSilacCluster[] silacClusters;
            RealTimePeak[] bestPeaks0 = GetBestPeaks(unseqSilacClusters, out silacClusters);
            // The candidate arrays and peak arrays stay index-aligned through the sort. The merge
            // below relies on both being in the same order.
            SortCandidates(ref silacClusters, ref bestPeaks0);
            
            // Get the intensities of the sorted lists
            double[] intensitiesSilac = new double[bestPeaks0.Length];
            for (int j = 0; j < intensitiesSilac.Length; j++) intensitiesSilac[j] = bestPeaks0[j].LastIntensity;
            
            #endregion
            #region isotopeClusters
            RealTimeIsotopeCluster[] isoclusters = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] bestIsoClusters;
            RealTimePeak[] bestPeaks1 = GetBestPeaks(isoclusters, out bestIsoClusters);
            SortCandidates(ref bestIsoClusters, ref bestPeaks1);
            double[] intensitiesIso = new double[bestPeaks1.Length];
            for (int j = 0; j < intensitiesIso.Length; j++) intensitiesIso[j] = bestPeaks1[j].LastIntensity;
            #endregion
            #region generate ordered list
            // Fill the ordered list by merging the silac and isotopic cluster list by their intensity. 
            int ind0 = 0;
            // ind0 and ind1 count how many entries have been taken from the front of each sorted
            // list.
            int ind1 = 0;
            // outlist0 and outlist1 always grow together. At each position exactly one holds a
            // real index and the other holds -1.
            List<int> outlist0 = new List<int>(); // List of silac cluster indices.
            List<int> outlist1 = new List<int>(); // List of isotope cluster indices
            while (ind0 < bestPeaks0.Length || ind1 < bestPeaks1.Length)
            {
                // A value of -1 marks an exhausted list. It loses to any real intensity, assuming
                // intensities are non-negative.
                double i0 = -1;
                double i1 = -1;
                if (ind0 < bestPeaks0.Length) i0 = intensitiesSilac[ind0];
                if (ind1 < bestPeaks1.Length) i1 = intensitiesIso[ind1];
                // On equal intensities the isotope group is taken, because the comparison is
                // strict.
                if (i0 > i1)
                {
                    outlist0.Add(ind0);
                    outlist1.Add(-1);
                    ind0++;
                }
                else
                {
                    outlist1.Add(ind1);
                    outlist0.Add(-1);
                    ind1++;
                }
                // outlist0.Count is the total number picked so far, since both lists grow in step.
                if (outlist0.Count >= topx) break;
            }
            #endregion
            #region sequencing
            // Finished   
            silacClusters = BaseLib.Util.ArrayUtils.SubArray(silacClusters, ind0);
            // Only the first ind0 and ind1 groups were consumed by the merge, so only those are
            // marked as sequenced.
            SetSequenced(silacClusters);
            bestIsoClusters = BaseLib.Util.ArrayUtils.SubArray(bestIsoClusters, ind1);
            SetSequenced(bestIsoClusters);
            RealTimePeak[] outputPeaks = new RealTimePeak[outlist0.Count];
            for (int i = 0; i < outputPeaks.Length; i++)
            {
                // A negative silac index means this position came from the isotope list.
                outputPeaks[i] = outlist0[i] >= 0 ? bestPeaks0[outlist0[i]] : bestPeaks1[outlist1[i]];
            }
            return outputPeaks;
            #endregion
        }
    }
}
