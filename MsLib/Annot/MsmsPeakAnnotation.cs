/*
 * Labels a peak of a fragment series by ion type, residue count and charge, and writes the type as
 * its position in IonType.AllTypes, so reading maps the byte back to the shared instance.
 */
using System.IO;
using MsLib.Data.Peptide;

namespace MsLib.Annot
{
    /// <summary>
    /// An ion of a series (b, y, c, ...) with Index residues, or the precursor.
    /// </summary>
    public class MsmsPeakAnnotation : PeakAnnotation
    {
        private readonly IonType ionType;
        private readonly int index;

        public MsmsPeakAnnotation(IonType ionType, int index, int charge, double mz)
            : base(charge, mz)
        {
            this.ionType = ionType;
            this.index = index;
        }

        public MsmsPeakAnnotation(BinaryReader reader)
            : base(reader)
        {
            ionType = IonType.AllTypes[reader.ReadByte()];
            index = reader.ReadInt32();
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((byte)ionType.TypeIndex);
            writer.Write(index);
        }

        public override IonType IonType
        {
            get { return ionType; }
        }

        public override int Index
        {
            get { return index; }
        }

        public override string TypeName
        {
            get { return ionType.ToString(); }
        }

        public override string ToString()
        {
            // Index is left out only for the precursor type: b3 at charge 1, y4(2+) at charge 2,
            // M(2+).
            return ionType + (ionType is Ions.ParentIon ? "" : index.ToString()) + ChargeString;
        }

        public override string GetSequence(string peptideSeq)
        {
            if (ionType.IsNTerminal)
            {
                // Index must not exceed the peptide length here or below, otherwise Substring
                // throws.
                return peptideSeq.Substring(0, index);
            }
            return ionType.IsCTerminal ? peptideSeq.Substring(peptideSeq.Length - index) : peptideSeq;
        }

        public override bool ContainsModification(PeptideModificationState pms)
        {
            int n = pms.Length;
            // Only the covered span is checked, and ushort.MaxValue marks an empty site; for a
            // 7-residue peptide, y3 scans positions 4 to 6 and the C-terminal site but not the
            // N-terminal one.
            int start = ionType.IsCTerminal ? n - index : 0;
            int end = ionType.IsNTerminal ? index : n;
            // && binds tighter than ||, so each terminal site counts only when the span reaches
            // that end.
            if (start == 0 && pms.NTermModification != ushort.MaxValue || end == n && pms.CTermModification != ushort.MaxValue)
            {
                return true;
            }
            for (int i = start; i < end; i++)
            {
                if (pms.GetModificationAt(i) != ushort.MaxValue)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
