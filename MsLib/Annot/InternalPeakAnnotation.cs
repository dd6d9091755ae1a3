/*
 * Labels an internal fragment with its residues and per-residue modifications; the given mass
 * becomes the m/z at charge 1.
 */
using System.Linq;
using BaseLib.Mol;
using MsLib.Data.Peptide;

namespace MsLib.Annot
{
    /// <summary>
    /// An internal fragment (b-type ion of an inner stretch of residues).
    /// </summary>
    public class InternalPeakAnnotation : PeakAnnotation
    {
        private readonly AminoAcid[] aas;
        private readonly Modification[] mods;
        private readonly bool modified;

        public InternalPeakAnnotation(AminoAcid[] aas, Modification[] mods, bool modified, double mass)
            : base(1, Molecule.ConvertToMz(mass, 1))
        {
            this.aas = aas;
            this.mods = mods;
            this.modified = modified;
        }

        public override string TypeName
        {
            get { return "Internal"; }
        }

        public override string ToString()
        {
            // mods is indexed in step with aas and must be at least as long; residues P, E, P with
            // a modification only on E print as [PE(abbr)P], abbr being that modification's
            // abbreviation.
            return "[" + string.Concat(aas.Select((a, i) => a.Letter + (mods[i] != null ? "(" + mods[i].Abbreviation + ")" : ""))) + "]";
        }

        public override string GetSequence(string peptideSeq)
        {
            return new string(AminoAcids.GetSingleLetters(aas));
        }

        public override bool ContainsModification(PeptideModificationState pms)
        {
            // Returns the flag fixed at construction; the state argument is not looked at.
            return modified;
        }
    }
}
