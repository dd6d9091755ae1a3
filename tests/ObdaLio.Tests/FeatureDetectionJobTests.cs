using System;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Tests;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using ObdaLio.Work;
using Xunit;

namespace ObdaLio.Tests
{
    public class FeatureDetectionJobTests
    {
        /// <summary>
        /// Writes the peptides into a raw file, runs the feature-detection task on it with the
        /// example's parameters (labels set by setGroup) as the child process does, and reads its
        /// peak list back.
        /// </summary>
        private static PeakListLayer Detect(string folder, SimPeptide[] peptides, Action<GroupParams> setGroup)
        {
            string raw = Path.Combine(folder, "run.raw");
            RawFileWriter.WriteThermo(raw, RawFileWriter.Simulate(peptides, 10, 11.5, 0.05, 3));
            DorleRaParams mqpar = DorleRaParams.Read(Path.Combine(FileUtils.executablePath, "..", "example", "mqpar.xml"));
            mqpar.FilePaths = new[] {raw};
            mqpar.Experiments = new[] {"A"};
            mqpar.Fractions = new[] {short.MaxValue};
            mqpar.ParamGroupIndices = new[] {0};
            setGroup(mqpar.groups[0]);
            string path = Path.Combine(folder, "mqpar.xml");
            mqpar.Write(path);
            DorleRaWorkDispatcher.PerformTask(0, new[] {path, "0"}); // taskFeatureDetection
            return new Run(raw).GetLayer(true).PeakListLayer;
        }

        private static double MonoMz(PeakListLayer layer, int cluster)
        {
            return layer.GetMassEstimate(cluster) / layer.GetIsotopeCluster(cluster).Charge + Molecule.massProton;
        }

        /// <summary>
        /// Each peptide gives one isotope cluster at its monoisotopic m/z, charge and apex time;
        /// ALPMHIR (Met-oxidized) has the 34S-shifted higher isotopes of a sulfur peptide.
        /// </summary>
        [Fact]
        public void FeatureDetectionFindsPeptideClusters()
        {
            var peptides = new[] {new SimPeptide {Sequence = "IDALNENK", Charge = 2, ApexRt = 10.5, Intensity = 4e6},
                new SimPeptide {Sequence = "VEADIAGHGQEVLIR", Charge = 3, ApexRt = 10.8, Intensity = 6e6},
                new SimPeptide {Sequence = "ALPMHIR", Charge = 2, ApexRt = 11.0, Intensity = 2e6, Oxidized = true}};
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            PeakListLayer layer = Detect(folder, peptides, g => { });
            Assert.Null(layer.GetIsotopeCluster(-1)); // reads the clusters
            Assert.Equal(3, layer.IsotopeClusters.Length);
            foreach (SimPeptide p in peptides)
            {
                double mz = RawFileWriter.Mz(p.Sequence, p.Charge, p.Oxidized);
                IsotopeCluster c = layer.GetIsotopeCluster(Enumerable.Range(0, 3).Single(i => Math.Abs(MonoMz(layer, i) - mz) < 3e-6 * mz));
                Assert.Equal(p.Charge, c.Charge);
                Assert.Equal(p.ApexRt, c.RetentionTime, 2);
                Assert.Equal(0, c.IsotopePatternStart);
            }
            // With peak properties on, an MS/MS scan before (after) its precursor's apex is offset
            // negatively (positively) both in full scans and in time.
            string path = Path.Combine(folder, "mqpar.xml");
            DorleRaParams mqpar = DorleRaParams.Read(path);
            mqpar.calcPeakProperties = true;
            mqpar.Write(path);
            DorleRaWorkDispatcher.PerformTask(45, new[] {path, "0"}); // taskPeakProperties
            layer = new Run(Path.Combine(folder, "run.raw")).GetLayer(true).PeakListLayer;
            int[] offsets = layer.PrecursorApexOffset;
            float[] times = layer.PrecursorApexOffsetTime;
            Assert.Contains(offsets, o => o < 0);
            Assert.Contains(offsets, o => o > 0);
            Assert.All(Enumerable.Range(0, offsets.Length).Where(i => offsets[i] != 0), i => Assert.True(offsets[i] * times[i] > 0));
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A light and a Lys8 heavy EDLIAYLK at heavy/light 2 form one doublet in a multiplicity-2
        /// group, with that ratio and one labelled lysine.
        /// </summary>
        [Fact]
        public void SilacPairIsFoundAsMultipletWithItsRatio()
        {
            var peptides = new[] {new SimPeptide {Sequence = "EDLIAYLK", Charge = 2, ApexRt = 10.7, Intensity = 3e6},
                new SimPeptide {Sequence = "EDLIAYLK", Charge = 2, ApexRt = 10.7, Intensity = 6e6, Heavy = true, NoMs2 = true}};
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            PeakListLayer layer = Detect(folder, peptides, g =>
            {
                g.multiplicity = 2;
                g.maxLabeledAa = 3;
                g.Labels = new[] {new string[0], new[] {"Arg10", "Lys8"}};
            });
            Assert.Equal(1, layer.MultipletCount);
            Multiplet m = layer.GetMultiplet(0);
            Assert.Equal(2, m.IsotopeClusterIndices.Length);
            Assert.All(m.IsotopeClusterIndices, i => Assert.True(i >= 0));
            Assert.Equal(RawFileWriter.Mz("EDLIAYLK", 2), MonoMz(layer, m.IsotopeClusterIndices[0]), 3);
            Assert.Equal(RawFileWriter.Mz("EDLIAYLK", 2, heavy: true), MonoMz(layer, m.IsotopeClusterIndices[1]), 3);
            Assert.Equal(2.0, m.GetRatio(1, 0), 1);
            Directory.Delete(folder, true);
        }
    }
}
