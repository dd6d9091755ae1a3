/*
 * Runs de novo sequencing on every MS/MS spectrum of one raw file and stores the two best-scoring
 * sequence tags for each spectrum. Each spectrum gets a SpecInfo. Compute asks GetOptimalPath for
 * the best path, applies RemoveNodes with that path, and searches again for a runner-up.
 * GetOptimalPath chooses the label state to score with, and GetBestPath seeds a DenovoRecurrence
 * from every positive-scoring start step that PossibleSteps offers. The work runs either in one
 * pass that writes the tag file directly, or as strided batches (GoMultiBatch) whose files GoMulti
 * reads back and merges into one result before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Search;
using ObdaLio.Work;
using MsLib.Fragment;
using MsLib.Raw;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Denovo
{
    public static class DenovoSequencing
    {
        /// <summary>
        /// Normalization factor. It scales score1 and score12 in Compute, is passed as both
        /// intensity-score arguments, and is handed to the scores and recurrence objects.
        /// </summary>
        const double probNorm = 100;
        /// <summary>
        /// Fragment mass tolerance in daltons, used only as a DenovoScores constructor argument.
        /// </summary>
        const double massTolDa = 0.035;

        /// <summary>
        /// Any nthreads of one or less, including zero or negative values, takes the single-pass
        /// route.
        /// </summary>
        public static void Go(int fileIndex, int nthreads, string mqparFile, string infoFolder)
        {
            if (nthreads <= 1)
                GoSingle(fileIndex, mqparFile);
            else
                GoMulti(fileIndex, nthreads, mqparFile, infoFolder);
        }

        /// <summary>
        /// Reads multiplets and multi scan info before any SpecInfo is built, builds SpecInfo for
        /// all spectra, then computes in index order so di.Result[i] belongs to spectrum i.
        /// </summary>
        public static void GoSingle(int fileIndex, string mqparFile)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            GroupParams gparam = param.GetGroupParamsForFile(fileIndex);
            RunLayer run = new Run(param.FilePaths[fileIndex]).GetPosLayer();
            DenovoScores scores = new DenovoScores(gparam, param.deNovoVarMods, probNorm, massTolDa, param);
            RawFileLayer rr = run.RawFileLayer;
            PeakListLayer ms = run.PeakListLayer;
            MsmsData md = run.MsmsData;
            var msmsParams = param.msmsParams;
            int ms2count = rr.Ms2Count;
            // Result slots are sized to the MS2 count, and the target file is the run base path
            // plus the tag suffix.
            DenovoIdentifications di = new DenovoIdentifications(run.BasePath + MsLib.Filenames.Suffix.Tags, ms2count);
            Enzyme[] enzymes = Tables.ToEnzymes(gparam.enzymes);
            EnzymeMode enzymeMode = gparam.enzymeMode;
            int multiplicity = gparam.multiplicity;
            ms.ReadMultiplets();
            ms.ReadScanInfoMulti();
            SpecInfo[] sis = new SpecInfo[ms2count];
            for (int i = 0; i < ms2count; i++)
                sis[i] = new SpecInfo(rr, ms, md, msmsParams, i);
            for (int i = 0; i < ms2count; i++)
                di.Result[i] = Compute(sis[i], scores, multiplicity, enzymes, enzymeMode);
            di.Write();
        }

        /// <summary>
        /// Handles one strided share: offset, offset+nthreads, and so on below ms2count. For
        /// example, ms2count 10, nthreads 3 and offset 1 compute spectra 1, 4 and 7, so ncalc ends
        /// at 3. SpecInfo is still built for every spectrum.
        /// </summary>
        public static void GoMultiBatch(int fileIndex, int nthreads, int offset, string mqparFile)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            GroupParams gparam = param.GetGroupParamsForFile(fileIndex);
            RunLayer run = new Run(param.FilePaths[fileIndex]).GetPosLayer();
            DenovoScores scores = new DenovoScores(gparam, param.deNovoVarMods, probNorm, massTolDa, param);
            RawFileLayer rr = run.RawFileLayer;
            PeakListLayer ms = run.PeakListLayer;
            MsmsData md = run.MsmsData;
            var msmsParams = param.msmsParams;
            int ms2count = rr.Ms2Count;
            // The tag file name with the offset appended is the name GoMulti's lambda passes to
            // GoMulti1 for batch i.
            string diFilename = run.BasePath + MsLib.Filenames.Suffix.Tags + offset;
            BinaryWriter bw = FileUtils.GetBinaryWriter(diFilename);
            // Placeholder count: the number of records is known only after the loop, and it is
            // written over this value at the end.
            bw.Write(0);
            Enzyme[] enzymes = Tables.ToEnzymes(gparam.enzymes);
            EnzymeMode enzymeMode = gparam.enzymeMode;
            int multiplicity = gparam.multiplicity;
            ms.ReadMultiplets();
            ms.ReadScanInfoMulti();
            SpecInfo[] sis = new SpecInfo[ms2count];
            for (int i = 0; i < ms2count; i++)
                sis[i] = new SpecInfo(rr, ms, md, msmsParams, i);
            int ncalc = 0;
            for (int i = offset; i < ms2count; i += nthreads)
            {
                DenovoResult result = Compute(sis[i], scores, multiplicity, enzymes, enzymeMode);
                // Each record is the spectrum index followed by its serialized result, so the
                // reader places it by index rather than by file order.
                bw.Write(i);
                result.Write(bw);
                ncalc++;
            }
            // Rewinds to replace the leading placeholder with ncalc, the record count GoMulti1
            // reads first.
            bw.BaseStream.Seek(0, SeekOrigin.Begin);
            bw.Write(ncalc);
            bw.Close();
        }

        /// <summary>
        /// Starts the DenovoSequencer2 worker, then uses a ThreadDistributor to load the batch
        /// files into one DenovoIdentifications, written under the plain tag file name.
        /// </summary>
        public static void GoMulti(int fileIndex, int nthreads, string mqparFile, string infoFolder)
        {
            DenovoSequencer2 worker = new DenovoSequencer2(nthreads, fileIndex, mqparFile, infoFolder);
            worker.Start();
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            RunLayer run = new Run(param.FilePaths[fileIndex]).GetPosLayer();
            RawFileLayer rr = run.RawFileLayer;
            int ms2count = rr.Ms2Count;
            DenovoIdentifications di = new DenovoIdentifications(run.BasePath + MsLib.Filenames.Suffix.Tags, ms2count);
            // Spectrum indices in batch i are all congruent to i modulo nthreads, so no two batch
            // files fill the same Result slot.
            ThreadDistributor td = new ThreadDistributor(nthreads, nthreads, i => GoMulti1(run.BasePath + MsLib.Filenames.Suffix.Tags + i, di));
            td.Start();
            di.Write();
        }

        /// <summary>
        /// Reads the count header, then that many index/result pairs into di.Result, closes the
        /// reader and deletes the batch file.
        /// </summary>
        private static void GoMulti1(string filename, DenovoIdentifications di)
        {
            BinaryReader br = FileUtils.GetBinaryReader(filename);
            int n = br.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int index = br.ReadInt32();
                DenovoResult dr = new DenovoResult(br);
                di.Result[index] = dr;
            }
            br.Close();
            File.Delete(filename);
        }

        /// <summary>
        /// Produces the best and second-best tags for one spectrum. Each tag falls back to empty
        /// text, zero scores and NaN terminal masses when no path is found.
        /// </summary>
        private static DenovoResult Compute(SpecInfo si, DenovoScores ds, int multiplicity,
            Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            // A spectrum without fragment masses is not searched and gets an all-empty result.
            if (si.fragmentMasses == null)
            {
                float score_ = 0;
                float score1_ = 0;
                string tag_ = "";
                double nTermMass_ = double.NaN;
                double cTermMass_ = double.NaN;
                string tag2_ = "";
                float score2_ = 0;
                float score12_ = 0;
                double nTermMass2_ = double.NaN;
                double cTermMass2_ = double.NaN;
                return new DenovoResult(tag_, score_, score1_, nTermMass_, cTermMass_, tag2_, score2_,
                    score12_, nTermMass2_, cTermMass2_);
            }
            int ibest;
            SequencePath bestPath = GetOptimalPath(si, ds, multiplicity, out ibest, enzymes, enzymeMode);
            // The score is ten times the path total, and score1 divides it by peptide mass and
            // multiplies by probNorm. For example, TotalScore 2.5 gives 25, and with peptideMass
            // 1000, score1 is 25 / 1000 * 100 = 2.5.
            float score = bestPath != null ? (float)(10 * bestPath.TotalScore) : 0;
            float score1 = (float)(score / si.peptideMass * probNorm);
            // ds[ibest] is indexed only when a path exists, because ibest is -1 when no label
            // state yielded one.
            string tag = bestPath != null ? bestPath.GetSequence(ds[ibest]) : "";
            double nTermMass = bestPath != null ? bestPath.GetNTermMass(si) : double.NaN;
            double cTermMass = bestPath != null ? bestPath.GetCTermMass(si) : double.NaN;
            bool success = bestPath != null;
            string tag2;
            float score2;
            float score12;
            double nTermMass2, cTermMass2;
            if (success)
            {
                // The second search runs on si after RemoveNodes has been applied with the best
                // path. GetOptimalPath then recomputes intensity scores and interfering peaks on
                // that changed state, so this call must come first.
                si.RemoveNodes(bestPath);
                // ibest is overwritten here, so tag2 is built with the label state of the second
                // path.
                SequencePath bestPath2 = GetOptimalPath(si, ds, multiplicity, out ibest, enzymes, enzymeMode);
                score2 = (float)(bestPath2 != null ? 10 * bestPath2.TotalScore : 0);
                score12 = (float)(score2 / si.peptideMass * probNorm);
                tag2 = bestPath2 != null ? bestPath2.GetSequence(ds[ibest]) : "";
                nTermMass2 = bestPath2 != null ? bestPath2.GetNTermMass(si) : double.NaN;
                cTermMass2 = bestPath2 != null ? bestPath2.GetCTermMass(si) : double.NaN;
            }
            else
            {
                tag2 = "";
                score2 = 0;
                score12 = 0;
                nTermMass2 = double.NaN;
                cTermMass2 = double.NaN;
            }
            return new DenovoResult(tag, score, score1, nTermMass, cTermMass, tag2, score2, score12, nTermMass2,
                cTermMass2);
        }

        /// <summary>
        /// Seeds the recurrence from every positive-scoring first one-step, first two-step and
        /// internal one-step, then returns the best path the recurrence kept across all of those
        /// seeds.
        /// </summary>
        private static SequencePath GetBestPath(SpecInfo si, PossibleSteps ps,
            DenovoScore ds, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            // A fresh map per call is shared by every seed of this label state and never reaches
            // another state or spectrum.
            var map = new Dictionary<Tuple<int, int>, int[][][]>();
            DenovoRecurrence dc = new DenovoRecurrence(ps, si, ds, enzymes, enzymeMode, probNorm, map);
            for (int i = 0; i < ps.firstOneSteps.Length; i++)
            {
                if (ps.firstOneStepScores[i] <= 0)
                    continue;
                SequencePath path = new SequencePath(ps.firstOneSteps[i], ps.firstOneStepScores[i],
                    ps.firstOneStepTargets[i], ps.firstOneStepIsy[i], false);
                dc.Recur(path);
            }
            for (int i = 0; i < ps.firstTwoSteps.Length; i++)
            {
                if (ps.firstTwoStepScores[i] <= 0)
                    continue;
                // The final true marks a start made of a residue pair.
                SequencePath path = new SequencePath(ps.firstTwoSteps[i], ps.firstTwoStepScores[i],
                    ps.firstTwoStepTargets[i], ps.firstTwoStepIsy[i], true);
                dc.Recur(path);
            }
            // Any fragment can begin an internal path; steps scoring zero or less are never used
            // as seeds.
            for (int i = 0; i < si.fragmentMasses.Length; i++)
            {
                for (int j = 0; j < ps.oneSteps[i].Length; j++)
                {
                    if (ps.oneStepScores[i][j] <= 0)
                        continue;
                    SequencePath path = new SequencePath(i, ps.oneSteps[i][j], ps.oneStepScores[i][j],
                        ps.oneStepTargets[i][j]);
                    dc.Recur(path);
                }
            }
            return dc.BestPath;
        }

        /// <summary>
        /// Refreshes the spectrum's intensity scores and interfering peaks, then searches only the
        /// known label state, or else every state below multiplicity.
        /// </summary>
        private static SequencePath GetOptimalPath(SpecInfo si, DenovoScores ds,
            int multiplicity, out int bestInd, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            si.CalcIntensityScores(probNorm, probNorm);
            si.CalcInterferingPeaks();
            SequencePath bestPath;
            // PossibleSteps is rebuilt per state because the steps depend on that state's
            // DenovoScore masses.
            if (si.labelIndex >= 0)
            {
                bestPath = GetBestPath(si, new PossibleSteps(si, ds[si.labelIndex]),
                    ds[si.labelIndex], enzymes, enzymeMode);
                bestInd = si.labelIndex;
            }
            else
            {
                bestPath = null;
                double maxScore = double.MinValue;
                bestInd = -1;
                // Keeps the strictly highest total, so ties go to the lower state index. If no
                // state yields a path, the method returns null and bestInd stays -1.
                for (int i = 0; i < multiplicity; i++)
                {
                    SequencePath bestPath1 = GetBestPath(si, new PossibleSteps(si, ds[i]), ds[i],
                        enzymes, enzymeMode);
                    if (bestPath1 == null || bestPath1.TotalScore <= maxScore)
                        continue;
                    maxScore = bestPath1.TotalScore;
                    bestInd = i;
                    bestPath = bestPath1;
                }
            }
            return bestPath;
        }
    }
}
