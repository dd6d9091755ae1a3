using System;
using System.IO;
using BaseLib.Num;
using BaseLib.Util;
using MsLib.Util;
using ObdaLio.Data;

namespace ObdaLio.Features
{
    /// <summary>
    /// A 3D MS1 peak: one centroid per scan of one mass range, in ascending scan order (scans may
    /// be skipped where the trace bridged a gap).
    /// </summary>
    public class Peak : IDisposable
    {
        private int[] scanIndex;
        private double[] mzCentroid;
        private double[] minMz;
        private double[] maxMz;
        // Time-dependent mass correction of each centroid in m/z units; zero until CorrectMasses.
        private double[] mzCorrection;
        private float[] origIntensity;
        private float[] smoothIntensity;
        private readonly byte massRangeIndex;

        public Peak(int[] scanIndex, double[] mzCentroid, double[] minMz, double[] maxMz, float[] origIntensity,
            float[] smoothIntensity, float fwhm, byte massRangeIndex, IntensityDetermination intensityDetermination)
        {
            this.scanIndex = scanIndex;
            this.mzCentroid = mzCentroid;
            this.minMz = minMz;
            this.maxMz = maxMz;
            this.origIntensity = origIntensity;
            this.smoothIntensity = smoothIntensity;
            this.massRangeIndex = massRangeIndex;
            mzCorrection = new double[scanIndex.Length];
            Fwhm = fwhm;
            Intensity = CalcIntensity(intensityDetermination);
        }

        /// <summary>
        /// Reads one record written by Write: count, mass range, intensity, FWHM, then per scan the
        /// scan index, centroid, m/z extent, correction and both intensities.
        /// </summary>
        public Peak(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            massRangeIndex = reader.ReadByte();
            Intensity = reader.ReadSingle();
            Fwhm = reader.ReadSingle();
            scanIndex = new int[n];
            mzCentroid = new double[n];
            minMz = new double[n];
            maxMz = new double[n];
            mzCorrection = new double[n];
            origIntensity = new float[n];
            smoothIntensity = new float[n];
            for (int i = 0; i < n; i++)
            {
                scanIndex[i] = reader.ReadInt32();
                mzCentroid[i] = reader.ReadDouble();
                minMz[i] = reader.ReadDouble();
                maxMz[i] = reader.ReadDouble();
                mzCorrection[i] = reader.ReadDouble();
                origIntensity[i] = reader.ReadSingle();
                smoothIntensity[i] = reader.ReadSingle();
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Count);
            writer.Write(massRangeIndex);
            writer.Write(Intensity);
            writer.Write(Fwhm);
            for (int i = 0; i < Count; i++)
            {
                writer.Write(scanIndex[i]);
                writer.Write(mzCentroid[i]);
                writer.Write(minMz[i]);
                writer.Write(maxMz[i]);
                writer.Write(mzCorrection[i]);
                writer.Write(origIntensity[i]);
                writer.Write(smoothIntensity[i]);
            }
        }

        public int Count => scanIndex.Length;
        public int[] ScanIndex => scanIndex;
        public double[] MzCentroid => mzCentroid;
        public float[] OrigIntensityProfile => origIntensity;
        public float[] SmoothIntensities => smoothIntensity;
        public int FirstScanIndex => scanIndex[0];
        public int LastScanIndex => scanIndex[Count - 1];
        public float Intensity { get; private set; }

        /// <summary>
        /// Width at half height of the centroids in m/z, intensity-weighted over the scans.
        /// </summary>
        public float Fwhm { get; }

        public double MzMinMin => minMz.Min();
        public double MzMaxMax => maxMz.Max();

        /// <summary>
        /// Intensity-weighted mean of the uncalibrated centroids.
        /// </summary>
        public double MzCentroidAvg => WeightedMean(mzCentroid, null);

