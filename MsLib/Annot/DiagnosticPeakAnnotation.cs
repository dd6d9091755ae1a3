/*
 * Labels a marker-ion peak by residue letter and modification index, always at charge 1, and
 * stores itself in a binary stream after the base fields.
 */
using System.IO;
using BaseLib.Mol;
using MsLib.Data.Peptide;

namespace MsLib.Annot
{
    /// <summary>
    /// A diagnostic (marker) ion of the modification ModInd on the residue Aa.
    /// </summary>
    public class DiagnosticPeakAnnotation : PeakAnnotation
    {
        public DiagnosticPeakAnnotation(char aa, ushort modInd, double mz)
            : base(1, mz)
        {
            Aa = aa;
            ModInd = modInd;
        }

        /// <summary>
        /// Reads the residue and index in the same order Write emits them; changing one side alone
        /// breaks existing streams.
        /// </summary>
        public DiagnosticPeakAnnotation(BinaryReader reader)
            : base(reader)
        {
            Aa = reader.ReadChar();
            ModInd = reader.ReadUInt16();
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(Aa);
            writer.Write(ModInd);
        }

        public char Aa { get; private set; }
        public ushort ModInd { get; private set; }

        public override string TypeName
        {
            get { return "Diagnostic"; }
        }

        public override string ToString()
        {
            // ModInd must be a valid position in Tables.ModificationList for this text to be
            // built.
            return Aa + "(" + Tables.ModificationList[ModInd].Abbreviation + ")";
        }

        public override string GetSequence(string peptideSeq)
        {
            return Aa.ToString();
        }

        /// <summary>
        /// Answers true whatever modification state is passed.
        /// </summary>
        public override bool ContainsModification(PeptideModificationState pms)
        {
            return true;
        }
    }
}
