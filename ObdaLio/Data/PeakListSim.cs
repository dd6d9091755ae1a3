/*
 * Presents the simulation-mode view of a PeakListLayer through IPeakListLayer, so code written
 * against that interface can read and write simulated peaks, isotope clusters and multiplets
 * without knowing where they come from. It holds no state of its own. Most members forward to a
 * Sim-suffixed counterpart on the wrapped layer, and setters store their values there as well. As
 * a result, every wrapper built over one layer sees the others' writes. A few members forward to
 * the layer's non-Sim members instead, and two return fixed values.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;
using ObdaLio.Features;

namespace ObdaLio.Data
{
    /// <summary>
    /// Can be used as a drop-in replacement of the file containing the raw peaks list when running in simulation mode
    /// </summary>
    public class PeakListSim:IPeakListLayer
    {
        /// <summary>
        /// All reads and writes pass through to this layer and the wrapper caches nothing, so a
        /// value set here is visible at once through the layer's own Sim members.
        /// </summary>
        readonly PeakListLayer peakList;

        public PeakListSim(PeakListLayer peakList)
        {
            this.peakList = peakList;
        }

        /// <summary>
        /// Unlike most members here, this forwards to the layer's non-Sim method, so the
        /// calibration applied is the one the layer itself holds.
        /// </summary>
        public float GetCalibratedRtFromRt(float t)
        {
            return peakList.GetCalibratedRtFromRt(t);
        }

        /// <summary>
        /// Like the calibration above, both mass-error overloads call the layer's non-Sim members
        /// rather than Sim counterparts.
        /// </summary>
        public double GetMultipletMassError(int id)
        {
            return peakList.GetMultipletMassError(id);
        }

        public double GetMultipletMassError(int id, double mass)
        {
            return peakList.GetMultipletMassError(id, mass);
        }

        /// <summary>
        /// Read-only: the wrapper offers no way to set the simulated peak count, unlike the array
        /// properties below, which have setters.
        /// </summary>
        public int Count
        {
            get { return peakList.PeakCountSim; }
        }
        /// <summary>
        /// The setter replaces the array reference on the layer itself rather than on this wrapper,
        /// so every other user of the layer sees the new array.
        /// </summary>
        public int[] IsotopeClusterIndices
        {
            get { return peakList.IsotopeClusterIndicesSim; }
            set { peakList.IsotopeClusterIndicesSim = value ; }
        }
        public long[] FilePos
        {
            get { return peakList.FilePosSim; }
        }
        public IsotopeCluster[] IsotopeClusters
        {
            get { return peakList.IsotopeClustersSim; }
            set { peakList.IsotopeClustersSim = value; }
        }
        public int[][] IsoClusterIdsByCharge
        {
            get { return peakList.IsotopeClusterIdsByChargeSim; }
            set { peakList.IsotopeClusterIdsByChargeSim = value; }
        }
        public Peak GetPeak(int i)
        {
            return peakList.GetPeakSim(i);
        }
        public int IsotopeClusterCount
        {
            get { return peakList.IsotopeClusterCountSim; }
        }
        public double[] CenterMz
        {
            get { return peakList.CenterMzSim; }
            set { peakList.CenterMzSim = value; }
        }
        public float[] Intensities
        {
            get { return peakList.IntensitiesSim; }
            set { peakList.IntensitiesSim = value; }
        }
        public Multiplet[] Multiplets
        {
            get { return peakList.MultipletsSim; }
            set { peakList.MultipletsSim = value; }
        }
        public float[] MinTimes
        {
            get { return peakList.MinTimesSim; }
            set { peakList.MinTimesSim = value; }
        }
        public float[] MaxTimes
        {
            get { return peakList.MaxTimesSim; }
            set { peakList.MaxTimesSim = value; }
        }
        public int MultipletCount
        {
            get { return peakList.MultipletCountSim; }
        }
        /// <summary>
        /// Each of the three median maps lives on the layer. Setting one here replaces the layer's
        /// dictionary for all its users.
        /// </summary>
        public Dictionary<int, LinearInterpolator> Medians10
        {
            get { return peakList.Medians10Sim; }
            set { peakList.Medians10Sim = value; }
        }
        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return peakList.Medians20Sim; }
            set { peakList.Medians20Sim = value; }
        }
        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return peakList.Medians21Sim; }
            set { peakList.Medians21Sim = value; }
        }
        /// <summary>
        /// Hands this wrapper back to the layer, so the layer's Sim method receives the simulated
        /// view along with the cluster index.
        /// </summary>
        public float GetIsotopeClusterIntensity(int i)
        {
            return peakList.GetIsotopeClusterIntensitySim(i, this);
        }
        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return peakList.GetIsotopeClusterSim(i);
        }
        public Multiplet GetMultiplet(int i)
        {
            return peakList.GetMultipletSim(i);
        }
        /// <summary>
        /// Same pattern as the cluster intensity: the layer's Sim method gets this wrapper
        /// alongside the multiplet index.
        /// </summary>
        public double GetMultipletIntensity(int i)
        {
            return peakList.GetMultipletClusterIntensitySim(i, this);
        }
        public void WriteQuartiles()
        {
            peakList.WriteQuartilesSim();
        }
        public double GetMz(int i, double intensity)
        {
            return peakList.GetMzSim(i, intensity);
        }
        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            return peakList.GetPeaksInRectangleSim(xMin, xMax, yMin, yMax, recalTimes);
        }
        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic)
        {
            return peakList.GetMostIntensePeakIndexOfIsotopeClusterSim(ic);
        }
        public Dictionary<Tuple<int,int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses,
            float[][] intens, int[][] indices, double[][] d2, double approxMass)
        {
            return peakList.VectorizeSim(c, d1, masses, intens, indices, d2, approxMass);
        }
        public int GetMultipletCharge(int index)
        {
            return peakList.GetMultipletChargeSim(index);
        }
        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            return peakList.GetMassEstimateSim(isoClusterIndices, isoPatternStart, massShifts);
        }
        public double GetCalibratedMultipletMass(int i)
        {
            return peakList.GetCalibratedMultipletMassSim(i);
        }
        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file)
        {
            peakList.SetMsmsPeakMatchesSim(matches, matchesPrecursors, file);
        }
        /// <summary>
        /// The three ratio normalisations go to non-Sim layer methods. The layer fills rnorm, which
        /// reaches the caller through the out parameter.
        /// </summary>
        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm10(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm20(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm21(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        /// <summary>
        /// This single-index overload goes to the non-Sim GetMassEstimate, whereas the array
        /// overload above uses the Sim variant.
        /// </summary>
        public double GetMassEstimate(int isoClusterIndices)
        {
            return peakList.GetMassEstimate(isoClusterIndices);
        }
        /// <summary>
        /// Returns a fresh empty dictionary on every call, so callers find no multiplet-to-charge
        /// pairs in simulation mode, and changing the result affects nothing else.
        /// </summary>
        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            return new Dictionary<int, int>();
        }
        /// <summary>
        /// Returns -1 for any index, so no parent is ever reported in simulation mode.
        /// </summary>
        public int GetAifParentIndex(int i)
        {
            return -1;
        }
        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber)
        {
            return peakList.GetMultipletInfoForMsmsScanNumberSim(scanNumber);
        }
        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber)
        {
            return peakList.GetIsotopeIndexForMsmsScanNumberSim(scanNumber);
        }
        public double GetMultipletMass(int id, int index)
        {
            return peakList.GetMultipletMassSim(id, index);
        }
        public int GetPeakIndexForMsmsScanNumber(int scanNumber)
        {
            return peakList.GetPeakIndexForMsmsScanNumberSim(scanNumber);
        }
        /// <summary>
        /// Both intensity corrections are read from the layer's non-Sim properties and have no
        /// setter here.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz { get { return peakList.IntensityCorrectionMz; } }
        public LinearInterpolator IntensityCorrectionRt { get { return peakList.IntensityCorrectionRt; } }
    }
}
