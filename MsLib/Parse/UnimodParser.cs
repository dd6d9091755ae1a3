/*
 * Reads a Unimod XML file with a forward-only XmlTextReader and turns each umod:mod element into a
 * UnimodEntry, which it passes to a callback. StartElement creates objects when a tag opens. Each
 * umod:element child adds an atom count to whichever composition is active. EndElement attaches
 * finished specificities, neutral losses and ignores, then hands the completed entry to the
 * handler. The parser's fields carry state between these calls, so nesting order matters: an entry
 * must be open when a specificity or ignore closes, and a specificity must be open when a neutral
 * loss closes. UnimodComposition splits signed atom counts into separate plus and minus formula
 * strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BaseLib.Mol;
using System;
using System.Xml;

namespace MsLib.Parse {
    public class UnimodComposition {
        /// <summary>
        /// Collects symbol-and-count pairs for negative counts, stored with the sign removed; plus
        /// collects the positive ones.
        /// </summary>
        private readonly StringBuilder minus = new StringBuilder();
        private readonly StringBuilder plus = new StringBuilder();
        /// <summary>
        /// Once set to true, this flag stays true, because nothing in the class resets it.
        /// </summary>
        private bool unknownAtom;

        /// <summary>
        /// Builds a new Molecule from the current formula text on each read, so a Molecule taken
        /// earlier does not reflect later Add calls.
        /// </summary>
        public Molecule DeltaPlus {
            get { return new Molecule(plus.ToString()); }
        }
        public Molecule DeltaMinus {
            get { return new Molecule(minus.ToString()); }
        }

        /// <summary>
        /// True once an atom not listed in Add was met, so the formulas are incomplete.
        /// </summary>
        public bool HasUnknownAtom {
            get { return unknownAtom; }
        }

        /// <summary>
        /// Isotope labels map to their element symbol with an "x" suffix, such as "13C" to "Cx". An
        /// atom not listed, such as a sugar unit, is not added and marks the composition unknown.
        /// </summary>
        public void Add(int n, string atom) {
            // Symbols are matched exactly and case-sensitively, so "h" or "c" count as unknown
            // atoms.
            switch (atom) {
                case "H":
                    AddSymbol("H", n);
                    break;
                case "2H":
                    AddSymbol("Hx", n);
                    break;
                case "C":
                    AddSymbol("C", n);
                    break;
                case "13C":
                    AddSymbol("Cx", n);
                    break;
                case "N":
                    AddSymbol("N", n);
                    break;
                case "15N":
                    AddSymbol("Nx", n);
                    break;
                case "O":
                    AddSymbol("O", n);
                    break;
                case "18O":
                    AddSymbol("Ox", n);
                    break;
                case "S":
                    AddSymbol("S", n);
                    break;
                case "P":
                    AddSymbol("P", n);
                    break;
                case "Na":
                    AddSymbol("Na", n);
                    break;
                case "Cl":
                    AddSymbol("Cl", n);
                    break;
                case "K":
                    AddSymbol("K", n);
                    break;
                case "F":
                    AddSymbol("F", n);
                    break;
                case "I":
                    AddSymbol("I", n);
                    break;
                case "Se":
                    AddSymbol("Se", n);
                    break;
                case "Br":
                    AddSymbol("Br", n);
                    break;
                case "Hg":
                    AddSymbol("Hg", n);
                    break;
                case "Cu":
                    AddSymbol("Cu", n);
                    break;
                case "Fe":
                    AddSymbol("Fe", n);
                    break;
                case "Mo":
                    AddSymbol("Mo", n);
                    break;
                // For an unrecognised atom the count n is discarded entirely, so the plus and
                // minus formulas silently lack it. Only the flag records the gap.
                default:
                    unknownAtom = true;
                    break;
            }
        }

        /// <summary>
        /// Sorts a signed count by sign. For example, Add(2, "H") appends "H2" to plus, and Add(-1,
        /// "O") appends "O1" to minus. A count of zero appends nothing.
        /// </summary>
        private void AddSymbol(string s, int n) {
            if (n > 0)
                plus.Append(s + n);
            else if (n < 0)
                minus.Append(s + (-n));
        }
    }

    /// <summary>
    /// Collects one modification's name, title, specificities grouped by spec_group, ignores, and
    /// the plus and minus molecules taken from its delta composition.
    /// </summary>
    public class UnimodEntry {
        private readonly string fullName;
        private readonly string title;
        private Molecule deltaMinus;
        private Molecule deltaPlus;
        private readonly List<UnimodIgnore> ignores = new List<UnimodIgnore>();
        private readonly Dictionary<int, List<UnimodSpecificity>> specificities = new Dictionary<int, List<UnimodSpecificity>>();

        public UnimodEntry(string fullName, string title) {
            this.fullName = fullName;
            this.title = title;
        }

        public Dictionary<int, List<UnimodSpecificity>> Specificities {
            get { return specificities; }
        }

        public string FullName {
            get { return fullName; }
        }
        public string Title {
            get { return title; }
        }

        /// <summary>
        /// Creates the list for a spec_group the first time that group appears. For example, two
        /// specificities with group 1 end up in one list of two, in the order they were added.
        /// </summary>
        public void AddSpecificity(UnimodSpecificity specificity) {
            if (!specificities.ContainsKey(specificity.SpecGroup))
                specificities.Add(specificity.SpecGroup, new List<UnimodSpecificity>());
            specificities[specificity.SpecGroup].Add(specificity);
        }

        public void AddIgnore(UnimodIgnore ignore) {
            ignores.Add(ignore);
        }

        /// <summary>
        /// Takes the Molecules as they stand at this moment, so any Add on the composition
        /// afterwards does not change the entry.
        /// </summary>
        public void SetComposition(UnimodComposition composition) {
            deltaPlus = composition.DeltaPlus;
            deltaMinus = composition.DeltaMinus;
        }
    }

    public class UnimodIgnore {
        public void SetComposition(UnimodComposition composition) {
        }
    }

    public class UnimodNeutralLoss {
        public void SetComposition(UnimodComposition composition) {
        }
    }

    /// <summary>
    /// Each field holds the object currently open in the XML and is set back to null when its
    /// element closes. That is how an umod:element is routed to the right composition.
    /// </summary>
    public class UnimodParser {
        private UnimodComposition deltaComposition;
        private UnimodEntry entry;
        private UnimodIgnore ignore;
        private UnimodComposition ignoreComposition;
        private bool inDelta;
        private UnimodNeutralLoss neutralLoss;
        private UnimodComposition neutralLossComposition;
        private UnimodSpecificity specificity;

        /// <summary>
        /// The whole file is parsed inside the constructor, so the handler runs for every accepted
        /// entry before the constructor returns.
        /// </summary>
        public UnimodParser(string filename, HandleUnimodEntry handle) {
            Parse(filename, handle);
        }

        private void Parse(string filename, HandleUnimodEntry handle) {
            Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            XmlTextReader reader = new XmlTextReader(new StreamReader(stream));
            // Setting the resolver to null stops the reader from fetching external resources such
            // as DTDs referenced by the file.
            reader.XmlResolver = null;
            while (reader.Read()) {
                switch (reader.NodeType) {
                    case XmlNodeType.Element:
                        // The name and the empty flag are read before the attribute loop, because
                        // MoveToAttribute moves the reader onto an attribute node, where Name
                        // would return the attribute's name.
                        var qName = reader.Name;
                        bool empty = reader.IsEmptyElement;
                        var attrs = new Dictionary<string, string>();
                        if (reader.HasAttributes) {
                            for (int i = 0; i < reader.AttributeCount; i++) {
                                reader.MoveToAttribute(i);
                                attrs.Add(reader.Name, reader.Value);
                            }
                        }
                        // A self-closing element yields no EndElement node, so its end-tag handling
                        // (e.g. attaching a specificity) runs here.
                        StartElement(qName, attrs);
                        if (empty)
                            EndElement(qName, handle);
                        break;
                    case XmlNodeType.EndElement:
                        EndElement(reader.Name, handle);
                        break;
                }
            }
        }

        /// <summary>
        /// Element names are compared exactly, prefix included, so a file that uses a different
        /// namespace prefix matches none of these branches.
        /// </summary>
        private void StartElement(IEquatable<string> qName, IDictionary<string, string> attrs) {
            if (qName.Equals("umod:mod")) {
                // Reading a missing attribute through the dictionary indexer throws
                // KeyNotFoundException and stops the parse.
                entry = new UnimodEntry(attrs["full_name"], attrs["title"]);
                deltaComposition = new UnimodComposition();
            } else if (qName.Equals("umod:specificity")) {
                specificity = new UnimodSpecificity(attrs["classification"],
                    attrs["hidden"], attrs["position"], attrs["site"], attrs["spec_group"]);
            } else if (qName.Equals("umod:NeutralLoss")) {
                neutralLoss = new UnimodNeutralLoss();
                neutralLossComposition = new UnimodComposition();
            } else if (qName.Equals("umod:Ignore")) {
                ignore = new UnimodIgnore();
                ignoreComposition = new UnimodComposition();
            } else if (qName.Equals("umod:delta")) {
                inDelta = true;
            } else if (qName.Equals("umod:element")) {
                // A delta has priority over an open ignore, which has priority over an open
                // neutral loss. An element outside all three is dropped, and a non-integer number
                // attribute makes int.Parse throw.
                if (inDelta)
                    deltaComposition.Add(int.Parse(attrs["number"]), attrs["symbol"]);
                else if (ignore != null)
                    ignoreComposition.Add(int.Parse(attrs["number"]), attrs["symbol"]);
                else if (neutralLoss != null)
                    neutralLossComposition.Add(int.Parse(attrs["number"]), attrs["symbol"]);
            }
        }

        private void EndElement(IEquatable<string> qName, HandleUnimodEntry handle) {
            if (qName.Equals("umod:mod")) {
                // The composition is set before the handler runs, so the handler sees a complete
                // entry. An entry whose delta has an unknown atom is skipped, and the parse goes on.
                if (!deltaComposition.HasUnknownAtom) {
                    entry.SetComposition(deltaComposition);
                    handle(entry);
                }
                deltaComposition = null;
                entry = null;
            } else if (qName.Equals("umod:specificity")) {
                // Requires an open umod:mod; the specificity is attached only now, after any
                // neutral losses nested inside it have already been added to it.
                entry.AddSpecificity(specificity);
                specificity = null;
            } else if (qName.Equals("umod:NeutralLoss")) {
                // The neutral loss is attached to the current specificity, so a umod:NeutralLoss
                // outside a umod:specificity leaves specificity null, and the call throws
                // NullReferenceException.
                neutralLoss.SetComposition(neutralLossComposition);
                neutralLossComposition = null;
                specificity.AddNeutralLoss(neutralLoss);
                neutralLoss = null;
            } else if (qName.Equals("umod:Ignore")) {
                ignore.SetComposition(ignoreComposition);
                ignoreComposition = null;
                entry.AddIgnore(ignore);
                ignore = null;
            } else if (qName.Equals("umod:delta"))
                inDelta = false;
        }
    }
}

namespace MsLib.Parse
{
    /// <summary>
    /// The parser calls this once for each umod:mod whose delta has only known atoms, in file
    /// order.
    /// </summary>
    public delegate void HandleUnimodEntry(UnimodEntry entry);

    /// <summary>
    /// Members get implicit values counting up from 0 in the order listed, so inserting or
    /// reordering members changes their numeric values.
    /// </summary>
    public enum UnimodSpecificityClassification
    {
        PostTranslational,
        Multiple,
        Artefact,
        ChemicalDerivative,
        IsotopicLabel,
        OtherGlycosylation,
        NLinkedGlycosylation,
        Other,
        PreTranslational,
        NonStandardResidue,
        CoTranslational,
        OLinkedGlycosylation,
        SynthPepProtectGp,
        AaSubstitution
    }
}
