/*
 * Holds the centroids of one spectrum as five parallel arrays indexed alike. Count is taken from
 * the centre array, so the other four must have the same length. The constructor keeps the given
 * array references as they are.
 */
namespace ObdaLio.Features
{
    /// <summary>
    /// The centroids of one spectrum as parallel arrays, ascending in m/z.
    /// </summary>
    public class Ms1CentroidList
    {
        public double[] mzCentroid;
        public float[] MzMin { get; private set; }
        public float[] MzMax { get; private set; }
        public float[] PeakIntensity { get; private set; }
        public float[] Fwhm { get; private set; }

        public Ms1CentroidList(double[] centerMz, float[] minMz, float[] maxMz, float[] intensity, float[] fwhm)
        {
            mzCentroid = centerMz;
            MzMin = minMz;
            MzMax = maxMz;
            PeakIntensity = intensity;
            Fwhm = fwhm;
        }

        public int Count => mzCentroid.Length;
    }
}
