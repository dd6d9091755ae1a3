using System;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Analyzer;
using ObdaLio.Basic;
using ObdaLio.Lfq;
using Xunit;

namespace ObdaLio.Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// example/mqpar.xml reads as the workflow it describes (paths relative to example/, LFQ,
        /// iBAQ, match between runs, known modifications and enzyme, FTMS settings) and is written
        /// back unchanged, as DorleRaCmd does before it runs the jobs.
        /// </summary>
        [Fact]
        public void ExampleParameterFileReadsAndWritesBackUnchanged()
        {
            string example = Path.Combine(FileUtils.executablePath, "..", "example");
            string path = Path.Combine(example, "mqpar.xml");
            DorleRaParams mqpar = DorleRaParams.Read(path);
            Assert.All(mqpar.FilePaths.Concat(mqpar.fastaFiles), f => Assert.True(File.Exists(Path.Combine(example, f)), f));
            Assert.Equal(Path.Combine(".", "combined", "proc"), mqpar.ProcessFolder);
            Assert.True(mqpar.ibaq && mqpar.matchBetweenRuns);
            Assert.Equal(LfqMode.Lfq, mqpar.GetGroupParamsForFile(1).lfqMode);
            Assert.Equal(new[] {0, 1}, mqpar.GetLfqFileInds(0));
            Assert.All(mqpar.fixedModifications.Concat(mqpar.GetAllVarMods()), m => Assert.True(Tables.Modifications.ContainsKey(m), m));
            Assert.Single(mqpar.groups[0].enzymes.ToEnzymes());
            Assert.Equal(20, mqpar.GetFragmentSpectrumSettings(MsmsMassAnalyzerEnum.Ftms).MatchTolerance);
            string copy = Path.Combine(Path.GetTempPath(), "mqpar" + Guid.NewGuid().ToString("N") + ".xml");
            mqpar.Write(copy);
            string written = File.ReadAllText(copy);
            File.Delete(copy);
            Assert.Equal(File.ReadAllText(path), written);
        }
    }
}
