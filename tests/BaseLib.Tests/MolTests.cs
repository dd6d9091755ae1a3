/*
 * Tests the molecule layer: masses and isotope patterns for a fixed peptide formula,
 * label-difference molecules convolved with a light pattern, and the modification and enzyme
 * tables loaded from configuration. The modification list is also sent through an XML round trip.
 * Each test builds its inputs inline or reads the shared static tables, so the tests do not depend
 * on run order. The round-trip temp file is deleted before the assertions run.
 */
using System;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using Xunit;

namespace BaseLib.Tests
{
    public class MolTests
    {
        [Fact]
        public void PeptideMassesAndIsotopePattern()
        {
            // PEPTIDE = C34H53N7O15, monoisotopic 799.35996.
            Assert.Equal(799.359964, AminoAcids.CalcMonoisotopicMass("PEPTIDE"), 5);
            var pep = new Molecule("C(34) H(53) N(7) O(15)");
            Assert.Equal(799.359964, pep.MonoIsotopicMass, 5);
            // The result holds two parallel arrays: d[0] holds peak masses starting at the
            // monoisotopic mass, and d[1] holds their weights, which sum to one.
            double[][] d = pep.GetIsotopeDistribution(0.2);
            Assert.Equal(1.0, d[1].Sum(), 4);
            Assert.Equal(799.359964, d[0][0], 5);
            // Adjacent peaks are spaced by about the 13C minus 12C mass difference, checked only
            // to two decimals.
            Assert.Equal(1.00336, d[0][1] - d[0][0], 2);
            // The second peak is about 40% of the first, most of it from the 34 carbons (34 ×
            // about 1.1% ≈ 0.37).
            Assert.InRange(d[1][1] / d[1][0], 0.40, 0.41);
            // The profile at charge 2 peaks at the monoisotopic m/z.
            double[][] s = pep.GetIsotopeSpectrum(30000, 2);
            // The tallest point of the charge-2 profile must lie within 0.002 of the monoisotopic
            // m/z.
            int max = Array.IndexOf(s[1], s[1].Max());
            Assert.InRange(s[0][max] - Molecule.ConvertToMz(pep.MonoIsotopicMass, 2), -0.002, 0.002);
            // An unknown element symbol makes parsing fail with FormatException.
            Assert.Throws<FormatException>(() => new Molecule("C2Q"));
        }

        [Fact]
        public void LabelDifferencesAndConvolution()
        {
            // Cx and Nx are the heavy isotopes, and the negative natural counts cancel the light
            // atoms, leaving only the shift: 6 × 1.00336 + 4 × 0.99704 ≈ 10.00827.
            var arg10 = new Molecule("Cx(6) Nx(4) C(-6) N(-4)");
            Assert.Equal(10.008269, arg10.MonoIsotopicMass, 5);
            // Mapping the heavy atoms back to natural ones cancels against the negative counts, so
            // nothing is left in the formula.
            Assert.Equal("", arg10.NaturalVersion.GetEmpiricalFormula(false));
            // Item1 keeps only the atoms the first molecule has in excess of the second, here the
            // four Nx; the natural N of the second molecule does not appear in it.
            Molecule diff = Molecule.GetDifferences(new Molecule("Cx6Nx4"), new Molecule("Cx6N")).Item1;
            Assert.Equal("Nx4", diff.GetEmpiricalFormula(false));
            double[][] light = new Molecule("C(34) H(53) N(7) O(15)").GetIsotopeDistribution(0.2);
            // The label's pattern here is a single peak, so convolving shifts every light peak by
            // four 15N masses and leaves the peak count and weights unchanged.
            double[][] heavy = Molecule.Convolute(light, diff.GetIsotopeDistribution(0.2), 0.2);
            Assert.Equal(light[0].Length, heavy[0].Length);
            Assert.Equal(light[0][0] + 4 * 15.0001088982, heavy[0][0], 6);
            Assert.Equal(light[1][2], heavy[1][2], 9);
            // Weights below the threshold are dropped.
            Assert.Equal(2, Molecule.Convolute(light, new[] {new[] {0.0}, new[] {1.0}}, 0.2, 0.2)[0].Length);
        }

