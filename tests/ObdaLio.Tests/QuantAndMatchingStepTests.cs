using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MsLib.Tests;
using ObdaLio.Basic;
using ObdaLio.Data;
using Xunit;

namespace ObdaLio.Tests
{
    /// <summary>
    /// Two workflow runs (each step in a DorleRaTask child). Workflow has iBAQ, AVALON, match between
    /// runs with its FDR and a library file on, over two runs of six cytochrome c (1.5e7) and six
    /// myoglobin (1e7) peptides; run B has no MS2 of LFTGHPETLEK, which only matching can identify
    /// there. SilacWorkflow labels the same peptides.
    /// </summary>
    public class QuantAndMatchingStepTests : IClassFixture<QuantAndMatchingStepTests.Workflow>, IClassFixture<QuantAndMatchingStepTests.SilacWorkflow>
    {
        private static readonly string[] cytc = {"TGQAPGFTYTDANK", "TGPNLHGLFGR", "EDLIAYLK", "EETLMEYLENPK", "MIFAGIK", "CAQCHTVEK"};
        private static readonly string[] myo = {"VEADIAGHGQEVLIR", "LFTGHPETLEK", "HGTVVLTALGGILK", "GHHEAELK", "PLAQSHATK", "YLEFISDAIIHVLHSK"};

        public class Workflow : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "QuantAndMatchingStepTests" + Guid.NewGuid().ToString("N"));

            public Workflow()
            {
                Directory.CreateDirectory(Dir);
                string[] seqs = cytc.Concat(myo).ToArray();
                for (int run = 0; run < 2; run++)
                {
                    SimPeptide[] sim = seqs.Select((s, k) => new SimPeptide {Sequence = s, Charge = s.Length > 14 ? 3 : 2,
                        ApexRt = 10 + 0.45 * k + 0.1 * run, Intensity = k < cytc.Length ? 1.5e7 : 1e7,
                        NoMs2 = run == 1 && s == "LFTGHPETLEK"}).ToArray();
                    RawFileWriter.WriteThermo(Path.Combine(Dir, run == 0 ? "sampleA.raw" : "sampleB.raw"),
                        RawFileWriter.Simulate(sim, 9.5, 10.5 + 0.45 * sim.Length, 0.05, run + 1));
                }
                // a feature of run A (GHHEAELK at 14.05 min) with a zero label shift, and an entry matching nothing
                File.WriteAllText(Path.Combine(Dir, "library.txt"), "run_name\tprecursor_mz\tMS2 retention time\tprecursor_charge\tCross-linker\tNumber of cross-linker\n" +
                    "sampleA\t" + RawFileWriter.Mz("GHHEAELK", 2).ToString(CultureInfo.InvariantCulture) + "\t14.0\t2\tbs3\t0\nsampleA\t700\t12\t2\tbs3\t0\n");
                DorleRaParams mqpar = WorkflowRun.Params(Dir, "sampleA.raw", "sampleB.raw");
                mqpar.groups[0].lfqMode = Lfq.LfqMode.None;
                mqpar.secondPeptide = false;
                mqpar.ibaq = mqpar.avalon = mqpar.matchBetweenRuns = mqpar.matchBetweenRunsFdr = true;
                GroupParams g = mqpar.groups[0];
                g.matchLibraryFromFile = true;
                g.libraryFile = Path.Combine(Dir, "library.txt");
                g.matchLibraryMassTolPpm = 10;
                g.matchLibraryTimeTolMin = g.matchLabelTimeTolMin = 1;
                WorkflowRun.Run(Dir, mqpar);
            }

            public List<Dictionary<string, string>> Table(string name)
            {
                return WorkflowRun.Table(Dir, name);
            }

