/*
 * Holds the names and annotation arrays of one protein and stores them in binary form. The string
 * constructor takes protein and gene names from the FASTA header and starts every array empty,
 * with no features. The reader constructor and Write must handle the same fields in the same
 * order, so a change to one needs the same change to the other.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaseLib.Parse.Uniprot;
using BaseLib.Util;

namespace MsLib.Sequence
{
    /// <summary>
    /// Names and annotations of one protein. Protein and gene names come from a UniProt-style
    /// FASTA header: "sp|P12345|ABC_HUMAN Protein name OS=... GN=ABC ...".
    /// </summary>
    public class ProteinAnnotation
    {
        public ProteinAnnotation(string accession, string fastaHeader)
        {
            Accession = accession;
            FastaHeader = fastaHeader ?? "";
            // Everything after the first space; a header without a space gives an empty protein
            // name.
            string rest = FastaHeader.Contains(" ") ? FastaHeader.Substring(FastaHeader.IndexOf(' ') + 1) : "";
            // Cuts from the first " XX=" tag to the end: for "sp|P12345|ABC_HUMAN Protein name
            // OS=Homo GN=ABC", rest is "Protein name OS=Homo GN=ABC" and the name is "Protein
            // name".
            ProteinName = Regex.Replace(rest, " [A-Z]{2}=.*$", "").Trim();
            // Takes the non-space text after the first "GN=", which is "ABC" in that example; a
            // header with no such tag gives an empty gene name.
            Match gene = Regex.Match(FastaHeader, "GN=(\\S+)");
            GeneName = gene.Success ? gene.Groups[1].Value : "";
            // Empty arrays rather than null, so Write and HasKnownMods work on a fresh annotation.
            ModPosPsp = new int[0];
            ModTypesPsp = new string[0];
            PfamIds = new string[0];
            PfamNames = new string[0];
            PfamDescriptions = new string[0];
            PfamStart = new int[0];
            PfamEnd = new int[0];
            Pdbs = new string[0];
            Features = new Dictionary<FeatureType, List<UniprotFeature>>();
        }

        public ProteinAnnotation(BinaryReader reader)
        {
            Accession = reader.ReadString();
            FastaHeader = reader.ReadString();
            ProteinName = reader.ReadString();
            GeneName = reader.ReadString();
            ModPosPsp = reader.ReadInt32Array();
            ModTypesPsp = reader.ReadStringArray();
            PfamIds = reader.ReadStringArray();
            PfamNames = reader.ReadStringArray();
            PfamDescriptions = reader.ReadStringArray();
            PfamStart = reader.ReadInt32Array();
            PfamEnd = reader.ReadInt32Array();
            Pdbs = reader.ReadStringArray();
            Features = new Dictionary<FeatureType, List<UniprotFeature>>();
            // Features follow as a count, then for each type its UniProt name and its features as
            // strings, each parsed back with UniprotFeature.Parse.
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                FeatureType type = FeatureType.GetFeatureType(reader.ReadString());
                Features[type] = reader.ReadStringArray().Select(s => UniprotFeature.Parse(type, s)).ToList();
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Accession);
            writer.Write(FastaHeader);
            writer.Write(ProteinName);
            writer.Write(GeneName);
            FileUtils.Write(ModPosPsp, writer);
            FileUtils.Write(ModTypesPsp, writer);
            FileUtils.Write(PfamIds, writer);
            FileUtils.Write(PfamNames, writer);
            FileUtils.Write(PfamDescriptions, writer);
            FileUtils.Write(PfamStart, writer);
            FileUtils.Write(PfamEnd, writer);
            FileUtils.Write(Pdbs, writer);
            writer.Write(Features.Count);
            foreach (KeyValuePair<FeatureType, List<UniprotFeature>> f in Features)
            {
                writer.Write(f.Key.UniprotName);
                FileUtils.Write(f.Value.Select(x => x.ToString()).ToArray(), writer);
            }
        }

        public string Accession { get; private set; }
        public string FastaHeader { get; private set; }
        public string ProteinName { get; set; }
        public string GeneName { get; set; }
        public int[] ModPosPsp { get; set; }
        public string[] ModTypesPsp { get; set; }
        public string[] PfamIds { get; set; }
        public string[] PfamNames { get; set; }
        public string[] PfamDescriptions { get; set; }
        public int[] PfamStart { get; set; }
        public int[] PfamEnd { get; set; }
        public string[] Pdbs { get; set; }
        public Dictionary<FeatureType, List<UniprotFeature>> Features { get; set; }

        public bool HasProteinNames
        {
            get { return !string.IsNullOrEmpty(ProteinName); }
        }

        public bool HasGeneNames
        {
            get { return !string.IsNullOrEmpty(GeneName); }
        }

        public bool HasKnownMods
        {
            // Looks only at the positions array, not at ModTypesPsp.
            get { return ModPosPsp.Length > 0; }
        }
    }
}