        public int GetScanIndex(int i) => scanIndex[i];
        public double GetCenterMz(int i) => mzCentroid[i];
        public double GetMinMz(int i) => minMz[i];
        public double GetMaxMz(int i) => maxMz[i];
        public double GetCalibCenterMz(int i) => mzCentroid[i] + mzCorrection[i];
        public float GetOriginalIntensity(int i) => origIntensity[i];
        public float GetSmoothIntensity(int i) => smoothIntensity[i];

        public double GetCenterMzCalib(int i, CubicSpline[] mzDependentCalibration, bool ppm)
        {
            return ApplySpline(GetCalibCenterMz(i), mzDependentCalibration, ppm);
        }

        public double GetMinMzCalib(int i, CubicSpline[] mzDependentCalibration, bool ppm)
        {
            return ApplySpline(minMz[i] + mzCorrection[i], mzDependentCalibration, ppm);
        }

        public double GetMaxMzCalib(int i, CubicSpline[] mzDependentCalibration, bool ppm)
        {
            return ApplySpline(maxMz[i] + mzCorrection[i], mzDependentCalibration, ppm);
        }

        /// <summary>
        /// The intensity-weighted mean of the time-corrected centroids, corrected further by the
        /// m/z spline of the peak's mass range and the intensity-dependent error (fitted against
        /// 1/ln(intensity)). Without calibration the plain weighted mean is returned.
        /// </summary>
        public double CalcAverageMz(CubicSpline[] mzDependentCalibration, LinearInterpolator intensDependentCalibration,
            bool ppm, double intensity)
        {
            double mz = ApplySpline(WeightedMean(mzCentroid, mzCorrection), mzDependentCalibration, ppm);
            if (intensDependentCalibration != null && intensity > 1)
            {
                double err = intensDependentCalibration.Get(1 / Math.Log(intensity));
                mz -= ppm ? mz * err * 1e-6 : err;
            }
            return mz;
        }

        private double ApplySpline(double mz, CubicSpline[] mzDependentCalibration, bool ppm)
        {
            if (mzDependentCalibration == null || mzDependentCalibration.Length == 0)
            {
                return mz;
            }
            double corr = mzDependentCalibration[Math.Min(massRangeIndex, mzDependentCalibration.Length - 1)].Interpolate(mz);
            return ppm ? mz * (1 + corr * 1e-6) : mz + corr;
        }

        /// <summary>
        /// Replaces the time-dependent correction: the mass error of each scan (ppm or m/z) is
        /// subtracted from the uncalibrated centroid, so repeated calls do not accumulate. The
        /// intensity is recomputed with the given determination.
        /// </summary>
        public void CorrectMasses(double[] scanDependentCalibration, bool ppm, IntensityDetermination intensityDetermination)
        {
            for (int i = 0; i < Count; i++)
            {
                double err = scanDependentCalibration[scanIndex[i]];
                mzCorrection[i] = ppm ? -mzCentroid[i] * err * 1e-6 : -err;
            }
            Intensity = CalcIntensity(intensityDetermination);
        }

        /// <summary>
        /// Adds the normal equations of this peak to the system for per-scan m/z offsets x (ppm),
        /// where neighbouring centroids of one peak should agree after adding x: each consecutive
        /// pair (a, b) contributes x_b - x_a = -(mz_b - mz_a). A small ridge keeps the system
        /// solvable; the caller removes the mean.
        /// </summary>
        public void CalcCalibrationMatrix(double[,] a, double[] b, bool[] valid)
        {
            for (int i = 1; i < Count; i++)
            {
                int s1 = scanIndex[i - 1];
                int s2 = scanIndex[i];
                double d = -2e6 * (mzCentroid[i] - mzCentroid[i - 1]) / (mzCentroid[i] + mzCentroid[i - 1]);
                a[s1, s1] += 1 + 1e-4;
                a[s2, s2] += 1 + 1e-4;
                a[s1, s2] -= 1;
                a[s2, s1] -= 1;
                b[s2] += d;
                b[s1] -= d;
                valid[s1] = true;
                valid[s2] = true;
            }
        }

