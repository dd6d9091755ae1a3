using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Num;
using MsLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using ObdaLio.Matching;
using Xunit;

namespace ObdaLio.Tests
{
    public class QuantTests
    {
        [Fact]
        public void IsotopeClustersFromSyntheticPeaks()
        {
            // A 2+ and a 3+ averagine pattern eluting around scan 10, two 2+ patterns back to back
            // around scan 30 (split at the valley), a peak a 3+ step above the 2+ monoisotope
            // eluting at scan 40, and a lone peak.
            double mono2 = 600.3, mono3 = 800.7, monoA = 700.4;
            double[] w2 = MolUtil.GetAverageIsotopePattern(2 * (mono2 - Molecule.massProton), true)[1];
            double[] w3 = MolUtil.GetAverageIsotopePattern(3 * (mono3 - Molecule.massProton), true)[1];
            double[] wa = MolUtil.GetAverageIsotopePattern(2 * (monoA - Molecule.massProton), true)[1];
            var peaks = new List<Peak>();
            for (int k = 0; k < 4; k++) peaks.Add(MakePeak(mono2 + k * Molecule.c13C12Diff / 2, 1e6 * w2[k], 10));
            for (int k = 0; k < 3; k++) peaks.Add(MakePeak(mono3 + k * Molecule.c13C12Diff / 3, 1e6 * w3[k], 10));
            for (int k = 0; k < 8; k++) peaks.Add(MakePeak(monoA + k * Molecule.c13C12Diff / 2, 1e6 * wa[k % 4], 30));
            peaks.Add(MakePeak(mono2 + Molecule.c13C12Diff / 3, 1e6, 40));
            peaks.Add(MakePeak(1000, 1e6, 10));
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var layer = new FakeLayer(peaks, dir);
            DeIsotoping.FindIsotopeClusters(new GroupParams(), 1, layer, layer.DataPath, 2, true, layer.IndexPath);
            Directory.Delete(dir, true);
            Assert.Equal(4, layer.IsotopeClusters.Length);
            IsotopeCluster c2 = layer.IsotopeClusters.Single(c => c.Members[0] == 0);
            Assert.Equal(2, c2.Charge);
            Assert.Equal(new[] {0, 1, 2, 3}, c2.Members);
            Assert.Equal(0, c2.IsotopePatternStart);
            Assert.Equal(1f, c2.RetentionTime);
            Assert.Equal(new[] {4, 5, 6}, layer.IsotopeClusters.Single(c => c.Charge == 3).Members);
            Assert.Equal(new[] {7, 8, 9, 10}, layer.IsotopeClusters.Single(c => c.Members[0] == 7).Members);
            Assert.Equal(new[] {-1, -1}, layer.IsotopeClusterIndices.Skip(15));
            Assert.Equal(3, layer.IsoClusterIdsByCharge[1].Length);
        }

        [Fact]
        public void SilacRatioOfSyntheticPair()
        {
            // Light 2+ and heavy (Lys8) with three times the intensity, eluting one scan later.
            const double lys8 = 8.0142;
            double[] w = MolUtil.GetAverageIsotopePattern(2 * (500.28 - Molecule.massProton), true)[1];
            var peaks = new List<Peak>();
            for (int k = 0; k < 3; k++) peaks.Add(MakePeak(500.28 + k * Molecule.c13C12Diff / 2, 1e5 * w[k], 20));
            for (int k = 0; k < 3; k++) peaks.Add(MakePeak(500.28 + (lys8 + k * Molecule.c13C12Diff) / 2, 3e5 * w[k], 21));
            var layer = new FakeLayer(peaks, null);
            var clusters = new[]
            {
                new IsotopeCluster(new[] {0, 1, 2}, 2, 0, 0, 2, 1.5f, 2.5f), new IsotopeCluster(new[] {3, 4, 5}, 2, 0, 0, 2.1f, 1.6f, 2.6f)
            };
            double[][][] distributions = {new[] {new[] {lys8}, new[] {1.0}}, new[] {new[] {0.0}, new[] {1.0}}};
            RatioCalculation.CalcRatiosDoublets(new[] {0, 1}, distributions, -1, out double ratio, out int shift, layer, clusters,
                layer.CenterMz, true);
            Assert.Equal(3, ratio, 6);
            Assert.Equal(-1, shift);
        }

        [Fact]
        public void RecalibrationFitRecoversMassShift()
        {
            var rand = new Random(1);
            int n = 200;
            double[] rt = new double[n], mz = new double[n], dm = new double[n];
            for (int i = 0; i < n; i++)
            {
                rt[i] = rand.NextDouble() * 120;
                mz[i] = 300 + rand.NextDouble() * 1200;
                dm[i] = 3 + 0.02 * rt[i] - 0.004 * (mz[i] - 400);
            }
            double[] xGrid = {0, 30, 60, 90, 120}, yGrid = {300, 700, 1100, 1500};
            double[] init = Enumerable.Range(0, xGrid.Length + yGrid.Length - 1).Select(i => rand.NextDouble()).ToArray();
            RecalibrationFit.SmoothCurves2D(rt, mz, dm, out double[] dmRt, out double[] dmMz, out LinearInterpolator rtCurve,
                out LinearInterpolator mzCurve, xGrid, yGrid, init);
            for (int i = 0; i < n; i++) Assert.Equal(dm[i], dmRt[i] + dmMz[i], 4);
            Assert.Equal(3 + 0.02 * 60 - 0.004 * 700, rtCurve.Get(60) + mzCurve.Get(1100), 4);
            Assert.Equal(0, mzCurve.Get(300), 9);
        }

