namespace BaseLib.Mol
{
    /// <summary>
    /// A chemical element, or an isotopic label (Hx, Cx, Nx, Ox: a single heavy isotope of H, C, N, O)
    /// that compositions use like an element.
    /// </summary>
    public class ChemElement
    {
        public string Symbol { get; }
        public string Name { get; }
        public int Z { get; }
        public ChemElementType Type { get; }
        /// <summary>
        /// Mass of the most abundant isotope (for a label: of its isotope).
        /// </summary>
        public double MonoIsotopicMass { get; }
        public bool IsIsotopicLabel { get; }
        /// <summary>
        /// Isotope masses and abundances (summing to 1); a single isotope for labels and for elements
        /// whose other isotopes are not tabulated.
        /// </summary>
        internal double[] IsotopeMasses { get; }
        internal double[] IsotopeAbundances { get; }
        /// <summary>
        /// Symbol of the natural element that a label is an isotope of; the own symbol otherwise.
        /// </summary>
        internal string NaturalSymbol { get; }

        internal ChemElement(string symbol, string name, int z, ChemElementType type, double[] isotopeMasses,
            double[] isotopeAbundances, string naturalSymbol)
        {
            Symbol = symbol;
            Name = name;
            Z = z;
            Type = type;
            IsotopeMasses = isotopeMasses;
            IsotopeAbundances = isotopeAbundances;
            NaturalSymbol = naturalSymbol;
            IsIsotopicLabel = naturalSymbol != symbol;
            int maxInd = 0;
            for (int i = 1; i < isotopeAbundances.Length; i++)
            {
                if (isotopeAbundances[i] > isotopeAbundances[maxInd])
                {
                    maxInd = i;
                }
            }
            MonoIsotopicMass = isotopeMasses[maxInd];
        }
    }
}
