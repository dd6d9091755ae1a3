/*
 * Holds one peptide-spectrum match and can rescore it against a spectrum or save and reload it in
 * binary. The list constructor takes its identity and scores from the first candidate peptide.
 * CalcAndromedaScore converts the modification settings into scorer inputs and calls the
 * positional scorer. That call refills Score, the parallel peak arrays, the per-position
 * modification tables and the counters. Write and the BinaryReader constructor handle the same
 * fields in one fixed order, so a change to one needs the same change to the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Annot;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace MsLib.Data.Psm {
    public class MsmsHitAif : IMsmsHit {

        /// <summary>
        /// Saved as one byte: 0 for Multiplet, 1 for Isotope, 2 for Peak.
        /// </summary>
        private readonly QueryType type;

        /// <summary>
        /// Precursor mass; it is passed to the scorer in CalcAndromedaScore and saved as the last
        /// field but one.
        /// </summary>
        private readonly double mass;

        /// <summary>
        /// Set through an out parameter of the scorer, and also saved and reloaded.
        /// </summary>
        private bool scoreFinished;
        /// <summary>
        /// Filled by the scorer and exposed as Combinatorics; it stays 0 on a hit built from
        /// peptides until it is scored.
        /// </summary>
        private int scoreCounts;

        /// <summary>
        /// Index i of this array and the four arrays below describes one annotated peak, so the
        /// five arrays always have equal length.
        /// </summary>
        private PeakAnnotation[] annotation;
        private float[] intensities;
        private float[] massDiffs;
        private double[] masses;
        private float[] correlations;
        /// <summary>
        /// Keyed by modification index; each float array is indexed by sequence position.
        /// </summary>
        private Dictionary<ushort, float[]> modProbabilities;
        private Dictionary<ushort, float[]> modScoreDiffs;
        /// <summary>
        /// Filled by the scorer through an out parameter and saved as the very last field.
        /// </summary>
        private int nloss;


        

        public int Charge { get; private set; }

        public double Pep { get; private set; }

        public float Score { get; private set; }

        public float DeltaScore { get; private set; }

        public PeptideModificationState TrueModifications { get; set; }

        public double MassErrorPpm { get; private set; }

        public int RawFileIndex { get; private set; }

        public int Id { get; set; }


        

        /// <summary>
        /// Treats peptides[0] as the best candidate, so the list must not be empty; the charge
        /// comes from the argument, not from the peptides.
        /// </summary>
        public MsmsHitAif(IList<AndromedaPeptide> peptides, int fileIndex, QueryType type, int charge) {
            this.RawFileIndex = fileIndex;
            this.type = type;
            this.Pep = peptides[0].Pep;
            this.Score = peptides[0].Score;
            this.MassErrorPpm = peptides[0].MassErrorPpm;
            this.mass = peptides[0].Mass;
            this.Charge = charge;
            // DeltaScore compares the top candidate with the first later one that has a different
            // sequence. Candidates that AndromedaScore.EqualsIl reports equal to the top one are
            // skipped. For example, scores 120, 118 (equal sequence) and 95 give 120 - 95 = 25.
            int secondDifferentIndex = -1;
            for (int i = 1; i < peptides.Count; i++)
                if (!AndromedaScore.EqualsIl(peptides[i].Sequence, peptides[0].Sequence)) {
                    secondDifferentIndex = i;
                    break;
                }
            // If no candidate differs, the whole top score becomes the delta.
            if (secondDifferentIndex != -1)
                this.DeltaScore = peptides[0].Score - peptides[secondDifferentIndex].Score;
            else this.DeltaScore = peptides[0].Score;
            this.TrueModifications = peptides[0].Modifications.GetTrueModifications();
        }

        public int Combinatorics {
            get { return this.scoreCounts; }
        }


        /// <summary>
        /// These arrays stay null until CalcAndromedaScore runs or the hit is read from a stream.
        /// </summary>
        public PeakAnnotation[] Annotation { get { return annotation; } }
        public float[] Intensities { get { return intensities; } }
        public float[] MassDiffs { get { return massDiffs; } }
        public double[] Masses { get { return masses; } }
        public float[] Correlations { get { return correlations; } }

        /// <summary>
        /// Reads fields in exactly the order Write emits them. A type byte outside 0 to 2 leaves
        /// type at its default value.
        /// </summary>
        public MsmsHitAif(BinaryReader reader) {
            RawFileIndex = reader.ReadInt32();
            switch (reader.ReadByte()) {
                case 0: type = QueryType.Multiplet; break;
                case 1: type = QueryType.Isotope; break;
                case 2: type = QueryType.Peak; break;
            }
            Pep = reader.ReadDouble();
            Score = reader.ReadSingle();
            DeltaScore = reader.ReadSingle();
            TrueModifications = PeptideModificationState.Read(reader);
            scoreCounts = reader.ReadInt32();
            scoreFinished = reader.ReadBoolean();
            MassErrorPpm = reader.ReadDouble();
            int ncounts = reader.ReadInt32();
            annotation = new PeakAnnotation[ncounts];
            intensities = new float[ncounts];
            massDiffs = new float[ncounts];
            masses = new double[ncounts];
            correlations = new float[ncounts];
            int aind;
            int tag;
            for (aind = 0; aind < ncounts; aind++) {
                // Each annotation is preceded by an int tag, which MsmsHit.ReadAnnotation uses to
                // pick how to read it.
                tag = reader.ReadInt32();
                annotation[aind] = MsmsHit.ReadAnnotation(tag, reader);
                intensities[aind] = reader.ReadSingle();
                massDiffs[aind] = reader.ReadSingle();
                masses[aind] = reader.ReadDouble();
                correlations[aind] = reader.ReadSingle();
            }
            Charge = reader.ReadInt32();
            // Each dictionary is stored as a key count, then all keys, then one length-prefixed
            // float array per key, in key order.
            modProbabilities = new Dictionary<ushort, float[]>();
            ncounts = reader.ReadInt32();
            ushort[] keys = new ushort[ncounts];
            for (int i = 0; i < keys.Length; i++) keys[i] = reader.ReadUInt16();
            foreach (ushort key in keys) {
                ncounts = reader.ReadInt32();
                float[] val = new float[ncounts];
                for (int i = 0; i < val.Length; i++) val[i] = reader.ReadSingle();
                modProbabilities.Add(key, val);
            }
            modScoreDiffs = new Dictionary<ushort, float[]>();
            ncounts = reader.ReadInt32();
            keys = new ushort[ncounts];
            for (int i = 0; i < keys.Length; i++) keys[i] = reader.ReadUInt16();
            foreach (ushort key in keys) {
                ncounts = reader.ReadInt32();
                float[] val = new float[ncounts];
                for (int i = 0; i < val.Length; i++) val[i] = reader.ReadSingle();
                modScoreDiffs.Add(key, val);
            }
            Id = reader.ReadInt32();
            mass = reader.ReadDouble();
            nloss = reader.ReadInt32();
        }
        

        /// <summary>
        /// Needs annotation, the peak arrays and both dictionaries to be non-null, as they are
        /// after scoring or reading.
        /// </summary>
        public void Write(BinaryWriter writer) {
            writer.Write(RawFileIndex);
            switch (type) {
                case QueryType.Multiplet: writer.Write((byte)0); break;
                case QueryType.Isotope: writer.Write((byte)1); break;
                case QueryType.Peak: writer.Write((byte)2); break;
            }
            writer.Write(Pep);
            writer.Write(Score);
            writer.Write(DeltaScore);
            TrueModifications.Write(writer);
            writer.Write(scoreCounts);
            writer.Write(scoreFinished);
            writer.Write(MassErrorPpm);
            writer.Write(annotation.Length);
            for (int i = 0; i < annotation.Length; i++) {
                // The type tag goes before the annotation payload so the reader knows which kind
                // to rebuild.
                int annotType = MsmsHit.GetAnnotType(annotation[i]);
                writer.Write(annotType);
                annotation[i].Write(writer);
                writer.Write(intensities[i]);
                writer.Write(massDiffs[i]);
                writer.Write(masses[i]);
                writer.Write(correlations[i]);
            }
            writer.Write(Charge);
            ushort[] keys = modProbabilities.GetKeys();
            writer.Write(keys.Length);
            foreach (ushort key in keys) writer.Write(key);
            // Values are written in the order of the keys array just written, so the reader can
            // pair the i-th array with the i-th key.
            foreach (float[] valA in keys.Select(key => modProbabilities[key])) {
                writer.Write(valA.Length);
                foreach (float v in valA) writer.Write(v);
            }
            keys = modScoreDiffs.GetKeys();
            writer.Write(keys.Length);
            foreach (ushort key in keys) writer.Write(key);
            foreach (float[] valA in keys.Select(key => modScoreDiffs[key])) {
                writer.Write(valA.Length);
                foreach (float v in valA) writer.Write(v);
            }
            writer.Write(Id);
            writer.Write(mass);
            writer.Write(nloss);
        }

        /// <summary>
        /// A modification absent from the table gives 0; pos must lie inside that modification's
        /// array.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos) {
            return !modProbabilities.ContainsKey(mod) ? 0 : modProbabilities[mod][pos];
        }

        /// <summary>
        /// A missing modification gives NaN rather than 0, so callers can tell "no data" apart from
        /// a zero score difference.
        /// </summary>
        public double GetScoreDiff(ushort mod, int pos) {
            return !modScoreDiffs.ContainsKey(mod) ? double.NaN : modScoreDiffs[mod][pos];
        }

        public ushort[] GetAllTrueInternalModifications() {
            return TrueModifications.GetAllInternalModifications();
        }

        public void Dispose() {
            TrueModifications = null;
            annotation = null;
            intensities = null;
            massDiffs = null;
            masses = null;
            correlations = null;
            if (modProbabilities != null) { modProbabilities.Clear(); modProbabilities = null; }
            if (modScoreDiffs != null) { modScoreDiffs.Clear(); modScoreDiffs = null; }
        }


        /// <summary>
        /// Adds the fixed modifications to the sequence's monoisotopic mass, then adds the delta
        /// mass of the variable modifications held in TrueModifications. The local mass hides the
        /// field.
        /// </summary>
        public double CalcMass(string sequence, string[] fixedModifications) {
            Peptide.Peptide p = new Peptide.Peptide(sequence);
            p.ApplyFixedModifications(Tables.ToModifications(fixedModifications));
            double mass = p.MonoIsotopicMass;
            mass += TrueModifications.GetDeltaMass();
            return mass;
        }

        /// <summary>
        /// Rebuilds the scorer's inputs from the modification settings and then overwrites Score,
        /// scoreFinished, scoreCounts, nloss, the five peak arrays and both probability tables with
        /// the scorer's results.
        /// </summary>
        public void CalcAndromedaScore(double ms2Tol, bool inPpm, int topx, double topxWindow,
            string[] fixedModifications, string sequence, double[] specMasses, float[] specIntensities,
            int[] specWeights, int[] specSilInds, string[] specAacounts, float[] specCorr,
            FragmentationType fragType, string[][] labelMods, bool dependentLosses, int ncleave, bool consecutiveCleave, bool empiricalCorrection) {

            List<string> mods = new List<string>();
            foreach (var modification in fixedModifications) mods.Add(modification);
            Dictionary<char, double> conflictingModMasses = MolUtil.GetConflictingModMasses(mods.ToArray());
            // Keys are sorted and values are filled from them, so values[i] is always the mass for
            // keys[i]; both arrays are passed to the scorer together.
            char[] keys = conflictingModMasses.GetKeys();
            Array.Sort(keys);
            double[] values = new double[keys.Length];
            for (int i = 0; i < values.Length; i++) values[i] = conflictingModMasses[keys[i]];

            Modification fixedNterm, fixedCterm;
            MolUtil.GetTerminalModifications(fixedModifications, out fixedNterm, out fixedCterm);

            // A null labelMods means zero label channels; each name is looked up in
            // Tables.Modifications.
            Modification[][] specLabelMods = labelMods == null ? new Modification[0][] : new Modification[labelMods.Length][];
            for (int i = 0; i < specLabelMods.Length; i++) {
                specLabelMods[i] = new Modification[labelMods[i].Length];
                for (int j = 0; j < specLabelMods[i].Length; j++) specLabelMods[i][j] = Tables.Modifications[labelMods[i][j]];
            }
            Dictionary<char, double>[] specLabelAas = null;
            // The per-channel amino-acid lookup is built only when there are at least two label
            // channels; otherwise null is passed.
            if (specLabelMods.Length > 1) {
                specLabelAas = new Dictionary<char, double>[specLabelMods.Length];
                for (int i = 0; i < specLabelAas.Length; i++) {
                    specLabelAas[i] = new Dictionary<char, double>();
                    foreach (Modification mod in specLabelMods[i]) {
                        // Dictionary.Add throws if two modifications in one channel name the same
                        // amino acid.
                        for (int j = 0; j < mod.AaCount; j++) specLabelAas[i].Add(mod.GetAaAt(j), mod.DeltaMass);
                    }
                }
            }

            // Turns the variable modifications into parallel arrays of names and counts. For
            // example, two modifications of one type and one of another give two names with counts
            // 2 and 1.
            PeptideModificationCounts counts = TrueModifications.ProjectToCounts();
            ushort[] modificationTypes = counts.ModificationTypes;
            string[] vms = new string[modificationTypes.Length];
            int[] vmscounts = new int[modificationTypes.Length];
            for (int i = 0; i < modificationTypes.Length; i++) {
                vms[i] = Tables.ModificationList[modificationTypes[i]].Name;
                vmscounts[i] = counts.GetModificationCount(modificationTypes[i]);
            }

            // Several out results are discarded. The field mass, not a recalculated one, goes to
            // the scorer, and the scorer returns its own placement of modifications in pep.
            Score = (float)AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow, sequence,
                Tables.ToModifications(mods.ToArray()), Tables.ToModifications(vms), vmscounts, specMasses, specIntensities,
                specWeights, specSilInds, specAacounts, (bool[])null, specCorr, Charge, out scoreFinished, out PeptideModificationState pep, out scoreCounts, out float _, out annotation,
                out intensities, out massDiffs, out masses, out correlations, out modProbabilities, out modScoreDiffs, fragType,
                false, false, false, dependentLosses, specLabelAas, true, mass, ncleave, consecutiveCleave, out nloss, empiricalCorrection, AndromedaScore.Correction,
                out float _, out float _, values, keys, fixedNterm, fixedCterm, out EtdSeriesType _);

            // TrueModifications is replaced only when the scorer's placement differs from the
            // current one.
            if (!pep.Equals(TrueModifications)) TrueModifications = pep;
        }

        /// <summary>
        /// Scans the annotations in order and returns on the first diagnostic-peak annotation whose
        /// modification index and amino acid both match. It needs annotation to be filled.
        /// </summary>
        public bool HasDiagnosticPeak(ushort modType, char aa) {
            foreach (PeakAnnotation curAnnot in annotation) {
                if (!(curAnnot is DiagnosticPeakAnnotation)) continue;
                DiagnosticPeakAnnotation a = (DiagnosticPeakAnnotation)curAnnot;
                if (a.ModInd == modType && a.Aa == aa) return true;
            }
            return false;
        }
    }
}
