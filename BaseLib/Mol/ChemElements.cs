/*
 * Builds the element table once, at type initialization, by parsing the packed strings in data
 * into ChemElement objects, and indexes them by symbol. Atomic numbers come from the order of the
 * entries, not from the strings: each natural element increments a counter, and each label reuses
 * the number and symbol of the element just before it. ParseComposition walks composition text and
 * reports each symbol and count. DecodeComposition collects those into parallel arrays for a given
 * symbol dictionary, while GetMassFromComposition hands the text to Molecule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BaseLib.Mol
{
    /// <summary>
    /// The periodic table (Z 1 to 112) and the isotopic labels Hx, Cx, Nx, Ox (2H, 13C, 15N, 18O),
    /// each label listed after its element. Compositions are written as element symbols each followed
    /// by an optional count, plain or in parentheses, e.g. "H3C2NO" or "C(2) H(-1) Nx".
    /// </summary>
    public static class ChemElements
    {
        // Symbol|name|type|isotopes as mass:abundance. Type: N other non-metal, G rare gas, A alkali,
        // E alkaline earth, O other metal (metalloid), X halogen, P poor metal, T transition metal,
        // L lanthanide, C actinide. Elements with one isotope listed carry the mass of the most
        // abundant (or most stable) isotope only.
        private static readonly string[] data =
        {
            "H|Hydrogen|N|1.00782503207:0.999885 2.0141017778:0.000115", "Hx|Deuterium|N|2.0141017778:1",
            "He|Helium|G|4.00260325415:1", "Li|Lithium|A|6.015122795:0.0759 7.01600455:0.9241",
            "Be|Beryllium|E|9.0121822:1", "B|Boron|O|10.012937:0.199 11.0093054:0.801",
            "C|Carbon|N|12:0.9893 13.0033548378:0.0107", "Cx|Carbon 13|N|13.0033548378:1",
            "N|Nitrogen|N|14.0030740048:0.99636 15.0001088982:0.00364", "Nx|Nitrogen 15|N|15.0001088982:1",
            "O|Oxygen|N|15.99491461956:0.99757 16.9991317:0.00038 17.999161:0.00205", "Ox|Oxygen 18|N|17.999161:1",
            "F|Fluorine|X|18.99840322:1", "Ne|Neon|G|19.9924401754:0.9048 20.99384668:0.0027 21.991385114:0.0925",
            "Na|Sodium|A|22.9897692809:1", "Mg|Magnesium|E|23.9850417:0.7899 24.98583692:0.1 25.982592929:0.1101",
            "Al|Aluminium|P|26.98153863:1", "Si|Silicon|O|27.9769265325:0.92223 28.9764947:0.04685 29.97377017:0.03092",
            "P|Phosphorus|N|30.97376163:1",
            "S|Sulfur|N|31.972071:0.9499 32.97145876:0.0075 33.9678669:0.0425 35.96708076:0.0001",
            "Cl|Chlorine|X|34.96885268:0.7576 36.96590259:0.2424", "Ar|Argon|G|39.9623831225:1",
            "K|Potassium|A|38.96370668:0.932581 39.96399848:0.000117 40.96182576:0.067302",
            "Ca|Calcium|E|39.96259098:0.96941 41.95861801:0.00647 42.9587666:0.00135 43.9554818:0.02086 45.9536926:0.00004 47.952534:0.00187",
            "Sc|Scandium|T|44.9559119:1", "Ti|Titanium|T|47.9479463:1", "V|Vanadium|T|50.9439595:1",
            "Cr|Chromium|T|51.9405075:1", "Mn|Manganese|T|54.9380451:1",
            "Fe|Iron|T|53.9396105:0.05845 55.9349375:0.91754 56.935394:0.02119 57.9332756:0.00282",
            "Co|Cobalt|T|58.933195:1", "Ni|Nickel|T|57.9353429:0.680769 59.9307864:0.262231 60.931056:0.011399 61.9283451:0.036345 63.927966:0.009256",
            "Cu|Copper|T|62.9295975:0.6915 64.9277895:0.3085",
            "Zn|Zinc|T|63.9291422:0.48268 65.9260334:0.27975 66.9271273:0.04102 67.9248442:0.19024 69.9253193:0.00631",
            "Ga|Gallium|P|68.9255736:1", "Ge|Germanium|O|73.9211778:1", "As|Arsenic|O|74.9215965:1",
            "Se|Selenium|N|73.9224764:0.0089 75.9192136:0.0937 76.919914:0.0763 77.9173091:0.2377 79.9165213:0.4961 81.9166994:0.0873",
            "Br|Bromine|X|78.9183371:0.5069 80.9162906:0.4931", "Kr|Krypton|G|83.911507:1", "Rb|Rubidium|A|84.911789738:1",
            "Sr|Strontium|E|87.9056121:1", "Y|Yttrium|T|88.9058483:1", "Zr|Zirconium|T|89.9047044:1",
            "Nb|Niobium|T|92.9063781:1",
            "Mo|Molybdenum|T|91.906811:0.1453 93.9050883:0.0915 94.9058421:0.1584 95.9046795:0.1667 96.9060215:0.096 97.9054082:0.2439 99.907477:0.0982",
            "Tc|Technetium|T|97.907216:1", "Ru|Ruthenium|T|101.9043493:1", "Rh|Rhodium|T|102.905504:1",
            "Pd|Palladium|T|105.903486:1", "Ag|Silver|T|106.905097:1", "Cd|Cadmium|T|113.9033585:1",
            "In|Indium|P|114.903878:1", "Sn|Tin|P|119.9021947:1", "Sb|Antimony|O|120.9038157:1",
            "Te|Tellurium|O|129.9062244:1", "I|Iodine|X|126.904473:1", "Xe|Xenon|G|131.9041535:1",
            "Cs|Caesium|A|132.905451933:1", "Ba|Barium|E|137.9052472:1", "La|Lanthanum|L|138.9063533:1",
            "Ce|Cerium|L|139.9054387:1", "Pr|Praseodymium|L|140.9076528:1", "Nd|Neodymium|L|141.9077233:1",
            "Pm|Promethium|L|144.912749:1", "Sm|Samarium|L|151.9197324:1", "Eu|Europium|L|152.9212303:1",
            "Gd|Gadolinium|L|157.9241039:1", "Tb|Terbium|L|158.9253468:1", "Dy|Dysprosium|L|163.9291748:1",
            "Ho|Holmium|L|164.9303221:1", "Er|Erbium|L|165.9302931:1", "Tm|Thulium|L|168.9342133:1",
            "Yb|Ytterbium|L|173.9388621:1", "Lu|Lutetium|L|174.9407718:1", "Hf|Hafnium|T|179.94655:1",
            "Ta|Tantalum|T|180.9479958:1", "W|Tungsten|T|183.9509312:1", "Re|Rhenium|T|186.9557531:1",
            "Os|Osmium|T|191.9614807:1", "Ir|Iridium|T|192.9629264:1", "Pt|Platinum|T|194.9647911:1",
            "Au|Gold|T|196.9665687:1",
            "Hg|Mercury|T|195.965833:0.0015 197.966769:0.0997 198.968279:0.1687 199.968326:0.231 200.970302:0.1318 201.970643:0.2986 203.973493:0.0687",
            "Tl|Thallium|P|204.9744275:1", "Pb|Lead|P|207.9766521:1", "Bi|Bismuth|P|208.9803987:1",
            "Po|Polonium|P|208.9824304:1", "At|Astatine|X|209.987148:1", "Rn|Radon|G|222.0175777:1",
            "Fr|Francium|A|223.0197359:1", "Ra|Radium|E|226.0254098:1", "Ac|Actinium|C|227.0277521:1",
            "Th|Thorium|C|232.0380553:1", "Pa|Protactinium|C|231.035884:1", "U|Uranium|C|238.0507882:1",
            "Np|Neptunium|C|237.0481734:1", "Pu|Plutonium|C|244.064204:1", "Am|Americium|C|243.0613811:1",
            "Cm|Curium|C|247.070354:1", "Bk|Berkelium|C|247.070307:1", "Cf|Californium|C|251.079587:1",
            "Es|Einsteinium|C|252.08298:1", "Fm|Fermium|C|257.095105:1", "Md|Mendelevium|C|258.098431:1",
            "No|Nobelium|C|259.10103:1", "Lr|Lawrencium|C|262.10963:1", "Rf|Rutherfordium|T|267.12179:1",
            "Db|Dubnium|T|268.12545:1", "Sg|Seaborgium|T|271.13347:1", "Bh|Bohrium|T|272.13803:1",
            "Hs|Hassium|T|270.13465:1", "Mt|Meitnerium|T|276.15116:1", "Ds|Darmstadtium|T|281.16206:1",
            "Rg|Roentgenium|T|280.16447:1", "Cn|Copernicium|T|285.17411:1"
        };

        /// <summary>
        /// This must follow data and precede symbolToIndex, because static initializers run in text
        /// order and CreateIndex reads Elements.
        /// </summary>
        public static readonly ChemElement[] Elements = CreateElements();
        /// <summary>
        /// Maps each symbol, labels included, to its position in Elements; keys are case-sensitive.
        /// </summary>
        internal static readonly Dictionary<string, int> symbolToIndex = CreateIndex();

        private static ChemElement[] CreateElements()
        {
            // The position of each code letter equals the ChemElementType value it is cast to: N
            // is 0 (OtherNonMetal), G is 1 (RareGases), and so on up to C, which is 9
            // (ActiniodesMetal). A letter missing from this string gives -1, which is not a named
            // enum value.
            const string types = "NGAEOXPTLC";
            var result = new ChemElement[data.Length];
            // This counts natural elements only, so H gets 1, Hx keeps 1 and He gets 2; a label
            // placed first in data would get 0 and a null natural symbol.
            int z = 0;
            string natural = null;
            for (int i = 0; i < data.Length; i++)
            {
                string[] w = data[i].Split('|');
                // A label is recognised only by being two characters with a lower-case x second;
                // any other symbol starts a new element.
                bool label = w[0].Length == 2 && w[0][1] == 'x';
                if (!label)
                {
                    z++;
                    natural = w[0];
                }
                // Isotopes are separated by single spaces, and each is written as mass:abundance;
                // a double space yields an empty part, and double.Parse throws on it.
                string[] isos = w[3].Split(' ');
                var masses = new double[isos.Length];
                var abundances = new double[isos.Length];
                for (int j = 0; j < isos.Length; j++)
                {
                    string[] ma = isos[j].Split(':');
                    // Invariant culture keeps '.' as the decimal separator whatever the machine's
                    // locale.
                    masses[j] = double.Parse(ma[0], CultureInfo.InvariantCulture);
                    abundances[j] = double.Parse(ma[1], CultureInfo.InvariantCulture);
                }
                // For a label, the natural symbol is the last element seen; for example, Cx gets
                // C. ChemElement compares it with the label's own symbol to set IsIsotopicLabel,
                // and it takes the mass of the most abundant isotope.
                result[i] = new ChemElement(w[0], w[1], z, (ChemElementType) types.IndexOf(w[2][0]), masses, abundances,
                    label ? natural : w[0]);
            }
            return result;
        }

        private static Dictionary<string, int> CreateIndex()
        {
            var result = new Dictionary<string, int>();
            for (int i = 0; i < Elements.Length; i++)
            {
                // Add throws on a repeated symbol, so a duplicate in data makes type
                // initialization fail.
                result.Add(Elements[i].Symbol, i);
            }
            return result;
        }

        /// <summary>
        /// Monoisotopic mass of a composition such as "C(2) H(3) N O" or "H3PO4".
        /// </summary>
        public static double GetMassFromComposition(string composition)
        {
            // Builds a Molecule from the text only to read its MonoIsotopicMass.
            return new Molecule(composition).MonoIsotopicMass;
        }

        /// <summary>
        /// Splits a composition into parallel arrays of counts, symbols and monoisotopic masses, in the
        /// order the symbols first appear (repeated symbols are added up). Symbols are looked up in
        /// <paramref name="elements"/>; an unknown one throws.
        /// </summary>
        public static void DecodeComposition(string composition, Dictionary<string, ChemElement> elements, out int[] counts,
            out string[] symbols, out double[] masses)
        {
            // The three lists stay index-aligned: position k holds the count, symbol and mass of
            // the k-th distinct symbol.
            var c = new List<int>();
            var s = new List<string>();
            var m = new List<double>();
            ParseComposition(composition, (symbol, count) =>
            {
                // Membership is checked against the dictionary passed in, not against Elements, so
                // the caller decides which symbols are accepted.
                if (!elements.ContainsKey(symbol))
                {
                    throw new Exception("Unknown element " + symbol + " in composition " + composition);
                }
                // The linear search keeps first-appearance order and adds up repeats: "C2H3C"
                // gives counts [3, 3] and symbols [C, H].
                int ind = s.IndexOf(symbol);
                if (ind >= 0)
                {
                    c[ind] += count;
                    return;
                }
                c.Add(count);
                s.Add(symbol);
                // The mass is recorded only when a symbol first appears; a repeat changes only the
                // count.
                m.Add(elements[symbol].MonoIsotopicMass);
            });
            counts = c.ToArray();
            symbols = s.ToArray();
            masses = m.ToArray();
        }

        /// <summary>
        /// Calls <paramref name="add"/> for each symbol and count of the composition, in order. A symbol is
        /// an upper-case letter with the lower-case letters after it; the count is an optional signed
        /// integer, plain or in parentheses (missing means 1). Spaces between the parts are ignored.
        /// </summary>
        internal static void ParseComposition(string composition, Action<string, int> add)
        {
            // Null is treated as empty, so it produces no calls and DecodeComposition returns
            // empty arrays.
            string s = composition ?? "";
            int i = 0;
            while (true)
            {
                // White space is skipped only here, before a symbol, so "C (2)" reads C with count
                // 1 and then throws at the '('.
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                {
                    i++;
                }
                if (i == s.Length)
                {
                    return;
                }
                // Each part must start with an upper-case letter, so a leading digit, a stray ')'
                // or a lower-case symbol throws.
                if (!char.IsUpper(s[i]))
                {
                    throw new FormatException("Invalid composition: " + composition);
                }
                int start = i++;
                // The symbol takes every lower-case letter that follows it, so "Nx" and "Co" are
                // single symbols, while "CO" is C followed by O.
                while (i < s.Length && char.IsLower(s[i]))
                {
                    i++;
                }
                string symbol = s.Substring(start, i - start);
                // Parentheses are recognised only directly after the symbol.
                bool paren = i < s.Length && s[i] == '(';
                if (paren)
                {
                    i++;
                }
                int numStart = i;
                // Only a leading '-' is read as a sign; a '+' is not part of the count, so "C+1"
                // throws at the '+'.
                if (i < s.Length && s[i] == '-')
                {
                    i++;
                }
                while (i < s.Length && char.IsDigit(s[i]))
                {
                    i++;
                }
                string num = s.Substring(numStart, i - numStart);
                if (paren)
                {
                    // Inside parentheses the count is required and the ')' must follow it
                    // directly, so "C()" and "C(2" both throw.
                    if (i == s.Length || s[i] != ')' || num.Length == 0)
                    {
                        throw new FormatException("Invalid composition: " + composition);
                    }
                    i++;
                }
                // No digits means a count of 1: "C(2) H(-1) Nx" reports (C, 2), (H, -1), (Nx, 1).
                // int.Parse throws FormatException on a lone '-' and OverflowException on a count
                // beyond the Int32 range.
                add(symbol, num.Length == 0 ? 1 : int.Parse(num, CultureInfo.InvariantCulture));
            }
        }
    }
}
