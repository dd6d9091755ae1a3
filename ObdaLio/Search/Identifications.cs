/*
 * Holds one run's search hits for one query type as four per-scan arrays that are loaded lazily
 * from a binary file on first access and can be filtered, merged, written back or dropped. The
 * query constructor and Merge both pass through SetReduced, which sorts rows by scan number and
 * keeps one row per scan, so GetIndexByScanNumber can binary-search. ProcessPeptides rescores each
 * best candidate against its MS/MS spectrum, filters it with ValidMatch and attaches it to
 * evidence built by CreateEvidence and, for reporter runs, AddReporter. Changes made by Extract or
 * Merge exist only in memory until Write; Dispose drops them, and the next access reads the file
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using ObdaLio.Reporter;

namespace ObdaLio.Search
{
    /// <summary>
    /// The search engine results of one run for one query type, one row per MS/MS scan. The four
    /// arrays identificationIndex, peptides, fixedModifications and isHighestScoringCorrect are
    /// parallel; rows are sorted by scan number and the candidates of a row by descending score,
    /// so peptides[i][0] is the best match. The file holds the query type, the row count and then
    /// per row the scan number, the candidates, the fixed modifications and the decoy flag.
    /// </summary>
    public class Identifications
    {
        /// <summary>
        /// Source and target of Read and the parameterless Write; Write(path) redirects it, so
        /// later reads come from the new file.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Stays at its default in the path-only constructor until Read sets it from the file. It
        /// decides how ProcessPeptides finds features and which evidence CreateEvidence builds.
        /// </summary>
        private QueryType type;
        /// <summary>
        /// A null array means the data is not loaded; the accessors then call Read, which fills all
        /// four arrays together through SetData.
        /// </summary>
        private IdentificationIndex[] identificationIndex;
        private AndromedaPeptide[][] peptides;
        private ushort[][] fixedModifications;
        private bool[] isHighestScoringCorrect;

        /// <summary>
        /// Loads nothing. The first accessor that finds its array null reads the file, and a
        /// missing file yields an empty set.
        /// </summary>
        public Identifications(string filePath)
        {
            this.filePath = filePath;
        }

        public Identifications(IList<AndromedaQueryStandard> queries, string filePath, QueryType type, ProteinSet proteinSet)
        {
            this.filePath = filePath;
            this.type = type;
            // Queries without candidates are dropped, so every row has at least one peptide and
            // peptides[i][0] always exists.
            List<AndromedaQueryStandard> withPeptides = queries.Where(q => q.Count > 0).OrderBy(q => q.ScanNum).ToList();
            IdentificationIndex[] index = new IdentificationIndex[withPeptides.Count];
            AndromedaPeptide[][] peps = new AndromedaPeptide[withPeptides.Count][];
            ushort[][] fixedMods = new ushort[withPeptides.Count][];
            bool[] correct = new bool[withPeptides.Count];
            for (int i = 0; i < peps.Length; i++)
            {
                index[i] = new IdentificationIndex(withPeptides[i].ScanNum);
                // Descending score puts the best match first, which CalcDeltaScore and every use
                // of p[0] rely on.
                peps[i] = withPeptides[i].GetPeptides().OrderByDescending(p => p.Score).ToArray();
                fixedMods[i] = withPeptides[i].FixedMods;
                // The decoy flag describes only the best candidate of the row.
                correct[i] = peps[i][0].IsForward(proteinSet);
            }
            // The rows are already in scan order; SetReduced also collapses several queries with
            // the same scan number into one row.
            SetReduced(index, peps, fixedMods, correct);
        }

        public int Count
        {
            get
            {
                // Each accessor tests only its own array, but Read replaces all four, so any
                // single access loads the whole row set.
                if (identificationIndex == null) Read();
                return identificationIndex.Length;
            }
        }

        public IdentificationIndex[] IdentificationIndex
        {
            get
            {
                if (identificationIndex == null) Read();
                return identificationIndex;
            }
        }

        public ushort[][] FixedModifications
        {
            get
            {
                if (fixedModifications == null) Read();
                return fixedModifications;
            }
        }

        public bool[] HighestScoringCorrect
        {
            get
            {
                if (isHighestScoringCorrect == null) Read();
                return isHighestScoringCorrect;
            }
        }

        public bool IsHighestScoringCorrect(int index)
        {
            return HighestScoringCorrect[index];
        }

        public AndromedaPeptide[] GetPeptidesAt(int index)
        {
            if (peptides == null) Read();
            return peptides[index];
        }

        /// <summary>
        /// The row of the scan, or -1.
        /// </summary>
        public int GetIndexByScanNumber(int scanNumber)
        {
            // Array.BinarySearch uses the comparison of IdentificationIndex, so this works only
            // while rows stay sorted by scan number as SetReduced leaves them. A negative result,
            // meaning the scan is absent, becomes -1.
            int ind = Array.BinarySearch(IdentificationIndex, new IdentificationIndex(scanNumber));
            return ind >= 0 ? ind : -1;
        }

        /// <summary>
        /// The candidates of the scan, or null.
        /// </summary>
        public AndromedaPeptide[] GetPeptidesByScanNumber(int scanNumber)
        {
            int ind = GetIndexByScanNumber(scanNumber);
            return ind >= 0 ? GetPeptidesAt(ind) : null;
        }

        public Modification[] GetFixedModifications(int index)
        {
            // Turns the stored modification indices of the row into Modification objects through
            // the shared table.
            return Tables.FromIndices(FixedModifications[index]);
        }

        /// <summary>
        /// The arrays are taken as they are; the caller must pass arrays of equal length in scan
        /// order, and a later Dispose discards them unless they were written.
        /// </summary>
        public void SetData(IdentificationIndex[] index, AndromedaPeptide[][] peptidesIn, ushort[][] fixedMods, bool[] correct)
        {
            identificationIndex = index;
            peptides = peptidesIn;
            fixedModifications = fixedMods;
            isHighestScoringCorrect = correct;
        }

        /// <summary>
        /// Keeps only the given rows, in the given order.
        /// </summary>
        public void Extract(int[] rows)
        {
            // Loads first so that the row numbers refer to the file's rows. GetIndexByScanNumber
            // still works afterwards only if rows is ascending.
            if (peptides == null) Read();
            SetData(identificationIndex.SubArray(rows), peptides.SubArray(rows), fixedModifications.SubArray(rows),
                isHighestScoringCorrect.SubArray(rows));
        }

        /// <summary>
        /// Adds the rows of other; a scan present on both sides keeps the row whose best candidate
        /// scores higher.
        /// </summary>
        public void Merge(Identifications other)
        {
            // Both sides are loaded first because SetReduced needs the data of each.
            if (peptides == null) Read();
            if (other.peptides == null) other.Read();
            // Example: this set has scan 5 with a best score of 80 and other has scan 5 with 95;
            // scan 5 keeps the row from other. On equal scores the row of this set stays, because
            // it comes first in the concatenation.
            SetReduced(identificationIndex.Concat(other.identificationIndex).ToArray(), peptides.Concat(other.peptides).ToArray(),
                fixedModifications.Concat(other.fixedModifications).ToArray(),
                isHighestScoringCorrect.Concat(other.isHighestScoringCorrect).ToArray());
        }

        /// <summary>
        /// Sorts the rows by scan number and keeps one row per scan, the one with the highest best
        /// score (the first on ties).
        /// </summary>
        private void SetReduced(IdentificationIndex[] index, AndromedaPeptide[][] peps, ushort[][] fixedMods, bool[] correct)
        {
            // OrderBy is stable, so rows with equal scan numbers keep their input order, which
            // decides ties.
            int[] o = Enumerable.Range(0, index.Length).OrderBy(i => index[i].ScanNumber).ToArray();
            List<int> keep = new List<int>();
            foreach (int i in o)
            {
                int last = keep.Count - 1;
                // Rows of one scan are adjacent after sorting, so comparing with the last kept row
                // is enough to find duplicates.
                if (last >= 0 && index[keep[last]].ScanNumber == index[i].ScanNumber)
                {
                    // Only a strictly higher best score replaces the kept row; the losing row's
                    // candidates, fixed modifications and flag are dropped with it.
                    if (peps[i][0].Score > peps[keep[last]][0].Score) keep[last] = i;
                    continue;
                }
                keep.Add(i);
            }
            int[] k = keep.ToArray();
            SetData(index.SubArray(k), peps.SubArray(k), fixedMods.SubArray(k), correct.SubArray(k));
        }

        /// <summary>
        /// A missing file gives an empty set.
        /// </summary>
        public void Read()
        {
            if (!File.Exists(filePath))
            {
                // Non-null empty arrays mark the set as loaded, so the accessors do not try the
                // read again; type keeps its previous value.
                SetData(new IdentificationIndex[0], new AndromedaPeptide[0][], new ushort[0][], new bool[0]);
                return;
            }
            using (BinaryReader r = FileUtils.GetBinaryReader(filePath))
            {
                // This must stay in step with Write field by field; a change in one needs the same
                // change in the other.
                type = (QueryType) r.ReadInt32();
                int n = r.ReadInt32();
                IdentificationIndex[] index = new IdentificationIndex[n];
                AndromedaPeptide[][] peps = new AndromedaPeptide[n][];
                ushort[][] fixedMods = new ushort[n][];
                bool[] correct = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    index[i] = new IdentificationIndex(r);
                    peps[i] = new AndromedaPeptide[r.ReadInt32()];
                    for (int j = 0; j < peps[i].Length; j++)
                    {
                        peps[i][j] = new AndromedaPeptide(r);
                    }
                    fixedMods[i] = FileUtils.ReadUshortArray(r);
                    correct[i] = r.ReadBoolean();
                }
                // Replaces whatever was in memory, including unwritten results of Extract or
                // Merge.
                SetData(index, peps, fixedMods, correct);
            }
        }

        public void Write()
        {
            Write(filePath);
        }

        public void Write(string path)
        {
            // An unloaded set is read from the old path before filePath changes, so writing to a
            // new path copies the existing file's data.
            if (peptides == null) Read();
            // From here on Read, Write() and lazy loading use the new path.
            filePath = path;
            using (BinaryWriter w = FileUtils.GetBinaryWriter(path))
            {
                w.Write((int) type);
                w.Write(peptides.Length);
                for (int i = 0; i < peptides.Length; i++)
                {
                    identificationIndex[i].Write(w);
                    w.Write(peptides[i].Length);
                    foreach (AndromedaPeptide p in peptides[i])
                    {
                        p.Write(w);
                    }
                    FileUtils.Write(fixedModifications[i], w);
                    w.Write(isHighestScoringCorrect[i]);
                }
            }
        }

        /// <summary>
        /// Drops the data; the next access reads the file again.
        /// </summary>
        public void Dispose()
        {
            // Unsaved changes are lost here: the next accessor finds null and calls Read on
            // filePath.
            identificationIndex = null;
            peptides = null;
            fixedModifications = null;
            isHighestScoringCorrect = null;
        }

        /// <summary>
        /// Like Dispose, and also disposes every peptide.
        /// </summary>
        public void DeepDispose()
        {
            // Only loaded peptides are disposed; an unloaded set has nothing to release.
            if (peptides != null)
            {
                foreach (AndromedaPeptide p in peptides.SelectMany(x => x))
                {
                    p.Dispose();
                }
            }
            Dispose();
        }

        public void AddSequences(HashSet<string> x)
        {
            if (peptides == null) Read();
            foreach (AndromedaPeptide[] p in peptides)
            {
                // Only the best candidate's sequence is collected from each row.
                x.Add(p[0].Sequence);
            }
        }

        /// <summary>
        /// Score minus the best score of a candidate with another sequence, or the score itself
        /// when there is none.
        /// </summary>
        public static double CalcDeltaScore(AndromedaPeptide[] candidates, string sequence, double score)
        {
            // Candidates are in descending score order, so the first one with another sequence is
            // the best competitor. Example: candidates A 100, A 96 and B 70 with sequence A and
            // score 100 give 30; with only A candidates the result is 100.
            foreach (AndromedaPeptide p in candidates)
            {
                if (p.Sequence != sequence)
                {
                    return score - p.Score;
                }
            }
            return score;
        }

        /// <summary>
        /// Score and delta score at least the thresholds for unmodified or, with true
        /// modifications, modified peptides.
        /// </summary>
        public static bool ValidMatch(IMsmsHit hit, DorleRaParams mqpar)
        {
            // Modified means at least one true modification, and the score and delta score
            // thresholds switch together.
            bool modified = hit.TrueModifications.Count > 0;
            return hit.Score >= (modified ? mqpar.minScoreModifiedPeptides : mqpar.minScoreUnmodifiedPeptides) &&
                hit.DeltaScore >= (modified ? mqpar.minDeltaScoreModifiedPeptides : mqpar.minDeltaScoreUnmodifiedPeptides);
        }

        /// <summary>
        /// Links every protein of a best candidate that passes the score thresholds to its
        /// sequence.
        /// </summary>
        public void FillProteinToPepTable(Dictionary<string, HashSet<string>> protIdToPepSeqs, ProteinSet proteinSet, DorleRaParams mqpar,
            MsmsData msmsData, GroupParams param)
        {
            if (peptides == null) Read();
            foreach (AndromedaPeptide[] ap in peptides)
            {
                AndromedaPeptide pep = ap[0];
                // Sequences that DigestionUtil rejects are skipped before any score test.
                if (!DigestionUtil.ValidPeptide(pep.Sequence)) continue;
                bool modified = pep.Modifications.GetTrueModifications().Count > 0;
                // These are the same thresholds as in ValidMatch, but they are applied to the
                // stored search score and to a delta score from the stored candidates, not to a
                // rescored hit.
                if (pep.Score < (modified ? mqpar.minScoreModifiedPeptides : mqpar.minScoreUnmodifiedPeptides)) continue;
                if (CalcDeltaScore(ap, pep.Sequence, pep.Score) <
                    (modified ? mqpar.minDeltaScoreModifiedPeptides : mqpar.minDeltaScoreUnmodifiedPeptides)) continue;
                foreach (int proteinIndex in pep.ProteinIndex)
                {
                    string proteinId = proteinSet.GetName(proteinIndex);
                    // A protein's set is created with its first valid peptide, and the set drops
                    // sequences repeated across rows.
                    if (!protIdToPepSeqs.ContainsKey(proteinId)) protIdToPepSeqs.Add(proteinId, new HashSet<string>());
                    protIdToPepSeqs[proteinId].Add(pep.Sequence);
                }
            }
        }

        /// <summary>
        /// Rescores each row against its spectrum and, when the hit passes ValidMatch, adds it to
        /// its peptide as the evidence of its feature: one evidence per multiplet or isotope
        /// cluster (further scans of the same feature add their hits to it) and one per scan for
        /// peak-triggered queries. peptideSequences must be sorted and parallel to
        /// identifiedPeptides.
        /// </summary>
        public void ProcessPeptides(DorleRaParams mqpar, int fileIndex, Dictionary<string, int> proteinIdToGroupIndex,
            PeakListLayer peakList, RawFileLayer rf, MsmsData msmsData, IdentifiedPeptide[] identifiedPeptides,
            string[] peptideSequences, ReQuantResult reQuantResult, ProteinSet proteinSet, string basePath)
        {
            if (peptides == null) Read();
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            ReporterQuantResult reporter = null;
            if (param.lcmsRunType == LcmsRunType.ReporterIon)
            {
                // Reporter intensities come from the file at basePath with the .repQuant
                // extension.
                reporter = new ReporterQuantResult(basePath + ".repQuant");
                reporter.Read();
            }
            // the search took the lightest reporter labels as fixed modifications (GetSearchEngineParams)
            string[] fixedMods = reporter == null ? mqpar.fixedModifications
                : ArrayUtils.Concat(mqpar.fixedModifications, Modification.ToStrings(param.GetLightestReporterMods()));
            // Evidence created in this call, by feature id. It lets later scans of the same
            // multiplet or isotope cluster join the evidence that an earlier scan created.
            Dictionary<int, AbstractEvidence> featureEvidence = new Dictionary<int, AbstractEvidence>();
            for (int i = 0; i < peptides.Length; i++)
            {
                AndromedaPeptide[] p = peptides[i];
                // peptideSequences must be sorted with the default string comparison that
                // Array.BinarySearch uses. Best sequences not in it are skipped, as are rows whose
                // feature, spectrum or score fails below.
                int pepIndex = Array.BinarySearch(peptideSequences, p[0].Sequence);
                if (pepIndex < 0) continue;
                int scanNumber = identificationIndex[i].ScanNumber;
                int featureId = -1;
                int multipletState = -1;
                if (type == QueryType.Multiplet)
                {
                    // info[0] is the multiplet index and info[1] the labelling state of the scan;
                    // scans outside any multiplet are skipped.
                    int[] info = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
                    if (info == null) continue;
                    featureId = info[0];
                    multipletState = info[1];
                }
                else if (type == QueryType.Isotope)
                {
                    // A negative index means the scan belongs to no isotope cluster, and the row
                    // is skipped.
                    featureId = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                    if (featureId < 0) continue;
                }
                MsmsSpectrum ms2 = msmsData.GetSpectrumFromScanNumber(scanNumber);
                if (ms2 == null) continue;
                int ms2Ind = rf.GetMs2IndexFromScanNumber(scanNumber);
                // These defaults of -1 and NaN stay in the hit when the scan number has no MS/MS
                // index in the raw file layer.
                int scanEventNumber = -1, preScanNumber = -1, apexOffset = -1;
                float rt = float.NaN, pif = float.NaN, tif = float.NaN, bpf = float.NaN;
                float preIntensity = float.NaN, apexFraction = float.NaN, apexOffsetTime = float.NaN;
                double mz = double.NaN, monoMz = double.NaN;
                if (ms2Ind >= 0)
                {
                    scanEventNumber = rf.GetScanEventNumberForMs2Ind(ms2Ind);
                    rt = rf.GetMs2Time(ms2Ind);
                    mz = rf.GetMs2ParentMz(ms2Ind);
                    monoMz = rf.Ms2MonoisotopicMz[ms2Ind];
                    pif = peakList.GetMs2ParentIntensityFractionWindow(ms2Ind);
                    tif = peakList.GetMs2ParentIntensityFractionTotal(ms2Ind);
                    bpf = peakList.GetMs2ParentBasePeakFraction(ms2Ind);
                    peakList.GetMs2PrecursorData(ms2Ind, out preScanNumber, out preIntensity, out apexFraction, out apexOffset, out apexOffsetTime);
                }
                FragmentationType fragType = FragmentationType.FromName(ms2.fragType);
                // Fragment settings are chosen by the mass analyzer name recorded with the
                // spectrum.
                FragmentSpectrumSettings ess = mqpar.msmsParams[ms2.massAnalyzer];
                MsmsHit hit = new MsmsHit(p, scanNumber, scanEventNumber, fileIndex, type, multipletState, rt, mz, monoMz,
                    fixedModifications[i], param.multiplicity, param.Labels, fragType.Index, MsmsMassAnalyzer.FromName(ms2.massAnalyzer).Index,
                    pif, tif, bpf, preScanNumber, preIntensity, apexFraction, apexOffset, apexOffsetTime, ms2Ind);
                // The hit is rescored against the spectrum here, so ValidMatch judges this new
                // score rather than the one stored by the search.
                hit.CalcAndromedaScore(ess.MatchTolerance, ess.MatchToleranceInPpm, ess.Topx, mqpar.topxWindow, fixedMods,
                    ms2.masses, ms2.intensities, fragType, ess.HigherCharges, ess.IncludeWater, ess.IncludeAmmonia, ess.DependentLosses,
                    enzymes, param.enzymeMode, 3, false);
                if (!ValidMatch(hit, mqpar)) continue;
                IdentifiedPeptide ip = identifiedPeptides[pepIndex];
                PeptideModificationCounts counts = hit.TrueModifications.ProjectToCounts();
                // Modification-specific peptides are keyed by their counts of true modifications
                // and are created on first use with the peptide mass.
                if (!ip.modifiedPeptides.ContainsKey(counts))
                {
                    ip.modifiedPeptides.Add(counts, new ModificationSpecificPeptide(ip.Mass, counts));
                }
                ModificationSpecificPeptide msp = ip.modifiedPeptides[counts];
                AbstractEvidence ev;
                // New evidence is needed for peak queries (featureId -1), for the first valid scan
                // of a feature, or when the feature's evidence belongs to another
                // modification-specific peptide. Example: scans 100 and 120 of isotope cluster 7
                // with the same modifications share one evidence with two hits. If scan 120
                // carries an extra oxidation, it gets its own evidence, and entry 7 then points to
                // that one.
                if (featureId < 0 || !featureEvidence.TryGetValue(featureId, out ev) || !msp.Evidence.Contains(ev))
                {
                    ev = CreateEvidence(featureId, fileIndex, peakList, p[0].Charge, rt, param.multiplicity, reQuantResult);
                    msp.Evidence.Add(ev);
                    // For peak queries this stores under key -1, but that entry is never reused
                    // because featureId < 0 always creates new evidence.
                    featureEvidence[featureId] = ev;
                }
                ev.AddMsmsHit(hit);
                if (reporter != null && ms2Ind >= 0)
                {
                    // Reporter intensities are considered only for scans with an MS/MS index,
                    // whose pif and bpf values were filled in above.
                    AddReporter((IMsmsEvidence) ev, reporter, scanNumber, bpf, pif, mqpar);
                }
                HashSet<int> groups = new HashSet<int>();
                // Proteins whose ids have no entry in proteinIdToGroupIndex do not count toward
                // the group set.
                foreach (int proteinIndex in p[0].ProteinIndex)
                {
                    int g;
                    if (proteinIdToGroupIndex.TryGetValue(proteinSet.GetName(proteinIndex), out g)) groups.Add(g);
                }
                // Both flags are overwritten by each valid row of this peptide, so the last
                // processed row decides them.
                ip.UniqueProtein = p[0].ProteinIndex.Length == 1;
                ip.UniqueGroup = groups.Count == 1;
            }
        }

        private AbstractEvidence CreateEvidence(int featureId, int fileIndex, PeakListLayer peakList, int charge, float rt,
            byte multiplicity, ReQuantResult reQuantResult)
        {
            if (type == QueryType.Multiplet)
            {
                // Multiplet evidence takes its charge, retention times, ratios and intensities
                // from the multiplet itself; the scan's charge and rt are not used.
                Multiplet m = peakList.GetMultiplet(featureId);
                return new MultipletMsmsEvidence(featureId, fileIndex, peakList.GetMultipletCharge(featureId),
                    peakList.GetCalibratedRtFromRt(m.RetentionTime), m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax, m.Ratios,
                    m.Shifts, m.NormalizedRatios, m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass, m.Resolution,
                    m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans);
            }
            if (type == QueryType.Isotope)
            {
                IsotopeCluster c = peakList.GetIsotopeCluster(featureId);
                // There is one ratio per label pair: multiplicity 3 gives 3 * 2 / 2 = 3 pairs, and
                // multiplicity 1 gives 0.
                int pairCount = multiplicity * (multiplicity - 1) / 2;
                // Re-quantified values replace the empty defaults only for clusters listed in
                // reQuantResult.
                bool requant = reQuantResult != null && reQuantResult.ContainsIsotopeIndex(featureId);
                float[] ratios = requant ? reQuantResult.GetRatios(featureId) : ArrayUtils.FillArray(j => float.NaN, pairCount);
                int[] shifts = requant ? reQuantResult.GetShifts(featureId) : new int[pairCount];
                float[] normalizedRatios = requant ? reQuantResult.GetNormalizedRatios(featureId) : ArrayUtils.FillArray(j => float.NaN, pairCount);
                // Without re-quantification, a single-label run reports the cluster intensity,
                // while a labelled run gets zeros, one per label.
                float[] intensities = requant ? reQuantResult.GetIntensities(featureId)
                    : multiplicity == 1 ? new[] {c.Intensity} : new float[multiplicity];
                return new IsotopeMsmsEvidence(featureId, fileIndex, c.Intensity, 1, peakList.GetCalibratedRtFromRt(c.RetentionTime),
                    c.RetentionTime, c.RetentionTimeMin, c.RetentionTimeMax, c.Charge, ratios, shifts, normalizedRatios, intensities);
            }
            // Peak-triggered queries have no feature, so the evidence is built from the best
            // candidate's charge and the scan's retention time.
            return new PeakMsmsEvidence(fileIndex, charge, rt, peakList.GetCalibratedRtFromRt(rt));
        }

        /// <summary>
        /// Takes the reporter intensities of the scan when it passes the reporter fraction and
        /// base peak ratio filters and has the highest precursor intensity fraction so far.
        /// </summary>
        private static void AddReporter(IMsmsEvidence ev, ReporterQuantResult reporter, int scanNumber, float bpf, float pif,
            DorleRaParams mqpar)
        {
            float[] intens = reporter.GetIntensitiesFromScanNumber(scanNumber);
            float fraction = reporter.GetReporterFractionFromScanNumber(scanNumber);
            // No intensities, too small a reporter fraction or too low a base peak fraction leaves
            // the evidence unchanged.
            if (intens == null || fraction < mqpar.reporterFraction || bpf < mqpar.reporterBasePeakRatio) return;
            // A later scan replaces the chosen one only with a strictly higher precursor intensity
            // fraction. Example: pif 0.7 is taken, then 0.9 replaces it, and another 0.9 does not;
            // a NaN pif never replaces an earlier choice.
            if (ev.ReporterIntensities != null && !(pif > ev.ReporterPif)) return;
            ev.ReporterIntensities = intens;
            // All four values come from the same scan, so they stay consistent with each other.
            ev.ReporterIntensitiesNoCorrection = reporter.GetIntensitiesNotCorrectedFromScanNumber(scanNumber);
            ev.ReporterPif = pif;
            ev.ReporterFraction = fraction;
        }
    }
}
