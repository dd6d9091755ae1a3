/*
 * Maps UniProt feature type names to shared FeatureType objects created once in the static
 * constructor. Each object's Index is its position in allFeatureTypes, and ordering, equality and
 * hashing all use that index. The name dictionary serves lookups from parsed text.
 */
using System;
using System.Collections.Generic;

namespace BaseLib.Parse.Uniprot
{
    /// <summary>
    /// The sequence feature types of UniProt entries (the 'type' attribute of the feature element),
    /// one shared instance per type, ordered by name.
    /// </summary>
    [Serializable]
    public class FeatureType : IComparable<FeatureType>
    {
        public static readonly FeatureType[] allFeatureTypes;
        /// <summary>
        /// Initialized before the static constructor body runs, so the loop can fill it.
        /// </summary>
        private static readonly Dictionary<string, FeatureType> byName = new Dictionary<string, FeatureType>();

        static FeatureType()
        {
            string[] names = {
                "active site", "binding site", "calcium-binding region", "chain", "coiled-coil region",
                "compositionally biased region", "cross-link", "disulfide bond", "DNA-binding region", "domain",
                "glycosylation site", "helix", "initiator methionine", "intramembrane region",
                "lipid moiety-binding region", "metal ion-binding site", "modified residue", "mutagenesis site",
                "non-consecutive residues", "non-standard amino acid", "non-terminal residue",
                "nucleotide phosphate-binding region", "peptide", "propeptide", "region of interest", "repeat",
                "sequence conflict", "sequence variant", "short sequence motif", "signal peptide", "site",
                "splice variant", "strand", "topological domain", "transit peptide", "transmembrane region", "turn",
                "unsure residue", "zinc finger region"
            };
            // The position in this array becomes Index, so allFeatureTypes[t.Index] is t.
            allFeatureTypes = new FeatureType[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                allFeatureTypes[i] = new FeatureType(names[i], i);
                byName.Add(names[i], allFeatureTypes[i]);
            }
        }

        /// <summary>
        /// Private, so apart from copies made by deserialization, the only instances are the ones
        /// built by the static constructor.
        /// </summary>
        private FeatureType(string uniprotName, int index)
        {
            UniprotName = uniprotName;
            Index = index;
        }

        /// <summary>
        /// The name as written in UniProt XML, e.g. "modified residue".
        /// </summary>
        public string UniprotName { get; private set; }
        public int Index { get; private set; }

        /// <summary>
        /// The type of the given UniProt name, null for an unknown name.
        /// </summary>
        public static FeatureType GetFeatureType(string uniprotName)
        {
            // The lookup is exact and case-sensitive, so "Modified residue" gives null.
            return byName.TryGetValue(uniprotName, out FeatureType t) ? t : null;
        }

        public int CompareTo(FeatureType other)
        {
            // Sorts in the order of the names list, e.g. "active site" (0) before "chain" (3).
            return Index.CompareTo(other.Index);
        }

        public override bool Equals(object obj)
        {
            // Comparing indices lets a deserialized copy equal the shared instance of the same
            // type.
            return obj is FeatureType t && t.Index == Index;
        }

        public override int GetHashCode()
        {
            // The index is unique per type, so it serves directly as the hash.
            return Index;
        }

        public override string ToString()
        {
            return UniprotName;
        }
    }
}
