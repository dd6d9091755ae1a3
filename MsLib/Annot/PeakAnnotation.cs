using System;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Data.Peptide;

namespace MsLib.Annot
{
    /// <summary>
    /// Label of one theoretical fragment peak: its m/z at a charge, and what it is.
    /// </summary>
    public abstract class PeakAnnotation : ICloneable
    {
        private int charge = 1;
        private double mz = double.NaN;

        protected PeakAnnotation()
        {
        }

        protected PeakAnnotation(int charge, double mz)
        {
            this.charge = charge;
            this.mz = mz;
        }

        /// <summary>Reads what Write writes.</summary>
        protected PeakAnnotation(BinaryReader reader)
        {
            charge = reader.ReadInt32();
            mz = reader.ReadDouble();
        }

        public virtual void Write(BinaryWriter writer)
        {
            writer.Write(Charge);
            writer.Write(Mz);
        }

        /// <summary>Priority given by the spectrum viewer.</summary>
        public int Score { get; set; }

        public virtual int Charge
        {
            get { return charge; }
            set { charge = value; }
        }

        public virtual double Mz
        {
            get { return mz; }
            set { mz = value; }
        }

        public virtual double Mass
        {
            get { return Molecule.ConvertToMass(Mz, Charge); }
            set { Mz = Molecule.ConvertToMz(value, Charge); }
        }

        /// <summary>Number of neutral losses; 0 for an ion without losses.</summary>
        public virtual ushort NeutralLossLevel
        {
            get { return 0; }
        }

        public abstract string TypeName { get; }

        /// <summary>The ion series, or null for ions outside the series (immonium, internal, ...).</summary>
        public virtual IonType IonType
        {
            get { return null; }
        }

        /// <summary>Number of residues of a series ion.</summary>
        public virtual int Index
        {
            get { return 0; }
        }

        public bool IsNTerminal
        {
            get { return IonType != null && IonType.IsNTerminal; }
        }

        public bool IsCTerminal
        {
            get { return IonType != null && IonType.IsCTerminal; }
        }

        public virtual string ToString2(object arg)
        {
            return ToString();
        }

        /// <summary>The residues the ion consists of.</summary>
        public abstract string GetSequence(string peptideSeq);

        public abstract bool ContainsModification(PeptideModificationState pms);

        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>The same kind of ion (type, losses and charge, as ToString names them).</summary>
        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && obj.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        /// <summary>One plus the occurrences of the given residues in the ion's sequence.</summary>
        public virtual int GetProtonationSites(char[] aas, bool hasNTermModification, string peptideSequence, int parentCharge)
        {
            string subSeq = GetSequence(peptideSequence);
            return 1 + (subSeq == null ? 0 : aas.Sum(c => StringUtils.OccurenceCount(subSeq, c)));
        }

        protected string ChargeString
        {
            get { return Charge > 1 ? "(" + Charge + "+)" : ""; }
        }

        public static string[] ToStrings(PeakAnnotation[] annotations)
        {
            return annotations.Select(a => a.ToString()).ToArray();
        }
    }
}
