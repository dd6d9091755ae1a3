using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Genome;
using ObdaLio.Forms;
using Xunit;

namespace ObdaLio.Tests
{
    public class ToolsTests
    {
        private static List<Composition> Calc(double mz, NitrogenRule rule)
        {
            // The elements, ring/double-bond limits and defaults (5 ppm, charge 1) of ElementalCompositionControl.
            var elements = new List<Element>
            {
                new Element {Symbol = "C", Valence = 4, Max = 100}, new Element {Symbol = "H", Valence = 1, Max = 200},
                new Element {Symbol = "N", Valence = 3, Max = 10}, new Element {Symbol = "O", Valence = 2, Max = 20},
                new Element {Symbol = "S", Valence = 2, Max = 3}
            };
            var ec = new ElementalComposition(elements, 5, BoundUnit.ppm, rule, new[] {-0.5, 100}, 1);
            ec.Calc(mz);
            return ec.Results.ToList();
        }

        [Fact]
        public void ProtonatedGlycineIsTheOnlyCompositionWithin5Ppm()
        {
            List<Composition> results = Calc(76.0393, NitrogenRule.none);
            Composition c = Assert.Single(results);
            Assert.Equal("2C 6H N 2O ", c.Name);
            Assert.Equal(0.5, c.Unsaturation);
            // An even nominal mass with one nitrogen fails the rule for even masses.
            Assert.Empty(Calc(76.0393, NitrogenRule.even));
        }

        [Fact]
        public void SixFrameTranslationWritesTheOpenReadingFramesOfAllFrames()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sixframe" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string input = Path.Combine(dir, "dna.fasta");
            string output = Path.Combine(dir, "prot.fasta");
            File.WriteAllText(input, ">chr2 test\nATGAAACGTCGTCGTAAATGGCTGCTG\nCTGCTGCTGTAG\n");
            // As the form's Start button: frame "All" (index 8), the first genetic code.
            new SixFrameTranslator(input, output, GeneticCode.Codes[0], 5, 8);
            // Reading frames without a start codon count; "ETSS" (4 residues) is shorter than 5.
            Assert.Equal(new[]
            {
                ">chr2:True:0", "MKRRRKWLLLLL", ">chr2:True:4", "NVVVNGCCCCC", ">chr2:True:17", "MAAAAAV",
                ">chr2:False:38", "LQQQQQPFTTTFH", ">chr2:False:37", "YSSSSSHLRRRF", ">chr2:False:36", "TAAAAAIYDDVS"
            }, File.ReadAllLines(output));
            Directory.Delete(dir, true);
        }
    }
}
