/*
 * Describes one element offered to the formula search: its chemical identity from BaseLib.Mol, the
 * isotopic mass used in mass sums, the valence used for unsaturation, and the Min..Max count range
 * that is searched.
 */
using System.Linq;
using BaseLib.Mol;

namespace ObdaLio.Forms
{
    public class Element
    {
        private bool check;

        private ChemElement chemElement;
        private double iMass;
        private int valence;
        private int min;
        private int max;

        public bool Check { get => check; set => check = value; }
        private ChemElement ChemElement { get => chemElement; set => chemElement = value; }
        public double IsotopicMass { get => iMass; set => iMass = value; }
        public int Valence { get => valence; set => valence = value; }
        public int Min { get => min; set => min = value; }
        public int Max { get => max; set => max = value; }

        public string Symbol
        {
            // The getter returns "xXx" until a ChemElement is set.
            get { return ChemElement == null ? "xXx" : ChemElement.Symbol; }
            set
            {
                // Takes the first entry of ChemElements.Elements with this symbol and copies its
                // monoisotopic mass into IsotopicMass; when no entry matches, both stay unchanged.
                foreach (var e in ChemElements.Elements.Where(e => e.Symbol == value))
                {
                    ChemElement = e;
                    IsotopicMass = ChemElement.MonoIsotopicMass;
                    break;
                }
            }
        }

        public override string ToString()
        {
            return ChemElement.Symbol;
        }

        public Element(ChemElement chemElement)
        {
            Check = false;
            ChemElement = chemElement;
            IsotopicMass = chemElement.MonoIsotopicMass;
        }

        /// <summary>
        /// Min, Max and Valence default to 0 here, so object initializers must set them.
        /// </summary>
        public Element()
        {
            Check = false;
        }
    }
}
