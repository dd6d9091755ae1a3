using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// A marker ion of a modified residue; Mass is the monoisotopic mass of its composition.
    /// </summary>
    public class DiagnosticPeak
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string ShortName { get; set; }
        [XmlAttribute]
        public string Composition { get; set; }
        [XmlAttribute]
        public double Mass { get; set; }

        public DiagnosticPeak()
        {
        }

        public DiagnosticPeak(string name, string shortName, string composition, double mass)
        {
            Name = name;
            ShortName = shortName;
            Composition = composition;
            Mass = mass;
        }
    }
}
