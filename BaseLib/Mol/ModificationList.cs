using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// Root of conf/modifications.xml.
    /// </summary>
    public class ModificationList
    {
        [XmlElement("Modification")]
        public Modification[] Modifications { get; set; }
    }
}
