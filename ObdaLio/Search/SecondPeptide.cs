/*
 * Gathers MS/MS spectra that may hold a second peptide and writes them out for another search. For
 * each raw file, it takes multiplets that have no identification. It finds the MS2 scans inside
 * their isolation window and retention-time span, and removes the peaks already explained by a
 * peptide identified in that scan. The remaining spectra go into one .apl file per fragmentation
 * type, mass analyzer and label state, each with a matching .apar parameter file. The combined
 * step reads these per-file outputs by name, so every method must build the same "." + frag + "."
 * + analyzer + ".secpep.sil" + index + ".apl/.apar" pattern.
 */
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Filenames;
using MsLib.Fragment;
using MsLib.Raw;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObdaLio.Search;
using BaseLib.Num;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Search {
    public static class SecondPeptide {
        /// <summary>
        /// Copies one parameter set per name group first, then builds and runs the combined writes.
        /// It finishes by saving the returned dictionary as tab-separated key/value lines in
        /// "secpepFiles" inside the andromeda folder.
        /// </summary>
        public static void SecpepWriteCombinedFiles(string combinedFolder, string mqparFile, int nthreads) {
            string andromedaFolder = Path.Combine(combinedFolder, "andromeda");
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);

            foreach (KeyValuePair<string, int[]> kvp in nameMapping) {
                string baseName = Path.Combine(andromedaFolder, MsLib.Filenames.Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(kvp.Key)));
                int[] indices = kvp.Value;
                string[] names = ArrayUtils.SubArray(mqpar.FilePaths, indices);
                // Each index array must be non-empty. The multiplicity of the group's first file
                // sets how many label-state files (sil0 to sil{n-1}) are expected for every file
                // in that group.
                byte multiplicity = mqpar.GetGroupParamsForFile(indices[0]).multiplicity;
                WriteCombinedParameters(names, baseName, multiplicity);
            }

            Dictionary<string, string> secpepDic = WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);

            // Keys and values go into parallel lists in the dictionary's enumeration order, so
            // each written line pairs a key with its own value.
            List<string> keyList = new List<string>();
            List<string> valueList = new List<string>();
            foreach(string key in secpepDic.Keys) {
                keyList.Add(key);
                valueList.Add(secpepDic[key]);
            }

            string secpepFilesPath = Path.Combine(andromedaFolder, "secpepFiles");
            StreamWriter sw = new StreamWriter(secpepFilesPath);
            for (int i = 0; i < keyList.Count; i++) {
                sw.WriteLine(keyList[i] + "\t" + valueList[i]);
            }
            sw.Close();
        }

        /// <summary>
        /// Builds one CombinedAplWriteData job per group, fragmentation type, analyzer and label
        /// index. It hands all the jobs to MsmsFileWriting, which runs them with nthreads, and
        /// passes back that call's dictionary.
        /// </summary>
        private static Dictionary<string, string> WriteCombinedFiles(Dictionary<string, int[]> nameMapping, string andromedaFolder, DorleRaParams mqpar, int nthreads) {
            List<CombinedAplWriteData> combined = new List<CombinedAplWriteData>();

            foreach (KeyValuePair<string, int[]> kvp in nameMapping) {
                string baseName = Path.Combine(andromedaFolder, MsLib.Filenames.Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(kvp.Key)));
                int[] indices = kvp.Value;
                string[] names = ArrayUtils.SubArray(mqpar.FilePaths, indices);
                byte multiplicity = mqpar.GetGroupParamsForFile(indices[0]).multiplicity;
                combined.AddRange(WriteCombinedFiles(names, baseName, multiplicity));
            }
            return MsmsFileWriting.WriteCombinedFiles(combined, nthreads);
        }

        /// <summary>
        /// Replaces the last four characters, the ".apl" extension, with the Res suffix. For
        /// example, "x.CID.FTMS.secpep.sil0.apl" becomes "x.CID.FTMS.secpep.sil0" plus that suffix.
        /// Names shorter than four characters make Substring throw.
        /// </summary>
        public static string[] ToResFiles(string[] aplFiles) {
            string[] ans = new string[aplFiles.Length];
            for (int i = 0; i < ans.Length; i++) {
                ans[i] = aplFiles[i].Substring(0, aplFiles[i].Length - 4) + MsLib.Filenames.Suffix.Res;
            }
            return ans;
        }

        /// <summary>
        /// With a temp folder, the raw file is copied and its base folder is moved into the temp
        /// folder before processing. The folder is moved back afterwards, so the .apl and .apar
        /// outputs written there end up in the original base folder. The temp index file and the
        /// raw copy are then deleted.
        /// </summary>
        public static void AssembleSecondPeptideMsms(int fileIndex, string mqparFile) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            string fileName = mqpar.RawFilePath(fileIndex);

            if (mqpar.HasTempFolder()) {
                string oldBaseFolder = mqpar.BaseFolder(fileIndex);
                string newFileName = mqpar.TempRawFilePath(fileIndex);
                string newBaseFolder = mqpar.TempBaseFolder(fileIndex);

                File.Copy(fileName, newFileName, true);
                FileUtils.MoveFolderOld(oldBaseFolder, newBaseFolder);
                AssembleSecondPeptideMsmsImpl(newFileName, mqparFile, fileIndex);
                FileUtils.MoveFolderOld(newBaseFolder, oldBaseFolder);
                if (File.Exists(mqpar.TempIndexFilePath(fileIndex))) {
                    File.Delete(mqpar.TempIndexFilePath(fileIndex));
                }
                File.Delete(newFileName);
            } else {
                AssembleSecondPeptideMsmsImpl(fileName, mqparFile, fileIndex);
            }
        }

        private static void AssembleSecondPeptideMsmsImpl(string fileName, string mqparFile, int fileIndex) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams group = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(fileName);
            RunLayer runLayer = run.GetPosLayer();

            // Only standard LC-MS runs are processed; other run types get no second-peptide files
            // at all.
            if (group.lcmsRunType != LcmsRunType.Standard) {
                return;
            }

            ProteinSet proteinSet = mqpar.GetProteinSet();
            Dictionary<string, FragmentSpectrumSettings> msmsParams = mqpar.msmsParams;
            RawFileLayer rawFileLayer = runLayer.RawFileLayer;
            PeakListLayer peakLayer = runLayer.PeakListLayer;
            MsmsData msmsData = runLayer.MsmsData;

            // The largest MS2 isolation width in the file is used for every precursor, centred on
            // its m/z.
            double isolationWidth = rawFileLayer.GetMaxMs2IsolationWidth();


            // Opens one writer per fragmentation type, analyzer and label index, so every file
            // exists even if it stays empty. The rows of multiAplNames follow the same nested loop
            // order that WriteSearchEngineParams uses later, so its running count lines up with
            // them. Dictionary keys are fragName + analyzerName, which is matched later by
            // spectrum.fragType + spectrum.massAnalyzer.
            Dictionary<string, StreamWriter[]> files = new Dictionary<string, StreamWriter[]>();
            string basePath = runLayer.BasePath;
            FragmentationType[] fragTypes = FragmentationType.AllTypes;
            MsmsMassAnalyzer[] massAnalyzers = MsmsMassAnalyzer.AllMassAnalyzers;

            string[,] multiAplNames = new string[fragTypes.Length * massAnalyzers.Length, group.multiplicity];
            int count = 0;
            foreach (FragmentationType fragType in fragTypes) {
                string fragName = fragType.Name;
                foreach (MsmsMassAnalyzer massAnalyzer in massAnalyzers) {
                    string analyzerName = massAnalyzer.Name;
                    StreamWriter[] sw = new StreamWriter[group.multiplicity];
                    for (int j = 0; j < sw.Length; j++) {
                        multiAplNames[count, j] = basePath + "." + fragName + "." + analyzerName + ".secpep.sil" + j + ".apl";
                        sw[j] = new StreamWriter(multiAplNames[count, j]);
                    }
                    files.Add(fragName + analyzerName, sw);
                    count++;
                }
            }

            // Records one entry per label state of each unidentified multiplet. For example, a
            // multiplet of mass 1000.0 with MassDiffs {0, 8.01} gives two entries, at 1000.0 and
            // 1008.01, both with the same multiplet index.
            List<int> silInds0 = new List<int>();
            List<int> silInds1 = new List<int>();
            List<double> massInds = new List<double>();
            for (int i = 0; i < peakLayer.MultipletCount; i++) {
                int[] msmsIds;
                if (runLayer.IsMultipletIdentified(i, out msmsIds, proteinSet)) {
                    continue;
                }
                Multiplet multiplet = peakLayer.GetMultiplet(i);
                double[] massDiffs = multiplet.MassDiffs;

                for (int j = 0; j < massDiffs.Length; j++) {
                    double mass = multiplet.Mass + massDiffs[j];
                    silInds0.Add(i);
                    silInds1.Add(j);
                    massInds.Add(mass);
                }
            }
            // The three parallel lists are reordered by the permutation from massInds, so index i
            // still refers to the same multiplet, label state and mass.
            int[] inds = ArrayUtils.Order(massInds);
            int[] silInd0s = ArrayUtils.SubArray(silInds0, inds);
            int[] silInd1s = ArrayUtils.SubArray(silInds1, inds);

            for (int i = 0; i < silInd0s.Length; i++) {

                // These MS/MS ids are already linked to the multiplet and are removed by Filter
                // below.
                int[] msmsIds = peakLayer.GetMsmsIdsForMultiplet(silInd0s[i]);
                Multiplet multiplet = peakLayer.GetMultiplet(silInd0s[i]);
                int[] silIds = multiplet.IsotopeClusterIndices;
                double[] massDiffs = multiplet.MassDiffs;
                IsotopeCluster isotopeCluster = peakLayer.GetIsotopeCluster(silIds[silInd1s[i]]);

                double mass = multiplet.Mass + massDiffs[silInd1s[i]];

                int charge = isotopeCluster.Charge;

                // Precursor m/z comes from neutral mass and charge. For example, mass 1000.0 at
                // charge 2 gives 500.0 + 1.00728 ≈ 501.007, and an isolation width of 2 then gives
                // a window from 500.007 to 502.007.
                double mz = mass / charge + Molecule.massProton;

                double minMz = mz - isolationWidth / 2;
                double maxMz = mz + isolationWidth / 2;
                float minRetTime = isotopeCluster.RetentionTimeMin;
                float maxRetTime = isotopeCluster.RetentionTimeMax;

                // Finds MS2 scans whose precursor lies in the m/z window and inside the isotope
                // cluster's retention-time span.
                List<Tuple<int, byte>> msmsInds = rawFileLayer.GetMs2InRectangle(minMz, maxMz, minRetTime, maxRetTime);
                msmsInds = Filter(msmsInds, msmsIds);

                foreach (Tuple<int, byte> x in msmsInds) {
                    // Scans with more than one precursor are skipped, so each written spectrum has
                    // a single precursor.
                    int precursors = rawFileLayer.GetPrecursorCount(x.Item1);
                    if (precursors > 1) {
                        continue;
                    }
                    int scanNumber = rawFileLayer.Ms2ScanNumbers[x.Item1];

                    FragmentationTypeEnum fragmentType = rawFileLayer.GetMs2FragmentationType(x.Item1);
                    // The title records raw file, scan number and multiplet index, which links a
                    // later hit back to this multiplet.
                    string title = "RawFile: " + runLayer.RawFileName + " Index: " + scanNumber + " Silind: " + silInd0s[i];
                    MsmsSpectrum spectrum =  GetSpectrum(scanNumber, msmsData, proteinSet, runLayer, charge, msmsParams);
                    if (spectrum == null) { continue; }
                    // The writer is picked by the spectrum's own fragmentation type and analyzer
                    // and by the label column. A combination not opened above would throw
                    // KeyNotFoundException.
                    StreamWriter sw = files[spectrum.fragType + spectrum.massAnalyzer][silInd1s[i]];
                    AplParser.WriteBlock(sw, mz, fragmentType, charge, title, spectrum);
                }
            }

            // All writers are closed before the run is disposed and before the parameter files are
            // written.
            foreach (StreamWriter sw in files.Values.SelectMany(w=>w)) {
                sw.Close();
            }

            run.DeepDispose();

            WriteSearchEngineParams(group.GetSearchEngineParams(false, mqpar), multiAplNames, group.Labels, FragmentationType.AllTypes, MsmsMassAnalyzer.AllMassAnalyzers, mqpar.msmsParams);
        }

        /// <summary>
        /// Walks fragmentation types and analyzers in the same nested order as the writer setup, so
        /// count selects the matching row of multiAplNames. Each label state gets a fresh clone, so
        /// one label's fixed modifications are not added to another label's parameters.
        /// </summary>
        private static void WriteSearchEngineParams(AndromedaParams msh, string[,] multiAplNames, IList<string[]> l, IEnumerable<FragmentationType> fragTypes, IEnumerable<MsmsMassAnalyzer> mas, IDictionary<string, FragmentSpectrumSettings> msmsParams) {
            int count = 0;
            foreach (FragmentationType fragType in fragTypes) {
                foreach (MsmsMassAnalyzer analyzer in mas) {
                    FragmentSpectrumSettings fsd = msmsParams[analyzer.Name];
                    for (int j = 0; j < multiAplNames.GetLength(1); j++) {
                        WriteSearchEngineParams(multiAplNames[count, j], l[j], (AndromedaParams)msh.Clone(), fragType, fsd);
                    }
                    count++;
                }
            }
        }

        /// <summary>
        /// Each label becomes a fixed modification. Topx is raised to at least 20, so 12 becomes 20
        /// and 30 stays 30. The .apar file goes next to the .apl, with the last four characters of
        /// its name replaced.
        /// </summary>
        private static void WriteSearchEngineParams(string aplName, IEnumerable<string> labels, AndromedaParams msh, FragmentationType ftype, FragmentSpectrumSettings ftd) {
            foreach (string labelName in labels) {
                msh.AddFixedModification(labelName);
            }
            msh.SetFromFragmentationType(ftd, ftype);
            msh.Topx = Math.Max(msh.Topx, 20);
            msh.Write(aplName.Substring(0, aplName.Length - 4) + ".apar");
        }

        /// <summary>
        /// Returns null when the scan has no spectrum. For an identified scan, it computes the
        /// theoretical fragment masses of that peptide at the multiplet's charge. It keeps only
        /// peaks whose nearest theoretical mass fails fsd.MassMatch, so the leftover signal can
        /// come from a second peptide. Unidentified scans come back with all peaks.
        /// </summary>
        private static MsmsSpectrum GetSpectrum(int scanNumber, MsmsData msmsData, ProteinSet proteinSet, RunLayer run, int charge, IDictionary<string, FragmentSpectrumSettings> msmsParams) {
            MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
            if (spectrum == null) { return null; }
            double[] masses = spectrum.masses;
            float[] intensities = spectrum.intensities;
            int[] chargesLocal = spectrum.charges;

            FragmentSpectrumSettings fsd = msmsParams[spectrum.massAnalyzer];
            FragmentationType fragmentType = FragmentationType.FromName(spectrum.fragType);

            string sequence;
            PeptideModificationState mods;
            ushort[] fixedMods;
            if (run.IsIdentified(scanNumber, out sequence, out mods, out fixedMods, proteinSet)) {
                PeakAnnotation[] annotations;
                int[] charges;
                Dictionary<char, ushort> fixedModDict = Modification.ToDictionary(Tables.FromIndices(fixedMods));
                PeptideModificationState fixedModState = PeptideModificationState.FillFixedModifications(sequence, fixedModDict);



                double[] theoMasses = fragmentType.GetQueryMasses(sequence, fixedModState, mods, charge, out annotations, out charges, true, true, true, true, true, true, new double[0], new char[0], null, null);
                // Sorted so that ClosestIndex can search for the nearest theoretical mass of each
                // peak.
                Array.Sort(theoMasses);
                List<int> filteredPeaks = new List<int>();
                for (int i = 0; i < masses.Length; i++) {
                    int index = ArrayUtils.ClosestIndex(theoMasses, masses[i]);
                    bool match = fsd.MassMatch(masses[i], theoMasses[index]);
                    if (!match) {
                        filteredPeaks.Add(i);
                    }
                }
                // Masses, intensities and charges are cut with the same index list, so the three
                // arrays stay aligned.
                int[] indices = filteredPeaks.ToArray();
                masses = ArrayUtils.SubArray(masses, indices);
                intensities = ArrayUtils.SubArray(intensities, indices);
                chargesLocal = ArrayUtils.SubArray(chargesLocal, indices);
            }
            return new MsmsSpectrum(masses, intensities, chargesLocal, spectrum.massAnalyzer, spectrum.fragType);
        }

        /// <summary>
        /// Keeps tuples whose scan index is not in msmsIds. Array.BinarySearch needs msmsIds sorted
        /// in ascending order; if it is not, matches can be missed and kept.
        /// </summary>
        private static List<Tuple<int, byte>> Filter(IEnumerable<Tuple<int, byte>> msmsInds, int[] msmsIds) {
            List<Tuple<int, byte>> ans = new List<Tuple<int, byte>>();
            foreach (Tuple<int, byte> tuple in msmsInds) {
                if (Array.BinarySearch(msmsIds, tuple.Item1) < 0) {
                    ans.Add(tuple);
                }
            }
            return ans;
        }

        /// <summary>
        /// Creates jobs for every fragmentation type and analyzer, each with maxSize 52428800 bytes
        /// (50 MiB).
        /// </summary>
        private static IEnumerable<CombinedAplWriteData> WriteCombinedFiles(string[] names, string baseName, int dim0) {
            List<CombinedAplWriteData> ans = new List<CombinedAplWriteData>();
            foreach (FragmentationType fragType in FragmentationType.AllTypes) {
                foreach (MsmsMassAnalyzer analyzer in MsmsMassAnalyzer.AllMassAnalyzers) {
                    IEnumerable<CombinedAplWriteData> datas = WriteCombinedFiles(names, baseName, dim0, 52428800L, fragType.Name, analyzer.Name);
                    foreach (CombinedAplWriteData data in datas) {
                        ans.Add(data);
                    }
                }
            }
            return ans.ToArray();
        }

        internal static void WriteCombinedParameters(string[] names, string baseName, int dim0) {
            foreach (FragmentationType fragType in FragmentationType.AllTypes) {
                foreach (MsmsMassAnalyzer analyzer in MsmsMassAnalyzer.AllMassAnalyzers) {
                    WriteCombinedParameters(names, baseName, dim0, fragType.Name, analyzer.Name);
                }
            }
        }

        /// <summary>
        /// For label index i, lists[i] collects the sil i .apl file of every run in the group. That
        /// list is paired with the group's .apar path and an output prefix ending in "_". Runs are
        /// opened only to read BasePath and are disposed right away.
        /// </summary>
        private static IEnumerable<CombinedAplWriteData> WriteCombinedFiles(IEnumerable<string> names, string baseName, int dim0, long maxSize, string fragName, string maName) {
            string[] apls = new string[dim0];
            for (int i = 0; i < dim0; i++) {
                string fn = "." + fragName + "." + maName + ".secpep.sil" + i + ".apar";
                apls[i] = baseName + fn;
            }

            List<string>[] lists = new List<string>[dim0];
            for (int i = 0; i < dim0; i++) {
                lists[i] = new List<string>();
            }
            foreach (string name in names) {
                RunLayer run = new Run(name).GetPosLayer();
                string[] inputFiles = new string[dim0];
                for (int i = 0; i < inputFiles.GetLength(0); i++) {
                    inputFiles[i] = run.BasePath + "." + fragName + "." + maName + ".secpep.sil" + i + ".apl";
                    lists[i].Add(inputFiles[i]);
                }
                run.Dispose();
            }

            List<CombinedAplWriteData> ans = new List<CombinedAplWriteData>();
            for (int i = 0; i < dim0; i++) {
                string outputFile = baseName + "." + fragName + "." + maName + ".secpep.sil" + i + "_";
                ans.Add(new CombinedAplWriteData(outputFile, apls[i], lists[i], maxSize));
            }
            return ans.ToArray();
        }

        /// <summary>
        /// Copies the .apar set of the first run that has a sil0 file into the group's base name,
        /// overwriting existing copies. It then stops. If no run has one, nothing is copied.
        /// </summary>
        private static void WriteCombinedParameters(IEnumerable<string> names, string baseName, int dim0, string fragName, string maName) {
            foreach (string name in names) {
                RunLayer run = new Run(name).GetPosLayer();
                // Only sil0 is checked; the copies of the other label indices expect their files
                // to exist as well.
                if (File.Exists(run.BasePath + "." + fragName + "." + maName + ".secpep.sil0.apar")) {
                    string[] apars = new string[dim0];
                    for (int i = 0; i < dim0; i++) {
                        string fn = "." + fragName + "." + maName + ".secpep.sil" + i + ".apar";
                        apars[i] = baseName + fn;
                        if (File.Exists(apars[i])) {
                            File.Delete(apars[i]);
                        }
                        File.Copy(run.BasePath + fn, apars[i]);
                    }
                    run.Dispose();
                    break;
                }
                run.Dispose();
            }
        }
    }
}
