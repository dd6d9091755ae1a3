using BaseLib.Mol;

namespace MsLib.Annot
{
    /// <summary>
    /// A neutral loss: its formula, what causes it (a residue letter, "N-term", ...) and how often
    /// it occurs on an annotation.
    /// </summary>
    public class NeutralLossLib
    {
        public NeutralLossLib(string formula, string by)
        {
            Formula = formula;
            By = by;
            Count = 1;
            Mass = Fragment.FragmentSeries.CompositionMass(formula);
        }

        /// <summary>Loss of a whole residue.</summary>
        public NeutralLossLib(AminoAcid aa)
        {
            Formula = aa.Abbreviation;
            By = aa.Letter.ToString();
            Count = 1;
            Mass = aa.MonoIsotopicMass;
        }

        public string Formula { get; private set; }
        public string By { get; private set; }
        public int Count { get; set; }
        public double Mass { get; private set; }

        internal NeutralLossLib Copy()
        {
            return (NeutralLossLib)MemberwiseClone();
        }
    }
}
