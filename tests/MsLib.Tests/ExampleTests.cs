using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaseLib.Util;
using Xunit;

namespace MsLib.Tests
{
    public class ExampleTests : IDisposable
    {
        private static readonly string example = Path.Combine(FileUtils.executablePath, "..", "example");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ExampleTests" + Guid.NewGuid().ToString("N"));

        public ExampleTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// example/ holds what RawFileWriter.WriteExample writes, and every example peptide is a
        /// tryptic peptide of example/proteins.fasta, so that the search can find it.
        /// </summary>
        [Fact]
        public void ExampleRawFilesAreTheGeneratorsAndTheirPeptidesAreInTheFasta()
        {
            RawFileWriter.WriteExample(folder);
            foreach (string name in new[] {"sampleA.raw", "sampleB.raw"})
            {
                Assert.True(File.ReadAllBytes(Path.Combine(example, name)).SequenceEqual(File.ReadAllBytes(Path.Combine(folder, name))), name);
            }
            string[] proteins = Regex.Split(File.ReadAllText(Path.Combine(example, "proteins.fasta")), "^>.*\n", RegexOptions.Multiline)
                .Select(s => s.Replace("\n", "")).Where(s => s.Length > 0).ToArray();
            foreach (var p in RawFileWriter.ExamplePeptides)
            {
                Assert.True(proteins.Any(s => Regex.IsMatch(s, "(^|[KR])" + p.Sequence + "($|(?<=[KR]))")), p.Sequence);
            }
        }
    }
}
