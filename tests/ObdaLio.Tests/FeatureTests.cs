/*
 * Tests feature-level code without a raw file. One test writes a Peak pair, an IsotopeCluster and
 * a Multiplet to one stream and reads them back in the same order, checking the restored values.
 * The other traces peaks with PeakDetection.TracePeaks over SyntheticRun, a layer of profile MS1
 * scans built from Gaussian m/z peaks. The scenario has a scan gap, a close m/z neighbour, a
 * two-maximum elution profile and a one-scan signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Search;
using MsLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using Xunit;

namespace ObdaLio.Tests
{
    public class FeatureTests
    {
        [Fact]
        public void PeakClusterMultipletRoundTrip()
        {
            var p1 = new Peak(new[] {3, 4, 6}, new[] {500.001, 500.0, 499.999}, new[] {499.99, 499.99, 499.99},
                new[] {500.01, 500.01, 500.01}, new[] {10f, 30f, 20f}, new[] {12f, 25f, 18f}, 0.007f, 0,
                IntensityDetermination.Maximum);
            var p2 = new Peak(new[] {7}, new[] {600.0}, new[] {599.99}, new[] {600.01}, new[] {5f}, new[] {5f},
                float.NaN, 0, IntensityDetermination.Maximum);
            // The correction is 2 per scan. The test then expects the center m/z lowered by 2 ppm
            // (500.0 to 500.0·(1−2e-6)) and the intensity summed to 10+30+20 = 60.
            p1.CorrectMasses(Enumerable.Repeat(2.0, 10).ToArray(), true, IntensityDetermination.SumTotal);
            // The time span 30.0 to 31.2 is what gives the RetentionTimeLength of 1.2 checked
            // after reading.
            var ic = new IsotopeCluster(new[] {4, 9, 11}, 2, -1, 1e6f, 30.5f, 30f, 31.2f) {MultipletIndex = 5, MassError = 0.001};
            // The two label pairs join clusters 1, 2 and 4, which the restored
            // IsotopeClusterIndices are expected to list in that order.
            var mu = new Multiplet(null, new LabelPair(1, 4, new[] {0, 2}, 0.9, 0.8, 2.0, 0), new LabelPair(2, 4, new[] {0, 2}, 0.9, 0.8, 1.5, 1));
            // Only ratio (2, 0) is set, so ratio (1, 0) reads back as NaN.
            mu.SetRatio(2, 0, 2f);
            mu.SetShift(2, 1, 1);
            mu.Mass = 1234.5;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            p1.Write(w);
            p2.Write(w);
            ic.Write(w);
            mu.Write(w);
            ms.Position = 0;
            var r = new BinaryReader(ms);
            Peak q1 = new Peak(r), q2 = new Peak(r);
            IsotopeCluster jc = new IsotopeCluster(r);
            Multiplet nu = new Multiplet(r);
            // The readers must consume exactly what the writers produced, in the same order, or
            // the next object would be read from the wrong offset.
            Assert.Equal(ms.Length, ms.Position);
            Assert.Equal(new[] {3, 4, 6}, q1.ScanIndex);
            Assert.Equal(60f, q1.Intensity);
            Assert.Equal(500.0 * (1 - 2e-6), q1.GetCalibCenterMz(1), 9);
            Assert.Equal(p1.MzCentroidAvg, q1.MzCentroidAvg, 12);
            // Scan 5 lies between the peak's first scan (3) and last scan (6), but scan 7 lies
            // beyond them.
            Assert.True(q1.Contains(500.005, 5));
            Assert.False(q1.Contains(500.005, 7));
            // Scan 5 is not in ScanIndex, so it has no intensity, only NaN.
            Assert.True(float.IsNaN(q1.GetIntensityAtScanIndex(5, out double _)));
            // Scan 4 carries the largest input intensity, 30.
            Assert.Equal(4, q1.GetMaxIntensityScanIndex());
            Assert.Equal(7, q2.FirstScanIndex);
            Assert.Equal(new[] {4, 9, 11}, jc.Members);
            Assert.Equal(-1, jc.IsotopePatternStart);
            Assert.Equal(5, jc.MultipletIndex);
            Assert.Equal(1.2f, jc.RetentionTimeLength, 4);
            Assert.Equal(new[] {1, 2, 4}, nu.IsotopeClusterIndices);
            Assert.Equal(new[] {0, 2}, nu.AaCounts);
            Assert.Equal(2f, nu.GetRatio(2, 0));
            Assert.True(float.IsNaN(nu.GetRatio(1, 0)));
            Assert.Equal(new[] {0, 0, 1}, nu.Shifts);
            Assert.Equal(1234.5, nu.Mass);
            Assert.Null(nu.Profiles);
        }

        [Fact]
        public void TracingSplitsAndBridgesGaps()
        {
            // A: 500.0 in scans 1-8 without scan 5 (one missing scan is bridged); B: 40 ppm above A
            // in scans 3-6; C: 600.0 in scans 0-14 with two elution maxima; D: 700.0 in scan 2 only.
            var run = new SyntheticRun(15);
            for (int s = 1; s <= 8; s++)
            {
                // A peaks between scans 4 and 5, and scan 5 is left out to make the gap.
                if (s != 5) run.Add(s, 500.0, 1e5 * Math.Exp(-(s - 4.5) * (s - 4.5) / 8));
            }
            for (int s = 3; s <= 6; s++) run.Add(s, 500.02, 5e4);
            // A 1e3 baseline plus two Gaussians centred on scans 3 and 11, with a valley between
            // them where the trace is expected to split.
            for (int s = 0; s < 15; s++) run.Add(s, 600.0, 1e3 + 1e5 * (Math.Exp(-(s - 3) * (s - 3) / 2.0) + Math.Exp(-(s - 11) * (s - 11) / 2.0)));
            // D exists in one scan only, below MinPeaks of 2, so it gives no peak and four remain.
            run.Add(2, 700.0, 1e5);
            // Makes the tracing read the profile points of GetSpectrum.
            var param = new GroupParams {useMs1Centroids = false};
            var peaks = new List<Peak>();
            PeakDetection.TracePeaks(run, param, 0, 1e4, peaks.Add);
            // Sorting by rounded m/z, then by first scan, orders the peaks A, B, C (first part), C
            // (second part).
            peaks = peaks.OrderBy(p => Math.Round(p.MzCentroidAvg, 3)).ThenBy(p => p.FirstScanIndex).ToList();
            Assert.Equal(4, peaks.Count);
            // The bridged gap is not listed: scan 5 has no point of A.
            Assert.Equal(new[] {1, 2, 3, 4, 6, 7, 8}, peaks[0].ScanIndex);
            Assert.Equal(500.0, peaks[0].MzCentroidAvg, 6);
            // The FWHM of a Gaussian with sigma 0.003 is 2·√(2·ln 2)·0.003 ≈ 0.00706.
            Assert.Equal(2 * Math.Sqrt(2 * Math.Log(2)) * 0.003, peaks[0].Fwhm, 5);
            // 0.02 above 500.0 is 40 ppm, and B still comes out as its own peak.
            Assert.Equal(new[] {3, 4, 5, 6}, peaks[1].ScanIndex);
            Assert.Equal(500.02, peaks[1].MzCentroidAvg, 6);
            Assert.Equal(0, peaks[2].FirstScanIndex);
            Assert.InRange(peaks[2].LastScanIndex, 6, 7);
            // The two parts of C meet with no scan between them or shared by both.
            Assert.Equal(peaks[2].LastScanIndex + 1, peaks[3].FirstScanIndex);
            Assert.Equal(14, peaks[3].LastScanIndex);
            Assert.Equal(3, peaks[2].GetMaxIntensityScanIndex());
        }

        /// <summary>
        /// Profile MS1 scans made of Gaussian m/z peaks (sigma 0.003, points every 0.002).
        /// </summary>
        private class SyntheticRun : IRawFileLayer
        {
            private readonly List<Tuple<double, float>>[] points;

            public SyntheticRun(int n)
            {
                points = Enumerable.Range(0, n).Select(i => new List<Tuple<double, float>>()).ToArray();
            }

            public void Add(int scan, double mz, double height)
            {
                for (int k = -4; k <= 4; k++)
                {
                    // 4e-6·k² is (0.002·k)² and 1.8e-5 is 2·0.003², so each call adds nine points
                    // from −0.008 to +0.008 of a Gaussian with sigma 0.003.
                    points[scan].Add(Tuple.Create(mz + k * 0.002, (float)(height * Math.Exp(-k * k * 4e-6 / 1.8e-5))));
                }
            }

            public Spectrum GetSpectrum(int ind, bool readCentroids)
            {
                // Points from several Add calls interleave, so each scan is sorted by m/z before
                // it is returned.
                var p = points[ind].OrderBy(t => t.Item1).ToArray();
                return new Spectrum(p.Select(t => t.Item1).ToArray(), p.Select(t => t.Item2).ToArray());
            }

            public int Count => points.Length;
            public int MassRangeCount => 1;
            public int MinPeaks => 2;
            public int MissingScans => 1;
            public bool HasProfile(int ind) => true;
            public byte GetMassRangeIndex(int ind) => 0;
            /// <summary>
            /// Scans are 0.1 apart in time, and GetMs1IndexFromRt below inverts this by rounding.
            /// </summary>
            public float GetTime(int ind) => ind * 0.1f;
            public float[] GetTimeSpan(int ind) => new[] {ind * 0.1f - 0.05f, ind * 0.1f + 0.05f};
            public double[] GetMassRange(int ind) => new[] {0.0, 1e4};
            public int Ms1Count => Count;
            public int Ms2Count => 0;
            /// <summary>
            /// The run has no MS2 scans (Ms2Count is 0), so the MS2 members throw.
            /// </summary>
            public int GetPreviousMs1IndForMs2Ind(int ms2Ind) => throw new NotSupportedException();
            public double GetMs2ParentMz(int ind) => throw new NotSupportedException();
            public float GetMs1Time(int ind) => GetTime(ind);
            public float GetMs2Time(int ind) => throw new NotSupportedException();
            public int GetScanNumberFromMs1Index(int ind) => ind;
            public int GetScanNumberFromMs2Index(int ind) => throw new NotSupportedException();
            public int GetMs1IndexFromRt(float time) => (int)Math.Round(time / 0.1f);
        }
    }
}