        [Fact]
        public void ModificationsAndEnzymesFromConf()
        {
            // Modifications are looked up by name, and Index gives the same object's position in
            // ModificationList.
            Modification ox = Tables.Modifications["Oxidation (M)"];
            Assert.Equal(15.9949146, ox.DeltaMass, 6);
            Assert.Same(ox, Tables.ModificationList[ox.Index]);
            Assert.Equal('M', ox.GetAaAt(0));
            Assert.True(ox.IsInternal);
            Modification ac = Tables.Modifications["Acetyl (Protein N-term)"];
            Assert.True(ac.IsNterminal && ac.IsProteinTerminal);
            Modification ph = Tables.Modifications["Phospho (STY)"];
            Assert.True(ph.HasNeutralLoss());
            // The first neutral loss of the first phospho site has the composition of H3PO4,
            // 97.9769.
            Assert.Equal(97.976896, ChemElements.GetMassFromComposition(ph.Sites[0].neutralloss_collection[0].Composition), 5);
            Assert.True(Tables.Modifications["Lys8"].IsIsotopicLabel);
            Assert.Contains("Arg10", Tables.GetLabelModifications());
            Assert.DoesNotContain("Arg10", Tables.GetNonlabelModifications());
            Modification tmt = Tables.IsobaricLabelModifications["TMT6plex-Lys126"];
            Assert.Equal(229.162932, tmt.DeltaMass, 5);
            // Diagnostic masses are stored without charge, so the proton mass is added to get the
            // m/z of the 126 reporter.
            Assert.Equal(126.1277, tmt.Sites[0].diagnostic_collection[0].Mass + Molecule.massProton, 4); // reporter ion m/z
            Enzyme[] e = new[] {"Trypsin", "Trypsin/P", "AspN"}.ToEnzymes();
            // Cleaves takes the residue before and the residue after the cut. Trypsin cuts after K
            // or R except before P, while Trypsin/P also cuts before P.
            Assert.True(e[0].Cleaves('K', 'A'));
            Assert.False(e[0].Cleaves('K', 'P'));
            Assert.True(e[1].Cleaves('R', 'P'));
            Assert.False(e[0].Cleaves('A', 'K'));
            Assert.True(e[0].CleavesAnyCterm('K') && !e[0].CleavesAnyNterm('A') && !e[0].CleavesAnyCterm('D'));
            // AspN cuts before D, so D counts only on the N-terminal side of its cut.
            Assert.True(e[2].CleavesAnyNterm('D') && !e[2].CleavesAnyCterm('D'));
        }

        [Fact]
        public void ModificationListRoundTrip()
        {
            string file = Path.GetTempFileName();
            // The full configured list is written to a temp file and read back through
            // XmlSerialization.
            Modification[] mods = Tables.ReadModificationList().ToArray();
            XmlSerialization.SerializeObject(new ModificationList {Modifications = mods}, file);
            var read = (ModificationList) XmlSerialization.DeserializeObject(file, typeof(ModificationList));
            File.Delete(file);
            Assert.Equal(mods.Length, read.Modifications.Length);
            Modification ac = read.Modifications.First(m => m.Name == "Acetyl (Protein N-term)");
            Assert.Equal(ModificationPosition.ProteinNterm, ac.Position);
            Modification ph = read.Modifications.First(m => m.Name == "Phospho (STY)");
            // Composition strings are space-separated element(count) terms, with the count left
            // out when it is 1.
            Assert.Equal("H O(3) P", ph.Composition);
            Assert.Equal(new[] {'S', 'T', 'Y'}, ph.Sites.Select(s => s.Aa));
            Assert.Equal(ModificationType.IsobaricLabel, read.Modifications.First(m => m.Name == "TMT6plex-Nter131").ModificationType);
        }
    }
}
