/*
 * Represents one MS1 precursor, with its mass, charge, retention time and amino-acid counts. It
 * gathers correlated MS2 features of three kinds: multiplets, isotope clusters and single peaks,
 * each stored with a correlation value. GetSpectrum merges these features into one mass-sorted
 * AifSpectrum. CalcScore searches database peptides within the mass tolerance, ranks them with
 * GetBestN (optionally filtered by retention time) and keeps the best candidate in mpep.
 * Remove(recalc, ...) depends on that stored candidate: it finds the fragment masses the candidate
 * explains, detaches unexplained features and notifies the rest. Process records feature ownership
 * and writes the spectrum as text and binary. Dispose disposes every feature and nulls the
 * dictionaries, so nothing else may be called afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ObdaLio.Basic;
using ObdaLio.Data;
using BaseLib.Data;
using BaseLib.Num;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Util;
using MsLib.Data.ModPep;
using MsLib.Search;
using MsLib.Fragment;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;

namespace ObdaLio.Aif
{
    public class AifMs1Multi : IDisposable
    {
        /// <summary>
        /// One generator shared by every instance; GetBestN passes it into each CalcAndromedaScore
        /// call.
        /// </summary>
        private static readonly Random2 rand = new Random2();

        /// <summary>
        /// Best candidate from the last CalcScore call, or null when no candidate survived.
        /// GetMatchedMz reads it, so Remove(recalc, ...) uses whatever the last scoring chose.
        /// </summary>
        private DatabaseModifiedPeptide mpep;
        internal double Mass { get; private set; }
        internal int[] Aacounts { get; private set; }
        /// <summary>
        /// Set by CalcScore to the top candidate's score, or 0 when there is no candidate.
        /// </summary>
        internal float Score { get; set; }
        /// <summary>
        /// True when the top candidate's proteins are judged reverse by AndromedaScore.IsReverse;
        /// reset to false on every CalcScore call.
        /// </summary>
        internal bool IsReverse { get; set;  }
        /// <summary>
        /// Top score minus the second score. It equals the top score when only one candidate
        /// remains and 0 when none does.
        /// </summary>
        internal float DeltaScore { get; set; }
        internal double MassTol { get; private set; }
        /// <summary>
        /// Multiplet features mapped to their correlation with this precursor; GetSpectrum uses
        /// that value as the correlation of every peak the multiplet contributes.
        /// </summary>
        internal Dictionary<AifMs2Multi, float> Ms2Sil { get; private set; }
        /// <summary>
        /// Isotope-cluster features with their correlation. Remove(AifMs2IsoPeak) checks this
        /// dictionary and Ms2Peak, since both use the same key type.
        /// </summary>
        internal Dictionary<AifMs2IsoPeak, float> Ms2Iso { get; private set; }
        /// <summary>
        /// Single-peak features with their correlation; these are the only peaks GetSpectrum marks
        /// as not singly charged and gives weight 1.
        /// </summary>
        internal Dictionary<AifMs2IsoPeak, float> Ms2Peak { get; private set; }
        /// <summary>
        /// Position of this precursor in its collection.
        /// </summary>
        internal int Index { get; private set; }
        internal float Intensity { get; private set; }
        internal float RetentionTime { get; private set; }
        internal string Sequence { get; private set; }
        internal PeptideModificationState Modifications { get; private set; }
        /// <summary>
        /// Used with Mass in the m/z formula of Mz and Write, so it must be nonzero.
        /// </summary>
        internal int Charge { get; private set; }

        /// <summary>
        /// All three feature dictionaries start empty and are filled later through Add, AddIso and
        /// AddPeak. The aacounts array reference is stored as given, not copied.
        /// </summary>
        internal AifMs1Multi(double mass, int index, float intensity, double massTol, int charge, int[] aacounts,
            float retentionTime)
        {
            Ms2Sil = new Dictionary<AifMs2Multi, float>();
            Ms2Iso = new Dictionary<AifMs2IsoPeak, float>();
            Ms2Peak = new Dictionary<AifMs2IsoPeak, float>();
            this.Mass = mass;
            this.Index = index;
            this.Intensity = intensity;
            this.MassTol = massTol;
            this.Charge = charge;
            this.Aacounts = aacounts;
            this.RetentionTime = retentionTime;
        }

        /// <summary>
        /// Chooses which of the two values from the last CalcScore call is used to rank this
        /// precursor.
        /// </summary>
        internal float GetScore(bool useDeltaScore)
        {
            return useDeltaScore ? DeltaScore : Score;
        }

        /// <summary>
        /// Scoring runs in order: find candidates by precursor mass, build the spectrum, score and
        /// rank, optionally drop candidates whose predicted retention time disagrees, then store
        /// the top result. Calling it again overwrites all stored results.
        /// </summary>
        internal void CalcScore(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet,
            char[] aa, DorleRaParams ap, bool singlet, AndromedaParams sp, Modification[][] lMods, bool hasDependentMods,
            Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod,
            ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, Peptide> peptideCache,
            Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode, bool storeSequence,
            bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            RtPredictData rtPredictData, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Candidates lie in a symmetric window around the precursor mass; for example, Mass
            // 1500.0 with MassTol 0.01 gives 1499.99 to 1500.01.
            DatabaseModifiedPeptide[] mpeps = modifiedPeptideSet.GetPeptidesInRange(Mass - MassTol, Mass + MassTol);

            // The spectrum is rebuilt from the current features on every call and disposed once
            // GetBestN has finished with it.
            AifSpectrum spectrum = GetSpectrum(aa, ap, singlet);
            float[] scores;
            string[] sequences;
            PeptideModificationState[] mods;
            bool[] isReverse;
            int[] bestInds;
            // n is 2 so that a runner-up remains for the delta score; maxMods is also 2, so any
            // candidate carrying more than two modifications is rejected.
            GetBestN(mpeps, peptideSet, modifiedPeptideSet, proteinSet, sp, spectrum.Masses, spectrum.Corrs,
                spectrum.Weights, spectrum.MultipletInds, spectrum.Aacounts, spectrum.IsCharge1, spectrum.Corrs, Charge,
                out scores, out sequences, out mods, out isReverse, 2, lMods, hasDependentMods, dependentMods, vmods,
                fmods, ntermMod, ctermMod, lmodShifts, aa, Aacounts, peptideCache, massListCache, 2, Mass, out bestInds,
                enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, true, AndromedaScore.Correction,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);

            spectrum.Dispose();

            // Without prediction data every ranked candidate is kept.
            if (rtPredictData != null)
            {
                FilterRetentionTime(rtPredictData, ref scores, ref sequences, ref mods, ref isReverse, ref bestInds);
            }

            // Cleared on every call; it is filled again only when storeSequence is set.
            Modifications = null;
            // bestInds holds positions into mpeps in ranked order, so its first entry points to
            // the top database peptide even after filtering.
            mpep = bestInds.Length == 0 ? null : mpeps[bestInds[0]];
            float sc = 0, dsc = 0;
            IsReverse = false;
            // Example: scores [45.2, 30.1] give Score 45.2 and DeltaScore 15.1; a single score
            // [20] gives 20 for both; no scores gives 0 for both, with IsReverse false.
            if (scores.Length > 0)
            {
                sc = scores[0];
                dsc = scores[0];
                IsReverse = isReverse[0];
            }
            if (scores.Length > 1)
                dsc = scores[0] - scores[1];
            Score = sc;
            DeltaScore = dsc;

            // Sequence is only written here, so when storeSequence is false it keeps its previous
            // value.
            if (storeSequence)
            {
                string seq = null;
                PeptideModificationState mo = null;
                if (scores.Length > 0)
                {
                    seq = sequences[0];
                    mo = mods[0];
                }
                Sequence = seq;
                Modifications = mo;
            }
        }

        /// <summary>
        /// Scores every candidate against one spectrum, gives -1 to candidates that fail validation
        /// or carry more than maxMods modifications, and ranks the rest by descending score. It
        /// keeps at most n candidates and stops before the first -1. All out arrays stay parallel:
        /// entry k of scores, sequences, mods, isReverse and bestInd describes the same kept
        /// candidate.
        /// </summary>
        public static void GetBestN(IList<DatabaseModifiedPeptide> dmps, PeptideSet peptideSet,
            ModifiedPeptideSet modifiedPeptideSet, ProteinSet proteinSet, AndromedaParams sp,
            double[] fragMasses, float[] fragIntensities, int[] fragWeights, int[] fragSilInds,
            string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorrelation, int charge, out float[] scores, out string[] sequences,
            out PeptideModificationState[] mods, out bool[] isReverse, int n, Modification[][] lMods, bool hasDependentMods,
            Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods,
            ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
            char[] aa, int[] aac,
            Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache, int maxMods, double mass, out int[] bestInd,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            scores = new float[dmps.Count];
            sequences = new string[dmps.Count];
            mods = new PeptideModificationState[dmps.Count];
            // Peptide index per candidate, kept so protein membership can be looked up after
            // ranking.
            long[] peps = new long[dmps.Count];
            FragmentationType fragType = FragmentationType.FromName(sp.FragType);
            Modification[] fixedMods = Tables.ToModifications(sp.FixedModifications);
            double tolerance = sp.FragmentIonTol;
            bool inPpm = sp.FragmentIonTolUnit.Equals("ppm");
            // Top-x ranks and mass bins depend only on the spectrum, so they are computed once and
            // reused for every candidate.
            int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(fragMasses, fragIntensities, sp.TopxWindow);
            double binSize;
            bool[] bins = AndromedaScorePositioning.CalcBins(out binSize, fragMasses, tolerance, inPpm);
            for (int rn = 0; rn < dmps.Count; rn++)
            {
                DatabaseModifiedPeptide dmp = dmps[rn];
                // The sequence is written through out for every candidate, including ones later
                // rejected with -1.
                ModifiedPeptide mp = AndromedaScore.GetModPep(peptideSet, dmp, vmods, lMods, hasDependentMods, dependentMods, fmods, ntermMod, ctermMod, peptideCache, out sequences[rn],
                    hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                peps[rn] = mp.peptideIndex;
                // Candidates whose sequence fails the amino-acid check against aa and aac are
                // marked -1 and never scored.
                if (!AndromedaScore.IsValid(sequences[rn], aa, aac))
                {
                    scores[rn] = -1;
                    mods[rn] = null;
                    continue;
                }
                // cleavage properties
                bool consecutiveCleave = false;
                // Missed cleavages are counted only in Specific enzyme mode; otherwise ncleave
                // stays 0 and consecutiveCleave stays false.
                int ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, sequences[rn], out consecutiveCleave);

                // check n mods
                PeptideModificationCounts mc = mp.modifications.ProjectToCounts();
                ushort[] mtypes = mc.ModificationTypes;
                Modification[] mods2 = new Modification[mtypes.Length];
                int[] moda = new int[mtypes.Length];
                int modn = 0;
                for (int m = 0; m < mtypes.Length; m++)
                {
                    mods2[m] = Tables.ModificationList[mtypes[m]];
                    moda[m] = mc.GetModificationCount(mtypes[m]);
                    modn += moda[m];
                }
                if (modn > maxMods)
                {
                    scores[rn] = -1;
                    mods[rn] = null;
                    continue;
                }

                // The score comes back as a double and is narrowed to float. mods[rn] receives the
                // modification placement chosen by the scorer.
                scores[rn] = (float)AndromedaScore.CalcAndromedaScore(tolerance, inPpm, sp.Topx, sp.TopxWindow, sequences[rn], fixedMods, mods2, moda, fragMasses, specTopx, fragWeights, fragSilInds,
                    fragAacounts, fragIsSinglyCharged, fragCorrelation, charge, out mods[rn], fragType, sp.HigherCharges, true,
                    lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, (ICache<MassListKey, MassListValue>)massListCache, mass, ncleave,
                    consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, binSize, rand);
            }
            // The ascending index order is reversed to put the best scores first.
            int[] inds = scores.Order();
            inds.Revert();
            // Keeps at most n ranked positions.
            if (inds.Length > n) Array.Resize(ref inds, n);
            // Because rejected candidates sit after valid ones in descending order, a -1 can only
            // appear at the tail. Example: scores [12, -1, 8] with n = 3 rank as [0, 2, 1]; the
            // last entry is -1, so n1 becomes 2 and the ranking shrinks to [0, 2]. The loop always
            // finds at least that last -1, so n1 never stays -1.
            if ((inds.Length > 0) && (scores[inds[inds.Length - 1]] == -1))
            {
                int n1 = -1;
                for (int i = 0; i < inds.Length; i++)
                {
                    if (scores[inds[i]] == -1)
                    {
                        n1 = i;
                        break;
                    }
                }
                Array.Resize(ref inds, n1);
            }
            // bestInd holds the same kept candidates as the other outputs, in descending score
            // order, so it is empty when every candidate was dropped.
            bestInd = inds;
            // Each output is reordered by the kept ranking, so position 0 is the best candidate in
            // every array.
            scores = scores.SubArray(inds);
            sequences = sequences.SubArray(inds);
            mods = mods.SubArray(inds);
            peps = peps.SubArray(inds);
            int[][] proteinIndices = new int[inds.Length][];
            for (int i = 0; i < inds.Length; i++)
            {
                // Protein lookups are done only for kept candidates, not for every scored one.
                proteinIndices[i] = AndromedaScore.GetProteinIndices(peps[i], fmods, ntermMod, ctermMod, peptideSet, peptideCache);
            }
            isReverse = new bool[proteinIndices.Length];
            for (int i = 0; i < isReverse.Length; i++)
            {
                // Whether a candidate counts as reverse is decided from all proteins that contain
                // its peptide.
                isReverse[i] = AndromedaScore.IsReverse(proteinIndices[i], proteinSet);
            }
        }

        /// <summary>
        /// Keeps only the positions whose sequence and modifications pass rtPredictData.IsValid at
        /// this precursor's retention time. The relative order is preserved, so position 0 is still
        /// the best surviving candidate. All five arrays must be the same length, as GetBestN
        /// produces them.
        /// </summary>
        private void FilterRetentionTime(RtPredictData rtPredictData, ref float[] scores, ref string[] sequences, ref PeptideModificationState[] mods,
            ref bool[] isReverse, ref int[] bestInd)
        {
            List<int> validIndsL = new List<int>();
            for (int i = 0; i < sequences.Length; i++)
            {
                if (rtPredictData.IsValid(sequences[i], mods[i], RetentionTime))
                {
                    validIndsL.Add(i);
                }
            }
            int[] validInds = validIndsL.ToArray();
            scores = scores.SubArray(validInds);
            sequences = sequences.SubArray(validInds);
            mods = mods.SubArray(validInds);
            isReverse = isReverse.SubArray(validInds);
            // bestInd holds the same candidates as scores, position by position, so the same
            // positions filter it.
            bestInd = bestInd.SubArray(validInds);
        }

        /// <summary>
        /// Returns, in ascending order, the fragment masses that the stored best candidate explains
        /// in a freshly built spectrum, or an empty array when CalcScore kept no candidate.
        /// </summary>
        private double[] GetMatchedMz(PeptideSet peptideSet, char[] aa, DorleRaParams ap, bool singlet, AndromedaParams sp, Modification[][] lMods,
            bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            if (mpep == null)
                return new double[0];

            AifSpectrum spectrum = GetSpectrum(aa, ap, singlet);
            double[] matched = GetMatches(mpep, peptideSet, sp, spectrum.Masses, spectrum.Intensities, spectrum.Weights, spectrum.MultipletInds, spectrum.Aacounts, spectrum.IsCharge1, spectrum.Corrs, Charge, lMods,
                hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                peptideCache, massListCache, Mass, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Sorted ascending before the features test themselves against these masses with
            // MassMatch.
            Array.Sort(matched);
            return matched;
        }

        /// <summary>
        /// Rebuilds the modified peptide for one database candidate and returns the fragment masses
        /// of its best-scoring modification placement. Modifications are collected as per-type
        /// counts, and their types are turned into names and back into Modification objects for
        /// CalcMatches.
        /// </summary>
        internal static double[] GetMatches(DatabaseModifiedPeptide mp1, PeptideSet peptideSet, AndromedaParams sp,
            double[] fragMasses, float[] fragIntensities, int[] fragWeights, int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged,
            float[] fragCorr, int charge, Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods,
            ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            double mass, Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            FragmentationType fragType = FragmentationType.FromName(sp.FragType);

            Modification[] fixedMods = Tables.ToModifications(sp.FixedModifications);

            string sequence;
            ModifiedPeptide mp = AndromedaScore.GetModPep(peptideSet, mp1, vmods, lMods, hasDependentMods, dependentMods, fmods,
                ntermMod, ctermMod, peptideCache, out sequence,
                hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);

            // cleavage properties
            bool consecutiveCleave = false;
            // Counted the same way as in GetBestN, so matching here sees the same cleavage
            // properties the ranking saw.
            int ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, sequence, out consecutiveCleave);

            PeptideModificationCounts mc = mp.modifications.ProjectToCounts();
            ushort[] mtypes = mc.ModificationTypes;
            string[] names = new string[mtypes.Length];
            int[] moda = new int[mtypes.Length];
            for (int m = 0; m < mtypes.Length; m++)
            {
                names[m] = Tables.ModificationList[mtypes[m]].Name;
                moda[m] = mc.GetModificationCount(mtypes[m]);
            }

            double[] fragMatched = CalcMatches(sp, sp.FragmentIonTol, sp.FragmentIonTolUnit.Equals("ppm"),
                sequence, fixedMods,
                Tables.ToModifications(names), moda,
                fragMasses, fragIntensities, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorr, charge, fragType,
                lmodShifts, massListCache, mass, ncleave, consecutiveCleave,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);

            return fragMatched;
        }

        /// <summary>
        /// Scores each variable-modification placement produced for the fixed per-type counts
        /// (bounded by sp.MaxCombinations) and returns the matched masses of the highest-scoring
        /// one. Only a strictly higher score replaces the current best, so the first placement wins
        /// a tie.
        /// </summary>
        private static double[] CalcMatches(AndromedaParams sp,
            double tolerance, bool inPpm, string sequence, Modification[] fixedMods, Modification[] variableMods, int[] modCount,
            double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
            float[] specCorrelation, int charge, FragmentationType fragType, Dictionary<char, double>[] lmodShifts,
            Cache<MassListKey, MassListValue> massListCache, double mass, int ncleave, bool consecutiveCleave,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, sp.TopxWindow);

            double binSize;
            bool[] bins = AndromedaScorePositioning.CalcBins(out binSize, specMasses, tolerance, inPpm);

            //get fixed modifications
            PeptideModificationState fixedMto = new PeptideModificationState(sequence.Length);
            // Fixed modifications are applied once to a single state that every variable placement
            // below reuses.
            fixedMto.ApplyFixedModifications(fixedMods, sequence, false, false);

            //Do we have any modifications whose neutral loss masses are different than the respective modification mass?
            bool hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount);

            // apply variable modifications
            bool hasMoreCombinations;
            PeptideModificationState[] mtos = AndromedaScorePositioning.ApplyVariableModificationsFixedNumbers(sequence,
                variableMods, modCount, out hasMoreCombinations, sp.MaxCombinations);

            // Starting at Double.MinValue means the first placement that is scored is always taken
            // as the current best.
            double max = Double.MinValue;
            double[] maxMatches = null;
            foreach (PeptideModificationState mto3 in mtos)
            {
                PeptideModificationState mto = mto3;

                MsLib.Annot.PeakAnnotation[] matches;
                float[] intensities;
                float[] massDiffs;
                double[] masses;
                int nloss;
                float[] corr;
                float intensityCoverage;
                float peakCoverage;
                EtdSeriesType etdSeriesType;
                // The masses output holds the spectrum masses this placement matched; those become
                // the returned array for the best placement.
                double andrScore = AndromedaScorePositioning.ScoreMain(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
                    sequence, fixedMto, tolerance, inPpm, charge, sp.Topx, mto, fragType, sp.HigherCharges,
                    sp.AllIonFragmentation, lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses,
                    out matches, out intensities, out massDiffs, out masses, out corr, hasNeutralLosses,
                    massListCache, mass, mto.CountNonlabel, ncleave, consecutiveCleave, out nloss, true,
                    AndromedaScore.Correction,
                    out intensityCoverage, out peakCoverage,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    binSize, out etdSeriesType);
                if (andrScore > max)
                {
                    max = andrScore;
                    maxMatches = masses;
                }
            }
            return maxMatches;
        }

        /// <summary>
        /// Marks this precursor, index i, as the parent of every MS2 index it owns, then writes its
        /// spectrum. A later call for another precursor that shares an index overwrites the entry,
        /// so the last writer wins.
        /// </summary>
        internal void Process(char[] aas, PeakListLayer pl, int i, int[] aifParentmultipletInds, bool singlet, DorleRaParams ap,
            RunLayer run, TextWriter writer, BinaryWriter writerBinary, long[] filePointers, bool useDeltaScore)
        {
            // remember parent multipletIndices and isotope clusters
            foreach (int j in Ms2Sil.Keys.SelectMany(s1 => pl.GetMultipletAif(s1.Index).IsotopeClusterIndices, (s1, i1) => new { s1, i1 }).SelectMany(a => pl.GetIsotopeClusterAif(a.i1).Members))
            {
                int i2 = j;
                aifParentmultipletInds[i2] = i;
            }
            // Isotope-cluster features are expanded directly to their member indices.
            foreach (int j in Ms2Iso.Keys.SelectMany(i1 => pl.GetIsotopeClusterAif(i1.Index).Members))
            {
                int i2 = j;
                aifParentmultipletInds[i2] = i;
            }
            // Single peaks mark their own index.
            foreach (AifMs2IsoPeak j in Ms2Peak.Keys)
            {
                aifParentmultipletInds[j.Index] = i;
            }

            AifSpectrum spectrum = GetSpectrum(aas, ap, singlet);
            Write(aas, run, writer, writerBinary, filePointers, i, spectrum);
        }

        /// <summary>
        /// Writes the spectrum twice: once as a text block through WriteBlockAif, and once as a
        /// binary record whose start offset is stored in filePointers[i]. The binary record is the
        /// peak count followed by, per peak, mass, intensity, multiplet state, weight, amino-acid
        /// counts and correlation.
        /// </summary>
        private void Write(IList<char> aas, RunLayer run, TextWriter writer, BinaryWriter writerBinary,
            IList<long> filePointers, int i, AifSpectrum s)
        {
            // aas and Aacounts are paired by position; for example aas ['K', 'R'] with Aacounts
            // [1, 0] give the names "K1" and "R0", which are combined with ';'. aas must hold at
            // least as many entries as Aacounts.
            string[] names = new string[Aacounts.Length];
            for (int j = 0; j < names.Length; j++)
                names[j] = aas[j] + "" + Aacounts[j];
            string aacounts = StringUtils.Concat(";", names);
            // Neutral mass is converted to m/z by dividing by charge and adding a proton mass; for
            // example Mass 1000 at Charge 2 gives about 501.007.
            double mz = Mass / Charge + Molecule.massProton;

            string title = "RawFile: " + run.RawFileName + " Index: " + i + " _multi_";
            WriteBlockAif(writer, mz, Charge, title, s, aacounts, 0);
            // The offset is taken before the record is written, so it points at the peak count.
            filePointers[i] = writerBinary.BaseStream.Position;
            writerBinary.Write(s.Count);
            for (int j = 0; j < s.Count; j++)
            {
                writerBinary.Write(s.GetMass(j));
                writerBinary.Write(s.GetIntensity(j));
                writerBinary.Write(s.GetMultipletState(j));
                writerBinary.Write(s.GetWeight(j));
                // BinaryWriter.Write(string) rejects null, so peaks without amino-acid counts are
                // written as an empty string.
                writerBinary.Write(s.GetAacounts(j) ?? "");
                writerBinary.Write(s.GetCorrelation(j));
            }
        }

        /// <summary>
        /// Writes one text peak list: a header of m/z, charge, amino-acid counts and title, then
        /// one tab-separated line per peak. Peaks lighter than minMass are skipped; Write passes 0.
        /// Masses are rounded to 8 significant digits, and the text column order (mass, intensity,
        /// weight, multiplet state, correlation, counts) differs from the binary order.
        /// </summary>
        public static void WriteBlockAif(TextWriter writer, double mz, int ch, string title, AifSpectrum spectrum, string aacounts, double minMass)
        {
            writer.WriteLine("peaklist start");
            writer.WriteLine("mz=" + mz);
            writer.WriteLine("charge=" + ch);
            writer.WriteLine("aacounts=" + aacounts);
            writer.WriteLine("header=" + title);
            for (int j = 0; j < spectrum.Count; j++)
            {
                double massj = spectrum.GetMass(j);
                if (massj < minMass) continue;
                writer.WriteLine(NumUtils.RoundSignificantDigits(massj, 8) + "\t" + spectrum.GetIntensity(j) + "\t" + spectrum.GetWeight(j) + "\t" + spectrum.GetMultipletState(j) + "\t" + spectrum.GetCorrelation(j) + "\t" + spectrum.GetAacounts(j));
            }
            writer.WriteLine("peaklist end");
            // The blank line separates consecutive blocks.
            writer.WriteLine();
        }

        /// <summary>
        /// Flattens all features into parallel per-peak lists, orders them by mass, removes
        /// redundant peaks within ap.aifMsmsTol and keeps the top ap.aifTopx peaks through TopX.
        /// </summary>
        internal AifSpectrum GetSpectrum(char[] aas, DorleRaParams ap, bool singlet)
        {
            List<double> massesL = new List<double>();
            List<float> intensitiesL = new List<float>();
            List<int> multipletIndsL = new List<int>();
            List<int> weightsL = new List<int>();
            List<string> aacountsL = new List<string>();
            List<float> correlationL = new List<float>();
            List<bool> isCharge1 = new List<bool>();
            List<int> nscansL = new List<int>();
            foreach (AifMs2Multi ms2Sil in Ms2Sil.Keys)
            {
                // In singlet mode a multiplet contributes only its first m/z. That peak is treated
                // like an isotope peak: isotope weight, multiplet index -1 and no amino-acid
                // counts.
                if (singlet)
                {
                    massesL.Add(ms2Sil.Mz[0]);
                    intensitiesL.Add(ms2Sil.Intensities[0]);
                    weightsL.Add(ap.aifIsoWeight);
                    multipletIndsL.Add(-1); // not a tag
                    aacountsL.Add(null);   // not a tag
                    correlationL.Add(Ms2Sil[ms2Sil]);
                    isCharge1.Add(true);
                    nscansL.Add(ms2Sil.Nscans);
                }
                else
                {
                    // Otherwise every m/z of the multiplet becomes a peak carrying its position j
                    // within the multiplet, the multiplet weight and the same counts string; for
                    // example counts [2, 1] with aas ['K', 'R'] give "K2" and "R1", combined with
                    // ';'.
                    int[] counts = ms2Sil.AaCounts;
                    double[] ms2SilMasses = ms2Sil.Mz;
                    float[] ms2SilIntensities = ms2Sil.Intensities;
                    string[] names = new string[counts.Length];
                    for (int j = 0; j < names.Length; j++)
                        names[j] = aas[j] + "" + counts[j];
                    string aacounts = StringUtils.Concat(";", names);
                    for (int j = 0; j < ms2SilMasses.Length; j++)
                    {
                        massesL.Add(ms2SilMasses[j]);
                        intensitiesL.Add(ms2SilIntensities[j]);
                        weightsL.Add(ap.aifSilWeight);
                        multipletIndsL.Add(j);
                        aacountsL.Add(aacounts);
                        correlationL.Add(Ms2Sil[ms2Sil]);
                        isCharge1.Add(true);
                        nscansL.Add(ms2Sil.Nscans);
                    }
                }
            }
            foreach (AifMs2IsoPeak ms2Iso in Ms2Iso.Keys)
            {
                massesL.Add(ms2Iso.Mz);
                intensitiesL.Add(ms2Iso.Intensity);
                weightsL.Add(ap.aifIsoWeight);
                multipletIndsL.Add(-1);
                aacountsL.Add(null);
                correlationL.Add(Ms2Iso[ms2Iso]);
                isCharge1.Add(true);
                nscansL.Add(ms2Iso.Nscans);
            }
            // Single peaks are the only entries given weight 1 and marked as not singly charged.
            foreach (AifMs2IsoPeak ms2Peak in Ms2Peak.Keys)
            {
                massesL.Add(ms2Peak.Mz);
                intensitiesL.Add(ms2Peak.Intensity);
                weightsL.Add(1);
                multipletIndsL.Add(-1);
                aacountsL.Add(null);
                correlationL.Add(Ms2Peak[ms2Peak]);
                isCharge1.Add(false);
                nscansL.Add(ms2Peak.Nscans);
            }
            double[] masses = massesL.ToArray();
            // One mass-order permutation is applied to every list, so the entries stay aligned
            // peak by peak.
            int[] tagsOrdering = masses.Order();
            AifSpectrum spectrum = new AifSpectrum(masses.SubArray(tagsOrdering),
                intensitiesL.ToArray().SubArray(tagsOrdering),
                multipletIndsL.ToArray().SubArray(tagsOrdering),
                weightsL.ToArray().SubArray(tagsOrdering),
                aacountsL.ToArray().SubArray(tagsOrdering),
                correlationL.ToArray().SubArray(tagsOrdering),
                isCharge1.ToArray().SubArray(tagsOrdering),
                nscansL.ToArray().SubArray(tagsOrdering));

            // Redundancies are removed before TopX, so duplicate peaks cannot take top-x places.
            spectrum.RemoveRedundancies(ap.aifMsmsTol);
            spectrum = spectrum.TopX(ap.aifTopx, 100);
            return spectrum;
        }

        /// <summary>
        /// Counts attached features, not peaks; a multiplet counts once however many m/z values it
        /// has.
        /// </summary>
        internal int Count
        {
            get { return Ms2Sil.Count + Ms2Iso.Count + Ms2Peak.Count; }
        }

        /// <summary>
        /// Same m/z formula that Write puts in the text header.
        /// </summary>
        internal double Mz
        {
            get { return Mass / Charge + Molecule.massProton; }
        }

        /// <summary>
        /// Dictionary.Add throws on a key that is already present, so each feature can be attached
        /// only once per kind.
        /// </summary>
        internal void Add(AifMs2Multi ms2Sil1, float corr)
        {
            Ms2Sil.Add(ms2Sil1, corr);
        }
        internal void AddIso(AifMs2IsoPeak ms2Iso1, float corr)
        {
            Ms2Iso.Add(ms2Iso1, corr);
        }
        internal void AddPeak(AifMs2IsoPeak ms2Peak1, float corr)
        {
            Ms2Peak.Add(ms2Peak1, corr);
        }
        /// <summary>
        /// Prunes features that the best candidate from the last CalcScore call does not explain,
        /// then tells each remaining feature to handle this precursor through Remove1, which
        /// receives recalc. Each pruned feature is told through Remove2 before it leaves this
        /// precursor's dictionary.
        /// </summary>
        internal void Remove(HashSet<int> recalc, PeptideSet peptideSet, char[] aa, DorleRaParams ap, bool singlet, AndromedaParams sp, Modification[][] lMods,
            bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            double[] matchedMz = GetMatchedMz(peptideSet, aa, ap, singlet, sp, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                peptideCache, massListCache, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Built from the same fragment tolerance and unit that the scoring used.
            Tolerance tolerance = new Tolerance(sp.FragmentIonTol, sp.FragmentIonTolUnit);
            // The unmatched lists are materialized arrays, so the dictionaries can be changed
            // inside these loops without breaking the enumeration.
            foreach (AifMs2Multi ms2Sil2 in GetUnmatchedSils(matchedMz, tolerance))
            {
                AifMs2Multi ms2Sil1 = ms2Sil2;
                ms2Sil1.Remove2(this);
                Ms2Sil.Remove(ms2Sil1);
            }
            foreach (AifMs2IsoPeak ms2Iso2 in GetUnmatchedIsos(matchedMz, tolerance))
            {
                AifMs2IsoPeak ms2Iso1 = ms2Iso2;
                ms2Iso1.Remove2(this);
                Ms2Iso.Remove(ms2Iso1);
            }
            foreach (AifMs2IsoPeak ms2Peak2 in GetUnmatchedPeaks(matchedMz, tolerance))
            {
                AifMs2IsoPeak ms2Peak1 = ms2Peak2;
                ms2Peak1.Remove2(this);
                Ms2Peak.Remove(ms2Peak1);
            }
            // Only the features that survived the pruning above are notified.
            foreach (AifMs2Multi ms2Sil2 in Ms2Sil.Keys)
            {
                AifMs2Multi ms2Sil1 = ms2Sil2;
                ms2Sil1.Remove1(this, recalc);
            }
            foreach (AifMs2IsoPeak ms2Iso2 in Ms2Iso.Keys)
            {
                AifMs2IsoPeak ms2Iso1 = ms2Iso2;
                ms2Iso1.Remove1(this, recalc);
            }
            foreach (AifMs2IsoPeak ms2Peak2 in Ms2Peak.Keys)
            {
                AifMs2IsoPeak ms2Peak1 = ms2Peak2;
                ms2Peak1.Remove1(this, recalc);
            }
        }

        /// <summary>
        /// A multiplet counts as unmatched when MassMatch finds none of the sorted matched masses
        /// for it within the tolerance; results are copied into an array before the caller starts
        /// removing.
        /// </summary>
        private IEnumerable<AifMs2Multi> GetUnmatchedSils(double[] matchedMz, Tolerance tolerance)
        {
            List<AifMs2Multi> unmatched = new List<AifMs2Multi>();
            foreach (AifMs2Multi s1 in Ms2Sil.Keys)
            {
                if (!s1.MassMatch(matchedMz, tolerance))
                {
                    unmatched.Add(s1);
                }
            }
            return unmatched.ToArray();
        }
        /// <summary>
        /// Same test as GetUnmatchedSils, applied to isotope-cluster features.
        /// </summary>
        private IEnumerable<AifMs2IsoPeak> GetUnmatchedIsos(double[] matchedMz, Tolerance tolerance)
        {
            List<AifMs2IsoPeak> unmatched = new List<AifMs2IsoPeak>();
            foreach (AifMs2IsoPeak a1 in Ms2Iso.Keys)
            {
                if (!a1.MassMatch(matchedMz, tolerance))
                {
                    unmatched.Add(a1);
                }
            }
            return unmatched.ToArray();
        }
        /// <summary>
        /// Same test as GetUnmatchedSils, applied to single-peak features.
        /// </summary>
        private IEnumerable<AifMs2IsoPeak> GetUnmatchedPeaks(double[] matchedMz, Tolerance tolerance)
        {
            List<AifMs2IsoPeak> unmatched = new List<AifMs2IsoPeak>();
            foreach (AifMs2IsoPeak a1 in Ms2Peak.Keys)
            {
                if (!a1.MassMatch(matchedMz, tolerance))
                {
                    unmatched.Add(a1);
                }
            }
            return unmatched.ToArray();
        }

        /// <summary>
        /// Detaches a multiplet without notifying it; Remove2 and Remove1 above are the notifying
        /// paths.
        /// </summary>
        internal void Remove(AifMs2Multi aifMs2Sil)
        {
            Ms2Sil.Remove(aifMs2Sil);
        }
        /// <summary>
        /// An isotope-peak object may be held as an isotope cluster or as a single peak, so both
        /// dictionaries are checked.
        /// </summary>
        internal void Remove(AifMs2IsoPeak aifMs2)
        {
            if (Ms2Iso.ContainsKey(aifMs2))
                Ms2Iso.Remove(aifMs2);
            if (Ms2Peak.ContainsKey(aifMs2))
                Ms2Peak.Remove(aifMs2);
        }

        /// <summary>
        /// Disposes every attached feature, then clears and nulls all three dictionaries. Any later
        /// member that touches them, including Count, GetSpectrum and the Add methods, would throw
        /// a NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            foreach (AifMs2Multi ms2 in Ms2Sil.Keys)
            {
                ms2.Dispose();
            }
            foreach (AifMs2IsoPeak ms2 in Ms2Iso.Keys)
            {
                ms2.Dispose();
            }
            foreach (AifMs2IsoPeak ms2 in Ms2Peak.Keys)
            {
                ms2.Dispose();
            }
            Ms2Sil.Clear();
            Ms2Sil = null;
            Ms2Iso.Clear();
            Ms2Iso = null;
            Ms2Peak.Clear();
            Ms2Peak = null;
        }
    }
}
