using System;
using BaseLib.Util;
using MsLib.Raw;
using MsLib.Search;

namespace ObdaLio.Data
{
    /// <summary>
    /// Rasterisation of raw data for the viewer: the LC-MS map and the mass traces.
    /// </summary>
    public static partial class MsUtil
    {
        /// <summary>Half width of the window around a trace m/z, relative to the m/z (10 ppm).</summary>
        private const double traceTolerance = 1e-5;

        /// <summary>
        /// Intensity map [retention-time row, m/z column] of the scans of the chosen kind: row r
        /// covers minRt + r * rtStep to the next row, column c minMass + c * massStep to the next
        /// column; each cell holds the highest intensity falling into it, smoothed over blur cells
        /// in both directions. With recalibration (and a processed run) the m/z and times are
        /// those corrected by the feature detection.
        /// </summary>
        public static float[,] GetValuesOnGrid(RawFileLayer rawFile, PeakListLayer peakList, double minRt, double rtStep,
            int rtCount, double minMass, double massStep, int massCount, int blur, VisibleData visibleData,
            bool recalMasses, bool recalTimes, bool readCentroids)
        {
            float[,] values = new float[rtCount, massCount];
            ForEachScan(rawFile, peakList, visibleData, minRt, rtStep, rtCount, recalTimes, readCentroids,
                (i, span, masses, intensities) =>
                {
                    if (recalMasses && peakList.ScanDependentCalibration != null && visibleData == VisibleData.Ms)
                    {
                        masses = RecalibrateMasses(masses, peakList, rawFile.GetMs1MassRangeIndex(i),
                            peakList.ScanDependentCalibration[i]);
                    }
                    AddScan(values, span[0], span[1], masses, intensities, minRt, rtStep, minMass, massStep);
                });
            return Blur(values, blur, blur);
        }

        /// <summary>
        /// Intensity of each trace m/z [retention-time bin, trace]: the highest intensity within
        /// 10 ppm of the trace in the scans covering the bin, smoothed over blur bins in time.
        /// </summary>
        public static float[,] GetMassTraces(RawFileLayer rawFile, PeakListLayer peakList, double minRt, double rtStep,
            int rtCount, double[] traceMasses, int blur, VisibleData visibleData, bool recalTimes, bool readCentroids)
        {
            float[,] values = new float[rtCount, traceMasses.Length];
            ForEachScan(rawFile, peakList, visibleData, minRt, rtStep, rtCount, recalTimes, readCentroids,
                (i, span, masses, intensities) =>
                {
                    GetRows(span[0], span[1], minRt, rtStep, rtCount, out int r0, out int r1);
                    for (int t = 0; t < traceMasses.Length; t++)
                    {
                        float max = MaxIntensity(masses, intensities, traceMasses[t] * (1 - traceTolerance),
                            traceMasses[t] * (1 + traceTolerance));
                        for (int r = r0; r <= r1; r++)
                        {
                            values[r, t] = Math.Max(values[r, t], max);
                        }
                    }
                });
            return Blur(values, blur, 0);
        }

        /// <summary>
        /// Reads every scan of the kind whose time span reaches into the rows and hands its index,
        /// (recalibrated) time span and peaks to add.
        /// </summary>
        private static void ForEachScan(RawFileLayer rawFile, PeakListLayer peakList, VisibleData visibleData,
            double minRt, double rtStep, int rtCount, bool recalTimes, bool readCentroids,
            Action<int, float[], double[], float[]> add)
        {
            int n = visibleData == VisibleData.Ms ? rawFile.Ms1Count :
                visibleData == VisibleData.Sim ? rawFile.SimCount : rawFile.Ms2Count;
            double maxRt = minRt + rtCount * rtStep;
            for (int i = 0; i < n; i++)
            {
                float[] span = visibleData == VisibleData.Ms ? rawFile.GetMs1TimeSpan(i) :
                    visibleData == VisibleData.Sim ? rawFile.GetSimTimeSpan(i) : rawFile.GetMs2TimeSpan(i);
                if (recalTimes && peakList.CalibratedRt != null)
                {
                    span = new[] { peakList.GetCalibratedRtFromRt(span[0]), peakList.GetCalibratedRtFromRt(span[1]) };
                }
                if (span[1] < minRt || span[0] >= maxRt)
                {
                    continue;
                }
                Spectrum s = visibleData == VisibleData.Ms ? rawFile.GetMs1Spectrum(i, readCentroids) :
                    visibleData == VisibleData.Sim ? rawFile.GetSimSpectrum(i, readCentroids) :
                    rawFile.GetMs2Spectrum(i, readCentroids);
                add(i, span, s.masses, s.intensities);
                s.Dispose();
            }
        }

