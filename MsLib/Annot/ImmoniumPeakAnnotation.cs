/*
 * Labels an immonium peak at a caller-chosen charge, taking m/z, name and residue from the wrapped
 * ImmoniumIon.
 */
using MsLib.Data.Peptide;

namespace MsLib.Annot
{
    public class ImmoniumPeakAnnotation : PeakAnnotation
    {
        private readonly ImmoniumIon ion;

        public ImmoniumPeakAnnotation(ImmoniumIon ion, int charge)
            : base(charge, ion.Mz)
        {
            this.ion = ion;
        }

        public override string TypeName
        {
            get { return "Immonium"; }
        }

        public override string ToString()
        {
            return "IM " + ion.Name;
        }

        public override string GetSequence(string peptideSeq)
        {
            return ion.Aa.ToString();
        }

        /// <summary>
        /// Plain ions are named by one residue letter, so only multi-letter names such as PhS or
        /// OxM count as modified.
        /// </summary>
        public override bool ContainsModification(PeptideModificationState pms)
        {
            return ion.Name.Length > 1;
        }
    }
}
