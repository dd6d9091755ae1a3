using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// Root of conf/enzymes.xml.
    /// </summary>
    public class EnzymeList
    {
        [XmlElement("Enzyme")]
        public Enzyme[] Enzymes { get; set; }
    }
}
