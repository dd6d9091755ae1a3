/*
 * Holds a neutral loss of a modification site as XML attributes; the parameterless constructor
 * serves XmlSerializer, the other takes the short name first and leaves Composition null.
 */
using System.Xml.Serialization;

namespace BaseLib.Mol
{
    public class NeutralLoss
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string ShortName { get; set; }
        [XmlAttribute]
        public string Composition { get; set; }

        public NeutralLoss()
        {
        }

        public NeutralLoss(string shortName, string name)
        {
            ShortName = shortName;
            Name = name;
        }
    }
}
