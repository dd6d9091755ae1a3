/*
 * PeakList sets up two PeakListLayer stores for one raw file, one for positive and one for
 * negative polarity, and hands out one of them by a polarity flag. PeakListAif wraps one
 * PeakListLayer and serves the IPeakListLayer interface from the layer's Aif members. Its getters
 * and setters read and replace the layer's own Aif arrays and dictionaries, so changes made
 * through the wrapper show up in the layer. A few members return an empty result, do nothing or
 * throw NotSupportedException instead of forwarding. Disposing PeakList disposes both layers and
 * clears its references.
 */
using System;
using System.IO;
using BaseLib.Num;
using ObdaLio.Features;

namespace ObdaLio.Data
{
    public class PeakList : IDisposable
    {
        /// <summary>
        /// Both layers are set in the constructor and set to null by Dispose, so after disposal
        /// GetLayer returns null for either flag.
        /// </summary>
        private PeakListLayer posLayer, negLayer;

        public PeakList(string rawFileFolder, string rawFileName)
        {
            // The subfolders sit under a folder named after the raw file. For rawFileFolder "data"
            // and rawFileName "run1", folderPos is data/run1/p0 and fileNamePos is
            // data/run1/p0/run1, using the platform's path separator.
            var folderPos = Path.Combine(rawFileFolder, rawFileName, "p0");
            var folderNeg = Path.Combine(rawFileFolder, rawFileName, "n0");
            var fileNamePos = Path.Combine(folderPos, rawFileName);
            var fileNameNeg = Path.Combine(folderNeg, rawFileName);
            // The folders must exist before the layers are built on paths inside them.
            // Directory.CreateDirectory also creates any missing parent folders, such as the one
            // named after the raw file.
            if (!Directory.Exists(folderPos)) Directory.CreateDirectory(folderPos);
            if (!Directory.Exists(folderNeg)) Directory.CreateDirectory(folderNeg);
            posLayer = new PeakListLayer(fileNamePos);
            negLayer = new PeakListLayer(fileNameNeg);
        }

        /// <summary>
        /// True selects the positive layer and false the negative layer. No copy is made, so
        /// callers share the instance that this PeakList disposes.
        /// </summary>
        public PeakListLayer GetLayer(bool positiveMode)
        {
            return positiveMode ? posLayer : negLayer;
        }

