/*
 * Prepares and checks a search run described by a parameter file, with one static task per
 * workflow step. Most public tasks re-read the parameter file with DorleRaParams.Read, so they
 * share no in-memory state. Instead they pass results through the combined folder and through
 * per-run files on disk. Configure clears stale per-run identification files, writes combined
 * settings merged over every input file, and then writes protein-set files under "ps". The filter
 * tasks open a run's positive layer, filter identifications according to the run type, and dispose
 * the layer. TestFile checks that a raw file opens and holds spectra.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MsLib;
using ObdaLio.Data;
using MsLib.Search;
using MsLib.Decoy;
using MsLib.Data.Protein;
using System.Windows.Forms;
using ObdaLio.Features;
using BaseLib.Util;
using BaseLib.Mol;
using BaseLib.Data;
using Utils;
using MsLib.Raw;
using MsLib.Util;
using System.Threading;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Basic
{
    public static class DorleRaTasks
    {
        #region InitWorkflow

        /// <summary>
        /// Validates the search folder named in the parameters and ensures the combined folder
        /// exists. The method then blocks the calling thread for half a second before returning.
        /// </summary>
        public static void InitWorkflow(string combinedFolder, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            AndromedaAnalysis.CheckSearchFolder(mqpar.GetSearchFolder());
            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }
            Thread.Sleep(500);
        }

        #endregion

        #region Configure

        /// <summary>
        /// The combined folder is created before ConfigureCombinedData writes file info into it.
        /// Old per-run outputs are deleted before the new combined settings and protein set are
        /// written. WriteProteinSet reads the parameter file again from the path instead of reusing
        /// mqpar.
        /// </summary>
        public static void Configure(string mqparFile, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }
            RemoveOldFiles(mqpar.FilePaths);
            ConfigureCombinedData(combinedFolder, mqpar);
            WriteProteinSet(mqparFile, combinedFolder);
        }

        /// <summary>
        /// Builds a ProteinSet in the "ps" subfolder of the combined folder. Parse rules and
        /// taxonomy ids are looked up per FASTA file, and the contaminant path and rule come from
        /// FileUtils. The decoy strategy comes from the decoy mode and the special amino acids. The
        /// short index, statistics and duplicates files are then written in that order.
        /// </summary>
        private static void WriteProteinSet(string mqparFile, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            string psFolder = combinedFolder + "\\ps";
            if (!Directory.Exists(psFolder))
            {
                Directory.CreateDirectory(psFolder);
            }
            string[] fastaFiles = mqpar.fastaFiles;
            string[] parseRules = Tables.GetParseRules(fastaFiles);
            string[] taxIds = Tables.GetTaxonomyIds(fastaFiles);
            string contaminantsFilePath = FileUtils.GetContaminantFilePath();
            string contaminantParseRule = FileUtils.GetContaminantParseRule();
            DecoyStrategy decoyStrategy = ProteinSet.GetDecoyStrategy(mqpar.DecoyMode, mqpar.specialAas);
            var proteinSet = new ProteinSet(psFolder, fastaFiles, parseRules,
                taxIds, contaminantsFilePath, contaminantParseRule, decoyStrategy, mqpar.includeContamiants, mqpar.equalIl);
            proteinSet.WriteShortIndex();
            proteinSet.WriteStatistics();
            proteinSet.WriteDuplicates();
        }
        /// <summary>
        /// Returns true as soon as any file's group is QuantificationOnly, and false when there are
        /// no files. GetAllAas computes the same flag while it merges the other settings.
        /// </summary>
        public static bool CheckHasQuantificationOnlyFiles(DorleRaParams mqpar)
        {
            bool hasQuantificationOnly = false;
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++)
            {
                GroupParams gparam = mqpar.GetGroupParamsForFile(fileIndex);

                if (gparam.lcmsRunType == LcmsRunType.QuantificationOnly)
                {
                    hasQuantificationOnly = true;
                    break;
                }
            }
            return hasQuantificationOnly;
        }

        /// <summary>
        /// Merges per-group settings across all files into a CombinedData object and writes its
        /// file info last. If the path check throws, nothing is written, even though the properties
        /// were already set.
        /// </summary>
        private static void ConfigureCombinedData(string combinedFolder, DorleRaParams mqpar)
        {
            CombinedData data = new CombinedData(combinedFolder, false);
            bool hasAif;
            bool hasMsms;
            bool hasQuantificationOnly;
            int totalMaxCharge;
            string[] allVarMods;
            Byte[] allMultipicities;

            data.AllAas = GetAllAas(out hasAif, out hasMsms, out totalMaxCharge, out allVarMods, out hasQuantificationOnly, out allMultipicities, mqpar);
            data.TotalMaxCharge = totalMaxCharge;
            data.HasAif = hasAif;
            data.HasMsms = hasMsms;
            data.HasQuantificationOnly = hasQuantificationOnly;
            data.AllVarMods = allVarMods;
            data.AllMultiplicities = allMultipicities;

            int maxMissedCleavages;
            EquatableArray<string>[] allEnzymes = GetAllEnzymes(out maxMissedCleavages, mqpar);

            data.AllEnzymes = allEnzymes;
            data.MaxMissedCleavages = maxMissedCleavages;

            // Restricted modifications are stored by their Index in a set, so a modification
            // listed twice is kept once.
            HashSet<ushort> restrictQuantificationMods = new HashSet<ushort>();
            Modification[] restrictMods = Tables.ToModifications(mqpar.restrictMods);
            for (int i = 0; i < restrictMods.Length; i++)
            {
                Modification restrictMod = restrictMods[i];
                restrictQuantificationMods.Add(restrictMod.Index);
            }
            data.RestrictQuantificationMods = restrictQuantificationMods;
            
            // Any "labelFree" file from an earlier configuration in the combined folder is
            // removed.
            if (File.Exists(combinedFolder + "\\labelFree"))
            {
                File.Delete(combinedFolder + "\\labelFree");
            }

            foreach (string filePath in mqpar.FilePaths)
            {
                // The limit applies to the base path that MsUtil.CalcBasePathPos derives from each
                // raw file. The error is shown in a dialog before it is thrown.
                if ((MsUtil.CalcBasePathPos(filePath).Length > 250))
                {
                    Exception e = new Exception("Your fully qualified path is too long.");
                    System.Windows.Forms.MessageBox.Show(e.ToString());
                    throw e;
                }
            }

            data.WriteFileInfo();
        }

        /// <summary>
        /// Loops over files, not groups, so a group shared by several files is visited more than
        /// once; the sets absorb the repeats. totalMaxCharge is the largest maxCharge, for example
        /// 7 for groups with 4 and 7, and it stays 0 when there are no files. Each run-type flag
        /// becomes true if at least one file has that type.
        /// </summary>
        private static char[] GetAllAas(out bool hasAif, out bool hasMsms, out int totalMaxCharge, out string[] allVarMods, out bool hasQuantificationOnlyFiles, out Byte[] allMultiplicities, DorleRaParams mqpar)
        {
            hasAif = false;
            hasMsms = false;
            totalMaxCharge = 0;
            HashSet<char> x = new HashSet<char>();
            HashSet<string> allVarMods1 = new HashSet<string>();
            HashSet<byte> allMultiplicities1 = new HashSet<Byte>();
            hasQuantificationOnlyFiles = false;
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++)
            {
                GroupParams gparam = mqpar.GetGroupParamsForFile(fileIndex);
                if (gparam.maxCharge > totalMaxCharge)
                {
                    totalMaxCharge = gparam.maxCharge;
                }
                allMultiplicities1.Add(gparam.multiplicity);
                if (gparam.lcmsRunType == LcmsRunType.AllIonFragmentation)
                {
                    hasAif = true;
                }
                if (gparam.lcmsRunType == LcmsRunType.Standard)
                {
                    hasMsms = true;
                }
                if (gparam.lcmsRunType == LcmsRunType.QuantificationOnly)
                {
                    hasQuantificationOnlyFiles = true;
                }

                AminoAcid[] s = gparam.GetAllAas();
                // Letters not yet seen are collected and then added, so the set holds each
                // amino-acid letter once.
                List<char> ss = (s.Select(aa => aa.Letter)).Where(delegate(char c) { return !x.Contains(c); }).ToList(); ;
                foreach (char c in ss) { x.Add(c);}


                string[] variableModifications = gparam.variableModifications;
                IEnumerable<string> rr = variableModifications.Where(delegate (string variableModification) { return !allVarMods1.Contains(variableModification); });
                foreach (string variableModification in rr)
                {
                    allVarMods1.Add(variableModification);
                }
            }
            // Sorting makes the three output arrays independent of file order.
            var allAas = ArrayUtils.ToArray(x);
            Array.Sort(allAas);
            allVarMods = ArrayUtils.ToArray(allVarMods1);
            Array.Sort(allVarMods);
            allMultiplicities = ArrayUtils.ToArray(allMultiplicities1);
            Array.Sort(allMultiplicities);
            return allAas;
        }

        /// <summary>
        /// Collects the distinct enzyme lists of groups whose mode is not Unspecific, using
        /// EquatableArray so that equal lists count once. maxMissedCleavages is the maximum over
        /// all files, including files with unspecific digestion. The returned array is not sorted.
        /// </summary>
        private static EquatableArray<string>[] GetAllEnzymes(out int maxMissedCleavages, DorleRaParams mqpar)
        {
            var allEnzymes = new HashSet<EquatableArray<string>>();
            maxMissedCleavages = 0;
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++)
            {
                GroupParams gparam = mqpar.GetGroupParamsForFile(fileIndex);
                if(gparam.enzymeMode != EnzymeMode.Unspecific)
                {
                    allEnzymes.Add(new EquatableArray<string>(gparam.enzymes));
                }
                
                if (gparam.maxMissedCleavages > maxMissedCleavages)
                {
                    maxMissedCleavages = gparam.maxMissedCleavages;
                }
            }
            
            return ArrayUtils.ToArray(allEnzymes);
        }

        #endregion

        #region FilterIdentifications

        public static void FilterIdentifications(string mqparFile, int fileIndex)
        {
            // Waits 100 ms times fileIndex mod 10, for example 300 ms for file 23. Tasks with
            // neighbouring indices therefore start up to 900 ms apart.
            Thread.Sleep(100 * (fileIndex % 10));
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer runLayer = run.GetPosLayer();
            PeakListLayer plob = runLayer.PeakListLayer;
            // Mass filtering runs only if the group requests it and the peak list is recalibrated.
            // Reporter-ion runs never use it.
            bool doMassFiltering = groupParams.doMassFiltering && plob.IsRecalibrated;
            if(groupParams.lcmsRunType == LcmsRunType.ReporterIon)
            {
                doMassFiltering = false;
            }
            // Filters are applied in this order: multiplet, then isotope, then peak
            // identifications.
            runLayer.FilterMultiIdentifications(doMassFiltering, mqpar.filterAacounts, groupParams);
            runLayer.FilterIsotopeIdentifications(doMassFiltering, groupParams);
            runLayer.FilterPeakIdentifications(groupParams);

            runLayer.Dispose();
        }

        /// <summary>
        /// Only AllIonFragmentation runs are filtered. For other run types the layer is just opened
        /// and disposed.
        /// </summary>
        public static void FilterIdentificationsAif(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer runLayer = run.GetPosLayer();
            if (groupParams.lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                PeakListLayer plob = runLayer.PeakListLayer;
                bool doMassFiltering = groupParams.doMassFiltering && plob.IsRecalibrated;
                runLayer.FilterMultiIdentificationsAif(doMassFiltering);
                runLayer.FilterIsotopeIdentificationsAif(doMassFiltering);
            }
            runLayer.Dispose();
        }

        public static void FilterIdentificationsSp(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer runLayer = run.GetPosLayer();
            // Only standard MS/MS runs are filtered here.
            if (groupParams.lcmsRunType == LcmsRunType.Standard)
            {
                PeakListLayer plob = runLayer.PeakListLayer;
                bool doMassFiltering = groupParams.doMassFiltering && plob.IsRecalibrated;
                // Mass filtering here has the same condition as in FilterIdentifications, without
                // the reporter-ion exception.
                runLayer.FilterMultiIdentificationsSp(doMassFiltering, mqpar.GetGroupParamsForFile(fileIndex), mqpar.filterAacounts);
            }
            runLayer.Dispose();
        }        

        #endregion

        #region RemoveOldFiles

        /// <summary>
        /// Deletes earlier outputs for each raw file by delegating to the single-file overload.
        /// </summary>
        private static void RemoveOldFiles(IEnumerable<string> rawFiles)
        {
            foreach (string rawFile in rawFiles)
            {
                RemoveOldFiles(rawFile);
            }
        }

        /// <summary>
        /// Names each file from the run layer's base path plus a suffix. These are the dependency,
        /// requant, identification, FRF identification and Sp identification files, selected by
        /// query type where the suffix takes one.
        /// </summary>
        private static void RemoveOldFiles(string rawFile)
        {
            Run run = new Run(rawFile);
            RunLayer runLayer = run.GetPosLayer();
            string basePath = runLayer.BasePath;

            FileUtils.DeleteFile(basePath + Filenames.Suffix.Dep(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + Filenames.Suffix.Dep(QueryType.Isotope));

            FileUtils.DeleteFile(basePath + Filenames.Suffix.Requant);

            FileUtils.DeleteFile(basePath + Filenames.Suffix.Iden(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + Filenames.Suffix.Iden(QueryType.Isotope));
            FileUtils.DeleteFile(basePath + Filenames.Suffix.Iden(QueryType.Peak));

            FileUtils.DeleteFile(basePath + Filenames.Suffix.IdenFrf(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + Filenames.Suffix.IdenFrf(QueryType.Isotope));

            FileUtils.DeleteFile(basePath + Filenames.Suffix.IdenSp);
            runLayer.Dispose();
        }

        #endregion
        
        #region TestFile

        /// <summary>
        /// taskIndex selects the raw file from the parameter file's list. This length check uses
        /// the raw path itself, unlike ConfigureCombinedData, which checks the derived base path.
        /// </summary>
        public static void TestFile(int taskIndex, string mqparFile)
        {
            Thread.Sleep(500);
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            
            string rawFile = mqpar.FilePaths[taskIndex];
            if ((rawFile.Length > 250))
            {
                throw new Exception("Your fully qualified path of raw file is too long. Please shorten the file- or directory name.");
            }

            // In debug builds any exception from TestFile1 propagates unwrapped.
            if (BuildType.debug)
            {
                TestFile1(rawFile);
                return;
            }
            try
            {
                TestFile1(rawFile);
            }
            catch (Exception ex)
            {
                // Any failure is reported as a possibly corrupt file, with the original exception
                // kept as the inner exception. The message is shown in a dialog and then thrown.
                Exception ex1 = new Exception("The file '" + rawFile + "' appears to be corrupt. Try to open it with vendor software.", ex);
                System.Windows.Forms.MessageBox.Show(ex1.ToString());
                throw ex1;
            }
        }

        /// <summary>
        /// Opens the raw file's positive layer and rejects it when its MS1 and MS2 counts add up to
        /// zero.
        /// </summary>
        private static void TestFile1(string rawFilePath)
        {
            RawFileLayer rf = RawFileUtil.CreateRawFile(rawFilePath).GetPosLayer();
            if (rf.Ms1Count + rf.Ms2Count == 0)
            {
                Exception e = new Exception("The file '" + rawFilePath + "' contains no spectra. Please exclude it from the analysis.");
                System.Windows.Forms.MessageBox.Show(e.ToString());
                throw e;
            }
            rf.Dispose();
        }

        public static void FinishTestFile(string mqparFile)
        {
        }
        
        /// <summary>
        /// Walks the scan numbers after ms1Scannumber one at a time until a scan has no MS2 index
        /// (-1). The value -1 for ms2Scan or stopIndex turns that limit off. For example, with
        /// ms1Scannumber 100 and ms2Scan 103, scans 101 and 102 are skipped and checking starts at
        /// 103. stop is set only when stopIndex is reached.
        /// </summary>
        private static void TestMs2Scans(int ms1Scannumber, int ms2Scan, ICollection<int> excludedIds, int stopIndex, TextWriter logWriter, RawFileLayer rf, out bool stop)
        {
            stop = false;
            int count = 1;            
            int ms2Index;
            while ((ms2Index = rf.GetMs2IndexFromScanNumber(ms1Scannumber + count)) != -1)
            {
                int msNum = ms1Scannumber + count;
                
                if (ms2Scan != -1 && msNum < ms2Scan)
                {
                    count++;
                    continue;                    
                }
                if (stopIndex != -1 && msNum >= stopIndex)
                {
                    logWriter.WriteLine("stop " + msNum +"\tmsms\t" + ms2Index);
                    stop = true;
                    return;
                }
                if (excludedIds.Contains(msNum))
                {
                    logWriter.WriteLine("skip " + msNum + "\tmsms\t" + ms2Index);
                    count++;
                    continue;
                }
                // The log line is flushed before the spectrum is read. The last logged scan is
                // then on disk even if reading or checking it throws.
                logWriter.WriteLine(msNum + "\tmsms\t" + ms2Index);
                logWriter.Flush();
                Spectrum ms2Scan1 = rf.GetMs2Spectrum(ms2Index, false);
                // Masses are in ascending order when their sort order is the identity, such as
                // [0,1,2]. Masses [1,3,2] give [0,2,1] and fail at i = 1.
                int[] order = ArrayUtils.Order(ms2Scan1.masses);
                for(int i = 0; i < ms2Scan1.Count; i++)
                {
                    if(order[i] != i)
                    {
                        // The message shows the order entries around the first mismatch: entries 0
                        // and 1 when i is 0, otherwise the three entries from i-1.
                        throw new Exception(string.Format("Masses not in correct order: {0} != [{1}]", i, StringUtils.Concat(", ", ArrayUtils.SubArray(order, i==0 ? 0 : i-1, i==0 ? 2:3))));
                    }
                }
                count++;                
            }
        }
        #endregion
    }
}