        /// <summary>
        /// Whether mz lies within the peak's m/z extent at the given MS1 scan; inside a bridged gap
        /// the extents of the two neighbouring scans are joined.
        /// </summary>
        public bool Contains(double mz, int ms1Index)
        {
            int ind = Array.BinarySearch(scanIndex, ms1Index);
            if (ind >= 0)
            {
                return mz >= minMz[ind] && mz <= maxMz[ind];
            }
            ind = ~ind;
            if (ind == 0 || ind == Count)
            {
                return false;
            }
            return mz >= Math.Min(minMz[ind - 1], minMz[ind]) && mz <= Math.Max(maxMz[ind - 1], maxMz[ind]);
        }

        /// <summary>
        /// The original intensity and the calibrated centroid at an absolute scan index, or NaN
        /// for both when the peak has no centroid in that scan.
        /// </summary>
        public float GetIntensityAtScanIndex(int scanInd, out double mz)
        {
            int ind = Array.BinarySearch(scanIndex, scanInd);
            if (ind < 0)
            {
                mz = double.NaN;
                return float.NaN;
            }
            mz = GetCalibCenterMz(ind);
            return origIntensity[ind];
        }

        public int GetMaxIntensityScanIndex()
        {
            return scanIndex[origIntensity.MaxInd()];
        }

        /// <summary>
        /// The smoothed-intensity-weighted mean time of the scans at or above half the maximum.
        /// </summary>
        public float GetCenterTime(IRawFileLayer rawFile)
        {
            float max = smoothIntensity[smoothIntensity.MaxInd()];
            double sw = 0, st = 0;
            for (int i = 0; i < Count; i++)
            {
                if (smoothIntensity[i] < 0.5f * max)
                {
                    continue;
                }
                sw += smoothIntensity[i];
                st += smoothIntensity[i] * rawFile.GetTime(scanIndex[i]);
            }
            return sw > 0 ? (float)(st / sw) : rawFile.GetTime(GetMaxIntensityScanIndex());
        }

        /// <summary>
        /// The end of the scan after the last one, mirroring the minimum time, which is the start of
        /// the scan before the first.
        /// </summary>
        public float GetMaxTime(IRawFileLayer rawFile)
        {
            return rawFile.GetTimeSpan(Math.Min(rawFile.Count - 1, LastScanIndex + 1))[1];
        }

        private float CalcIntensity(IntensityDetermination determination)
        {
            int apex = smoothIntensity.MaxInd();
            switch (determination)
            {
                case IntensityDetermination.SumTotal:
                    return (float)ArrayUtils.Sum(origIntensity);
                case IntensityDetermination.SumFwhm:
                case IntensityDetermination.SumSmoothFwhm:
                    float[] w = determination == IntensityDetermination.SumFwhm ? origIntensity : smoothIntensity;
                    int lo = apex, hi = apex;
                    while (lo > 0 && smoothIntensity[lo - 1] >= 0.5f * smoothIntensity[apex])
                    {
                        lo--;
                    }
                    while (hi < Count - 1 && smoothIntensity[hi + 1] >= 0.5f * smoothIntensity[apex])
                    {
                        hi++;
                    }
                    return (float)ArrayUtils.Sum(w.SubArray(lo, hi + 1));
                default:
                    return origIntensity[origIntensity.MaxInd()];
            }
        }

        private double WeightedMean(double[] mz, double[] corr)
        {
            double sw = 0, s = 0;
            for (int i = 0; i < Count; i++)
            {
                sw += origIntensity[i];
                s += origIntensity[i] * (corr == null ? mz[i] : mz[i] + corr[i]);
            }
            return s / sw;
        }

        public void Dispose()
        {
            scanIndex = null;
            mzCentroid = null;
            minMz = null;
            maxMz = null;
            mzCorrection = null;
            origIntensity = null;
            smoothIntensity = null;
        }
    }
}