        /// <summary>
        /// The null checks and the reset to null make a second call to Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (posLayer != null) posLayer.Dispose();
            posLayer = null;
            if (negLayer != null) negLayer.Dispose();
            negLayer = null;
        }
    }

    /// <summary>
    /// Adapter that lets code written against IPeakListLayer use the Aif data held in a
    /// PeakListLayer. The wrapper holds no data of its own, and it does not dispose the layer it
    /// wraps.
    /// </summary>
    public class PeakListAif : IPeakListLayer
    {
        private readonly PeakListLayer peakList;

        public PeakListAif(PeakListLayer peakList)
        {
            this.peakList = peakList;
        }

        public float GetCalibratedRtFromRt(float t)
        {
            return peakList.GetCalibratedRtFromRt(t);
        }

        public double GetMultipletMassError(int id)
        {
            return peakList.GetMultipletMassError(id);
        }

        public double GetMultipletMassError(int id, double mass)
        {
            return peakList.GetMultipletMassError(id, mass);
        }

        /// <summary>
        /// Count, IsotopeClusterCount and MultipletCount return the layer's Aif totals.
        /// </summary>
        public int Count => peakList.PeakCountAif;
        /// <summary>
        /// Setters replace the array held by the layer. Any other holder of the same layer sees the
        /// new array afterwards.
        /// </summary>
        public int[] IsotopeClusterIndices
        {
            get { return peakList.IsotopeClusterIndicesAif; }
            set { peakList.IsotopeClusterIndicesAif = value; }
        }

        public long[] FilePos => peakList.FilePosAif;

        public IsotopeCluster[] IsotopeClusters
        {
            get { return peakList.IsotopeClustersAif; }
            set { peakList.IsotopeClustersAif = value; }
        }

        public int[][] IsoClusterIdsByCharge
        {
            get { return peakList.IsotopeClusterIdsByChargeAif; }
            set { peakList.IsotopeClusterIdsByChargeAif = value; }
        }

        public Peak GetPeak(int i)
        {
            return peakList.GetPeakAif(i);
        }

        public int IsotopeClusterCount => peakList.IsotopeClusterCountAif;
        public double[] CenterMz
        {
            get { return peakList.CenterMzAif; }
            set { peakList.CenterMzAif = value; }
        }

        public float[] Intensities
        {
            get { return peakList.IntensitiesAif; }
            set { peakList.IntensitiesAif = value; }
        }

        public Multiplet[] Multiplets
        {
            get { return peakList.MultipletsAif; }
            set { peakList.MultipletsAif = value; }
        }

        public float[] MinTimes
        {
            get { return peakList.MinTimesAif; }
            set { peakList.MinTimesAif = value; }
        }

        public float[] MaxTimes
        {
            get { return peakList.MaxTimesAif; }
            set { peakList.MaxTimesAif = value; }
        }

        public int MultipletCount => peakList.MultipletCountAif;
        public System.Collections.Generic.Dictionary<int, LinearInterpolator> Medians10
        {
            get { return peakList.Medians10Aif; }
            set { peakList.Medians10Aif = value; }
        }

        public System.Collections.Generic.Dictionary<int, LinearInterpolator> Medians20
        {
            get { return peakList.Medians20Aif; }
            set { peakList.Medians20Aif = value; }
        }

        public System.Collections.Generic.Dictionary<int, LinearInterpolator> Medians21
        {
            get { return peakList.Medians21Aif; }
            set { peakList.Medians21Aif = value; }
        }

        public float GetIsotopeClusterIntensity(int i)
        {
            // The wrapper passes itself along with the index, so the layer computes the intensity
            // through this Aif interface view rather than its own default members.
            // GetMultipletIntensity does the same.
            return peakList.GetIsotopeClusterIntensityAif(i, this);
        }

        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return peakList.GetIsotopeClusterAif(i);
        }

        public Multiplet GetMultiplet(int i)
        {
            return peakList.GetMultipletAif(i);
        }

        public double GetMultipletIntensity(int i)
        {
            return peakList.GetMultipletClusterIntensityAif(i, this);
        }

        public void WriteQuartiles()
        {
            peakList.WriteQuartilesAif();
        }

        public double GetMz(int i, double intensity)
        {
            return peakList.GetMzAif(i, intensity);
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            return peakList.GetPeaksInRectangleAif(xMin, xMax, yMin, yMax, recalTimes);
        }

        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic)
        {
            return peakList.GetMostIntensePeakIndexOfIsotopeClusterAif(ic);
        }

        /// <summary>
        /// All arguments are forwarded unchanged, and the layer's VectorizeAif builds the returned
        /// array of dictionaries.
        /// </summary>
        public System.Collections.Generic.Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses, float[][] intens, int[][] indices, double[][] d2, double approxMass)
        {
            return peakList.VectorizeAif(c, d1, masses, intens, indices, d2, approxMass);
        }

        public int GetMultipletCharge(int index)
        {
            return peakList.GetMultipletChargeAif(index);
        }

        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            return peakList.GetMassEstimateAif(isoClusterIndices, isoPatternStart, massShifts);
        }

        public double GetCalibratedMultipletMass(int i)
        {
            return peakList.GetCalibratedMultipletMassAif(i);
        }

        /// <summary>
        /// The body is empty, so calling it leaves both the wrapper and the layer unchanged.
        /// </summary>
        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file)
        {
        }

        /// <summary>
        /// The layer's GetRatioNorm10Aif computes rnorm. The 20 and 21 variants forward to their
        /// own layer methods in the same way.
        /// </summary>
        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm10Aif(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm20Aif(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm21Aif(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        /// <summary>
        /// This overload takes a single isotope cluster index. The array overload above combines
        /// several clusters with their pattern starts and mass shifts.
        /// </summary>
        public double GetMassEstimate(int isoClusterIndices)
        {
            return peakList.GetMassEstimateAif(isoClusterIndices);
        }

        public System.Collections.Generic.Dictionary<int, int> GetMultiplet2ChargePair()
        {
            // Returns a new empty dictionary on each call. Callers therefore get no
            // multiplet-to-charge pairs, and changes to the result do not persist.
            return new System.Collections.Generic.Dictionary<int, int>();
        }

        /// <summary>
        /// Forwards the index unchanged and returns the parent index computed by the layer.
        /// </summary>
        public int GetAifParentIndex(int i)
        {
            return peakList.GetAifParentIndex(i);
        }

        /// <summary>
        /// The lookups from an MS/MS scan number, this method and the next two, throw
        /// NotSupportedException, so callers must not use them on an Aif wrapper.
        /// </summary>
        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber)
        {
            throw new NotSupportedException();
        }

        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws instead of forwarding. The two GetMultipletMassError overloads remain the mass
        /// queries that do forward.
        /// </summary>
        public double GetMultipletMass(int id, int index)
        {
            throw new NotSupportedException();
        }

        public int GetPeakIndexForMsmsScanNumber(int scanNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reading either intensity correction property throws NotSupportedException.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz => throw new NotSupportedException();

        public LinearInterpolator IntensityCorrectionRt => throw new NotSupportedException();
    }
}
