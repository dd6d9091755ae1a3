using System;
using MsLib.Annot.Ions;
using MsLib.Data.Peptide;

namespace MsLib.Annot
{
    /// <summary>
    /// A fragment ion series. Series are singly charged m/z values indexed by the number of
    /// residues (entry 0 unused); CalcMass converts to higher charges.
    /// </summary>
    public abstract class IonType
    {
        public static readonly IonType A = new AIon();
        public static readonly IonType B = new BIon();
        public static readonly IonType C = new CIon();
        public static readonly IonType X = new XIon();
        public static readonly IonType Y = new YIon();
        public static readonly IonType ZDot = new ZDotIon();
        public static readonly IonType ZPrime = new ZPrimeIon();
        public static readonly IonType Parent = new ParentIon();
        public static readonly IonType PX = new PXIon();
        public static readonly IonType[] AllTypes = {A, B, C, X, Y, ZDot, ZPrime, Parent, PX};

        protected abstract string Name { get; }
        protected abstract string Name2 { get; }
        public abstract bool IsNTerminal { get; }
        public abstract bool IsCTerminal { get; }

        protected abstract double[] GetSeries(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods,
            bool neutralLoss, out PeakAnnotation[] des);

        protected abstract double CalcMass(double mass, int charge);

        public static double[] GetSeries(IonType type, string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods,
            bool neutralLoss, out PeakAnnotation[] des)
        {
            return type.GetSeries(sequence, fixedMods, varMods, neutralLoss, out des);
        }

        /// <summary>m/z at the charge of a singly charged m/z value of this series.</summary>
        public static double CalcMass(IonType type, double mass, int charge)
        {
            return type.CalcMass(mass, charge);
        }

        /// <summary>Position in AllTypes of the instance of this class.</summary>
        public int TypeIndex
        {
            get { return Array.FindIndex(AllTypes, t => t.GetType() == GetType()); }
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType();
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
