/*
 * Holds a fixed table of twenty amino acid residues and derives lookups from it: a string of their
 * one-letter codes, the same string without I, and a map from letter to residue mass. The letter
 * string doubles as an index into the table. FromLetter, ValidSequence and the mass map therefore
 * all depend on the table's order and on each letter appearing once. CalcMonoisotopicMass sums
 * residue masses from the map and adds one water.
 */
using System.Collections.Generic;

namespace BaseLib.Mol
{
    public static class AminoAcids
    {
        /// <summary>
        /// This is declared before the derived fields because static initializers run in text order
        /// and SingleLetterAas and AaMonoMasses read it. Entries are sorted by letter; B, J, O, U,
        /// X and Z have no entry.
        /// </summary>
        public static readonly AminoAcid[] aminoAcids =
        {
            new AminoAcid('A', "Ala", "Alanine", "C3H5NO", 0.0825, new[] {"GCT", "GCC", "GCA", "GCG"}, "nonpolar", 1.8),
            new AminoAcid('C', "Cys", "Cysteine", "C3H5NOS", 0.0137, new[] {"TGT", "TGC"}, "polar", 2.5),
            new AminoAcid('D', "Asp", "Aspartic acid", "C4H5NO3", 0.0545, new[] {"GAT", "GAC"}, "acidic", -3.5),
            new AminoAcid('E', "Glu", "Glutamic acid", "C5H7NO3", 0.0675, new[] {"GAA", "GAG"}, "acidic", -3.5),
            new AminoAcid('F', "Phe", "Phenylalanine", "C9H9NO", 0.0386, new[] {"TTT", "TTC"}, "nonpolar", 2.8),
            new AminoAcid('G', "Gly", "Glycine", "C2H3NO", 0.0707, new[] {"GGT", "GGC", "GGA", "GGG"}, "nonpolar", -0.4),
            new AminoAcid('H', "His", "Histidine", "C6H7N3O", 0.0227, new[] {"CAT", "CAC"}, "basic", -3.2),
            new AminoAcid('I', "Ile", "Isoleucine", "C6H11NO", 0.0596, new[] {"ATT", "ATC", "ATA"}, "nonpolar", 4.5),
            new AminoAcid('K', "Lys", "Lysine", "C6H12N2O", 0.0584, new[] {"AAA", "AAG"}, "basic", -3.9),
            new AminoAcid('L', "Leu", "Leucine", "C6H11NO", 0.0966, new[] {"TTA", "TTG", "CTT", "CTC", "CTA", "CTG"}, "nonpolar", 3.8),
            new AminoAcid('M', "Met", "Methionine", "C5H9NOS", 0.0242, new[] {"ATG"}, "nonpolar", 1.9),
            new AminoAcid('N', "Asn", "Asparagine", "C4H6N2O2", 0.0406, new[] {"AAT", "AAC"}, "polar", -3.5),
            new AminoAcid('P', "Pro", "Proline", "C5H7NO", 0.0470, new[] {"CCT", "CCC", "CCA", "CCG"}, "nonpolar", -1.6),
            new AminoAcid('Q', "Gln", "Glutamine", "C5H8N2O2", 0.0393, new[] {"CAA", "CAG"}, "polar", -3.5),
            new AminoAcid('R', "Arg", "Arginine", "C6H12N4O", 0.0553, new[] {"CGT", "CGC", "CGA", "CGG", "AGA", "AGG"}, "basic", -4.5),
            new AminoAcid('S', "Ser", "Serine", "C3H5NO2", 0.0656, new[] {"TCT", "TCC", "TCA", "TCG", "AGT", "AGC"}, "polar", -0.8),
            new AminoAcid('T', "Thr", "Threonine", "C4H7NO2", 0.0534, new[] {"ACT", "ACC", "ACA", "ACG"}, "polar", -0.7),
            new AminoAcid('V', "Val", "Valine", "C5H9NO", 0.0687, new[] {"GTT", "GTC", "GTA", "GTG"}, "nonpolar", 4.2),
            new AminoAcid('W', "Trp", "Tryptophan", "C11H10N2O", 0.0108, new[] {"TGG"}, "nonpolar", -0.9),
            new AminoAcid('Y', "Tyr", "Tyrosine", "C9H9NO2", 0.0292, new[] {"TAT", "TAC"}, "polar", -1.3)
        };

        /// <summary>
        /// The letters of <see cref="aminoAcids"/>, in that order.
        /// </summary>
        public static readonly string SingleLetterAas = new string(GetSingleLetters(aminoAcids));
        /// <summary>
        /// The letters without I, which has the mass of L.
        /// </summary>
        public static readonly string StandardSingleLetterAas = SingleLetterAas.Replace("I", "");
        /// <summary>
        /// Residue masses by letter.
        /// </summary>
        public static readonly Dictionary<char, double> AaMonoMasses = CreateMassMap();
        /// <summary>
        /// Added to a sum of residue masses plus H and a proton, this gives the b-type ion (m/z = residues + proton).
        /// </summary>
        public const double bIonMassOffset = -Molecule.massH;

        /// <summary>
        /// Dictionary.Add throws on a repeated letter, so a duplicate in the table makes type
        /// initialization fail.
        /// </summary>
        private static Dictionary<char, double> CreateMassMap()
        {
            var result = new Dictionary<char, double>();
            foreach (AminoAcid aa in aminoAcids)
            {
                result.Add(aa.Letter, aa.MonoIsotopicMass);
            }
            return result;
        }

        /// <summary>
        /// The lookup is case-sensitive; a letter not in the table gives IndexOf -1, and the array
        /// access then throws IndexOutOfRangeException.
        /// </summary>
        public static AminoAcid FromLetter(char letter)
        {
            return aminoAcids[SingleLetterAas.IndexOf(letter)];
        }

        /// <summary>
        /// The result keeps the input's order and length; the first unknown letter throws, as in
        /// FromLetter.
        /// </summary>
        public static AminoAcid[] FromLetters(char[] letters)
        {
            var result = new AminoAcid[letters.Length];
            for (int i = 0; i < letters.Length; i++)
            {
                result[i] = FromLetter(letters[i]);
            }
            return result;
        }

        /// <summary>
        /// This is an extension method, used at type initialization to build SingleLetterAas; an
        /// empty array gives an empty result.
        /// </summary>
        public static char[] GetSingleLetters(this AminoAcid[] aas)
        {
            var result = new char[aas.Length];
            for (int i = 0; i < aas.Length; i++)
            {
                result[i] = aas[i].Letter;
            }
            return result;
        }

        /// <summary>
        /// An empty sequence returns true; lower-case letters and any character outside the table
        /// return false.
        /// </summary>
        public static bool ValidSequence(string sequence)
        {
            foreach (char c in sequence)
            {
                if (SingleLetterAas.IndexOf(c) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Monoisotopic mass of the peptide: residues plus water.
        /// </summary>
        public static double CalcMonoisotopicMass(string sequence)
        {
            // Water is added once for the whole chain because residues exclude it. "GA" gives
            // massWater + AaMonoMasses['G'] + AaMonoMasses['A'], and "" gives massWater alone. An
            // unknown letter throws KeyNotFoundException.
            double result = Molecule.massWater;
            foreach (char c in sequence)
            {
                result += AaMonoMasses[c];
            }
            return result;
        }
    }
}
