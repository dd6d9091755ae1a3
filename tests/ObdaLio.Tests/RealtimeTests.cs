using System.IO;
using System.Linq;
using MsLib.Raw;
using MsLib.Tests;
using ObdaLio.Realtime;
using Xunit;

namespace ObdaLio.Tests
{
    public class RealtimeTests
    {
        /// <summary>
        /// The centroided MS1 scans of a raw file replayed as the realtime simulation does: the
        /// peptide's isotope peaks (isolated centroid points) give one finished isotope cluster at
        /// its monoisotopic m/z and charge, with its maximum at the apex.
        /// </summary>
        [Fact]
        public void AnalyzerFindsIsotopeClusterInCentroidScans()
        {
            var peptide = new SimPeptide {Sequence = "VEADIAGHGQEVLIR", Charge = 3, ApexRt = 10.5, Intensity = 6e6};
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "run.raw");
            RawFileWriter.WriteThermo(path, RawFileWriter.Simulate(new[] {peptide}, 10, 11.2, 0.05, 1));
            RawFileLayer layer = RawFileUtil.CreateRawFile(path).GetPosLayer();
            RealTimeAnalyzer analyzer = new IntensitySortedAnalyzer(1, new string[0], new string[0]);
            for (int i = 0; i < layer.Ms1Count; i++)
            {
                layer.GetMs1SpectrumArray(i, true, out double[] masses, out float[] intensities);
                double[,] spec = new double[2, masses.Length];
                for (int j = 0; j < masses.Length; j++)
                {
                    spec[0, j] = masses[j];
                    spec[1, j] = intensities[j];
                }
                analyzer.SetSequencedCandidates(analyzer.Next(spec, layer.Ms1Rt[i]).Take(analyzer.Topx).ToList());
            }
            RealTimePeakList found = analyzer.PeakList;
            Assert.Equal(1, found.IsoCount);
            Assert.Equal(RawFileWriter.Mz(peptide.Sequence, 3), found.GetMonoMz(0), 3);
            Assert.Equal(3, found.GetCharge(0));
            Assert.Equal(10.5, found.GetMaxTime(0), 2);
            Directory.Delete(folder, true);
        }
    }
}