        /// <summary>
        /// Enters the peaks of one scan spanning times t0 to t1 into the grid: into every row the
        /// span reaches (at least the row of t0) and the column of each m/z, keeping the maximum.
        /// </summary>
        public static void AddScan(float[,] values, double t0, double t1, double[] masses, float[] intensities,
            double minRt, double rtStep, double minMass, double massStep)
        {
            GetRows(t0, t1, minRt, rtStep, values.GetLength(0), out int r0, out int r1);
            int massCount = values.GetLength(1);
            for (int k = 0; k < masses.Length; k++)
            {
                int c = (int)Math.Floor((masses[k] - minMass) / massStep);
                if (c < 0 || c >= massCount)
                {
                    continue;
                }
                for (int r = r0; r <= r1; r++)
                {
                    values[r, c] = Math.Max(values[r, c], intensities[k]);
                }
            }
        }

        /// <summary>First and last row reached by the span, clipped to the grid (r1 &lt; r0 when none).</summary>
        private static void GetRows(double t0, double t1, double minRt, double rtStep, int rtCount, out int r0, out int r1)
        {
            r0 = (int)Math.Floor((t0 - minRt) / rtStep);
            r1 = Math.Max(r0, (int)Math.Ceiling((t1 - minRt) / rtStep) - 1);
            r0 = Math.Max(0, r0);
            r1 = Math.Min(rtCount - 1, r1);
        }

        private static float MaxIntensity(double[] masses, float[] intensities, double min, double max)
        {
            float result = 0;
            int start = masses.CeilIndex(min);
            for (int k = Math.Max(0, start); start >= 0 && k < masses.Length && masses[k] <= max; k++)
            {
                result = Math.Max(result, intensities[k]);
            }
            return result;
        }

        /// <summary>
        /// Takes out the time-dependent shift of the scan and the m/z-dependent one of its mass
        /// range, as the feature detection determined them.
        /// </summary>
        private static double[] RecalibrateMasses(double[] masses, PeakListLayer peakList, int rangeIndex, double timeCal)
        {
            bool ppm = peakList.massRecalibrationInPpm;
            double[] result = new double[masses.Length];
            for (int k = 0; k < masses.Length; k++)
            {
                double mz = ppm ? masses[k] * (1 - timeCal * 1e-6) : masses[k] - timeCal;
                result[k] = mz * (1 + Utils.Num.NumUtil.RelativeCorrectionSpline(mz, peakList.mzDependentCalibration, rangeIndex, ppm));
            }
            return result;
        }

        /// <summary>Mean over the box of +-rowRadius rows and +-colRadius columns around each cell.</summary>
        private static float[,] Blur(float[,] values, int rowRadius, int colRadius)
        {
            if (rowRadius <= 0 && colRadius <= 0)
            {
                return values;
            }
            int n = values.GetLength(0);
            int m = values.GetLength(1);
            float[,] result = new float[n, m];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < m; j++)
                {
                    double sum = 0;
                    int count = 0;
                    for (int a = Math.Max(0, i - rowRadius); a <= Math.Min(n - 1, i + rowRadius); a++)
                    {
                        for (int b = Math.Max(0, j - colRadius); b <= Math.Min(m - 1, j + colRadius); b++)
                        {
                            sum += values[a, b];
                            count++;
                        }
                    }
                    result[i, j] = (float)(sum / count);
                }
            }
            return result;
        }
    }
}
