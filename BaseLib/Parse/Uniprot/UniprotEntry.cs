/*
 * Builds, from one entry element, a read-only view of the entry's accessions, protein, gene and
 * organism names, cross-references and sequence features. The constructor does all of the reading;
 * after that the object only answers lookups. Cross-reference ids are grouped by their lower-cased
 * type attribute. Features are grouped by FeatureType, and features with an unrecognised type or
 * no location are dropped. A lookup that finds nothing returns a new empty array or list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BaseLib.Parse.Uniprot
{
    /// <summary>
    /// The parts of one UniProt XML entry that the annotation uses.
    /// </summary>
    public class UniprotEntry
    {
        private readonly Dictionary<string, string[]> dbReferences = new Dictionary<string, string[]>();
        private readonly Dictionary<FeatureType, List<UniprotFeature>> features = new Dictionary<FeatureType, List<UniprotFeature>>();

        internal UniprotEntry(XElement entry)
        {
            // Child names are qualified with the entry's own namespace, so the lookups match
            // whatever namespace the file declares.
            XNamespace ns = entry.Name.Namespace;
            IsTrembl = (string) entry.Attribute("dataset") == "TrEMBL";
            Accessions = entry.Elements(ns + "accession").Select(e => e.Value).ToArray();
            XElement protein = entry.Element(ns + "protein");
            ProteinNames = protein == null ? new string[0]
                : protein.Descendants(ns + "fullName").Select(e => e.Value).ToArray();
            XElement gene = entry.Elements(ns + "gene").Elements(ns + "name")
                .FirstOrDefault(e => (string) e.Attribute("type") == "primary");
            GeneName = gene != null ? gene.Value : "";
            OrganismNames = entry.Elements(ns + "organism").Elements(ns + "name")
                .Where(e => (string) e.Attribute("type") == "scientific").Select(e => e.Value).ToArray();
            // Grouping makes each lower-cased type occur once, so Add cannot meet a duplicate key.
            // For example, two references typed "PDB" become the key "pdb" with both ids in
            // document order.
            foreach (var g in entry.Elements(ns + "dbReference").GroupBy(e => ((string) e.Attribute("type")).ToLowerInvariant()))
            {
                dbReferences.Add(g.Key, g.Select(e => (string) e.Attribute("id")).ToArray());
            }
            foreach (XElement f in entry.Elements(ns + "feature"))
            {
                FeatureType type = FeatureType.GetFeatureType((string) f.Attribute("type"));
                XElement loc = f.Element(ns + "location");
                // Features whose type maps to null, or that have no location element, are skipped
                // rather than stored with empty positions.
                if (type == null || loc == null)
                {
                    continue;
                }
                // A single-residue feature carries one position element, which serves as both
                // begin and end; for example, position 42 gives begin "42" and end "42". Otherwise
                // separate begin and end elements are read.
                XElement pos = loc.Element(ns + "position");
                string begin = Position(pos ?? loc.Element(ns + "begin"));
                string end = Position(pos ?? loc.Element(ns + "end"));
                if (!features.ContainsKey(type))
                {
                    features.Add(type, new List<UniprotFeature>());
                }
                features[type].Add(new UniprotFeature(type, begin, end, (string) f.Attribute("description") ?? ""));
            }
        }

        /// <summary>
        /// A missing element or a missing position attribute both give "", so unknown ends are
        /// empty text and never null.
        /// </summary>
        private static string Position(XElement e)
        {
            return e == null ? "" : (string) e.Attribute("position") ?? "";
        }

        public bool IsTrembl { get; private set; }
        public string[] Accessions { get; private set; }
        public string[] ProteinNames { get; private set; }

        /// <summary>
        /// The primary gene name, "" if there is none.
        /// </summary>
        public string GeneName { get; private set; }

        /// <summary>
        /// The scientific names of the source organism.
        /// </summary>
        public string[] OrganismNames { get; private set; }

        /// <summary>
        /// The identifiers of the entry's cross-references to the given database.
        /// </summary>
        public string[] Get(DbReferenceType type)
        {
            // The lookup key is the enum's ToString text, so a database is found only if that text
            // equals the lower-cased type attribute.
            return dbReferences.TryGetValue(type.ToString(), out string[] ids) ? ids : new string[0];
        }

        public List<UniprotFeature> GetFeatures(FeatureType type)
        {
            // When the type is present, the stored list itself is returned, so changing it changes
            // the entry. An absent type gives a fresh empty list.
            return features.TryGetValue(type, out List<UniprotFeature> list) ? list : new List<UniprotFeature>();
        }
    }
}
