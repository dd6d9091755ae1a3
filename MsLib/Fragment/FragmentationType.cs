/*
 * Defines the fragmentation methods as a fixed set of singleton objects, each with an index, a
 * name and display-symbol settings. Subclasses compute query fragment masses through
 * GetQueryMasses, and GetQueryMassesNoAnnot reuses it when only the masses and their count are
 * needed. Static helpers convert between a name, a FragmentationTypeEnum value and the matching
 * singleton.
 */
using System;
using System.Drawing;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Symbol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment
{
    public abstract class FragmentationType
    {
        /// <summary>
        /// Each Index equals the instance's position in allTypes, so the index can be used directly
        /// to look up the array.
        /// </summary>
        public static readonly FragmentationType cid = new FragmentationTypeCid(0);
        public static readonly FragmentationType hcd = new FragmentationTypeHcd(1);
        public static readonly FragmentationType etd = new FragmentationTypeEtd(2);
        public static readonly FragmentationType pqd = new FragmentationTypePqd(3);
        public static readonly FragmentationType ethcd = new FragmentationTypeEthcd(4);
        public static readonly FragmentationType etcid = new FragmentationTypeEtcid(5);
        public static readonly FragmentationType unknown = new FragmentationTypeUnknown(6);

        private static readonly FragmentationType[] allTypes = new[] {cid, hcd, etd, pqd, ethcd, etcid, unknown};

        /// <summary>
        /// Returns the shared array itself, so any change a caller makes to its elements is seen
        /// everywhere.
        /// </summary>
        public static FragmentationType[] AllTypes
        {
            get { return allTypes; }
        }

        public int Index { get; private set; }
        /// <summary>
        /// Display settings for identified and unidentified symbols. They are public setters on
        /// shared singletons, so changing one affects all users of that type.
        /// </summary>
        public bool SymbolVisibleIdentified { get; set; }
        public bool SymbolVisibleUnidentified { get; set; }
        public SymbolType SymbolTypeIdentified { get; set; }
        public SymbolType SymbolTypeUnidentified { get; set; }
        public Color SymbolColorIdentified { get; set; }
        public Color SymbolColorUnidentified { get; set; }
        public int SymbolSizeIdentified { get; set; }
        public int SymbolSizeUnidentified { get; set; }

        public abstract string Name { get; }
        /// <summary>
        /// Returns one query mass per fragment and gives out matching annotations and a dependent
        /// array. The flags choose which loss and charge variants to include.
        /// </summary>
        public abstract double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out PeakAnnotation[] annotation, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod);

        /// <summary>
        /// Computes the full annotated result, throws the annotations away and returns the mass
        /// count, so it costs as much as GetQueryMasses unless a subclass overrides it.
        /// </summary>
        public virtual int GetQueryMassesNoAnnot(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, int charge,
            out double[] masses, out int[] dependent, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            PeakAnnotation[] annotation;
            masses = GetQueryMasses(sequence, fixedMods, varMods, charge, out annotation, out dependent, includeNeutralLoss, secondLoss,
                higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod);
            return masses.Length;
        }

        /// <summary>
        /// Sets the shared display defaults: size 7, visible, magenta squares for identified and
        /// blue crosses for unidentified.
        /// </summary>
        protected FragmentationType(int index)
        {
            Index = index;
            SymbolSizeIdentified = 7;
            SymbolSizeUnidentified = 7;
            SymbolVisibleIdentified = true;
            SymbolVisibleUnidentified = true;
            SymbolColorIdentified = Color.Magenta;
            SymbolColorUnidentified = Color.Blue;
            SymbolTypeIdentified = SymbolType.square;
            SymbolTypeUnidentified = SymbolType.cross;
        }

        /// <summary>
        /// Case-insensitive name lookup that returns the first match. Null gives null, but an
        /// unmatched name throws.
        /// </summary>
        public static FragmentationType FromName(string fragName)
        {
            if (fragName == null)
            {
                return null;
            }
            foreach (FragmentationType t in AllTypes.Where(t => t.Name.ToLower().Equals(fragName.ToLower())))
            {
                return t;
            }
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// The enum order (cid, etd, hcd…) differs from the Index order (cid, hcd, etd…), so an
        /// enum value cast to int is not an Index.
        /// </summary>
        public static FragmentationType FromEnum(FragmentationTypeEnum e)
        {
            switch (e)
            {
                case FragmentationTypeEnum.cid:
                    return cid;
                case FragmentationTypeEnum.etd:
                    return etd;
                case FragmentationTypeEnum.hcd:
                    return hcd;
                case FragmentationTypeEnum.pqd:
                    return pqd;
                case FragmentationTypeEnum.ethcd:
                    return ethcd;
                case FragmentationTypeEnum.etcid:
                    return etcid;
                case FragmentationTypeEnum.unknown:
                    return unknown;
                default:
                    throw new Exception("Never get here.");
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public static FragmentationTypeEnum ToEnum(FragmentationType fragType)
        {
            // Matches on the upper-cased Name, so it only covers the seven listed names; any other
            // name throws, and a null argument throws before the switch.
            switch (fragType.Name.ToUpper())
            {
                case "CID":
                    return FragmentationTypeEnum.cid;
                case "ETD":
                    return FragmentationTypeEnum.etd;
                case "HCD":
                    return FragmentationTypeEnum.hcd;
                case "PQD":
                    return FragmentationTypeEnum.pqd;
                case "ETHCD":
                    return FragmentationTypeEnum.ethcd;
                case "ETCID":
                    return FragmentationTypeEnum.etcid;
                case "UNKNOWN":
                    return FragmentationTypeEnum.unknown;
                default:
                    throw new Exception("Never get here.");
            }
        }
    }
}

namespace MsLib.Fragment
{
    /// <summary>
    /// The member order here sets the integer values, which differ from the Index values of the
    /// singletons for etd and hcd.
    /// </summary>
    public enum FragmentationTypeEnum
    {
        cid,
        etd,
        hcd,
        pqd,
        ethcd,
        etcid,
        unknown
    }

    public enum EtdSeriesType
    {
        Restricted,
        RestrictedPlusY,
        Complete,
        CompletePlusY,
        Unknown
    }
}
