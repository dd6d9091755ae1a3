/*
 * Reads search-engine result files from a combined folder and either turns them into per-raw-file
 * identifications or writes per-raw-file recalibration tables. SplitResFiles reads the first line
 * of each result file and sorts it into a normal or a full-range (AIF) list. The Task methods each
 * take an index and call ResParser for slices index, index+F, index+2F and so on, where F is the
 * number of raw files. The Finish methods then merge the per-slice files named "_0" to "_N-1" into
 * one file per raw file. ReadResults and ReadResultsAif open one writer per raw file, buffer lines
 * in a shared cache, flush it in batches and close every writer at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib;
using MsLib.Filenames;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using ArrayUtils = BaseLib.Util.ArrayUtils;
using FileUtils = BaseLib.Util.FileUtils;
using StringUtils = BaseLib.Util.StringUtils;
using Util = MsLib.Util;

namespace ObdaLio.Search
{
    public static class ReadAndromedaResults
    {
        /// <summary>
        /// Recomputes the slice count N from the full-range result files, split into
        /// ResParser.nsplit parts, in the same way ReadSearchEngineResultsAifTask does. It then
        /// merges the multiplet and the isotope identification slices of the raw file at position
        /// index. Both methods get the same N only while the set of result files in the folder
        /// stays the same.
        /// </summary>
        public static void FinishSearchEngineResultsAif(String mqparFile, String combinedFolder, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
            String[][] parts = ArrayUtils.Split(fullRange, ResParser.nsplit);
            var N = parts.Length;

            var file = mqpar.FilePaths[index];
            CollectFilesAif(file, Util.QueryType.Multiplet, N);
            CollectFilesAif(file, Util.QueryType.Isotope, N);
        }

        /// <summary>
        /// Same as the AIF variant, but it counts slices from the normal result files and also
        /// merges the Peak query type.
        /// </summary>
        public static void FinishSearchEngineResultsNormal(String mqparFile, String combinedFolder, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
            String[][] parts = ArrayUtils.Split(normal, ResParser.nsplit);
            var N = parts.Length;

            var file = mqpar.FilePaths[index];
            CollectFiles(file, Util.QueryType.Multiplet, N);
            CollectFiles(file, Util.QueryType.Isotope, N);
            CollectFiles(file, Util.QueryType.Peak, N);
        }

        /// <summary>
        /// The slice count here comes from the second-peptide apl files, which
        /// SecondPeptide.ToResFiles maps to result-file names. Only one merged identification file
        /// is produced per raw file.
        /// </summary>
        public static void FinishSearchEngineResultsSp(String mqparFile, String combinedFolder, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            List<String> aplFiles, parFiles;
            AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);
            String[] arr = SecondPeptide.ToResFiles(aplFiles.ToArray());
            String[][] parts = ArrayUtils.Split(arr, ResParser.nsplit);
            var N = parts.Length;

            var file = mqpar.FilePaths[index];
            CollectFilesSp(file, N);
        }

        /// <summary>
        /// Reads slice "_0" as the base, merges each later slice into it, and writes the result
        /// under the name without a suffix. For example, with nfiles 3 it reads X_0, X_1 and X_2
        /// and writes X. With nfiles 0 or 1 only X_0 is read.
        /// </summary>
        private static void CollectFilesSp(String rawFile, int nfiles)
        {
            String tmpDir = MsUtil.CalcBasePathPos(rawFile);
            String searchresFile = tmpDir + Suffix.IdenSp;
            String file = searchresFile + '_' + 0;
            var main = new IdentificationsSp(file);
            main.Read();
            // Each slice file is deleted as soon as it is in memory, so the merged data exists
            // only in main until the final write.
            File.Delete(file);
            for (int i = 1; i < nfiles; i++)
            {
                file = searchresFile + '_' + i;
                var frac = new IdentificationsSp(file);
                frac.Read();
                main.Merge(frac);
                File.Delete(file);
            }

            // The path is reassigned so that Write targets the unsuffixed name and not slice "_0".
            main.FilePath = searchresFile;
            main.Write();
        }

        private static void CollectFiles(String rawFile, Util.QueryType type, int nfiles)
        {
            String tmpDir = MsUtil.CalcBasePathPos(rawFile);
            String searchresFile = tmpDir + Suffix.Iden(type);
            String file = searchresFile + '_' + 0;
            // A missing first slice fails here with the file name, before any slice is read or
            // deleted.
            if (!File.Exists(file)) throw new FileNotFoundException("File not found", file);
            var main = new Identifications(file);
            main.Read();
            File.Delete(file);
            for (int i = 1; i < nfiles; i++)
            {
                file = searchresFile + '_' + i;
                var frac = new Identifications(file);
                frac.Read();
                main.Merge(frac);
                File.Delete(file);
            }

            main.Write(searchresFile);
        }

        /// <summary>
        /// Same merge pattern, using the Frf identification suffix and the AIF identification type.
        /// </summary>
        private static void CollectFilesAif(String rawFile, Util.QueryType type, int nfiles)
        {
            String tmpDir = MsUtil.CalcBasePathPos(rawFile);
            String searchresFile = tmpDir + Suffix.IdenFrf(type);
            String file = searchresFile + '_' + 0;
            var main = new IdentificationsAif(file);
            main.Read();
            File.Delete(file);
            for (int i = 1; i < nfiles; i++)
            {
                file = searchresFile + '_' + i;
                var frac = new IdentificationsAif(file);
                frac.Read();
                main.Merge(frac);
                File.Delete(file);
            }

            main.FilePath = searchresFile;
            main.Write();
        }

        /// <summary>
        /// Loads the protein set once and reuses it for every slice this index handles. For
        /// example, with N = 10 slices, 4 raw files and index 1, it parses slices 1, 5 and 9.
        /// Indices from 0 to F-1 together cover every slice once.
        /// </summary>
        public static void ReadSearchEngineResultsNormalTask(String mqparFile, String combinedFolder, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
            String[][] parts = ArrayUtils.Split(normal, ResParser.nsplit);
            var N = parts.Length;
            // The protein set is disposed after the loop, so it must not be used by the per-slice
            // calls after they return.
            var proteinSet = mqpar.GetProteinSet();
            for (int i = index; i < N; i += mqpar.FilePaths.Length)
                ReadSearchEngineResultsNormal(mqpar, combinedFolder, i, proteinSet);
            proteinSet.Dispose();
        }

        /// <summary>
        /// Second-peptide counterpart: the slice count comes from the apl-derived result files.
        /// </summary>
        public static void ReadSearchEngineResultsSpTask(String mqparFile, String combinedFolder, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            List<String> aplFiles, parFiles;
            AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);
            String[] arr = SecondPeptide.ToResFiles(aplFiles.ToArray());
            String[][] parts = ArrayUtils.Split(arr, ResParser.nsplit);
            var N = parts.Length;
            var proteinSet = mqpar.GetProteinSet();
            for (int i = index; i < N; i += mqpar.FilePaths.Length)
                ReadSearchEngineResultsSp(mqpar, combinedFolder, i, proteinSet);
            proteinSet.Dispose();
        }

        /// <summary>
        /// AIF counterpart: the slice count comes from the full-range result files.
        /// </summary>
        public static void ReadSearchEngineResultsAifTask(String mqparFile, String combinedFolder, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
            String[][] parts = ArrayUtils.Split(fullRange, ResParser.nsplit);
            var N = parts.Length;
            var proteinSet = mqpar.GetProteinSet();
            for (int i = index; i < N; i += mqpar.FilePaths.Length)
                ReadSearchEngineResultsAif(mqpar, combinedFolder, i, proteinSet);
            proteinSet.Dispose();
        }

        /// <summary>
        /// Rebuilds the result-file list on each call and passes the whole list together with the
        /// slice index to ResParser.ParseSp.
        /// </summary>
        private static void ReadSearchEngineResultsSp(DorleRaParams mqpar, String combinedFolder, int index,
            ProteinSet proteinSet)
        {
            List<String> aplFiles, parFiles;
            AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);
            String[] arr = SecondPeptide.ToResFiles(aplFiles.ToArray());
            ResParser.ParseSp(mqpar.FilePaths, arr, mqpar.minPepLen, proteinSet, index);
        }

        /// <summary>
        /// Re-splits the result files on each call, so every first line is read again per slice. It
        /// passes only the normal list with the slice index.
        /// </summary>
        private static void ReadSearchEngineResultsNormal(DorleRaParams mqpar, String combinedFolder, int index,
            ProteinSet proteinSet)
        {
            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
            ResParser.Parse(mqpar.FilePaths, normal, mqpar.minPepLen, proteinSet, index);
        }

        /// <summary>
        /// Passes only the full-range list with the slice index to ResParser.ParseAif.
        /// </summary>
        private static void ReadSearchEngineResultsAif(DorleRaParams mqpar, String combinedFolder, int index,
            ProteinSet proteinSet)
        {
            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
            ResParser.ParseAif(mqpar.FilePaths, fullRange, mqpar.minPepLen, proteinSet, index);
        }

        /// <summary>
        ///     Reads external results.
        /// </summary>
        /// <param name="combined"></param>
        /// <param name="mqparFile"></param>
        public static void ReadResults(String combined, String mqparFile, int taskIndex, int ntasks)
        {
            // Handles raw files whose position i satisfies i % ntasks == taskIndex. For example,
            // with ntasks 3 and taskIndex 1 over 7 files it handles files 1 and 4. When taskIndex
            // is at least the file count, no position can match, so it returns early.
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            String[] files = mqpar.FilePaths;
            if (taskIndex >= files.Length) return;

            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combined), out normal, out fullRange);

            var fname2Writer = new Dictionary<String, StreamWriter>();
            var fname2IsPpm = new Dictionary<String, bool>();
            var fname2MinScore = new Dictionary<String, double>();

            for (var i = 0; i < files.Length; i++)
            {
                if (i%ntasks != taskIndex) continue;
                var file = files[i];
                String fname = GetBaseName(file);
                // The output folder is the raw path without its extension plus "\p0", for example
                // C:\data\run1.raw gives C:\data\run1\p0. StreamWriter throws if that folder does
                // not exist.
                String tmpDir = file.Substring(0, file.LastIndexOf('.')) + @"\p" + 0;

                // Per-file group parameters supply whether recalibration is in ppm and the minimum
                // score a peptide needs to be used.
                var first = mqpar.GetGroupParamsForFile(i);
                var writer = new StreamWriter(Path.Combine(tmpDir, Suffix.Recal));

                // Dictionary.Add throws on a duplicate key, so two raw files with the same base
                // name in different folders stop this method.
                fname2IsPpm.Add(fname, first.recalibrationInPpm);
                fname2MinScore.Add(fname, first.minScoreForCalibration);

                fname2Writer.Add(fname, writer);
            }

            // Cached lines are written out every 100000 entries, which bounds memory while many
            // result files are parsed.
            const int count = 100000;
            // Only normal (non-full-range) result files feed this recalibration.
            ParseForRecalibration(fname2Writer, normal, mqpar.minPepLen, fname2MinScore, count, fname2IsPpm);

            var l = fname2Writer.GetValues();
            // Closing each writer flushes its remaining buffered text to disk.
            foreach (StreamWriter writer in l) writer.Close();
            fname2Writer.Clear();
        }

        public static void ReadResultsAif(String combined, String mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            // Nothing is opened or written when the parameters report no AIF data.
            if (!mqpar.HasAif) return;
            String[] files = mqpar.FilePaths;
            IList<String> normal, fullRange;
            SplitResFiles(AndromedaAnalysis.GetResFiles(combined), out normal, out fullRange);

            var fname2Writer = new Dictionary<String, StreamWriter>();
            // Unlike ReadResults, this handles every raw file with no task split.
            foreach (var file in files)
            {
                String fname = GetBaseName(file);
                String tmpDir = file.Substring(0, file.LastIndexOf('.')) + @"\p" + 0;

                var writer = new StreamWriter(Path.Combine(tmpDir, Suffix.Recal));
                fname2Writer.Add(fname, writer);
            }

            const int count = 100000;
            // A fixed minimum score of 35 is used here instead of a per-file value.
            ParseAif(fname2Writer, fullRange, mqpar.minPepLen, 35, count);

            var l = fname2Writer.GetValues();
            foreach (StreamWriter writer in l) writer.Close();
            fname2Writer.Clear();
        }

        private static String GetBaseName(String filePath)
        {
            // Takes the text between the last backslash and the last dot, for example
            // C:\data\run1.raw gives run1. Forward slashes are not separators here. A path with no
            // dot gives a negative length, so Substring throws.
            var start = filePath.LastIndexOf("\\", StringComparison.InvariantCulture);
            var end = filePath.LastIndexOf(".", StringComparison.InvariantCulture);
            return filePath.Substring(start + 1, end - start - 1);
        }

        /// <summary>
        /// Keeps only Multiplet and Isotope queries that have peptides, come from a raw file that
        /// has a writer, and whose best peptide reaches that file's minimum score. Each kept query
        /// becomes one tab-separated line: mass error, mass, scan number and a trailing 0.
        /// </summary>
        private static void ParseForRecalibration(IDictionary<String, StreamWriter> fnames2Writers,
            IEnumerable<String> resFiles, int minPepLen, IDictionary<String, double> minScore, int capacity,
            IDictionary<String, bool> isPpm)
        {
            var cache = new Dictionary<String, List<String>>();
            var count = 0;

            foreach (var resFile in resFiles)
            {
                IEnumerable<AndromedaQuery> queries = ParseRes(resFile, minPepLen, false);
                foreach (var query in queries)
                {
                    if (query.Count <= 0 ||
                        (query.QueryType != Util.QueryType.Multiplet && query.QueryType != Util.QueryType.Isotope))
                        continue;

                    var pep = query.GetBestPeptide();
                    // The cast holds because ParseRes with aif false creates only
                    // AndromedaQueryStandard objects.
                    var bq = (AndromedaQueryStandard) query;
                    var fname = query.RawFile;
                    // Queries from raw files that belong to other tasks have no writer and are
                    // skipped.
                    if (!fnames2Writers.ContainsKey(fname))
                    {
                        continue;
                    }
                    if (pep.Score < minScore[fname]) continue;
                    var ppm = isPpm[fname];
                    var massError = pep.MassErrorPpm;

                    //Convert mass error from ppm to absolute units:
                    if (!ppm)
                    {
                        // The error is converted to m/z units using the singly charged m/z. For
                        // example, with mass 1000 and charge 2, m/z is about 501.007, and a 2 ppm
                        // error becomes about 0.001002.
                        double mz = pep.Mass/pep.Charge + Molecule.massProton;
                        massError = mz*pep.MassErrorPpm/1000000.0;
                    }

                    // The numbers are formatted with the current culture.
                    var str = massError + "\t" + pep.Mass + "\t" + bq.ScanNum + "\t" + 0;
                    if (!cache.ContainsKey(fname)) cache.Add(fname, new List<String>());
                    cache[fname].Add(str);
                    // The counter covers cached lines across all files together, not per file.
                    if (++count >= capacity)
                    {
                        Flush(cache, fnames2Writers);
                        count = 0;
                    }
                }
            }
            // The final flush writes whatever is left below the batch size.
            Flush(cache, fnames2Writers);
        }

        /// <summary>
        /// Every cache key must have a writer; the callers make sure of this by skipping raw files
        /// without one before caching. Clearing the cache lets the next batch start empty.
        /// </summary>
        private static void Flush(Dictionary<String, List<String>> cache, IDictionary<String, StreamWriter> fnames2Writers)
        {
            foreach (var fname in cache.Keys)
            {
                var writer = fnames2Writers[fname];
                foreach (var line in cache[fname])
                {
                    writer.WriteLine(line);
                }
            }
            cache.Clear();
        }

        /// <summary>
        /// AIF variant: it applies one fixed score threshold and writes the ppm error without
        /// conversion. It puts the query's Index in the third column instead of a scan number.
        /// </summary>
        private static void ParseAif(IDictionary<String, StreamWriter> fnames2Writers, IEnumerable<String> resFiles,
            int minPepLen, double minScore, int capacity)
        {
            var cache = new Dictionary<String, List<String>>();
            var count = 0;

            foreach (var resFile in resFiles)
            {
                IEnumerable<AndromedaQuery> queries = ParseRes(resFile, minPepLen, true);
                // The explicitly typed foreach casts each element, which works because ParseRes
                // with aif true creates only AndromedaQueryAif objects.
                foreach (AndromedaQueryAif query in queries)
                {
                    if (query.Count <= 0) continue;
                    var pep = query.GetBestPeptide();
                    var fname = query.RawFile;

                    if (pep.Score < minScore) continue;
                    if (!fnames2Writers.ContainsKey(fname)) continue;
                    if (!cache.ContainsKey(fname)) cache.Add(fname, new List<String>());
                    var str = pep.MassErrorPpm + "\t" + pep.Mass + "\t" + query.Index + "\t" + 0;
                    cache[fname].Add(str);
                    if (++count >= capacity)
                    {
                        Flush(cache, fnames2Writers);
                        count = 0;
                    }
                }
            }
            Flush(cache, fnames2Writers);
        }

        /// <summary>
        /// The first line is skipped. The second line holds, after '=', a comma list of borders in
        /// which "A" maps to ushort.MaxValue; for example "x=100,A" gives [100, 65535]. After that,
        /// each line starting with '&gt;' opens a new query, and the non-empty lines that follow
        /// are added to it as numbered entries.
        /// </summary>
        private static IEnumerable<AndromedaQuery> ParseRes(String resFile, int minPepLen, bool aif)
        {
            // FileShare.ReadWrite lets the file open even if another handle has it open for
            // writing.
            var reader = new StreamReader(new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var res = new List<AndromedaQuery>();

            reader.ReadLine(); //header is skipped
            String line = reader.ReadLine();
            String allIonBord = line.Substring(line.IndexOf('=') + 1).Trim();
            // An empty border list produces an empty array instead of a single empty entry.
            String[] aibs = allIonBord.Length > 0 ? allIonBord.Split(',') : new String[0];
            var aibVals = new ushort[aibs.Length];
            for (int i = 0; i < aibVals.Length; i++) aibVals[i] = aibs[i].Equals("A") ? ushort.MaxValue : ushort.Parse(aibs[i]);

            AndromedaQuery cur = null;
            int index = 0;

            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith(">"))
                {
                    // A query is stored only when the next header or the end of the file is
                    // reached, so the last one is added after the loop.
                    if (cur != null) res.Add(cur);
                    if (aif) cur = new AndromedaQueryAif(line.Substring(1));
                    else cur = new AndromedaQueryStandard(line.Substring(1), aibVals);
                    index = 0;
                }
                else
                {
                    // Lines before the first header are ignored, and the entry number starts again
                    // at 0 for each query.
                    if (cur != null) cur.Add(index++, line, null, minPepLen);
                }
            }
            if (cur != null) res.Add(cur);
            reader.Close();
            return res.ToArray();
        }

        /// <summary>
        /// The first line of each file must look like "allionfrag=true" or "allionfrag=false", with
        /// the key checked case-insensitively. Any other key throws, and a value that is not a
        /// boolean makes Boolean.Parse throw. A true value puts the file in fullRange; otherwise it
        /// goes in normal.
        /// </summary>
        private static void SplitResFiles(IEnumerable<String> inFiles, out IList<String> normal, out IList<String> fullRange)
        {
            normal = new List<String>();
            fullRange = new List<String>();
            foreach (var file in inFiles)
            {
                var reader = new StreamReader(file);
                var line = reader.ReadLine();
                var splits = line.Split('=');
                if (!splits[0].ToLower().Equals("allionfrag")) throw new Exception("Wrong format.");
                var fullIons = Boolean.Parse(splits[1]);
                if (fullIons) fullRange.Add(file); else normal.Add(file);
                reader.Close();
            }
        }
    }
}
