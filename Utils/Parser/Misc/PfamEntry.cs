using System.Collections.Generic;

namespace Utils.Parser.Misc
{
    /// <summary>
    /// A Pfam family with its member sequences.
    /// </summary>
    public class PfamEntry
    {
        /// <summary>
        /// The Pfam accession, e.g. "PF00069.25".
        /// </summary>
        public string Identifier { get; internal set; }

        /// <summary>
        /// The short name, e.g. "Pkinase".
        /// </summary>
        public string Name { get; internal set; }
        public string Description { get; internal set; }

        /// <summary>
        /// One item "accession;start;end" per domain occurrence, the accession without version.
        /// </summary>
        public List<string> Uniprots { get; } = new List<string>();
    }
}
