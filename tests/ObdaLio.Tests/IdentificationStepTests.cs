/*
 * Simulates one LC-MS run, runs the whole workflow on it once, and lets every fact read the
 * outputs. The xUnit class fixture builds everything in its constructor, which must finish before
 * any fact runs: peptides, profile MS1 scans, the raw file, the parameters, then the workflow run.
 * All facts share the output directory. The facts only read from it, so their order does not
 * matter. Dispose deletes the directory after the last fact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MsLib.Tests;
using ObdaLio.Basic;
using Xunit;

namespace ObdaLio.Tests
{
    /// <summary>
    /// One workflow run (each step in a DorleRaTask child) with de-novo sequencing, multi-modification
    /// search, composition prediction, dependent peptides and mass differences on, over one run of the
    /// cytochrome c and myoglobin peptides of the example plus Met-oxidized EETLMEYLENPK, searched
    /// without Oxidation (M). MS1 scans are in profile mode with 2 ppm m/z noise.
    /// </summary>
    public class IdentificationStepTests : IClassFixture<IdentificationStepTests.Workflow>
    {
        public class Workflow : IDisposable
        {
            /// <summary>
            /// A GUID in the folder name keeps concurrent fixtures apart; Dispose removes the
            /// folder recursively.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "IdentificationStepTests" + Guid.NewGuid().ToString("N"));

            public Workflow()
            {
                Directory.CreateDirectory(Dir);
                // Apexes are spaced 0.5 min apart by index k, so the first peptide elutes at 10,
                // the second at 10.5, and so on.
                var peptides = RawFileWriter.ExamplePeptides.Where(p => p.Ratio != 1).Select((p, k) => new SimPeptide
                    {Sequence = p.Sequence, Charge = p.Charge, ApexRt = 10 + 0.5 * k, Intensity = p.Intensity}).ToList();
                // Apex 10.25 lies between the first two peptides. Only protein N-terminal
                // acetylation is searched, so this oxidized form can only be explained by the
                // dependent-peptide and mass-difference searches.
                peptides.Add(new SimPeptide {Sequence = "EETLMEYLENPK", Charge = 2, ApexRt = 10.25, Intensity = 6e6, Oxidized = true});
                // The scan window ends 1.5 min after the last apex of the example peptides, which
                // is 10 + 0.5·(n−2) for n peptides.
                List<SimScan> scans = RawFileWriter.Simulate(peptides.ToArray(), 9.5, 10.5 + 0.5 * peptides.Count, 0.05, 1);
                // A fixed seed makes the m/z noise, and therefore the outputs, reproducible.
                var random = new Random(7);
                foreach (SimScan s in scans.Where(s => s.Level == 1))
                {
                    var profile = new SortedDictionary<double, double>();
                    for (int i = 0; i < s.Mz.Length; i++)
                    {
                        // Box–Muller gives a standard normal draw, scaled to 2 ppm relative error.
                        // Using 1 − NextDouble() keeps the log argument above zero.
                        double mz = s.Mz[i] * (1 + 2e-6 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()));
                        // Point spacing grows with m/z. At 900 m/z, d is 0.005.
                        double d = mz / 180000;
                        // The nine points k = −4..4 get Gaussian weights exp(−0.308·k²), about
                        // 0.735 at k = ±1 and 0.063 at k = ±3. The outer two points get 0, so
                        // every profile peak starts and ends with a zero.
                        for (int k = -4; k <= 4; k++)
                        {
                            // Rounding to 4 decimals makes overlapping profiles of nearby peaks
                            // hit the same key. TryGetValue yields 0 for a new key, so the
                            // intensities add up.
                            double x = Math.Round(mz + k * d, 4);
                            profile.TryGetValue(x, out double y);
                            profile[x] = y + (Math.Abs(k) == 4 ? 0 : Math.Round(s.Intensity[i] * Math.Exp(-k * k * 0.308)));
                        }
                    }
                    // SortedDictionary returns keys in ascending order, so Mz stays sorted and
                    // aligned with Intensity.
                    s.Mz = profile.Keys.ToArray();
                    s.Intensity = profile.Values.ToArray();
                }
                string raw = Path.Combine(Dir, "sampleA.raw");
                RawFileWriter.WriteThermo(raw, scans);
                // Turns the centroid marker "c" into profile "p" in the MS1 scan filters, so the
                // written file declares its MS1 scans as profile.
                File.WriteAllText(raw, File.ReadAllText(raw).Replace("FTMS + c NSI Full ms ", "FTMS + p NSI Full ms "));
                DorleRaParams mqpar = WorkflowRun.Params(Dir, "sampleA.raw");
                // Oxidation (M) is left out on purpose; it appears only as a mass-difference
                // modification.
                mqpar.groups[0].variableModifications = new[] {"Acetyl (Protein N-term)"};
                mqpar.groups[0].lfqMode = Lfq.LfqMode.None;
                mqpar.matchBetweenRuns = mqpar.ibaq = mqpar.secondPeptide = false;
                mqpar.deNovoSequencing = mqpar.multiModificationSearch = mqpar.compositionPrediction = true;
                mqpar.dependentPeptides = mqpar.massDifferenceSearch = true;
                mqpar.dependentPeptideFdr = 0.01;
                mqpar.dependentPeptideMassBin = 0.0065;
                mqpar.massDifferenceMods = new[] {"Oxidation (M)"};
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

        private readonly Workflow run;

        public IdentificationStepTests(Workflow run)
        {
            this.run = run;
        }

        [Fact]
        public void DependentPeptideSearchFindsTheOxidizedPeptide()
        {
            // Single fails unless exactly one row has a dependent-peptide base sequence.
            var dp = run.Table("allPeptides.txt").Single(r => r["DP Base Sequence"] != "");
            Assert.Equal("EETLMEYLENPK", dp["DP Base Sequence"]);
            Assert.Equal("M", dp["DP AA"]);
            // Oxidation adds about 15.995 Da, which falls inside this range.
            Assert.InRange(double.Parse(dp["DP Mass Difference"], CultureInfo.InvariantCulture), 15.99, 16.0);
        }

        [Fact]
        public void MassDifferenceSearchPairsTheOxidizedFeatureWithItsBase()
        {
            var md = run.Table("allPeptides.txt").Single(r => r["MD modification"] != "");
            Assert.Equal("Oxidation (M)", md["MD modification"]);
            Assert.Equal("EETLMEYLENPK", md["MD sequence"]);
        }

        [Fact]
        public void DenovoSequencingReadsIdentifiedSpectra()
        {
            var scans = run.Table("msmsScans.txt").Where(r => r["Sequence"].Trim() != "").ToList();
            int same = scans.Count(r => r["DN Sequence"].Replace("{I|L}", "L") == r["Sequence"].Replace('I', 'L'));
            // Uses integer division: with 10 identified scans, at least 4 must agree.
            Assert.True(same > scans.Count / 3, same + " of " + scans.Count);
        }

        [Fact]
        public void CompositionPredictionWritesIsotopePatternsOfUnmodifiedPeptides()
        {
            string[] lines = File.ReadAllLines(Path.Combine(run.Dir, "sampleA", "p0", "sampleA.isoPatterns"));
            Assert.Contains(">TGPNLHGLFGR|2", lines);
            Assert.Contains(">VEADIAGHGQEVLIR|3", lines);
            // profile points of the monoisotopic peak, zeros at both ends
            Assert.Contains(lines, l => l.StartsWith("scan_") && l.Split('\t')[1].Split('|')[1].Split(';') is string[] y && y.Length >= 5 &&
                y[0] == "0" && y[y.Length - 1] == "0");
            // the masses are neutral: the top point of the monoisotopic profile lies at the peptide's mass
            double mass = (RawFileWriter.Mz("TGPNLHGLFGR", 2) - BaseLib.Mol.Molecule.massProton) * 2;
            // Reads the scan lines after the peptide's header. Each second column splits at '|'
            // into m/z and intensity lists, and the highest-intensity point is kept.
            var top = lines.SkipWhile(l => l != ">TGPNLHGLFGR|2").Skip(1).TakeWhile(l => l.StartsWith("scan_"))
                .Select(l => l.Split('\t')[1].Split('|')).Where(c => c.Length == 2)
                .Select(c => c.Select(v => v.Split(';').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToArray())
                .SelectMany(c => c[0].Select((m, k) => (m, c[1][k]))).OrderBy(p => p.Item2).Last();
            Assert.InRange(top.m, mass - 0.02, mass + 0.02);
        }

        [Fact]
        public void MultiModificationSearchWritesTheProteinsOfTheGroups()
        {
            // IDs lose the '>' and are sorted, so the comparison ignores order.
            string[] ids = File.ReadAllLines(Path.Combine(run.Dir, "combined", "tmpMulti.fasta")).Where(l => l.StartsWith(">"))
                .Select(l => l.Substring(1)).OrderBy(x => x).ToArray();
            // Compares sorted lists, so each protein of every group must appear in the file as
            // many times as in the groups.
            Assert.Equal(run.Table("proteinGroups.txt").SelectMany(r => r["Protein IDs"].Split(';')).OrderBy(x => x), ids);
            Assert.Contains("P68082", ids);
        }
    }
}
