using System;
using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// An entry of a configuration table (modification, protease, cross-linker); Index is its position
    /// in the table.
    /// </summary>
    public abstract class StorableItem
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Description { get; set; }
        [XmlAttribute]
        public DateTime CreationDate { get; set; }
        [XmlAttribute]
        public DateTime ModifiedDate { get; set; }
        [XmlAttribute]
        public string User { get; set; }
        [XmlIgnore]
        public ushort Index { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
