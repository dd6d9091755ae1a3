/*
 * Turns per-run peptide identifications into the experiment's protein groups in three stages that
 * pass data to each other only through binary files in the combined folder. PrepareProteinAssembly
 * clusters proteins by their peptides and writes the temporary groups ("tpg") and numbered peptide
 * chunk files with their count ("nsplits"). The ProcessPeptidesX jobs each take every n-th chunk,
 * attach search-engine and matched evidence from all runs, and write "identifiedPeptides_i".
 * FinishProteinAssembly waits for all of those parts, merges them, picks razor groups, builds the
 * final ProteinGroups, detects sites, applies FDR filters and writes "pepSeqs", which
 * UpdateIdentifications then applies to each run. Unidentified features take a parallel path with
 * "U" file names, but only when matchBetweenRuns and matchUnidentifiedFeatures are both set.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MsLib;
using MsLib.Search;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.ModPep;
using MsLib.Data.Evidence;
using MsLib.Data.Psm;
using MsLib.Sequence;

using ObdaLio.Data;
using ObdaLio.Search;

using ObdaLio.Basic;
using ObdaLio.Common;

using BaseLib.Parse.Uniprot;
using Utils.Parser.Misc;

using BaseLib.Util;
using ObdaLio.Matching;
using ObdaLio.Reporter;
using Utils.Num;
using Filenames = MsLib.Filenames;


namespace ObdaLio.ProteinTasks
{
    /// <summary>
    /// Stateless: all shared state lives in files under the combined folder, so the stages can run
    /// as separate jobs as long as they run in order.
    /// </summary>
    public static class ProteinAssembly
    {
        /// <summary>
        /// Block size when reading matched mass lists: ProcessMatches seeks to and loads at most
        /// this many MassList entries at once before handing them to the runs.
        /// </summary>
        public const int nMassMatches = 2000000;
        /// <summary>
        /// Number of identified peptides per chunk file; ProcessPeptidesX distributes work one
        /// chunk at a time.
        /// </summary>
        public const int nPeptideSplit = 4000;
        /// <summary>
        /// Number of unidentified peptides per chunk; ProcessUnidentifiedPeptides also multiplies
        /// it by the chunk index to get the chunk's first global index (chunk 3 starts at 300000),
        /// so it must match the value used when the chunks were cut.
        /// </summary>
        public const int nPeptideSplitU = 100000;

        /// <summary>
        /// Create the protein list for the whole experiment.
        /// Bipartite graph clustering (Andromeda step 1).
        /// </summary>
        /// <param name="combinedFolder">folder to save results to</param>
        /// <param name="mqparFile">the mqpar file</param>
        internal static void PrepareProteinAssembly(string combinedFolder, string mqparFile)
        {
            // Parameters are re-read from the mqpar file in every stage because the stages may run
            // in separate processes.
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            
            CombinedData cdata = new CombinedData(combinedFolder);

            // A main temp folder is optional; when there is none, tmpfolder2 stays null, is passed
            // to GetProteinSet as null, and no cleanup happens at the end.
            string tmpfolder2 = mqpar.GetMainTempFolder();
            if (tmpfolder2 != null)
            {
                // A "proteins1" subfolder keeps this stage's protein-set files apart from
                // FinishProteinAssembly, which uses "proteins3".
                tmpfolder2 = Path.Combine(mqpar.GetMainTempFolder(), "proteins1");
                if (!Directory.Exists(tmpfolder2))
                {
                    Directory.CreateDirectory(tmpfolder2);
                }
            }  

            PeptideListController controller = new PeptideListController(mqpar.GetSearchFolder());
            // The protein set is built from the configured FASTA files with the decoy strategy,
            // the contaminant flag and the I/L-equivalence flag; the same arguments are used again
            // in FinishProteinAssembly so both stages see the same proteins.
            ProteinSet proteinSet = controller.GetProteinSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, mqpar.equalIl, tmpfolder2, true);

	        string[][] proteinNames;
	        string[][] peptideSequences;
	        // The two out arrays are parallel: proteinNames[i] and peptideSequences[i] describe
	        // cluster i.
	        CreateProteinAndPeptideList(out proteinNames, out peptideSequences, proteinSet, mqpar);
            
            // The position of each TmpProteinGroup in this array is its group index;
            // ProcessPeptides later maps protein ids to these indices and FinishAssembly indexes
            // tmpProteinGroups with them, so the order written to "tpg" must not change.
            TmpProteinGroup[] tmpProteinGroups = new TmpProteinGroup[proteinNames.Length];
            for (int i = 0; i < tmpProteinGroups.Length; i++)
            {
                tmpProteinGroups[i] = new TmpProteinGroup(proteinNames[i], peptideSequences[i]);
            }

            IdentifiedPeptide[] peptides = ProteinProcessing.CreatePeptides(tmpProteinGroups, mqpar, proteinSet, cdata);
            // Splitting into chunks of nPeptideSplit lets ProcessPeptidesX jobs work on chunks in
            // parallel; with 10,500 peptides there would be three chunk files.
            IdentifiedPeptide[][] pepSplit = NumUtil.Cut(peptides, nPeptideSplit);

            // The chunk count goes into its own file so that ReadNfiles can learn how many chunks
            // exist, both for the worker loop and for the merge that waits for every part.
            BinaryWriter bWriter = FileUtils.GetBinaryWriter(combinedFolder + "\\nsplits");
            bWriter.Write(pepSplit.Length);
            bWriter.Close();

            // Each chunk file holds an Int32 count followed by that many serialized peptides;
            // ReadPeptides reads exactly this layout and deletes the file afterwards.
            for (int i = 0; i < pepSplit.Length; i++)
            {
                bWriter = FileUtils.GetBinaryWriter(combinedFolder + "\\peptideSplit_" + i);
                bWriter.Write(pepSplit[i].Length);
                for (int j = 0; j < pepSplit[i].Length; j++)
                {
                    pepSplit[i][j].Write(bWriter);
                }
                bWriter.Close();
            }
            
            // The protein set was created with this folder, so it is disposed before the folder is
            // removed.
            if (tmpfolder2 != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(tmpfolder2);
            }

            // "tpg" layout is an Int32 group count followed by each group; ReadTmpProteinGroups
            // mirrors it and is called by every ProcessPeptides call and by FinishProteinAssembly.
            string path = combinedFolder + "\\tpg";
            BinaryWriter bw = FileUtils.GetBinaryWriter(path);
            bw.Write(tmpProteinGroups.Length);
            foreach (TmpProteinGroup x in tmpProteinGroups)
            {
                x.Write(bw);
            }
            bw.Close();

            // create upepid
            if (mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures)
            {
                // Builds one unidentified peptide per matched mass list; the result is empty when
                // the inputs are missing, and nsplitsU is still written in that case.
                UnidentifiedPeptide[] upeptides = CreateUnidentifiedPeptides(cdata);
                UnidentifiedPeptide[][] pepSplitU = NumUtil.Cut(upeptides, nPeptideSplitU);

                // "nsplitsU" is written only under these two flags, and ReadNfilesU is only
                // reached under the same flags, so the file and its readers stay consistent.
                BinaryWriter bWriterU = FileUtils.GetBinaryWriter(combinedFolder + "\\nsplitsU");
                bWriterU.Write(pepSplitU.Length);
                bWriterU.Close();

                for (int i = 0; i < pepSplitU.Length; i++)
                {
                    BinaryWriter bw2 = FileUtils.GetBinaryWriter(combinedFolder + "\\upeptideSplit_" + i);
                    bw2.Write(pepSplitU[i].Length);
                    for (int j = 0; j < pepSplitU[i].Length; j++)
                    {
                        pepSplitU[i][j].Write(bw2);
                    }
                    bw2.Close();
                }
            }
        }

        /// <summary>
        /// Returns an empty array when either the unidentified mass-list file or the
        /// "matchesFilePosU" position file is missing. The position array is only used for its
        /// length; the mass lists are then read one after another from the start of the file
        /// without seeking, so peptide i is built from the i-th stored mass list and carries i as
        /// its index.
        /// </summary>
        private static UnidentifiedPeptide[] CreateUnidentifiedPeptides(BasicCombinedData cdata)
        {
            string tmpMassListsFile = Path.Combine(cdata.Folder, MsLib.Filenames.Suffix.TmpMassLists + "_unidentified");
            string matchesFilePosFile = cdata.Folder + "\\" + "matchesFilePosU";

            if (!File.Exists(tmpMassListsFile) || !File.Exists(matchesFilePosFile))
            {
                return new UnidentifiedPeptide[0];
            }
            BinaryReader bReader = FileUtils.GetBinaryReader(matchesFilePosFile);
            long[] matchesFilePos = FileUtils.ReadInt64Array(bReader);
            bReader.Close();

            UnidentifiedPeptide[] peptides = new UnidentifiedPeptide[matchesFilePos.Length];

            BinaryReader bmass = FileUtils.GetBinaryReader(tmpMassListsFile);
            for (int i = 0; i < peptides.Length; i++)
            {
                MassList massList = new MassList(bmass);
                peptides[i] = new UnidentifiedPeptide(massList, i);
            }

            return peptides;
        }

        /// <summary>
        /// Finish protein inference. Bipartite graph clustering (Andromeda (step 2)). Assembling data. Filtering. Applying FDR.
        /// </summary>
        /// <param name="combinedFolder"></param>
        /// <param name="mqparFile"></param>
        internal static void FinishProteinAssembly(string combinedFolder, string mqparFile)
        {
            // Waits one second before reading parameters and part files.
            System.Threading.Thread.Sleep(1000);
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            // Stays null unless both matching flags are set; FinishAssembly and
            // ProteinProcessing.Link receive it as null in that case, and the disposal below is
            // skipped.
            UnidentifiedPeptideList upeptides = null;
            if (mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures)
            {
                // AssembleUnidentifiedPeptideList blocks until every unidentified part file
                // exists; the merged list is closed for I/O right after filling and is only
                // disposed after cdata.Write.
                upeptides = AssembleUnidentifiedPeptideList(combinedFolder);
                upeptides.FillingFinished();
                upeptides.CloseIo();
            }

            // Blocks until every ProcessPeptides job has written its part; the merged list stays
            // open for FinishAssembly and is closed only after it returns.
            IdentifiedPeptideList peptides = AssemblePeptideList(combinedFolder);
            peptides.FillingFinished();
            // Group indices stored in each peptide's ProteinGroupIds refer to positions in this
            // array, as assigned during ProcessPeptides.
            TmpProteinGroup[] tmpProteinGroups = ReadTmpProteinGroups(combinedFolder);

            CombinedData cdata = new CombinedData(combinedFolder);

            string tmpfolder2 = mqpar.GetMainTempFolder(); 
            if (tmpfolder2 != null)
            {
                // A separate "proteins3" subfolder, removed at the end of this method after the
                // protein set is disposed.
                tmpfolder2 = Path.Combine(mqpar.GetMainTempFolder(), "proteins3");
                if (!Directory.Exists(tmpfolder2))
                {
                    Directory.CreateDirectory(tmpfolder2);
                }
            }

            PeptideListController controller = new PeptideListController(mqpar.GetSearchFolder());
            ProteinSet proteinSet = controller.GetProteinSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, mqpar.equalIl, tmpfolder2, true);

            // Fills cdata with the final protein groups and relinked peptides; it must run before
            // site detection, which reads groups and peptides from cdata.
            FinishAssembly(peptides, upeptides, tmpProteinGroups, mqpar, proteinSet, combinedFolder, cdata);
            peptides.CloseIo();

            SiteDetection.DetermineSites(cdata, mqpar, proteinSet);

            // The assembled data is written and the peptide list closed, then cdata is reloaded
            // from disk so the FDR step starts from the written state.
            cdata.Write();
            if (upeptides != null)
            {
                upeptides.Dispose();
            }
            cdata.Peptides.CloseIo();
            
            cdata = new CombinedData(combinedFolder);
            // FDR filtering and razor correction run on the reloaded data, which is then written
            // again.
            ApplyFdrs(cdata, mqpar, proteinSet);

            cdata.Write();

            if (tmpfolder2 != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(tmpfolder2);
            }

            // The list of peptide sequences that survived is saved as "pepSeqs";
            // UpdateIdentifications reads it for each raw file.
            string[] pepSeqs = ProteinProcessing.GetAllPepSeqs(cdata);
            BinaryWriter bw = FileUtils.GetBinaryWriter(combinedFolder + "\\pepSeqs");
            FileUtils.Write(pepSeqs, bw);
            bw.Close();
        }

        /// <summary>
        /// The order matters: sites and proteins are filtered first, then peptides left without any
        /// protein group are dropped and renumbered, sites are updated to the new peptide ids, and
        /// razor assignments are recomputed because group membership changed.
        /// </summary>
        private static void ApplyFdrs(CombinedData cdata, DorleRaParams mqpar, ProteinSet proteinSet)
        {
            SiteDetection.FilterSites(mqpar, cdata);
            ProteinProcessing.FilterProteins(mqpar, cdata);
            
            GC.Collect();
            FilterPeptides(cdata, mqpar, proteinSet);
            SiteDetection.UpdateSites(cdata, mqpar);
            CorrectRazors(cdata, proteinSet, mqpar);
        }

        /// <summary>
        /// Keeps only peptides that still belong to at least one protein group and renumbers
        /// everything below them consecutively in nesting order: peptides, modification-specific
        /// peptides, evidence, AIF hits and MS/MS hits. For each level it builds two parallel
        /// lists: the parent's new id and the child's index within the parent. Example: if the
        /// first kept peptide has two modified forms, they get ids 0 and 1, with ptmIdsList [0,0]
        /// and ptmMappingList [0,1].
        /// </summary>
        private static void FilterPeptides(CombinedData cData, BasicParams mqpar, ProteinSet proteinSet)
        {
            IdentifiedPeptideList peptides = cData.GetPeptides();
            List<int> msmsHitIdsList = new List<int>();
            List<int> msmsMappingList = new List<int>();
            List<int> evIdsList = new List<int>();
            List<int> evMappingList = new List<int>();
            List<int> ptmIdsList = new List<int>();
            List<int> ptmMappingList = new List<int>();
            List<int> aifIdsList = new List<int>();

            // The rewritten list is built under a temporary name, in the main temp folder if there
            // is one and otherwise in the combined folder, and then moved over the original.
            IdentifiedPeptideList peptidesOut = new IdentifiedPeptideList((mqpar.GetMainTempFolder() ?? cData.Folder) + "\\identifiedPeptidesTmp");

            List<int> peptideSelectedIds = new List<int>();

            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide pep = peptides.Get(i);
                if (pep.ProteinGroupIds.Length == 0) continue;
                // The new id equals the number of peptides kept so far, so it is also the
                // peptide's position in peptidesOut.
                pep.Id = peptideSelectedIds.Count;
                ModificationSpecificPeptide[] modPeps = pep.ModifcationSpecificPeptides;
                for (int modInd = 0; modInd < modPeps.Length; modInd++)
                {
                    ModificationSpecificPeptide modPep = modPeps[modInd];
                    // Modification-specific ids run on across all peptides and do not restart at
                    // zero for each peptide.
                    modPep.Id = ptmIdsList.Count;
                    modPep.PeptideId = peptideSelectedIds.Count;
                    List<AbstractEvidence> feats = modPep.Evidence;
                    ptmIdsList.Add(pep.Id);
                    ptmMappingList.Add(modInd);
                    for (int featInd = 0; featInd < feats.Count; featInd++)
                    {
                        AbstractEvidence feat = feats[featInd];
                        feat.Id = evIdsList.Count;

                        // AIF evidence also numbers its AIF hit in a separate sequence;
                        // aifIdsList[k] holds the evidence id of AIF hit k.
                        if (feat is IAifEvidence)
                        {
                            ((IAifEvidence)feat).AifHit.Id = aifIdsList.Count;
                            aifIdsList.Add(feat.Id);
                        }
                        
                        feat.ModifiedPeptideId = modPep.Id;
                        List<MsmsHit> msmsHits = feat.MsmsHits;
                        evIdsList.Add(modPep.Id);
                        evMappingList.Add(featInd);
                        for (int j = 0; j < msmsHits.Count; j++)
                        {
                            MsmsHit psm = msmsHits[j];
                            // Each MS/MS hit gets a global id and a back-reference to its
                            // evidence; msmsHitIdsList and msmsMappingList record the parent
                            // evidence id and the position within it.
                            psm.Id = msmsHitIdsList.Count;
                            psm.EvidenceId = feat.Id;
                            msmsHitIdsList.Add(feat.Id);
                            msmsMappingList.Add(j);
                        }
                    }
                }
                // Records the old index, so selectedIndices[newId] gives the peptide's index
                // before filtering; for example, kept old indices [0,2,5] become new ids 0, 1 and
                // 2.
                peptideSelectedIds.Add(i);
                
                peptidesOut.Add(pep);
            }
            // The original list is deleted before the filtered one is moved onto its name
            // "identifiedPeptides".
            peptidesOut.FillingFinished();
            peptides.Delete();
            peptidesOut.Move(cData.Folder + "\\identifiedPeptides");

            // Installs the filtered peptide list together with all id and mapping arrays in cData.
            // The first and third arguments are passed as null.
            cData.SetData(null, peptidesOut, null,ptmIdsList.ToArray(), ptmMappingList.ToArray(), evIdsList.ToArray(), evMappingList.ToArray(), msmsHitIdsList.ToArray(), msmsMappingList.ToArray(), aifIdsList.ToArray());

            int[] selectedIndices = peptideSelectedIds.ToArray();
            // The old-to-new selection and the lookup built from it by SiteDetection.CreateInverse
            // are used to cut the remaining peptide-related data in cData down to the kept
            // peptides.
            Dictionary<int, int> inverse = SiteDetection.CreateInverse(selectedIndices);
            cData.ExtractPeptides(selectedIndices, inverse, proteinSet);
        }

        /// <summary>
        /// Recomputes razor peptides on the final, filtered groups. Every group's razor flags are
        /// cleared and its score is cached first. Each peptide then goes to the group with the most
        /// peptides among its groups, with ties broken by the higher cached score; on an exact tie
        /// the group seen first wins. Per-protein counts are rebuilt at the end.
        /// </summary>
        private static void CorrectRazors(CombinedData cdata, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            double[] pg2Scores = new double[cdata.ProteinGroupCount];
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(i);
                pg.EmptyRazors();
                pg2Scores[i] = pg.GetScore(cdata);
            }

            // Example: groups A (5 peptides, score 30), B (5 peptides, score 40) and C (3
            // peptides, score 90) make B the razor group, because the peptide count is compared
            // before the score.
            for (int i = 0; i < cdata.PeptideCount; i++)
            {
                IdentifiedPeptide pep = cdata.GetPeptideAt(i);
                int maxPeptideNumber = 0;
                double maxScore = 0;
                int razorGroup = -1;

                int[] pgIds = pep.ProteinGroupIds;
                foreach (int pgId in pgIds)
                {
                    ProteinGroup pg = cdata.GetProteinGroupAt(pgId);
                    int peptideNumber = pg.PeptideIds.Length;
                    double score = pg2Scores[pgId];
                    if (peptideNumber > maxPeptideNumber)
                    {
                        maxPeptideNumber = peptideNumber;
                        razorGroup = pgId;
                        maxScore = score;
                    }
                    else if (peptideNumber == maxPeptideNumber && score > maxScore)
                    {
                        maxPeptideNumber = peptideNumber;
                        razorGroup = pgId;
                        maxScore = score;
                    }
                }
                // razorGroup is a real index only if at least one of the peptide's groups was
                // selected in the loop; FilterPeptides has already removed peptides without any
                // group.
                ProteinGroup razorProt = cdata.GetProteinGroupAt(razorGroup);
                razorProt.SetRazorPeptide(pep.Id);
            }

            // Counting runs only after every peptide's razor group is set, because CountPeptides
            // reads the razor flags.
            IdentifiedPeptideList peptides = cdata.GetPeptides();
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(i);
                CountPeptides(proteinSet, pg, peptides, mqpar);
            }
        }

        /// <summary>
        /// Merges the per-chunk outputs in chunk order. For each part it polls once a second, with
        /// no time limit, until both the index file and its ".Data" companion exist, so it waits
        /// for every ProcessPeptides job. Each part's peptides are copied into the combined
        /// "identifiedPeptides" list, and then the part is deleted.
        /// </summary>
        private static IdentifiedPeptideList AssemblePeptideList(string combinedFolder)
        {
            IdentifiedPeptideList peptides = new IdentifiedPeptideList(combinedFolder + "\\identifiedPeptides");

            int nfiles = ReadNfiles(combinedFolder);
            for (int i = 0; i < nfiles; i++)
            {
                string fileName = combinedFolder + "\\identifiedPeptides_" + i;
                while (!File.Exists(fileName) || !File.Exists(fileName + ".Data"))
                {
                    System.Threading.Thread.Sleep(1000);
                }
                BinaryReader bin = FileUtils.GetBinaryReader(fileName);
                IdentifiedPeptideList peptidesPart = new IdentifiedPeptideList(bin, fileName);
                bin.Close();

                for (int j = 0; j < peptidesPart.Count; j++)
                {
                    peptides.Add(peptidesPart.Get(j));
                }

                peptidesPart.Delete();
            }
            return peptides;
        }

        /// <summary>
        /// Same merge for unidentified peptides, waiting for the ".DataU" companion of each
        /// "unidentifiedPeptides_i" file.
        /// </summary>
        private static UnidentifiedPeptideList AssembleUnidentifiedPeptideList(string combinedFolder)
        {
            UnidentifiedPeptideList peptides = new UnidentifiedPeptideList(combinedFolder + "\\unidentifiedPeptides");

            int nfiles = ReadNfilesU(combinedFolder);
            for (int i = 0; i < nfiles; i++)
            {
                string fileName = combinedFolder + "\\unidentifiedPeptides_" + i;
                while (!File.Exists(fileName) || !File.Exists(fileName + ".DataU"))
                {
                    System.Threading.Thread.Sleep(1000);
                }
                BinaryReader bin = FileUtils.GetBinaryReader(fileName);
                UnidentifiedPeptideList peptidesPart = new UnidentifiedPeptideList(bin, fileName);
                bin.Close();

                for (int j = 0; j < peptidesPart.Count; j++)
                {
                    peptides.Add(peptidesPart.Get(j));
                }

                peptidesPart.Delete();
            }
            return peptides;
        }

        /// <summary>
        /// Process the peptides to form protein groups.
        /// </summary>
        /// <param name="combinedFolder"></param>
        /// <param name="mqparFile"></param>
        /// <param name="jobIndex"></param>
        public static void ProcessPeptidesX(string combinedFolder, string mqparFile, int jobIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            int nfiles = ReadNfiles(combinedFolder);
            int divisor = mqpar.FilePaths.Length;
            
            for (int fileIndex = jobIndex; fileIndex < nfiles; fileIndex += divisor)
            {
                ProcessPeptides(combinedFolder, mqpar, fileIndex);
            }
        }

        /// <summary>
        /// Same striding over unidentified chunks; it returns at once unless both matching flags
        /// are set, which are the only conditions under which "nsplitsU" is written.
        /// </summary>
        public static void ProcessUPeptidesX(string combinedFolder, string mqparFile, int jobIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            if (!mqpar.matchBetweenRuns || !mqpar.matchUnidentifiedFeatures)
            {
                return;
            }

            int nfiles = ReadNfilesU(combinedFolder);
            int divisor = mqpar.FilePaths.Length;

            for (int fileIndex = jobIndex; fileIndex < nfiles; fileIndex += divisor)
            {
                ProcessUnidentifiedPeptides(combinedFolder, mqpar, fileIndex);
            }
        }

        /// <summary>
        /// Processes one chunk of unidentified peptides. Unlike the identified path, it reads the
        /// "matchesFilePosU" positions without checking matchBetweenRuns, because its callers only
        /// run with that flag set. Matching gets the chunk's global start index (fileIndex *
        /// nPeptideSplitU), and the chunk is then written as "unidentifiedPeptides_i", which the
        /// merge waits for.
        /// </summary>
        private static void ProcessUnidentifiedPeptides(string combinedFolder, DorleRaParams mqpar, int fileIndex)
        {
            int nfiles = ReadNfilesU(combinedFolder);
            if (fileIndex >= nfiles)
            {
                return;
            }
            string tmpFileName = Path.Combine(combinedFolder, MsLib.Filenames.Suffix.TmpMassLists + "_unidentified");
            string matchesFilePosFile = combinedFolder + "\\" + "matchesFilePosU";
            BinaryReader bReader = FileUtils.GetBinaryReader(matchesFilePosFile);
            long[] matchesFilePos = FileUtils.ReadInt64Array(bReader);
            bReader.Close();

            UnidentifiedPeptideList peptidesOut = new UnidentifiedPeptideList(combinedFolder + "\\unidentifiedPeptides_" + fileIndex);
            UnidentifiedPeptide[] peptides = ReadPeptidesU(combinedFolder, fileIndex);

            if (matchesFilePos != null)
            {
                ProcessMatches(peptides, matchesFilePos, tmpFileName, mqpar, fileIndex * nPeptideSplitU);
            }

            // Each peptide is added to the output list before it is disposed.
            foreach (UnidentifiedPeptide pep in peptides)
            {
                peptidesOut.Add(pep);
                pep.Dispose();
            }

            // Clearing the array entries drops the references the array still holds.
            for (int i = 0; i < peptides.Length; i++)
            {
                peptides[i] = null;
            }

            // Writing and finishing the list produces the part files that
            // AssembleUnidentifiedPeptideList polls for.
            peptidesOut.Write();
            peptidesOut.FillingFinished();
        }

        /// <summary>
        /// Processes one identified chunk. It maps every protein id to the index of its temporary
        /// group, attaches search-engine identifications from all runs, and adds matched mass lists
        /// only when matchBetweenRuns is on. It then writes "identifiedPeptides_i" for the merge.
        /// </summary>
        private static void ProcessPeptides(string combinedFolder, DorleRaParams mqpar, int fileIndex)
        {
            int nfiles = ReadNfiles(combinedFolder);
            if (fileIndex >= nfiles)
            {
                return;
            }
            TmpProteinGroup[] tmpProteinGroups = ReadTmpProteinGroups(combinedFolder);
            // This stage takes its protein set from mqpar.GetProteinSet rather than a
            // PeptideListController and disposes it at the end of the method.
            ProteinSet proteinSet = mqpar.GetProteinSet();

            string tmpFileName = Path.Combine(combinedFolder, MsLib.Filenames.Suffix.TmpMassLists);
            long[] matchesFilePos = null;
            // Without matching between runs, matchesFilePos stays null and the matching step below
            // is skipped.
            if (mqpar.matchBetweenRuns)
            {
                string matchesFilePosFile = Path.Combine(combinedFolder, MsLib.Filenames.Suffix.MatchesFilePos);
                BinaryReader bReader = FileUtils.GetBinaryReader(matchesFilePosFile);
                matchesFilePos = FileUtils.ReadInt64Array(bReader);
                bReader.Close();
            }

            IdentifiedPeptideList peptidesOut = new IdentifiedPeptideList(combinedFolder + "\\identifiedPeptides_" + fileIndex);


            // Dictionary.Add throws on a repeated key, so each protein id must occur in only one
            // temporary group; the value is the group's index in "tpg".
            Dictionary<string, int> proteinIdToGroupIndex = new Dictionary<string, int>();
            for (int i = 0; i < tmpProteinGroups.Length; i++)
            {
                string[] proteinIds = tmpProteinGroups[i].ProteinIds;
                foreach (string proteinId in proteinIds)
                {
                    proteinIdToGroupIndex.Add(proteinId, i);
                }
            }

            IdentifiedPeptide[] peptides = ReadPeptides(combinedFolder, fileIndex);
            ProcessSearchEnginePeptides(proteinIdToGroupIndex, tmpProteinGroups, peptides, proteinSet, mqpar);

            if (matchesFilePos != null)
            {
                ProcessMatches(peptides, matchesFilePos,tmpFileName, mqpar);
            }

            foreach (IdentifiedPeptide pep in peptides)
            {
                peptidesOut.Add(pep);
                pep.Dispose();
            }

            for (int i = 0; i < peptides.Length; i++)
            {
                peptides[i] = null;
            }

            proteinIdToGroupIndex.Clear();

            // Write followed by FillingFinished produces the "identifiedPeptides_i" file and its
            // ".Data" companion.
            peptidesOut.Write();
            peptidesOut.FillingFinished();

            proteinSet.Dispose();
        }

        /// <summary>
        /// Reads the chunk layout written by PrepareProteinAssembly (Int32 count, then the
        /// peptides) and deletes the chunk file afterwards, so a chunk can be read only once unless
        /// the preparation stage runs again.
        /// </summary>
        private static UnidentifiedPeptide[] ReadPeptidesU(string combinedFolder, int fileIndex)
        {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + "\\upeptideSplit_" + fileIndex);
            int peptideCount = br.ReadInt32();
            UnidentifiedPeptide[] peptides = new UnidentifiedPeptide[peptideCount];
            for (int i = 0; i < peptides.Length; i++)
            {
                peptides[i] = new UnidentifiedPeptide(br);
            }

            br.Close();
            File.Delete(combinedFolder + "\\upeptideSplit_" + fileIndex);
            return peptides;
        }

        /// <summary>
        /// Identified counterpart of ReadPeptidesU: it reads the same layout and also deletes the
        /// chunk file after reading.
        /// </summary>
        private static IdentifiedPeptide[] ReadPeptides(string combinedFolder, int fileIndex)
        {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + "\\peptideSplit_" + fileIndex);
            int peptideCount = br.ReadInt32();
            IdentifiedPeptide[] peptides = new IdentifiedPeptide[peptideCount];
            for (int i = 0; i < peptides.Length; i++)
            {
                peptides[i] = new IdentifiedPeptide(br);
            }

            br.Close();
            File.Delete(combinedFolder + "\\peptideSplit_" + fileIndex);
            return peptides;
        }

        /// <summary>
        /// Read the number of files into which the peptide list has been split
        /// </summary>
        /// <param name="combinedFolder"></param>
        /// <returns></returns>
        public static int ReadNfiles(string combinedFolder)
        {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + "\\nsplits");
            int nfiles = br.ReadInt32();
            br.Close();
            return nfiles;
        }

        /// <summary>
        /// Reads "nsplitsU", which exists only when unidentified matching is enabled.
        /// </summary>
        public static int ReadNfilesU(string combinedFolder)
        {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + "\\nsplitsU");
            int nfiles = br.ReadInt32();
            br.Close();
            return nfiles;
        }

        /// <summary>
        /// Reads the groups in the order they were written, so array positions match the group
        /// indices used throughout processing.
        /// </summary>
        internal static TmpProteinGroup[] ReadTmpProteinGroups(string combinedFolder)
        {
            string path = combinedFolder + "\\tpg";
            BinaryReader br = FileUtils.GetBinaryReader(path);
            int pgcount = br.ReadInt32();
            TmpProteinGroup[] tmpProteinGroups = new TmpProteinGroup[pgcount];
            for (int i = 0; i < tmpProteinGroups.Length; i++)
            {
                tmpProteinGroups[i] = new TmpProteinGroup(br);
            }
            br.Close();
            return tmpProteinGroups;
        }

       

        /// <summary>
        /// Finishes inference in three passes. The first pass picks a razor group for each peptide
        /// among the temporary groups, by sequence. Empty or filtered groups are then dropped, and
        /// the surviving groups are renumbered in every peptide. Final ProteinGroups are built,
        /// peptides are linked to them, razor groups are picked again with peptide ids, and
        /// per-protein counts are filled.
        /// </summary>
        private static void FinishAssembly(IdentifiedPeptideList peptides, UnidentifiedPeptideList upeptides, TmpProteinGroup[] tmpProteinGroups, DorleRaParams mqpar, ProteinSet proteinSet, string combinedFolder, CombinedData cdata)
        {
            // there are protein groups that now contain no peptides
            Dictionary<string, double> pepSeq2Score = FillPepSeq2Score(peptides);
            // Razor rule: the group with the most peptide sequences wins, and a tie goes to the
            // higher score from the sequence-to-score table; for groups with 4 and 6 sequences,
            // the group with 6 wins whatever its score.
            for (int peptideIndex= 0; peptideIndex<peptides.Count; peptideIndex++)
            {
                IdentifiedPeptide peptide = peptides.Get(peptideIndex);
                int maxPeptideNumber = 0;
                double maxScore = 0;
                int razorGroup = -1;

                int[] pgs = peptide.ProteinGroupIds;
                foreach (int pg in pgs)
                {
                    TmpProteinGroup pg2 = tmpProteinGroups[pg];
                    int peptideNumber = pg2.PeptideSequences.Length;
                    double score = pg2.GetScore(pepSeq2Score);
                    if (peptideNumber > maxPeptideNumber)
                    {
                        maxPeptideNumber = peptideNumber;
                        razorGroup = pg;
                        maxScore = score;
                    }
                    else if (peptideNumber == maxPeptideNumber && score > maxScore)
                    {
                        maxPeptideNumber = peptideNumber;
                        razorGroup = pg;
                        maxScore = score;
                    }
                }
                // The razor flag here is set by sequence on the temporary group;
                // ExtractProteinGroups runs afterwards with these flags set.
                TmpProteinGroup razorProt = tmpProteinGroups[razorGroup];
                razorProt.SetRazorPeptide(peptide.Sequence);
            }

            //remove protein groups without peptides
            //remove protein groups that were not ids
            //maximum number of peptides for a protein group
            int[] pgs2 = ProteinProcessing.ExtractProteinGroups(mqpar, tmpProteinGroups, peptides, proteinSet);

            // Maps old group index to new position; kept indices [0,3,4] give {0:0, 3:1, 4:2}. Add
            // throws if ExtractProteinGroups returns an index twice.
            Dictionary<int, int> proteinGroupIndex = new Dictionary<int, int>();
            for (int pgi = 0; pgi < pgs2.Length; pgi++)
            {
                proteinGroupIndex.Add(pgs2[pgi], pgi);
            }

            tmpProteinGroups = ArrayUtils.SubArray(tmpProteinGroups, pgs2);

            //write peptides
            string tmpOutName = combinedFolder + "\\identifiedPeptidesTmp";
            // With a main temp folder, the rewritten list is staged there under the name
            // "peptodes"; in either case it ends up at "identifiedPeptides".
            string tmpFolder = mqpar.GetMainTempFolder();
            if (tmpFolder != null)
            {
                tmpOutName = tmpFolder + "\\peptodes";
            }
            IdentifiedPeptideList peptidesOut = new IdentifiedPeptideList(tmpOutName);
            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide peptide = peptides.Get(i);
                // Renumbers the peptide's groups through the map; a peptide whose groups were all
                // removed ends up with none and is not copied.
                peptide.ApplyProteinGroupIdMapping(proteinGroupIndex);
                if (peptide.ProteinGroupIds.Length > 0)
                {
                    peptidesOut.Add(peptide);
                }
            }
            peptidesOut.FillingFinished();
            peptides.Delete();
            peptidesOut.Move(combinedFolder + "\\identifiedPeptides");
            // From here on, peptides refers to the moved, filtered list.
            peptides = peptidesOut;
            
            ProteinGroup[] proteinGroups = new ProteinGroup[tmpProteinGroups.Length];
            // Init finds group peptides by Array.BinarySearch in this array and uses the hit
            // position as the peptide id, so the array must be sorted for the default string
            // comparer and its positions must match the peptide indices in the list.
            string[] allPeptideSequences = ProteinProcessing.AllPeptideSequences(peptides);
            // The number of internal modifications sets how many per-modification site lists each
            // group gets.
            int numModifications = cdata.GetInternalModifications().Length;
            Dictionary<string, ProteinAnnotation> annotations = ProteinProcessing.GetAnnotations(proteinSet, tmpProteinGroups);
            // Enriches the annotations with gene, protein, Pfam and PhosphoSitePlus data when the
            // annotation file exists; Init reads the PSP site counts from them.
            FillInAnnotation(annotations);
            for (int i = 0; i < proteinGroups.Length; i++)
            {
                proteinGroups[i] = new ProteinGroup();
                Init(proteinGroups[i], tmpProteinGroups[i], allPeptideSequences, mqpar, annotations, numModifications, proteinSet);
            }
            // Link returns the peptide list used from here on; upeptides may be null.
            peptides = ProteinProcessing.Link(cdata, proteinGroups, peptides, upeptides);

            // Group scores are computed once, after linking, and reused for every peptide in the
            // loop below.
            double[] pg2Scores = new double[proteinGroups.Length];
            for (int i = 0; i < proteinGroups.Length; i++)
            {
                pg2Scores[i] = proteinGroups[i].GetScore(cdata);
            }
            
            // Second razor pass on the final groups, using the same rule but keyed by peptide id;
            // the flags it sets are what CountPeptides reads.
            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide peptide = peptides.Get(i);
                int maxPeptideNumber = 0;
                double maxScore = 0;
                int razorGroup = -1;

                int [] pgIds = peptide.ProteinGroupIds;
                foreach (int pgId in pgIds)
                {
                    ProteinGroup pg = proteinGroups[pgId];
                    int peptideNumber = pg.PeptideIds.Length;
                    double score = pg2Scores[pgId];
                    if (peptideNumber > maxPeptideNumber)
                    {
                        maxPeptideNumber = peptideNumber;
                        razorGroup = pgId;
                        maxScore = score;
                    }
                    else if (peptideNumber == maxPeptideNumber && score > maxScore)
                    {
                        maxPeptideNumber = peptideNumber;
                        razorGroup = pgId;
                        maxScore = score;
                    }
                }
                ProteinGroup razorProt = proteinGroups[razorGroup];
                razorProt.SetRazorPeptide(peptide.Id);
            }

            

            foreach (ProteinGroup pg in proteinGroups)
            {
                CountPeptides(proteinSet, pg, peptides, mqpar);
            }
        }

        /// <summary>
        /// Fills a new ProteinGroup from its temporary group. It copies the protein ids with their
        /// annotations, falling back to an annotation built from the id and an empty string. It
        /// then resolves peptide sequences to ids, throwing if any is missing, and allocates the
        /// per-protein and per-modification arrays. Proteins are reordered three times, by length,
        /// by PSP site count and by peptide count. Contaminant status comes from the included
        /// proteins.
        /// </summary>
        private static void Init(ProteinGroup pg, TmpProteinGroup x, string[] allPeptideSequences, DorleRaParams mqpar, IDictionary<string, ProteinAnnotation> annotations, int nmod, ProteinSet proteinSet)
        {
            pg.ProteinIds = x.ProteinIds;
            pg.ProteinAnnotations = new ProteinAnnotation[pg.ProteinIds.Length];
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                string proteinId = pg.ProteinIds[i];
                pg.ProteinAnnotations[i] = annotations.ContainsKey(proteinId) ? annotations[proteinId] : new ProteinAnnotation(proteinId, "");
            }


            pg.PeptideIds = new int[x.PeptideSequences.Length];
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                int index = Array.BinarySearch(allPeptideSequences, x.PeptideSequences[i]);
                if (index < 0)
                {
                    throw new Exception("Peptide sequence is not contained.");
                }

                pg.PeptideIds[i] = index;
            }

            pg.RazorPeptide = new bool[pg.PeptideIds.Length];

            pg.siteIds = new int[nmod][];
            for (int i = 0; i < nmod; i++)
            {
                pg.siteIds[i] = new int[0];
            }

            // Negative lengths make the ascending order put the longest protein first: lengths 300
            // and 500 give scores [-300,-500], so the 500-residue protein comes first.
            int[] proteinScores = new int[pg.ProteinIds.Length];
            for (int i = 0; i < proteinScores.Length; i++)
            {
                proteinScores[i] = -proteinSet.Get(pg.ProteinIds[i]).Length;
            }

            // The ids and annotations are reordered together so they stay parallel; later sorts
            // reorder the whole group again, and the earlier order matters only where
            // ArrayUtils.Order leaves ties in place.
            int[] order = ArrayUtils.Order(proteinScores);
            pg.ProteinIds = ArrayUtils.SubArray(pg.ProteinIds, order);
            pg.ProteinAnnotations = ArrayUtils.SubArray(pg.ProteinAnnotations, order);



            // Orders by the number of PhosphoSitePlus positions in each protein's annotation.
            int[] proteinScores0 = new int[pg.ProteinIds.Length];
            for (int i = 0; i < proteinScores0.Length; i++)
            {
                proteinScores0[i] = pg.GetProteinAnnotation(i).ModPosPsp.Length;
            }

            int[] order0 = ArrayUtils.Order(proteinScores0);
            pg.ProteinIds = ArrayUtils.SubArray(pg.ProteinIds, order0);
            pg.ProteinAnnotations = ArrayUtils.SubArray(pg.ProteinAnnotations, order0);


            pg.PeptideCountsAll = new int[pg.ProteinIds.Length];
            pg.PeptideCountsRazor = new int[pg.ProteinIds.Length];
            pg.PeptideCountsUnique = new int[pg.ProteinIds.Length];
            
            // PeptideCountsAll[i] counts how many of the group's peptide sequences occur in the
            // digest of protein i; a protein containing 3 of the group's 5 sequences gets 3.
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                Protein prot = proteinSet.Get(pg.ProteinIds[i]);
                HashSet<string> allPeps = ProteinProcessing.GetAllPeptides(prot, mqpar);
                foreach (string seq in x.PeptideSequences)
                {
                    if (allPeps.Contains(seq))
                    {
                        pg.PeptideCountsAll[i]++;
                    }
                }
            }

            // Order followed by Revert puts the protein with the most peptides first. The razor
            // and unique counts are still all zero, so they need no reordering.
            int[] protIndex = ArrayUtils.Order(pg.PeptideCountsAll);
            ArrayUtils.Revert(protIndex);

            pg.ProteinIds = ArrayUtils.SubArray(pg.ProteinIds, protIndex);
            pg.PeptideCountsAll = ArrayUtils.SubArray(pg.PeptideCountsAll, protIndex);
            pg.ProteinAnnotations = ArrayUtils.SubArray(pg.ProteinAnnotations, protIndex);

            // A group becomes a contaminant as soon as one protein for which IncludeProtein(i)
            // holds is marked as a contaminant.
            pg.IsReverse = pg.CalcDecoy(proteinSet);
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                if (pg.IncludeProtein(i))
                {
                    Protein prot = proteinSet.Get(pg.ProteinIds[i]);
                    if (prot.Contaminant)
                    {
                        pg.IsContaminant = true;
                        break;
                    }
                }
            }
            // The per-protein peptide id lists start empty and the Reverse flags start false, one
            // entry per protein.
            pg.PeptideIdsPerProtein = new int[pg.ProteinIds.Length][];
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                pg.PeptideIdsPerProtein[i] = new int[0];
            }
            pg.Reverse = new bool[pg.ProteinIds.Length];
        }

        /// <summary>
        /// Recounts unique and razor peptides for each protein in the group. Both counters are
        /// reset first, so the method can be called again, as CorrectRazors does. For each group
        /// peptide, every protein whose digest contains the sequence is credited: unique if the
        /// peptide is flagged UniqueGroup, razor if the group's RazorPeptide flag at the same
        /// position as PeptideIds is set. A razor peptide present in two proteins of the group
        /// raises both proteins' razor counts by one.
        /// </summary>
        private static void CountPeptides(ProteinSet set, ProteinGroup pg, IdentifiedPeptideList peptides, DorleRaParams mqpar)
        {
            for (int i = 0; i < pg.PeptideCountsUnique.Length; i++)
            {
                pg.PeptideCountsUnique[i] = 0;
            }
            for (int i = 0; i < pg.PeptideCountsRazor.Length; i++)
            {
                pg.PeptideCountsRazor[i] = 0;
            }
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                IdentifiedPeptide pep = peptides.Get(pg.PeptideIds[i]);
                string seq = pep.Sequence;
                if (pep.UniqueGroup)
                {
                    for (int j = 0; j < pg.ProteinIds.Length; j++)
                    {
                        Protein prot = set.Get(pg.ProteinIds[j]);
                        // The digest set is fetched again for every peptide and protein pair; the
                        // results depend only on the protein and the parameters.
                        HashSet<string> allPeps = ProteinProcessing.GetAllPeptides(prot, mqpar);
                        if (allPeps.Contains(seq))
                        {
                            pg.PeptideCountsUnique[j]++;
                        }
                    }
                }
                if (pg.RazorPeptide[i])
                {
                    for (int j = 0; j < pg.ProteinIds.Length; j++)
                    {
                        Protein prot = set.Get(pg.ProteinIds[j]);
                        HashSet<string> allPeps = ProteinProcessing.GetAllPeptides(prot, mqpar);
                        if (allPeps.Contains(seq))
                        {
                            pg.PeptideCountsRazor[j]++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each sequence to its peptide score; Dictionary.Add throws on a repeated sequence,
        /// so the merged list must hold each sequence only once.
        /// </summary>
        private static Dictionary<string, double> FillPepSeq2Score(IdentifiedPeptideList peptides)
        {
            Dictionary<string, double> pepSeq2Score = new Dictionary<string, double>();
            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide pep = peptides.Get(i);
                pepSeq2Score.Add(pep.Sequence, pep.GetScore());
            }

            return pepSeq2Score;
        }

        /// <summary>
        /// Update identifications after applying FDR. (All peptides that have been removed during FDR filtering are filtered out of identifications.
        /// 
        /// </summary>
        /// <param name="combinedFolder"></param>
        /// <param name="mqparFile"></param>
        /// <param name="index"></param>
        public static void UpdateIdentifications(string combinedFolder, string mqparFile, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            BinaryReader bReader = FileUtils.GetBinaryReader(combinedFolder + "\\" + "pepSeqs");
            string[] pepSeqs = FileUtils.ReadStringArray(bReader);
            bReader.Close();

            HashSet<string> pepSeqHash = new HashSet<string>(pepSeqs);

            string par = mqpar.FilePaths[index];
            Run run = new Run(par);
            RunLayer runPos = run.GetPosLayer();

            FilterBySequenceNormal(runPos.MultiIdentifications, pepSeqHash);
            FilterBySequenceNormal(runPos.IsotopeIdentifications, pepSeqHash);
            FilterBySequenceNormal(runPos.PeakIdentifications, pepSeqHash);
            if (mqpar.HasAif)
            {
                FilterBySequenceAif(runPos.MultiIdentificationsAif, pepSeqHash);
                FilterBySequenceAif(runPos.IsotopeIdentificationsAif, pepSeqHash);
            }
            if (mqpar.secondPeptide)
            {
                FilterBySequenceSp(runPos.MultiIdentificationsSp, pepSeqHash);
            }
            runPos.Dispose();
        }

        /// <summary>
        /// Collects the indices of identifications whose first candidate peptide has a sequence in
        /// the set and passes them to Extract, then writes the result. Only element [0] of each
        /// identification is checked, so every identification needs at least one peptide.
        /// </summary>
        private static void FilterBySequenceNormal(Identifications identifications, ICollection<string> sequences)
        {
            int nId = identifications.Count;
            List<int> delList = new List<int>();
            for (int i = 0; i < nId; i++)
            {
                AndromedaPeptide pep = identifications.GetPeptidesAt(i)[0];
                if (sequences.Contains(pep.Sequence))
                {
                    delList.Add(i);
                }
            }
            identifications.Extract(delList.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Same sequence check and write-back as FilterBySequenceNormal, for AIF identifications.
        /// </summary>
        private static void FilterBySequenceAif(IdentificationsAif identifications, ICollection<string> sequences)
        {
            int nId = identifications.Count;
            List<int> delList = new List<int>();
            for (int i = 0; i < nId; i++)
            {
                AndromedaPeptide pep = identifications.GetPeptidesAt(i)[0];
                if (sequences.Contains(pep.Sequence))
                {
                    delList.Add(i);
                }
            }
            identifications.Extract(delList.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Same sequence check and write-back as FilterBySequenceNormal, for second-peptide
        /// identifications.
        /// </summary>
        private static void FilterBySequenceSp(IdentificationsSp identifications, ICollection<string> sequences)
        {
            int nId = identifications.Count;
            List<int> delList = new List<int>();
            for (int i = 0; i < nId; i++)
            {
                AndromedaPeptide pep = identifications.GetPeptidesAt(i)[0];
                if (sequences.Contains(pep.Sequence))
                {
                    delList.Add(i);
                }
            }
            identifications.Extract(delList.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Uses "dorleraAnnot.txt" from the config folder, or its ".gz" form if only that exists;
        /// when neither exists the annotations are left unchanged, and the PhosphoSitePlus data is
        /// skipped as well. Only the entries for accessions actually present are read from the
        /// mapping.
        /// </summary>
        public static void FillInAnnotation(IDictionary<string, ProteinAnnotation> annots)
        {
            string path = Path.Combine(FileUtils.GetConfigPath(), "dorleraAnnot.txt");
            string pathZipped = path + ".gz";

            string realPath = null;
            if (File.Exists(path))
            {
                realPath = path;
            }
            else if (File.Exists(pathZipped))
            {
                realPath = pathZipped;
            }

            if (realPath != null)
            {
                HashSet<string> accessions = GetAccessions(annots);
                Dictionary<string, MiniProteinAnnotation> map = MiniProteinAnnotation.ReadMapping(realPath, accessions);
                string pspFile = BaseLib.Util.FileUtils.executablePath + "\\conf\\PSP";
                Dictionary<string, string> pspMap = PhosphoSitePlus.ParsePhosphoSite(pspFile);

                FillInAnnotation(annots, map, pspMap);
            }
        }

        /// <summary>
        /// Collects the distinct accessions of all annotations, which limit what ReadMapping loads.
        /// </summary>
        private static HashSet<string> GetAccessions(IDictionary<string, ProteinAnnotation> annotations)
        {
            HashSet<string> accessions = new HashSet<string>();
            foreach (ProteinAnnotation annot in annotations.Values)
            {
                if (!accessions.Contains(annot.Accession))
                {
                    accessions.Add(annot.Accession);
                }
            }
            return accessions;
        }

        /// <summary>
        /// Copies mapped data into each annotation. An exact accession match copies every field.
        /// Otherwise an accession containing '-' is cut at its first dash ("ABC-2" becomes "ABC");
        /// a match on that base copies names and Pfam ids, names and descriptions, but sets Pfam
        /// positions, PDB ids and features to empty. PSP sites are looked up by the full accession.
        /// </summary>
        private static void FillInAnnotation(IDictionary<string, ProteinAnnotation> annotations, IDictionary<string, MiniProteinAnnotation> map, IDictionary<string, string> pspMap)
        {
            foreach (ProteinAnnotation annot in annotations.Values)
            {
                if (map.ContainsKey(annot.Accession))
                {
                    MiniProteinAnnotation ent = map[annot.Accession];
                    annot.GeneName = ent.GeneName;
                    annot.ProteinName = ent.ProteinName;
                    annot.PfamIds = ent.PfamIds;
                    annot.PfamNames = ent.PfamNames;
                    annot.PfamDescriptions = ent.PfamDescriptions;
                    annot.PfamStart = ent.PfamStart;
                    annot.PfamEnd = ent.PfamEnd;
                    annot.Pdbs = ent.Pdbs;
                    annot.Features = ent.Features;
                }
                else if (annot.Accession.Contains("-"))
                {
                    string acc = annot.Accession.Substring(0, annot.Accession.IndexOf('-'));
                    if (map.ContainsKey(acc))
                    {
                        MiniProteinAnnotation ent = map[acc];
                        annot.GeneName = ent.GeneName;
                        annot.ProteinName = ent.ProteinName;
                        annot.PfamIds = ent.PfamIds;
                        annot.PfamNames = ent.PfamNames;
                        annot.PfamDescriptions = ent.PfamDescriptions;
                        annot.PfamStart = new int[0];
                        annot.PfamEnd = new int[0];
                        annot.Pdbs = new string[0];
                        annot.Features = new Dictionary<FeatureType, List<UniprotFeature>>();
                    }
                }
                // The PSP entry is a ';'-separated list of "type,position" items; "p,15;a,x" gives
                // types [p, a] and positions [15, -1], because a position that does not parse as
                // an integer becomes -1. An empty entry gives empty arrays.
                if (pspMap.ContainsKey(annot.Accession))
                {
                    string d = pspMap[annot.Accession];
                    string[] pspToks = d.Length == 0 ? new string[] { } : d.Split(new char[] { ';' });

                    string[] typesPsp = new string[pspToks.Length];
                    int[] posPsp = new int[pspToks.Length];
                    for (int i = 0; i < pspToks.Length; i++)
                    {
                        string ps = pspToks[i];

                        string[] toks = ps.Split(new char[] { ',' });
                        typesPsp[i] = toks[0];
                        bool b = int.TryParse(toks[1], out posPsp[i]);
                        if (!b)
                        {
                            posPsp[i] = -1;
                        }
                    }
                    annot.ModTypesPsp = typesPsp;
                    annot.ModPosPsp = posPsp;
                }
            }
        }
        
        /// <summary>
        /// Computes the chunk's peptide sequences once, then opens each raw file in turn and lets
        /// its positive layer attach its search-engine identifications to the chunk's peptides,
        /// passing the file index and the protein-to-group map. Each run is disposed before the
        /// next is opened.
        /// </summary>
        public static void ProcessSearchEnginePeptides(Dictionary<string, int> proteinIdToGroupIndex, TmpProteinGroup[] tmpProteinGroups, IdentifiedPeptide[] peptides, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            string[] allPeptideSequences = ProteinProcessing.AllPeptideSequences(peptides);

            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                Run run = new Run(mqpar.FilePaths[i]);
                RunLayer runPos = run.GetPosLayer();
                runPos.ProcessSearchEnginePeptides(i, proteinIdToGroupIndex, peptides, allPeptideSequences, proteinSet, mqpar);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Reads the matched mass lists in blocks of at most nMassMatches by seeking to each stored
        /// position. startInd is the global index of a block's first match (the second block starts
        /// at 2,000,000), and peptideSplitStartInd is the chunk's first peptide index; both are
        /// passed on to the runs.
        /// </summary>
        private static void ProcessMatches(UnidentifiedPeptide[] peptides, long[]matchesFilePos, string tmpFileName, DorleRaParams mqpar, int peptideSplitStartInd)
        {
            long[][] matches = NumUtil.Cut(matchesFilePos, nMassMatches);
            BinaryReader bReader = FileUtils.GetBinaryReader(tmpFileName);
            int startInd = 0;

            foreach (long[] tmFpos in matches)
            {
                MassList[] masses = new MassList[tmFpos.Length];
                for (int i = 0; i < masses.Length; i++)
                {
                    bReader.BaseStream.Seek(tmFpos[i], SeekOrigin.Begin);
                    masses[i] = new MassList(bReader);
                }
                ProcessMatches(peptides, masses, startInd, mqpar, peptideSplitStartInd);
                startInd += masses.Length;
            }

            bReader.Close();
        }

        /// <summary>
        /// Identified counterpart: reads the same blocks of mass lists by seeking to each position,
        /// but the runs receive no start offsets.
        /// </summary>
        private static void ProcessMatches(IdentifiedPeptide[] peptides, long[] matchesFilePos, string tmpFileName, DorleRaParams mqpar)
        {
            long[][] matches = NumUtil.Cut(matchesFilePos, nMassMatches);
            BinaryReader bReader = FileUtils.GetBinaryReader(tmpFileName);
            foreach (long[] tmFpos in matches)
            {
                MassList[] masses = new MassList[tmFpos.Length];
                for (int i = 0; i < masses.Length; i++)
                {
                    bReader.BaseStream.Seek(tmFpos[i], SeekOrigin.Begin);
                    masses[i] = new MassList(bReader);
                }
                ProcessMatches(peptides, masses, mqpar);
            }

            bReader.Close();
        }

        /// <summary>
        /// Passes each block to every raw file with that file's group parameters and the matching
        /// time window. For reporter-ion runs, the quantification results are read from the run's
        /// ".repQuant" file first; for other runs, null is passed.
        /// </summary>
        private static void ProcessMatches(UnidentifiedPeptide[] peptides, MassList[] matches, int startInd, DorleRaParams mqpar, int peptideSplitStartInd)
        {
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                Run run = new Run(mqpar.FilePaths[i]);
                RunLayer runPos = run.GetPosLayer();
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                ReporterQuantResult rqResult = null;
                if (gp.lcmsRunType == LcmsRunType.ReporterIon)
                {
                    rqResult = new ReporterQuantResult(runPos.BasePath + ".repQuant");
                    rqResult.Read();
                }
                runPos.ProcessMatchedPeptides(i, peptides, matches, startInd, gp.multiplicity, mqpar.matchingTimeWindow, mqpar, rqResult, gp, peptideSplitStartInd);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// The chunk's peptide sequences are recomputed for every block of matches and shared by
        /// all runs of that block.
        /// </summary>
        private static void ProcessMatches(IdentifiedPeptide[] peptides, MassList[] matches, DorleRaParams mqpar)
        {
            string[] allPeptideSequences = ProteinProcessing.AllPeptideSequences(peptides);
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                Run run = new Run(mqpar.FilePaths[i]);
                RunLayer runPos = run.GetPosLayer();

                GroupParams gp = mqpar.GetGroupParamsForFile(i);

                runPos.ProcessMatchedPeptides(i, peptides, allPeptideSequences, matches, gp.multiplicity, mqpar);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Create the protein group list of the whole experiment, after bipartite graph clustering.
        /// </summary>
        /// <param name="proteinNames">list of protein groups. Each protein group is a list of protein ids</param>
        /// <param name="peptideSequences">list of peptides itendified with this protein group</param>
        /// <param name="proteinSet"></param>
        /// <param name="mqpar"></param>
        public static void CreateProteinAndPeptideList(out string[][] proteinNames, out string[][] peptideSequences, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            Dictionary<string, HashSet<string>> protein2Peptides = GetProtein2PeptideTable(proteinSet, mqpar);
            AndromedaAnalysis.CreateProteinAndPeptideLists(protein2Peptides, out proteinNames, out peptideSequences, mqpar.splitProteinGroupsByTaxonomy, proteinSet);

            AndromedaAnalysis.ClusterProteins(ref proteinNames, ref peptideSequences, mqpar.splitProteinGroupsByTaxonomy, proteinSet);
        }

        /// <summary>
        /// Every raw file adds its entries to one shared dictionary, so proteins seen in several
        /// runs collect the union of their peptides. Each run's layer is disposed before the next
        /// file is opened.
        /// </summary>
        private static Dictionary<string, HashSet<string>> GetProtein2PeptideTable(ProteinSet proteinSet, DorleRaParams mqpar)
        {
            Dictionary<string, HashSet<string>> protein2Peptides = new Dictionary<string, HashSet<string>>();

            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                RunLayer runPos = new Run(mqpar.FilePaths[i]).GetPosLayer();

                // find minimal ratio counts per peptide, peptide counts per protein, and protein counts per group
                runPos.FillProteinToPepTable(protein2Peptides, proteinSet, gp, mqpar);

                runPos.Dispose();
            }
            return protein2Peptides;
        }
    }
}
