/*
 * Tests three unrelated input layers: nested parameter groups whose sub-parameters depend on the
 * current choice, FASTA and UniProt XML parsing from temp files, and codon reading and translation
 * on a DNA sequence. In the parameter test, lookup by name reaches only the sub-parameters of the
 * selected item or the true state, and Clone gives an independent copy. Parsers call back once per
 * entry, and the tests collect the entries into lists.
 */
using System.Collections.Generic;
using System.IO;
using BaseLib.Genome;
using BaseLib.Param;
using BaseLib.Parse.Uniprot;
using Utils.Parser.Misc;
using Xunit;

namespace BaseLib.Tests
{
    public class ParamParseTests
    {
        [Fact]
        public void SubParametersOfTheChosenItemAreReadBackByName()
        {
            // The General group holds one choice whose second item, RBF, carries a Gamma
            // sub-parameter.
            var parameters = new Parameters(new Parameter[] {
                new SingleChoiceWithSubParams("Kernel") {
                    Values = new[] { "Linear", "RBF" },
                    SubParams = new[] { new Parameters(), new Parameters(new DoubleParam("Gamma", 0.5)) }
                }
            }, "General");
            // Mods starts with index 2 selected, and Match hides its Window sub-parameter until it
            // is true.
            parameters.AddParameterGroup(new Parameter[] {
                new BoolWithSubParams("Match") { SubParamsTrue = new Parameters(new IntParam("Window", 3)) },
                new MultiChoiceParam("Mods", new[] { 2 }) { Values = new[] { "a", "b", "c" } }
            }, "Advanced", true);

            Assert.Equal(new[] { "General", "Advanced" }, parameters.GetAllGroupHeadings());
            SingleChoiceWithSubParams kernel = parameters.GetSingleChoiceWithSubParams("Kernel");
            // Choosing item 1 makes the RBF sub-parameters the active ones.
            kernel.Value = 1;
            kernel.GetSubParameters().GetDoubleParam("Gamma").Value = 0.1;
            // A fresh lookup from the top finds the 0.1 set through the kernel reference.
            Assert.Equal(0.1, parameters.GetSingleChoiceWithSubParams("Kernel").GetSubParameters().GetDoubleParam("Gamma").Value2);
            // Lookup by name also checks the type: Kernel is not an IntParam, and Window stays
            // hidden while Match is false.
            Assert.Null(parameters.GetIntParam("Kernel"));
            Assert.Null(parameters.GetIntParam("Window"));

            // Sub-group 1 is the Advanced group.
            BoolWithSubParams match = parameters.GetSubGroupAt(1).GetBoolWithSubParams("Match");
            Assert.Null(match.GetSubParameters().GetIntParam("Window"));
            match.Value = true;
            // Once Match is true, Window is reachable from the top with its default of 3.
            Assert.Equal(3, parameters.GetBoolWithSubParams("Match").GetSubParameters().GetIntParam("Window").Value2);

            MultiChoiceParam mods = parameters.GetMultiChoiceParam("Mods");
            mods.AddSelectedIndex(0);
            mods.AddSelectedIndex(2);
            // Selected values come in the order the indices were added, after the initial 2.
            Assert.Equal(new[] { "c", "a" }, mods.SelectedValues2);
            // IsModified compares against the initial selection {2}, so after Clear and re-adding
            // 2 it is false again.
            Assert.True(mods.IsModified);
            mods.Clear();
            mods.AddSelectedIndex(2);
            Assert.False(mods.IsModified);

            // The clone is deep: setting Gamma in the copy leaves the original at 0.1.
            var copy = (Parameters) parameters.Clone();
            copy.GetSingleChoiceWithSubParams("Kernel").GetSubParameters().GetDoubleParam("Gamma").Value = 9;
            Assert.Equal(0.1, kernel.GetSubParameters().GetDoubleParam("Gamma").Value);
        }

        [Fact]
        public void FastaHeadersLoseTheMarkAndSequenceLinesAreJoined()
        {
            string file = Path.GetTempFileName();
            // Text before the first '>' is ignored, and sequence lines are trimmed and joined,
            // with blank lines skipped.
            File.WriteAllText(file, "junk\n>sp|P1|A_HUMAN first OS=Homo sapiens\nMKV\n LLA \n\n>P2\nGG\n");
            var entries = new List<string>();
            // The callback receives the header without '>' and the joined sequence.
            new FastaParser(file, (h, s) => entries.Add(h + "=" + s)).Parse();
            File.Delete(file);
            Assert.Equal(new[] { "sp|P1|A_HUMAN first OS=Homo sapiens=MKVLLA", "P2=GG" }, entries);
        }

