/*
 * Writes MS/MS peak lists (.apl) and matching search parameter files (.apar) for each raw file,
 * then merges the per-file lists of raw files with shared settings into combined, size-limited
 * chunks. PrepareMsms walks a raw file's MS/MS scans in sorted precursor order and loads spectra
 * into a cache in batches. Each spectrum is filtered or recalibrated, then routed into a
 * multiplet, isotope-cluster or single-peak buffer chosen by fragmentation type and mass analyzer,
 * with buffers flushed every 100 scans. WriteCombinedFiles groups raw files by a key built from
 * their group parameters and copies one parameter file per group and category. It then merges the
 * per-file lists by precursor neutral mass into numbered chunks and lists every chunk with its
 * parameter file in a tab-separated index. The combining step reads the per-file outputs from each
 * raw file's layer folder, so it must run after those have been written.
 */
using System;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Aif;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using System.Collections.Generic;
using System.IO;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Search
{
    public static class MsmsFileWriting
    {
        /// <summary>
        /// Prepares the combined folder and its "andromeda" subfolder, copies parameter files for
        /// each settings group, merges the per-file lists, and finally writes the index file that
        /// maps every chunk path to its parameter file.
        /// </summary>
        public static void WriteCombinedFiles(string mqparFile, string combinedFolder, int nthreads)
        {
            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }
            string andromedaFolder = Path.Combine(combinedFolder, "andromeda");
            if (!Directory.Exists(andromedaFolder))
                Directory.CreateDirectory(andromedaFolder);
            else
            {
                // Chunk numbering restarts at 0 on every call, so old .apl and .apar files are
                // removed first; otherwise chunks with higher numbers from an earlier run would
                // remain beside the new ones.
                BaseLib.Util.FileUtils.RemoveFiles(andromedaFolder, ".apl");
                BaseLib.Util.FileUtils.RemoveFiles(andromedaFolder, ".apar");
            }
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            // Keys are reduced settings strings and values are raw file indices; when every file
            // shares the same settings there is a single key "", so the base name comes from the
            // all-spectra suffix alone.
            Dictionary<string, int[]> nameMapping = GetNameMapping(mqpar);
            foreach (KeyValuePair<string, int[]> kvp in nameMapping)
            {
                // For this pair, we need to write one combined file for all associated versions of .apl files.
                string andromedaAllSpectraBase = Path.Combine(andromedaFolder, MsLib.Filenames.Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(kvp.Key)));

                int[] inds = kvp.Value;
                string[] rawFileList = mqpar.FilePaths.SubArray(inds);
                // Taking multiplicity from the first file of the group is enough, because
                // multiplicity is one of the fields of the grouping key and so is equal for every
                // file in the group.
                byte multiplicity = mqpar.GetGroupParamsForFile(inds[0]).multiplicity;
                if (multiplicity == 1)
                    CopyCombinedParametersNoLabel(rawFileList, andromedaAllSpectraBase);
                else
                    CopyCombinedParametersLabel(rawFileList, andromedaAllSpectraBase, multiplicity);
                // With all-ion fragmentation, the full-scan parameter file is copied as well, so
                // the AIF chunks written later have a parameter file to point at.
                if (mqpar.HasAif)
                {
                    CopyCombinedParamsAif(rawFileList, andromedaAllSpectraBase);
                }
            }
            // Returns chunk path to parameter file path for every chunk written by the merge step.
            Dictionary<string, string> aplpars = WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);
            string allFile = Path.Combine(andromedaFolder, MsLib.Filenames.Suffix.AplFiles);
            if (File.Exists(allFile))
                File.Delete(allFile);
            // Each index line has the form "chunkPath<TAB>aparPath", one per dictionary entry.
            var sw = new StreamWriter(allFile);
            foreach (var key in aplpars.Keys)
                sw.WriteLine(key + "\t" + aplpars[key]);
            sw.Close();
        }

        /// <summary>
        /// Builds one CombinedAplWriteData per output series for every settings group, then merges
        /// them all on nthreads threads. Groups whose run type is quantification-only are skipped
        /// here, so no chunks or index entries come from them, even though the public caller still
        /// copied their parameter files.
        /// </summary>
        private static Dictionary<string, string> WriteCombinedFiles(Dictionary<string, int[]> nameMapping, string andromedaFolder,
            DorleRaParams mqpar, int nthreads)
        {
            bool hasAif = mqpar.HasAif;
            var allData = new List<CombinedAplWriteData>();
            foreach (KeyValuePair<string, int[]> kvp in nameMapping)
            {
                // For this pair, we need to write one combined file for all associated versions of .apl files.
                string andromedaAllSpectraBase = Path.Combine(andromedaFolder, MsLib.Filenames.Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(kvp.Key)));

                int[] inds = kvp.Value;
                string[] rawFileList = mqpar.FilePaths.SubArray(inds);
                GroupParams param = mqpar.GetGroupParamsForFile(inds[0]);
                LcmsRunType layout = param.lcmsRunType;
                if (layout == LcmsRunType.QuantificationOnly || layout == LcmsRunType.QuantificationOnlyNoCalib)
                    continue;

                byte multiplicity = param.multiplicity;
                // This value is the base for GetMaxSize: non-specific enzyme modes get a limit one
                // tenth of the size used for specific digestion.
                long mmaxSize = param.enzymeMode != EnzymeMode.Specific ? 5242880L : 52428800L;
                if (multiplicity == 1)
                {
                    // Unlabelled groups give one merge item per fragmentation type and mass
                    // analyzer pair, so the item count is the number of types times the number of
                    // analyzers.
                    allData.AddRange(FragmentationType.AllTypes.SelectMany(type => MsmsMassAnalyzer.AllMassAnalyzers, 
                            (type, ma) => WriteCombinedFilesNoLabel(rawFileList, andromedaAllSpectraBase, mmaxSize, type.Name, ma.Name)).ToList());
                }
                else
                {
                    // For labelled groups, each type and analyzer pair yields several items (iso
                    // plus one per label state), and the outer SelectMany flattens them into one
                    // list.
                    allData.AddRange(FragmentationType.AllTypes.SelectMany(type => MsmsMassAnalyzer.AllMassAnalyzers, (type, ma) => new {type, ma}).
                        SelectMany(a => WriteCombinedFilesLabel(rawFileList, andromedaAllSpectraBase, multiplicity, mmaxSize, a.type.Name, a.ma.Name)).ToList());
                }
                if (hasAif)
                {
                    // Adds a single extra item that merges each raw file's full-scan list.
                    allData.Add(WriteCombinedFilesAif(rawFileList, andromedaAllSpectraBase, mmaxSize));
                }
            }
            Dictionary<string, string> aplpars = WriteCombinedFiles(allData, nthreads);
            return aplpars;
        }

        /// <summary>
        /// Runs the main-search preparation for one raw file. When a temp folder is configured, the
        /// work happens on copies of the raw file and its layer folder. The original layer folder
        /// is then removed so the processed temp copy can be moved into its place, and the temp raw
        /// and index files are deleted.
        /// </summary>
        public static void PrepareMsmsMainSearch(int fileIndex, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            string filename = mqpar.RawFilePath(fileIndex);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            // An index at or beyond the file count returns without any work.
            if (fileIndex >= mqpar.FileCount)
                return;
            if (mqpar.HasTempFolder())
            {
                string baseTempFolder = mqpar.TempBaseFolder(fileIndex);
                File.Copy(filename, mqpar.TempRawFilePath(fileIndex), true);
                BaseLib.Util.FileUtils.CopyFolder(mqpar.BaseFolder(fileIndex), baseTempFolder, true);
                PrepareMsmsMainSearchImpl(mqpar.TempRawFilePath(fileIndex), mqpar, param);

                BaseLib.Util.FileUtils.Rmdir(mqpar.BaseFolder(fileIndex));
                BaseLib.Util.FileUtils.MoveFolder(baseTempFolder, mqpar.BaseFolder(fileIndex));
                if (File.Exists(mqpar.TempIndexFilePath(fileIndex)))
                    File.Delete(mqpar.TempIndexFilePath(fileIndex));
                File.Delete(mqpar.TempRawFilePath(fileIndex));
            }
            else
            {
                PrepareMsmsMainSearchImpl(filename, mqpar, param);
            }
        }

        /// <summary>
        /// Opens the run's positive layer and picks the path by run type. All-ion fragmentation
        /// runs use either the iterative or the correlation-based AIF processing, and every other
        /// run type goes through PrepareMsms as a main search, with firstSearch set to false. The
        /// run is released with DeepDispose afterwards.
        /// </summary>
        private static void PrepareMsmsMainSearchImpl(string filename, DorleRaParams mqpar, GroupParams param)
        {
            Run run = new Run(filename);
            RunLayer runLayer = run.GetPosLayer();
            RawFileLayer rawFile = runLayer.RawFileLayer;
            PeakListLayer peakList = runLayer.PeakListLayer;
            if (param.lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                if (mqpar.aifIterative)
                {
                    IterativeAif.ProcessAifMsmsIterative(runLayer, true, param, mqpar);
                }
                else
                {
                    peakList.ProcessAifMsms(false, rawFile, runLayer, mqpar, param, mqpar.aifCorrelation, mqpar.aifTopx);
                }
            }
            else
            {
                PrepareMsms(runLayer, rawFile, peakList, param, false, mqpar);
            }
            run.DeepDispose();
        }

        /// <summary>
        /// Writes every per-file peak list and parameter file for one run. With firstSearch set,
        /// raw spectra are filtered and also appended to the binary list apl1, and the offsets and
        /// scan numbers are kept so the run gets an MsmsData for later reads. Without it, spectra
        /// come back from apl1/apl2 already filtered and are recalibrated when allowed. Each
        /// spectrum goes to a slot numbered findex * mi + mindex, the same layout used for the file
        /// name arrays and by WriteSearchEngineParams.
        /// </summary>
        public static void PrepareMsms(RunLayer run, RawFileLayer rawFile, PeakListLayer peakList, GroupParams param, bool firstSearch, DorleRaParams mqpar)
        {
            peakList.ReadCalibration();
            string peakApl = peakList.basePath;
            string apl1 = peakApl + MsLib.Filenames.Suffix.AplBin;
            string apl2 = peakApl + MsLib.Filenames.Suffix.AplInd;

            // Slots are laid out type-major: with mi = 4 analyzers, fragmentation type index 1 and
            // analyzer index 2 map to slot 1*4+2 = 6.
            int fi = FragmentationType.AllTypes.Length;
            int mi = MsmsMassAnalyzer.AllMassAnalyzers.Length;
            string[] isoAplNames = new string[fi * mi];
            string[] peakAplNames = new string[fi * mi];
            string[,] multiAplNames = new string[fi * mi, param.multiplicity];
            int counter = 0;
            for (int findex = 0; findex < fi; findex++)
            {
                string fragName = FragmentationType.AllTypes[findex].Name;
                for (int mindex = 0; mindex < mi; mindex++)
                {
                    string maName = MsmsMassAnalyzer.AllMassAnalyzers[mindex].Name;
                    isoAplNames[counter] = peakApl + MsLib.Filenames.Suffix.Dot + fragName + MsLib.Filenames.Suffix.Dot + maName + MsLib.Filenames.Suffix.IsoApl;
                    peakAplNames[counter] = peakApl + MsLib.Filenames.Suffix.Dot + fragName + MsLib.Filenames.Suffix.Dot + maName + MsLib.Filenames.Suffix.PeakApl;
                    for (int mult = 0; mult < multiAplNames.GetLength(1); mult++)
                    {
                        // One file per label state, named with the Sil suffix plus the state index
                        // 0 .. multiplicity-1; with multiplicity 1 only the state-0 file exists.
                        multiAplNames[counter, mult] = peakApl + MsLib.Filenames.Suffix.Dot + fragName + MsLib.Filenames.Suffix.Dot + maName + MsLib.Filenames.Suffix.Sil + mult + MsLib.Filenames.Suffix.Apl;
                    }
                    counter++;
                }
            }
            bool recalibrationInPpm = param.recalibrationInPpm;
            BinaryWriter apl1Writer = null;
            // The binary writer exists only in the first search; in the main search apl1 is opened
            // for reading instead, and both the close below and the MsmsData construction use the
            // same condition.
            if (firstSearch)
                apl1Writer = FileUtils.GetBinaryWriter(apl1);
            List<int> sns = new List<int>();

            int count = multiAplNames.GetLength(0);
            StreamWriter[,] multiAplFiles = new StreamWriter[count, multiAplNames.GetLength(1)];
            StreamWriter[] isoAplFiles = new StreamWriter[count];
            StreamWriter[] peakAplFiles = new StreamWriter[count];
            AplBuffer[,] multiAplBuffers = new AplBuffer[count, multiAplNames.GetLength(1)];
            AplBuffer[] isoAplBuffers = new AplBuffer[count];
            AplBuffer[] peakAplBuffers = new AplBuffer[count];
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < multiAplFiles.GetLength(1); j++)
                {
                    multiAplFiles[i, j] = new StreamWriter(multiAplNames[i, j]);
                }
                isoAplFiles[i] = new StreamWriter(isoAplNames[i]);
                peakAplFiles[i] = new StreamWriter(peakAplNames[i]);
                for (int j = 0; j < multiAplFiles.GetLength(1); j++)
                {
                    multiAplBuffers[i, j] = new AplBuffer();
                }
                isoAplBuffers[i] = new AplBuffer();
                peakAplBuffers[i] = new AplBuffer();
            }
            int silaccount = 0;
            int isocount = 0;
            int peakcount = 0;

            // Recalibration of precursor m/z is requested only in the main search; unknown-charge
            // scans appear twice in this order, once as charge 2 and once as charge 3.
            SortKeyMass[] order = GetOrder(rawFile, peakList, !firstSearch);
            // The cache maps MS2 index to spectrum and holds one batch at a time; a null value
            // means no stored spectrum was found for that scan.
            var specCache = new Dictionary<int, MsmsSpectrum>();
            var specBuffer = new SpecBuffer();
            MsmsData msmsData = null;
            if (!firstSearch)
            {
                msmsData = new MsmsData(apl1, apl2);
            }
            bool useCentroidsMsms = param.useMs2Centroids;
            List<long> allLocations = new List<long>();
            for (int i = 0; i < order.Length; i++)
            {
                var o = order[i];
                // On a miss the cache is cleared and refilled with the batch that starts at
                // position i. A duplicate order entry for the same MS2 index (the charge 2 and 3
                // pair) is therefore often a hit and is not read twice.
                if (!specCache.ContainsKey(o.Ind))
                {
                    specCache.Clear();
                    FillCache(i, order, useCentroidsMsms, specCache, msmsData, rawFile);
                }
                MsmsSpectrum s = specCache[o.Ind];
                // Scans with no stored spectrum are skipped, so they reach no file and no count.
                if (s == null)
                    continue;
                MsmsMassAnalyzer mass = MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(o.Ind));
                FragmentationTypeEnum actType = rawFile.GetMs2FragmentationType(o.Ind);
                FragmentationType finalFragType = FragmentationType.FromEnum(actType);
                int findex = finalFragType.Index;
                int mindex = mass.Index;
                string fragmentation = finalFragType.Name;
                string massAnalyzer = mass.Name;
                int sn = rawFile.Ms2ScanNumbers[o.Ind];
                // Passed as the count factor, so the top-X limit in ProcessMsmsSpectrum equals the
                // analyzer's Topx setting.
                int file = 1;
                FragmentSpectrumSettings ftd = mqpar.msmsParams[massAnalyzer];
                int mind = rawFile.GetMasterMs1Index(o.Ind);
                var masterMass = rawFile.GetMasterMassAnalyzer(o.Ind);
                var toFragmentMass = rawFile.GetMs2MassAnalyzer(o.Ind);
                // Profile data is treated as profile only when the raw scan has it and MS2
                // centroids are not forced.
                var signalType = rawFile.HasMs2Profile(o.Ind) ? SignalType.Profile : SignalType.Centroid;
                if (useCentroidsMsms)
                    signalType = SignalType.Centroid;
                // Only the first search filters raw spectra; in the main search the spectrum
                // stored by the first search is already filtered and is used as it is.
                MsmsSpectrum final = firstSearch ?
                    ProcessMsmsSpectrum(o, ftd, s, param.msInstrument.Centroiding, signalType, file, 3, useCentroidsMsms, mass.Name, finalFragType.Name) : s;
                // Entries below the value 10, as MsmsSpectrum.RemoveBelow defines it, are dropped,
                // and a spectrum left empty is skipped.
                final.RemoveBelow(10);
                if (final.Count == 0)
                    continue;
                // Recalibration uses the MS1 calibration of the master scan, so it is applied only
                // in the main search, only when the analyzer settings enable it, and only when the
                // master MS1 scan and the MS2 scan used the same mass analyzer.
                if (!firstSearch && ftd.Recalibration && masterMass == toFragmentMass)
                {
                    final = Recalibrate(final, rawFile, peakList, mind, peakList.ScanDependentCalibration[mind], recalibrationInPpm);
                }
                // The slot index findex * mi + mindex must match the layout used to create the
                // buffers above.
                ProcessApl(final, run.RawFileName, sn, multiAplBuffers, isoAplBuffers, peakAplBuffers,
                    new PeakListFullScan(peakList), ref silaccount, ref isocount, ref peakcount, findex * mi + mindex, o.Mz, o.Charge, o.FragType);
                // Scan numbers and spectra are recorded in processing order, so an MS2 index that
                // appears twice in the order is stored twice.
                if (firstSearch)
                {
                    sns.Add(sn);
                    specBuffer.Add(final, massAnalyzer, fragmentation);
                }
                // Every 100 order positions (not at position 0) the text buffers and the binary
                // buffer are flushed, and the cache is cleared and a collection forced to bound
                // memory. The next position then triggers a fresh cache fill.
                if ((i%100) == 0 && i > 0)
                {
                    FlushAplBuffers(multiAplFiles, isoAplFiles, peakAplFiles, multiAplBuffers, isoAplBuffers, peakAplBuffers);
                    if (firstSearch)
                        specBuffer.Flush(apl1Writer, allLocations);
                    specCache.Clear();
                    GC.Collect();
                }
            }
            // Writes whatever accumulated after the last periodic flush; the writers are closed
            // only after this.
            FlushAplBuffers(multiAplFiles, isoAplFiles, peakAplFiles, multiAplBuffers, isoAplBuffers, peakAplBuffers);
            if (firstSearch)
                specBuffer.Flush(apl1Writer, allLocations);
            specCache.Clear();
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < multiAplFiles.GetLength(1); j++)
                {
                    multiAplFiles[i, j].Close();
                }
                isoAplFiles[i].Close();
                peakAplFiles[i].Close();
            }
            if (firstSearch)
                apl1Writer.Close();

            long[] indLocations = allLocations.ToArray();
            int[] ins = sns.ToArray();
            if (firstSearch)
            {
                // Built from the offsets collected by the binary buffer flushes and the matching
                // scan numbers, so the main search can look spectra up by scan number.
                run.MsmsData = new MsmsData(apl1, apl2, indLocations, ins);
            }
            if (msmsData != null)
                msmsData.Dispose();

            // The results file records how many spectra went to the multiplet, isotope-cluster and
            // single-peak files.
            string resultsFile = peakList.basePath + MsLib.Filenames.Suffix.Res;
            run.Results = new Results(resultsFile, silaccount, isocount, peakcount);
            run.Results.Write();
            // A parameter file is written next to every list file, whether or not any spectrum
            // reached it.
            WriteSearchEngineParams(param.GetSearchEngineParams(firstSearch, mqpar), multiAplNames, isoAplNames, peakAplNames, param.Labels, mqpar.msmsParams,
                firstSearch, param.firstSearchTol, mqpar.numberOfCandidatesMsms);
        }

        /// <summary>
        /// Derives a raw file's layer base path: the folder named after the raw file, then "p0",
        /// then the raw file's name. For example, "data/run1.raw" gives "data/run1/p0/run1".
        /// </summary>
        public static string LayerBase(string rawFile)
        {
            string folder = Path.GetFileNameWithoutExtension(rawFile);
            return Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(rawFile), folder), "p0"), folder);
        }

        #region CopyCombinedParameters

        /// <summary>
        /// Copies the unlabelled parameter file for every fragmentation type and mass analyzer
        /// pair.
        /// </summary>
        private static void CopyCombinedParametersNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase)
        {
            foreach (FragmentationType type in FragmentationType.AllTypes)
            {
                foreach (MsmsMassAnalyzer ma in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    CopyCombinedParamsNoLabel(rawFileList, andromedaAllSpectraBase, type.Name, ma.Name);
                }
            }
        }

        /// <summary>
        /// Copies the iso and per-label parameter files for every fragmentation type and mass
        /// analyzer pair.
        /// </summary>
        private static void CopyCombinedParametersLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase, int multiplicity)
        {
            foreach (FragmentationType type in FragmentationType.AllTypes)
            {
                foreach (MsmsMassAnalyzer ma in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    CopyCombinedParamsLabel(rawFileList, andromedaAllSpectraBase, multiplicity, type.Name, ma.Name);
                }
            }
        }

        #endregion

        #region WriteCombinedFiles

        /// <summary>
        /// Merges every raw file's full-scan list into chunks named outPath plus a chunk number
        /// plus the Apl suffix, all sharing the full-scan parameter file.
        /// </summary>
        private static CombinedAplWriteData WriteCombinedFilesAif(IEnumerable<string> names, string baseName, long maxSize)
        {
            string outPath = baseName + MsLib.Filenames.Suffix.FullUnderscore;
            string aparFile = baseName + MsLib.Filenames.Suffix.FullApar;
            List<string> inFiles = names.Select(name => LayerBase(name) + MsLib.Filenames.Suffix.FullApl).ToList();
            return new CombinedAplWriteData(outPath, aparFile, inFiles, maxSize);
        }

        /// <summary>
        /// Replaces the group's full-scan parameter file with the first one found among the raw
        /// files. The old target is deleted first because File.Copy without overwrite throws when
        /// the target exists; if no raw file has one, no file is left.
        /// </summary>
        private static void CopyCombinedParamsAif(IEnumerable<string> rawFileList, string andromedaAllSpectraBase)
        {
            string apar = andromedaAllSpectraBase + MsLib.Filenames.Suffix.FullApar;
            if (File.Exists(apar))
            {
                File.Delete(apar);
            }
            foreach (string rawFileName in rawFileList)
            {
                string input = LayerBase(rawFileName) + MsLib.Filenames.Suffix.FullApar;
                if (!File.Exists(input))
                    continue;
                File.Copy(input, apar);
                return;
            }
        }

        /// <summary>
        /// For one type and analyzer pair, merges each raw file's state-0, iso and peak lists into
        /// a single series, so in unlabelled groups all three categories share the iso parameter
        /// file. With two raw files this gives six input paths.
        /// </summary>
        private static CombinedAplWriteData WriteCombinedFilesNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase, long maxSize, string fragName, string maName)
        {
            string append = MsLib.Filenames.Suffix.Dot + fragName + MsLib.Filenames.Suffix.Dot + maName;
            string isoUnderscore = andromedaAllSpectraBase + append + MsLib.Filenames.Suffix.IsoUnderscore;
            string apar = andromedaAllSpectraBase + append + MsLib.Filenames.Suffix.IsoApar;
            var inFiles = new List<string>();
            foreach (string rawFileName in rawFileList)
            {
                foreach (string apl in new[] { MsLib.Filenames.Suffix.Sil0Apl, MsLib.Filenames.Suffix.IsoApl, MsLib.Filenames.Suffix.PeakApl })
                {
                    inFiles.Add(LayerBase(rawFileName) + append + apl);
                }
            }
            return new CombinedAplWriteData(isoUnderscore, apar, inFiles, maxSize);
        }

        /// <summary>
        /// Copies the first existing per-file iso parameter file for this type and analyzer pair to
        /// the group's base name, deleting any old target so File.Copy can succeed.
        /// </summary>
        private static void CopyCombinedParamsNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            string fragName, string maName)
        {
            string ending = MsLib.Filenames.Suffix.Dot + fragName + MsLib.Filenames.Suffix.Dot + maName + MsLib.Filenames.Suffix.IsoApar;
            string apar = andromedaAllSpectraBase + ending;
            if (File.Exists(apar))
            {
                File.Delete(apar);
            }
            foreach (string rawFileName in rawFileList)
            {
                string input = LayerBase(rawFileName) + ending;
                if (!File.Exists(input))
                    continue;
                File.Copy(input, apar);
                return;
            }
        }

        /// <summary>
        /// Replaces each item's input list with only its existing, non-empty files and drops items
        /// left with none, so no empty chunk series or index entries are created for them.
        /// </summary>
        private static IList<CombinedAplWriteData> Filter(IEnumerable<CombinedAplWriteData> data)
        {
            var filtered = new List<CombinedAplWriteData>();
            foreach (CombinedAplWriteData d in data)
            {
                d.inFiles = FilterInFiles(d.inFiles);
                if (d.inFiles.Count > 0)
                    filtered.Add(d);
            }
            return filtered;
        }

        /// <summary>
        /// Each item writes into its own dictionary, so the threads share no dictionary; the
        /// results are gathered into one after Start returns. Add throws if two items register the
        /// same chunk path.
        /// </summary>
        internal static Dictionary<string, string> WriteCombinedFiles(IList<CombinedAplWriteData> data, int nthreads)
        {
            data = Filter(data);
            var allAplFiles1 = new Dictionary<string, string>[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                allAplFiles1[i] = new Dictionary<string, string>();
            }
            var distributor = new ThreadDistributor(nthreads, data.Count,
                index => WriteAplFiles(data[index], allAplFiles1[index]));
            distributor.Start();
            var allAplFiles = new Dictionary<string, string>();
            for (int i = 0; i < data.Count; i++)
            {
                foreach (var kvp in allAplFiles1[i])
                {
                    allAplFiles.Add(kvp.Key, kvp.Value);
                }
            }
            return allAplFiles;
        }

        private static void WriteAplFiles(CombinedAplWriteData d, IDictionary<string, string> allAplFiles)
        {
            // m: the number of original .apl files
            int m = d.inFiles.Count;     
            // apl[i] reads from a content file         
            var apl = new AplReader[m];
            // content[i] stores one of the measurement data sets
            var content = new string[m][];
            // masses[i] holds the neutral mass of input i's current block; decimal.MaxValue marks
            // an exhausted input, so the minimum search never picks it while real data remain.
            var masses = new decimal[m];
            int masterInd = 0;
            // Chunk 0 is opened and registered before any input is read, so every item gets at
            // least one chunk entry.
            StreamWriter writer = GetWriter(d.outPath + masterInd + MsLib.Filenames.Suffix.Apl, allAplFiles, d.aparFile);
            // read initial data
            for (int i = 0; i < m; i++)
            {
                apl[i] = new AplReader(d.inFiles[i]);
                content[i] = apl[i].GetNextBlock();
                masses[i] = content[i] == null ? decimal.MaxValue : GetMass(content[i]);
            }
            while (true)
            {
                // Always writes the block with the smallest current mass. Because each input's
                // stream is consumed in its own order, the output is mass-ordered to the extent
                // the inputs are.
                int ind = ArrayUtils.MinInd(masses);
                if (masses[ind] == decimal.MaxValue)
                    // reached end of all original .apl files
                    break;
                decimal m2 = masses[ind];     // take that mass
                WriteBlock(content[ind], writer);                       // write it to combined .apl
                content[ind] = apl[ind].GetNextBlock();                 // already read next block from same .apl
                masses[ind] = content[ind] == null ? decimal.MaxValue : GetMass(content[ind]);
                // The size check follows each written block, so a chunk can exceed its limit by
                // one block. The limit comes from the mass just written, so chunks get smaller as
                // mass rises; a new chunk number is then opened and registered.
                if (writer.BaseStream.Length > GetMaxSize(d.maxSize, m2))
                {
                    writer.Close();
                    masterInd++;
                    writer = GetWriter(d.outPath + masterInd + MsLib.Filenames.Suffix.Apl, allAplFiles, d.aparFile);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// The decimal constructor values are 1.0 (10 with scale 1) and 0.00022 (22 with scale 5),
        /// so the limit is maxSize * (1.0 - 0.00022 * mass). For example, maxSize 52428800 at mass
        /// 1000 gives 0.78 * 52428800 = 40894464 bytes. At 4500 the formula reaches 0.01, which the
        /// first branch keeps for all higher masses; a negative mass from a negative charge gives a
        /// factor above 1.
        /// </summary>
        private static long GetMaxSize(long maxSize, decimal mass)
        {
            if (mass >= new decimal(4500))
                return (long) (0.01*maxSize);
            else
                return (long) ((new decimal(10, 0, 0, false, 1) - new decimal(22, 0, 0, false, 5)*mass)*maxSize);
        }

        /// <summary>
        /// Drops paths that do not exist or are zero bytes long, keeping the others in input order.
        /// </summary>
        private static IList<string> FilterInFiles(IEnumerable<string> inFiles)
        {
            var newInFiles = new List<string>();
            foreach (string inFile in inFiles)
            {
                if (!File.Exists(inFile))
                    continue;
                var info = new FileInfo(inFile);
                if (info.Length == 0)
                    continue;
                newInFiles.Add(inFile);
            }
            return newInFiles;
        }

        private static void WriteBlock(IEnumerable<string> s, TextWriter writer)
        {
            foreach (string line in s)
            {
                writer.WriteLine(line);
            }
        }

        /// <summary>
        /// Returns the neutral mass of one block, (mz - massProtonM) * charge, as soon as the first
        /// "charge" line is seen. The "mz" line must come before it, otherwise mz is still
        /// decimal.MaxValue. For example, mz 500.5 and charge "2+" give 2 * (500.5 - massProtonM).
        /// A block without a charge line throws.
        /// </summary>
        private static decimal GetMass(IEnumerable<string> s)
        {
            decimal mz = decimal.MaxValue;
            foreach (string line in s)
            {
                if (line.StartsWith("mz"))
                {
                    string sub = line.Substring(line.IndexOf('=') + 1).Trim();
                    mz = decimal.Parse(sub);
                }
                if (line.StartsWith("charge"))
                {
                    string sub = line.Substring(line.IndexOf('=') + 1).Trim();
                    int charge = ParseCharge(sub);
                    return (mz - Molecule.massProtonM) * charge;
                }
            }
            throw new Exception("Never get here");
        }

        /// <summary>
        /// Reads a charge with an optional trailing sign: "2+" gives 2, "3-" gives -3 and "2" gives
        /// 2. Anything that does not parse as an integer falls back to 2.
        /// </summary>
        private static int ParseCharge(string s)
        {
            int ch;
            int sl = 1;
            if (s.EndsWith("+"))
                s = s.Substring(0, s.Length - 1);
            if (s.EndsWith("-"))
            {
                s = s.Substring(0, s.Length - 1);
                sl = -1;
            }
            bool success = int.TryParse(s, out ch);
            if (!success)
                return 2;
            return sl*ch;
        }

        /// <summary>
        /// Registers the chunk path with its parameter file before creating it; Add throws on a
        /// repeated path.
        /// </summary>
        private static StreamWriter GetWriter(string aplFile, IDictionary<string, string> allAplFiles, string aparFile)
        {
            allAplFiles.Add(aplFile, aparFile);
            return new StreamWriter(aplFile);
        }

        /// <summary>
        /// For a labelled group and one type and analyzer pair, returns one item merging each raw
        /// file's iso and peak lists under the iso parameter file. It also returns one item per
        /// label state i merging the Sil i lists under the Sil i parameter file; multiplicity 2
        /// gives three items.
        /// </summary>
        private static IEnumerable<CombinedAplWriteData> WriteCombinedFilesLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            int multiplicity, long maxSize, string fragName, string maName)
        {
            string fragMaAppend = MsLib.Filenames.Suffix.Dot + fragName + MsLib.Filenames.Suffix.Dot + maName;
            string pattern = andromedaAllSpectraBase + fragMaAppend + MsLib.Filenames.Suffix.IsoApar;
            var silac = new string[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                string fi = fragMaAppend + MsLib.Filenames.Suffix.Sil + i + MsLib.Filenames.Suffix.Apar;
                silac[i] = andromedaAllSpectraBase + fi;
            }
            var iso = new List<string>();
            var sils = new List<string>[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                sils[i] = new List<string>();
            }
            foreach (string rawFileName in rawFileList)
            {
                string layerBase = LayerBase(rawFileName) + fragMaAppend;
                iso.Add(layerBase + MsLib.Filenames.Suffix.IsoApl);
                iso.Add(layerBase + MsLib.Filenames.Suffix.PeakApl);
                var sil = new string[multiplicity];
                for (int i = 0; i < multiplicity; i++)
                {
                    sil[i] = layerBase + MsLib.Filenames.Suffix.Sil + i + MsLib.Filenames.Suffix.Apl;
                    sils[i].Add(sil[i]);
                }
            }
            string isoUnderscore = andromedaAllSpectraBase + fragMaAppend + MsLib.Filenames.Suffix.IsoUnderscore;
            var list = new List<CombinedAplWriteData> { new CombinedAplWriteData(isoUnderscore, pattern, iso, maxSize) };
            for (int i = 0; i < multiplicity; i++)
            {
                string s = andromedaAllSpectraBase + fragMaAppend + MsLib.Filenames.Suffix.Sil + i + MsLib.Filenames.Suffix.Underscore;
                list.Add(new CombinedAplWriteData(s, silac[i], sils[i], maxSize));
            }
            return list.ToArray();
        }

        /// <summary>
        /// The first raw file that has an iso parameter file for this pair supplies both the
        /// group's iso parameter file and one parameter file per label state. Those per-state files
        /// must exist beside it, since File.Copy throws on a missing source. Old targets are
        /// deleted first so the copies succeed.
        /// </summary>
        private static void CopyCombinedParamsLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase, int multiplicity,
            string fragName, string maName)
        {
            string fragMaAppend = MsLib.Filenames.Suffix.Dot + fragName + MsLib.Filenames.Suffix.Dot + maName;
            string pattern = andromedaAllSpectraBase + fragMaAppend;
            string patternOut = pattern + MsLib.Filenames.Suffix.IsoApar;
            foreach (string rawFileName in rawFileList)
            {
                string layerBase = LayerBase(rawFileName) + fragMaAppend;
                string first = layerBase + MsLib.Filenames.Suffix.IsoApar;
                if (!File.Exists(first))
                    continue;
                if (File.Exists(patternOut))
                {
                    File.Delete(patternOut);
                }
                File.Copy(first, patternOut);
                for (int i = 0; i < multiplicity; i++)
                {
                    string s = MsLib.Filenames.Suffix.Sil + i + MsLib.Filenames.Suffix.Apar;
                    string i1 = layerBase + s;
                    string silacOut = pattern + s;
                    if (File.Exists(silacOut))
                    {
                        File.Delete(silacOut);
                    }
                    File.Copy(i1, silacOut);
                }
                return;
            }
        }

        #endregion

        #region GetNameMapping

        /// <summary>
        /// Groups raw files whose search-relevant settings match. The key joins enzymes, enzyme
        /// mode, missed cleavages, multiplicity, variable and additional modifications, labels,
        /// instrument name and the parameter group index, so files from different parameter groups
        /// never share a group. One group returns the key "" with indices 0 .. count-1; otherwise
        /// the keys are shortened by ReduceKeys.
        /// </summary>
        public static Dictionary<string, int[]> GetNameMapping(DorleRaParams mqpar)
        {
            var td = new Dictionary<string, List<int>>();
            int count = mqpar.FilePaths.Length;     
            for (int i = 0; i < count; i++)            
            {
                int ind = mqpar.ParamGroupIndices[i];
                GroupParams param = mqpar.GetGroupParamsForFile(i);
                string[] enzymes = param.enzymes;
                EnzymeMode mode = param.enzymeMode;
                int maxMissedCleavages = param.maxMissedCleavages;
                byte multiplicity = param.multiplicity;
                string[] varMod = param.variableModifications;
                bool cv = param.hasAdditionalVariableModifications;
                string[][] cvmod = param.additionalVariableModifications;
                string[][] cvprot = param.additionalVariableModificationProteins;
                string[][] labels = param.Labels;
                string instr = param.msInstrument.Name;
                string[] label = new string[labels.Length];
                for (int index = 0; index < label.Length; index++)
                {
                    // Each label state's labels are joined with "," so that the whole label set
                    // fits one key field.
                    label[index] = StringUtils.Concat(",", labels[index]);
                }
                string[] all = new[]
                {
                    StringUtils.Concat(",", enzymes), (mode).ToString(), (maxMissedCleavages).ToString(),
                    (multiplicity).ToString(), StringUtils.Concat(",", varMod) ?? "", (cv).ToString(),
                    StringUtils.Concat("\t", ",", cvmod) ?? "", StringUtils.Concat("\t", ",", cvprot) ?? "",
                    StringUtils.Concat(",", label) ?? "", instr, (ind).ToString()
                };
                // The separator must occur in no field, because ReduceKeys splits the key on it
                // and expects the same number of fields in every key.
                string s = StringUtils.Concat("§$%", all);
                if (!td.ContainsKey(s))
                    td.Add(s, new List<int>());
                td[s].Add(i);
            }
            if (td.Count == 1)
                return new Dictionary<string, int[]> {{"", ArrayUtils.ConsecutiveInts(0, count)}};
            td = ReduceKeys(td, "§$%");
            var d = new Dictionary<string, int[]>();
            foreach (KeyValuePair<string, List<int>> kvp in td)
            {
                d.Add(kvp.Key, kvp.Value.ToArray());
            }
            return d;
        }

        /// <summary>
        /// Shortens each key to only the fields that differ between keys, joined with "_". For
        /// example, keys that differ only in multiplicity ("1" vs "3") and group index ("0" vs "1")
        /// become "1_0" and "3_1". Keys stay distinct, since any field where two keys differ is
        /// kept.
        /// </summary>
        private static Dictionary<string, List<int>> ReduceKeys(IDictionary<string, List<int>> map, string sep)
        {
            string[] key = map.GetKeys();
            int nsubs = key.Length;
            var subkey = new string[nsubs][];
            // Get for each key the substrings.
            for (int i = 0; i < nsubs; i++)
            {
                subkey[i] = key[i].Split(new[] { sep }, StringSplitOptions.None);
            }
            // The field count of the first key is used for all keys, which holds as long as every
            // key split into the same number of fields.
            int klen = subkey[0].Length;
            var left = new List<int>();
            // Figure out which position is informative.
            for (int i = 0; i < klen; i++)
            {
                var all = new HashSet<string>();
                for (int j = 0; j < nsubs; j++)
                {
                    all.Add(subkey[j][i]);
                }
                if (all.Count > 1)
                    left.Add(i);
            }
            // left now stores the informative positions only. 
            int[] x = left.ToArray();
            // Regenerate the dictionary.
            var nd = new Dictionary<string, List<int>>();
            foreach (KeyValuePair<string, List<int>> kvp in map)
            {
                string s = kvp.Key;      // this is the long key
                string[] subs = s.Split(new[] { sep }, StringSplitOptions.None);
                // select only the useful subs
                string newKey = StringUtils.Concat("_", subs.SubArray(x));
                nd.Add(newKey, kvp.Value);
            }
            return nd;
        }

        #endregion
     
        #region PrepareMsms

        /// <summary>
        /// Writes every multiplet, iso and peak buffer to its matching writer, slot by slot.
        /// </summary>
        private static void FlushAplBuffers(StreamWriter[,] silacWriters, IList<StreamWriter> isoWriter, IList<StreamWriter> peakWriter,
            AplBuffer[,] silacBuffers, IList<AplBuffer> isoBuffer, IList<AplBuffer> peakBuffer)
        {
            int count = silacWriters.GetLength(0);
            for (int j = 0; j < count; j++)
            {
                for (int i = 0; i < silacWriters.GetLength(1); i++)
                {
                    silacBuffers[j, i].Flush(silacWriters[j, i]);
                }
                isoBuffer[j].Flush(isoWriter[j]);
                peakBuffer[j].Flush(peakWriter[j]);
            }
        }

        /// <summary>
        /// Loads one batch of spectra starting at order position i: 100 positions when reading from
        /// the raw file (first search), 2000 when reading stored spectra. The batch is sorted
        /// before reading.
        /// </summary>
        private static void FillCache(int i, IList<SortKeyMass> o, bool readCentroids, IDictionary<int, MsmsSpectrum> specCache,
            MsmsData msmsData, RawFileLayer rawFile)
        {
            if (msmsData == null)
            {
                var subset = o.SubArray(i, Math.Min(i + 100, o.Count));
                Array.Sort(subset);
                Fill(subset, specCache, readCentroids, rawFile);
            }
            else
            {
                var subset = o.SubArray(i, Math.Min(i + 2000, o.Count));
                Array.Sort(subset);
                FillMsmsData(subset, specCache, msmsData, rawFile);
            }
        }

        private static void FillMsmsData(IEnumerable<SortKeyMass> subset, IDictionary<int, MsmsSpectrum> specCache, MsmsData msmsData,
            RawFileLayer rawFile)
        {
            FillCacheNoStream(subset, specCache, msmsData, rawFile);
        }

        /// <summary>
        /// Looks each batch entry up by scan number in the stored data and sorts its masses. A
        /// missing spectrum is cached as null so the caller can skip it, and indices already cached
        /// (charge 2 and 3 duplicates) are read once.
        /// </summary>
        private static void FillCacheNoStream(IEnumerable<SortKeyMass> subset, IDictionary<int, MsmsSpectrum> specCache, MsmsData msmsData, RawFileLayer rawFile)
        {
            foreach (SortKeyMass s in subset)
            {
                if (specCache.ContainsKey(s.Ind))
                    continue;
                int sn = rawFile.Ms2ScanNumbers[s.Ind];
                MsmsSpectrum spec = msmsData.GetSpectrumFromScanNumber(sn);
                if (spec == null)
                {
                    specCache.Add(s.Ind, null);
                    continue;
                }
                spec.SortMasses();
                specCache.Add(s.Ind, spec);
            }
        }


        /// <summary>
        /// Reads the stored spectra sequentially from the start and keeps those whose scan number
        /// occurs in the batch. One spectrum object is shared by every MS2 index that maps to that
        /// scan number.
        /// </summary>
        private static void FillCacheStream(IEnumerable<SortKeyMass> subset, IDictionary<int, MsmsSpectrum> specCache, MsmsData msmsData, RawFileLayer rawFile)
        {
            var inds = GetInds(subset, rawFile.Ms2ScanNumbers);
            if (!msmsData.IsInitialized())
            {
                msmsData.ReadIndex();
            }
            msmsData.InitReader();
            for (int i = 0; i < msmsData.Count; i++)
            {
                MsmsSpectrum spectrum = msmsData.Next();
                int sn = msmsData.ScanNumbers[i];
                if (!inds.ContainsKey(sn))
                    continue;
                spectrum.SortMasses();
                List<int> ii = inds[sn];
                foreach (int ind in ii)
                {
                    if (specCache.ContainsKey(ind))
                        continue;
                    specCache.Add(ind, spectrum);
                }
            }
        }

        /// <summary>
        /// Maps scan number to the MS2 indices in the batch that use it; an index that appears
        /// twice in the batch is listed twice, and callers skip the repeat with ContainsKey.
        /// </summary>
        private static Dictionary<int, List<int>> GetInds(IEnumerable<SortKeyMass> subset, IList<int> sns)
        {
            var d = new Dictionary<int, List<int>>();
            foreach (var s in subset)
            {
                int sn = sns[s.Ind];
                if (!d.ContainsKey(sn))
                {
                    d.Add(sn, new List<int>());
                }
                d[sn].Add(s.Ind);
            }
            return d;
        }

        /// <summary>
        /// Reads each batch entry's MS2 spectrum from the raw file, profile or centroid as
        /// requested, and sorts its masses.
        /// </summary>
        private static void Fill(IEnumerable<SortKeyMass> subset, IDictionary<int, MsmsSpectrum> specCache, bool readCentroids, RawFileLayer rawFile)
        {
            foreach (SortKeyMass s in subset)
            {
                if (specCache.ContainsKey(s.Ind))
                    continue;
                var spec = new MsmsSpectrum(rawFile.GetMs2Spectrum(s.Ind, readCentroids));
                spec.SortMasses();
                specCache.Add(s.Ind, spec);
            }
        }

        /// <summary>
        /// Recalibrates each fragment on cloned arrays, so the input spectrum is left unchanged.
        /// The singly charged mass is turned back into the observed m/z using the peak's charge
        /// (treated as at least 1), then corrected for scan, m/z and intensity dependence. The
        /// result is converted back to a singly charged mass, and all three arrays are re-sorted by
        /// mass. For example, mass 1001 at charge 2 becomes m/z (1001 - massProton)/2 + massProton
        /// before correction.
        /// </summary>
        internal static MsmsSpectrum Recalibrate(MsmsSpectrum s, RawFileLayer rawFile, PeakListLayer peakList, int ms1Ind,
            double timeDependentCal, bool isPpm)
        {
            double[] masses = (double[])s.masses.Clone();
            float[] intens = (float[])s.intensities.Clone();
            int[] charges = (int[])s.charges.Clone();
            int index;
            for (index = 0; index < masses.Length; index++)
            {
                int charge = Math.Max(1, charges[index]);
                double mzCorr = charge > 1
                    ? (masses[index] - Molecule.massProton) / charge + Molecule.massProton
                    : masses[index];
                if (isPpm)
                {
                    // In ppm the shift scales with m/z: 5 ppm at m/z 501 subtracts about 0.0025;
                    // in Da the value is subtracted as it is.
                    mzCorr -= mzCorr * timeDependentCal * 1e-6;
                }
                else            // Da
                {
                    mzCorr -= timeDependentCal;
                }

                // Take out m/z dependence

                double mzCorr2 = mzCorr * (1 + Utils.Num.NumUtil.RelativeCorrectionSpline(mzCorr, peakList.mzDependentCalibration,
                    (int)rawFile.GetMs1MassRangeIndex(ms1Ind), isPpm));

                // Take out intensity dependence
                double z = 1.0 / Math.Log(intens[index]);
                // In Da the factor 1 - cal/mz2 times mz2 equals mz2 - cal, so both branches apply
                // a shift in their own unit.
                mzCorr2 *= 1 - (isPpm ? 1e-6 * peakList.intensDependentCalibration.Get(z) : (peakList.intensDependentCalibration.Get(z) / mzCorr2));
                masses[index] = (mzCorr2 - Molecule.massProton) * charge + Molecule.massProton;
            }
            // The corrections can change the mass order, so the arrays are reordered together to
            // stay aligned.
            int[] inds = ArrayUtils.Order(masses);
            masses = masses.SubArray(inds);
            intens = intens.SubArray(inds);
            charges = charges.SubArray(inds);
            return new MsmsSpectrum(masses, intens, charges, s.massAnalyzer, s.fragType);
        }

        /// <summary>
        /// Routes a spectrum by what the peak list knows of its scan. A multiplet goes to the
        /// label-state writer given by info[1]; otherwise a scan with an isotope cluster goes to
        /// the iso writer; every other scan goes to the peak writer. The matching count is
        /// incremented, and the precursor field of the header is written as 0.
        /// </summary>
        private static void ProcessApl(MsmsSpectrum spectrum, string filename, int scanNumber, AplBuffer[,] silacWriters, IList<AplBuffer> isoWriter, IList<AplBuffer> peakWriter,
            IPeakListLayer peakList, ref int silacCount, ref int isoCount, ref int peakCount, int fileIndex, double mz, int charge, FragmentationTypeEnum fragmentation)
        {
            string header = "RawFile: " + filename + " Index: " + scanNumber + " Precursor: " + 0;
            int[] info = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (info != null)
            {
                int group = info[1];
                AplParser.WriteBlock(silacWriters[fileIndex, group], mz, fragmentation, charge, header + " _multi_", spectrum);
                silacCount++;
            }
            else
            {
                int isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                if (isotopeIndex != -1)
                {
                    AplParser.WriteBlock(isoWriter[fileIndex], mz, fragmentation, charge, header + " _iso_", spectrum);
                    isoCount++;
                }
                else
                {
                    AplParser.WriteBlock(peakWriter[fileIndex], mz, fragmentation, charge, header + " _peak_", spectrum);
                    peakCount++;
                }
            }
        }

        /// <summary>
        /// Builds one sort key per MS2 scan from its precursor m/z and charge as resolved by GetMz.
        /// When the charge is unknown, two keys are built for charge 2 and charge 3; for m/z 500.5
        /// their masses are 2*(500.5 - massProton) and 3*(500.5 - massProton). Keys are ordered by
        /// SortKeyMass's own comparison.
        /// </summary>
        private static SortKeyMass[] GetOrder(RawFileLayer rawFile, PeakListLayer peakList, bool recalibrate)
        {
            var sortKeys = new List<SortKeyMass>();
            for (int i = 0; i < rawFile.Ms2Count; i++)
            {
                int scanNumber = rawFile.Ms2ScanNumbers[i];
                double parentMz = rawFile.GetMs2ParentMz(i);
                FragmentationTypeEnum fragT = rawFile.GetMs2FragmentationType(i);
                if (double.IsNaN(parentMz) || parentMz < 1)
                    parentMz = 1;                   // as else the precursor could not be removed. Usually in FT/FT-CID scans precusor mz is not annotated.
                int charge;
                double mz = GetMz(scanNumber, parentMz, new PeakListFullScan(peakList), out charge, recalibrate);
                // GetMz reports -1 when the precursor matched only a single peak or nothing, which
                // is how the unknown-charge case arises.
                if (charge <= 0)
                {
                    // Then I didn't really know the charge, so put in two instances for 2+ and 3+.
                    sortKeys.Add(new SortKeyMass { Mz = mz, Mass = 2 * (mz - Molecule.massProton), Charge = 2, FragType = fragT, Ind = i });
                    sortKeys.Add(new SortKeyMass { Mz = mz, Mass = 3 * (mz - Molecule.massProton), Charge = 3, FragType = fragT, Ind = i });
                }
                else
                {
                    sortKeys.Add(new SortKeyMass {Mz = mz, Mass = charge*(mz - Molecule.massProton), Charge = charge, FragType = fragT, Ind = i});
                }
            }
            var ar = sortKeys.ToArray();
            Array.Sort(ar);
            return ar;
        }

        /// <summary>
        /// Resolves a precursor m/z and charge from the peak list, trying the multiplet first, then
        /// the isotope cluster, then a single peak. Multiplet and cluster masses are converted to
        /// m/z as mass/charge + massProton; mass 998.99 at charge 2 gives 499.495 + massProton. A
        /// single peak, or the passed simpleMz when no peak is linked, comes back with charge -1.
        /// </summary>
        public static double GetMz(int scanNumber, double simpleMz, PeakListLayer peakList, out int charge)
        {
            int[] multipletData = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (multipletData != null)
            {
                int mpi = multipletData[0];
                int silacGroupInd = multipletData[1];
                charge = peakList.GetMultipletCharge(mpi);
                return peakList.GetMultipletMass(mpi, silacGroupInd)/charge + Molecule.massProton;
            }
            int isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (isotopeIndex != -1)
            {
                IsotopeCluster cluster = peakList.GetIsotopeCluster(isotopeIndex);
                charge = cluster.Charge;
                return peakList.GetMassEstimate(new[] { isotopeIndex}, new[] {cluster.IsotopePatternStart}, new double[1])/charge + Molecule.massProton;
            }
            int peakInd = peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
            charge = -1;
            double mz = peakInd != -1 ? peakList.GetMz(peakInd, peakList.Intensities[peakInd]) : simpleMz;
            return mz;
        }

        /// <summary>
        /// Same resolution order as the overload above, working through the interface; GetOrder
        /// uses this one.
        /// </summary>
        public static double GetMz(int scanNumber, double simpleMz, IPeakListLayer peakList, out int charge, bool recalibrate)
        {
            int[] multipletData = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (multipletData != null)
            {
                int mpi = multipletData[0];
                int silacGroupInd = multipletData[1];
                charge = peakList.GetMultipletCharge(mpi);
                return peakList.GetMultipletMass(mpi, silacGroupInd) / charge + Molecule.massProton;
            }
            int isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (isotopeIndex != -1)
            {
                IsotopeCluster cluster = peakList.GetIsotopeCluster(isotopeIndex);
                charge = cluster.Charge;
                return peakList.GetMassEstimate(new[] { isotopeIndex }, new[] { cluster.IsotopePatternStart }, new double[1]) / charge + Molecule.massProton;
            }
            int peakInd = peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
            charge = -1;
            return peakInd != -1 ? peakList.GetMz(peakInd, peakList.Intensities[peakInd]) : simpleMz;
        }

        /// <summary>
        /// Various types of filtering spectra possible: 
        /// Deisotoping, 
        /// filtering from intensity-ranking.
        /// </summary>
        public static MsmsSpectrum ProcessMsmsSpectrum(SortKeyMass sortKey, FragmentSpectrumSettings ftd, MsmsSpectrum inputSpectrum, 
            MsInstrument.CentroidApproach centroidApproach, SignalType signalType, int count, int pointsForCentroid,
            bool useCentroidsMsms, string massAnalyzer, string fragType)
        {
            // The settings for this spectrum come from its sort key and analyzer settings.
            // Precursor removal applies only to HCD spectra, and the peak limit is count times the
            // analyzer's Topx, so a Topx of 0 or less disables the top-X step. Steps run in order:
            // monotony fix, optional centroiding, optional deisotoping, optional precursor
            // removal, top-X.
            int charge = sortKey.Charge;
            double mz = sortKey.Mz;
            bool rmpk = sortKey.FragType == FragmentationTypeEnum.hcd;
            int topX = count * ftd.Topx;
            bool deisotope = ftd.Deisotope;
            double deisotopeTolerance = ftd.DeisotopeTolerance;
            bool deisotopeToleranceInPpm = ftd.DeisotopeToleranceInPpm;
            double matchTolerance = ftd.MatchTolerance;
            bool matchToleranceInPpm = ftd.MatchToleranceInPpm;

            double[] masses = inputSpectrum.masses;
            float[] intens = inputSpectrum.intensities;
            EnsureMonotony(ref masses, ref intens);
            var toStart = new Spectrum(masses, intens);
            ObdaLio.Features.Ms1CentroidList cs;
            // Profile spectra are centroided first so that deisotoping and top-X work on peaks
            // rather than profile points.
            if (signalType == SignalType.Profile && !useCentroidsMsms)
            {
                cs = PeakDetection.DetectPeaks(centroidApproach, masses, intens);
                toStart = new Spectrum(cs.mzCentroid, cs.PeakIntensity);
            }
            MsmsSpectrum filtered = deisotope
                ? Deisotope(toStart, deisotopeTolerance, deisotopeToleranceInPpm, charge, massAnalyzer, fragType) 
                : new MsmsSpectrum(toStart);
            if (rmpk)
            {
                filtered = RemovePrecursor(filtered, matchTolerance, matchToleranceInPpm, charge, mz);
            }
            if (topX > 0)
            {
                filtered = filtered.TopX(topX, 100);
            }
            return filtered;
        }

        /// <summary>
        /// Makes the masses strictly increasing by first dropping exact repeats, then cutting both
        /// arrays at the first mass not greater than its predecessor. For example, [100, 100, 101,
        /// 99, 102] becomes [100, 101, 99, 102] and then [100, 101].
        /// </summary>
        private static void EnsureMonotony(ref double[] masses, ref float[] intensities)
        {
            FilterEqualMasses(ref masses, ref intensities);
            int index = GetProblematicIndex(masses);
            if (index == -1)
                return;
            Array.Resize(ref masses, index);
            Array.Resize(ref intensities, index);
            return;
        }

        private static void FilterEqualMasses(ref double[] masses, ref float[] intensities)
        {
            var inds = new List<int>();
            for (int i = 1; i < masses.Length; i++)
            {
                // Only the later element of an equal pair is marked, so the first occurrence and
                // its intensity are kept.
                if (masses[i] == masses[i-1])
                    inds.Add(i);
            }
            if (inds.Count > 0)
            {
                int[] comp = ArrayUtils.Complement(inds, masses.Length);
                masses = masses.SubArray(comp);
                intensities = intensities.SubArray(comp);
            }
        }

        private static int GetProblematicIndex(IList<double> masses)
        {
            for (int i = 1; i < masses.Count; i++)
            {
                if (masses[i] <= (masses[i-1]))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Replaces isotope clusters by one peak each, at its singly charged mass with the summed
        /// intensity. Peaks in no cluster keep their mass with charge -1, and clusters whose charge
        /// exceeds a known parent charge are dropped. The result is sorted and near-equal masses
        /// are merged. For example, a charge-2 cluster at m/z 500.5 becomes (500.5 - massProton)*2
        /// + massProton.
        /// </summary>
        private static MsmsSpectrum Deisotope(Spectrum s, double tolerance, bool inPpm, int parentCharge, string massAnalyzer, string fragType)
        {
            var sdi = new SpectrumDeIsotoping();
            byte[] charges;
            var errors = new float[s.masses.Length];
            for (int i = 0; i < errors.Length; i++)
            {
                // Tolerances become absolute per peak: 10 ppm at m/z 500 gives 0.005.
                errors[i] = (float) (inPpm ? tolerance*s.masses[i]*1e-6 : tolerance);
            }
            List<int[]> clusters = sdi.FindIsotopeClusters(1, 5, 0.6, 1.2, out charges, s.masses, errors, s.intensities);
            var singles = GetSingletons(clusters, s.masses.Length);
            int[] starts = CalcStartInds(s, clusters, charges);
            float[] intens;
            double[] masses = GetClusterMassesAndIntensities(s, out intens, clusters, starts, charges);
            var newM = new List<double>();
            var newI = new List<float>();
            var newC = new List<int>();
            foreach (int i in singles)
            {
                newM.Add(s.masses[i]);
                newI.Add(s.intensities[i]);
                newC.Add(-1);
            }
            for (int i = 0; i < clusters.Count; i++)
            {
                if (parentCharge > 0 && charges[i] > parentCharge)
                    continue;
                double m = (masses[i] - Molecule.massProton)*charges[i] + Molecule.massProton;
                newM.Add(m);
                newI.Add(intens[i]);
                newC.Add(charges[i]);
            }
            int[] order = ArrayUtils.Order(newM);
            double[] newMs = newM.SubArray(order);
            float[] newIs = newI.SubArray(order);
            int[] newCs = newC.SubArray(order);
            RemoveRedundancies(ref newMs, ref newIs, ref newCs, tolerance, inPpm);
            return new MsmsSpectrum(newMs, newIs, newCs, massAnalyzer, fragType);
        }

        /// <summary>
        /// For each cluster, fits an average isotope pattern for the cluster's estimated neutral
        /// mass to the cluster intensities and keeps the fitted start offset; the fit score is not
        /// used.
        /// </summary>
        private static int[] CalcStartInds(Spectrum s, IList<int[]> clusters, IList<byte> clusterCh)
        {
            var startInds = new int[clusterCh.Count];
            for (int i = 0; i < clusters.Count; i++)
            {
                int[] cluster = clusters[i];
                var intens = new double[cluster.Length];
                for (int j = 0; j < intens.Length; j++)
                {
                    intens[j] = s.intensities[cluster[j]];
                }
                double mass = clusterCh[i]*(s.masses[cluster[0]] - Molecule.massProton);
                double[][] avgPatt = MolUtil.GetAverageIsotopePattern(mass, true);
                double score;
                // Fit average pattern to the intensity pattern, starting from beginning of intens.
                int findStart = NumUtils.Fit(avgPatt[1], intens, out score);
                startInds[i] = findStart;
            }
            return startInds;
        }

        /// <summary>
        /// Returns, in ascending order, the peak indices that belong to no cluster.
        /// </summary>
        private static IEnumerable<int> GetSingletons(IEnumerable<int[]> clusters, int length)
        {
            var taken = new HashSet<int>();
            foreach (int[] cluster in clusters)
            {
                foreach (int ind in cluster)
                {
                    taken.Add(ind);
                }
            }
            var mi = new List<int>();
            for (int i = 0; i < length; i++)
            {
                if (taken.Contains(i))
                    continue;
                mi.Add(i);
            }
            IEnumerable<int> singles = mi.ToArray();           // determine those that are singletons.
            return singles;
        }

        /// <summary>
        /// Each cluster's m/z is estimated from its full isotope pattern using the fitted start,
        /// and its intensity is the sum over all its peaks.
        /// </summary>
        private static double[] GetClusterMassesAndIntensities(Spectrum s, out float[] intens, IList<int[]> clusters, 
            IList<int> startInds, IList<byte> clusterCh)
        {
            var masses = new double[clusters.Count];
            intens = new float[masses.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = MolUtil.GetFullIsotopePatternMzEstimate(s, clusters[i], startInds[i], clusterCh[i]);
                intens[i] = ArrayUtils.Sum(s.intensities.SubArray(clusters[i]));
            }
            return masses;
        }

        /// <summary>
        /// Expects masses sorted ascending. Each peak is compared with the last merged peak, so a
        /// chain of close masses merges into one. For example, 1000.000 (intensity 10) and 1000.002
        /// (intensity 30) within tolerance give (10000 + 30000.06) / 40 = 1000.0015 with intensity
        /// 40.
        /// </summary>
        private static void RemoveRedundancies(ref double[] newM, ref float[] newI, ref int[] newC, double tolerance, bool inPpm)
        {
            if (newM.Length == 0)
                return;
            var nm = new List<double>();
            var ni = new List<float>();
            var ch = new List<int>();
            nm.Add(newM[0]);
            ni.Add(newI[0]);
            ch.Add(newC[0]);
            for (int i = 1; i < newM.Length; i++)
            {
                if (MolUtil.MassMatch(nm[nm.Count - 1], newM[i], tolerance, inPpm))
                {
                    // Combine them! Mass is the intensity-weighted average, intensity is the sum.
                    nm[nm.Count - 1] = (nm[nm.Count - 1]*ni[ni.Count - 1] + newM[i]*newI[i])/(ni[ni.Count - 1] + newI[i]);
                    ni[ni.Count - 1] = ni[ni.Count - 1] + newI[i];
                    // JoinCharge receives the already summed intensity as i1, compared with the
                    // new peak's own intensity.
                    ch[ch.Count - 1] = JoinCharge(ch[ch.Count - 1], ni[ni.Count - 1], newC[i], newI[i]);
                }
                else
                {
                    nm.Add(newM[i]);
                    ni.Add(newI[i]);
                    ch.Add(newC[i]);
                }
            }
            newM = nm.ToArray();
            newI = ni.ToArray();
            newC = ch.ToArray();
        }

        /// <summary>
        /// A negative charge means unknown. Two unknowns stay -1 and two known charges keep the
        /// stronger side's charge. When only one is known, the known charge wins only if its side
        /// is stronger, otherwise the result is 1; for example c1 = -1 with i1 40 and c2 = 2 with
        /// i2 30 gives 1.
        /// </summary>
        private static int JoinCharge(int c1, float i1, int c2, float i2)
        {
            if (c1 < 0 && c2 < 0)
                return -1;
            if (c1 < 0)
                return i1 > i2 ? 1 : c2;
            if (c2 < 0)
                return i1 > i2 ? c1 : 1;
            return i1 > i2 ? c1 : c2;
        }

        /// <summary>
        /// Remove precursor peaks.
        /// </summary>
        private static MsmsSpectrum RemovePrecursor(MsmsSpectrum spectrum, double tolerance, bool inPpm, int parentCharge, double mz)
        {
            // A ppm tolerance is turned into Da at the precursor m/z: 20 ppm at m/z 500 gives
            // 0.01.
            double tol = inPpm ? tolerance * mz * 1e-6 : tolerance;
            var inds = new HashSet<int>();
            // Checks the precursor m/z shifted by ch * massH / parentCharge for ch from
            // -parentCharge to parentCharge + 1. For charge 2 that is six positions, from mz -
            // massH to mz + 1.5*massH in steps of massH/2. A peak matched more than once is
            // removed once.
            for (int ch = -parentCharge; ch <= parentCharge + 1; ch++)
            {
                double mass = mz + (ch * Molecule.massH) / parentCharge;
                int ind = spectrum.GetMatchInd(mass, tol);
                if (ind >= 0 && !inds.Contains(ind))
                    inds.Add(ind);
            }
            return spectrum.RemoveAt(inds);
        }

        #endregion

        #region Write search engine params

        /// <summary>
        /// Writes one parameter file per list file, visiting slots in the same type-major order
        /// PrepareMsms used to name them. Each file gets its own clone of the base parameters: peak
        /// and iso files receive the label set as label modifications, and each label-state file
        /// receives that state's labels as fixed modifications. labels therefore needs at least
        /// multiplicity entries.
        /// </summary>
        public static void WriteSearchEngineParams(AndromedaParams sp, string[,] multiAplNames, string[] isoAplName,
            string[] peakAplName, string[][] labels, Dictionary<string, FragmentSpectrumSettings> msmsParams,
            bool firstSearch, double firstSearchTol, int numberOfCandidates)
        {
            if (firstSearch)
            {
                // The first search uses a widened copy of the fragment settings; the caller's
                // dictionary is left as it is.
                msmsParams = AdjustForFirstSearch(msmsParams, firstSearchTol);
            }
            int counter = 0;
            for (int fi = FragmentationType.AllTypes.Length, mi = MsmsMassAnalyzer.AllMassAnalyzers.Length, index = 0;
                index < fi; index++)
            {
                FragmentationType type = FragmentationType.AllTypes[index];
                for (int m = 0; m < mi; m++)
                {
                    string mName = MsmsMassAnalyzer.AllMassAnalyzers[m].Name;
                    FragmentSpectrumSettings ftd = msmsParams[mName];
                    WriteSearchEngineParams(peakAplName[counter], labels, new string [0], (AndromedaParams)sp.Clone(), type, ftd, firstSearch, firstSearchTol, numberOfCandidates);
                    WriteSearchEngineParams(isoAplName[counter], labels, new string [0], (AndromedaParams)sp.Clone(), type, ftd, firstSearch, firstSearchTol, numberOfCandidates);
                    for (int mult = 0; mult < multiAplNames.GetLength(1); mult++)
                    {
                        WriteSearchEngineParams(multiAplNames[counter, mult], null, labels[mult], (AndromedaParams)sp.Clone(), type, ftd, firstSearch, firstSearchTol, numberOfCandidates);
                    }
                    counter++;
                }
            }
        }

        /// <summary>
        /// Clones each analyzer's settings and raises only ppm match tolerances to at least
        /// firstSearchTol; for example, 10 ppm with firstSearchTol 20 becomes 20. Da tolerances
        /// stay unchanged.
        /// </summary>
        private static Dictionary<string, FragmentSpectrumSettings> AdjustForFirstSearch(IDictionary<string, FragmentSpectrumSettings> msmsParams, double firstSearchTol)
        {
            var nd = new Dictionary<string, FragmentSpectrumSettings>();
            string[] keys = msmsParams.GetKeys();
            foreach (string key in keys)
            {
                FragmentSpectrumSettings value = msmsParams[key];
                var newValue = (FragmentSpectrumSettings) value.Clone();
                if (newValue.MatchToleranceInPpm)
                {
                    newValue.MatchTolerance = Math.Max(newValue.MatchTolerance, firstSearchTol);
                }
                nd.Add(key, newValue);
            }
            return nd;
        }

        private static void WriteSearchEngineParams(string aplName, string[][] labelModifications, IEnumerable<string> labels1, 
            AndromedaParams sep, FragmentationType ftype, FragmentSpectrumSettings ftd, bool firstSearch, double firstSearchTol, int numberOfCandidates)
        {
            // Label-state files add their labels as fixed modifications; peak and iso files pass
            // an empty list here.
            foreach (string s in labels1)
            {
                sep.AddFixedModification(s);
            }
            // Null keeps whatever label modifications the cloned base parameters already carry.
            if (labelModifications != null)
                sep.LabelModifications = labelModifications;
            sep.NumberOfCandidates = numberOfCandidates;
            sep.SetFromFragmentationType(ftd, ftype);
            // In the first search the peptide mass tolerance is replaced by the first-search
            // tolerance and MaxCombinations is set to 100.
            if (firstSearch)
            {
                sep.PeptideMassTol = firstSearchTol;
                sep.MaxCombinations = 100;
            }
            // The parameter file path is the list file path minus its last four characters, plus
            // the Apar suffix.
            sep.Write(aplName.Substring(0, aplName.Length - 4) + MsLib.Filenames.Suffix.Apar);
        }
        #endregion
    }
}