        private static Peak MakePeak(double mz, double height, int apex)
        {
            int[] scans = Enumerable.Range(apex - 5, 11).ToArray();
            float[] intens = scans.Select(s => (float)(height * Math.Exp(-(s - apex) * (s - apex) / 8.0))).ToArray();
            return new Peak(scans, scans.Select(s => mz).ToArray(), scans.Select(s => mz - 0.005).ToArray(),
                scans.Select(s => mz + 0.005).ToArray(), intens, intens, 0.01f, 0, IntensityDetermination.Maximum);
        }

        /// <summary>
        /// Peaks in memory (scan s at time 0.1 s); with a folder, also written as peak data and
        /// index files in the layout of WritablePeak.
        /// </summary>
        private class FakeLayer : IPeakListLayer
        {
            private readonly List<Peak> peaks;

            public FakeLayer(List<Peak> peaks, string dir)
            {
                this.peaks = peaks;
                CenterMz = peaks.Select(p => p.MzCentroidAvg).ToArray();
                Intensities = peaks.Select(p => p.Intensity).ToArray();
                MinTimes = peaks.Select(p => p.FirstScanIndex * 0.1f).ToArray();
                MaxTimes = peaks.Select(p => p.LastScanIndex * 0.1f).ToArray();
                FilePos = new long[peaks.Count];
                if (dir == null) return;
                DataPath = Path.Combine(dir, "peaks");
                IndexPath = Path.Combine(dir, "peaksI");
                using (var data = new BinaryWriter(File.Create(DataPath)))
                using (var index = new BinaryWriter(File.Create(IndexPath)))
                {
                    index.Write(peaks.Count);
                    for (int i = 0; i < peaks.Count; i++)
                    {
                        FilePos[i] = data.BaseStream.Position;
                        index.Write(CenterMz[i]);
                        index.Write(FilePos[i]);
                        index.Write(0);
                        index.Write(Intensities[i]);
                        index.Write(MinTimes[i]);
                        index.Write(MaxTimes[i]);
                        index.Write(peaks[i].GetMaxIntensityScanIndex() * 0.1f);
                        peaks[i].Write(data);
                    }
                }
            }

            public string DataPath { get; }
            public string IndexPath { get; }
            public float[] Intensities { get; set; }
            public int Count => peaks.Count;
            public Peak GetPeak(int i) => peaks[i];
            public int[] IsotopeClusterIndices { get; set; }
            public double[] CenterMz { get; set; }
            public long[] FilePos { get; }
            public IsotopeCluster[] IsotopeClusters { get; set; }
            public int[][] IsoClusterIdsByCharge { get; set; }
            public float[] MinTimes { get; set; }
            public float[] MaxTimes { get; set; }
            public float GetCalibratedRtFromRt(float t) => throw new NotSupportedException();
            public LinearInterpolator IntensityCorrectionMz => throw new NotSupportedException();
            public LinearInterpolator IntensityCorrectionRt => throw new NotSupportedException();
            public Dictionary<int, LinearInterpolator> Medians10 { get; set; }
            public Dictionary<int, LinearInterpolator> Medians20 { get; set; }
            public Dictionary<int, LinearInterpolator> Medians21 { get; set; }
            public int IsotopeClusterCount => throw new NotSupportedException();
            public float GetIsotopeClusterIntensity(int i) => throw new NotSupportedException();
            public IsotopeCluster GetIsotopeCluster(int i) => throw new NotSupportedException();
            public Multiplet[] Multiplets { get; set; }
            public Multiplet GetMultiplet(int i) => throw new NotSupportedException();
            public int MultipletCount => throw new NotSupportedException();
            public double GetMultipletIntensity(int i) => throw new NotSupportedException();
            public void WriteQuartiles() => throw new NotSupportedException();
            public double GetMz(int i, double intensity) => throw new NotSupportedException();
            public double GetMultipletMassError(int id) => throw new NotSupportedException();
            public double GetMultipletMassError(int id, double mass) => throw new NotSupportedException();
            public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes) =>
                throw new NotSupportedException();
            public int GetMostIntensePeakIndexOfIsotopeCluster(int isotopeClusterIndex) => throw new NotSupportedException();
            public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses, float[][] intens,
                int[][] indices, double[][] d2, double approxMass) => throw new NotSupportedException();
            public int GetMultipletCharge(int index) => throw new NotSupportedException();
            public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts) =>
                throw new NotSupportedException();
            public double GetCalibratedMultipletMass(int i) => throw new NotSupportedException();
            public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file) =>
                throw new NotSupportedException();
            public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) =>
                throw new NotSupportedException();
            public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) =>
                throw new NotSupportedException();
            public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) =>
                throw new NotSupportedException();
            public double GetMassEstimate(int isoClusterIndices) => throw new NotSupportedException();
            public Dictionary<int, int> GetMultiplet2ChargePair() => throw new NotSupportedException();
            public int GetAifParentIndex(int i) => throw new NotSupportedException();
            public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber) => throw new NotSupportedException();
            public int GetIsotopeIndexForMsmsScanNumber(int scanNumber) => throw new NotSupportedException();
            public double GetMultipletMass(int id, int index) => throw new NotSupportedException();
            public int GetPeakIndexForMsmsScanNumber(int scanNumber) => throw new NotSupportedException();
        }
    }
}
