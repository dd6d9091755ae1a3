/*
 * Stores search results for one file as five parallel per-entry arrays: scan number, multiplet
 * index, score-ranked candidate peptides, fixed modifications, and whether the top candidate is
 * forward. The arrays are kept sorted by multiplet index so that binary searches work. The query
 * constructor ranks the candidates, drops empty entries and collapses duplicate multiplets with
 * Reduce. Write and Read persist the arrays in one binary layout, and many accessors call Read
 * lazily when an array is null. Merge, ApplyOrder, Extract and the SetData overloads must leave
 * all five arrays the same length and aligned. ProcessPeptides rescores each top candidate against
 * the MS/MS peaks not explained by an existing identification and attaches the accepted hits to
 * identified peptides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Raw;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Data.Peptide;
using ObdaLio.Features;
using MsLib.Search;
using MsLib.Annot;
using MsLib.Analyzer;
using MsLib.Data.Psm;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Util;
using MsLib.Data.Protein;
using MsLib.Fragment;


namespace ObdaLio.Search
{
    public class IdentificationsSp
    {
        /// <summary>
        /// Location read by Read and written by Write; it can be replaced through the FilePath
        /// setter before either call.
        /// </summary>
        private String filePath;
        /// <summary>
        /// Entry i of each of these five arrays describes the same query, so any reordering or
        /// filtering of one must be applied to all of them.
        /// </summary>
        private Int32[] scanNumbers;
        /// <summary>
        /// Per entry, the candidates ranked by descending score, so index 0 is the top candidate.
        /// Most methods read only element [0] and assume it exists.
        /// </summary>
        private AndromedaPeptide[][] peptides;
        /// <summary>
        /// Ascending after construction, Merge and SortMultipletIndices; ContainsIndex and
        /// GetBestPeptidesAt binary-search this array.
        /// </summary>
        private Int32[] multipletIndices;
        private UInt16[][] fixedModifications;
        /// <summary>
        /// Per entry, whether the top candidate passed IsForward against the ProteinSet given at
        /// construction. It is stored and read back, not recomputed when the peptides change.
        /// </summary>
        private Boolean[] isHighestScoringCorrect;

        /// <summary>
        /// Gives direct access to the fixed-modification arrays; unlike ScanNumbers it never calls
        /// Read, so it is null until data are built or loaded.
        /// </summary>
        public UInt16[][] FixedModifications
        {
            get { return fixedModifications; }
            private set { fixedModifications = value; }
        }

        /// <summary>
        /// Reindexes all five arrays with the same index array o, so they stay aligned; new entry k
        /// is old entry o[k]. It does not call Read, so the arrays must already be present.
        /// </summary>
        internal void ApplyOrder(Int32[] o)
        {
            scanNumbers = ArrayUtils.SubArray(scanNumbers, o);
            peptides = peptides.SubArray(o);
            multipletIndices = multipletIndices.SubArray(o);
            fixedModifications = fixedModifications.SubArray(o);
            isHighestScoringCorrect = isHighestScoringCorrect.SubArray(o);
        }

        /// <summary>
        /// Reorders every entry by ascending multiplet index, which restores the order that the
        /// binary searches and Reduce rely on.
        /// </summary>
        internal void SortMultipletIndices()
        {
            Int32[] o = multipletIndices.Order();
            ApplyOrder(o);
        }

        /// <summary>
        /// Builds a key from the top candidate's non-label modifications, counted per (modification
        /// id, residue) pair over its sequence. Index is an entry position, not a multiplet index.
        /// </summary>
        internal ModificationKey GetMods(Int32 index)
        {
            if (peptides == null)
                Read();
            
            AndromedaPeptide ap = peptides[index][0];
            Dictionary<Tuple<UInt16, Char>, Int32> var_mods = ap.Modifications.CountNonlabels(ap.Sequence);

            return new ModificationKey(var_mods);
        }

        /// <summary>
        /// Loads from file on first use. If Read finds no file, scanNumbers stays null.
        /// </summary>
        internal Int32 Count
        {
            get
            {
                if (scanNumbers == null)
                    Read();
                return scanNumbers.Length;
            }
        }

        internal int[] ScanNumbers
        {
            get
            {
                if (scanNumbers == null)
                    Read();
                return scanNumbers;
            }
        }

        internal int[] MultipletIndices
        {
            get
            {
                if (multipletIndices == null)
                    Read();
                return multipletIndices;
            }
        }

        /// <summary>
        /// Write-only path setter; it takes effect on the next Read or Write and does not clear
        /// arrays already loaded.
        /// </summary>
        internal String FilePath
        {
            set
            {
                filePath = value;
            }
        }

        #region Constructors

        /// <summary>
        /// Lazy form: no arrays are filled here, and the first accessor that sees a null array
        /// loads them from filePath.
        /// </summary>
        internal IdentificationsSp(String filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Builds the entries from search queries. Queries are sorted by multiplet index, each
        /// candidate list is ranked by score, entries without candidates are dropped, forward flags
        /// are computed, and duplicate multiplets are collapsed.
        /// </summary>
        internal IdentificationsSp(IList<AndromedaQuerySp> queries, String filePath, ProteinSet proteinSet)
        {
            this.filePath = filePath;

            this.scanNumbers = new Int32[queries.Count];
            this.multipletIndices = new Int32[queries.Count];

            this.peptides = new AndromedaPeptide[queries.Count][];
            this.FixedModifications = new UInt16[queries.Count][];

            for (Int32 i = 0; i < this.scanNumbers.Length; i++)
            {
                this.multipletIndices[i] = queries[i].Index;
            }

            // Queries are ordered by multiplet index first so that Reduce later finds duplicate
            // indices next to each other.
            Int32[] indicesOrder = this.multipletIndices.Order();
            this.multipletIndices = this.multipletIndices.SubArray(indicesOrder);
            queries = queries.SubArray(indicesOrder);

            for (Int32 i = 0; i < queries.Count; i++)
            {
                this.peptides[i] = queries[i].GetPeptides();
                FixedModifications[i] = queries[i].FixedMods;

                // Negating the scores lets the ascending Order() produce a descending ranking. For
                // example, scores 50, 90, 70 become -50, -90, -70, which orders the indices 1, 2,
                // 0, so the candidate scoring 90 moves to position 0.
                Double[] scores = new Double[peptides[i].Length];
                for (Int32 j = 0; j < scores.Length; j++)
                {
                    scores[j] = -peptides[i][j].Score;
                }
                Int32[] order = scores.Order();
                this.peptides[i] = this.peptides[i].SubArray(order);
                this.scanNumbers[i] = queries[i].ScanNum;
                this.multipletIndices[i] = queries[i].Index;
            }

            // Only entries with at least one candidate survive, because IsHighestScoringCorrect
            // and Reduce read peptides[i][0].
            List<Int32> withPeptides = new List<int>();
            for (Int32 i = 0; i < this.scanNumbers.Length; i++)
            {
                if (this.peptides[i].Length > 0)
                {
                    withPeptides.Add(i);
                }
            }
            Int32[] preserved = withPeptides.ToArray();
            this.scanNumbers = scanNumbers.SubArray(preserved);
            this.multipletIndices = multipletIndices.SubArray(preserved);
            this.peptides = peptides.SubArray(preserved);
            this.FixedModifications = FixedModifications.SubArray(preserved);
            // Allocated after filtering so its length matches the surviving entries.
            this.isHighestScoringCorrect = new bool[multipletIndices.Length];

            for (int i = 0; i < this.isHighestScoringCorrect.Length; i++)
            {
                // Runs before Reduce, so every entry gets a flag, including entries that Reduce
                // will later discard.
                this.isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
            }

            // The inputs are bound to Reduce's parameters before its out parameters overwrite the
            // fields with the collapsed arrays.
            Reduce(
                multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect,
                out multipletIndices, out scanNumbers, out peptides, out fixedModifications, out isHighestScoringCorrect);
        }

        #endregion

        /// <summary>
        /// Returns the whole ranked candidate list for an entry position, with the best candidate
        /// first.
        /// </summary>
        internal AndromedaPeptide[] GetPeptidesAt(int index)
        {
            if (peptides == null)
                Read();

            return peptides[index];
        }
        
        /// <summary>
        /// Score of the rank-0 candidate. The entry must hold at least one candidate.
        /// </summary>
        internal double GetHighestScore(int index)
        {
            if (peptides == null)
                Read();

            return peptides[index][0].Score;
            
        }
        /// <summary>
        /// Compares the top candidate with the first lower-ranked candidate whose sequence differs,
        /// skipping same-sequence variants such as other modification placements. For example,
        /// scores 120 (AAK), 110 (AAK), 80 (GGR) give 120 - 80 = 40. If every candidate has the top
        /// sequence, the result is the full top score.
        /// </summary>
        internal double GetDeltaScore(Int32 index)
        {
            if (peptides == null)
                Read();

            AndromedaPeptide[] ap = peptides[index];
            Double score = ap[0].Score;
            String sequence = ap[0].Sequence;
            Double nextHighest = 0.0;
            for (int i = 1; i < ap.Length; i++)
            {
                if (!ap[i].Sequence.Equals(sequence))
                {
                    nextHighest = ap[i].Score;
                    break;
                }
            }
            Double deltaScore = score - nextHighest;
            return deltaScore;
        }

        internal string GetBestSequence(int index)
        {
            if (peptides == null)
                Read();

            return peptides[index][0].Sequence;
        }

        /// <summary>
        /// Used by the query constructor while the arrays are already filled. It tests only the
        /// rank-0 candidate.
        /// </summary>
        private Boolean IsHighestScoringCorrect(Int32 index, ProteinSet proteinSet)
        {
            AndromedaPeptide[] peps = this.GetPeptidesAt(index);
            AndromedaPeptide p = peps[0];

            return p.IsForward(proteinSet);
        }

        /// <summary>
        /// Returns the stored flag without calling Read, so the data must already be built or
        /// loaded.
        /// </summary>
        internal Boolean IsHighestScoringCorrect(Int32 index) 
        {
            
            return isHighestScoringCorrect[index];
        }

        internal Boolean[] HighestScoringCorrect
        {
            get
            {
                return isHighestScoringCorrect;
            }
        }

        /// <summary>
        /// Loads all five arrays from filePath in the layout produced by Write, replacing whatever
        /// was held before.
        /// </summary>
        internal void Read()
        {
            // Returning here leaves the arrays as they were, which is null when nothing has been
            // loaded yet.
            if (!File.Exists(filePath)) // this can happen in ILselected mode
                return;

            using (BinaryReader r = FileUtils.GetBinaryReader(filePath))
            {
                // Layout: the entry count, then per entry the scan number, the multiplet index,
                // the candidate count and candidates, the fixed-modification count and values, and
                // the forward flag.
                Int32 n = r.ReadInt32();

                scanNumbers = new Int32[n];
                multipletIndices = new Int32[n];
                peptides = new AndromedaPeptide[n][];
                FixedModifications = new UInt16[n][];
                isHighestScoringCorrect = new Boolean[n];

                for (Int32 i = 0; i < scanNumbers.Length; i++)
                {
                    scanNumbers[i] = r.ReadInt32();
                    multipletIndices[i] = r.ReadInt32();
                    Int32 np = r.ReadInt32();
                    peptides[i] = new AndromedaPeptide[np];
                    for (Int32 j = 0; j < peptides[i].Length; j++)
                    {
                        // Each candidate reads its own record, so this loop depends on
                        // AndromedaPeptide's constructor staying in step with
                        // AndromedaPeptide.Write.
                        peptides[i][j] = new AndromedaPeptide(r);
                    }
                    np = r.ReadInt32();
                    FixedModifications[i] = new UInt16[np];
                    for (Int32 j = 0; j < FixedModifications[i].Length; j++)
                    {
                        FixedModifications[i][j] = r.ReadUInt16();
                    }
                    isHighestScoringCorrect[i] = r.ReadBoolean();
                }
                r.Close();
            }
        }

        /// <summary>
        /// Serializes the arrays in exactly the order Read expects. All five arrays must be
        /// non-null and the same length.
        /// </summary>
        internal void Write()
        {
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
            using (BinaryWriter w = FileUtils.GetBinaryWriter(filePath))
            {
                w.Write(scanNumbers.Length);
                for (Int32 i = 0; i < scanNumbers.Length; i++)
                {
                    w.Write(scanNumbers[i]);
                    w.Write(multipletIndices[i]);
                    w.Write(peptides[i].Length);
                    for (Int32 j = 0; j < peptides[i].Length; j++)
                    {
                        // The candidates keep their ranked order on disk, so index 0 is still the
                        // top candidate after a reload.
                        peptides[i][j].Write(w);
                    }
                    w.Write(FixedModifications[i].Length);
                    for (Int32 j = 0; j < FixedModifications[i].Length; j++)
                    {
                        w.Write(FixedModifications[i][j]);
                    }
                    w.Write(isHighestScoringCorrect[i]);
                }
                w.Flush();
                w.Close();
            }
        }

        /// <summary>
        /// Replaces only the candidate lists. The caller must supply one list per existing entry,
        /// in the same order, because the other arrays and the stored forward flags are left as
        /// they are.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn)
        {
            peptides = peptidesIn;
        }

        /// <summary>
        /// Installs all five arrays as given, with no sorting and no Reduce. The indices in indexIn
        /// must therefore already be ascending for ContainsIndex and GetBestPeptidesAt.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn, Int32[] indexIn, Int32[] scanNumbersIn, UInt16[][] fixedModificationsIn, Boolean[] isHighestScoringCorrectIn)
        {
            peptides = peptidesIn;
            this.multipletIndices = indexIn;
            this.scanNumbers = scanNumbersIn;
            this.FixedModifications = fixedModificationsIn;
            this.isHighestScoringCorrect = isHighestScoringCorrectIn;
        }

        /// <summary>
        /// Keeps only the entry positions listed in indi, in that order, across all five arrays. It
        /// does not call Read.
        /// </summary>
        internal void Extract(Int32[] indi)
        {
            scanNumbers = scanNumbers.SubArray(indi);
            multipletIndices = multipletIndices.SubArray(indi);
            peptides = peptides.SubArray(indi);
            FixedModifications = FixedModifications.SubArray(indi);
            isHighestScoringCorrect = isHighestScoringCorrect.SubArray(indi);
        }

        /// <summary>
        /// Adds, for every entry whose top candidate passes the score and delta-score thresholds,
        /// that candidate's sequence to the set of each protein it maps to. Sets are created on
        /// demand.
        /// </summary>
        internal void FillProteinToPepTable(
            Dictionary<string, HashSet<string>> protIdToPepSeqs, ProteinSet proteinSet, DorleRaParams mqpar, MsmsData msmsData, 
            GroupParams param)
        {
            if (peptides == null)
                this.Read();

            // add peptide to protein table
            foreach (AndromedaPeptide[] ap in peptides)
            {
                // Only the rank-0 candidate of each entry is considered.
                AndromedaPeptide pep = ap[0];
                Int32[] proteinIndices = pep.ProteinIndex;

                if (!DigestionUtil.ValidPeptide(pep.Sequence))
                { // this should not happen
                    continue;
                }

                String q = pep.Sequence;
                if (!DigestionUtil.ValidPeptide(q))
                    continue;

                // The number of true modifications selects the thresholds: a count of zero applies
                // the unmodified-peptide minimums, and any other count applies the
                // modified-peptide minimums.
                PeptideModificationState ms = pep.Modifications.GetTrueModifications();

                Double score = pep.Score;
                // The delta score is computed from the whole ranked list with q as the reference
                // sequence.
                Double deltaScore = Identifications.CalcDeltaScore(ap, q, score);
                if (score < (ms.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides)) 
                    continue;
                if (deltaScore < (ms.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides)) 
                    continue;

                // Keys are protein names from proteinSet, and the values hold plain sequences, so
                // modified forms of one sequence are stored once per protein.
                foreach (Int32 proteinIndex in proteinIndices)
                {
                    String proteinId = proteinSet.GetName(proteinIndex);
                    if (!protIdToPepSeqs.ContainsKey(proteinId))
                        protIdToPepSeqs.Add(proteinId, new HashSet<string>());

                    String pepSeq = pep.Sequence;
                    if (!protIdToPepSeqs[proteinId].Contains(pepSeq))
                        protIdToPepSeqs[proteinId].Add(pepSeq);
                }

            }
        }

        /// <summary>
        /// For each entry, rebuilds an MS/MS hit for the ranked candidates using precursor and
        /// spectrum data of its scan. It removes peaks already explained by an existing
        /// identification of that scan, rescores the hit, and attaches accepted hits as evidence on
        /// the matching IdentifiedPeptide.
        /// </summary>
        internal void ProcessPeptides(DorleRaParams mqpar, int fileIndex,
            Dictionary<string, Int32> proteinIdToGroupIndex, PeakListLayer peakList, 
            RawFileLayer rf, RunLayer run, MsmsData msmsData, IdentifiedPeptide[] identifiedPeptides, 
            String[] peptideSequences, ReQuantResult reQuantResult, ProteinSet proteinSet)
        {
            if (peptides == null)
                Read();

            // Enzyme settings come from the group parameters of this file and are passed to the
            // scoring call.
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            EnzymeMode enzymeMode = param.enzymeMode;
            Double[] preMonoMzs = rf.Ms2MonoisotopicMz;

            for (Int32 i = 0; i < peptides.Length; i++)
            {
                AndromedaPeptide[] p = peptides[i];
                
                Int32 scanNumber = this.scanNumbers[i];

                int ms2Ind = rf.GetMs2IndexFromScanNumber(scanNumber);

                // These defaults (NaN or -1) remain when ms2Ind is negative, and the hit is still
                // built with them.
                int scanEventNumber = -1;
                double mz = Double.NaN;
                double preMonoMz = Double.NaN;
                float rt = Single.NaN;
                float parInFWindow = Single.NaN;
                float parInFTotal = Single.NaN;
                float parBpFraction = Single.NaN;

                float preIntensity = float.NaN;
                float apexFraction = float.NaN;
                float apexOffsetTime = float.NaN;
                int preScanNumber = -1;
                int apexOffset = -1;
                
                if (ms2Ind >= 0)
                {
                    scanEventNumber = rf.GetScanEventNumberForMs2Ind(ms2Ind);
                    mz = rf.GetMs2ParentMz(ms2Ind);
                    preMonoMz = preMonoMzs[ms2Ind];
                    rt = rf.GetMs2Time(ms2Ind);
                    parInFWindow = peakList.GetMs2ParentIntensityFractionWindow(ms2Ind);
                    parInFTotal = peakList.GetMs2ParentIntensityFractionTotal(ms2Ind);
                    parBpFraction = peakList.GetMs2ParentBasePeakFraction(ms2Ind);

                    peakList.GetMs2PrecursorData(ms2Ind,
                        out preScanNumber, out preIntensity, out apexFraction, out apexOffset, out apexOffsetTime);
                }

                // The multiplet of this entry supplies the precursor charge used for the
                // theoretical fragments below.
                Multiplet topologicalFeature = peakList.GetMultiplet(multipletIndices[i]);
                int preCharge = peakList.GetMultipletCharge(topologicalFeature);
                MsmsSpectrum ms2 = msmsData.GetSpectrumFromScanNumber(scanNumber);


                String massAnalyzerString = ms2.massAnalyzer;
                String fragTypeString = ms2.fragType;
                Double[] masses = ms2.masses;
                Single[] intensities = ms2.intensities;

                if (massAnalyzerString == null) // msms scan has been ignored or we are in ILselected mode
                {
                    continue;
                }

                FragmentationType fragType = FragmentationType.FromName(fragTypeString);
                // Fragment tolerance and ion-type settings are looked up by the spectrum's
                // mass-analyzer name.
                FragmentSpectrumSettings ess = mqpar.msmsParams[massAnalyzerString];

                #region delete fragment ions with masses which are explained by the already identified modified peptide

                String idSequence;
                PeptideModificationState idMods;
                UInt16[] idFixedMods;
                // When the scan already carries an identification, theoretical fragment masses of
                // that peptide are computed, with its fixed modifications expanded onto its
                // residues and its variable modifications as given.
                if (run.IsIdentified(scanNumber, out idSequence, out idMods, out idFixedMods, proteinSet))
                {
                    Dictionary<Char, UInt16> fixedModDict = Modification.ToDictionary(Tables.FromIndices(idFixedMods));
                    PeptideModificationState fixedModState = PeptideModificationState.FillFixedModifications(idSequence, fixedModDict);
                    PeakAnnotation[] annotations;
                    Int32[] annotationIndices;
                    Double[] queryMasses = fragType.GetQueryMasses(idSequence, fixedModState, idMods, preCharge,
                        out annotations, out annotationIndices, true, true, true, true, true, true, new Double[0], new Char[0], null, null);
                    // Sorting lets ClosestIndex find the nearest theoretical mass for each
                    // observed peak.
                    Array.Sort(queryMasses);
                    List<Int32> unexplained = new List<Int32>();
                    // Keeps only the peaks whose nearest theoretical mass fails MassMatch under
                    // this analyzer's tolerance; peaks the existing identification explains are
                    // removed.
                    for (Int32 j = 0; j < masses.Length; j++)
                    {
                        Int32 closest = ArrayUtils.ClosestIndex(queryMasses, masses[j]);
                        if (!ess.MassMatch(masses[j], queryMasses[closest]))
                        {
                            unexplained.Add(j);
                        }
                    }
                    // Masses and intensities are filtered with the same indices so they stay
                    // paired. Reassigning the locals leaves ms2's own arrays unchanged.
                    Int32[] kept = unexplained.ToArray();
                    masses = masses.SubArray(kept);
                    intensities = intensities.SubArray(kept);
                }
                #endregion

                MsmsMassAnalyzer massAnalyzer = MsmsMassAnalyzer.FromName(massAnalyzerString);

                // The hit carries the full ranked candidate list and this entry's fixed
                // modifications.
                MsmsHit msmsHit = new MsmsHit(p, scanNumber, scanEventNumber, fileIndex, QueryType.Multiplet, -1,
                    rt, mz, preMonoMz,
                    this.FixedModifications[i], param.multiplicity, param.Labels, fragType.Index, massAnalyzer.Index,
                    parInFWindow, parInFTotal, parBpFraction, preScanNumber, preIntensity, apexFraction, apexOffset, apexOffsetTime, ms2Ind);

                // Scoring uses the possibly reduced peak lists, so peaks explained by the existing
                // identification cannot add to the score.
                msmsHit.CalcAndromedaScore(
                    ess.MatchTolerance, ess.MatchToleranceInPpm, ess.Topx, mqpar.topxWindow, mqpar.fixedModifications, masses, intensities, fragType,
                    ess.HigherCharges, ess.IncludeWater, ess.IncludeAmmonia, ess.DependentLosses, enzymes, enzymeMode, 3, false);

                // peptideSequences must be sorted under the default string comparer for
                // BinarySearch. A negative result means the top sequence has no IdentifiedPeptide
                // slot.
                int pepIndex = Array.BinarySearch(peptideSequences, p[0].Sequence);

                if (pepIndex < 0) // this has been established earlier, but apparently not everywhere
                    continue;

                if (Identifications.ValidMatch(msmsHit, mqpar))
                {
                    // Collects the distinct protein-group indices of the top candidate's proteins.
                    // Proteins without an entry in proteinIdToGroupIndex are skipped.
                    HashSet<int> processedGroupIndices = new HashSet<int>();
                    foreach (int proteinIndex in p[0].ProteinIndex)
                    {
                        String proteinId = proteinSet.GetName(proteinIndex);
                        if (!proteinIdToGroupIndex.ContainsKey(proteinId))
                            continue;
                        int proteinGroupIndex = proteinIdToGroupIndex[proteinId];

                        if (!processedGroupIndices.Contains(proteinGroupIndex))
                            processedGroupIndices.Add(proteinGroupIndex);
                    }

                    // uniqueProtein means the peptide maps to exactly one protein, and uniqueGroup
                    // means its mapped proteins fall into exactly one group. Both flags are
                    // written after each accepted hit, so the last accepted hit for a sequence
                    // decides them.
                    Boolean uniqueProtein = p[0].ProteinIndex.Length == 1;
                    Boolean uniqueGroup = processedGroupIndices.Count == 1;

                    AddSecondPeptideHit(
                        identifiedPeptides[pepIndex], msmsHit, p, fileIndex, multipletIndices[i], topologicalFeature, peakList);

                    identifiedPeptides[pepIndex].UniqueProtein = uniqueProtein;
                    identifiedPeptides[pepIndex].UniqueGroup = uniqueGroup;
                }
            }
        }

        /// <summary>
        /// Finds or creates the ModificationSpecificPeptide keyed by the top candidate's true
        /// modification counts. A new one takes the IdentifiedPeptide's mass, and the evidence is
        /// then added to it.
        /// </summary>
        private static void AddSecondPeptideHit(
            IdentifiedPeptide ip, MsmsHit msmsHit, IList<AndromedaPeptide> p, Int32 fileIndex, 
            Int32 multipletId, Multiplet multiplet, PeakListLayer peakList)
        {
            PeptideModificationCounts pmc = p[0].Modifications.GetTrueModifications().ProjectToCounts();
            if (!ip.modifiedPeptides.ContainsKey(pmc))
            {
                ModificationSpecificPeptide msp = new ModificationSpecificPeptide(ip.Mass, pmc);
                ip.modifiedPeptides.Add(pmc, msp);

            }
            AddSecondPeptideHit(ip.modifiedPeptides[pmc], msmsHit, fileIndex, multipletId, multiplet, peakList);
        }

        /// <summary>
        /// Wraps the multiplet's retention times, ratios, intensities, masses and counts in a new
        /// evidence object. The evidence is appended to the peptide and then given the hit.
        /// </summary>
        private static void AddSecondPeptideHit(
            ModificationSpecificPeptide msp, MsmsHit msmsHit, Int32 fileIndex, Int32 multipletId,
            Multiplet multiplet, PeakListLayer peakList)
        {
            // Both the calibrated retention time and the raw multiplet retention time are stored
            // in the evidence.
            float rt = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
            MultipletSecpepEvidence mse = new MultipletSecpepEvidence(
                multipletId, fileIndex, peakList.GetMultipletCharge(multiplet), rt, multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax,
                multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection,
                multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, 
                multiplet.Niso, multiplet.Nscans);
            msp.Evidence.Add(mse);
            mse.AddMsmsHit(msmsHit);
        }

        #region Dispose

        /// <summary>
        /// Disposes every candidate and nulls all arrays. Because the fields become null, lazy
        /// accessors such as Count will call Read again afterwards.
        /// </summary>
        internal void DeepDispose()
        {
            scanNumbers = null;
            multipletIndices = null;
            if (peptides != null)
            {
                for (Int32 i = 0; i < peptides.Length; i++)
                {
                    if (peptides[i] != null)
                    {
                        for (Int32 j = 0; j < peptides[i].Length; j++)
                        {
                            if (peptides[i][j] != null)
                            {
                                peptides[i][j].Dispose();
                                peptides[i][j] = null;
                            }
                        }
                        peptides[i] = null;
                    }
                }
            }
            peptides = null;
            if(FixedModifications != null)
            {
                for(Int32 i = 0; i < FixedModifications.Length; i++)
                {
                    FixedModifications[i] = null;
                }
                FixedModifications = null;
            }
            isHighestScoringCorrect = null;
        }

        #endregion

        #region Merge

        /// <summary>
        /// Combines other's entries into this instance and keeps the result sorted by multiplet
        /// index. Reduce runs only when both sides already hold data.
        /// </summary>
        internal void Merge(IdentificationsSp other)
        {
            // With no data on either side, this leaves empty arrays, including
            // isHighestScoringCorrect.
            if (scanNumbers == null && other == null)
            {
                scanNumbers = new Int32[0];
                peptides = new AndromedaPeptide[0][];
                multipletIndices = new Int32[0];
                FixedModifications = new UInt16[0][];
                isHighestScoringCorrect = new Boolean[0];
            }
            else if (other == null || other.scanNumbers == null)
            {
                // Nothing is added here. The current arrays are kept, or stay null when this
                // instance had none and other is non-null but holds no data.
                return;
            }
            else if (scanNumbers == null)
            {
                // Takes over other's arrays and only sorts them by multiplet index.
                scanNumbers = other.scanNumbers;
                peptides = other.peptides;
                multipletIndices = other.multipletIndices;
                FixedModifications = other.FixedModifications;
                isHighestScoringCorrect = other.isHighestScoringCorrect;
                Int32[] order = multipletIndices.Order();
                scanNumbers = scanNumbers.SubArray(order);
                peptides = peptides.SubArray(order);
                multipletIndices = multipletIndices.SubArray(order);
                FixedModifications = FixedModifications.SubArray(order);
                isHighestScoringCorrect = isHighestScoringCorrect.SubArray(order);
            }
            else
            { 
                // Concatenating and then sorting by multiplet index puts matching entries from
                // both sides next to each other, which Reduce needs.
                scanNumbers = scanNumbers.Concat(other.scanNumbers);
                peptides = peptides.Concat(other.peptides);
                multipletIndices = multipletIndices.Concat(other.multipletIndices);
                FixedModifications = FixedModifications.Concat(other.FixedModifications);
                isHighestScoringCorrect = isHighestScoringCorrect.Concat(other.isHighestScoringCorrect);
                Int32[] order = multipletIndices.Order();
                scanNumbers = scanNumbers.SubArray(order);
                peptides = peptides.SubArray(order);
                multipletIndices = multipletIndices.SubArray(order);
                FixedModifications = FixedModifications.SubArray(order);
                isHighestScoringCorrect = isHighestScoringCorrect.SubArray(order);
                Reduce(
                    multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect,
                    out multipletIndices, out scanNumbers, out peptides, out fixedModifications, out isHighestScoringCorrect);
            }
        }

        /// <summary>
        /// peptides are not allowed to be shared between multiplets!
        /// </summary>
        private static void Reduce(
            IList<Int32> indices1, IList<Int32> scanNumbers1, IList<AndromedaPeptide[]> peptides1, IList<UInt16[]> fixedModifications1, IList<Boolean> isHighestScoringCorrect1, 
            out Int32[] indices2, out Int32[] scanNumbers2, out AndromedaPeptide[][] peptides2, out UInt16[][] fixedModifications2, out Boolean[] isHighestScoringCorrect2)
        {
            // Empty input returns empty arrays before any [0] access.
            if (indices1.Count == 0)
            {
                indices2 = new Int32[0];
                scanNumbers2 = new Int32[0];
                peptides2 = new AndromedaPeptide[0][];
                fixedModifications2 = new UInt16[0][];
                isHighestScoringCorrect2 = new Boolean[0];

                return;
            }

            List<Int32> indexList = new List<int>();
            List<Int32> scanList = new List<int>();
            List<AndromedaPeptide[]> pepList = new List<AndromedaPeptide[]>();
            List<UInt16[]> ffmList = new List<UInt16[]>();
            List<Boolean> highestCorrectList = new List<bool>();


            // Walks the entries in order and keeps one entry per run of equal multiplet indices. A
            // later entry replaces the kept one only when its top score is strictly higher, so
            // ties keep the earlier entry. For example, indices 3, 3, 5 with top scores 40, 60, 20
            // become indices 3, 5 with scores 60, 20. Only adjacent duplicates merge, so indices1
            // must be sorted.
            indexList.Add(indices1[0]);
            scanList.Add(scanNumbers1[0]);
            pepList.Add(peptides1[0]);
            ffmList.Add(fixedModifications1[0]);
            highestCorrectList.Add(isHighestScoringCorrect1[0]);

            for (int i = 1; i < indices1.Count; i++)
            {
                // Compared with the last kept entry, not with the previous input entry.
                if (indices1[i] == indexList[indexList.Count - 1])
                {
                    if (pepList[pepList.Count - 1][0].Score < peptides1[i][0].Score)
                    {
                        pepList[pepList.Count - 1] = peptides1[i];
                        indexList[indexList.Count - 1] = indices1[i];
                        scanList[scanList.Count - 1] = scanNumbers1[i];
                        ffmList[ffmList.Count - 1] = fixedModifications1[i];
                        highestCorrectList[highestCorrectList.Count - 1] = isHighestScoringCorrect1[i];
                    }
                }
                else
                {
                    pepList.Add(peptides1[i]);
                    indexList.Add(indices1[i]);
                    scanList.Add(scanNumbers1[i]);
                    ffmList.Add(fixedModifications1[i]);
                    highestCorrectList.Add(isHighestScoringCorrect1[i]);
                }
            }
            indices2 = indexList.ToArray();
            peptides2 = pepList.ToArray();
            scanNumbers2 = scanList.ToArray();
            fixedModifications2 = ffmList.ToArray();
            isHighestScoringCorrect2 = highestCorrectList.ToArray();
        }

        #endregion

        /// <summary>
        /// Adds each entry's top-candidate sequence to x; existing members of the set are
        /// unaffected.
        /// </summary>
        internal void AddSequences(HashSet<String> x)
        {
            if (peptides == null)
                Read();

            foreach (AndromedaPeptide[] p in peptides)
            {
                x.Add(p[0].Sequence);
            }
        }

        /// <summary>
        /// Reading MultipletIndices may trigger Read. The binary search needs the indices to be
        /// ascending, and the method returns false when no data could be loaded.
        /// </summary>
        internal Boolean ContainsIndex(Int32 ind)
        {
            if (this.MultipletIndices == null)
                return false;
            else
                return Array.BinarySearch(this.MultipletIndices, ind) >= 0;
        }

        /// <summary>
        /// Same lookup as the overload below, discarding the fixed modifications and scan number.
        /// </summary>
        public AndromedaPeptide[] GetBestPeptidesAt(Int32 index)
        {
            UInt16[] fixedMods;
            Int32 scanNumber;
            return this.GetBestPeptidesAt(index, out fixedMods, out scanNumber);
        }

        /// <summary>
        /// Looks up entries by multiplet index rather than position. It returns the ranked
        /// candidates of the best-scoring entry with that index, or null with scanNumber -1 when
        /// none exists.
        /// </summary>
        public AndromedaPeptide[] GetBestPeptidesAt(Int32 index, out UInt16[] fixedMods, out Int32 scanNumber)
        {
            Int32 min = 0;
            Int32 max = 0;
            Int32[] mi = this.MultipletIndices;

            if (mi == null)
            { 
                fixedMods = null;
                scanNumber = -1;
                return null; 
            }

            // The code treats a negative min as absent, and min..max as the run of positions whose
            // multiplet index equals the requested index.
            ArrayUtils.BinarySearchWithTies(mi, index, ref min, ref max);
            if (min < 0)
            {
                fixedMods = null;
                scanNumber = -1;
                return null;
            }
            else if (min == max)
            {
                fixedMods = fixedModifications[min];
                scanNumber = scanNumbers[min];
                return this.peptides[min];
            }
            else
            {
                // Among tied positions, the entry with the highest top score wins; with equal
                // scores the first one is kept because the comparison is strict.
                Int32 savedIndex = -1;
                Double savedScore = Double.MinValue;
                for (Int32 i = min; i <= max; i++)
                {
                    AndromedaPeptide[] p = peptides[i];
                    if (p[0].Score > savedScore)
                    {
                        savedIndex = i;
                        savedScore = p[0].Score;
                    }
                }
                fixedMods = fixedModifications[savedIndex];
                scanNumber = scanNumbers[savedIndex];
                return this.peptides[savedIndex];
            }
        }
    }
}
