/*
 * Scores candidate peptides against one fragment spectrum and rebuilds their modification states.
 * GetBestN maps each database modified peptide to a sequence and modifications by matching its
 * stored mass, drops candidates that fail the amino-acid or modification-count limits, scores the
 * rest with CalcAndromedaScore on one or more threads, then sorts, cuts to n and adds protein
 * names and decoy flags. CalcAndromedaScore tries variable-modification placements and keeps the
 * best, using either a binned path or an annotated all-ion path, and each of these is split into
 * ETD and other fragmentation. Fragment mass lists pass through a shared cache under one static
 * lock, and per-rank match counts become a score through AndromedaScorePositioning.ScoreFunc.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using BaseLib;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Annot;
using MsLib.Fragment;
using BaseLib.Num;
using BaseLib.Data;
using MsLib.Data.Protein;

namespace MsLib.Search
{
    /// <summary>
    /// All members are static; the class's own static fields are only the lock object and the ETD
    /// series table, so concurrent callers interact through the caches and arrays they pass in.
    /// </summary>
    public static class AndromedaScore
    {
        /// <summary>
        ///   Andromeda 完整分数（肽段实例化+最大分数）
        /// </summary>
        /// <param name="specMasses">测得谱图峰质量数组。</param>
        /// <param name="charge">前体离子的电荷。</param>
        /// <returns>最大 Andromeda 分数。</returns>
        public static double CalcAndromedaScore(double tolerance, bool isPpm, int topx, double topXWindow, string sequence, Modification[] fixedMods, Modification[] variableMods, int[] modCount,
                                                double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, int charge,
                                                out PeptideModificationState outMods, FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, int ncombinations,
            ICache<MassListKey, MassListValue> massListCache, double mass, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, double f, Random2 rand)
        {
            // Fixed modifications are applied once per call, and this same state serves as the
            // fixed layer for every variable-modification placement scored below.
            var preMods = new PeptideModificationState(sequence.Length);
            preMods.ApplyFixedModifications(fixedMods, sequence, false, false);
            bool incomplete;
            // Computed once from the modifications and their counts. When it is true, the non-ETD
            // binned scorer and both all-ion scorers also try the two neutral-loss mass lists and
            // keep the best of three scores.
            bool haslm = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount);
            // Holds every placement of exactly modCount[i] copies of variableMods[i], capped at
            // ncombinations by random sampling.
            var possibleMods = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out incomplete, ncombinations, rand);
            // Starting at double.MinValue means the first placement always replaces it; if no
            // placements come back, the method returns double.MinValue and outMods is null.
            double result = double.MinValue;
            PeptideModificationState m = null;

            // All-ion mode uses the annotated scorer, which reads peak weights, label indices,
            // amino-acid counts, charge flags and correlations; otherwise only masses and ranks
            // are used, together with the bin filter.
            if (allIonFrag)
            {
                // Two topx-length scratch arrays are shared by every placement; the counting
                // routine zeroes their first topx entries at the start of each call, so no
                // clearing is needed between iterations.
                int[] n = new int[topx], k = new int[topx];

                int nspec = specMasses.Length;

                foreach (var pmods in possibleMods)
                {
                    double pScore = ScoreSearchEngineAif(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, preMods, tolerance, isPpm, charge, topx, n, k,
                        pmods, fragType, higherCharges, lmodShifts, includeWater, includeAmmonia, dependentLosses, haslm, massListCache, mass, pmods.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f);
                    // The strict comparison keeps the earliest placement when two placements score
                    // the same.
                    if (pScore > result)
                    {
                        result = pScore;
                        m = pmods;
                    }
                }
            }
            else
            {
                // bins is the spectrum's bin table (GetBestN builds it with
                // AndromedaScorePositioning.CalcBins); its length is the bound checked against
                // each mass's stored bin index.
                int nspec = specMasses.Length, nbins = bins.Length;
                // used marks spectrum peaks already counted, and k holds per-rank match counts;
                // both are reset inside CountMatchesQSearchEngineM, so one allocation serves all
                // placements.
                bool[] used = new bool[nspec];
                int[] k = new int[topx];

                foreach (var pmods in possibleMods)
                {
                    // The nmods value passed to the score is the placement's CountNonlabel, which
                    // only feeds the optional correction.
                    double pScore = ScoreSearchEngine(nspec, specMasses, specTopx, used, k, sequence, preMods, tolerance, isPpm, charge, topx, pmods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, haslm,
                        massListCache, mass, pmods.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f);
                    if (pScore > result)
                    {
                        result = pScore;
                        m = pmods;
                    }
                }
            }
            outMods = m;
            return result;

        }

        /// <summary>
        /// Builds modification states that hold exactly counts[i] copies of modifications[i] for
        /// every i. It starts from one empty state and expands it one modification type at a time,
        /// so counts must be at least as long as modifications. incomplete becomes true when any
        /// expansion step reports its cap was hit, or when the final list is sampled down to limit.
        /// </summary>
        public static PeptideModificationState[] ApplyVariableModificationsFixedNumbers(string sequence, Modification[] modifications, int[] counts, out bool incomplete, int limit, Random2 rand)
        {
            incomplete = false;
            PeptideModificationState[] result = new PeptideModificationState[] { new PeptideModificationState(sequence.Length) };
            for (int i = 0; i < modifications.Length; i++)
            {
                bool inc;
                // Each step's cap is at least 5000, even when limit is smaller. For limit 200, a
                // step may keep up to 5000 states before the final sampling below cuts them to
                // 200.
                result = AndromedaScorePositioning.ApplyVariableModificationFixedNumber(sequence, result, modifications[i], counts[i], out inc, Math.Max(limit, 5000));
                if (inc)
                {
                    incomplete = true;
                }
            }
            if (result.Length > limit)
            {
                // Taking the first limit entries of a random permutation picks a random subset
                // without repeats. With 3000 states and limit 100, 100 distinct states are kept,
                // in permutation order.
                int[] indices = ArrayUtils.SubArray(rand.NextPermutation(result.Length), limit);
                result = ArrayUtils.SubArray(result, indices);
                incomplete = true;
            }
            return result;
        }

        /// <summary>
        /// Sums the mass, modification and cleavage terms and subtracts 100, and has the same shape
        /// as the correction delegate taken elsewhere. Example: mass 1600, one modification and no
        /// missed cleavage give 24 + 28 + 53.2 - 100 = 5.2.
        /// </summary>
        public static double Correction(double mass, int nmods, int ncleave, bool consecutiveCleave)
        {
            return MassCorrection(mass) + ModCorrection(nmods) + CleaveCorrection(ncleave, consecutiveCleave) - 100;
        }

        private static double MassCorrection(double mass)
        {
            // Linear in mass and zero at 600: mass 350 gives -6, and mass 1100 gives 12.
            return 0.024 * (mass - 600);
        }

        private static double CleaveCorrection(int ncleave, bool consecutiveCleave)
        {
            // Zero missed cleavages earn the largest term, and one missed cleavage depends on
            // whether it is consecutive; three or more, or a negative count, fall to 0.
            switch (ncleave)
            {
                case 0: return 53.2;
                case 1: return consecutiveCleave ? 42.1 : 31.1;
                case 2: return 17.0;
                default: return 0;
            }
        }

        private static double ModCorrection(int nmods)
        {
            // The bonus falls as modifications are added; seven or more modifications, and any
            // negative count, give 0.
            switch (nmods)
            {
                case 0: return 42;
                case 1: return 28;
                case 2: return 22;
                case 3: return 16;
                case 4: return 9;
                case 5: return 5;
                case 6: return 2;
                default: return 0;
            }
        }

        /// <summary>
        ///   Andromeda分数计算函数， 强制含n匹配。
        /// </summary>
        /// <param name="masses">预测裂片离子质量数组。</param>
        /// <param name="annot">预测裂片离子注释类型数组。</param>
        /// <param name="dependent">预测裂片离子依赖类型数组。</param>
        /// <param name="specMasses">测得谱图峰质量数组。</param>
        /// <param name="specIntensities">与 specMasses 对应的强度数组。</param>
        /// <param name="specTopx">rank 水平数组。</param>
        /// <param name="specWeights">rank 水平权重数组。</param>
        /// <param name="tolerance">容忍偏差。</param>
        /// <param name="isPpm">容忍类型，true 表示 ppm, false 表示 道尔顿。</param>
        /// <param name="topx">顶端衡量谱峰数量。</param>
        /// <param name="annotOut">out参数，被匹配离子的注释类型</param>
        /// <param name="intensitiesOut">out参数，被匹配离子的強度</param>
        /// <param name="massDiffsOut">out参数，实测数据与预测数据匹配的质量偏差</param>
        /// <param name="matchedMassesOut">out参数，被匹配谱峰的质量</param>
        /// <returns>Andromeda 分数。</returns>
        internal static double ScoreF(double[] masses, PeakAnnotation[] annot, int[] dependent, int[] silInd, double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm, int topx, string sequence,
            out PeakAnnotation[] annotOut, out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut, out float[] corrOut,
            double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction)
        {
            // CountMatchesF returns the matched counts and reports the trial counts through its
            // out array, so the local names here are crossed. Passing (k, n) to ScoreFunc, whose
            // parameters are (n, k), crosses them back, so trials arrive as n and matches as k.
            int[] k;
            int[] n = CountMatchesF(masses, annot, dependent, silInd, specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, out k, sequence, out annotOut,
                out intensitiesOut, out massDiffsOut, out matchedMassesOut, out corrOut, topx);
            return ScoreFunc(k, n, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
        }

        /// <summary>
        /// Checks a peak's amino-acid composition against the fragment named by the annotation.
        /// aacounts is a ';'-separated list of entries, each one residue character followed by an
        /// integer. With "K1;R0", the fragment's residues must hold exactly one K and no R. The
        /// first mismatch returns false.
        /// </summary>
        private static bool Fits(string aacounts, PeakAnnotation annotation, string sequence)
        {
            int start, end;
            // GetStartEnd gives the bounds that Count scans as the half-open range [start, end)
            // for this annotation.
            AndromedaScorePositioning.GetStartEnd(out start, out end, annotation, sequence);
            string[] splitted = aacounts.Split(';');
            foreach (var pair in splitted)
            {
                char aa = pair[0];
                int expected = int.Parse(pair.Substring(1));
                int actual = Count(aa, sequence, start, end);
                if (actual != expected)
                {
                    return false;
                }
            }
            return true;
        }

        private static int Count(char aa, string sequence, int start, int end)
        {
            int result = 0;
            for (int i = start; i < end; i++)
            {
                if (sequence[i] == aa)
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends ETD fragmentation to the per-series ETD scorer and everything else to the
        /// CID-style scorer. The ETD branch takes neither fragType nor the neutral-loss flag, so
        /// neutral-loss lists are never tried there.
        /// </summary>
        private static double ScoreSearchEngine(int nspec, double[] specMasses, int[] specTopx, bool[] used, int[] k, string sequence,
            PeptideModificationState fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges,
            bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses,
            ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f)
        {
            if (fragType is FragmentationTypeEtd)
            {
                return ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence, fixedMods, tolerance, isPpm, charge, topx, varMods, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache,
                mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f);
            }
            else
            {
                return ScoreSearchEngineCid(nspec, specMasses, specTopx, used, k, sequence, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses,
                hasNeutralLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f);
            }
        }

        /// <summary>
        /// Scores one placement with up to three theoretical mass lists: first the list without
        /// losses, then, when hasNeutralLosses is set, the lists built with the flag pairs (true,
        /// false) and (true, true). The same pair goes into both the cache key and
        /// GetQueryMassesNoAnnot, so a cached entry is looked up under the flags it was built with.
        /// The largest of the scores is returned.
        /// </summary>
        private static double ScoreSearchEngineCid(int nspec, double[] specMasses, int[] specTopx, bool[] used, int[] k, string sequence,
            PeptideModificationState fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges,
            bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses,
            ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f)
        {
            int[] dependent;
            double[] masses;
            int[] inds;
            int len;
            if (massListCache != null)
            {
                // The key is built from the sequence, the variable modifications, higherCharges,
                // the two flags and fixedMassesAas only. Charge, the water and ammonia options and
                // the fixed modification state are not passed to it, so the key cannot tell apart
                // lists that differ only in those.
                MassListKeyCid key = new MassListKeyCid(sequence, varMods, higherCharges, false, false, fixedMassesAas);
                // A single static lock guards the shared cache, so that the check-then-add is
                // atomic under the threaded path in GetBestN. The AIF variants below take the same
                // lock.
                lock (locker)
                {
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue mlv = massListCache[key];
                        dependent = mlv.Dependent;
                        masses = mlv.Masses;
                        len = mlv.MassesLen;
                        inds = mlv.BinInds;
                    }
                    else
                    {
                        // On a cache miss, the list is built and stored while the lock is still
                        // held, so another thread asking for the same key finds the entry instead
                        // of building it again. len counts the valid entries, and only those are
                        // scored.
                        len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                        // Annotations are stored as null because this path matches masses only;
                        // the BinInds of the new value serve as this list's bin indices.
                        MassListValue mlv = new MassListValue(masses, len, null, dependent, isPpm, f);
                        massListCache.Add(key, mlv);
                        inds = mlv.BinInds;
                    }
                }
            }
            else
            {
                len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                // Without a cache, the list and its bin indices are rebuilt on every call.
                inds = MassListValue.CalcBinInds(masses, len, isPpm, f);
            }
            // k and used are reset by the counting routine, so the three scorings in this method
            // can share them.
            double score1 = ScoreQSearchEngineM(len, masses, dependent, nspec, specMasses, specTopx, used, tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, inds);
            if (!hasNeutralLosses)
            {
                return score1;
            }
            else
            {
                if (massListCache != null)
                {
                    MassListKeyCid key = new MassListKeyCid(sequence, varMods, higherCharges, true, false, fixedMassesAas);
                    lock (locker)
                    {
                        if (massListCache.ContainsKey(key))
                        {
                            MassListValue mlv = massListCache[key];
                            dependent = mlv.Dependent;
                            masses = mlv.Masses;
                            len = mlv.MassesLen;
                            inds = mlv.BinInds;
                        }
                        else
                        {
                            len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, true, false, higherCharges, includeWater, includeAmmonia, dependentLosses,
                            fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                            MassListValue mlv = new MassListValue(masses, len, null, dependent, isPpm, f);
                            massListCache.Add(key, mlv);
                            inds = mlv.BinInds;
                        }
                    }
                }
                else
                {
                    len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, true, false, higherCharges, includeWater, includeAmmonia, dependentLosses,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                    inds = MassListValue.CalcBinInds(masses, len, isPpm, f);
                }
                double score2 = ScoreQSearchEngineM(len, masses, dependent, nspec, specMasses, specTopx, used, tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, inds);
                if (massListCache != null)
                {
                    MassListKeyCid key = new MassListKeyCid(sequence, varMods, higherCharges, true, true, fixedMassesAas);
                    lock (locker)
                    {
                        if (massListCache.ContainsKey(key))
                        {
                            MassListValue mlv = massListCache[key];
                            dependent = mlv.Dependent;
                            masses = mlv.Masses;
                            len = mlv.MassesLen;
                            inds = mlv.BinInds;
                        }
                        else
                        {
                            len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses,
                                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                            MassListValue mlv = new MassListValue(masses, len, null, dependent, isPpm, f);
                            massListCache.Add(key, mlv);
                            inds = mlv.BinInds;
                        }
                    }
                }
                else
                {
                    len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                    inds = MassListValue.CalcBinInds(masses, len, isPpm, f);
                }
                double score3 = ScoreQSearchEngineM(len, masses, dependent, nspec, specMasses, specTopx, used, tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, inds);
                // Ties favour the earlier list: score1 is preferred to score2, and score2 to
                // score3.
                if (score1 >= score2 && score1 >= score3)
                {
                    return score1;
                }
                else if (score2 >= score3 && score2 >= score1)
                {
                    return score2;
                }
                else
                {
                    return score3;
                }
            }
        }

        /// <summary>
        /// Scores each ETD series type in etdSeriesTypes as its own list and returns ArrayUtils.Max
        /// of those scores; the four types give four separately keyed cache entries.
        /// </summary>
        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses, int[] specTopx, bool[] used, int[] k, string sequence,
            PeptideModificationState fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, bool higherCharges,
            bool includeWater, bool includeAmmonia, bool dependentLosses, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
        double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f)
        {
            double[] scores = new double[etdSeriesTypes.Length];
            for (int i = 0; i < scores.Length; i++)
            {
                scores[i] = ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence, fixedMods, tolerance, isPpm, charge, topx, varMods, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, etdSeriesTypes[i]);
            }
            return ArrayUtils.Max(scores);
        }

        /// <summary>
        /// Scores a single ETD series. It builds or fetches only the list without losses for the
        /// given type, keyed with that type so each series has its own cache entry, then runs the
        /// binned matcher.
        /// </summary>
        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses, int[] specTopx, bool[] used, int[] k, string sequence,
            PeptideModificationState fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, bool higherCharges,
            bool includeWater, bool includeAmmonia, bool dependentLosses, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, EtdSeriesType type)
        {
            int[] dependent;
            double[] masses;
            int[] inds;
            int len;
            if (massListCache != null)
            {
                MassListKeyEtd key = new MassListKeyEtd(sequence, varMods, higherCharges, false, false, fixedMassesAas, type);
                lock (locker)
                {
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue mlv = massListCache[key];
                        dependent = mlv.Dependent;
                        masses = mlv.Masses;
                        len = mlv.MassesLen;
                        inds = mlv.BinInds;
                    }
                    else
                    {
                        len = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);
                        MassListValue mlv = new MassListValue(masses, len, null, dependent, isPpm, f);
                        massListCache.Add(key, mlv);
                        inds = mlv.BinInds;
                    }
                }
            }
            else
            {
                len = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out masses, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);
                inds = MassListValue.CalcBinInds(masses, len, isPpm, f);
            }
            return ScoreQSearchEngineM(len, masses, dependent, nspec, specMasses, specTopx, used, tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, inds);
        }

        /// <summary>
        /// All-ion counterpart of ScoreSearchEngine: ETD goes to ScoreSearchEngineAifEtd and
        /// everything else to ScoreSearchEngineAifCid, and both receive fragType and the
        /// neutral-loss flag.
        /// </summary>
        private static double ScoreSearchEngineAif(int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, string sequence,
            PeptideModificationState fixedModifications, double tolerance, bool isPpm, int charge, int topx, int[] k, int[] n, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses,
            ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, double f
            )
        {
            if (fragType is FragmentationTypeEtd)
            {
                return ScoreSearchEngineAifEtd(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications, tolerance, isPpm, charge, topx, k, n, varMods, fragType,
                    higherCharges, lmodShifts, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f);
            }
            else
            {
                return ScoreSearchEngineAifCid(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications, tolerance, isPpm, charge, topx,
                    k, n, varMods, fragType, higherCharges, lmodShifts, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f);
            }
        }

        /// <summary>
        /// Works like ScoreSearchEngineCid, with three differences: it keeps peak annotations, adds
        /// labeled peaks when lmodShifts is given, and scores with the annotated matcher. Again up
        /// to three lists are tried, the largest score wins, and ties go to the earlier list.
        /// </summary>
        private static double ScoreSearchEngineAifCid(int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, string sequence,
            PeptideModificationState fixedModifications, double tolerance, bool isPpm, int charge, int topx, int[] k, int[] n, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses,
            ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, double f
            )
        {
            PeakAnnotation[] annot;
            int[] dependent;
            double[] masses;
            if (massListCache != null)
            {
                // The lock statement below has no braces, yet it still covers the whole if/else
                // that follows, so lookup and insertion happen together under the lock.
                MassListKeyCid key = new MassListKeyCid(sequence, varMods, higherCharges, false, false, fixedMassesAas);
                lock (locker)
                if (massListCache.ContainsKey(key))
                {
                    MassListValue mlv = massListCache[key];
                    annot = mlv.PeakAnnotations;
                    dependent = mlv.Dependent;
                    masses = mlv.Masses;
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                    // The whole array is scored on this path, so its full length is stored as the
                    // list length. Annotations are kept because the all-ion matcher reads each
                    // ion's charge and residue range.
                    massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent, isPpm, f));
                }
            }
            else
            {
                masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            }
            // lmods stays null when there are no label shifts, and that turns off the label-index
            // and composition checks in CountMatchesFSearchEngineM.
            int[] lmods = null;
            if (lmodShifts != null)
            {
                // AddLabeledPeaks may replace masses, annot and dependent through ref, and it
                // supplies the per-mass label indices in lmods.
                AndromedaScorePositioning.AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out lmods, sequence);
            }
            double score1 = ScoreFSearchEngineM(masses, annot, dependent, lmods, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
            if (!hasNeutralLosses)
            {
                return score1;
            }
            else
            {
                if (massListCache != null)
                {
                    MassListKeyCid key = new MassListKeyCid(sequence, varMods, higherCharges, true, false, fixedMassesAas);
                    lock (locker)
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue mlv = massListCache[key];
                        annot = mlv.PeakAnnotations;
                        dependent = mlv.Dependent;
                        masses = mlv.Masses;
                    }
                    else
                    {
                        masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                        massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent, isPpm, f));
                    }
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                }
                // lmods is reset alongside each list, so label indices from the previous list are
                // never paired with the new masses.
                lmods = null;
                if (lmodShifts != null)
                {
                    AndromedaScorePositioning.AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out lmods, sequence);
                }
                double score2 = ScoreFSearchEngineM(masses, annot, dependent, lmods, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
                if (massListCache != null)
                {
                    MassListKeyCid key = new MassListKeyCid(sequence, varMods, higherCharges, true, true, fixedMassesAas);
                    lock (locker)
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue mlv = massListCache[key];
                        annot = mlv.PeakAnnotations;
                        dependent = mlv.Dependent;
                        masses = mlv.Masses;
                    }
                    else
                    {
                        masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                        massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent, isPpm, f));
                    }
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                }
                lmods = null;
                if (lmodShifts != null)
                {
                    AndromedaScorePositioning.AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out lmods, sequence);
                }
                double score3 = ScoreFSearchEngineM(masses, annot, dependent, lmods, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
                if (score1 >= score2 && score1 >= score3)
                {
                    return score1;
                }
                else if (score2 >= score3 && score2 >= score1)
                {
                    return score2;
                }
                else
                {
                    return score3;
                }
            }
        }

        /// <summary>
        /// ETD counterpart of ScoreSearchEngineAifCid. It uses fragType.GetQueryMasses instead of
        /// per-series lists and keys every cache entry with EtdSeriesType.Unknown, whereas the
        /// binned ETD path keys by each series type; it also honours the neutral-loss flag.
        /// </summary>
        private static double ScoreSearchEngineAifEtd(int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, string sequence,
            PeptideModificationState fixedModifications, double tolerance, bool isPpm, int charge, int topx, int[] k, int[] n, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses,
            ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, double f
            )
        {
            PeakAnnotation[] annot;
            int[] dependent;
            double[] masses;
            if (massListCache != null)
            {
                MassListKeyEtd key = new MassListKeyEtd(sequence, varMods, higherCharges, false, false, fixedMassesAas, EtdSeriesType.Unknown);
                lock (locker)
                if (massListCache.ContainsKey(key))
                {
                    MassListValue mlv = massListCache[key];
                    annot = mlv.PeakAnnotations;
                    dependent = mlv.Dependent;
                    masses = mlv.Masses;
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                    massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent, isPpm, f));
                }
            }
            else
            {
                masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            }
            int[] lmods = null;
            if (lmodShifts != null)
            {
                AndromedaScorePositioning.AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out lmods, sequence);
            }

            double score1 = ScoreFSearchEngineM(masses, annot, dependent, lmods, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
            if (!hasNeutralLosses)
            {
                return score1;
            }
            else
            {
                if (massListCache != null)
                {
                    MassListKeyEtd key = new MassListKeyEtd(sequence, varMods, higherCharges, true, false, fixedMassesAas, EtdSeriesType.Unknown);
                    lock (locker)
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue mlv = massListCache[key];
                        annot = mlv.PeakAnnotations;
                        dependent = mlv.Dependent;
                        masses = mlv.Masses;
                    }
                    else
                    {
                        masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                        massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent, isPpm, f));
                    }
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                }
                lmods = null;
                if (lmodShifts != null)
                {
                    AndromedaScorePositioning.AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out lmods, sequence);
                }
                double score2 = ScoreFSearchEngineM(masses, annot, dependent, lmods, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
                if (massListCache != null)
                {
                    MassListKeyEtd key = new MassListKeyEtd(sequence, varMods, higherCharges, true, true, fixedMassesAas, EtdSeriesType.Unknown);
                    lock (locker)
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue mlv = massListCache[key];
                        annot = mlv.PeakAnnotations;
                        dependent = mlv.Dependent;
                        masses = mlv.Masses;
                    }
                    else
                    {
                        masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                        massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent, isPpm, f));
                    }
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annot, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                }
                lmods = null;
                if (lmodShifts != null)
                {
                    AndromedaScorePositioning.AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out lmods, sequence);
                }
                double score3 = ScoreFSearchEngineM(masses, annot, dependent, lmods, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
                if (score1 >= score2 && score1 >= score3)
                {
                    return score1;
                }
                else if (score2 >= score3 && score2 >= score1)
                {
                    return score2;
                }
                else
                {
                    return score3;
                }
            }
        }

        /// <summary>
        /// Replaces the whole peptide cache with up to MaxEntries peptides taken from the mass
        /// windows starting at mass, loading them from peptideSet in one batch. Entry i of dps is
        /// stored under indices[i], so the set must return one peptide per index, in the same
        /// order.
        /// </summary>
        private static void FillPeptideCache(Cache<long, Data.Peptide.Peptide> cache, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, double[] minMasses, IList<double> maxMasses, double mass)
        {
            cache.Clear();
            long[] indices = GetPeptideIndices(cache.MaxEntries, modifiedPeptideSet, minMasses, maxMasses, mass);
            Data.Peptide.DatabasePeptide[] dps = peptideSet.GetPeptides(indices);
            Data.Peptide.Peptide[] ps = GetPeptides(dps, fmods, ntermMod, ctermMod);
            for (int i = 0; i < dps.Length; i++)
            {
                cache.Add(indices[i], ps[i]);
            }

        }

        private static Data.Peptide.Peptide[] GetPeptides(IList<Data.Peptide.DatabasePeptide> dps, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod)
        {
            Data.Peptide.Peptide[] result = new Data.Peptide.Peptide[dps.Count];
            for (int i = 0; i < dps.Count; i++)
            {
                result[i] = new Data.Peptide.Peptide(dps[i], fmods, ntermMod, ctermMod);
            }
            return result;
        }

        /// <summary>
        /// Collects distinct peptide indices from modified peptides, scanning windows from the one
        /// found by FloorIndex onward. The first window is searched from mass itself, and later
        /// ones from their own minimum, each up to maxMasses[i]. Collection stops once maxEntries
        /// distinct indices are held. FilePosition is saved and restored on both exits, so the
        /// caller's read position is unchanged. The indices are returned sorted ascending.
        /// </summary>
        private static long[] GetPeptideIndices(int maxEntries, ModifiedPeptideSet modPeptideSet, double[] minMasses, IList<double> maxMasses, double mass)
        {
            var set = new HashSet<long>();
            int from = ArrayUtils.FloorIndex(minMasses, mass);
            long fposBackup = modPeptideSet.FilePosition;
            for (int i = from; i < minMasses.Length; i++)
            {
                // Each request asks only for the entries still missing: with maxEntries 1000 and
                // 700 distinct indices held, the next window is asked for at most 300. Duplicates
                // collapse in the set, so further windows may still be read.
                var mpeps = modPeptideSet.GetPeptidesInRange(i == from ? mass : minMasses[i], maxMasses[i], maxEntries - set.Count);
                foreach (var mpep in mpeps)
                {
                    set.Add(mpep.peptideIndex);
                    if (set.Count >= maxEntries)
                    {
                        modPeptideSet.FilePosition = fposBackup;
                        long[] dstSet = ArrayUtils.ToArray(set);
                        Array.Sort(dstSet);
                        return dstSet;
                    }
                }
            }
            modPeptideSet.FilePosition = fposBackup;
            long[] ret = ArrayUtils.ToArray(set);
            Array.Sort(ret);
            return ret;
        }

        /// <summary>
        /// Scores every candidate for one spectrum and returns the best n. Output arrays are first
        /// sized to all candidates, and rejected candidates score -1. After scoring, bestInd gets
        /// the full ranking. The outputs are then cut to at most n entries, rejected candidates are
        /// removed, and the rest are reordered by rank, with protein names and decoy status added
        /// for each survivor.
        /// </summary>
        internal static void GetBestN(IList<DatabaseModifiedPeptide> modPeptides, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, ProteinSet proteinSet, AndromedaParams sp, double[] fragMasses, float[] fragIntensities, int[] fragWeights, int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorrelation,
            int charge, out float[] scores, out string[] sequences, out double[] theorMasses, out PeptideModificationState[] mods, out string[][] protNames, out bool[] isReverse, int n,
            Modification[][] labelMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
            char[] aa, int[] aac, Cache<long, Data.Peptide.Peptide> peptideCache, ICache<MassListKey, MassListValue> massListCache, int maxMods, double mass, out int[] bestInd,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] minMasses, double[] maxMasses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            int nthreads, Random2 rand)
        {
            // Stores the peptide indices of the candidate peptides; only the top n are used to look up the proteins.
            long[] peptideIndices;

            var fragType = FragmentationType.FromName(sp.FragType);
            var fixedModifications = Tables.ToModifications(sp.FixedModifications);
            var tolerance = sp.FragmentIonTol;
            // Any unit other than "da" (compared case-insensitively) is treated as ppm.
            var isPpm = !sp.FragmentIonTolUnit.ToLower().Equals("da");
            scores = new float[modPeptides.Count];
            sequences = new string[modPeptides.Count];
            theorMasses = new double[modPeptides.Count];
            mods = new PeptideModificationState[modPeptides.Count];
            peptideIndices = new long[modPeptides.Count];
            // The peptide cache is refilled at most once per call, the first time a candidate's
            // peptide is missing from it.
            bool cacheBuilt = false;
            // Rank levels of the spectrum peaks are computed once here and are only read
            // afterwards, by every candidate and thread.
            var specTopx = AndromedaScorePositioning.CalcSpecTopx(fragMasses, fragIntensities, sp.TopxWindow);
            double f;
            // bins and f describe the spectrum for the binned path; f is the same value passed
            // into each mass list for its bin indices.
            bool[] bins = AndromedaScorePositioning.CalcBins(out f, fragMasses, tolerance, isPpm);
            var valids = new List<int>();
            int nmodPeptides = modPeptides.Count;
            var consecutiveCleavage = new bool[nmodPeptides];
            var ncleave = new int[nmodPeptides];
            var varMods = new Modification[nmodPeptides][];
            var tcounts = new int[nmodPeptides][];
            for (int i = 0; i < nmodPeptides; i++)
            {
                var dmp = modPeptides[i];
                // The refill is seeded with the first candidate's mass, not the current
                // candidate's, and it only runs when mass windows were supplied.
                if (!cacheBuilt && peptideCache != null && minMasses != null && minMasses.Length > 0 && !peptideCache.ContainsKey(dmp.peptideIndex))
                {
                    FillPeptideCache(peptideCache, peptideSet, modifiedPeptideSet, fmods, ntermMod, ctermMod, minMasses, maxMasses, modPeptides[0].mass);
                    cacheBuilt = true;
                }
                // Throws if no modification combination reproduces the candidate's stored mass;
                // sequences[i] is written through the out parameter.
                var mpep = GetModPep(peptideSet, dmp, vmods, labelMods, hasDependentMods, dependentMods, fmods, ntermMod, ctermMod, peptideCache, out sequences[i], hasAddVmods, allVmods,
                    hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                theorMasses[i] = mpep.mass;
                peptideIndices[i] = mpep.peptideIndex;
                // Candidates that fail the amino-acid count filter get score -1 and no
                // modifications; the -1 later marks them for removal.
                if (!IsValid(sequences[i], aa, aac))
                {
                    scores[i] = -1;
                    mods[i] = null;
                    continue;
                }
                // This is required to compute the number of missed cleavages.
                consecutiveCleavage[i] = false;
                // Missed cleavages are counted only for specific digestion; every other mode
                // reports 0 and leaves consecutiveCleavage false.
                ncleave[i] = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, sequences[i], out consecutiveCleavage[i]);

                // check variable modification numbers
                var ccounts = mpep.modifications.ProjectToCounts();
                // varMods[i] and tcounts[i] are parallel: entry j holds one modification type and
                // its count, which is the input CalcAndromedaScore needs to enumerate placements.
                // count totals all of them for the maxMods check.
                var types = ccounts.ModificationTypes;
                varMods[i] = new Modification[types.Length];
                tcounts[i] = new int[types.Length];
                int count = 0;
                for (int j = 0; j < types.Length; j++)
                {
                    varMods[i][j] = Tables.ModificationList[types[j]];
                    tcounts[i][j] = ccounts.GetModificationCount(types[j]);
                    count += tcounts[i][j];
                }
                // A candidate with too many modifications also gets -1.
                if (count > maxMods)
                {
                    scores[i] = -1;
                    mods[i] = null;
                    continue;
                }

                valids.Add(i);
            }

            if (nthreads <= 1)
            {
                foreach (var index in valids)
                {
                    int i = index;
                    scores[i] = (float)CalcAndromedaScore(tolerance, isPpm, sp.Topx, sp.TopxWindow, sequences[i], fixedModifications, varMods[i], tcounts[i], fragMasses, specTopx, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation, charge, out mods[i],
                    fragType, sp.HigherCharges, sp.AllIonFragmentation, lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, massListCache,
                    mass, ncleave[i], consecutiveCleavage[i], useCorrection, correction,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, rand);
                }
            }
            else
            {
                // parallelized version
                var scores2 = scores;
                // C# lambdas cannot capture out parameters, so the output arrays are reached
                // through local aliases. Each work item writes only slot valids[j], and valids
                // holds each index once, so no two items write the same element.
                var sequences2 = sequences;
                var mods2 = mods;
                // ThreadDistributor is given nthreads and valids.Count with a lambda that scores
                // candidate valids[j]. Inside the lambda, mass-list cache access is serialized by
                // locker, while fragMasses, specTopx and bins are only read.
                var td = new ThreadDistributor(nthreads, valids.Count, (j) =>
                    {
                        int i = valids[j];
                        scores2[i] = (float)CalcAndromedaScore(tolerance, isPpm, sp.Topx, sp.TopxWindow, sequences2[i], fixedModifications, varMods[i], tcounts[i], fragMasses, specTopx, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation, charge, out mods2[i],
                        fragType, sp.HigherCharges, sp.AllIonFragmentation, lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, massListCache,
                        mass, ncleave[i], consecutiveCleavage[i], useCorrection, correction,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, rand);
                    });
                td.Start();
            }
            // Since we have the scores now, it's time to chop off the scores, build what needs to be built.
            int[] inds = ArrayUtils.Order(scores);
            // Reversing the order from ArrayUtils.Order puts the highest score first. bestInd
            // keeps this full-length ranking, because Array.Resize below allocates a new array
            // rather than shrinking this one.
            ArrayUtils.Revert(inds);
            bestInd = inds;
            if (inds.Length > n)
            {
                Array.Resize(ref inds, n);
            }
            // Only the last kept entry is tested: if it is -1, the list is cut at the first -1.
            // Example: kept scores 80, 45, -1, -1 leave two entries.
            if (inds.Length > 0 && scores[inds[inds.Length - 1]] == -1)
            {
                int len = -1;
                for (int i = 0; i < inds.Length; i++)
                {
                    if (scores[inds[i]] == -1)
                    {
                        len = i;
                        break;
                    }
                }
                Array.Resize(ref inds, len);
            }
            // Every per-candidate output is reordered by inds, so index i refers to the same
            // candidate in every array.
            scores = ArrayUtils.SubArray(scores, inds);
            sequences = ArrayUtils.SubArray(sequences, inds);
            theorMasses = ArrayUtils.SubArray(theorMasses, inds);
            mods = ArrayUtils.SubArray(mods, inds);

            // Gets all the peptide indices into an array.
            peptideIndices = ArrayUtils.SubArray(peptideIndices, inds);

            // Building the list of protein indices
            int[][] protIndices = new int[inds.Length][];
            // Protein lookups go through the peptide cache and may add entries to it.
            for (int i = 0; i < inds.Length; i++)
            {
                protIndices[i] = GetProteinIndices(peptideIndices[i], fmods, ntermMod, ctermMod, peptideSet, peptideCache);
            }

            // Builds the actual list of protein names outside
            protNames = new string[protIndices.Length][];
            for (int i = 0; i < protNames.Length; i++)
            {
                protNames[i] = new string[protIndices[i].Length];
                for (int j = 0; j < protNames[i].Length; j++)
                {
                    protNames[i][j] = proteinSet.GetName(protIndices[i][j]);
                }
            }

            // Computes ReverseScore
            isReverse = new bool[protIndices.Length];
            for (int i = 0; i < isReverse.Length; i++)
            {
                isReverse[i] = IsReverse(protIndices[i], proteinSet);
            }
        }

        /// <summary>
        /// 获取一个肽段实例对应的所有蛋白质实例在蛋白质集合中的对应索引。
        /// </summary>
        /// <param name="peptideIndex">肽段实例的索引。</param>
        /// <param name="peptideSet">包含该肽段实例的肽段数据库。</param>
        /// <returns>肽段实例对应的所有蛋白质实例在蛋白质集合中的对应索引。</returns>
        public static int[] GetProteinIndices(long peptideIndex, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, PeptideSet peptideSet, Cache<long, Data.Peptide.Peptide> peptideCache)
        {
            Data.Peptide.Peptide peptide;
            // A cached peptide is used only when it already lists proteins. Otherwise the peptide
            // is reloaded, and its protein list is either copied into the cached entry or the new
            // peptide is cached. The returned arrays come from ToArray, so they are new arrays,
            // separate from the cached list.
            if (peptideCache != null && peptideCache.ContainsKey(peptideIndex))
            {
                peptide = peptideCache[peptideIndex];
                if (peptide.ProteinIndices.Count > 0)
                {
                    return peptide.ProteinIndices.ToArray();
                }
            }
            var dp = peptideSet.GetPeptide(peptideIndex);
            peptide = new Data.Peptide.Peptide(dp, fmods, ntermMod, ctermMod);
            if (peptideCache != null)
            {
                if (peptideCache.ContainsKey(peptideIndex))
                {
                    peptideCache[peptideIndex].ProteinIndices = peptide.ProteinIndices;
                }
                else
                {
                    peptideCache.Add(peptideIndex, peptide);
                }
            }
            return peptide.ProteinIndices.ToArray();
        }

        /// <summary>
        /// 判断一个肽段实例的对应蛋白质数组是否都是反序。
        /// </summary>
        /// <param name="protIndex">肽段实例的对应蛋白质数组的索引。</param>
        /// <param name="proteinSet">蛋白质数据库。</param>
        /// <returns>指示该肽段实例的对应蛋白质数组是否都是反序的布尔值。</returns>
        public static bool IsReverse(IEnumerable<int> protIndex, ProteinSet proteinSet)
        {
            // Returns true only when every protein index refers to a decoy; an empty list also
            // yields true.
            foreach (var ind in protIndex)
            {
                if (!proteinSet.Get(ind).Decoy)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 判断获取一个肽段实例对象的序列是否是允许的。
        /// </summary>
        /// <returns>指示肽段对象序列是否是允许的布尔值。</returns>
        public static bool IsValid(IEnumerable<char> sequence, IList<char> aa, IList<int> aac)
        {
            // Each aa[i] must occur exactly aac[i] times in the sequence, so aac must be at least
            // as long as aa. Example: aa ['K'] with aac [1] accepts "PEPTIDEK" and rejects
            // "KPEKK"; with an empty aa, every sequence passes.
            for (int i = 0; i < aa.Count; i++)
            {
                int count = 0;
                foreach (var ch in sequence)
                {
                    if (ch == aa[i])
                    {
                        count++;
                    }
                }
                if (count != aac[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static ModifiedPeptide GetModPep(PeptideSet peptideSet, DatabaseModifiedPeptide dmp, Modification[] varMods, Modification[][] labelMods, bool hasDependentMods, Modification[][][] dependentMods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Cache<long, Data.Peptide.Peptide> peptideCache, out string sequence, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            Data.Peptide.Peptide dp;
            // Looks the peptide up in the cache, loading and caching it on a miss, then searches
            // for a modification combination whose mass equals dmp.mass within 1e-10.
            if (peptideCache != null && peptideCache.ContainsKey(dmp.peptideIndex))
            {
                dp = peptideCache[dmp.peptideIndex];
            }
            else
            {
                var ddp = peptideSet.GetPeptide(dmp.peptideIndex);
                dp = new Data.Peptide.Peptide(ddp, fmods, ntermMod, ctermMod);
                if (peptideCache != null)
                {
                    peptideCache.Add(dmp.peptideIndex, dp);
                }
            }
            var ret = GetModifiedPeptide(dp.MonoIsotopicMass, dp.Sequence, dp.IsProteinNterm, dp.IsProteinCterm, varMods, labelMods, hasDependentMods, dependentMods, dmp.peptideIndex, dmp.mass, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            if (ret == null)
            {
                // A candidate whose mass cannot be rebuilt stops the whole GetBestN call instead
                // of being skipped.
                throw new Exception("Modification reconstruction did not prove to be successful from a given ModifiedPeptide and the sequence it was pointing to.");
            }
            sequence = dp.Sequence;
            return ret;
        }

        /// <summary>
        /// Annotated matcher that also reports each match. Theoretical masses are visited in order.
        /// The returned array counts matches per rank level, and n counts trials; both have length
        /// topx. Unlike the binned matcher, it tests tolerance inclusively and has no bin
        /// prefilter.
        /// </summary>
        private static int[] CountMatchesF(double[] massesArray, PeakAnnotation[] annotsArray, int[] dependentArray, int[] silIndArray,
            double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm,
                                           out int[] n, string sequence,
            out PeakAnnotation[] annotOut, out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut, out float[] corrOut,
            int topx)
        {
            // A null or empty spectrum gives zero counts and empty outputs.
            if (specMasses == null)
            {
                n = new int[topx];
                annotOut = new PeakAnnotation[0];
                intensitiesOut = new float[0];
                massDiffsOut = new float[0];
                matchedMassesOut = new double[0];
                corrOut = new float[0];
                return new int[topx];
            }
            int nspec = specMasses.Length;
            if (nspec == 0)
            {
                n = new int[topx];
                annotOut = new PeakAnnotation[0];
                intensitiesOut = new float[0];
                massDiffsOut = new float[0];
                matchedMassesOut = new double[0];
                corrOut = new float[0];
                return new int[topx];
            }
            int[] k = new int[topx];
            n = new int[topx];
            var dependentFulfilled = new HashSet<int>();
            var annotList = new List<PeakAnnotation>();
            var kList = new List<int>();
            var nList = new List<int>();
            var intensityList = new List<float>();
            var corrList = new List<float>();
            var massDiffList = new List<float>();
            var matchedMassesList = new List<double>();
            var usedMask = new bool[specMasses.Length];

            for (int i = 0; i < massesArray.Length; i++)
            {
                // A dependent ion is skipped unless its parent index has already matched.
                // dependentFulfilled fills as the loop runs, so a parent must come before its
                // dependents in massesArray.
                if (dependentArray != null && dependentArray[i] >= 0 && !dependentFulfilled.Contains(dependentArray[i])) { continue; }
                double value = massesArray[i];
                // Every ion that is not skipped counts as one trial at every rank level, whether
                // it matches or not.
                for (int j = 0; j < n.Length; j++)
                {
                    n[j]++;
                }
                int ind = ClosestIndexM(specMasses, nspec, value);
                if (ind == -1)
                {
                    continue;
                }
                // Ppm error is taken relative to the theoretical mass: a theoretical 1000 against
                // a peak at 1000.01 is 10 ppm.
                if ((!isPpm && Math.Abs(value - specMasses[ind]) <= tolerance) ||
                    (isPpm && Math.Abs((value - specMasses[ind]) / value * 1000000) <= tolerance))
                {
                    var annot = annotsArray[i];
                    // An ion whose charge is not 1 may not match a peak flagged as singly charged.
                    if (specIsSinglyCharged != null && annot.Charge != 1 && specIsSinglyCharged[ind]) { continue; }
                    // With label indices, a labeled peak (index not -1) must carry the ion's label
                    // index, and the fragment's amino-acid composition must fit the peak's; peaks
                    // with index -1 skip both checks.
                    if (silIndArray != null && specSilInds[ind] != silIndArray[i] && specSilInds[ind] != -1)
                        continue;
                    else if (silIndArray != null && specSilInds[ind] != -1)
                    {
                        string aacounts = specAacounts[ind];
                        if (!Fits(aacounts, annot, sequence))
                            continue;
                    }
                    // Each peak adds to the counts once, at every level from its rank up to topx -
                    // 1. A weight w adds w matches and w - 1 extra trials, so together with the
                    // trial above the peak counts as w trials. Later ions hitting the same peak
                    // are still listed but change no count.
                    if (!usedMask[ind])
                    {
                        for (int j = specTopx[ind]; j < topx; j++)
                        {
                            k[j] += specWeights[ind];
                            n[j] += (specWeights[ind] - 1);
                        }
                        usedMask[ind] = true;
                    }
                    annotList.Add(annot);
                    intensityList.Add(specIntensities[ind]);
                    // Differences are theoretical minus observed, in Daltons even in ppm mode.
                    massDiffList.Add((float)(value - specMasses[ind]));
                    matchedMassesList.Add(specMasses[ind]);
                    kList.Add(specWeights[ind]);
                    corrList.Add(specCorrelation[ind]);
                    nList.Add(i);
                    // Recording the matched index is what lets its dependents count.
                    dependentFulfilled.Add(i);
                }
            }
            dependentFulfilled.Clear();
            annotOut = annotList.ToArray();
            intensitiesOut = intensityList.ToArray();
            massDiffsOut = massDiffList.ToArray();
            matchedMassesOut = matchedMassesList.ToArray();
            corrOut = corrList.ToArray();
            return k;
        }

        /// <summary>
        /// Count-only variant of CountMatchesF used during the search. It fills the caller's k and
        /// n scratch arrays in place, zeroing their first topx entries first, and applies the same
        /// dependency, charge, label and weighting rules.
        /// </summary>
        private static void CountMatchesFSearchEngineM(double[] massesArray, PeakAnnotation[] annotsArray, int[] dependentArray, int[] silIndArray, int nspec,
            double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm,
                                           int[] n, int[] k, string sequence, int topx)
        {
            for (int i = 0; i < topx; i++)
            {
                k[i] = 0;
                n[i] = 0;
            }
            if (specMasses == null) { return; }
            if (nspec == 0) { return; }
            var dependentFulfilled = new HashSet<int>();
            var kList = new List<int>();
            var nList = new List<int>();
            var corrList = new List<float>();
            var massDiffList = new List<float>();
            var massList = new List<double>();
            var usedMask = new bool[nspec];
            for (int i = 0; i < massesArray.Length; i++)
            {
                if (dependentArray != null && dependentArray[i] >= 0 && !dependentFulfilled.Contains(dependentArray[i])) { continue; }
                double value = massesArray[i];
                for (int j = 0; j < topx; j++)
                {
                    n[j]++;
                }
                int ind = ClosestIndexM(specMasses, nspec, value);
                if (ind == -1)
                {
                    continue;
                }
                if ((!isPpm && Math.Abs(value - specMasses[ind]) <= tolerance) ||
                    (isPpm && Math.Abs((value - specMasses[ind]) / value * 1000000) <= tolerance))
                {
                    var annot = annotsArray[i];
                    if (specIsSinglyCharged != null && annot.Charge != 1 && specIsSinglyCharged[ind]) { continue; }
                    if (silIndArray != null && specSilInds[ind] != silIndArray[i] && specSilInds[ind] != -1)
                        continue;
                    else if (silIndArray != null && specSilInds[ind] != -1)
                    {
                        string aacounts = specAacounts[ind];
                        if (!Fits(aacounts, annot, sequence))
                            continue;
                    }
                    if (!usedMask[ind])
                    {
                        for (int j = specTopx[ind]; j < topx; j++)
                        {
                            k[j] += specWeights[ind];
                            n[j] += (specWeights[ind] - 1);
                        }
                        usedMask[ind] = true;
                    }
                    massDiffList.Add((float)(value - specMasses[ind]));
                    massList.Add(specMasses[ind]);
                    kList.Add(specWeights[ind]);
                    corrList.Add(specCorrelation[ind]);
                    nList.Add(i);
                    dependentFulfilled.Add(i);
                }
            }
            dependentFulfilled.Clear();
        }

        /// <summary>
        /// Returns the first peptide whose mass lies within 1e-10 of the target, so list order
        /// decides which of several equal-mass candidates wins; returns null when none does.
        /// </summary>
        private static ModifiedPeptide CheckList(IEnumerable<ModifiedPeptide> mps, double mass)
        {
            foreach (var mp in mps)
            {
                if (Math.Abs(mp.mass - mass) < 1e-10)
                {
                    return mp;
                }
            }
            return null;
        }

        /// <summary>
        /// Expands every peptide by each label set and concatenates the results; the unlabeled
        /// inputs themselves are not carried over.
        /// </summary>
        internal static ModifiedPeptide[] ApplyLabelModifications(IEnumerable<ModifiedPeptide> mpeps, Modification[][] labelMods, bool hasDependentMods, Modification[][][] dependentMods, string sequence, bool isProteinNterm, bool isProteinCterm)
        {
            var ret = new List<ModifiedPeptide>();
            foreach (var mpep in mpeps.Select(p => ApplyLabelModifications(p, labelMods, hasDependentMods, dependentMods, sequence, isProteinNterm, isProteinCterm)))
            {
                ret.AddRange(mpep);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Gives one result per label set in the simple case. With dependent modifications, it
        /// gives one result per combination built by ApplyLabelModificationsDependent, which reads
        /// dependentMods[i] for every label set i.
        /// </summary>
        private static IEnumerable<ModifiedPeptide> ApplyLabelModifications(ModifiedPeptide mpep, Modification[][] labelMods, bool hasDependentMods, Modification[][][] dependentMods, string sequence, bool isProteinNterm, bool isProteinCterm)
        {
            var ret = new List<ModifiedPeptide>();
            for (int i = 0; i < labelMods.Length; i++)
            {
                if (hasDependentMods)
                {
                    ret.AddRange(ApplyLabelModificationsDependent(mpep, labelMods[i], dependentMods[i], sequence, isProteinNterm, isProteinCterm));
                }
                else
                {
                    ret.Add(ApplyLabelModificationsSimple(mpep, labelMods[i], sequence));
                }
            }
            return ret;
        }

        /// <summary>
        /// Collects, for each position, the label modification and the dependent modifications that
        /// may sit there, then builds one peptide per way of choosing a single entry at every
        /// position. Positions use 0 for the N-terminus, k + 1 for residue k and length + 1 for the
        /// C-terminus, matching ApplyMod. Example: two positions, each offering a label and one
        /// dependent, give four peptides.
        /// </summary>
        private static ModifiedPeptide[] ApplyLabelModificationsDependent(ModifiedPeptide peptide, Modification[] labelMods, Modification[][] dependentModifications, string sequence, bool isProteinNterm, bool isProteinCterm)
        {
            var changedSequencePositions = new Dictionary<int, List<Modification>>();
            for (int i = 0; i < labelMods.Length; i++)
            {
                var mod = labelMods[i];
                var dependentMods = dependentModifications[i];
                if (mod.IsInternal)
                {
                    for (int j = 0; j < mod.AaCount; j++)
                    {
                        for (int k = 0; k < sequence.Length; k++)
                        {
                            // Only residues with no modification yet (ushort.MaxValue) take the
                            // label, and the label's dependents join the choices at that residue.
                            if (sequence[k] == mod.GetAaAt(j) && peptide.modifications.GetModificationAt(k) == ushort.MaxValue)
                            {
                                Add(changedSequencePositions, k + 1, mod);
                                foreach (var dependentMod in dependentMods)
                                {
                                    var pos = dependentMod.Position;
                                    // Dependents that are barred from a terminus are not offered
                                    // at the first or last residue.
                                    if ((pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) && k == 0)
                                    {
                                        continue;
                                    }
                                    if ((pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm) && k == sequence.Length - 1)
                                    {
                                        continue;
                                    }
                                    Add(changedSequencePositions, k + 1, dependentMod);
                                }
                            }
                        }
                    }
                }
                else if (mod.IsNterminal)
                {
                    Add(changedSequencePositions, 0, mod);
                    foreach (var dependentMod in dependentMods)
                    {
                        // A dependent tied to the protein N-terminus is offered only when the
                        // peptide starts the protein; the C-terminal branch below follows the same
                        // rule.
                        if (dependentMod.Position != ModificationPosition.ProteinNterm || isProteinNterm)
                        {
                            Add(changedSequencePositions, 0, dependentMod);
                        }
                    }
                }
                else
                {
                    // Any label that is neither internal nor N-terminal is treated as C-terminal.
                    Add(changedSequencePositions, sequence.Length + 1, mod);
                    foreach (var dependentMod in dependentMods)
                    {
                        if (dependentMod.Position != ModificationPosition.ProteinCterm || isProteinCterm)
                        {
                            Add(changedSequencePositions, sequence.Length + 1, dependentMod);
                        }
                    }
                }
            }
            // keys and nc are index-aligned, so comb[i] picks from the list at keys[i]. With no
            // positions at all, a single empty combination still yields one unchanged clone.
            var keys = ArrayUtils.GetKeys(changedSequencePositions);
            var nc = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                nc[i] = changedSequencePositions[keys[i]].Count;
            }
            var combs = GetAllCombinations(nc);
            var ret = new List<ModifiedPeptide>();
            foreach (var comb in combs)
            {
                var mods = new Modification[comb.Length];
                for (int i = 0; i < mods.Length; i++)
                {
                    mods[i] = changedSequencePositions[keys[i]][comb[i]];
                }
                // Each combination works on its own clone, so the input peptide is left unchanged.
                ret.Add(ApplyMods(keys, mods, (ModifiedPeptide)peptide.Clone(), sequence.Length));
            }
            return ret.ToArray();
        }

        private static ModifiedPeptide ApplyMods(int[] keys, Modification[] mods, ModifiedPeptide p, int seqLen)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                ApplyMod(keys[i], mods[i], p, seqLen);
            }
            return p;
        }

        private static void ApplyMod(int index, Modification mod, ModifiedPeptide p, int seqLen)
        {
            // Adds the mass shift and writes the modification index at the slot decoded from the
            // position key; an existing terminal modification is overwritten.
            p.mass += mod.DeltaMass;
            if (index == 0)
            {
                p.modifications.NTermModification = mod.Index;
            }
            else if (index == seqLen + 1)
            {
                p.modifications.CTermModification = mod.Index;
            }
            else
            {
                int seqIndex = index - 1;
                p.modifications.SetModificationAt(seqIndex, mod.Index);
            }
        }

        /// <summary>
        ///   Returns all index tuples x with 0 &lt;= x[i] &lt; n[i].
        /// </summary>
        private static int[][] GetAllCombinations(int[] n)
        {
            // Enumerates combinations like an odometer, with the last index turning fastest: n =
            // [2, 3] gives [0,0], [0,1], [0,2], [1,0], [1,1], [1,2]. An empty n yields one empty
            // tuple.
            var permutations = new List<int[]>();
            int[] p = new int[n.Length];
            while (true)
            {
                if (p != null)
                {
                    permutations.Add(p);
                }
                else
                {
                    break;
                }
                p = GetNext(p, n);
            }
            return permutations.ToArray();
        }

        private static int[] GetNext(int[] x, int[] n)
        {
            // Increments the rightmost position still below its maximum, keeps everything to its
            // left and zeroes everything to its right; returns null once every position is at n[i]
            // - 1. Example: x = [0, 2] with n = [2, 3] gives [1, 0].
            int j = GetIncrementPos(x, n);
            if (j < 0)
            {
                return null;
            }
            int[] ret = new int[x.Length];
            for (int i = 0; i < j; i++)
            {
                ret[i] = x[i];
            }
            ret[j] = x[j] + 1;
            for (int i = j + 1; i < x.Length; i++)
            {
                ret[i] = 0;
            }
            return ret;
        }

        private static int GetIncrementPos(int[] x, int[] n)
        {
            // Scans from the right for the first position that can still grow; -1 ends the
            // enumeration.
            for (int i = n.Length - 1; i >= 0; i--)
            {
                if (x[i] < n[i] - 1)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void Add(Dictionary<int, List<Modification>> map, int index, Modification mod)
        {
            // Creates the list for a position on first use, so one position can collect several
            // modifications in insertion order.
            if (!map.ContainsKey(index))
            {
                map.Add(index, new List<Modification>());
            }
            map[index].Add(mod);
        }

        private static ModifiedPeptide ApplyLabelModificationsSimple(ModifiedPeptide peptide, Modification[] labelMods, string s)
        {
            // Produces a single clone with every label applied. Internal labels go on each
            // unmodified matching residue, adding the mass once per site; terminal labels set the
            // terminal slot without checking whether one is already there.
            var ret = (ModifiedPeptide)peptide.Clone();
            foreach (var mod in labelMods)
            {
                if (mod.IsInternal)
                {
                    for (int i = 0; i < mod.AaCount; i++)
                    {
                        for (int j = 0; j < s.Length; j++)
                        {
                            if (s[j] == mod.GetAaAt(i) && ret.modifications.GetModificationAt(j) == ushort.MaxValue)
                            {
                                ret.mass += mod.DeltaMass;
                                ret.modifications.SetModificationAt(j, mod.Index);
                            }
                        }
                    }
                }
                else if (mod.IsNterminal)
                {
                    ret.mass += mod.DeltaMass;
                    ret.modifications.NTermModification = mod.Index;
                }
                else
                {
                    // As in the dependent path, a label that is neither internal nor N-terminal
                    // goes to the C-terminus.
                    ret.mass += mod.DeltaMass;
                    ret.modifications.CTermModification = mod.Index;
                }
            }
            return ret;
        }

        private static IEnumerable<ModifiedPeptide> ApplyVariableModification(string sequence, bool isProteinNterm, bool isProteinCterm, ModifiedPeptide peptide, Modification mod, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Returns the input peptide plus variants that carry placements of mod. For an
            // internal modification, every variant so far gets, for each target residue, copies
            // with the first 1, 2, and so on eligible positions modified. Later positions are
            // never chosen alone, but every count is produced, and mass depends only on the count.
            // Terminal placements are then added to every variant, internal ones included.
            var pos = mod.Position;
            var ret = new List<ModifiedPeptide>() { peptide };
            if (mod.IsInternal)
            {
                double otherNtermMod = 0;
                double otherCtermMod = 0;
                // When the modification creates a new terminus, the delta of the current terminal
                // modification is added per modified site: the fixed one if given, otherwise a
                // non-Standard one already on the peptide.
                switch (mod.NewTerminusType)
                {
                    case NewTerminusType.Nterm:
                        if (fixedNtermMod != null)
                        {
                            otherNtermMod = fixedNtermMod.DeltaMass;
                        }
                        else
                        {
                            ushort i = peptide.modifications.NTermModification;
                            if (i != ushort.MaxValue)
                            {
                                var otherNtermMod2 = Tables.ModificationList[i];
                                if (otherNtermMod2.ModificationType != ModificationType.Standard)
                                {
                                    otherNtermMod = otherNtermMod2.DeltaMass;
                                }
                            }
                        }
                        break;
                    case NewTerminusType.Cterm:
                        if (fixedCtermMod != null)
                        {
                            otherCtermMod = fixedCtermMod.DeltaMass;
                        }
                        else
                        {
                            ushort j = peptide.modifications.CTermModification;
                            if (j != ushort.MaxValue)
                            {
                                var otherCtermMod2 = Tables.ModificationList[j];
                                if (otherCtermMod2.ModificationType != ModificationType.Standard)
                                {
                                    otherCtermMod = otherCtermMod2.DeltaMass;
                                }
                            }
                        }
                        break;
                }
                for (int i = 0; i < mod.AaCount; i++)
                {
                    char aa = mod.GetAaAt(i);
                    double fixedMass = 0;
                    // Array.BinarySearch needs fixedMassesAas sorted ascending; the fixed mass
                    // found for the residue is subtracted per site.
                    int fixedMassesInd = Array.BinarySearch(fixedMassesAas, aa);
                    if (fixedMassesInd >= 0)
                    {
                        fixedMass = fixedMasses[fixedMassesInd];
                    }
                    var mods = new List<ModifiedPeptide>();
                    foreach (var mpep in ret)
                    {
                        var t = mpep;
                        var positions = new List<int>();
                        for (int j = 0; j < sequence.Length; j++)
                        {
                            if (pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm)
                            {
                                if (j == 0)
                                {
                                    continue;
                                }
                            }
                            if (pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm)
                            {
                                if (j == sequence.Length - 1)
                                {
                                    continue;
                                }
                            }
                            if (sequence[j] == aa && t.modifications.GetModificationAt(j) == ushort.MaxValue)
                            {
                                positions.Add(j);
                            }
                        }
                        // Example: target residues at positions 2, 5 and 7, with delta 42 and no
                        // other terms, give three variants modified at {2}, {2, 5} and {2, 5, 7},
                        // heavier by 42, 84 and 126.
                        for (int k = 1; k <= positions.Count; k++)
                        {
                            var p = (ModifiedPeptide)t.Clone();
                            // Each site adds the modification's delta, plus any terminal delta
                            // found above, minus the residue's fixed mass, so k sites change the
                            // mass by k times that amount.
                            p.mass += k * (mod.DeltaMass + otherNtermMod + otherCtermMod - fixedMass);
                            for (int l = 0; l < k; l++)
                            {
                                p.modifications.SetModificationAt(positions[l], mod.Index);
                            }
                            mods.Add(p);
                        }
                    }
                    // New variants are appended only after the scan, because adding to ret while
                    // enumerating it would throw. Appending them means the next target residue
                    // also extends these variants.
                    foreach (var m in mods) { ret.Add(m); }
                }

            }
            if (pos == ModificationPosition.AnyNterm || (pos == ModificationPosition.ProteinNterm && isProteinNterm))
            {
                var mods = new List<ModifiedPeptide>();
                foreach (var mpep in ret)
                {
                    var t = mpep;
                    // Only variants with a free N-terminus, whose first residue fits a site of the
                    // modification, gain the terminal form.
                    if (t.modifications.NTermModification == ushort.MaxValue && FitsTerm(mod, sequence[0]))
                    {
                        var p = (ModifiedPeptide)t.Clone();
                        p.mass += mod.DeltaMass;
                        p.modifications.NTermModification = mod.Index;
                        mods.Add(p);
                    }
                }
                foreach (var mpep in mods) { ret.Add(mpep); }
            }
            if (pos == ModificationPosition.AnyCterm || (pos == ModificationPosition.ProteinCterm && isProteinCterm))
            {
                var mods = new List<ModifiedPeptide>();
                foreach (var mpep in ret)
                {
                    var t = mpep;
                    if (t.modifications.CTermModification == ushort.MaxValue && FitsTerm(mod, sequence[sequence.Length - 1]))
                    {
                        var p = (ModifiedPeptide)t.Clone();
                        p.mass += mod.DeltaMass;
                        p.modifications.CTermModification = mod.Index;
                        mods.Add(p);
                    }
                }
                foreach (var mpep in mods) { ret.Add(mpep); }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Places the fixed modification for each residue found in fmods, and sets the terminal
        /// ones unless they equal ushort.MaxValue, the value used throughout for no modification.
        /// </summary>
        public static PeptideModificationState FillFixedModifications(string sequence, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod)
        {
            var ret = new PeptideModificationState(sequence.Length);
            for (int i = 0; i < sequence.Length; i++)
            {
                if (fmods.ContainsKey(sequence[i]))
                {
                    ret.Modifications[i] = fmods[sequence[i]];
                }
            }
            if (ntermMod != ushort.MaxValue)
            {
                ret.NTermModification = ntermMod;
            }
            if (ctermMod != ushort.MaxValue)
            {
                ret.CTermModification = ctermMod;
            }
            return ret;
        }

        /// <summary>
        ///   Is a modification applicable at its present terminus position?
        /// </summary>
        private static bool FitsTerm(Modification modification, char c)
        {
            // A site residue of '-' accepts any terminal residue; otherwise the site residue must
            // equal c.
            foreach (var site in modification.Sites)
            {
                if (site.Aa == '-' || site.Aa == c)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first search over the variable modifications in order. It applies varMods[depth]
        /// and returns the first produced peptide that matches mass. Otherwise it recurses with the
        /// next modification into every produced peptide, the unchanged one included, so work grows
        /// with the product of variants per level. A depth outside the list, which includes any
        /// depth on an empty list, returns null.
        /// </summary>
        private static ModifiedPeptide CheckVarMods(string sequence, bool isProteinNterm, bool isProteinCterm, ModifiedPeptide mp, IList<Modification> varMods, double mass, int depth, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            if (depth < 0 || depth >= varMods.Count)
            {
                return null;
            }
            var peptides = ApplyVariableModification(sequence, isProteinNterm, isProteinCterm, mp, varMods[depth], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            var ret = CheckList(peptides, mass);
            if (ret != null)
            {
                return ret;
            }
            if (depth == varMods.Count - 1)
            {
                return null;
            }
            foreach (var peptide in peptides)
            {
                var retm = CheckVarMods(sequence, isProteinNterm, isProteinCterm, peptide, varMods, mass, depth + 1, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                if (retm != null)
                {
                    return retm;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries, in order, the bare peptide mass, then each label expansion, then variable
        /// modifications on top. When labels exist, mpeps is replaced by the labeled forms, so the
        /// variable search runs only on those.
        /// </summary>
        private static ModifiedPeptide GetModifiedPeptide(double monoIsotopicMass, string sequence, bool isProteinNterm, bool isProteinCterm, IList<Modification>varMods, Modification[][] labelMods, bool hasDependentMods, Modification[][][] dependentMods, long peptideIndex, double mass,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Creates a ModifiedPeptide that contains nothing but peptide index and mass, which is later used to fill the remaining information.
            var mpeps = new[] { new ModifiedPeptide(monoIsotopicMass, peptideIndex, sequence.Length) };
            // try non-labeled mass
            var ret = CheckList(mpeps, mass);
            if (ret != null)
            {
                return ret;
            }
            if (labelMods != null && labelMods.Length > 0)
            {
                // try labeled mass
                mpeps = ApplyLabelModifications(mpeps, labelMods, hasDependentMods, dependentMods, sequence, isProteinNterm, isProteinCterm);
                ret = CheckList(mpeps, mass);
                if (ret != null)
                {
                    return ret;
                }
            }
            // try variable mod mass
            foreach (var mpep in mpeps)
            {
                var retm = CheckVarMods(sequence, isProteinNterm, isProteinCterm, mpep, varMods, mass, 0, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                if (retm != null)
                {
                    return retm;
                }
            }
            return null;
        }

        private static ModifiedPeptide GetModifiedPeptide(double monoIsotopicMass, string sequence, bool isProteinNterm, bool isProteinCterm, Modification[] varMods, Modification[][] labelMods, bool hasDependentMods, Modification[][][] dependentMods, long peptideIndex, double mass, bool hasAddVmods, Modification[] allVmods,
        bool hasAllDependentMods, Modification[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // If the first search fails and hasAddVmods is set, the search is repeated with
            // allVmods and allDependentMods; otherwise null is returned.
            var ret = GetModifiedPeptide(monoIsotopicMass, sequence, isProteinNterm, isProteinCterm, varMods, labelMods, hasDependentMods, dependentMods, peptideIndex, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            return ret ?? (hasAddVmods ? GetModifiedPeptide(monoIsotopicMass, sequence, isProteinNterm, isProteinCterm, allVmods, labelMods, hasAllDependentMods, allDependentMods, peptideIndex, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod) : null);
        }

        /// <summary>
        /// Every access to the mass-list cache in this class, from any thread, goes through this
        /// single lock.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        ///   Andromeda分数计算函数， 强制含n匹配。
        /// </summary>
        /// <param name="nmasses">预测裂片离子质量数组的长度。</param>
        /// <param name="masses">预测裂片离子质量数组。</param>
        /// <param name="dependent">预测裂片离子依赖类型数组。</param>
        /// <param name="nspec">测得谱图峰质量数组的长度。</param>
        /// <param name="specMasses">测得谱图峰质量数组。</param>
        /// <param name="specTopx">rank 水平数组。</param>
        /// <param name="tolerance">容忍偏差。</param>
        /// <param name="isPpm">容忍类型，true 表示 ppm, false 表示 道尔顿。</param>
        /// <param name="topx">顶端衡量谱峰数量。</param>
        /// <returns>Andromeda 分数。</returns>
        private static double ScoreQSearchEngineM(int nmasses, double[] masses, int[] dependent, int nspec, double[] specMasses, int[] specTopx, bool[] used,
            double tolerance, bool isPpm, int topx, int[] k, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, bool[] bins, int nbins, int[] binInds)
        {
            // matched is sized to the list and is reset by the counter; n comes back as a single
            // trial count, the same for every rank level.
            bool[] matched = new bool[nmasses];
            int n;
            CountMatchesQSearchEngineM(nmasses, masses, dependent, nspec, specMasses, specTopx, tolerance, isPpm, out n, topx, k, matched, used, bins, nbins, binInds);
            return ScoreFuncM(n, k, topx, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
        }

        private static double ScoreFSearchEngineM(double[] masses, PeakAnnotation[] annot, int[] dependent, int[] silInd, int nspec,
            double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm,
            int topx, int[] k, int[] n, string sequence, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction)
        {
            CountMatchesFSearchEngineM(masses, annot, dependent, silInd, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, n, k, sequence, topx);
            return ScoreFuncM(n, k, topx, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
        }

        private static double ScoreFuncM(int n, int[] k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction)
        {
            double result = 0;
            // Tries rank levels q = i + 1 from topx down to 4 (only q = topx when topx is 4 or
            // less) and keeps the best. Starting from 0 means the result never drops below 0. With
            // topx 12, nine levels, q = 12 down to 4, are scored.
            for (int i = topx - 1; i >= Math.Min(3, topx - 1); i--)
            {
                double evalue = AndromedaScorePositioning.ScoreFunc(n, k[i], i + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
                if (evalue > result)
                {
                    result = evalue;
                }
            }
            return result;
        }

        private static double ScoreFuncM(int[] n, int[] k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction)
        {
            double result = 0;
            // Same as the overload above, except that each level uses its own trial count n[i],
            // since the weighted all-ion counts differ per level.
            for (int i = topx - 1; i >= Math.Min(3, topx - 1); i--)
            {
                double evalue = AndromedaScorePositioning.ScoreFunc(n[i], k[i], i + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
                if (evalue > result)
                {
                    result = evalue;
                }
            }
            return result;
        }

        private static double ScoreFunc(int[] n, int[] k, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction)
        {
            double result = 0;

            // The number of levels comes from k.Length instead of a topx argument.
            for (int i = k.Length - 1; i >= Math.Min(3, k.Length - 1); i--)
            {
                double evalue = AndromedaScorePositioning.ScoreFunc(n[i], k[i], i + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
                if (evalue > result)
                {
                    result = evalue;
                }
            }

            return result;
        }

        /// <summary>
        /// 如果实测质量值和理论值间在误差范围内匹配，计算顶端n峰匹配数。
        /// </summary>
        /// <param name="nmasses">预测裂片离子质量数组的长度。</param>
        /// <param name="massesArray">预测裂片离子质量数组。</param>
        /// <param name="dependentArray">预测裂片离子依赖类型数组。</param>
        /// <param name="nspec">测得谱图峰质量数组的长度。</param>
        /// <param name="specMasses">测得谱图峰质量数组。</param>
        /// <param name="specTopx">rank 水平数组。</param>
        /// <param name="tolerance">容忍偏差。</param>
        /// <param name="isPpm">容忍类型，true 表示 ppm, false 表示 道尔顿。</param>
        /// <param name="topx">顶端衡量谱峰数量。</param>
        /// <param name="k">k[i] 为顶端 i+1 衡量谱峰匹配数。</param>
        private static void CountMatchesQSearchEngineM(int nmasses, double[] massesArray, int[] dependentArray,
                                                       int nspec, double[] specMasses, int[] specTopx, double tolerance, bool isPpm, out int n,
                                                       int topx, int[] k, bool[] matched, bool[] used, bool[] bins, int nbins, int[] binInds)
        {
            // All outputs are reset first, so the caller's scratch arrays can be reused across
            // calls.
            for (int i = 0; i < topx; i++)
            {
                k[i] = 0;
            }
            for (int i = 0; i < nmasses; i++)
            {
                matched[i] = false;
            }
            for (int i = 0; i < nspec; i++)
            {
                used[i] = false;
            }
            if (specMasses == null || nspec == 0)
            {
                n = 0;
                return;
            }
            n = 0;
            for (int i = 0; i < nmasses; i++)
            {
                // dependentArray[i] holds the parent index; the dependent counts only after its
                // parent has matched earlier in the loop.
                if (dependentArray != null && dependentArray[i] >= 0 && !matched[dependentArray[i]])
                {
                    continue;
                }
                // n counts every ion that passes the dependency test, including ones the bin
                // filter then rejects.
                n++;
                double value = massesArray[i];
                int inds = binInds[i];
                // Bin prefilter: an index past the table, or an empty bin, means no peak can be
                // near, so the binary search is skipped; a negative index falls through to the
                // full search.
                if (inds >= nbins)
                {
                    continue;
                }
                if (inds >= 0 && inds < nbins)
                {
                    if (!bins[inds])
                    {
                        continue;
                    }
                }
                int ind = ClosestIndexM(specMasses, nspec, value);
                if (ind == -1)
                {
                    continue;
                }
                double dist = Math.Abs(value - specMasses[ind]);
                // Ppm tolerance is converted to Daltons at the theoretical mass and compared
                // strictly: 20 ppm at 500 gives 0.01, so a peak at 500.005 matches and one at
                // 500.02 does not.
                double tol = isPpm ? tolerance * value * 1e-6 : tolerance;
                if (dist < tol)
                {
                    // A peak counts once, at every level from its rank up to topx - 1. matched[i]
                    // is set even when the peak was already used, so this ion's dependents can
                    // still count.
                    if (!used[ind])
                    {
                        for (int j = specTopx[ind]; j < topx; j++)
                        {
                            k[j]++;
                        }
                        used[ind] = true;
                    }
                    matched[i] = true;
                }
            }
        }

        /// <summary>
        /// 获得最接近某值的数组元素的索引。
        /// </summary>
        /// <returns>数组元素的索引。</returns>
        private static int ClosestIndexM(double[] array, int n, double value)
        {
            // Binary search over the first n entries, which must be sorted ascending; it returns
            // -1 only when n is 0.
            if (n == 0)
            {
                return -1;
            }
            int l = 0, h = n;
            while (l < h)
            {
                int m = (l + h) / 2;
                if (value < array[m])
                {
                    h = m;
                }
                else if (value > array[m])
                {
                    l = m + 1;
                }
                else
                {
                    return m;
                }
            }
            // Without an exact hit, l is the insertion point, clamped to the ends. Between the two
            // neighbours, the upper one wins only when value lies past their midpoint. Example:
            // [100, 200] gives 100 for 150 and 200 for 160.
            if (l == 0)
            {
                return 0;
            }
            if (l == n)
            {
                return n - 1;
            }
            var il = l - 1;
            return array[l] + array[il] < 2 * value ? l : il;
        }

        public static bool EqualsIl(string seq1, string seq2)
        {
            string nSeq1 = seq1.Replace('L', 'I');
            string nSeq2 = seq2.Replace('L', 'I');
            return nSeq1.Equals(nSeq2);
        }
        /// <summary>
        /// The series types scored by the ETD path; the mass-list cache keeps one entry per type.
        /// </summary>
        internal static EtdSeriesType[] etdSeriesTypes =
        [EtdSeriesType.Restricted, EtdSeriesType.RestrictedPlusY, EtdSeriesType.Complete, EtdSeriesType.CompletePlusY];
    }
}