        [Fact]
        public void UniprotEntriesGiveNamesCrossReferencesAndFeatures()
        {
            string file = Path.GetTempFileName();
            // A minimal entry with two accessions, two protein names, a synonym and a primary gene
            // name, two organism names, two PDB references and two features.
            File.WriteAllText(file, @"<?xml version='1.0'?>
<uniprot xmlns='http://uniprot.org/uniprot'>
 <entry dataset='TrEMBL'>
  <accession>Q1</accession><accession>Q2</accession>
  <protein><recommendedName><fullName>Kinase A</fullName></recommendedName><alternativeName><fullName>KA</fullName></alternativeName></protein>
  <gene><name type='synonym'>X</name><name type='primary'>KINA</name></gene>
  <organism><name type='scientific'>Homo sapiens</name><name type='common'>Human</name></organism>
  <reference><citation><dbReference type='PubMed' id='1'/></citation></reference>
  <dbReference type='PDB' id='1ABC'/><dbReference type='PDB' id='2XYZ'/>
  <feature type='modified residue' description='Phosphoserine; by X'><location><position position='12'/></location></feature>
  <feature type='chain' description='Kinase A'><location><begin position='2'/><end position='300'/></location></feature>
  <sequence>MSK</sequence>
 </entry>
</uniprot>");
            var entries = new List<UniprotEntry>();
            // Parsing happens in the constructor, and each entry is passed to the callback before
            // it returns.
            new UniprotParser(file, file, false, entries.Add);
            File.Delete(file);

            UniprotEntry e = Assert.Single(entries);
            Assert.True(e.IsTrembl);
            Assert.Equal(new[] { "Q1", "Q2" }, e.Accessions);
            Assert.Equal(new[] { "Kinase A", "KA" }, e.ProteinNames);
            Assert.Equal("KINA", e.GeneName);
            // Only the scientific organism name is kept.
            Assert.Equal(new[] { "Homo sapiens" }, e.OrganismNames);
            Assert.Equal(new[] { "1ABC", "2XYZ" }, e.Get(DbReferenceType.pdb));
            UniprotFeature mod = Assert.Single(e.GetFeatures(FeatureType.GetFeatureType("modified residue")));
            // A feature's text is begin,end,description, with the ';' in the description shown as
            // '|'.
            Assert.Equal("12,12,Phosphoserine| by X", mod.ToString());
            UniprotFeature chain = e.GetFeatures(FeatureType.GetFeatureType("chain"))[0];
            // Parsing a feature's string form restores its end position, 300.
            Assert.Equal("300", UniprotFeature.Parse(chain.Type, chain.ToString()).FeatureEnd);
            Assert.Empty(e.GetFeatures(FeatureType.GetFeatureType("helix")));
        }

        [Fact]
        public void CodonsOfBothStrandsTranslateWithTheChosenCode()
        {
            // Lower-case input is accepted, and 'n' is read as X.
            var seq = new DnaSequence("atgTGAnCC");
            GeneticCode standard = GeneticCode.Codes[0];
            Assert.Equal('M', standard.GetAa(seq.GetCodonAt(0)));
            Assert.Equal('*', standard.GetAa(seq.GetCodonAt(3)));
            // TGA is a stop in code 0 but tryptophan in code 1.
            Assert.Equal('W', GeneticCode.Codes[1].GetAa(seq.GetCodonAt(3)));
            Assert.Equal("TGA", seq.GetCodonAt(3));
            Assert.Equal("XCC", seq.GetCodonAt(6));
            // The complement codon at 8 reads bases 8, 7, 6 (C, C, n) and complements them to G,
            // G, X; at 5 it reads A, G, T and gives TCA.
            Assert.Equal("GGX", seq.GetComplementCodonAt(8));
            Assert.Equal("TCA", seq.GetComplementCodonAt(5));
            Assert.Equal('S', standard.GetAa("TCA"));
            Assert.Equal(GeneticCode.Codes.Length, GeneticCode.CodeNames.Length);
        }
    }
}
