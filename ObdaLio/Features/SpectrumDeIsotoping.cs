using System;
using System.Collections.Generic;
using BaseLib.Data;

namespace ObdaLio.Features
{
    /// <summary>
    /// De-isotoping of one centroided spectrum: there are no elution profiles, so a chain counts as
    /// an isotope cluster when its intensities fit the averagine pattern.
    /// </summary>
    public class SpectrumDeIsotoping
    {
        /// <summary>
        /// Isotope clusters (peak indices in ascending m/z) of a spectrum sorted by m/z; massErrors
        /// are the absolute m/z tolerances of the peaks. charges receives the charge of each
        /// cluster; corrThreshold is the minimum correlation with the averagine pattern.
        /// </summary>
        public List<int[]> FindIsotopeClusters(int minCharge, int maxCharge, double corrThreshold, double valleyFactor,
            out byte[] charges, double[] masses, float[] massErrors, float[] intensities)
        {
            int n = masses.Length;
            var tols = new double[n];
            for (int i = 0; i < n; i++)
            {
                tols[i] = massErrors[i];
            }
            var nl = new NeighbourList();
            for (int i = 0; i < n; i++)
            {
                for (int j = i - 1; j >= 0 && masses[i] - masses[j] < 1.1; j--)
                {
                    if (DeIsotoping.FitsMassDifference(masses[i] - masses[j], tols[i] * tols[i] + tols[j] * tols[j],
                        minCharge, maxCharge, masses[j], false))
                    {
                        nl.Add(j, i);
                    }
                }
            }
            var components = new List<int[]>();
            for (int i = 0; i < n; i++)
            {
                if (!nl.IsEmptyAt(i))
                {
                    int[] c = nl.GetClusterAt(i);
                    Array.Sort(c);
                    components.Add(c);
                }
            }
            var chargeList = new List<byte>();
            List<int[]> clusters = DeIsotoping.SplitByCharge(components, int.MaxValue, chargeList,
                m => DeIsotoping.BestChain(m, minCharge, maxCharge, 0, null, masses, intensities, valleyFactor, tols,
                    corrThreshold));
            charges = chargeList.ToArray();
            return clusters;
        }
    }
}
