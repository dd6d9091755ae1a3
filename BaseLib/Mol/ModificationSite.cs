using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// A residue a modification can sit on ('-' for any residue at a terminus), with its neutral
    /// losses and diagnostic peaks.
    /// </summary>
    public class ModificationSite
    {
        [XmlIgnore]
        public char Aa { get; set; }
        [XmlAttribute("Aa")]
        public string AaString
        {
            get { return "" + Aa; }
            set { Aa = value[0]; }
        }
        [XmlElement("NeutralLoss")]
        public NeutralLoss[] neutralloss_collection = new NeutralLoss[0];
        [XmlElement("DiagnosticPeak")]
        public DiagnosticPeak[] diagnostic_collection = new DiagnosticPeak[0];

        public bool HasNeutralLoss
        {
            get { return neutralloss_collection != null && neutralloss_collection.Length > 0; }
        }

        public bool HasDiagnosticPeak
        {
            get { return diagnostic_collection != null && diagnostic_collection.Length > 0; }
        }
    }
}
