using System;

namespace BaseLib.Parse.Uniprot
{
    /// <summary>
    /// A sequence feature of a UniProt entry; begin and end are 1-based residue positions as text
    /// ("" if unknown).
    /// </summary>
    [Serializable]
    public class UniprotFeature
    {
        public UniprotFeature(FeatureType type, string begin, string end, string description)
        {
            Type = type;
            FeatureBegin = begin;
            FeatureEnd = end;
            FeatureDescription = description;
        }

        public FeatureType Type { get; private set; }
        public string FeatureBegin { get; private set; }
        public string FeatureEnd { get; private set; }
        public string FeatureDescription { get; private set; }

        /// <summary>
        /// "begin,end,description" with ',' and ';' of the description replaced by '|', so that
        /// features can be listed separated by ';' and read back with <see cref="Parse"/>.
        /// </summary>
        public override string ToString()
        {
            return FeatureBegin + "," + FeatureEnd + "," + FeatureDescription.Replace(',', '|').Replace(';', '|');
        }

        public static UniprotFeature Parse(FeatureType type, string s)
        {
            string[] parts = s.Split(new[] { ',' }, 3);
            return new UniprotFeature(type, parts[0], parts[1], parts.Length > 2 ? parts[2] : "");
        }
    }
}
