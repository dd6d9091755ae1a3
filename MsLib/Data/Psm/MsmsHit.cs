/*
 * Holds the search result for one MS/MS spectrum. Parallel arrays keep one slot per candidate
 * peptide in rank order, with candidate 0 as the reported hit; the peak matches and per-site
 * localization maps belong to candidate 0 alone. The search constructor fills the arrays from the
 * candidates and derives a multiplet index from the labels. CalcAndromedaScore then rescores the
 * leading candidates and stores candidate 0's peaks and site maps, and SetDeltaScore refreshes
 * DeltaScore after every change of scores. Write and the BinaryReader constructor handle every
 * field in one fixed order, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace MsLib.Data.Psm
{
    /// <summary>
    /// The hit of one MS/MS spectrum with its ranked candidate peptides (the ...Array members, one
    /// entry per candidate); the matched peaks and site probabilities belong to the first.
    /// </summary>
    public class MsmsHit : IMsmsHit, IDisposable
    {
        /// <summary>
        /// Sequences and scores of the candidates in rank order; all the ...Array members and
        /// labelModificationArray share this length and indexing.
        /// </summary>
        public string[] sequencesArray;
        public float[] scoresArray;
        public int[] ChargeArray { get; private set; }
        public double[] MassErrorPpmArray { get; private set; }
        /// <summary>
        /// Per candidate, the non-label modifications. CalcAndromedaScore replaces an entry with
        /// the best placement it returns.
        /// </summary>
        public PeptideModificationState[] TrueModificationArray { get; private set; }
        /// <summary>
        /// Per candidate, the multiplet state the peptide is assigned to; 0 when multiplicity is 1.
        /// </summary>
        public int[] MultipletIndexArray { get; private set; }
        /// <summary>
        /// Per candidate, the label modifications taken from the fixed-modification set. They feed
        /// the multiplet index and the variable modifications used in scoring.
        /// </summary>
        private PeptideModificationState[] labelModificationArray;
        /// <summary>
        /// Matched peak annotations of candidate 0; empty until CalcAndromedaScore or the reader
        /// constructor sets them.
        /// </summary>
        private PeakAnnotation[] annotation;
        /// <summary>
        /// Per modification type, one value per position for candidate 0: localization
        /// probabilities here, score differences in modScoreDiffs.
        /// </summary>
        private Dictionary<ushort, float[]> modProbabilities = new Dictionary<ushort, float[]>();
        private Dictionary<ushort, float[]> modScoreDiffs = new Dictionary<ushort, float[]>();
        /// <summary>
        /// The count that scoring reports for candidate 0, exposed as Combinatorics.
        /// </summary>
        private int scoreCount;
        /// <summary>
        /// Indexes into FragmentationType.AllTypes and MsmsMassAnalyzer.AllMassAnalyzers, kept as
        /// ints, which is the form Write stores.
        /// </summary>
        private readonly int fragTypeIndex;
        private readonly int massAnalyzerIndex;
        private readonly QueryType type;

        public MsmsHit(AndromedaPeptide[] peptides, int scanNumber, int scanEventIndex, int fileIndex, QueryType type, int multipletIndex,
            float retentionTime, double mz, double monoisotopicMz, ushort[] fixedMods, byte multiplicity, string[][] labels, int fragTypeIndex,
            int massAnalyzerIndex, float intensityFractionWindow, float intensityFractionTotal, float basePeakFraction, int precursorFullScanNumber,
            float precursorIntensity, float precursorApexFraction, int precursorApexOffset, float precursorApexOffsetTime, int ms2Index)
        {
            RawFileIndex = fileIndex;
            ScanNumber = scanNumber;
            ScanIndex = ms2Index;
            ScanEventIndex = scanEventIndex;
            this.type = type;
            this.fragTypeIndex = fragTypeIndex;
            this.massAnalyzerIndex = massAnalyzerIndex;
            RetentionTime = retentionTime;
            Mz = mz;
            MonoisotopicMz = monoisotopicMz;
            IntensityFractionWindow = intensityFractionWindow;
            IntensityFractionTotal = intensityFractionTotal;
            BasePeakFraction = basePeakFraction;
            PrecursorFullScanNumber = precursorFullScanNumber;
            PrecursorIntensity = precursorIntensity;
            PrecursorApexFraction = precursorApexFraction;
            PrecursorApexOffset = precursorApexOffset;
            PrecursorApexOffsetTime = precursorApexOffsetTime;
            // peptides must hold at least one candidate; the posterior error probability comes
            // from the first.
            Pep = peptides[0].Pep;
            int n = peptides.Length;
            sequencesArray = peptides.Select(p => p.Sequence).ToArray();
            scoresArray = peptides.Select(p => p.Score).ToArray();
            ChargeArray = peptides.Select(p => p.Charge).ToArray();
            MassErrorPpmArray = peptides.Select(p => p.MassErrorPpm).ToArray();
            labelModificationArray = peptides.Select(p => p.Modifications.GetLabelModifications(fixedMods, p.Sequence)).ToArray();
            TrueModificationArray = peptides.Select(p => p.Modifications.GetTrueModifications()).ToArray();
            MultipletIndexArray = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Three cases. Multiplicity 1 gives 0. A multiplet query gives every candidate the
                // index it was searched with. Otherwise the index is derived from each candidate's
                // own label modifications.
                MultipletIndexArray[i] = multiplicity == 1 ? 0 : type == QueryType.Multiplet ? multipletIndex
                    : CalcMultipletIndex(labelModificationArray[i], sequencesArray[i], multiplicity, labels);
            }
            // The peak data stay empty until CalcAndromedaScore runs.
            annotation = new PeakAnnotation[0];
            Intensities = new float[0];
            MassDiffs = new float[0];
            Masses = new double[0];
            SetDeltaScore();
        }

        /// <summary>As in MsmsHitDependent: residue labels first, then the N- and C-terminal ones.</summary>
        private static int CalcMultipletIndex(PeptideModificationState labelMods, string sequence, byte multiplicity, string[][] labels)
        {
            // Each amino acid that carries a label in any channel is tried in turn, and the first
            // lookup that is not -1 decides. After that the N-terminal labels are tried, and the
            // C-terminal result is returned as it comes.
            int index = -1;
            foreach (char c in AminoAcids.GetSingleLetters(MolUtil.CalcAllAas(labels)))
            {
                index = CalcLabelIndex(c, labelMods, sequence, multiplicity, labels);
                if (index != -1)
                {
                    return index;
                }
            }
            index = CalcLabelIndexNterm(labelMods, multiplicity, labels);
            return index >= 0 ? index : CalcLabelIndexCterm(labelMods, multiplicity, labels);
        }

        private void SetDeltaScore()
        {
            // The gap between the scores in slots 0 and 1; 80 and 65 give 15. With one candidate
            // it is the score itself. It uses slot order rather than the largest values, so it can
            // be negative after rescoring.
            DeltaScore = scoresArray.Length > 1 ? scoresArray[0] - scoresArray[1] : scoresArray[0];
        }

        public static int CalcLabelIndex(char aa, PeptideModificationState labelMods, string sequence, byte multiplicity, IList<string[]> labels)
        {
            // Forwards to MsmsHitDependent, as the terminal variants and annotation helpers below
            // do.
            return MsmsHitDependent.CalcLabelIndex(aa, labelMods, sequence, multiplicity, labels);
        }

        public static int CalcLabelIndexNterm(PeptideModificationState labelMods, byte multiplicity, IList<string[]> labels)
        {
            return MsmsHitDependent.CalcLabelIndexNterm(labelMods, multiplicity, labels);
        }

        public static int CalcLabelIndexCterm(PeptideModificationState labelMods, byte multiplicity, IList<string[]> labels)
        {
            return MsmsHitDependent.CalcLabelIndexCterm(labelMods, multiplicity, labels);
        }

        public static PeakAnnotation ReadAnnotation(int type, BinaryReader reader)
        {
            return MsmsHitDependent.ReadAnnotation(type, reader);
        }

        public static int GetAnnotType(PeakAnnotation p)
        {
            return MsmsHitDependent.GetAnnotType(p);
        }

        public int Id { get; set; }
        public int EvidenceId { get; set; }
        public double Pep { get; set; }
        public int RawFileIndex { get; private set; }
        public int ScanNumber { get; private set; }
        public int ScanIndex { get; private set; }
        public int ScanEventIndex { get; private set; }
        public float RetentionTime { get; private set; }
        public double Mz { get; private set; }
        public double MonoisotopicMz { get; private set; }
        public float DeltaScore { get; private set; }
        public float IntensityFractionWindow { get; private set; }
        public float IntensityFractionTotal { get; private set; }
        public float BasePeakFraction { get; private set; }
        public int PrecursorFullScanNumber { get; private set; }
        public float PrecursorIntensity { get; private set; }
        public float PrecursorApexFraction { get; private set; }
        public int PrecursorApexOffset { get; private set; }
        public float PrecursorApexOffsetTime { get; private set; }
        public float[] Intensities { get; private set; }
        public float[] MassDiffs { get; private set; }
        public double[] Masses { get; private set; }
        public int Nloss { get; private set; }
        public float IntensityCoverage { get; private set; }
        public float PeakCoverage { get; private set; }
        public EtdSeriesType EtdType { get; private set; }

        public float Score
        {
            get { return scoresArray[0]; }
        }

        public PeptideModificationState TrueModifications
        {
            get { return TrueModificationArray[0]; }
        }

        public PeakAnnotation[] Annotation
        {
            get { return annotation; }
        }

        public long Combinatorics
        {
            // scoreCount widened to long.
            get { return scoreCount; }
        }

        public double ScoreDiff
        {
            // NaN when no modification was scored. Otherwise it is the largest per-site score
            // difference across all modification types, with empty arrays counting as 0 and
            // negative values raised to 0.
            get { return modScoreDiffs.Count == 0 ? double.NaN : Math.Max(0, modScoreDiffs.Values.Max(v => v.Length == 0 ? 0 : v.Max())); }
        }

        public double LocalizationProb
        {
            // The same reduction over the localization probabilities: the highest site probability
            // of any modification type, or NaN if there is none.
            get { return modProbabilities.Count == 0 ? double.NaN : Math.Max(0, modProbabilities.Values.Max(v => v.Length == 0 ? 0 : v.Max())); }
        }

        public int GetModCount(string mod)
        {
            // Counts the named modification among candidate 0's true modifications.
            return TrueModifications.ProjectToCounts().GetModificationCount(Tables.Modifications[mod].Index);
        }

        public PeptideModificationState GetFixedAndLabelModifications(string[] fixedModifications, string sequence)
        {
            // Works on a clone, so candidate 0's stored label state stays unchanged. Without
            // labels it starts from an empty state sized to the sequence.
            PeptideModificationState a = labelModificationArray[0] == null ? new PeptideModificationState(sequence.Length) : labelModificationArray[0].Clone();
            a.ApplyFixedModifications(Tables.ToModifications(fixedModifications), sequence, true, true);
            return a;
        }

        /// <summary>
        /// Scores the first maxCandidates candidates with the best placement of their modifications
        /// and re-ranks nothing: the peaks and site statistics kept are those of the first.
        /// </summary>
        public void CalcAndromedaScore(double ms2Tol, bool inPpm, int topx, double topxWindow, string[] fixedModifications, double[] specMasses,
            float[] specIntensities, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            Enzyme[] enzymes, EnzymeMode enzymeMode, int maxCandidates, bool empiricalCorrection)
        {
            // Only the first maxCandidates candidates are rescored; the others keep the scores
            // they had from construction or reading.
            int n = Math.Min(maxCandidates, sequencesArray.Length);
            for (int i = 0; i < n; i++)
            {
                // Variable modifications are the fixed ones plus, by name, the label modifications
                // found on this candidate.
                List<string> variableMods = new List<string>(fixedModifications);
                variableMods.AddRange(labelModificationArray[i].ProjectToCounts().ModificationTypes.Select(m => Tables.ModificationList[m].Name));
                Dictionary<char, double> modifiedAas = MolUtil.GetConflictingModMasses(variableMods.ToArray());
                // Residues are sorted so that opt[k] is the mass for keys[k]; the two arrays are
                // passed together.
                char[] keys = modifiedAas.Keys.OrderBy(c => c).ToArray();
                double[] opt = keys.Select(c => modifiedAas[c]).ToArray();
                Modification opt1, opt2;
                MolUtil.GetTerminalModifications(fixedModifications, out opt1, out opt2);
                // The candidate's own modification types (mods2) and their counts (cnts), as
                // parallel arrays in the same order.
                PeptideModificationCounts cnt = TrueModificationArray[i].ProjectToCounts();
                string[] mods2 = cnt.ModificationTypes.Select(m => Tables.ModificationList[m].Name).ToArray();
                int[] cnts = cnt.ModificationTypes.Select(m => cnt.GetModificationCount(m)).ToArray();
                bool isUnspecific = false;
                string sequence = sequencesArray[i];
                // Cleavages are counted only for specific digestion; other modes pass 0 and leave
                // isUnspecific false.
                int ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, sequence, out isUnspecific);
                PeptideModificationState best;
                int count;
                PeakAnnotation[] annot;
                float[] topIntensities, topMassDiffs, annotInds;
                double[] topMasses;
                Dictionary<ushort, float[]> probs, diffs;
                // The neutral precursor mass is rebuilt from m/z and charge: Mz 500.5 at charge 2
                // gives (500.5 − 1.00728) × 2 ≈ 998.99.
                float score = (float)AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow, sequence,
                    Tables.ToModifications(variableMods.ToArray()), Tables.ToModifications(mods2), cnts, specMasses, specIntensities,
                    null, null, null, null, null, ChargeArray[i], out bool useModClasses, out best, out count, out float oldScore, out annot,
                    out topIntensities, out topMassDiffs, out topMasses, out annotInds, out probs, out diffs, fragType,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, null, false, (Mz - Molecule.massProton) * ChargeArray[i], ncleave,
                    isUnspecific, out int nloss, empiricalCorrection, AndromedaScore.Correction, out float intensityCoverage, out float peakCoverage,
                    opt, keys, opt1, opt2, out EtdSeriesType etdType);
                // NaN, infinite or negative scores become 0, so every rescored entry is finite and
                // non-negative.
                scoresArray[i] = float.IsNaN(score) || float.IsInfinity(score) || score < 0 ? 0 : score;
                // A null best placement leaves the candidate's earlier modifications in place.
                if (best != null)
                {
                    TrueModificationArray[i] = best;
                }
                // Peak data, coverages and site maps are kept only for candidate 0. Null outputs
                // are replaced by empty arrays or maps, so these members stay non-null after
                // scoring.
                if (i == 0)
                {
                    scoreCount = count;
                    annotation = annot ?? new PeakAnnotation[0];
                    Intensities = topIntensities ?? new float[0];
                    MassDiffs = topMassDiffs ?? new float[0];
                    Masses = topMasses ?? new double[0];
                    modProbabilities = probs ?? new Dictionary<ushort, float[]>();
                    modScoreDiffs = diffs ?? new Dictionary<ushort, float[]>();
                    Nloss = nloss;
                    IntensityCoverage = intensityCoverage;
                    PeakCoverage = peakCoverage;
                    EtdType = etdType;
                }
            }
            // The scores may have changed, so the gap is recomputed; the candidates are not
            // re-sorted.
            SetDeltaScore();
        }

        /// <summary>0 for an unscored modification or a position outside its array.</summary>
        public double GetPositionalProbability(ushort mod, int pos)
        {
            float[] p;
            return modProbabilities.TryGetValue(mod, out p) && pos >= 0 && pos < p.Length ? p[pos] : 0;
        }

        /// <summary>NaN for an unscored modification or a position outside its array.</summary>
        public double GetScoreDiff(ushort mod, int pos)
        {
            float[] p;
            return modScoreDiffs.TryGetValue(mod, out p) && pos >= 0 && pos < p.Length ? p[pos] : double.NaN;
        }

        public string GetMultipletStateString()
        {
            return MultipletIndexArray[0].ToString();
        }

        public bool HasDiagnosticPeak(ushort modType, char aa)
        {
            // True if candidate 0's annotations include a diagnostic peak for this modification
            // type on this residue.
            return annotation.OfType<DiagnosticPeakAnnotation>().Any(d => d.ModInd == modType && d.Aa == aa);
        }

        public FragmentationType GetFragmentationType()
        {
            return FragmentationType.AllTypes[fragTypeIndex];
        }

        public MsmsMassAnalyzer GetMassAnalyzer()
        {
            return MsmsMassAnalyzer.AllMassAnalyzers[massAnalyzerIndex];
        }

        /// <summary>
        /// Reads the fields in exactly Write's order. Any change to one needs the same change in
        /// the other, or every later field is misread.
        /// </summary>
        public MsmsHit(BinaryReader reader)
        {
            RawFileIndex = reader.ReadInt32();
            ScanNumber = reader.ReadInt32();
            ScanIndex = reader.ReadInt32();
            ScanEventIndex = reader.ReadInt32();
            fragTypeIndex = reader.ReadInt32();
            massAnalyzerIndex = reader.ReadInt32();
            type = (QueryType)reader.ReadInt32();
            EtdType = (EtdSeriesType)reader.ReadInt32();
            Id = reader.ReadInt32();
            EvidenceId = reader.ReadInt32();
            Pep = reader.ReadDouble();
            RetentionTime = reader.ReadSingle();
            Mz = reader.ReadDouble();
            MonoisotopicMz = reader.ReadDouble();
            IntensityFractionWindow = reader.ReadSingle();
            IntensityFractionTotal = reader.ReadSingle();
            BasePeakFraction = reader.ReadSingle();
            PrecursorFullScanNumber = reader.ReadInt32();
            PrecursorIntensity = reader.ReadSingle();
            PrecursorApexFraction = reader.ReadSingle();
            PrecursorApexOffset = reader.ReadInt32();
            PrecursorApexOffsetTime = reader.ReadSingle();
            scoreCount = reader.ReadInt32();
            Nloss = reader.ReadInt32();
            IntensityCoverage = reader.ReadSingle();
            PeakCoverage = reader.ReadSingle();
            // The candidate count, then for each candidate its sequence, score, charge, ppm error,
            // multiplet index and its two modification states.
            int n = reader.ReadInt32();
            sequencesArray = new string[n];
            scoresArray = new float[n];
            ChargeArray = new int[n];
            MassErrorPpmArray = new double[n];
            MultipletIndexArray = new int[n];
            TrueModificationArray = new PeptideModificationState[n];
            labelModificationArray = new PeptideModificationState[n];
            for (int i = 0; i < n; i++)
            {
                sequencesArray[i] = reader.ReadString();
                scoresArray[i] = reader.ReadSingle();
                ChargeArray[i] = reader.ReadInt32();
                MassErrorPpmArray[i] = reader.ReadDouble();
                MultipletIndexArray[i] = reader.ReadInt32();
                TrueModificationArray[i] = PeptideModificationState.Read(reader);
                labelModificationArray[i] = PeptideModificationState.Read(reader);
            }
            // Each annotation is preceded by an int type tag that tells ReadAnnotation how to read
            // it.
            annotation = new PeakAnnotation[reader.ReadInt32()];
            for (int i = 0; i < annotation.Length; i++)
            {
                annotation[i] = ReadAnnotation(reader.ReadInt32(), reader);
            }
            // Peaks are stored as interleaved triples of intensity, mass difference and mass, so
            // the three arrays share one length.
            n = reader.ReadInt32();
            Intensities = new float[n];
            MassDiffs = new float[n];
            Masses = new double[n];
            for (int i = 0; i < n; i++)
            {
                Intensities[i] = reader.ReadSingle();
                MassDiffs[i] = reader.ReadSingle();
                Masses[i] = reader.ReadDouble();
            }
            modProbabilities = ReadMap(reader);
            modScoreDiffs = ReadMap(reader);
            // DeltaScore is not stored; it is derived again from the scores just read.
            SetDeltaScore();
        }

        /// <summary>
        /// Layout: the entry count, then for each entry a ushort modification type and a float
        /// array in FileUtils' format. A repeated key makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<ushort, float[]> ReadMap(BinaryReader reader)
        {
            Dictionary<ushort, float[]> map = new Dictionary<ushort, float[]>();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                ushort key = reader.ReadUInt16();
                map.Add(key, FileUtils.ReadFloatArray(reader));
            }
            return map;
        }

        private static void WriteMap(Dictionary<ushort, float[]> map, BinaryWriter writer)
        {
            writer.Write(map.Count);
            foreach (KeyValuePair<ushort, float[]> e in map)
            {
                writer.Write(e.Key);
                FileUtils.Write(e.Value, writer);
            }
        }

        /// <summary>Writes the hit in the order the BinaryReader constructor reads it.</summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(RawFileIndex);
            writer.Write(ScanNumber);
            writer.Write(ScanIndex);
            writer.Write(ScanEventIndex);
            writer.Write(fragTypeIndex);
            writer.Write(massAnalyzerIndex);
            writer.Write((int)type);
            writer.Write((int)EtdType);
            writer.Write(Id);
            writer.Write(EvidenceId);
            writer.Write(Pep);
            writer.Write(RetentionTime);
            writer.Write(Mz);
            writer.Write(MonoisotopicMz);
            writer.Write(IntensityFractionWindow);
            writer.Write(IntensityFractionTotal);
            writer.Write(BasePeakFraction);
            writer.Write(PrecursorFullScanNumber);
            writer.Write(PrecursorIntensity);
            writer.Write(PrecursorApexFraction);
            writer.Write(PrecursorApexOffset);
            writer.Write(PrecursorApexOffsetTime);
            writer.Write(scoreCount);
            writer.Write(Nloss);
            writer.Write(IntensityCoverage);
            writer.Write(PeakCoverage);
            // Each candidate writes its own true and label modification states, so none of them
            // may be null here.
            writer.Write(sequencesArray.Length);
            for (int i = 0; i < sequencesArray.Length; i++)
            {
                writer.Write(sequencesArray[i]);
                writer.Write(scoresArray[i]);
                writer.Write(ChargeArray[i]);
                writer.Write(MassErrorPpmArray[i]);
                writer.Write(MultipletIndexArray[i]);
                TrueModificationArray[i].Write(writer);
                labelModificationArray[i].Write(writer);
            }
            writer.Write(annotation.Length);
            foreach (PeakAnnotation p in annotation)
            {
                // The type tag lets the reader choose the matching annotation class.
                writer.Write(GetAnnotType(p));
                p.Write(writer);
            }
            // One count is written, followed by triples, so MassDiffs and Masses need at least
            // Intensities.Length entries.
            writer.Write(Intensities.Length);
            for (int i = 0; i < Intensities.Length; i++)
            {
                writer.Write(Intensities[i]);
                writer.Write(MassDiffs[i]);
                writer.Write(Masses[i]);
            }
            WriteMap(modProbabilities, writer);
            WriteMap(modScoreDiffs, writer);
        }

        public void Dispose()
        {
            // The peak arrays and site maps are left null. Write, ScoreDiff, LocalizationProb and
            // the site lookups read them, so the hit should not be used for those after Dispose.
            Intensities = null;
            MassDiffs = null;
            Masses = null;
            modProbabilities = null;
            modScoreDiffs = null;
        }
    }
}
