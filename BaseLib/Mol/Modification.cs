/*
 * Holds one modification entry from modifications.xml and answers questions about it for the rest
 * of the library. The three enum properties are skipped by XmlSerializer; string proxy properties
 * carry them instead, reading with a case-insensitive Enum.Parse and writing by looking up the
 * enum's integer value in a name array. DeltaMass is computed from Composition on first read and
 * cached until Composition is set again. The terminal and internal flags are all derived from
 * Position. Two static helpers turn an array of modifications into names or into a
 * residue-to-Index map.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// A modification of conf/modifications.xml. DeltaMass is the monoisotopic mass of Composition.
    /// The enum members are written to the file by their canonical names.
    /// </summary>
    public class Modification : StorableItem
    {
        /// <summary>
        /// Indexed by the enum's integer value, so the order here must match the declaration order
        /// of ModificationPosition, e.g. AnyNterm (2) writes "AnyNterm"; the same holds for the
        /// next two arrays and their enums.
        /// </summary>
        private static readonly string[] positionNames =
            {"Anywhere", "AnyCterm", "AnyNterm", "ProteinCterm", "ProteinNterm", "NotCterm", "NotNterm", "NotTerm"};
        private static readonly string[] typeNames = {"Standard", "Label", "IsobaricLabel"};
        private static readonly string[] terminusNames = {"None", "Nterm", "Cterm"};
        private string composition;
        /// <summary>
        /// NaN means "not yet computed"; the Composition setter puts it back to NaN so a changed
        /// composition is never served a stale mass.
        /// </summary>
        private double deltaMass = double.NaN;

        [XmlAttribute]
        public string Composition
        {
            get { return composition; }
            set
            {
                composition = value;
                deltaMass = double.NaN;
            }
        }
        [XmlIgnore]
        public ModificationPosition Position { get; set; }
        [XmlIgnore]
        public ModificationType ModificationType { get; set; }
        [XmlIgnore]
        public NewTerminusType NewTerminusType { get; set; }
        [XmlAttribute("Position")]
        public string PositionString
        {
            get { return positionNames[(int) Position]; }
            // Reading ignores case, so "anynterm" gives AnyNterm; a name that matches no member
            // makes Enum.Parse throw and aborts deserialization.
            set { Position = (ModificationPosition) Enum.Parse(typeof(ModificationPosition), value, true); }
        }
        [XmlAttribute("Type")]
        public string TypeString
        {
            get { return typeNames[(int) ModificationType]; }
            set { ModificationType = (ModificationType) Enum.Parse(typeof(ModificationType), value, true); }
        }
        [XmlAttribute("NewTerminus")]
        public string NewTerminusString
        {
            get { return terminusNames[(int) NewTerminusType]; }
            set { NewTerminusType = (NewTerminusType) Enum.Parse(typeof(NewTerminusType), value, true); }
        }
        /// <summary>
        /// Isotope impurity corrections of a reporter channel, in percent, for the -2, -1, +1, +2 channels.
        /// </summary>
        [XmlAttribute]
        public double ReporterCorrectionM2 { get; set; }
        [XmlAttribute]
        public double ReporterCorrectionM1 { get; set; }
        [XmlAttribute]
        public double ReporterCorrectionP1 { get; set; }
        [XmlAttribute]
        public double ReporterCorrectionP2 { get; set; }
        [XmlElement("Site")]
        public ModificationSite[] Sites { get; set; } = new ModificationSite[0];

        [XmlIgnore]
        public double DeltaMass
        {
            get
            {
                if (double.IsNaN(deltaMass))
                {
                    // Computed once per composition; later reads return the cached value until
                    // Composition is assigned again.
                    deltaMass = ChemElements.GetMassFromComposition(composition);
                }
                return deltaMass;
            }
        }

        /// <summary>
        /// The first two letters of the name in lower case, as in modified sequences like "M(ox)".
        /// </summary>
        [XmlIgnore]
        public string Abbreviation
        {
            // Needs a Name of at least two characters, since Substring(0, 2) throws otherwise;
            // "Phospho" gives "ph".
            get { return Name.Substring(0, 2).ToLower(); }
        }

        [XmlIgnore]
        public int AaCount
        {
            get { return Sites.Length; }
        }

        public char GetAaAt(int i)
        {
            return Sites[i].Aa;
        }

        [XmlIgnore]
        public bool IsNterminal
        {
            // Both the any-peptide and the protein N-terminal positions count; NotNterm, NotCterm,
            // NotTerm and Anywhere are all internal by the next two properties.
            get { return Position == ModificationPosition.AnyNterm || Position == ModificationPosition.ProteinNterm; }
        }

        [XmlIgnore]
        public bool IsCterminal
        {
            get { return Position == ModificationPosition.AnyCterm || Position == ModificationPosition.ProteinCterm; }
        }

        [XmlIgnore]
        public bool IsInternal
        {
            get { return !IsNterminal && !IsCterminal; }
        }

        /// <summary>
        /// True for the N-terminal modifications (peptide or protein N-terminus, with or without residues).
        /// </summary>
        [XmlIgnore]
        public bool IsNterminalStep
        {
            get { return IsNterminal; }
        }

        [XmlIgnore]
        public bool IsCterminalStep
        {
            get { return IsCterminal; }
        }

        public bool HasAa(char aa)
        {
            // Linear scan; Sites is replaced by an empty array when read from file, so the loop
            // does not meet null there.
            foreach (ModificationSite site in Sites)
            {
                if (site.Aa == aa)
                {
                    return true;
                }
            }
            return false;
        }

        [XmlIgnore]
        public bool IsProteinTerminal
        {
            get { return Position == ModificationPosition.ProteinNterm || Position == ModificationPosition.ProteinCterm; }
        }

        /// <summary>
        /// True if the composition only exchanges atoms for heavy isotopes (e.g. SILAC labels).
        /// </summary>
        [XmlIgnore]
        public bool IsIsotopicLabel
        {
            get
            {
                // Parses the composition on every call; an unknown element symbol makes the
                // Molecule constructor throw FormatException.
                var m = new Molecule(composition);
                // Example: "Cx(6) C(-6)" gives a non-empty formula, but replacing Cx by its
                // natural C cancels to zero counts and an empty formula, so the result is true; a
                // composition that is empty already gives false.
                return m.GetEmpiricalFormula(false).Length > 0 && m.NaturalVersion.GetEmpiricalFormula(false).Length == 0;
            }
        }

        [XmlIgnore]
        public bool IsPhosphorylation
        {
            // Case-sensitive prefix test on the name.
            get { return Name.StartsWith("Phospho"); }
        }

        public bool HasNeutralLoss()
        {
            foreach (ModificationSite site in Sites)
            {
                if (site.HasNeutralLoss)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps each residue of the internal modifications to the modification's index.
        /// </summary>
        public static Dictionary<char, ushort> ToDictionary(Modification[] mods)
        {
            var result = new Dictionary<char, ushort>();
            foreach (Modification mod in mods)
            {
                // Terminal modifications are left out, so only residue-bound sites enter the map.
                if (!mod.IsInternal)
                {
                    continue;
                }
                foreach (ModificationSite site in mod.Sites)
                {
                    // The indexer overwrites, so when two internal modifications share a residue,
                    // the later one in the array wins, e.g. two entries on S leave the second
                    // one's Index.
                    result[site.Aa] = mod.Index;
                }
            }
            return result;
        }

        public static string[] ToStrings(Modification[] mods)
        {
            // Names come out in the same order as the input array.
            var result = new string[mods.Length];
            for (int i = 0; i < mods.Length; i++)
            {
                result[i] = mods[i].Name;
            }
            return result;
        }
    }
}
