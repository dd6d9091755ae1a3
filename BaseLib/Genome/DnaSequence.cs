using System.Text;

namespace BaseLib.Genome
{
    /// <summary>
    /// A nucleotide sequence; bases other than A, C, G, T (U counts as T) are stored as X.
    /// </summary>
    public class DnaSequence
    {
        private readonly char[] bases;

        public DnaSequence(string sequence)
        {
            bases = new char[sequence.Length];
            for (int i = 0; i < bases.Length; i++)
            {
                char c = char.ToUpperInvariant(sequence[i]);
                bases[i] = c == 'U' ? 'T' : c == 'A' || c == 'C' || c == 'G' || c == 'T' ? c : 'X';
            }
        }

        public int Length
        {
            get { return bases.Length; }
        }

        /// <summary>
        /// The forward codon of the bases at index, index + 1 and index + 2.
        /// </summary>
        public string GetCodonAt(int index)
        {
            return new string(bases, index, 3);
        }

        /// <summary>
        /// The codon read on the reverse strand: the complements of the bases at index, index - 1
        /// and index - 2.
        /// </summary>
        public string GetComplementCodonAt(int index)
        {
            var sb = new StringBuilder(3);
            for (int i = index; i > index - 3; i--)
            {
                sb.Append(Complement(bases[i]));
            }
            return sb.ToString();
        }

        private static char Complement(char b)
        {
            switch (b)
            {
                case 'A':
                    return 'T';
                case 'T':
                    return 'A';
                case 'C':
                    return 'G';
                case 'G':
                    return 'C';
                default:
                    return 'X';
            }
        }
    }
}
