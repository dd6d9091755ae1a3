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
    /// The optional steps re-quantification, second peptides and reporter ions, each run through the
    /// whole workflow (each step in a DorleRaTask child) on one small simulated run.
    /// </summary>
    public class LabelAndAifStepTests
    {
        /// <summary>
        /// Writes the scans as run.raw, runs the workflow with the example's parameters (one file,
        /// set by setParams) and returns the rows of combined/txt/[table] as column name to value.
        /// </summary>
        private static List<Dictionary<string, string>> RunWorkflow(List<SimScan> scans, Action<DorleRaParams> setParams, string table)
        {
            string dir = Path.Combine(Path.GetTempPath(), "LabelAndAifStepTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            RawFileWriter.WriteThermo(Path.Combine(dir, "run.raw"), scans);
            DorleRaParams mqpar = WorkflowRun.Params(dir, "run.raw");
            mqpar.matchBetweenRuns = false;
            mqpar.ibaq = false;
            mqpar.groups[0].lfqMode = Lfq.LfqMode.None;
            setParams(mqpar);
            WorkflowRun.Run(dir, mqpar);
            var rows = WorkflowRun.Table(dir, table);
            Directory.Delete(dir, true);
            return rows;
        }

        private static double D(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SILAC (Arg10, Lys8) pairs at H/L 2, VLVLDTDYK with a heavy partner too weak to form an
        /// isotope cluster (H/L 1.5e-4) and EETLMEYLENPK whose MS/MS scans also hold the fragments of
        /// the co-eluting, co-isolated VLILACLVALALAR (no MS/MS of its own). Re-quantification must
        /// give VLVLDTDYK its ratio from the raw peaks, the second-peptide search must identify
        /// VLILACLVALALAR.
        /// </summary>
        [Fact]
        public void RequantifiesLonePartnerAndFindsSecondPeptide()
        {
            var peptides = new List<SimPeptide>();
            (string, double, double)[] pairs = {("EDLIAYLK", 5e6, 2), ("TGPNLHGLFGR", 1e7, 2), ("VLVLDTDYK", 1.2e7, 1.5e-4),
                ("EETLMEYLENPK", 7e6, 1), ("VLILACLVALALAR", 4e6, 1)};
            for (int k = 0; k < pairs.Length; k++)
            {
                double rt = k == 4 ? 11.52 : 10 + 0.5 * k;
                peptides.Add(new SimPeptide {Sequence = pairs[k].Item1, Charge = 2, ApexRt = rt, Intensity = pairs[k].Item2, NoMs2 = k == 4});
                peptides.Add(new SimPeptide {Sequence = pairs[k].Item1, Charge = 2, ApexRt = rt, Intensity = pairs[k].Item2 * pairs[k].Item3,
                    Heavy = true, NoMs2 = true});
            }
            List<SimScan> scans = RawFileWriter.Simulate(peptides.ToArray(), 9.5, 12.5, 0.05, 1);
            double primaryMz = Math.Round(RawFileWriter.Mz("EETLMEYLENPK", 2), 4);
            double[] second = RawFileWriter.Fragments("VLILACLVALALAR", 2, false).Select(x => Math.Round(x, 4)).ToArray();
            foreach (SimScan s in scans.Where(s => s.Level == 2 && s.PrecursorMz == primaryMz))
            {
                double[] mz = s.Mz.Concat(second).ToArray();
                double[] intensity = s.Intensity.Concat(second.Select(x => 15000.0)).ToArray();
                Array.Sort(mz, intensity);
                s.Mz = mz;
                s.Intensity = intensity;
            }
            var evidence = RunWorkflow(scans, p =>
            {
                p.reQuantify = true;
                p.secondPeptide = true;
                p.groups[0].multiplicity = 2;
                p.groups[0].maxLabeledAa = 3;
                p.groups[0].Labels = new[] {new string[0], new[] {"Arg10", "Lys8"}};
            }, "evidence.txt");
            Dictionary<string, string> lone = evidence.Single(e => e["Sequence"] == "VLVLDTDYK");
            Assert.Equal("ISO-MSMS", lone["Type"]);
            Assert.InRange(D(lone["Ratio H/L"]), 1e-4, 2.5e-4);
            Assert.InRange(D(evidence.First(e => e["Sequence"] == "EDLIAYLK")["Ratio H/L"]), 1.8, 2.2);
            Assert.Contains(evidence, e => e["Sequence"] == "VLILACLVALALAR" && e["Type"] == "MULTI-SECPEP");
        }

        /// <summary>
        /// TMT6plex-labelled peptides whose MS/MS scans carry the reporter ions 126..131 at 1:1:1:2:2:2
        /// (cytochrome c) or 2:2:2:1:1:1 (myoglobin): the reporter intensities of the protein groups
        /// must follow these ratios.
        /// </summary>
        [Fact]
        public void ReporterIntensitiesFollowTheChannelAmounts()
        {
            var peptides = RawFileWriter.ExamplePeptides.Where(p => p.Ratio != 1).Take(6).Select((p, k) => new SimPeptide {Sequence = p.Sequence,
                Charge = p.Charge, ApexRt = 10 + 0.5 * k, Intensity = p.Intensity,
                Tmt = (p.Ratio == 2 ? new[] {1.0, 1, 1, 2, 2, 2} : new[] {2.0, 2, 2, 1, 1, 1}).Select(x => x * 1e4).ToArray()}).ToArray();
            var groups = RunWorkflow(RawFileWriter.Simulate(peptides, 9.5, 10.5 + 0.5 * peptides.Length, 0.05, 1), p =>
            {
                p.groups[0].lcmsRunType = LcmsRunType.ReporterIon;
                p.groups[0].isobaricLabels = new[] {126, 127, 128, 129, 130, 131}.SelectMany(m => new[] {"TMT6plex-Nter" + m, "TMT6plex-Lys" + m}).ToArray();
            }, "proteinGroups.txt");
            foreach (var (id, ratio) in new[] {("P00004", 2.0), ("P68082", 0.5)})
            {
                Dictionary<string, string> g = groups.Single(r => r["Protein IDs"].Split(';').Contains(id));
                for (int c = 1; c < 6; c++)
                {
                    Assert.Equal(c < 3 ? 1 : ratio, D(g["Reporter intensity " + c]) / D(g["Reporter intensity 0"]), 2);
                }
            }
        }

        /// <summary>
        /// All-ion fragmentation: each MS1 scan is followed by one MS2 scan without isolation that
        /// holds the b and y ions (and four unexplained fragments, as strong or 50 times weaker) of
        /// every eluting peptide, each following its peptide's elution profile. An AIF group must
        /// identify the peptides from these scans and list them in aifMsms.txt.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0.02)]
        public void AifScansIdentifyTheCoElutingPeptides(double unexplainedShare)
        {
            SimPeptide[] peptides = RawFileWriter.ExamplePeptides.Where(p => p.Ratio != 1).Take(6).Select((p, k) => new SimPeptide
                {Sequence = p.Sequence, Charge = p.Charge, ApexRt = 10 + 0.5 * k, Intensity = p.Intensity, NoMs2 = true}).ToArray();
            var random = new Random(3);
            double[][] fragments = peptides.Select(p => RawFileWriter.Fragments(p.Sequence, p.Charge, false).Select(x => Math.Round(x, 4))
                .Concat(Enumerable.Range(0, 4).Select(k => Math.Round(150 + random.NextDouble() * 1000, 4))).ToArray()).ToArray();
            double[][] shares = fragments.Select(f => f.Select((x, j) => (0.05 + 0.1 * random.NextDouble()) * (j < f.Length - 4 ? 1 : unexplainedShare)).ToArray()).ToArray();
            var scans = new List<SimScan>();
            foreach (SimScan ms1 in RawFileWriter.Simulate(peptides, 9.5, 10.5 + 0.5 * peptides.Length, 0.05, 1))
            {
                ms1.Number = scans.Count + 1;
                scans.Add(ms1);
                var peaks = new SortedDictionary<double, double>();
                for (int i = 0; i < peptides.Length; i++)
                {
                    double e = Math.Exp(-Math.Pow(ms1.Rt - peptides[i].ApexRt, 2) / (2 * RawFileWriter.ElutionSigma * RawFileWriter.ElutionSigma));
                    for (int j = 0; j < fragments[i].Length && e > 0.01; j++)
                    {
                        peaks.TryGetValue(fragments[i][j], out double y);
                        peaks[fragments[i][j]] = y + Math.Round(peptides[i].Intensity * e * shares[i][j]);
                    }
                }
                scans.Add(new SimScan {Number = scans.Count + 1, Level = 2, Rt = ms1.Rt + 0.01, PrecursorMz = 950, Mz = peaks.Keys.ToArray(),
                    Intensity = peaks.Values.ToArray()});
            }
            var aifMsms = RunWorkflow(scans, p => p.groups[0].lcmsRunType = LcmsRunType.AllIonFragmentation, "aifMsms.txt");
            Assert.True(peptides.Count(p => aifMsms.Any(r => r["Sequence"] == p.Sequence)) >= 5);
            Assert.All(aifMsms, r => Assert.Contains(r["Sequence"], peptides.Select(p => p.Sequence)));
            // fragments within half the 100 Da top-x window of the spectrum's low end (e.g. b1, y1) are kept and matched
            Assert.Contains(aifMsms, r => r["Masses"].Split(';').Any(m => D(m) < 200));
            // every matched fragment has its charge
            Assert.All(aifMsms, r => Assert.Equal(r["Masses"].Split(';').Length, r["Charges"].Split(';').Count(c => int.Parse(c) >= 1)));
        }
    }
}
