/*
 * Represents a peptide identification: a sequence and charge with fixed and variable modification
 * states. Mass, m/z and score are worked out lazily and cached. Equality and hashing use the
 * sequence, the charge and both modification states, and a binary writer streams the hit out. Mass
 * comes from CalcPeptideMass on first read, Mz is built from Mass and Charge, and Score falls back
 * to the linked MsmsHit. The caches and the hash are filled once and are not reset when Sequence,
 * Charge or the modification states are assigned later.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.Psm;
using MsLib.Search;

namespace MsLib.Data.Peptide
{
    [Serializable]
    [XmlRoot(ElementName = "PeptideHit", IsNullable = false)]
    public class PeptideHit : IDisposable, ICloneable
    {
        [XmlAttribute("Sequence")]
        public string Sequence { get; set; }

        [XmlAttribute("Charge")]
        public int Charge { get; set; }

        [XmlElement("FixMods")]
        public PeptideModificationState FixMods { get; set; }

        [XmlElement("VarMods")]
        public PeptideModificationState VarMods { get; set; }

        [XmlIgnore]
        public IList<PeakAnnotation> RegularCandidates { get; set; }

        [XmlIgnore]
        public IList<PeakAnnotation> ExpertCandidates { get; set; }

        [XmlIgnore]
        public bool Visible { get; set; }

        [XmlIgnore]
        public MsmsHit MsmsHit { get; private set; }

        [XmlIgnore]
        public TimeSpan ExpertTime { get; set; }

        /// <summary>
        /// Zero means the hash has not been computed yet; GetHashCode fills it on first call.
        /// </summary>
        private int hash = 0;

        public object Clone()
        {
            // Only sequence, charge, both modification states and MsmsHit are carried over; cached
            // mass, m/z, score, candidates, protein arrays, peptideId and Evidence are left unset
            // in the clone, so mass and m/z are recomputed there.
            return new PeptideHit(Sequence, Charge) { FixMods = FixMods, VarMods = VarMods, MsmsHit = MsmsHit };
        }

        /// <summary>
        /// NaN marks a value not yet computed; the Mass, Mz and Score getters test for it before
        /// filling the cache.
        /// </summary>
        private double mass = double.NaN;
        private double mz = double.NaN;
        private float score = float.NaN;
        public int peptideId = 0;

        public string[] ProteinIDs { get; set; }
        public string[] ProteinNames { get; set; }
        public string[] Uniprots { get; set; }
        public string[] GeneNames { get; set; }

        /// <summary>
        /// Leaves Visible false and both modification states null until assigned.
        /// </summary>
        protected PeptideHit()
            : base()
        {
        }

        public PeptideHit(string sequence, int charge)
        {
            this.Visible = true;
            this.Sequence = sequence;
            this.Charge = charge;
            // Both states start empty and are sized by the sequence length.
            this.VarMods = new PeptideModificationState(sequence.Length);
            this.FixMods = new PeptideModificationState(sequence.Length);
        }

        public PeptideHit(string sequence, MsmsHit hit, string[] fixedModifications)
        {
            this.Visible = true;
            this.Sequence = sequence;
            this.MsmsHit = hit;
            // The charge is taken from the first entry of the hit's charge array.
            this.Charge = hit.ChargeArray[0];
            this.VarMods = hit.TrueModifications;
            // If the hit carries no modifications, an empty state sized to the sequence is used,
            // so VarMods is never null after this constructor.
            if (hit.TrueModifications == null)
                VarMods = new PeptideModificationState(sequence.Length);
            this.FixMods = hit.GetFixedAndLabelModifications(fixedModifications, sequence);
        }

        [XmlIgnore]
        public double Mass
        {
            get
            {
                // Computed once on first read; an explicit set replaces the cached value.
                if (double.IsNaN(mass))
                    mass = CalcPeptideMass();
                return mass;
            }
            set { mass = value; }
        }

        public bool HasCTermModification
        {
            get
            {
                // Across this class ushort.MaxValue means no modification, so a terminal
                // modification in either the variable or the fixed state counts.
                if (VarMods != null && VarMods.CTermModification != ushort.MaxValue)
                    return true;
                if (FixMods != null && FixMods.CTermModification != ushort.MaxValue)
                    return true;
                return false;
            }
        }

        public bool HasNTermModification
        {
            get
            {
                if (VarMods != null && VarMods.NTermModification != ushort.MaxValue)
                    return true;
                if (FixMods != null && FixMods.NTermModification != ushort.MaxValue)
                    return true;
                return false;
            }
        }

        [XmlIgnore]
        public double Mz
        {
            get
            {
                // Only filled when Mass is a number; otherwise Mz stays NaN.
                if (double.IsNaN(mz) && !double.IsNaN(Mass))
                    mz = Molecule.ConvertToMz(Mass, Charge);
                return mz;
            }
        }

        [XmlIgnore]
        public float Score
        {
            get
            {
                // A score set explicitly wins; otherwise it is copied from MsmsHit on first read,
                // and with no MsmsHit it stays NaN.
                if (float.IsNaN(score) && MsmsHit != null)
                    score = MsmsHit.Score;
                return score;
            }
            set { score = value; }
        }

        [XmlIgnore]
        public double IntenstiyCoverage { get; set; }

        [XmlIgnore]
        public AbstractEvidence Evidence { get; set; }

        public override string ToString()
        {
            // Reading Mz here can trigger the mass computation.
            return "mz: " + Math.Round(Mz, 4) + "; charge: " + Charge + "+";
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj is PeptideHit)
                return Equals(obj as PeptideHit);

            return false;
        }

        public bool Equals(PeptideHit obj)
        {
            // The argument must be non-null, and both hits need a sequence and both modification
            // states, or a NullReferenceException follows.
            if (!obj.Sequence.Equals(Sequence))
                return false;

            if (!obj.Charge.Equals(Charge))
                return false;

            // The cast makes the call go through the state type's Equals(object).
            if (!obj.VarMods.Equals((object)VarMods))
                return false;

            if (!obj.FixMods.Equals((object)FixMods))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Folds the four parts with factor 31 from a start of 0, so the first step is just the
            // sequence hash. If the final result is 0, it is recomputed on every call.
            if (hash == 0)
            {
                hash = 31 * hash + Sequence.GetHashCode();
                hash = 31 * hash + Charge.GetHashCode();
                hash = 31 * hash + VarMods.GetHashCode();
                hash = 31 * hash + FixMods.GetHashCode();
            }
            return hash;
        }

        private double CalcPeptideMass()
        {
            // Turns each modified residue slot into its Modification, skipping MaxValue slots.
            var mods = new List<Modification>();
            foreach (var m in FixMods.Modifications)
            {
                if (m != ushort.MaxValue)
                    mods.Add(Tables.ModificationList[m]);
            }

            // Only fixed modifications are turned into Modification objects here; variable ones
            // are passed as the state itself. The callee applies the fixed list per residue, so
            // fixed terminal modifications are added afterwards, as the static overload counts them.
            double result = AndromedaPeptide.CalcMonoisotopicMass(Sequence, VarMods, mods.ToArray());
            if (FixMods.NTermModification != ushort.MaxValue)
                result += Tables.ModificationList[FixMods.NTermModification].DeltaMass;
            if (FixMods.CTermModification != ushort.MaxValue)
                result += Tables.ModificationList[FixMods.CTermModification].DeltaMass;
            return result;
        }

        public void Write(System.IO.BinaryWriter writer)
        {
            // The layout is the sequence, then the mass (computed if needed), then a null flag for
            // MsmsHit and each candidate list. The flag is true when the item is absent. Each
            // present list follows as a count and its items. Charge and modification states are
            // not written, and a reader must follow this same order.
            writer.Write(Sequence);
            writer.Write(Mass);
            writer.Write((MsmsHit == null));
            if (MsmsHit != null)
                MsmsHit.Write(writer);
            writer.Write((RegularCandidates == null));
            if (RegularCandidates != null)
            {
                writer.Write(RegularCandidates.Count);
                foreach (var candidate in RegularCandidates)
                    candidate.Write(writer);
            }
            writer.Write((ExpertCandidates == null));
            if (ExpertCandidates != null)
            {
                writer.Write(ExpertCandidates.Count);
                foreach (var candidate in ExpertCandidates)
                    candidate.Write(writer);
            }
        }

        public void Dispose()
        {
            // Drops the candidate and protein references and then forces a full garbage
            // collection.
            RegularCandidates = null;
            ExpertCandidates = null;
            ProteinIDs = null;
            ProteinNames = null;
            GeneNames = null;
            Uniprots = null;
            GC.Collect();
        }

        /// <summary>
        /// Starts from the monoisotopic mass of the unmodified sequence. It adds the delta mass of
        /// every residue modification in both states, then all four terminal modifications. A
        /// residue slot modified in both states contributes both deltas. Both states must be
        /// non-null.
        /// </summary>
        public static double CalcPeptideMass(PeptideHit hit)
        {
            Peptide p = new Peptide(hit.Sequence);
            double mass = p.MonoIsotopicMass;

            // Add variable modification masses 
            foreach (var m in hit.VarMods.Modifications)
            {
                // skip unmodified amino acids
                if (m == ushort.MaxValue)
                    continue;
                // Modification indices point into Tables.ModificationList.
                var mod = Tables.ModificationList[m];
                mass += mod.DeltaMass;
            }
            foreach (var m in hit.FixMods.Modifications)
            {
                if (m == ushort.MaxValue)
                    continue;
                var mod = Tables.ModificationList[m];
                mass += mod.DeltaMass;
            }

            if (hit.VarMods.CTermModification != ushort.MaxValue)
                mass += Tables.ModificationList[hit.VarMods.CTermModification].DeltaMass;

            if (hit.VarMods.NTermModification != ushort.MaxValue)
                mass += Tables.ModificationList[hit.VarMods.NTermModification].DeltaMass;

            if (hit.FixMods.CTermModification != ushort.MaxValue)
                mass += Tables.ModificationList[hit.FixMods.CTermModification].DeltaMass;

            if (hit.FixMods.NTermModification != ushort.MaxValue)
                mass += Tables.ModificationList[hit.FixMods.NTermModification].DeltaMass;

            return mass;
        }
    }
}
