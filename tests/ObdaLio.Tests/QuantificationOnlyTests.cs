using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ObdaLio.Basic;
using ObdaLio.Data;
using Xunit;

namespace ObdaLio.Tests
{
    public class QuantificationOnlyTests
    {
        /// <summary>
        /// The example with sampleB.raw in a second parameter group of type quantification only
        /// (never searched, recalibrated on its own; its peptides are at charge 2 or 3 but none at
        /// both, so it has no charge pairs). proteinGroups.txt must give the three proteins LFQ
        /// ratios B/A that follow the amounts, run B quantified from the features matched to run A.
        /// </summary>
        [Fact]
        public void QuantificationOnlyGroupIsQuantified()
        {
            string dir = Path.Combine(Path.GetTempPath(), "quantonly" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string raw in new[] {"sampleA.raw", "sampleB.raw"})
            {
                File.Copy(Path.Combine(WorkflowRun.Example, raw), Path.Combine(dir, raw));
            }
            DorleRaParams mqpar = WorkflowRun.Params(dir, "sampleA.raw", "sampleB.raw");
            mqpar.groups = new[] {mqpar.groups[0], DorleRaParams.Read(Path.Combine(WorkflowRun.Example, "mqpar.xml")).groups[0]};
            mqpar.groups[1].lcmsRunType = LcmsRunType.QuantificationOnly;
            mqpar.ParamGroupIndices = new[] {0, 1};
            WorkflowRun.Run(dir, mqpar);
            var ratios = WorkflowRun.Table(dir, "proteinGroups.txt").ToDictionary(r => r["Majority protein IDs"].Split(';')[0],
                r => double.Parse(r["LFQ intensity B"], CultureInfo.InvariantCulture) / double.Parse(r["LFQ intensity A"], CultureInfo.InvariantCulture));
            Directory.Delete(dir, true);
            Assert.InRange(ratios["P00004"], 1.8, 2.2);
            Assert.InRange(ratios["P68082"], 0.45, 0.55);
            Assert.InRange(ratios["P02754"], 0.9, 1.1);
        }
    }
}
