/*
 * Round-trips simulated LC-MS/MS runs through RawFileWriter and back through RawFileUtil, once as
 * a Thermo text file and once as a Bruker .d folder, and checks that the reader's positive layer
 * matches the written scans. A separate test checks the errors for missing, empty or unsupported
 * inputs. Each test gets its own temporary folder, created in the constructor and deleted in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Fragment;
using MsLib.Raw;
using Xunit;

namespace MsLib.Tests
{
    public class RawTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance, so tests don't share files; xUnit builds one instance per
        /// test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "RawTests" + Guid.NewGuid().ToString("N"));

        private static readonly SimPeptide[] peptides =
        {
            new SimPeptide {Sequence = "LVNELTEFAK", Charge = 2, ApexRt = 10.4, Intensity = 1e7},
            new SimPeptide {Sequence = "YLYEIAR", Charge = 2, ApexRt = 10.7, Intensity = 5e6}
        };

        public RawTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// What the layer gives must be what was written: scans split by level in order, times,
        /// precursors, the MS2-to-MS1 links and the peaks.
        /// </summary>
        private static void CheckLayer(RawFileLayer layer, List<SimScan> scans)
        {
            SimScan[] ms1 = scans.Where(s => s.Level == 1).ToArray();
            SimScan[] ms2 = scans.Where(s => s.Level == 2).ToArray();
            Assert.Equal(ms1.Select(s => s.Number), layer.Ms1ScanNumbers);
            Assert.Equal(ms2.Select(s => s.Number), layer.Ms2ScanNumbers);
            Assert.Equal(ms1.Select(s => (float) s.Rt), layer.Ms1Rt);
            Assert.Equal(ms2.Select(s => s.PrecursorMz), layer.Ms2Mz);
            for (int i = 0; i < ms2.Length; i++)
            {
                // The MS1 scan an MS2 scan belongs to is the last MS1 with a smaller scan number.
                SimScan master = ms1.Last(s => s.Number < ms2[i].Number);
                Assert.Equal(master.Number, ms1[layer.GetPreviousMs1IndForMs2Ind(i)].Number);
                // The scan event counts from that MS1 as event 1: MS1 scan 5 followed by MS2 scans
                // 6 and 7 gives events 2 and 3.
                Assert.Equal(ms2[i].Number - master.Number + 1, layer.GetScanEventNumberForMs2Ind(i));
            }
            SimScan last = ms2.Last();
            Assert.Equal(last.Mz, layer.GetMs2Spectrum(ms2.Length - 1, true).masses);
            Assert.Equal(last.Intensity.Select(x => (float) x), layer.GetMs2Spectrum(ms2.Length - 1, true).intensities);
            // 0.01 min is well under the 0.05 min cycle used by the tests, so the time still maps
            // to the middle MS1 scan.
            Assert.Equal(ms1.Length / 2, layer.GetMs1IndexFromRt((float) ms1[ms1.Length / 2].Rt + 0.01f));
            double mz = RawFileWriter.Mz("YLYEIAR", 2);
            List<Tuple<int, byte>> found = layer.GetMs2InRectangle(mz - 0.01, mz + 0.01, 10.5f, 10.9f);
            // Simulate rounds precursors to 4 decimals, so the expected set compares with the
            // rounded m/z. With sigma 0.12, YLYEIAR (apex 10.7) elutes above a third of its apex
            // for about ±0.18 min, so its MS2 scans fall between 10.52 and 10.88.
            Assert.Equal(ms2.Where(s => s.PrecursorMz == Math.Round(mz, 4) && s.Rt >= 10.5 && s.Rt <= 10.9).Select(s => s.Number),
                found.Select(t => layer.Ms2ScanNumbers[t.Item1]));
            // Without this check the comparison above would also pass if both sides were empty.
            Assert.NotEmpty(found);
        }

        [Fact]
        public void ThermoRawFileRoundTrip()
        {
            // Seed 1 fixes the noise peaks and fragment intensities, so the run is the same every
            // time.
            List<SimScan> scans = RawFileWriter.Simulate(peptides, 10, 11, 0.05, 1);
            string path = Path.Combine(folder, "run1.raw");
            RawFileWriter.WriteThermo(path, scans);
            RawFile rawFile = RawFileUtil.CreateRawFile(path);
            Assert.Equal(".raw", rawFile.Suffix);
            RawFileLayer layer = rawFile.GetPosLayer();
            CheckLayer(layer, scans);
            Assert.Equal(FragmentationTypeEnum.hcd, layer.GetMs2FragmentationType(0));
            Assert.Equal(28f, layer.Ms2Energies[0]);
            Assert.Equal(2.0, layer.GetMaxMs2IsolationWidth(), 6);
            // Every filter is written with "+", so the negative layer has no scans.
            Assert.Equal(0, rawFile.GetLayer(false).Ms1Count);
            // Comes from the [300.00-1600.00] range in the MS1 filter line.
            Assert.Equal(300, rawFile.Ms1MassMin);
            // Reading the raw file leaves an index file next to it, which the second read below
            // depends on.
            Assert.True(File.Exists(Path.Combine(folder, "run1.index")));
            // The first reader is disposed before the raw file is rewritten.
            rawFile.Dispose();
            // A second reader takes the scan headers from the index: without filters the raw file
            // itself would give no scans.
            File.WriteAllLines(path, File.ReadAllLines(path).Where(l => !l.StartsWith("Filter")));
            CheckLayer(RawFileUtil.CreateRawFile(path).GetPosLayer(), scans);
        }

        [Fact]
        public void BrukerFolderRoundTrip()
        {
            // A different seed gives different noise from the Thermo test.
            List<SimScan> scans = RawFileWriter.Simulate(peptides, 10, 11, 0.05, 2);
            string path = Path.Combine(folder, "run2.d");
            RawFileWriter.WriteBruker(path, scans);
            RawFile rawFile = RawFileUtil.CreateRawFile(path);
            Assert.True(rawFile.IsFolderBased);
            CheckLayer(rawFile.GetPosLayer(), scans);
        }

        [Fact]
        public void MissingOrBrokenFilesGiveTheReadersErrors()
        {
            string raw = Path.Combine(folder, "missing.raw");
            // A missing file fails on reading, not on creation, and the message names the file.
            var e = Assert.ThrowsAny<Exception>(() => RawFileUtil.CreateRawFile(raw).GetPosLayer());
            Assert.Contains("missing.raw", e.Message);
            File.WriteAllText(raw, "not a raw file\n");
            // Content that is not a raw file fails the same way.
            e = Assert.ThrowsAny<Exception>(() => RawFileUtil.CreateRawFile(raw).GetPosLayer());
            Assert.Contains("missing.raw", e.Message);
            string d = Path.Combine(folder, "missing.d");
            Directory.CreateDirectory(d);
            // An empty .d folder fails because analysis.baf is missing.
            e = Assert.ThrowsAny<Exception>(() => RawFileUtil.CreateRawFile(d).GetPosLayer());
            Assert.Contains("analysis.baf", e.Message);
            // An unsupported extension throws a plain Exception already in CreateRawFile, before
            // any layer is read.
            Assert.Throws<Exception>(() => RawFileUtil.CreateRawFile(Path.Combine(folder, "x.mzXML")));
        }
    }
}
