/*
 * Covers the protein database pipeline end to end: reading FASTA, adding decoy proteins, digesting
 * them into peptides, computing fragment masses, placing variable modifications, and running a
 * full search on a synthetic peak list. Each test writes its inputs into a private temp folder,
 * builds a ProteinSet, PeptideSet or ModifiedPeptideSet from them, and checks the sequences or
 * masses that come back. Peptide and modified peptide sets are disposed before the test ends, and
 * the folder is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Fragment;
using MsLib.Search;
using Xunit;

namespace MsLib.Tests
{
    public class MsLibTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder and no
        /// files are shared between tests, including the two runs of the Theory.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "MsLibTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Trypsin/P cuts after each K and R, so this splits into ELVISLIVESK, PEPTIDER and
        /// GGGGGGGGK; with one missed cleavage it also gives ELVISLIVESKPEPTIDER and
        /// PEPTIDERGGGGGGGGK.
        /// </summary>
        private const string sequence = "ELVISLIVESKPEPTIDERGGGGGGGGK";

        public MsLibTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The delete is recursive because the tests leave protein sets, peptide files and
            // search output in the folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ProteinSetReadsFastaAddsDecoysAndDigests()
        {
            string fasta = Path.Combine(folder, "test.fasta");
            File.WriteAllText(fasta, ">sp|P1|TEST_HUMAN Test protein GN=TST\nELVISLIVESK\nPEPTIDERGGGGGGGGK\n");
            string psFolder = Path.Combine(folder, "ps");
            DecoyStrategy decoy = ProteinSet.GetDecoyStrategy(DecoyMode.Revert, "KR");
            using (ProteinSet ps = new ProteinSet(psFolder, new[] {fasta}, new[] {">.*\\|(.*)\\|"}, new[] {"9606"}, null, null, decoy, false, false))
            {
                // Two proteins: the target and the decoy that the Revert strategy adds.
                Assert.Equal(2, ps.Count);
            }
            List<string> peptides = new List<string>();
            // Opening with the folder alone reads back the set written above, so the asserts below
            // check what was saved, not what is in memory.
            using (ProteinSet ps = new ProteinSet(psFolder))
            {
                Protein target = ps.Get("P1");
                Protein reverse = ps.Get(ps.GetIndex("REV__P1"));
                Assert.Equal(sequence, target.Sequence);
                Assert.False(target.Decoy);
                Assert.True(reverse.Decoy);
                // The stored decoy must equal what the strategy makes from the target sequence.
                Assert.Equal(decoy.ProcessProtein(sequence), reverse.Sequence);
                // Lengths run from 7 to 30 with one missed cleavage. All five peptides traced at
                // the constant fit: the shortest, PEPTIDER, has 8 residues and the longest,
                // ELVISLIVESKPEPTIDER, has 19.
                target.Digest(EnzymeMode.Specific, 7, 30, 1, Tables.ToEnzymes(new[] {"Trypsin/P"}), (s, n, c, o) => peptides.Add(s));
                Assert.Equal(new[] {"ELVISLIVESK", "ELVISLIVESKPEPTIDER", "GGGGGGGGK", "PEPTIDER", "PEPTIDERGGGGGGGGK"}, peptides.OrderBy(s => s));
                reverse.Digest(EnzymeMode.Specific, 7, 30, 1, Tables.ToEnzymes(new[] {"Trypsin/P"}), (s, n, c, o) => peptides.Add(s));
            }
            PeptideSet set = ProteinSet.Digest(new[] {fasta}, decoy, false, false, new[] {"Trypsin/P"}, EnzymeMode.Specific, 1,
                Path.Combine(folder, "peptides"), 7, 30, new string[0], 2, folder, folder, false);
            string[] indexed = Enumerable.Range(0, (int)set.Count).Select(i => set.GetPeptide(i).Sequence).ToArray();
            set.Dispose();
            // The peptide set built straight from the FASTA must hold the distinct target and
            // decoy peptides from the two digests, each once.
            Assert.Equal(peptides.Distinct().OrderBy(s => s), indexed.OrderBy(s => s));
        }

        [Fact]
        public void RandomizeShufflesProteinAroundSpecialAas()
        {
            string fasta = Path.Combine(folder, "test.fasta");
            File.WriteAllText(fasta, ">sp|P1|TEST_HUMAN\n" + sequence + "\n");
            string[] decoys = new string[2];
            for (int i = 0; i < 2; i++)
            {
                using (ProteinSet ps = new ProteinSet(Path.Combine(folder, "ps" + i), new[] {fasta}, new[] {">.*\\|(.*)\\|"}, null, null, null,
                    ProteinSet.GetDecoyStrategy(DecoyMode.Randomize, "KR"), false, false))
                {
                    decoys[i] = ps.Get("REV__P1").Sequence;
                }
            }
            Assert.NotEqual(sequence, decoys[0]);
            // Same residues in a new order: sorting both sequences must give the same result.
            Assert.Equal(sequence.OrderBy(c => c), decoys[0].OrderBy(c => c));
            // K and R stay at their positions, so the decoy cleaves at the same places as the
            // target.
            Assert.Equal(sequence.Select(c => c == 'K' || c == 'R'), decoys[0].Select(c => c == 'K' || c == 'R'));
            Assert.Equal(decoys[0], decoys[1]);
        }

        [Fact]
        public void RewardReversesDecoyPeptidesAroundSpecialAas()
        {
            string fasta = Path.Combine(folder, "test.fasta");
            File.WriteAllText(fasta, ">sp|P1|TEST_HUMAN\n" + sequence + "\n");
            PeptideSet set = ProteinSet.Digest(new[] {fasta}, ProteinSet.GetDecoyStrategy(DecoyMode.Reward, "KR"), false, false, new[] {"Trypsin/P"},
                EnzymeMode.Specific, 1, Path.Combine(folder, "peptides"), 7, 30, new string[0], 2, folder, folder, false);
            // Protein 1 is the decoy of P1; GGGGGGGGK reversed around its K is itself.
            string[] decoys = Enumerable.Range(0, (int)set.Count).Select(i => set.GetPeptide(i)).Where(p => p.ProteinIndices.Contains(1))
                .Select(p => p.Sequence).ToArray();
            set.Dispose();
            // The single-cleavage decoys are the target peptides reversed before their last K or
            // R: PEPTIDER becomes EDITPEPR and ELVISLIVESK becomes SEVILSIVLEK.
            Assert.Equal(new[] {"EDITPEPR", "EDITPEPSEVKILSIVLER", "GGGGGGGGK", "GGGGGGGRGEDITPEPK", "SEVILSIVLEK"}, decoys.OrderBy(s => s));
        }

        [Fact]
        public void CidFragmentsOfPeptide()
        {
            PeakAnnotation[] annot;
            int[] dependent;
            // Expected values from residue masses plus a proton: b2 = P 97.05276 + E 129.04259 +
            // 1.00728 = 227.10263, and y1 = E 129.04259 + water 18.01056 + 1.00728 = 148.06043.
            double[] masses = FragmentSeriesCid.GetCidQueryMasses("PEPTIDE", new PeptideModificationState(7), new PeptideModificationState(7), 2,
                out annot, out dependent, false, false, false, true, false, true, new double[0], new char[0], null, null);
            Dictionary<string, double> byName = new Dictionary<string, double>();
            for (int i = 0; i < masses.Length; i++)
            {
                byName[annot[i].ToString()] = masses[i];
            }
            Assert.Equal(227.10263, byName["b2"], 4);
            Assert.Equal(148.06043, byName["y1"], 4);
            Assert.Equal(703.31448, byName["y6"], 4);
            // The y1 water loss must be exactly one water below y1, and its entry in dependent
            // must point back to the y1 peak.
            int loss = Array.FindIndex(annot, a => a.ToString() == "y1-H2O");
            Assert.Equal(byName["y1"] - Molecule.massWater, masses[loss], 6);
            Assert.Equal("y1", annot[dependent[loss]].ToString());
        }

        [Fact]
        public void VariableModificationFormsRespectMaxMods()
        {
            DatabasePeptide dp = new DatabasePeptide("PEPMMK", 0, false, false);
            dp.ApplyFixedModifications(0, 0, new Dictionary<char, double>(), dp.Sequence);
            Modification[] ox = {Tables.Modifications["Oxidation (M)"]};
            // PEPMMK has two methionines. With the limit set to 2 the forms collapse to three mass
            // offsets: none, one oxidation and two oxidations.
            double[] two = dp.ApplyVariableModifications(ox, new Modification[0][], false, null, 5, 2, new Dictionary<char, double>(), null, null)
                .Select(m => m.mass - dp.MonoisotopicMass).OrderBy(m => m).ToArray();
            Assert.Equal(new[] {0, ox[0].DeltaMass, 2 * ox[0].DeltaMass}, two, new DoubleComparer());
            // With the limit set to 1, only the unmodified form and the single-oxidation form
            // remain.
            Assert.Equal(2, dp.ApplyVariableModifications(ox, new Modification[0][], false, null, 5, 1, new Dictionary<char, double>(), null, null).Count);
            PeptideModificationState state = new PeptideModificationState(6);
            state.SetModificationAt(3, ox[0].Index);
            // The text form of a state must parse back to an equal state.
            Assert.Equal(state, new PeptideModificationState(state.ToString()));
        }

        [Fact]
        public void ZeroModificationCountKeepsThePlacementsOfTheOthers()
        {
            Modification[] mods = {Tables.Modifications["Acetyl (K)"], Tables.Modifications["Oxidation (M)"]};
            // Acetyl is asked for zero times and oxidation once. The two methionines give exactly
            // two placements, each carrying one non-label modification.
            PeptideModificationState[] states = AndromedaScorePositioning.ApplyVariableModificationsFixedNumbers("PEPMMK", mods, new[] {0, 1}, out bool incomplete, 100);
            Assert.Equal(2, states.Length);
            Assert.All(states, s => Assert.Equal(1, s.CountNonlabel));
        }

        [Fact]
        public void AdditionalModificationsStayWithTheirProteins()
        {
            string fasta = Path.Combine(folder, "test.fasta");
            // Each protein gets its own extra modification: oxidation only for P1, acetyl only for
            // P2.
            File.WriteAllText(fasta, ">P1 one\nPEPMIDERGGGGGGGGR\n>P2 two\nELVISLIVESKPEPTIDER\n");
            string[][] mods = {new[] {"Oxidation (M)"}, new[] {"Acetyl (K)"}};
            string[][] proteins = {new[] {"P1"}, new[] {"P2"}};
            ModifiedPeptideSet set = new PeptideListController(Path.Combine(folder, "plc")).GetModPeptideSet(folder, new[] {fasta},
                ProteinSet.GetDecoyStrategy(DecoyMode.Revert, "KR"), false, false, new[] {"Trypsin/P"}, EnzymeMode.Specific, 1, new string[0],
                new string[0], new string[0][], true, mods, proteins, 4600, 5, 7, 30, 1, folder, false);
            // PEPMIDER is P1's first tryptic peptide. Finding its oxidized mass within ±0.001
            // shows P1's modification was applied.
            double ox = AminoAcids.CalcMonoisotopicMass("PEPMIDER") + Tables.Modifications["Oxidation (M)"].DeltaMass;
            double ac = AminoAcids.CalcMonoisotopicMass("ELVISLIVESKPEPTIDER") + Tables.Modifications["Acetyl (K)"].DeltaMass;
            Assert.NotEmpty(set.GetPeptidesInRange(ox - 0.001, ox + 0.001));
            Assert.NotEmpty(set.GetPeptidesInRange(ac - 0.001, ac + 0.001));
            set.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SearchFileNamesTheSpectraPeptidesAsBestHits(bool externalCalculations)
        {
            string fasta = Path.Combine(folder, "db.fasta");
            File.WriteAllText(fasta, ">P1 one\nMKWVTFISLLLLFSSAYSRGVFRRDTHKSEIAHRFKDLGEEHFKGLVLIAFSQYLQQCPFDEHVK\n" +
                ">P2 two\nLVNELTEFAKTCVADESHAGCEKSLHTLFGDELCKVASLRETYGDMADCCEKQEPERNECFLSHK\n>P3 three\nMAMTSLQKAEDHLMSGTK\n");
            string[] peptides = {"LVNELTEFAK", "DLGEEHFK", "GLVLIAFSQYLQQCPFDEHVK", "AEDHLMSGTK"};
            Modification cam = Tables.Modifications["Carbamidomethyl (C)"], ox = Tables.Modifications["Oxidation (M)"];
            var apl = new System.Text.StringBuilder();
            int index = 0;
            // Every peptide here is a tryptic peptide of the database, so the search can find it.
            // The loop runs in order of unmodified mass, and each spectrum gets the next index.
            foreach (string pep in peptides.OrderBy(AminoAcids.CalcMonoisotopicMass))
            {
                var fixedMods = new PeptideModificationState(pep.Length);
                fixedMods.ApplyFixedModifications(new[] {cam}, pep, false, false);
                var varMods = new PeptideModificationState(pep.Length);
                if (pep.Contains("M"))
                {
                    varMods.SetModificationAt(pep.IndexOf('M'), ox.Index);
                }
                double[] masses = FragmentSeriesCid.GetCidQueryMasses(pep, fixedMods, varMods, 2, out PeakAnnotation[] _, out int[] _, false, false, false, false, false, false, new double[0], new char[0], null, null);
                // Neutral mass with fixed carbamidomethyl on C and one oxidation on M where
                // present. For charge 2 the m/z is (mass + 2 × proton) / 2, which is mass / 2 +
                // proton.
                double mass = AminoAcids.CalcMonoisotopicMass(pep) + fixedMods.GetDeltaMass() + varMods.GetDeltaMass();
                apl.AppendLine("peaklist start\nmz=" + (mass / 2 + Molecule.massProton) + "\nfragmentation=HCD\ncharge=2");
                apl.AppendLine("header=RawFile: test Index: " + index++ + " Precursor: 0 _multi_");
                foreach (double x in masses.OrderBy(x => x))
                {
                    // The peaks are the peptide's own theoretical fragments, each with intensity
                    // 1000, so the right peptide should score best.
                    apl.AppendLine(x + "\t1000");
                }
                apl.AppendLine("peaklist end\n");
            }
            string aplFile = Path.Combine(folder, "test.apl");
            File.WriteAllText(aplFile, apl.ToString());
            var param = new AndromedaParams(new[] {"Trypsin/P"}, EnzymeMode.Specific, 2, new[] {"Oxidation (M)"}, new[] {"Carbamidomethyl (C)"},
                new[] {fasta}, DecoyMode.Revert, false, false, "KR", 20, true, 256, false, new string[0][], new string[0][], 100, 4600, 5, false, 8, 25, 7)
            {
                FragType = "HCD", FragmentIonTol = 20, FragmentIonTolUnit = "ppm", Topx = 12
            };
            string search = Path.Combine(folder, "search");
            Directory.CreateDirectory(search);
            AndromedaAnalysis.SearchFile(search, param, aplFile, 0, false, externalCalculations);
            // The result file is read from the peak list's folder with the peak list's base name,
            // not from the search folder.
            string res = File.ReadAllText(Path.Combine(folder, "test.res"));
            foreach (string pep in peptides)
            {
                Assert.Contains(pep, res);
            }
        }

        /// <summary>
        /// Compares doubles within 1e-9. GetHashCode returns 0 for every value so that two values
        /// that count as equal can't land in different hash buckets.
        /// </summary>
        private class DoubleComparer : IEqualityComparer<double>
        {
            public bool Equals(double x, double y)
            {
                return Math.Abs(x - y) < 1e-9;
            }

            public int GetHashCode(double x)
            {
                return 0;
            }
        }
    }
}
