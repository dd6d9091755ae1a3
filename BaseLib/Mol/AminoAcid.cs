namespace BaseLib.Mol
{
    /// <summary>
    /// An amino acid residue (the composition in a peptide chain, i.e. without water).
    /// </summary>
    public class AminoAcid : Molecule
    {
        public char Letter { get; }
        public string Abbreviation { get; }
        public string Name { get; }
        /// <summary>
        /// Frequency in proteins, as a fraction.
        /// </summary>
        public double Occurence { get; }
        public string[] Codons { get; }
        public string Type { get; }
        /// <summary>
        /// Kyte-Doolittle hydropathy.
        /// </summary>
        public double Gravy { get; }

        internal AminoAcid(char letter, string abbreviation, string name, string formula, double occurence,
            string[] codons, string type, double gravy) : base(formula)
        {
            Letter = letter;
            Abbreviation = abbreviation;
            Name = name;
            Occurence = occurence;
            Codons = codons;
            Type = type;
            Gravy = gravy;
        }
    }
}
