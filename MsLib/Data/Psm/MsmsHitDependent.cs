/*
 * Holds one peptide-spectrum match and its Andromeda scoring details, built either from a search
 * peptide with its spectrum metadata or from a binary stream. The search-peptide constructor
 * copies the metadata, derives the charge from peptide mass over m/z and, for labeled runs, works
 * out which label channel the peptide belongs to. It tries CalcLabelIndex per residue first, then
 * the N-terminal and C-terminal variants. CalcAndromedaScore then rescores the sequence against a
 * spectrum, replacing the true modifications, score, annotations, top peaks and per-position
 * localization data. Write and the BinaryReader constructor share one field order, so a change to
 * either must be mirrored in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace MsLib.Data.Psm {
    /// <summary>
    /// Contains information for a single MSMS hit.
    /// </summary>
    public class MsmsHitDependent : IMsmsHit, IDisposable {
        #region Andromeda result
        /// <summary>
        /// Parallel arrays for the top-scoring matched peaks: index i of intensities, massDiffs and
        /// masses describes the same peak, and Write takes the length of intensities for all three.
        /// </summary>
        private float[] intensities;
        private float[] massDiffs;
        private double[] masses;
        private int charge;

        public int Charge {
            get { return this.charge; }
            private set { this.charge = value; }
        }

        private double massErrorPpm;

        public double MassErrorPpm {
            get { return this.massErrorPpm; }
            private set { this.massErrorPpm = value; }
        }

        /// <summary>
        /// Peak annotations from the last scoring, filled by CalcScore or by the stream
        /// constructor; Write stores each one behind a type tag from GetAnnotType.
        /// </summary>
        private MsLib.Annot.PeakAnnotation[] annotation;
        /// <summary>
        /// Per modification index, localization probabilities by position; LocalizationProb and
        /// GetPositionalProbability read it.
        /// </summary>
        private Dictionary<ushort, float[]> modProbabilities;
        /// <summary>
        /// Same shape as modProbabilities but holding score differences; ScoreDiff and GetScoreDiff
        /// read it.
        /// </summary>
        private Dictionary<ushort, float[]> modScoreDiffs;
        public float score;
        /// <summary>
        /// Candidate count reported by the scorer, exposed as Combinatorics.
        /// </summary>
        private int scoreCount;
        /// <summary>
        /// Label modifications of the peptide, set once by each constructor; used to find the label
        /// channel and, in CalcScore, to add the label modification names to the variable list.
        /// </summary>
        private readonly PeptideModificationState labelModification;
        public string sequence;

        /// <summary>
        /// Placed non-label modifications; CalcScore overwrites it with the placement returned by
        /// the scorer.
        /// </summary>
        public PeptideModificationState trueModification;

        #endregion
        #region Infos

        /// <summary>
        /// Index of the label channel (position in the labels list) assigned to this hit;
        /// GetMultipletStateString turns a channel index into a name.
        /// </summary>
        private int multipletIndex;

        public int MultipletIndex {
            get { return this.multipletIndex; }
            private set { this.multipletIndex = value; }
        }

        public float[] Intensities {
            get { return this.intensities; }
            private set { this.intensities = value; }
        }

        public float[] MassDiffs {
            get { return this.massDiffs; }
            private set { this.massDiffs = value; }
        }

        public double[] Masses {
            get { return this.masses; }
            private set { this.masses = value; }
        }

        private int nloss;

        public int Nloss {
            get { return this.nloss; }
            private set { this.nloss = value; }
        }

        private float intensityCoverage;

        public float IntensityCoverage {
            get { return this.intensityCoverage; }
            private set { this.intensityCoverage = value; }
        }

        private float peakCoverage;

        public float PeakCoverage {
            get { return this.peakCoverage; }
            private set { this.peakCoverage = value; }
        }

        private int id;

        public int Id {
            get { return this.id; }
            set { this.id = value; }
        }

        private int evidenceId;

        public int EvidenceId {
            get { return this.evidenceId; }
            set { this.evidenceId = value; }
        }

        private double pep;

        public double Pep {
            get { return this.pep; }
            private set { this.pep = value; }
        }
        #endregion
        #region Spectrum information
        /// <summary>
        /// Index into FragmentationType.AllTypes, resolved by GetFragmentationType.
        /// </summary>
        private readonly int fragTypeIndex = -1;
        /// <summary>
        /// Builds a hit from a search peptide and spectrum metadata. Score, annotations, peak
        /// arrays and modification dictionaries are not set here; CalcAndromedaScore must run
        /// before Write or the localization members are used.
        /// </summary>
        public MsmsHitDependent(AndromedaPeptide peptide, int scanNumber, int scanEventIndex, int fileIndex,
            QueryType type, int multipletIndex, float retentionTime, double mz,
            double monoisotopicMz,
            ushort[] fixedMods, byte multiplicity, string[][] labels,
            int fragTypeIndex, int massAnalyzerIndex,
            float intensityFractionWindow, float intensityFractionTotal, float basePeakFraction,
            int precursorFullScanNumber, float precursorIntensity, float precursorApexFraction,
            int precursorApexOffset, float precursorApexOffsetTime,
            int ms2Index,
            double pep) {
            RawFileIndex = fileIndex;
            ScanIndex = ms2Index;
            IntensityFractionWindow = intensityFractionWindow;
            IntensityFractionTotal = intensityFractionTotal;
            BasePeakFraction = basePeakFraction;
            PrecursorFullScanNumber = precursorFullScanNumber;
            PrecursorIntensity = precursorIntensity;
            PrecursorApexFraction = precursorApexFraction;
            PrecursorApexOffset = precursorApexOffset;
            PrecursorApexOffsetTime = precursorApexOffsetTime;
            ScanNumber = scanNumber;
            ScanEventIndex = scanEventIndex;
            this.fragTypeIndex = fragTypeIndex;
            this.massAnalyzerIndex = massAnalyzerIndex;
            this.type = type;
            Pep = pep;

            sequence = peptide.Sequence;
            // Uses peptide mass over the observed m/z, rounded; e.g. mass 2000 at m/z 1001.007
            // gives 1.998, so charge 2. The proton mass in m/z is small enough that rounding still
            // lands on the charge for such values.
            Charge = (int)Math.Round(peptide.Mass / mz);
            MassErrorPpm = peptide.MassErrorPpm;
            // Label modifications are taken relative to the fixed modifications and the sequence;
            // true modifications are kept separately.
            labelModification = peptide.Modifications.GetLabelModifications(fixedMods, peptide.Sequence);
            trueModification = peptide.Modifications.GetTrueModifications();
            MultipletIndex = multipletIndex;

            // With one channel every hit is channel 0; for Multiplet queries the caller's
            // multipletIndex stays; otherwise the channel is inferred from the label
            // modifications.
            if (multiplicity == 1) {
                MultipletIndex = 0;
            } else if (type != QueryType.Multiplet) {
                // Tries each amino acid that appears in any channel's labels; the first one giving
                // a channel index decides.
                AminoAcid[] aas = MolUtil.CalcAllAas(labels);
                char[] aaSingles = AminoAcids.GetSingleLetters(aas);
                foreach (char c in aaSingles) {
                    MultipletIndex = CalcLabelIndex(c, labelModification, peptide.Sequence, multiplicity, labels);
                    if (MultipletIndex != -1) {
                        break;
                    }
                }
                // Terminal labels are tried only when the residue checks gave a negative index,
                // N-terminal before C-terminal.
                if (MultipletIndex < 0) {
                    MultipletIndex = CalcLabelIndexNterm(labelModification, multiplicity, labels);
                }
                if (MultipletIndex < 0) {
                    MultipletIndex = CalcLabelIndexCterm(labelModification, multiplicity, labels);
                }
            }
            RetentionTime = retentionTime;
            Mz = mz;
            MonoisotopicMz = monoisotopicMz;
        }

        public float Score {
            get { return this.score; }
        }

        public PeptideModificationState TrueModifications {
            get { return this.trueModification; }
        }

        /// <summary>
        /// Resolves the modification name to its index and counts that index among the true
        /// modifications; e.g. a modification placed twice gives 2.
        /// </summary>
        public int GetModCount(string mod) {
            ushort modInd = Tables.Modifications[mod].Index;
            return TrueModifications.ProjectToCounts().GetModificationCount(modInd);
        }
        #endregion
        #region File Io
        /// <summary>
        /// Reads a hit in exactly the order Write produces. Annotations, peak arrays and both
        /// dictionaries come from the stream, so a read hit is usable without rescoring.
        /// </summary>
        public MsmsHitDependent(BinaryReader reader) {
            RawFileIndex = reader.ReadInt32();
            ScanNumber = reader.ReadInt32();
            ScanIndex = reader.ReadInt32();
            ScanEventIndex = reader.ReadInt32();
            MultipletIndex = reader.ReadInt32();
            fragTypeIndex = reader.ReadInt32();
            massAnalyzerIndex = reader.ReadInt32();
            // QueryType byte codes, matching Write: 0 Multiplet, 1 Isotope, 2 Peak; another byte
            // leaves type at its default.
            switch (reader.ReadByte()) {
                case 0:
                    type = QueryType.Multiplet;
                    break;
                case 1:
                    type = QueryType.Isotope;
                    break;
                case 2:
                    type = QueryType.Peak;
                    break;
            }
            // EtdSeriesType byte codes 0 to 4, in the same order Write uses.
            switch (reader.ReadByte()) {
                case 0:
                    etdType = EtdSeriesType.Restricted;
                    break;
                case 1:
                    etdType = EtdSeriesType.RestrictedPlusY;
                    break;
                case 2:
                    etdType = EtdSeriesType.Complete;
                    break;
                case 3:
                    etdType = EtdSeriesType.CompletePlusY;
                    break;
                case 4:
                    etdType = EtdSeriesType.Unknown;
                    break;
            }
            Pep = reader.ReadDouble();
            DeltaScore = reader.ReadSingle();
            IntensityFractionWindow = reader.ReadSingle();
            IntensityFractionTotal = reader.ReadSingle();
            BasePeakFraction = reader.ReadSingle();
            PrecursorFullScanNumber = reader.ReadInt32();
            PrecursorIntensity = reader.ReadSingle();
            PrecursorApexFraction = reader.ReadSingle();
            PrecursorApexOffset = reader.ReadInt32();
            PrecursorApexOffsetTime = reader.ReadSingle();
            labelModification = PeptideModificationState.Read(reader);
            trueModification = PeptideModificationState.Read(reader);
            RetentionTime = reader.ReadSingle();
            Id = reader.ReadInt32();
            Mz = reader.ReadDouble();
            MonoisotopicMz = reader.ReadDouble();
            EvidenceId = reader.ReadInt32();
            scoreCount = reader.ReadInt32();

            // Andromeda search engine result
            Nloss = reader.ReadInt32();
            IntensityCoverage = reader.ReadSingle();
            PeakCoverage = reader.ReadSingle();
            score = reader.ReadSingle();
            sequence = reader.ReadString();
            MassErrorPpm = reader.ReadDouble();
            // Annotation count, then per annotation an int type tag followed by its body, which
            // ReadAnnotation dispatches on.
            int n = reader.ReadInt32();
            annotation = new PeakAnnotation[n];
            for (int i = 0; i < n; i++) {
                int type = reader.ReadInt32();
                annotation[i] = ReadAnnotation(type, reader);
            }

            // One count covers all three arrays; each peak is stored as an interleaved float,
            // float, double triple.
            n = reader.ReadInt32();
            Intensities = new float[n];
            MassDiffs = new float[n];
            Masses = new double[n];
            for (int i = 0; i < n; i++) {
                Intensities[i] = reader.ReadSingle();
                MassDiffs[i] = reader.ReadSingle();
                Masses[i] = reader.ReadDouble();
            }
            Charge = reader.ReadInt32();
            // Each dictionary is stored as key count, all keys, then for each key in that order
            // its value length and values; e.g. keys 5 and 9 give 2, 5, 9, then the array for 5,
            // then the one for 9.
            modProbabilities = new Dictionary<ushort, float[]>();
            n = reader.ReadInt32();
            ushort[] keys = new ushort[n];
            for (int i = 0; i < keys.Length; i++) {
                keys[i] = reader.ReadUInt16();
            }
            foreach (ushort key in keys) {
                n = reader.ReadInt32();
                float[] value = new float[n];
                for (int i = 0; i < value.Length; i++) {
                    value[i] = reader.ReadSingle();
                }
                modProbabilities.Add(key, value);
            }

            // Same layout as modProbabilities above.
            modScoreDiffs = new Dictionary<ushort, float[]>();
            n = reader.ReadInt32();
            keys = new ushort[n];
            for (int i = 0; i < keys.Length; i++) {
                keys[i] = reader.ReadUInt16();
            }
            foreach (ushort key in keys) {
                n = reader.ReadInt32();
                float[] value = new float[n];
                for (int i = 0; i < value.Length; i++) {
                    value[i] = reader.ReadSingle();
                }
                modScoreDiffs.Add(key, value);
            }
        }

        /// <summary>
        /// Maps the stream's type tag to an annotation class, the inverse of GetAnnotType; an
        /// unknown tag throws.
        /// </summary>
        public static PeakAnnotation ReadAnnotation(int type, BinaryReader reader) {
            if (type == 0) {
                return new MsmsPeakAnnotation(reader);
            }
            if (type == 1) {
                return new LossPeakAnnotation(reader);
            }
            if (type == 2) {
                return new DiagnosticPeakAnnotation(reader);
            }
            throw new Exception("Never get here. " + type);
        }

        /// <summary>
        /// Tag written before each annotation. The is checks also accept subclasses, so the first
        /// matching check wins; a new annotation class needs a case here and in ReadAnnotation, or
        /// Write throws.
        /// </summary>
        public static int GetAnnotType(MsLib.Annot.PeakAnnotation p) {
            if (p is MsmsPeakAnnotation) {
                return 0;
            }
            if (p is LossPeakAnnotation) {
                return 1;
            }
            if (p is DiagnosticPeakAnnotation) {
                return 2;
            }
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// Returns the scorer's candidate count widened to long.
        /// </summary>
        public long Combinatorics {
            get { return scoreCount; }
        }

        public Annot.PeakAnnotation[] Annotation {
            get { return annotation; }
        }

        /// <summary>
        /// Largest score difference over all positions of all modifications, or NaN when there are
        /// none. Starting from 0 means all-negative values give 0; e.g. {3: [0.5, 4.2], 7: [1.1]}
        /// gives 4.2.
        /// </summary>
        public double ScoreDiff {
            get {
                if (modScoreDiffs.Count == 0) {
                    return double.NaN;
                }
                double maxValue = 0;
                foreach (float[] values in modScoreDiffs.Values) {
                    double m = ArrayUtils.Max(values);
                    if (m > maxValue) {
                        maxValue = m;
                    }
                }
                return maxValue;
            }
        }

        /// <summary>
        /// Largest localization probability over all modifications and positions, NaN when empty;
        /// e.g. {3: [0.2, 0.8]} gives 0.8.
        /// </summary>
        public double LocalizationProb {
            get {
                if (modProbabilities.Count == 0) {
                    return double.NaN;
                }
                double maxValue = 0;
                foreach (float[] values in modProbabilities.Values) {
                    double m = ArrayUtils.Max(values);
                    if (m > maxValue) {
                        maxValue = m;
                    }
                }
                return maxValue;
            }
        }

        /// <summary>
        /// Set by CalcScore from the scorer's output or by the stream constructor; the
        /// search-peptide constructor leaves the default.
        /// </summary>
        private EtdSeriesType etdType;
        public EtdSeriesType EtdType {
            get { return etdType; }
        }

        /// <summary>Matches the peptide label modifications with the SILAC labelings.</summary>
        public static int CalcLabelIndex(char aa, PeptideModificationState labelMods, string sequence, byte multiplicity, IList<string[]> labels) {
            for (int i = 0; i < sequence.Length; i++) {
                if (sequence[i] != aa) {
                    continue;
                }
                // ushort.MaxValue is treated below the same as a position without a modification.
                ushort labelMod = labelMods.GetModificationAt(i);
                string[] labelMods2 = new string[multiplicity];
                for (int it = 0; it < multiplicity; it++) {
                    labelMods2[it] = GetMod(aa, labels[it]);
                }
                // Two unlabeled channels, or two channels with the same label, are
                // indistinguishable on this residue, so no channel is chosen.
                if (!AtMostOneIsUnlabeled(labelMods2)) {
                    return -1;
                }
                if (AnyAreEqual(labelMods2)) {
                    return -1;
                }
                // An unlabeled channel matches when the position has no modification or a
                // non-Label one; a labeled channel matches when its label's index equals the
                // position's. E.g. channels [null, X]: a position carrying X gives 1, an
                // unmodified one gives 0.
                for (int it = 0; it < labelMods2.Length; it++) {
                    if (labelMods2[it] == null && (labelMod == ushort.MaxValue ||
                            Tables.ModificationList[labelMod].ModificationType != ModificationType.Label)) {
                        return it;
                    }
                    if (labelMods2[it] != null && Tables.Modifications[labelMods2[it]].Index == labelMod) {
                        return it;
                    }
                }
                // Later occurrences of aa are never tried once the first one fails to match.
                return -1;
            }
            return -1;
        }

        /// <summary>Matches the peptide label modifications with the SILAC labelings.</summary>
        public static int CalcLabelIndexNterm(PeptideModificationState labelMods, byte multiplicity, IList<string[]> labels) {
            ushort labelMod = labelMods.NTermModification;
            string[] labelMods2 = new string[multiplicity];
            for (int it = 0; it < multiplicity; it++) {
                labelMods2[it] = GetModNterm(labels[it]);
            }
            if (!AtMostOneIsUnlabeled(labelMods2)) {
                return -1;
            }
            if (AnyAreEqual(labelMods2)) {
                return -1;
            }
            for (int it = 0; it < labelMods2.Length; it++) {
                if (labelMods2[it] == null && (labelMod == ushort.MaxValue ||
                        Tables.ModificationList[labelMod].ModificationType != ModificationType.Label)) {
                    return it;
                }
                if (labelMods2[it] != null && Tables.Modifications[labelMods2[it]].Index == labelMod) {
                    return it;
                }
            }
            return -1;
        }

        /// <summary>Matches the peptide label modifications with the SILAC labelings.</summary>
        public static int CalcLabelIndexCterm(PeptideModificationState labelMods, byte multiplicity, IList<string[]> labels) {
            ushort labelMod = labelMods.CTermModification;
            string[] labelMods2 = new string[multiplicity];
            for (int it = 0; it < multiplicity; it++) {
                labelMods2[it] = GetModCterm(labels[it]);
            }
            if (!AtMostOneIsUnlabeled(labelMods2)) {
                return -1;
            }
            if (AnyAreEqual(labelMods2)) {
                return -1;
            }
            for (int it = 0; it < labelMods2.Length; it++) {
                if (labelMods2[it] == null && (labelMod == ushort.MaxValue ||
                        Tables.ModificationList[labelMod].ModificationType != ModificationType.Label)) {
                    return it;
                }
                if (labelMods2[it] != null && Tables.Modifications[labelMods2[it]].Index == labelMod) {
                    return it;
                }
            }
            return -1;
        }
        /// <summary>
        /// Compares each pair once (j &lt; i) and skips nulls, so several unlabeled channels are
        /// not equal here; AtMostOneIsUnlabeled covers that case. E.g. [null, null, "A"] gives
        /// false.
        /// </summary>
        private static bool AnyAreEqual(IList<string> ls) {
            for (int i = 0; i < ls.Count; i++) {
                for (int j = 0; j < i; j++) {
                    if (ls[i] != null && ls[j] != null) {
                        if (ls[i].Equals(ls[j])) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// True for zero or one null entry; e.g. [null, "x", null] gives false.
        /// </summary>
        private static bool AtMostOneIsUnlabeled(IEnumerable<string> l) {
            int c = 0;
            foreach (string s in l) {
                if (s == null) {
                    c++;
                }
            }
            return c < 2;
        }
        /// <summary>
        /// Returns the first label in the channel whose amino acid letter equals aa; labels without
        /// an amino acid are skipped, and null means the channel leaves aa unlabeled.
        /// </summary>
        private static string GetMod(char aa, IEnumerable<string> labels) {
            foreach (string label in labels) {
                AminoAcid aaref = LabelModification.GetAminoAcidFromLabel(label);
                if (aaref == null) {
                    continue;
                }
                if (aaref.Letter == aa) {
                    return label;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the channel's first label whose modification is N-terminal, or null when it has
        /// none.
        /// </summary>
        private static string GetModNterm(IEnumerable<string> labels) {
            foreach (string label in labels) {
                Modification mod = Tables.Modifications[label];
                if (mod.IsNterminal) {
                    return label;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the channel's first label whose modification is C-terminal, or null when it has
        /// none.
        /// </summary>
        private static string GetModCterm(IEnumerable<string> labels) {
            foreach (string label in labels) {
                Modification mod = Tables.Modifications[label];
                if (mod.IsCterminal) {
                    return label;
                }
            }
            return null;
        }
        #endregion
        /// <summary>
        /// Index into MsmsMassAnalyzer.AllMassAnalyzers, resolved by GetMassAnalyzer.
        /// </summary>
        private readonly int massAnalyzerIndex = -1;
        public FragmentationType GetFragmentationType() {
            return FragmentationType.AllTypes[fragTypeIndex];
        }
        public MsmsMassAnalyzer GetMassAnalyzer() {
            return MsmsMassAnalyzer.AllMassAnalyzers[massAnalyzerIndex];
        }
        private readonly QueryType type;
        /// <summary>
        /// Field order must match the BinaryReader constructor one to one, or every later field is
        /// read misaligned. Needs annotation, the peak arrays and both dictionaries to be set.
        /// </summary>
        public void Write(BinaryWriter writer) {
            writer.Write(RawFileIndex);
            writer.Write(ScanNumber);
            writer.Write(ScanIndex);
            writer.Write(ScanEventIndex);
            writer.Write(MultipletIndex);
            writer.Write(fragTypeIndex);
            writer.Write(massAnalyzerIndex);
            // The reader expects exactly one byte here, so each enum value written needs its own
            // case.
            switch (type) {
                case QueryType.Multiplet:
                    writer.Write((byte)0);
                    break;
                case QueryType.Isotope:
                    writer.Write((byte)1);
                    break;
                case QueryType.Peak:
                    writer.Write((byte)2);
                    break;
            }
            switch (etdType) {
                case EtdSeriesType.Restricted:
                    writer.Write((byte)0);
                    break;
                case EtdSeriesType.RestrictedPlusY:
                    writer.Write((byte)1);
                    break;
                case EtdSeriesType.Complete:
                    writer.Write((byte)2);
                    break;
                case EtdSeriesType.CompletePlusY:
                    writer.Write((byte)3);
                    break;
                case EtdSeriesType.Unknown:
                    writer.Write((byte)4);
                    break;
            }
            writer.Write(Pep);
            writer.Write(DeltaScore);
            writer.Write(IntensityFractionWindow);
            writer.Write(IntensityFractionTotal);
            writer.Write(BasePeakFraction);
            writer.Write(PrecursorFullScanNumber);
            writer.Write(PrecursorIntensity);
            writer.Write(PrecursorApexFraction);
            writer.Write(PrecursorApexOffset);
            writer.Write(PrecursorApexOffsetTime);
            labelModification.Write(writer);
            trueModification.Write(writer);
            writer.Write(RetentionTime);
            writer.Write(Id);
            writer.Write(Mz);
            writer.Write(MonoisotopicMz);
            writer.Write(EvidenceId);
            writer.Write(scoreCount);

            // Andromeda search engine result
            writer.Write(Nloss);
            writer.Write(IntensityCoverage);
            writer.Write(PeakCoverage);
            writer.Write(score);
            writer.Write(sequence);
            writer.Write(MassErrorPpm);
            writer.Write(annotation.Length);
            foreach (MsLib.Annot.PeakAnnotation p in annotation) {
                int type = GetAnnotType(p);
                writer.Write(type);
                p.Write(writer);
            }

            writer.Write(Intensities.Length);
            for (int i = 0; i < Intensities.Length; i++) {
                writer.Write(Intensities[i]);
                writer.Write(MassDiffs[i]);
                writer.Write(Masses[i]);
            }
            writer.Write(Charge);
            // Keys are taken once so the key list and the value blocks that follow use the same
            // order.
            ushort[] kk = ArrayUtils.GetKeys(modProbabilities);
            writer.Write(kk.Length);
            foreach (ushort k in kk) {
                writer.Write(k);
            }
            foreach (ushort k in kk) {
                float[] v = modProbabilities[k];
                writer.Write(v.Length);
                foreach (float value in v) {
                    writer.Write(value);
                }
            }
            kk = ArrayUtils.GetKeys(modScoreDiffs);
            writer.Write(kk.Length);
            foreach (ushort k in kk) {
                writer.Write(k);
            }
            foreach (ushort k in kk) {
                float[] v = modScoreDiffs[k];
                writer.Write(v.Length);
                foreach (float value in v) {
                    writer.Write(value);
                }
            }
        }
        #region Properties
        /// <summary>
        /// Uses this hit's own label modifications.
        /// </summary>
        public PeptideModificationState GetFixedAndLabelModifications(string[] fixedModifications, string sequence1) {
            return GetFixedAndLabelModifications(fixedModifications, sequence1, labelModification);
        }
        /// <summary>Returns the artificial modifications corresponding to the fixed and multiplet modifications.</summary>
        public PeptideModificationState GetFixedAndLabelModifications(string[] fixedModifications, string sequence1, PeptideModificationState labelMods) {
            // Clones so applying fixed modifications leaves the passed state, e.g. the stored
            // labelModification, unchanged; without label modifications it starts from an empty
            // state sized to the sequence.
            PeptideModificationState a = labelMods == null ? new PeptideModificationState(sequence1.Length) : labelMods.Clone();
            Modification[] fixedMods = Tables.ToModifications(fixedModifications);
            a.ApplyFixedModifications(fixedMods, sequence1, true, true);
            return a;
        }
        #endregion
        /// <summary>
        /// Public entry to rescoring; passes setTopScoringInfo true, so the top-scoring peak and
        /// localization data are always stored.
        /// </summary>
        public void CalcAndromedaScore(double ms2Tol, bool inPpm, int topx, double topxWindow,
            string[] fixedModifications, double[] specMasses, float[] specIntensities, FragmentationType fragType,
            bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, Enzyme[] enzymes,
            EnzymeMode enzymeMode, int maxCandidates, bool empiricalCorrection) {
            CalcScore(ms2Tol, inPpm, topx, topxWindow,
                fixedModifications, specMasses, specIntensities, fragType,
                higherCharges, includeWater, includeAmmonia, dependentLosses, enzymes, enzymeMode, true,
                empiricalCorrection);
        }
        /// <summary>
        /// Always replaces score, trueModification, scoreCount, annotation and etdType; the peak
        /// arrays, dictionaries, Nloss and coverages are replaced only when setTopScoringInfo is
        /// true.
        /// </summary>
        private void CalcScore(double ms2Tol, bool inPpm, int topx, double topxWindow,
            string[] fixedModifications, double[] specMasses, float[] specIntensities, FragmentationType fragType,
            bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool setTopScoringInfo, bool empiricalCorrection) {
            // Variable list is the fixed modifications plus the name of each label modification
            // type on the peptide; e.g. two fixed mods and one label type give three names.
            List<string> variableMods = new List<string>();
            foreach (string mod in fixedModifications) {
                variableMods.Add(mod);
            }
            ushort[] labelMods = labelModification.ProjectToCounts().ModificationTypes;
            foreach (ushort labelMod in labelMods) {
                variableMods.Add(Tables.ModificationList[labelMod].Name);
            }
            // Keys are sorted and opt filled in that order, so opt[i] is the mass for residue
            // keys[i] when both are passed to the scorer.
            Dictionary<char, double> modifiedAas = MolUtil.GetConflictingModMasses(variableMods.ToArray());
            char[] keys = ArrayUtils.GetKeys(modifiedAas);
            Array.Sort(keys);
            double[] opt = new double[keys.Length];
            for (int i = 0; i < opt.Length; i++) {
                opt[i] = modifiedAas[keys[i]];
            }
            Modification opt1;
            Modification opt2;
            // Picks the terminal modifications among the fixed ones into opt1 and opt2.
            MolUtil.GetTerminalModifications(fixedModifications, out opt1, out opt2);

            // Parallel arrays: mods2[i] names and cnts[i] counts the i-th modification type in the
            // current true modifications, the composition the scorer places.
            PeptideModificationCounts cnt = trueModification.ProjectToCounts();
            ushort[] modificationTypes = cnt.ModificationTypes;
            string[] mods2 = new string[modificationTypes.Length];
            int[] cnts = new int[modificationTypes.Length];
            for (int i = 0; i < modificationTypes.Length; i++) {
                mods2[i] = ((StorableItem) Tables.ModificationList[modificationTypes[i]]).Name;
                cnts[i] = cnt.GetModificationCount(modificationTypes[i]);
            }
            bool isUnspecific = false;
            // Missed cleavages are counted only in Specific enzyme mode; otherwise 0, and
            // isUnspecific stays false.
            int ncleave = enzymeMode != EnzymeMode.Specific
                ? 0
                : DigestionUtil.GetNcleave(enzymes, sequence, out isUnspecific);
            // Precursor neutral mass is (Mz - proton mass) * Charge; e.g. m/z 1001.007 at charge 2
            // gives about 2000.0. The out parameters overwrite trueModification, scoreCount and
            // annotation directly.
            score = (float)AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow,
                sequence, Tables.ToModifications(variableMods.ToArray()),
                Tables.ToModifications(mods2), cnts,
                specMasses, specIntensities,
                null, null, null, null, null, Charge,
                out bool useModClasses, out trueModification,
                out scoreCount,
                out float oldScore, out annotation, out float[] topIntensities, out float[] topMassDiffs,
                out double[] topMasses, out float[] annotInds,
                out Dictionary<ushort, float[]> topModProbabilities, out Dictionary<ushort, float[]> topModScoreDiffs, fragType,
                higherCharges, includeWater, includeAmmonia, dependentLosses,
                null, false, (Mz - Molecule.massProton) * Charge, ncleave, isUnspecific,
                out int topNloss, empiricalCorrection,
                AndromedaScore.Correction,
                out float topIntensityCoverage, out float topPeakCoverage,
                opt, keys, opt1, opt2, out EtdSeriesType etdTypeOut);
            etdType = etdTypeOut;
            float scorex = score;
            // NaN, infinite or negative scores are stored as 0, e.g. -3.5 becomes 0, so later
            // ranking sees finite nonnegative values.
            if (float.IsNaN(scorex) || float.IsInfinity(scorex) || scorex < 0) {
                score = 0;
            }
            if (setTopScoringInfo) {
                Intensities = topIntensities;
                MassDiffs = topMassDiffs;
                Masses = topMasses;
                modProbabilities = topModProbabilities;
                modScoreDiffs = topModScoreDiffs;
                Nloss = topNloss;
                IntensityCoverage = topIntensityCoverage;
                PeakCoverage = topPeakCoverage;
            }
        }

        /// <summary>
        /// 0 when the modification has no entry or pos lies outside its array; e.g. with 10
        /// positions, pos 10 gives 0.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos) {
            if (!modProbabilities.ContainsKey(mod)) {
                return 0;
            }
            var modProbs = modProbabilities[mod];
            if (pos < 0 || pos >= modProbs.Length) {
                return 0;
            }
            return modProbs[pos];
        }
        /// <summary>
        /// Returns NaN rather than 0 for a missing modification or out-of-range position, so no
        /// data differs from a zero difference.
        /// </summary>
        public double GetScoreDiff(ushort mod, int pos) {
            if (!modScoreDiffs.ContainsKey(mod)) {
                return double.NaN;
            }
            var modDiffs = modScoreDiffs[mod];
            if (pos < 0 || pos >= modDiffs.Length) {
                return double.NaN;
            }
            return modDiffs[pos];
        }
        /// <summary>Description of the multiplicity state of the peak.</summary>
        public static string GetMultipletStateString(int silacIndex, byte multiplicity) {
            // Null for single-channel runs or an unassigned index; two channels map 0 to Light and
            // others to Heavy; three or more map 0 Light, 1 Medium, the rest Heavy. E.g.
            // multiplicity 3, index 2 gives "Heavy".
            return multiplicity == 1 || silacIndex == -1
                ? null
                : (multiplicity == 2
                    ? (silacIndex == 0 ? "Light" : "Heavy")
                    : (silacIndex == 0 ? "Light" : (silacIndex == 1 ? "Medium" : "Heavy")));
        }
        public string GetMultipletStateString() {
            // Returns the channel number as text, e.g. "1", not the Light/Medium/Heavy name.
            return MultipletIndex.ToString();
        }

        public ushort[] GetAllTrueInternalModifications() {
            return trueModification.GetAllInternalModifications();
        }

        /// <summary>
        /// Drops the peak arrays and dictionaries; annotation and modifications stay. ScoreDiff,
        /// LocalizationProb, GetPositionalProbability, GetScoreDiff and Write dereference the
        /// dropped fields, so call this only once the hit is no longer used.
        /// </summary>
        public void Dispose() {
            intensities = null;
            massDiffs = null;
            masses = null;
            if (modProbabilities != null) {
                modProbabilities.Clear();
                modProbabilities = null;
            }
            if (modScoreDiffs != null) {
                modScoreDiffs.Clear();
                modScoreDiffs = null;
            }
        }

        public bool HasDiagnosticPeak(ushort modType, char aa) {
            // Linear scan; true when any diagnostic annotation matches both the modification index
            // and the residue, false for no annotations.
            int n = annotation.Length;
            for (int i = 0; i < n; i++) {
                PeakAnnotation peakAnnotation = annotation[i];
                if (peakAnnotation is DiagnosticPeakAnnotation) {
                    DiagnosticPeakAnnotation dp = (DiagnosticPeakAnnotation)peakAnnotation;
                    if (dp.ModInd == modType && dp.Aa == aa) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Backing fields for the properties below; both constructors set them and Write stores
        /// them.
        /// </summary>
        private float retentionTime;
        private float deltaScore;
        private float intensityFractionWindow;
        private float intensityFractionTotal;
        private float basePeakFraction;
        private int precursorFullScanNumber;
        private float precursorIntensity;
        private float precursorApexFraction;
        private int precursorApexOffset;
        private float precursorApexOffsetTime;
        /// <summary>Indicates the exact raw file from which in case several files are given.</summary>
        public int RawFileIndex { get; private set; }
        /// <summary>The 1-based scan number of the peak from its declaration of the
        /// instrument. This can be different from the ordinal position in the scan list, especially when there was an instrument
        /// malfunction that re-started the scan list but kept the scan number. For MSMS and MSMF events the 1-based
        /// index of the associated precursor scan.</summary>
        public int ScanNumber { get; private set; }
        /// <summary>
        /// The search-peptide constructor fills this from its ms2Index argument.
        /// </summary>
        public int ScanIndex { get; private set; }
        public int ScanEventIndex { get; private set; }

        /// <summary>Retention time of the peak.</summary>
        public float RetentionTime
        {
            get { return this.retentionTime; }
            private set { this.retentionTime = value; }
        }

        private double mz;
        private double monoisotopicMz;

        /// <summary>It says how many more points this hit has than the next lower scoring hit.</summary>
        public float DeltaScore
        {
            // The search-peptide constructor never sets this, so it stays 0 unless the hit was
            // read from a stream.
            get { return this.deltaScore; }
            private set { this.deltaScore = value; }
        }
        /// <summary>The fraction of intensity of all MSMS peaks
        /// in an isolation window of 3 Th around the precursor m/z that belong to the precursor peptide. Sometimes the
        /// value is larger than 1.0.</summary>
        public float IntensityFractionWindow
        {
            get { return this.intensityFractionWindow; }
            private set { this.intensityFractionWindow = value; }
        }

        /// <summary>The fraction of total MSMS intensity in this MSMS scan.</summary>
        public float IntensityFractionTotal
        {
            get { return this.intensityFractionTotal; }
            private set { this.intensityFractionTotal = value; }
        }

        /// <summary>The base peak of this MSMS spectrum relative to the base peak
        /// of the MSMS spectrum with the highest base peak Max 1.0.</summary>
        public float BasePeakFraction
        {
            get { return this.basePeakFraction; }
            private set { this.basePeakFraction = value; }
        }
        /// <summary>FTMS scan number of the isolated precursor.</summary>
        public int PrecursorFullScanNumber
        {
            get { return this.precursorFullScanNumber; }
            private set { this.precursorFullScanNumber = value; }
        }
        /// <summary>Intensity of the isolated precursor in this MSMS event. </summary>
        public float PrecursorIntensity
        {
            get { return this.precursorIntensity; }
            private set { this.precursorIntensity = value; }
        }
        /// <summary>The fraction of the intensity of the
        /// precursor isotope pattern that would have been recorded if the peptide would have been isolated exactly at its
        /// apex. 0 means no info.</summary>
        public float PrecursorApexFraction
        {
            get { return this.precursorApexFraction; }
            private set { this.precursorApexFraction = value; }
        }
        /// <summary>The number of MS scans between the peak apex
        /// and the time this peptide was selected for MSMS. 0 if no info about this.</summary>
        public int PrecursorApexOffset
        {
            get { return this.precursorApexOffset; }
            private set { this.precursorApexOffset = value; }
        }
        /// <summary>The retention time difference between the true peak apex and
        /// the retention time of the MSMS event. 0 if no info.</summary>
        public float PrecursorApexOffsetTime
        {
            get { return this.precursorApexOffsetTime; }
            private set { this.precursorApexOffsetTime = value; }
        }
        /// <summary>The m/z of the precursor as given by the instrument.</summary>
        public double Mz
        {
            get { return this.mz; }
            private set { this.mz = value; }
        }
        /// <summary>If present, the monoisotopic peak position taken from
        /// the instrument for this MSMS spectrum.</summary>
        public double MonoisotopicMz
        {
            get { return this.monoisotopicMz; }
            private set { this.monoisotopicMz = value; }
        }
    }
}
