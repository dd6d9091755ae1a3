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
    public class WorkflowTests
    {
        /// <summary>
        /// The whole workflow of example/mqpar.xml (each step in a DorleRaTask child, as DorleRaCmd
        /// runs it) on a smaller copy of the example: only the cytochrome c (B/A 2) and myoglobin
        /// (B/A 0.5) peptides, closer together in time, searched against all proteins of the
        /// example's FASTA. proteinGroups.txt must list these two proteins and no other, with LFQ
        /// ratios that follow the amounts.
        /// </summary>
        [Fact]
        public void WorkflowFindsAndQuantifiesTheProteinsOfTheSample()
        {
            string dir = Path.Combine(Path.GetTempPath(), "workflow" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var peptides = RawFileWriter.ExamplePeptides.Where(p => p.Ratio != 1).ToArray();
            for (int run = 0; run < 2; run++)
            {
                SimPeptide[] sim = peptides.Select((p, k) => new SimPeptide {Sequence = p.Sequence, Charge = p.Charge,
                    ApexRt = 10 + 0.5 * k + run * 0.15, Intensity = run == 0 ? p.Intensity : p.Intensity * p.Ratio,
                    NoMs2 = run == 1 && p.Sequence == "LFTGHPETLEK"}).ToArray();
                RawFileWriter.WriteThermo(Path.Combine(dir, run == 0 ? "sampleA.raw" : "sampleB.raw"),
                    RawFileWriter.Simulate(sim, 9.5, 10.5 + 0.5 * sim.Length, 0.05, run + 1));
            }
            WorkflowRun.Run(dir, WorkflowRun.Params(dir, "sampleA.raw", "sampleB.raw"));
            var ratios = WorkflowRun.Table(dir, "proteinGroups.txt").ToDictionary(r => r["Majority protein IDs"].Split(';')[0],
                r => double.Parse(r["LFQ intensity B"], CultureInfo.InvariantCulture) / double.Parse(r["LFQ intensity A"], CultureInfo.InvariantCulture));
            Directory.Delete(dir, true);
            Assert.Equal(new[] {"P00004", "P68082"}, ratios.Keys.OrderBy(k => k));
            Assert.InRange(ratios["P00004"], 1.8, 2.2);
            Assert.InRange(ratios["P68082"], 0.45, 0.55);
        }
    }
}
