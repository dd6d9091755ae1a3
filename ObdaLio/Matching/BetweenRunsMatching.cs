/*
 * Groups features of one charge state across runs into mass lists, then attaches the best peptide
 * identification from any run to each list. For each charge, the first run's multiplets seed the
 * lists. Each later run's multiplets either join an existing list, judged by mass, error-scaled
 * mass difference, retention time, fraction and sequence, or start new lists. The result is stored
 * per charge in a temporary file. The whole-job Match overload concatenates those files into one
 * file indexed by byte offsets and cuts the offsets into chunks; FindBestSearchEngineHits1 writes,
 * for one run and chunk, the identification of that run's member of each list. The combining step
 * reads these per-run files back, keeps the lowest-PEP identification per list, and writes
 * identified and unidentified lists to separate files with new offset indexes.
 */
using ObdaLio.Basic;
using ObdaLio.Common;
using BaseLib.Mol;
using MsLib.Search;
using ObdaLio.Features;
using ObdaLio.Data;
using ObdaLio.Search;
using MsLib.Fragment;
using ObdaLio.Work;
using BaseLib.Util;
using System;
using System.Collections.Generic;
using Utils.Num;
using System.IO;
using System.Threading;
using MsLib;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Matching {

    /// <summary>
    /// Has no fields, so its steps share data only through files in the combined folder and in each
    /// run's base path.
    /// </summary>
    public static class BetweenRunsMatching {

        /// <summary>
        /// Builds the mass lists for charge ch and writes them to the temporary mass-list file
        /// suffixed with the charge, as an Int32 count followed by each list; the whole-job Match
        /// overload reads exactly this layout back. Each list is disposed right after it is
        /// written, so the set is not usable after this call.
        /// </summary>
        public static void Match(string combinedFolder, string mqparFile, int ch) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            double timeWindow              = mqpar.matchingTimeWindow;
            // The wider window only feeds FDR candidates and is never below 8; e.g. a matching
            // window of 0.7 gives 8, and a window of 12 gives 12.
            double timeWindowFdr           = Math.Max(8, timeWindow);
            MassListSet massSets = GetMassLists(timeWindow, timeWindowFdr, ch, mqpar);

            string file = Path.Combine(combinedFolder, Filenames.Suffix.TmpMassLists + ch);
            BinaryWriter w = FileUtils.GetBinaryWriter(file);
            w.Write(massSets.Count);
            for (int i = 0; i < massSets.Count; i++) {
                massSets[i].Write(w);
                massSets[i].Dispose();
            }
            w.Close();
        }
        
        /// <summary>
        /// Splits the runs into groups whose fraction values form runs of consecutive numbers,
        /// matches each group on its own and concatenates the sets, so a list built in one group
        /// holds only that group's runs. Without fractions, or with one group, all runs are matched
        /// together.
        /// </summary>
        private static MassListSet GetMassLists(double matchingTimeWindow, double matchingTimeWindowFdr, int ch, DorleRaParams mqpar) {
            string[] fileNames = mqpar.FilePaths;
            bool useFractions = mqpar.HasFractions;
            if (!useFractions) {
                // Runs 0 to n-1, in run order.
                return GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, ArrayUtils.ConsecutiveInts(fileNames.Length), mqpar);
            } else {
                int n = fileNames.Length;
                // Copied in run order, so the indices in each block are run indices.
                short[] preFractions = new short[n];
                for (int i = 0; i < n; i++) {
                    preFractions[i] = mqpar.Fractions[i];
                }
                int[][] blocks = GetBlocks(preFractions);
                // One consecutive block needs no split.
                if (blocks.Length == 1) {
                    return GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, ArrayUtils.ConsecutiveInts(fileNames.Length), mqpar);
                } else {
                    MassListSet p = GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, blocks[0], mqpar);
                    for (int i = 1; i < blocks.Length; i++) {
                        MassListSet q = GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, blocks[i], mqpar);
                        // Lists from later blocks are appended after the first block's lists.
                        p.AddRange(q);
                    }
                    return p;
                }
            }
        }

        /// <summary>
        /// blocks of consecutive slices
        /// </summary>
        private static int[][] GetBlocks(IList<short> slices) {
            // Returns, for each block, the indices into slices whose value falls in that block;
            // e.g. slices {3,1,2,7,8} give index blocks {0,1,2} and {3,4} when the unique values
            // arrive in ascending order.
            int nblocks;
            Dictionary<int, int> s2block = GetSlice2Block(slices, out nblocks);
            // One list per block, filled with indices in input order.
            List<int>[] templist = ArrayUtils.FillArray(i => new List<int>(), nblocks);
            for (int i = 0; i < slices.Count; i++) {
                templist[s2block[slices[i]]].Add(i);
            }
            return ArrayUtils.FillArray(i => templist[i].ToArray(), nblocks);
        }

        /// <summary>
        /// Walks the unique slice values and opens a new block whenever a value is not exactly one
        /// more than the previous one, so consecutive values only share a block when they arrive in
        /// ascending order; e.g. 1,2,3,5,6 map 1 to 3 to block 0 and 5,6 to block 1. Reports the
        /// block count through nblocks; empty input gives no blocks.
        /// </summary>
        private static Dictionary<int, int> GetSlice2Block(IList<short> slices, out int nblocks) {
            short[] unique = ArrayUtils.UniqueValues(slices);
            // short.MinValue marks that no value has been seen yet, so the first value always
            // opens the first block.
            short lastValue = short.MinValue;
            List<int[]> blocks = new List<int[]>();
            List<int> curBlock = new List<int>();
            foreach (short u in unique) {
                // lastValue + 1 is computed as int, so a previous value of short.MaxValue cannot
                // wrap around.
                if (u == lastValue + 1 || lastValue == short.MinValue) {
                    curBlock.Add(u);
                } else {
                    // A gap closes the current block and the value seeds the next one.
                    blocks.Add(curBlock.ToArray());
                    curBlock = new List<int>(new[] { (int)u });
                }
                lastValue = u;
            }
            // Flushes the last block, which the loop never closes.
            if (curBlock.Count > 0) { blocks.Add(curBlock.ToArray()); }
            Dictionary<int, int> slice2block = new Dictionary<int, int>();
            for (int i = 0; i < blocks.Count; i++) {
                int[] block = blocks[i];
                foreach (int slice in block) {
                    // The values are unique, so Add never meets a duplicate key.
                    slice2block.Add(slice, i);
                }
            }
            nblocks = blocks.Count;
            return slice2block;
        }

        /// <summary>
        /// Greedy matching of charge-ch multiplets over the given runs: the first run seeds the
        /// lists, then each later run is matched against the current lists, which are re-sorted
        /// after every run to refresh the masses array used for the range search. fileInds must not
        /// be empty. With fractions, runs are processed in the order given by their fraction
        /// values.
        /// </summary>
        private static MassListSet GetMassListsImpl(double matchingTimeWindow, double matchingTimeWindowFdr, int ch, IList<int> fileInds, DorleRaParams mqpar ) {
            string[] fileNames = mqpar.FilePaths;


            bool useFractions = mqpar.HasFractions;
            short[] preFractions = null;
            if (useFractions) {
                preFractions = new short[fileInds.Count];
                for (int i = 0; i < fileInds.Count; i++) {
                    preFractions[i] = mqpar.Fractions[fileInds[i]];
                }
                // Reorders fraction values and run indices with the same permutation, so both
                // arrays stay aligned.
                int[] ord = OrderPreFractions(preFractions);
                preFractions = ArrayUtils.SubArray(preFractions, ord);
                fileInds = ArrayUtils.SubArray(fileInds, ord);
                // short.MaxValue is also the tag given to lists when fractions are off; if every
                // run in the group has it, fraction checks are switched off for this group.
                if (AllMaxVal(preFractions)) {
                    useFractions = false;
                    preFractions = null;
                }
            }

            // Match type per run from its group's parameters: NoMatching skips the run, MatchFrom
            // keeps only identified multiplets, MatchTo keeps only unidentified ones, and
            // MatchFromAndTo keeps both.
            MatchType[] ms = new MatchType[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++) {
                ms[i] = mqpar.GetGroupParamsForFile(fileInds[i]).GetMatchType();
            }

            MassListSet massLists = new MassListSet();

            // The first run in processing order seeds the lists; with NoMatching it contributes
            // nothing.
            RunLayer posX = new Run(fileNames[fileInds[0]]).GetPosLayer();
            PeakListLayer peakList = posX.PeakListLayer;

            int n = peakList.MultipletCount;
            // Without fractions every member is tagged with short.MaxValue as its fraction.
            short preFractX = short.MaxValue;
            if (preFractions!=null) {
                preFractX = preFractions[0];
            }
            MatchType m1 = ms[0];
            if (m1 != MatchType.NoMatching) {
                for (int j = 0; j < n; j++) {
                    Multiplet multiplet = peakList.GetMultiplet(j);
                    if (peakList.GetMultipletCharge(j) == ch) {
                        String bestSequence = posX.GetBestSequenceForMultiplet(j);
                        if (m1 == MatchType.MatchFrom && bestSequence == null) {
                            continue;
                        }
                        if (m1 == MatchType.MatchTo && bestSequence != null) {
                            continue;
                        }
                        // 0 marks a multiplet without a sequence; equal nonzero hashes are later
                        // treated as the same peptide.
                        int pepSeqHash = bestSequence == null ? 0 : bestSequence.GetHashCode();
                        // Each seed list holds one member: mass, error, calibrated time, run
                        // index, multiplet index, sequence hash, the run's fraction passed twice,
                        // and the charge.
                        massLists.Add(new MassList(multiplet.Mass,
                                                   (float)peakList.GetMultipletMassError(j),
                                                   peakList.GetCalibratedRtFromRt(multiplet.RetentionTime),
                                                   fileInds[0], j, pepSeqHash, preFractX, preFractX, (byte)ch));
                    }
                }
            }
            // The first run's layer is released once its multiplets are copied.
            posX.Dispose();

            double[] masses;
            // Sorting returns a new set together with the mass array that the range search below
            // works on.
            massLists = massLists.Sort(out masses);


            for (int i = 1; i < fileInds.Count; i++) {
                preFractX = short.MaxValue;
                if (preFractions!=null) {
                    preFractX = preFractions[i];
                }
                MatchType m = ms[i];
                if (m == MatchType.NoMatching) {
                    continue;
                }
                RunLayer pos = new Run(fileNames[fileInds[i]]).GetPosLayer();
                peakList = pos.PeakListLayer;
                n = peakList.MultipletCount;
                MassListSet unMatchedMasses = new MassListSet();
                // Marks lists that already took a multiplet from this run, so each list gains at
                // most one member per run, even when its Add rejects the multiplet.
                bool[] matched = new bool[massLists.Count];
                List<int> remove = new List<int>();
                for (int j = 0; j < n; j++) {
                    Multiplet multiplet = peakList.GetMultiplet(j);
                    if (peakList.GetMultipletCharge(j) != ch) {
                        continue;
                    }
                    String bestSequence = pos.GetBestSequenceForMultiplet(j);
                    if (m == MatchType.MatchFrom && bestSequence == null) {
                        continue;
                    }
                    if (m == MatchType.MatchTo && bestSequence != null) {
                        continue;
                    }
                    int pepSeqHash = bestSequence == null ? 0 : bestSequence.GetHashCode();
                    double mass = multiplet.Mass;
                    // The error goes through float here, as it does for the seed members.
                    double massError = (float)peakList.GetMultipletMassError(j);
                    double time = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
                    // Index range of lists within ±7.5 ppm of the mass; e.g. mass 2000 gives
                    // ±0.015, a range of 1999.985 to 2000.015. When either search returns -1 no
                    // candidate is considered.
                    int ceilInd = ArrayUtils.CeilIndex(masses, mass - 7.5 * mass * 1E-6);
                    int floorInd = ArrayUtils.FloorIndex(masses, mass + 7.5 * mass * 1E-6);
                    List<int> candidates = new List<int>();
                    List<int> fdrCandidates = new List<int>();
                    if (ceilInd != -1 && floorInd != -1) {
                        for (int k = ceilInd; k <= floorInd; k++) {
                            // Lists already extended from this run are skipped.
                            if (matched[k]) { continue; }
                            MassList x = massLists[k];
                            // With fractions, a list is only eligible when MatchesSlice accepts
                            // this run's fraction.
                            if (useFractions && !x.MatchesSlice(preFractX)) { continue; }
                            // Inside the main time window a list is a candidate when the mass
                            // difference is within 3 combined standard errors, because the squared
                            // difference over the summed squared errors must be at most 9, or when
                            // both carry the same nonzero sequence hash; e.g. a difference of
                            // 0.003 with errors 0.001 and 0.001 gives 4.5 and passes.
                            if (Math.Abs(time - x.AvTime) <= matchingTimeWindow) {
                                double diff = mass - x.AvMass;
                                if ((diff * diff) /  (massError * massError + x.MassErr * x.MassErr) <= 9
                                        || (pepSeqHash != 0 && pepSeqHash == x.sequenceHash)) {
                                    candidates.Add(k);
                                } 
                            } else if (Math.Abs(time - x.AvTime) <= matchingTimeWindowFdr) {
                                // Same mass test for lists outside the main window but inside the
                                // wider FDR window; these only become FDR candidates.
                                double diff = mass - x.AvMass;
                                if ((diff * diff) /  (massError * massError + x.MassErr * x.MassErr) <= 9
                                        || (pepSeqHash != 0 && pepSeqHash == x.sequenceHash)) {
                                    fdrCandidates.Add(k);
                                }
                            }
                        }
                    }
                    // With no main-window candidate the multiplet opens a new list. It is also
                    // attached to the best FDR-window list through AddFdr, which does not mark
                    // that list as matched.
                    if (candidates.Count == 0) {
                        unMatchedMasses.Add(new MassList(mass, massError, time,
                                                 fileInds[i], j, pepSeqHash, preFractX, preFractX, (byte)ch));
                        if (fdrCandidates.Count > 0) {
                            int fdrBestInd = GetBest(fdrCandidates, massLists, time, pepSeqHash);
                            massLists[fdrBestInd].AddFdr(mass, massError, time, fileInds[i], j, pepSeqHash, preFractX, useFractions);
                        }
                    } else {
                        // Otherwise the best candidate takes the multiplet; when its Add returns
                        // false, the multiplet opens its own list instead.
                        int bestInd = GetBest(candidates, massLists, time, pepSeqHash);
                        bool added = massLists[bestInd].Add(mass, massError, time,
                                                            fileInds[i], j, pepSeqHash, preFractX, useFractions);
                        matched[bestInd] = true;
                        if (!added) {
                            unMatchedMasses.Add(new MassList(mass, massError, time,
                                                             fileInds[i], j, pepSeqHash, preFractX, preFractX, (byte)ch));
                        }
                    }
                }
                massLists.Remove(remove.ToArray());
                // New lists join only after the whole run is processed, so multiplets of one run
                // are never matched to each other.
                massLists.AddRange(unMatchedMasses);
                unMatchedMasses.Dispose();
                // Re-sorting keeps masses in step with the grown set for the next run.
                massLists = massLists.Sort(out masses);
                pos.Dispose();
            }
            massLists = massLists.RemoveSingletons();
            return massLists;
        }

        /// <summary>
        /// Picks the list for a multiplet. A single candidate wins outright. Otherwise candidates
        /// with the same sequence hash are preferred, then those with no sequence, then all of
        /// them, and within the chosen group the one nearest in time wins. E.g. A with the same
        /// hash 0.4 away beats B without a sequence 0.1 away.
        /// </summary>
        private static int GetBest(IList<int> candidates, MassListSet massLists, double t, int pepSeqHash) {
            if (candidates.Count == 1) { return candidates[0]; }

            if (pepSeqHash == 0) { //no seq info in master multiplet
                return GetBest(candidates, massLists, t);
            }
            int[] sameSeqCandidates = GetSameSeqCandidates(candidates, massLists, pepSeqHash);
            if (sameSeqCandidates.Length == 1) { return sameSeqCandidates[0]; }
            if (sameSeqCandidates.Length > 1) { return GetBest(sameSeqCandidates, massLists, t); }

            //all others with no seq assigned:
            int[] nullCandidates = GetSameSeqCandidates(candidates, massLists, 0);
            if (nullCandidates.Length > 0) {
                return GetBest(nullCandidates, massLists, t);
            }
            //...or even others:
            return GetBest(candidates, massLists, t);
        }

        /// <summary>
        /// Indices of candidates whose list carries exactly the given hash; passing 0 selects lists
        /// without a sequence.
        /// </summary>
        private static int[] GetSameSeqCandidates(IEnumerable<int> candidates, MassListSet massLists, int pepSeqHash) {
            List<int> sameSeqCandidates = new List<int>();
            foreach (int c in candidates) {
                MassList massList = massLists[c];
                if (massList.sequenceHash == pepSeqHash) {
                    sameSeqCandidates.Add(c);
                }
            }
            return sameSeqCandidates.ToArray();
        }

        /// <summary>
        /// Candidate whose list has the smallest absolute difference between t and its average
        /// time; ties are settled by ArrayUtils.MinInd.
        /// </summary>
        private static int GetBest(IList<int> candidates, MassListSet massLists, double t) {
            double[] diffT = new double[candidates.Count];
            for (int i = 0; i < diffT.Length; i++) {
                MassList massList = massLists[candidates[i]];
                double diff = Math.Abs(t - massList.AvTime);
                diffT[i] = diff;
            }
            int minInd = ArrayUtils.MinInd(diffT);
            return candidates[minInd];
        }

        /// <summary>
        /// Maps the stored codes 0 to 3 to match types; any other byte throws.
        /// </summary>
        internal static MatchType ToMatchType(byte matchType) {
            switch (matchType) {
                case 0:
                    return MatchType.NoMatching;
                case 1:
                    return MatchType.MatchFrom;
                case 2:
                    return MatchType.MatchTo;
                case 3:
                    return MatchType.MatchFromAndTo;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Index permutation from ArrayUtils.Order, applied to runs and fractions alike.
        /// </summary>
        static int[] OrderPreFractions(IList<short> preFractions) {  
            return ArrayUtils.Order(preFractions);
        }

        /// <summary>
        /// True when every value is short.MaxValue, and also for an empty sequence.
        /// </summary>
        static bool AllMaxVal(IEnumerable<short> preFractions) {
            foreach (short fract in preFractions) {
                if (fract != short.MaxValue) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Reads the mass-list offsets, cuts them into the same chunks as the other readers, and
        /// starts one IdentifyMatches worker per chunk with its chunk index and the run count.
        /// </summary>
        private static void FindBestSearchEngineHits(BasicParams mqpar, int nthreads, string combinedFolder, string mqparFile, string infoFolder) {
            string filePosFile = Path.Combine(combinedFolder, Filenames.Suffix.MatchesFilePos);
            BinaryReader rdr = FileUtils.GetBinaryReader(filePosFile);
            long[] filePos = FileUtils.ReadInt64Array(rdr);
            rdr.Close();
            long[][] splitFilePos = GetSplitFilePos(filePos);
            int n = splitFilePos.Length;
            for (int i = 0; i < n; i++) {
                IdentifyMatches identifyW = new IdentifyMatches(nthreads, combinedFolder, mqparFile, mqpar.FilePaths.Length, i, infoFolder);
                identifyW.Start();
            }
        }

        /// <summary>
        /// should be 2000000 since we must fit everything into memory
        /// </summary>
        internal static long[][] GetSplitFilePos(long[] filePos) {
            // All readers call this on the same offset array, so chunk i and each offset's
            // position inside it agree between the per-run writers and the combining step.
            return NumUtil.Cut(filePos, 2000000);
        }

        /// <summary>
        /// For one run and one chunk, writes the identification of that run's member of each list
        /// in the chunk to the run's match file for the chunk. The file holds an Int32 count
        /// followed by pairs of the list's index within the chunk and its peptide info, which is
        /// the layout GetMap reads. Lists without a member from this run, or whose multiplet has
        /// neither an MS/MS nor an AIF hit, are left out.
        /// </summary>
        public static void FindBestSearchEngineHits1(string mqparFile, string combinedFolder, int fileInd, int isplit) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams gpar = mqpar.GetGroupParamsForFile(fileInd);

            // The unsuffixed temporary file is the concatenation written by the whole-job Match
            // overload and addressed by the offsets read below.
            string tmpMassListsFile = Path.Combine(combinedFolder, Filenames.Suffix.TmpMassLists);
            string filePosFile = Path.Combine(combinedFolder, Filenames.Suffix.MatchesFilePos);
            BinaryReader rdr = FileUtils.GetBinaryReader(filePosFile);
            long[] filePos = FileUtils.ReadInt64Array(rdr);
            rdr.Close();
            long[][] splitFilePos = GetSplitFilePos(filePos);
            long[] thisFilePos = splitFilePos[isplit];

            RunLayer pos = new Run(mqpar.FilePaths[fileInd]).GetPosLayer();
            Enzyme[] enzymes = Tables.ToEnzymes(gpar.enzymes);
            EnzymeMode enzymeMode = gpar.enzymeMode;
            Dictionary<char, double>[] lmodShifts = GetLmodShifts(gpar);
            MsmsData msmsData = pos.MsmsData;
            MsmsDataAif msmsDataAif = pos.MsmsDataAif;
            BinaryReader rd = FileUtils.GetBinaryReader(tmpMassListsFile);
            string posMatchFile = pos.BasePath + Filenames.Suffix.Match + isplit;
            BinaryWriter wr = FileUtils.GetBinaryWriter(posMatchFile);
            // Count slot, overwritten after the loop once the number of entries is known.
            wr.Write(0); //placeholder
            int count = 0;
            for (int i = 0; i < thisFilePos.Length; i++) {
                rd.BaseStream.Seek(thisFilePos[i], SeekOrigin.Begin);
                MassList massList = new MassList(rd);
                // A negative index means this run gave no member to the list.
                int indexInFileList = massList.GetIndexFromFileIndex(fileInd);
                if (indexInFileList < 0) { continue; }
                int multipletIndex = massList.GetMultipletIndex(indexInFileList);
                Multiplet multiplet = pos.PeakListLayer.GetMultiplet(multipletIndex);
                // Summed intensity of the multiplet's peaks.
                float origIntensity = (float)ArrayUtils.Sum(multiplet.Intensities);
                ushort[] fixedMods;
                int msmsScanNum;
                // Best MS/MS hit; the fixed modifications and the scan number come back through
                // out parameters.
                AndromedaPeptide[] topHit = pos.GetBestHitForMultiplet(multipletIndex, out fixedMods, out msmsScanNum);

                MassListPeptideInfo mspi = null;
                if (topHit != null) {
                    MsmsSpectrum sp = msmsData.GetSpectrumFromScanNumber(msmsScanNum);
                    string fragType = sp.fragType;
                    string massAnalyzer = sp.massAnalyzer;
                    double[] y = sp.masses;
                    float[] intensities = sp.intensities;
                    // Tolerances, top-x and ion options come from the settings for the spectrum's
                    // mass analyzer.
                    FragmentSpectrumSettings settings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    FragmentationType fragmentationType = FragmentationType.FromName(fragType);
                    double time = pos.PeakListLayer.GetCalibratedRtFromRt(multiplet.RetentionTime);
                    mspi = new MassListPeptideInfo(topHit, origIntensity,
                                            settings.MatchTolerance, settings.MatchToleranceInPpm,
                                            settings.Topx, mqpar.topxWindow, mqpar.fixedModifications,
                                            y, intensities, (int[])null, (int[])null, (string[])null, (float[])null,
                                            fragmentationType, settings.HigherCharges,
                                            false, (Dictionary<char, double>[])null, settings.IncludeWater, settings.IncludeAmmonia, settings.DependentLosses,
                                            enzymes, enzymeMode, fixedMods, massList.Charge, massList.AvMass, (ushort)fileInd, time);
                } else { //try for AIF
                    // Without an MS/MS hit, the AIF spectrum at the multiplet index is used, with
                    // the AIF tolerance, HCD fragmentation and label shifts; fixedMods here are
                    // the ones returned by the MS/MS lookup.
                    AndromedaPeptide[] topHitAif = pos.GetBestAifPeptideForMultiplet(multipletIndex);
                    if (topHitAif != null) {
                        double[] masses;
                        float[] intensities;
                        int[] silacStates, weights;
                        string[] aaCounts;
                        float[] corrs;
                        msmsDataAif.GetSpectrumAt(multipletIndex, out masses, out intensities, out silacStates, out weights, out aaCounts, out corrs);
                        double time = pos.PeakListLayer.GetCalibratedRtFromRt(multiplet.RetentionTime);
                        mspi = new MassListPeptideInfo(topHitAif, origIntensity,
                                                       mqpar.aifMsmsTol, true,
                                                       mqpar.aifTopx, mqpar.topxWindow, mqpar.fixedModifications,
                                                       masses, intensities, silacStates, weights, aaCounts, corrs,
                                                       FragmentationType.hcd, false,
                                                       true, lmodShifts, false, false, true,
                                                       enzymes, enzymeMode, fixedMods, massList.Charge, massList.AvMass, (ushort)fileInd, time);
                    }
                }
                if (mspi != null) {
                    // The key is i, the list's position inside this chunk, not a global list
                    // index.
                    wr.Write(i);
                    mspi.Write(wr);
                    count++;
                }
            }
            rd.Close();
            // Seeks back to replace the placeholder with the real count.
            wr.BaseStream.Seek(0, SeekOrigin.Begin);

            wr.Write(count);
            wr.Close();
            pos.Dispose();
        }

        /// <summary>
        /// Builds, for each label state, a map from amino acid to the mass shift of its label
        /// modifications. Returns null unless there are at least two label states, which includes
        /// the case of no labels. Add throws if one state names the same amino acid twice.
        /// </summary>
        private static Dictionary<char, double>[] GetLmodShifts(GroupParams param) {
            string[][] _labels = param.Labels;
            // Null labels give an empty array, so the loops below do nothing.
            Modification[][] lmod = _labels == null ? new Modification[0][] : new Modification[_labels.Length][];
            for (int i = 0; i < lmod.Length; i++) {
                lmod[i] = new Modification[_labels[i].Length];
                for (int j = 0; j < lmod[i].Length; j++) {
                    lmod[i][j] = Tables.Modifications[_labels[i][j]];
                }
            }

            Dictionary<char, double>[] lmodShifts = null;
            if (lmod.Length > 1) {
                lmodShifts = new Dictionary<char, double>[lmod.Length];
                for (int i = 0; i < lmodShifts.Length; i++) {
                    lmodShifts[i] = new Dictionary<char, double>();
                    foreach (Modification mod in lmod[i]) {
                        for (int x = 0; x < mod.AaCount; x++) {
                            lmodShifts[i].Add(mod.GetAaAt(x), mod.DeltaMass);
                        }
                    }
                }
            }
            return lmodShifts;
        }

        /// <summary>
        /// Runs the whole job. It starts the BetweenRunsMatch worker with maxCharge and then
        /// expects a per-charge file for every charge from 1 to maxCharge. It concatenates those
        /// files, runs the second round per chunk and run, and then splits the lists into
        /// identified and unidentified files.
        /// </summary>
        public static void Match(string mqparFile, string combinedFolder, string infoFolder, int nThreads) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            
            CombinedData combinedData = new CombinedData(combinedFolder);
            int maxCharge = combinedData.TotalMaxCharge;
            
            //1st round:
            BetweenRunsMatch wrk2 = new BetweenRunsMatch(nThreads, infoFolder, combinedFolder, maxCharge, mqparFile);
            wrk2.Start();

            List<long> filePos = new List<long>();
            string tmpMassListsFile = Path.Combine(combinedFolder, Filenames.Suffix.TmpMassLists);
            BinaryWriter wr = FileUtils.GetBinaryWriter(tmpMassListsFile);
            // Concatenates the per-charge files in charge order, keeping the start offset of each
            // list so that one list can be read back alone with Seek; each per-charge file is
            // deleted once copied.
            for (int ch = 1; ch <= maxCharge; ch++) {
                string file = Path.Combine(combinedFolder, Filenames.Suffix.TmpMassLists + ch);
                BinaryReader rd = FileUtils.GetBinaryReader(file);
                // Count header written by the per-charge Match overload.
                int nmassLists = rd.ReadInt32();
                for (int i = 0; i < nmassLists; i++) {
                    MassList massList = new MassList(rd);
                    filePos.Add(wr.BaseStream.Position);
                    massList.Write(wr);
                }
                rd.Close();
                File.Delete(file);
            }
            wr.Close();
            string filePosFile = Path.Combine(combinedFolder, Filenames.Suffix.MatchesFilePos);
            BinaryWriter wrPos = FileUtils.GetBinaryWriter(filePosFile);
            // Offset index of every list, read again by FindBestSearchEngineHits and
            // FindBestSearchEngineHits1.
            FileUtils.Write(filePos.ToArray(), wrPos);
            wrPos.Close();

            //2nd round:
            FindBestSearchEngineHits(mqpar, nThreads, combinedFolder, mqparFile, infoFolder);

            // Same chunking as in the second round, so chunk isplit lines up with the match files
            // written for it.
            long[][] splitFilePos = GetSplitFilePos(filePos.ToArray());
            int nsplits = splitFilePos.Length;
            BinaryReader rdr = FileUtils.GetBinaryReader(tmpMassListsFile);

            //write combined results:
            List<long> matchedFilePos = new List<long>();
            List<long> unMatchedFilePos = new List<long>();
            BinaryWriter wrMass = FileUtils.GetBinaryWriter(tmpMassListsFile + "_");
            BinaryWriter wrUnid = FileUtils.GetBinaryWriter(tmpMassListsFile + "_unidentified");
            for (int isplit = 0; isplit < nsplits; isplit++) {
                // One dictionary per run, mapping index within the chunk to that run's
                // identification.
                Dictionary<int, MassListPeptideInfo>[] map = GetMap(isplit, mqpar);
                long[] thisFilePos = splitFilePos[isplit];
                for (int i = 0; i < thisFilePos.Length; i++) {
                    Dictionary<int, MassListPeptideInfo> peps = GetIdentificationsForMassList(i, map);
                    // Lowest PEP across runs; null when no run identified this list.
                    MassListPeptideInfo bestPep = GetBest(peps);
                    rdr.BaseStream.Seek(thisFilePos[i], SeekOrigin.Begin);
                    MassList ml = new MassList(rdr);
                    if (bestPep != null) {
                        ml.PeptideInfo = bestPep;
                        // Offsets are taken in the new files, so after the rename they index the
                        // rewritten mass-list file and the unidentified file respectively.
                        matchedFilePos.Add(wrMass.BaseStream.Position);
                        ml.Write(wrMass);
                    } else {
                        unMatchedFilePos.Add(wrUnid.BaseStream.Position);
                        ml.Write(wrUnid);
                    }
                }
            }
            rdr.Close();
            wrMass.Close();
            wrUnid.Close();

            // The old file is deleted with retries every 500 ms, because deletion can throw while
            // the file is still in use; the loop only ends once the file is gone.
            Thread.Sleep(500);
            while(File.Exists(tmpMassListsFile)) {
                try {
                    File.Delete(tmpMassListsFile);
                } catch(Exception) {}
                Thread.Sleep(500);
            }
            // The identified lists take the original file name.
            File.Move(tmpMassListsFile + "_", tmpMassListsFile);

            wrPos = FileUtils.GetBinaryWriter(filePosFile);
            // MatchesFilePos now indexes only identified lists; the unidentified offsets go to the
            // same name with a U suffix.
            FileUtils.Write(matchedFilePos, wrPos);
            wrPos.Close();
            BinaryWriter wrPos1 = FileUtils.GetBinaryWriter(filePosFile + "U");
            FileUtils.Write(unMatchedFilePos, wrPos1);
            wrPos1.Close();
        }

        /// <summary>
        /// not all of them are useful
        /// we use the one with the lowest PEP since they are probably the best instrument conditions
        /// </summary>
        private static MassListPeptideInfo GetBest(Dictionary<int, MassListPeptideInfo> peps) {
            MassListPeptideInfo best = null;
            foreach (MassListPeptideInfo pep in peps.Values) {
                // The strict comparison keeps the first of equal PEPs in dictionary enumeration
                // order; an empty map gives null.
                if (best == null || best.Pep > pep.Pep) { //take the smallest PEP...
                    best = pep;
                }
            }
            return best;
        }

        /// <summary>
        /// Collects, keyed by run index, each run's identification for the list at position i of
        /// the chunk.
        /// </summary>
        private static Dictionary<int, MassListPeptideInfo> GetIdentificationsForMassList(int i, IList<Dictionary<int, MassListPeptideInfo>> map) {
            Dictionary<int, MassListPeptideInfo> ids = new Dictionary<int,MassListPeptideInfo>();
            for (int fileInd = 0; fileInd < map.Count; fileInd++) {
                if (map[fileInd].ContainsKey(i)) {
                    ids.Add(fileInd, map[fileInd][i]);
                }
            }
            return ids;
        }

        private static Dictionary<int, MassListPeptideInfo>[] GetMap(int isplit, BasicParams mqpar ) {
            // One entry per configured run, each read from that run's match file for the chunk.
            Dictionary<int, MassListPeptideInfo>[] map = new Dictionary<int, MassListPeptideInfo>[mqpar.FilePaths.Length];
            for (int i = 0; i < map.Length; i++) {
                map[i] = GetMap(isplit, i, mqpar);
            }
            return map;
        }

        /// <summary>
        /// Reads one run's match file for the chunk: an Int32 count, then index and info pairs as
        /// written by FindBestSearchEngineHits1.
        /// </summary>
        private static Dictionary<int, MassListPeptideInfo> GetMap(int isplit, int ifile, BasicParams mqpar) {
            RunLayer pos = new Run(mqpar.FilePaths[ifile]).GetPosLayer();
            string posMatchFile = pos.BasePath + Filenames.Suffix.Match + isplit;
            BinaryReader rd = FileUtils.GetBinaryReader(posMatchFile);
            int nm = rd.ReadInt32();
            Dictionary<int, MassListPeptideInfo> posMatchInfo = new Dictionary<int, MassListPeptideInfo>();
            for (int j = 0; j < nm; j++) {
                int massListId = rd.ReadInt32();
                MassListPeptideInfo info = new MassListPeptideInfo(rd);
                // Each index appears once per run and chunk, so Add meets no duplicate key.
                posMatchInfo.Add(massListId, info);
            }
            rd.Close();
            pos.Dispose();
            return posMatchInfo;
        }
    }
}