            public void Dispose()
            {
                Directory.Delete(Dir, true);
            }
        }

        /// <summary>
        /// The same two runs with SILAC (Arg10, Lys8) pairs of the cytochrome c peptides (H/L 2 in run A,
        /// 1 in run B) and hybrid LFQ; the myoglobin peptides have no heavy partner.
        /// </summary>
        public class SilacWorkflow : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "QuantAndMatchingStepTests" + Guid.NewGuid().ToString("N"));

            public SilacWorkflow()
            {
                Directory.CreateDirectory(Dir);
                for (int run = 0; run < 2; run++)
                {
                    var sim = new List<SimPeptide>();
                    for (int k = 0; k < cytc.Length + myo.Length; k++)
                    {
                        string s = k < cytc.Length ? cytc[k] : myo[k - cytc.Length];
                        sim.Add(new SimPeptide {Sequence = s, Charge = s.Length > 14 ? 3 : 2, ApexRt = 10 + 0.45 * k, Intensity = 1e7});
                        if (k < cytc.Length)
                        {
                            sim.Add(new SimPeptide {Sequence = s, Charge = s.Length > 14 ? 3 : 2, ApexRt = 10 + 0.45 * k, Intensity = 1e7 * (2 - run),
                                Heavy = true, NoMs2 = true});
                        }
                    }
                    RawFileWriter.WriteThermo(Path.Combine(Dir, run == 0 ? "sampleA.raw" : "sampleB.raw"),
                        RawFileWriter.Simulate(sim.ToArray(), 9.5, 10.5 + 0.45 * (cytc.Length + myo.Length), 0.05, run + 1));
                }
                DorleRaParams mqpar = WorkflowRun.Params(Dir, "sampleA.raw", "sampleB.raw");
                mqpar.matchBetweenRuns = mqpar.ibaq = mqpar.secondPeptide = false;
                GroupParams g = mqpar.groups[0];
                g.lfqMode = Lfq.LfqMode.Hybrid;
                g.multiplicity = 2;
                g.maxLabeledAa = 3;
                g.Labels = new[] {new string[0], new[] {"Arg10", "Lys8"}};
                WorkflowRun.Run(Dir, mqpar);
            }

            public void Dispose()
            {
                Directory.Delete(Dir, true);
            }
        }

        private readonly Workflow wf;
        private readonly SilacWorkflow silac;

        public QuantAndMatchingStepTests(Workflow wf, SilacWorkflow silac)
        {
            this.wf = wf;
            this.silac = silac;
        }

        private static double D(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private Dictionary<string, string> Group(string protein)
        {
            return wf.Table("proteinGroups.txt").Single(r => r["Majority protein IDs"].Split(';')[0] == protein);
        }

        /// <summary>
        /// No standard of conf/ibaq.txt is in the sample, so the log fit is the identity and iBAQ is
        /// the intensity over the tryptic peptides of 7 to 30 residues (cytochrome c 6, myoglobin 8).
        /// </summary>
        [Fact]
        public void IbaqDividesIntensityByTheoreticalPeptides()
        {
            Assert.Equal(6, D(Group("P00004")["Intensity"]) / D(Group("P00004")["iBAQ"]), 2);
            Assert.Equal(8, D(Group("P68082")["Intensity"]) / D(Group("P68082")["iBAQ"]), 2);
        }

        /// <summary>
        /// AVALON values sum to 3e9 and lie between the peptide amounts (1.5 : 1) and the iBAQ ratio (2 : 1).
        /// </summary>
        [Fact]
        public void AvalonFollowsAmounts()
        {
            double c = D(Group("P00004")["AVALON"]), m = D(Group("P68082")["AVALON"]);
            Assert.InRange(c + m, 2.999e9, 3.001e9);
            Assert.InRange(c / m, 1.3, 2.2);
        }

        /// <summary>
        /// Hybrid LFQ gives one unlabelled value per experiment, so every LFQ column of the protein
        /// groups is filled.
        /// </summary>
        [Fact]
        public void HybridLfqColumnsAreFilled()
        {
            List<Dictionary<string, string>> groups = WorkflowRun.Table(silac.Dir, "proteinGroups.txt");
            Assert.Contains("LFQ intensity A", groups[0].Keys);
            Assert.All(groups, g => Assert.All(g.Where(c => c.Key.StartsWith("LFQ intensity")), c => Assert.NotEqual("", c.Value)));
        }

        /// <summary>
        /// The MS/MS scans of a myoglobin peptide without a heavy partner (an ISO row of allPeptides.txt)
        /// are taken on its monoisotopic peak, isotope index 0.
        /// </summary>
        [Fact]
        public void IsoRowsGiveTheIsotopeIndexOfEachScan()
        {
            List<Dictionary<string, string>> iso = WorkflowRun.Table(silac.Dir, "allPeptides.txt").Where(r => r["Type"] == "ISO" && r["MS/MS Count"] != "0").ToList();
            Assert.NotEmpty(iso);
            Assert.All(iso, r => Assert.All(r["MSMS Isotope Indices"].Split(';'), i => Assert.Equal("0", i)));
        }

        /// <summary>The FDR step gives the feature matched into run B a q-value.</summary>
        [Fact]
        public void MatchedFeatureGetsQValue()
        {
            Dictionary<string, string> match = wf.Table("evidence.txt").Single(r => r["Type"] == "MULTI-MATCH");
            Assert.Equal("LFTGHPETLEK", match["Sequence"]);
            Assert.InRange(D(match["Match q-value"]), 0, 1);
        }

        /// <summary>
        /// The library entry of GHHEAELK matches its feature in run A (its zero-shift label partner is
        /// the feature itself); the entry matching nothing gives no row.
        /// </summary>
        [Fact]
        public void LibraryEntryMatchesItsFeature()
        {
            Dictionary<string, string> row = wf.Table("libraryMatch.txt").Single();
            Assert.Equal("sampleA", row["Raw file"]);
            Assert.InRange(D(row["Mass error [ppm]"]), -2, 2);
            Assert.InRange(D(row["Retention time (feature)"]), 14.0, 14.1);
            Assert.Equal(0, D(row["m/z (label) error [mDa]"]), 3);
            Assert.Equal(1, D(row["Ratio"]), 3);
        }

        /// <summary>
        /// A library without the cross-linker columns is matched with a zero label shift: matching
        /// the same entries from it rewrites run A's library match file unchanged.
        /// </summary>
        [Fact]
        public void LibraryWithoutCrossLinkerColumnsMatchesWithZeroShift()
        {
            string lib = Path.Combine(wf.Dir, "library2.txt");
            File.WriteAllLines(lib, File.ReadAllLines(Path.Combine(wf.Dir, "library.txt")).Select(l => string.Join("\t", l.Split('\t').Take(4))));
            DorleRaParams mqpar = DorleRaParams.Read(Path.Combine(wf.Dir, "mqpar.xml"));
            mqpar.groups[0].libraryFile = lib;
            string path = Path.Combine(wf.Dir, "mqpar2.xml");
            mqpar.Write(path);
            string matchFile = Path.Combine(wf.Dir, "sampleA", "p0", "sampleA" + MsLib.Filenames.Suffix.LibMatch);
            byte[] before = File.ReadAllBytes(matchFile);
            Matching.LibraryMatch.MatchFile(path, 1);
            Assert.Equal(before, File.ReadAllBytes(matchFile));
        }

        /// <summary>
        /// The m/z complexity profiles are densities per Da: summed over 1-Da steps, the isotope
        /// pattern profile gives the number of isotope patterns, and single peaks never exceed peaks.
        /// </summary>
        [Fact]
        public void ComplexityProfilesArePerDa()
        {
            PeakListLayer layer = new Run(Path.Combine(wf.Dir, "sampleA.raw")).GetLayer(true).PeakListLayer;
            layer.GetIsotopeCluster(-1); // reads the clusters
            var cd = new ComplexityData(Path.Combine(wf.Dir, "sampleA", "p0", "sampleA.compl"));
            double sum = 0;
            for (int mz = 200; mz <= 1600; mz++)
            {
                sum += cd.isoHistMInt.Get(mz);
                Assert.True(cd.peakNoIsoHistMInt.Get(mz) <= cd.peakHistMInt.Get(mz) + 1e-9);
            }
            Assert.InRange(sum, 0.8 * layer.IsotopeClusters.Length, 1.2 * layer.IsotopeClusters.Length);
        }
    }
}
