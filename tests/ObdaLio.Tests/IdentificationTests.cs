/*
 * Unit tests that call search and protein routines directly, without running the workflow. They
 * cover q-values from PEPs, PEP estimation from score distributions, a binary round trip of
 * buffered MS/MS spectra, and serialization of a protein group. Each fact builds its own small
 * inputs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Search;
using ObdaLio.ProteinTasks;
using ObdaLio.Search;
using Xunit;

namespace ObdaLio.Tests
{
    public class IdentificationTests
    {
        [Fact]
        public void QValuesAndThreshold()
        {
            // Ranked by PEP (ties by score): T T D T T D; FDRs 0, 0, 1/2, 1/3, 1/4, 2/4.
            double[] peps = {0.001, 0.002, 0.01, 0.02, 0.03, 0.5};
            double[] scores = {150, 120, 90, 80, 70, 20};
            bool[] decoy = {false, false, true, false, false, true};
            double[] q = AndromedaEnhancement.CalcQValues(peps, scores, decoy);
            // A q-value is the lowest FDR at its rank or below. Ranks 3–5 take 1/4 from rank 5, so
            // the 1/2 at rank 3 falls to 0.25.
            Assert.Equal(new[] {0, 0, 0.25, 0.25, 0.25, 0.5}, q);
            // A 30% FDR keeps the first five hits, including the decoy ranked among them.
            Assert.Equal(5, q.Count(x => x <= 0.3));
            // At 20% only the two leading targets with q 0 pass.
            Assert.Equal(2, q.Count(x => x <= 0.2));
        }

        [Fact]
        public void PepFallsWithScoreAndTracksDecoys()
        {
            // Decoys at low scores, targets spread up to 200, all of length 10 or 12.
            var scores = new List<double>();
            var lengths = new List<int>();
            var decoy = new List<bool>();
            // Targets score 0..199. The first 60 iterations also add a decoy scoring 0.7·i (0 to
            // 41.3), so decoys crowd the low scores. Lengths alternate 10 and 12 by parity.
            for (int i = 0; i < 200; i++)
            {
                scores.Add(i);
                lengths.Add(10 + 2 * (i % 2));
                decoy.Add(false);
                if (i < 60)
                {
                    scores.Add(i * 0.7);
                    lengths.Add(10 + 2 * (i % 2));
                    decoy.Add(true);
                }
            }
            double[] pep = AndromedaEnhancement.CalcPeps(scores.ToArray(), lengths.ToArray(), decoy.ToArray());
            for (int l = 10; l <= 12; l += 2)
            {
                // Within each length, indices are sorted by score, and PEP must never rise as
                // score rises.
                int[] o = Enumerable.Range(0, pep.Length).Where(i => lengths[i] == l).OrderBy(i => scores[i]).ToArray();
                for (int j = 1; j < o.Length; j++)
                {
                    Assert.True(pep[o[j]] <= pep[o[j - 1]]);
                }
            }
            // Score 10 lies among the decoys and 190 far above them. IndexOf finds the target,
            // since no decoy scores exactly 10.
            Assert.True(pep[scores.IndexOf(10)] > 0.3);
            Assert.True(pep[scores.IndexOf(190)] < 0.01);
        }

        [Fact]
        public void MsmsDataReadsBackBufferedSpectraByScanNumber()
        {
            string bin = Path.GetTempFileName(), ind = Path.GetTempFileName();
            var buffer = new SpecBuffer();
            buffer.Add(new MsmsSpectrum(new[] {200.1, 300.2}, new[] {5f, 7f}, new[] {1, 2}, "", ""), "FTMS", "HCD");
            buffer.Add(new MsmsSpectrum(new[] {150.0}, new[] {3f}, new[] {0}, "", ""), "ITMS", "CID");
            var positions = new List<long>();
            using (var w = new BinaryWriter(File.Create(bin)))
            {
                buffer.Flush(w, positions);
            }
            // Scan numbers pair with the spectra in buffer order: 42 with the first (2 peaks, HCD)
            // and 17 with the second. This instance is disposed at once; the next constructor
            // reopens the same two files.
            new MsmsData(bin, ind, positions.ToArray(), new[] {42, 17}).Dispose();
            var data = new MsmsData(bin, ind);
            MsmsSpectrum s = data.GetSpectrumFromScanNumber(17);
            Assert.Equal(new[] {150.0}, s.masses);
            Assert.Equal("ITMS", s.massAnalyzer);
            Assert.Equal(2, data.GetSpectrumPeakCountFromScanNumber(42));
            // A scan number not in the list gives null.
            Assert.Null(data.GetSpectrumFromScanNumber(5));
            // InitReader comes before Next, which then returns the spectra in buffer order.
            data.InitReader();
            Assert.Equal("HCD", data.Next().fragType);
            Assert.Equal(new[] {42, 17}, data.ScanNumbers);
            data.Dispose();
        }

        [Fact]
        public void ProteinGroupRazorsAndScoreSurviveFile()
        {
            var g = new TmpProteinGroup(new[] {"P1", "P2"}, new[] {"AAK", "CCK", "DDR"});
            g.SetRazorPeptide("AAK");
            g.SetRazorPeptide("CCK");
            // A repeated razor peptide is counted once, so the count stays at 2.
            g.SetRazorPeptide("AAK");
            var stream = new MemoryStream();
            g.Write(new BinaryWriter(stream));
            stream.Position = 0;
            var h = new TmpProteinGroup(new BinaryReader(stream));
            Assert.Equal(2, h.CountRazors);
            Assert.Equal(new[] {"P1", "P2"}, h.ProteinIds);
            // Sequences without a score count zero.
            Assert.Equal(150, h.GetScore(new Dictionary<string, double> {{"AAK", 100}, {"DDR", 50}, {"EEK", 7}}));
        }
    }
}
