/*
 * Labels a peak as an earlier annotation minus one more neutral loss, keeping a merged list of all
 * losses with counts. Questions of type, index and sequence go to the parent. The parent is
 * serialised inside this annotation through MsmsHitDependent, so a chain of losses round-trips as
 * nested records.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;

namespace MsLib.Annot
{
    /// <summary>
    /// An ion (Parent, possibly itself with losses) after one more neutral loss.
    /// </summary>
    public class LossPeakAnnotation : PeakAnnotation
    {
        private readonly List<NeutralLossLib> losses = new List<NeutralLossLib>();

        /// <summary>
        /// The loss mass is divided by the charge before it is subtracted from the m/z: a parent at
        /// 500 with charge 2 and a loss of 18 gives 491.
        /// </summary>
        public LossPeakAnnotation(PeakAnnotation parent, NeutralLossLib loss)
            : base(parent.Charge, parent.Mz - loss.Mass / parent.Charge)
        {
            Parent = parent;
            LossPeakAnnotation lp = parent as LossPeakAnnotation;
            if (lp != null)
            {
                // The parent's losses are copied, so raising a count here leaves the parent's
                // entries unchanged.
                losses.AddRange(lp.losses.Select(l => l.Copy()));
            }
            // The same formula from the same cause merges into one entry with a higher count
            // instead of adding a second entry.
            NeutralLossLib same = losses.FirstOrDefault(l => l.Formula == loss.Formula && l.By == loss.By);
            if (same != null)
            {
                same.Count++;
            }
            else
            {
                losses.Add(loss);
            }
        }

        public LossPeakAnnotation(BinaryReader reader)
            : base(reader)
        {
            // The parent's type code precedes the parent's own record, matching the order Write
            // uses.
            Parent = MsmsHitDependent.ReadAnnotation(reader.ReadInt32(), reader);
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                // Mass is recomputed from the formula read back; only Count comes from the stream.
                losses.Add(new NeutralLossLib(reader.ReadString(), reader.ReadString()) {Count = reader.ReadInt32()});
            }
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(MsmsHitDependent.GetAnnotType(Parent));
            Parent.Write(writer);
            writer.Write(losses.Count);
            foreach (NeutralLossLib l in losses)
            {
                writer.Write(l.Formula);
                writer.Write(l.By);
                writer.Write(l.Count);
            }
        }

        public PeakAnnotation Parent { get; private set; }

        public IList<NeutralLossLib> NeutralLosses
        {
            get { return losses; }
        }

        public int NeutralLossCount
        {
            get { return losses.Sum(l => l.Count); }
        }

        public override ushort NeutralLossLevel
        {
            get { return (ushort)NeutralLossCount; }
        }

        public override IonType IonType
        {
            get { return Parent.IonType; }
        }

        public override int Index
        {
            get { return Parent.Index; }
        }

        public override string TypeName
        {
            get { return Parent.TypeName; }
        }

        public override string ToString()
        {
            string s = Parent.ToString();
            int p = s.IndexOf('(');
            // Text from the first parenthesis on, such as a charge suffix, is dropped; for a
            // parent that already carries losses, its loss part is dropped too, since this list
            // repeats them. Parent y5(2+) plus H2O gives y5-H2O(2+); adding the same H2O loss to
            // that gives y5-2H2O(2+).
            string root = p < 0 ? s : s.Substring(0, p);
            while (Parent is LossPeakAnnotation && root.Contains("-"))
            {
                root = root.Substring(0, root.IndexOf('-'));
            }
            return root + string.Concat(losses.Select(l => "-" + (l.Count > 1 ? l.Count + "" : "") + l.Formula)) + ChargeString;
        }

        public override string GetSequence(string peptideSeq)
        {
            return Parent.GetSequence(peptideSeq);
        }

        public override bool ContainsModification(PeptideModificationState pms)
        {
            return Parent.ContainsModification(pms);
        }
    }
}
