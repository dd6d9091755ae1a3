/*
 * Translates codons into amino acids using a fixed set of NCBI translation tables, each stored as
 * a 64-character string. A caller picks a GeneticCode from Codes, for example by the position of a
 * name in CodeNames, and asks it for the residue of a three-base codon. GetAa turns the codon into
 * an index into that string and returns the character found there. Instances are created only by
 * the static initializer, so Codes holds every table there is.
 */
namespace BaseLib.Genome
{
    /// <summary>
    /// The NCBI translation tables. <see cref="Codes"/> and <see cref="CodeNames"/> are in the same order.
    /// </summary>
    public class GeneticCode
    {
        /// <summary>
        /// The table numbers in the names skip values such as 7, 8 and 15, so a position in this
        /// array is not the NCBI number; for example, Codes[6] is table 9.
        /// </summary>
        public static readonly GeneticCode[] Codes = {
            new GeneticCode("1. Standard", "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("2. Vertebrate mitochondrial", "FFLLSSSSYY**CCWWLLLLPPPPHHQQRRRRIIMMTTTTNNKKSS**VVVVAAAADDEEGGGG"),
            new GeneticCode("3. Yeast mitochondrial", "FFLLSSSSYY**CCWWTTTTPPPPHHQQRRRRIIMMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("4. Mold, protozoan, coelenterate mitochondrial; Mycoplasma", "FFLLSSSSYY**CCWWLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("5. Invertebrate mitochondrial", "FFLLSSSSYY**CCWWLLLLPPPPHHQQRRRRIIMMTTTTNNKKSSSSVVVVAAAADDEEGGGG"),
            new GeneticCode("6. Ciliate, dasycladacean and Hexamita nuclear", "FFLLSSSSYYQQCC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("9. Echinoderm and flatworm mitochondrial", "FFLLSSSSYY**CCWWLLLLPPPPHHQQRRRRIIIMTTTTNNNKSSSSVVVVAAAADDEEGGGG"),
            new GeneticCode("10. Euplotid nuclear", "FFLLSSSSYY**CCCWLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("11. Bacterial, archaeal and plant plastid", "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("12. Alternative yeast nuclear", "FFLLSSSSYY**CC*WLLLSPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("13. Ascidian mitochondrial", "FFLLSSSSYY**CCWWLLLLPPPPHHQQRRRRIIMMTTTTNNKKSSGGVVVVAAAADDEEGGGG"),
            new GeneticCode("14. Alternative flatworm mitochondrial", "FFLLSSSSYYY*CCWWLLLLPPPPHHQQRRRRIIIMTTTTNNNKSSSSVVVVAAAADDEEGGGG"),
            new GeneticCode("16. Chlorophycean mitochondrial", "FFLLSSSSYY*LCC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("21. Trematode mitochondrial", "FFLLSSSSYY**CCWWLLLLPPPPHHQQRRRRIIMMTTTTNNNKSSSSVVVVAAAADDEEGGGG"),
            new GeneticCode("22. Scenedesmus obliquus mitochondrial", "FFLLSS*SYY*LCC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
            new GeneticCode("23. Thraustochytrium mitochondrial", "FF*LSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG")
        };

        /// <summary>
        /// This must stay below Codes because static initializers run in text order and this one
        /// reads Codes; each name keeps the index of its table.
        /// </summary>
        public static readonly string[] CodeNames = System.Array.ConvertAll(Codes, c => c.Name);

        /// <summary>
        /// Amino acids of the 64 codons in NCBI order (bases T, C, A, G; first base slowest), '*' = stop.
        /// </summary>
        private readonly string aas;

        private GeneticCode(string name, string aas)
        {
            Name = name;
            this.aas = aas;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The amino acid of a codon of the bases A, C, G, T; '*' for a stop codon.
        /// </summary>
        public char GetAa(string codon)
        {
            // This is a base-4 index with the first base weighted 16. ATG gives 16*2 + 4*0 + 3 =
            // 35, which is 'M' in the standard table. TGA gives 14, which is '*' in the standard
            // table but 'W' in table 2. Each base must be one of T, C, A, G in upper case.
            return aas[16 * BaseIndex(codon[0]) + 4 * BaseIndex(codon[1]) + BaseIndex(codon[2])];
        }

        private static int BaseIndex(char b)
        {
            return "TCAG".IndexOf(b);
        }
    }
}
