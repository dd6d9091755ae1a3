/*
 * Loads per-protein annotations from a tab-separated table into objects keyed by accession.
 * ReadMapping reads the header once, then splits the first cell of each row into accessions. It
 * builds one annotation through the private constructor only when an accession is wanted and not
 * yet mapped, so later rows never replace an earlier mapping. The constructor reads the fixed
 * columns 1 to 4 and treats every column from 5 on as a feature column, whose type comes from the
 * header text after ':'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Parse.Uniprot;
using BaseLib.Util;

namespace Utils.Parser.Misc
{
    /// <summary>
    /// The annotation of one protein as written by the UniProt annotation tool (dorleraAnnot.txt):
    /// tab-separated columns "Uniprot" (accessions joined by ';'), "Gene name", "Protein name",
    /// "Pfam" (domains "id,name,description,start,end" joined by ';'), "PDB" (ids joined by ';') and
    /// one column "UniprotFeature:type" per feature type (features joined by ';').
    /// </summary>
    public class MiniProteinAnnotation
    {
        public string GeneName { get; private set; }
        public string ProteinName { get; private set; }
        public string[] PfamIds { get; private set; }
        public string[] PfamNames { get; private set; }
        public string[] PfamDescriptions { get; private set; }
        public int[] PfamStart { get; private set; }
        public int[] PfamEnd { get; private set; }
        public string[] Pdbs { get; private set; }
        public Dictionary<FeatureType, List<UniprotFeature>> Features { get; private set; }

        /// <summary>
        /// The annotations of the given accessions found in the file (plain or .gz), by accession;
        /// all accessions of a line share one annotation.
        /// </summary>
        public static Dictionary<string, MiniProteinAnnotation> ReadMapping(string file, HashSet<string> accessions)
        {
            var result = new Dictionary<string, MiniProteinAnnotation>();
            using (StreamReader reader = FileUtils.GetReader(file))
            {
                // The first line must be the header, because its cells name the feature columns by
                // position.
                string[] header = reader.ReadLine().Split('\t');
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] cells = line.Split('\t');
                    // Built lazily, so a row with no wanted accession creates nothing and all
                    // wanted accessions of a row share one object.
                    MiniProteinAnnotation annot = null;
                    foreach (string acc in Split(cells[0]))
                    {
                        if (accessions.Contains(acc) && !result.ContainsKey(acc))
                        {
                            annot = annot ?? new MiniProteinAnnotation(header, cells);
                            result.Add(acc, annot);
                        }
                    }
                }
            }
            return result;
        }

        private MiniProteinAnnotation(IList<string> header, IList<string> cells)
        {
            GeneName = cells[1];
            ProteinName = cells[2];
            string[] domains = Split(cells[3]);
            PfamIds = new string[domains.Length];
            PfamNames = new string[domains.Length];
            PfamDescriptions = new string[domains.Length];
            PfamStart = new int[domains.Length];
            PfamEnd = new int[domains.Length];
            for (int i = 0; i < domains.Length; i++)
            {
                string[] f = domains[i].Split(',');
                PfamIds[i] = f[0];
                PfamNames[i] = f[1];
                PfamDescriptions[i] = f[2];
                // int.Parse throws on a non-numeric start or end, which aborts the whole read.
                PfamStart[i] = int.Parse(f[3]);
                PfamEnd[i] = int.Parse(f[4]);
            }
            Pdbs = Split(cells[4]);
            Features = new Dictionary<FeatureType, List<UniprotFeature>>();
            // Bounded by both lengths, so a row with fewer cells than the header just lacks the
            // trailing feature types.
            for (int i = 5; i < header.Count && i < cells.Count; i++)
            {
                // With no ':' IndexOf gives -1, and the whole header text is looked up; a null
                // type is skipped below.
                FeatureType type = FeatureType.GetFeatureType(header[i].Substring(header[i].IndexOf(':') + 1));
                string[] features = Split(cells[i]);
                if (type == null || features.Length == 0)
                {
                    continue;
                }
                Features.Add(type, new List<UniprotFeature>(Array.ConvertAll(features, s => UniprotFeature.Parse(type, s))));
            }
        }

        private static string[] Split(string s)
        {
            // Empty pieces are dropped, so an empty cell gives an empty array.
            return s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
