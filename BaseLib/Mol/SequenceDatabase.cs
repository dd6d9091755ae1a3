using System;
using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// A FASTA file of conf/databases.xml with the regular expression whose group 1 takes the
    /// identifier from a header line, and its taxonomy.
    /// </summary>
    public class SequenceDatabase
    {
        [XmlAttribute]
        public string Filename { get; set; }
        [XmlAttribute]
        public string SearchExpression { get; set; }
        [XmlAttribute]
        public string Source { get; set; }
        [XmlAttribute]
        public string Species { get; set; }
        [XmlAttribute]
        public string Taxid { get; set; }
        [XmlAttribute]
        public DateTime CreationDate { get; set; }
        [XmlAttribute]
        public DateTime ModifiedDate { get; set; }
        [XmlAttribute]
        public string User { get; set; }
        [XmlIgnore]
        public ushort Index { get; set; }
    }
}
