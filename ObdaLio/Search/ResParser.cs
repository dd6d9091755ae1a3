/*
 * Reads search result files into query objects and writes identification files grouped by raw
 * file. Each public Parse entry point takes one of `nsplit` groups of result files and hands it to
 * a private driver for one of three variants: standard, Sp or Aif. Each driver pre-creates an
 * empty query list for every raw file's base name and parses the result files. It then files each
 * query under its raw file, and under its QueryType where the variant has one. Finally it writes
 * one output per group, suffixed with the split index, and disposes and clears every query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Annotations;
using BaseLib.Util;
using ObdaLio.Data;
using MsLib.Data.Protein;
using MsLib.Filenames;
using MsLib.Util;

namespace ObdaLio.Search
{
    public static class ResParser
    {
        /// <summary>
        /// Number of groups the result file list is cut into. The `index` passed to the Parse
        /// methods chooses one group, and it must be a valid index into the array that
        /// `ArrayUtils.Split` returns for this count.
        /// </summary>
        public static int nsplit = 4;

        public static void Parse(
            [NotNull] IList<string> rawFiles,
            [NotNull] IList<string> resFiles,
            int minPepLen,
            ProteinSet proteinSet,
            int index)
        {
            // Only the result files in the chosen group are parsed. The same index later ends each
            // output path, so each index writes to its own set of files.
            var splitRes = ArrayUtils.Split(resFiles, nsplit);
            var files = splitRes[index];
            ParseFiles(rawFiles, files, minPepLen, proteinSet, index);
        }

        public static void ParseSp(
            string[] rawFiles,
            string[] resFiles,
            int minPepLen,
            ProteinSet proteinSet,
            int index)
        {
            // Same grouping as `Parse`, but the group is handed to the Sp driver, which writes one
            // output per raw file with no QueryType split.
            var splitRes = ArrayUtils.Split(resFiles, nsplit);
            var files = splitRes[index];
            ParseFilesSp(rawFiles, files, minPepLen, proteinSet, index);
        }

        public static void ParseAif(
            [NotNull] IList<string> rawFiles,
            [NotNull] IList<string> resFiles,
            int minPepLen,
            ProteinSet proteinSet,
            int index)
        {
            // Same grouping as `Parse`, but the group is handed to the Aif driver, which writes
            // only the Multiplet and Isotope outputs.
            var splitRes = ArrayUtils.Split(resFiles, nsplit);
            var files = splitRes[index];
            ParseFilesAif(rawFiles, files, minPepLen, proteinSet, index);
        }

        private static void ParseFiles(
            [NotNull] IEnumerable<string> rawFiles,
            [NotNull] IEnumerable<string> resFile,
            int minPepLen,
            ProteinSet proteinSet,
            int splitIndex)
        {
            // type → { rawfile → queries in rawfile }を管理
            var queries = ParseRes(rawFiles, resFile, minPepLen, proteinSet);

            // Writes one identification file per raw file and QueryType, looked up by the raw
            // file's base name in the map built by `ParseRes`. The loops after it then dispose
            // every query and empty each list and dictionary.
            foreach (var rawFile in rawFiles)
                foreach (QueryType type in Enum.GetValues(typeof(QueryType)))
                    ProcessQueries(queries, type, rawFile, splitIndex, proteinSet);

            foreach (var queryType in queries.Keys)
            {
                foreach (var queriesInRawFile in queries[queryType].Keys)
                {
                    foreach (var query in queries[queryType][queriesInRawFile])
                        query.Dispose();
                    queries[queryType][queriesInRawFile].Clear();
                }

                queries[queryType].Clear();
            }

            queries.Clear();
        }

        private static void ProcessQueries(
            [NotNull] IDictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> queries
            , QueryType type, string rawFile, int splitIndex, 
            ProteinSet proteinSet)
        {
            // The map is keyed by base name, so the full path is reduced the same way `ParseRes`
            // reduced it when building the keys.
            var baseName = GetBaseName(rawFile);
            var basePathPos = MsUtil.CalcBasePathPos(rawFile);
            var theseQueries = queries[type][baseName];
            // The output path is the base path from `MsUtil.CalcBasePathPos`, then the
            // type-specific suffix, then "_" and the split index.
            var outFilePathPos = basePathPos + Suffix.Iden(type);

            WriteIdentifications(outFilePathPos + "_" + splitIndex, theseQueries, type, proteinSet);
        }

        private static Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> ParseRes(
            [NotNull] IEnumerable<string> rawFiles,
            [NotNull] IEnumerable<string> resFiles,
            int minPepLen,
            ProteinSet proteinSet)
        {
            // Each of the three types gets a dictionary, with an empty list for every raw file.
            // `Dictionary.Add` throws if two raw files share a base name, such as "run1" in two
            // different folders.
            var queries = new Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>>();
            queries[QueryType.Multiplet] = new Dictionary<string, List<AndromedaQueryStandard>>();
            queries[QueryType.Isotope] = new Dictionary<string, List<AndromedaQueryStandard>>();
            queries[QueryType.Peak] = new Dictionary<string, List<AndromedaQueryStandard>>();
            foreach (string baseName in rawFiles.Select(GetBaseName))
            {
                queries[QueryType.Multiplet].Add(baseName, new List<AndromedaQueryStandard>());
                queries[QueryType.Isotope].Add(baseName, new List<AndromedaQueryStandard>());
                queries[QueryType.Peak].Add(baseName, new List<AndromedaQueryStandard>());
            }

            foreach (var queryArray in resFiles.Select(resFile => ParseRes(resFile, minPepLen, proteinSet)))
                foreach (var query in queryArray)
                {
                    // A query is kept only if its `RawFile` matches a pre-created base-name key,
                    // so queries from raw files not in `rawFiles` are dropped. `RawFile` is set to
                    // null on every query, kept or not, once it has been used for filing.
                    if (queries[query.QueryType].ContainsKey(query.RawFile))
                        queries[query.QueryType][query.RawFile].Add(query);
                    query.RawFile = null;
                }

            return queries;
        }

        private static void ParseFilesSp(
            [NotNull] IEnumerable<string> rawFiles,
            [NotNull] string[] resFile,
            int minPepLen,
            ProteinSet proteinSet,
            int splitIndex)
        {
            // Sp queries have no QueryType level, so the map is simply base name to list.
            var queries = new Dictionary<string, List<AndromedaQuerySp>>();
            foreach (string rawFile in rawFiles)
            {
                var baseName = GetBaseName(rawFile);
                queries.Add(baseName, new List<AndromedaQuerySp>());
            }

            // All result files in the group are parsed into one flat array before filing.
            var qu = ParseResSp(resFile, minPepLen, proteinSet);
            foreach (var q in qu)
            {
                var rawFile = q.RawFile;
                q.RawFile = null;
                // Queries whose raw file is not among the pre-created base names are skipped.
                // Their `RawFile` has already been set to null, and unlike in `ParseFiles` they
                // are not disposed below.
                if (queries.ContainsKey(rawFile))
                {
                    queries[rawFile].Add(q);
                }
            }

            foreach (var rawFile in rawFiles)
            {
                var baseName = GetBaseName(rawFile);
                var basePathPos = MsUtil.CalcBasePathPos(rawFile);
                var OutFilePathPos = basePathPos + Suffix.IdenSp;
                // A list whose raw file got no queries still produces an output file, written from
                // an empty array.
                var theseQu = queries[baseName].ToArray();
                WriteIdentificationsSp(OutFilePathPos + "_" + splitIndex, theseQu, proteinSet);

            }
            foreach (var baseName in queries.Keys)
            {
                foreach (var query in queries[baseName])
                    query.Dispose();
                queries[baseName].Clear();
            }
            queries.Clear();
        }

        private static void ParseFilesAif(
            [NotNull] IEnumerable<string> rawFiles,
            [NotNull] string[] resFile,
            int minPepLen,
            ProteinSet proteinSet,
            int splitIndex)
        {
            // Only Multiplet and Isotope slots are created here. `q.QueryType` on a parsed Aif
            // query is used directly as a key, so a query of any other type makes the indexer
            // throw.
            var queries = new Dictionary<QueryType, Dictionary<string, List<AndromedaQueryAif>>>();
            queries[QueryType.Multiplet] = new Dictionary<string, List<AndromedaQueryAif>>();
            queries[QueryType.Isotope] = new Dictionary<string, List<AndromedaQueryAif>>();
            foreach (var baseName in rawFiles.Select(GetBaseName))
            {
                queries[QueryType.Multiplet].Add(baseName, new List<AndromedaQueryAif>());
                queries[QueryType.Isotope].Add(baseName, new List<AndromedaQueryAif>());
            }

            var qu = ParseResAif(resFile, minPepLen, proteinSet);
            foreach (var q in qu)
            {
                var rawFile = q.RawFile;
                q.RawFile = null;
                if (queries[q.QueryType].ContainsKey(rawFile))
                {
                    queries[q.QueryType][rawFile].Add(q);
                }
            }

            foreach (var rawFile in rawFiles)
            {
                var baseName = GetBaseName(rawFile);
                var basePathPos = MsUtil.CalcBasePathPos(rawFile);
                // normal
                var type = QueryType.Multiplet;
                // The Multiplet queries (the "normal" group) and the Isotope queries (the
                // "fractional" group) each get a separate file, named through `Suffix.IdenFrf` for
                // that type.
                var outPathNPos = basePathPos + Suffix.IdenFrf(type);
                var qn = queries[type][baseName].ToArray();
                WriteIdentificationsAif(outPathNPos + "_" + splitIndex, qn, type, proteinSet);
                // fractional
                type = QueryType.Isotope;
                var outPathFpos = basePathPos + Suffix.IdenFrf(type);
                var qf = queries[type][baseName].ToArray();
                WriteIdentificationsAif(outPathFpos + "_" + splitIndex, qf, type, proteinSet);
            }
            foreach (var type in queries.Keys)
            {
                foreach (var baseName in queries[type].Keys)
                {
                    foreach (var query in queries[type][baseName])
                        query.Dispose();
                    queries[type][baseName].Clear();
                }
                queries[type].Clear();
            }
            queries.Clear();
        }

        private static string GetBaseName([NotNull] string filePath)
        {
            // Only a backslash counts as a directory separator, and the last dot marks the
            // extension. Example: `@"D:\runs\s1.raw"` gives startPos 7 and endPos 10, so
            // `Substring(8, 2)` is "s1". With no backslash, startPos is -1 and the name starts at
            // index 0.
            int startPos = filePath.LastIndexOf(@"\", System.StringComparison.InvariantCulture);
            int endPos = filePath.LastIndexOf(@".", System.StringComparison.InvariantCulture);
            return filePath.Substring(startPos + 1, endPos - startPos - 1);
        }

        private static void WriteIdentifications(string filePath, IList<AndromedaQueryStandard> queries, QueryType type, ProteinSet proteinSet)
        {
            // The writer is built from the queries, written to disk, and deep-disposed straight
            // away, so no writer outlives the call.
            var ides = new Identifications(queries, filePath, type, proteinSet);
            ides.Write();
            ides.DeepDispose();
        }

        private static void WriteIdentificationsSp(string filePath, IList<AndromedaQuerySp> queries, ProteinSet proteinSet)
        {
            var ides = new IdentificationsSp(queries, filePath, proteinSet);
            ides.Write();
            ides.DeepDispose();
        }

        private static void WriteIdentificationsAif(string filePath, IList<AndromedaQueryAif> queries, QueryType type, ProteinSet proteinSet)
        {
            var ides = new IdentificationsAif(queries, filePath, type, proteinSet);
            ides.Write();
            ides.DeepDispose();
        }

        public static AndromedaQueryAif[] ParseResAif(
            [NotNull] string[] resFiles,
            int minPepLen,
            ProteinSet proteinSet)
        {
            var ques = new List<AndromedaQueryAif>();
            // Each file is parsed in turn, and the results are appended in the order of
            // `resFiles`.
            foreach (var quesInFile in resFiles.Select(resFile => ParseResAif(resFile, minPepLen, proteinSet)))
                ques.AddRange(quesInFile);
            return ques.ToArray();
        }

        private static IEnumerable<AndromedaQueryAif> ParseResAif(
            [NotNull] string datFile,
            int minPepLen,
            ProteinSet proteinSet)
        {
            var queAifs = new List<AndromedaQueryAif>();

            // Same line format as the other parsers. The second line's value list is parsed here,
            // but query construction passes only the header text after ">".
            var sr = new StreamReader(datFile);
            sr.ReadLine(); // skip header
            var line = sr.ReadLine();
            // The text after the first '=' is a comma-separated list in which "A" maps to
            // ushort.MaxValue and every other entry must parse as a ushort. Example: "x=2,A,5"
            // gives [2, 65535, 5]. An empty value gives an empty array.
            var masText = line.Substring(line.IndexOf('=') + 1).Trim();
            var masSa = (masText.Length == 0) ? new string[0] : masText.Split(new[] { ',' });
            var maSs = new ushort[masSa.Length];
            for (var i = 0; i < maSs.Length; i++)
                maSs[i] = masSa[i].Equals("A") ? ushort.MaxValue : ushort.Parse(masSa[i]);
            AndromedaQueryAif aif = null;
            var spectId = 0;
            while ((line = sr.ReadLine()) != null)
            {
                line = line.Trim();
                if ((line.Length == 0)) continue;
                // A line starting with ">" closes the current query and opens a new one headed by
                // the rest of the line. Each later non-blank line is added with a spectrum id
                // counting from 0, and lines before the first ">" are ignored.
                if (line.StartsWith(">"))
                {
                    if(aif != null) queAifs.Add(aif);
                    aif = new AndromedaQueryAif(line.Substring(1));
                    spectId = 0;
                }
                else if (aif != null)
                    aif.Add(spectId++, line, proteinSet, minPepLen);
            }
            // The final query has no following ">" line to close it, so it is added here.
            if (aif != null) queAifs.Add(aif);
            sr.Close();
            return queAifs.ToArray();
        }

        public static AndromedaQuerySp[] ParseResSp(
            [NotNull] string[] resFiles,
            int minPepLen,
            ProteinSet proteinSet)
        {
            var ques = new List<AndromedaQuerySp>();
            // Flattens the per-file Sp results in file order into one array.
            foreach (var quesInFile in resFiles.Select(resFile => ParseResSp(resFile, minPepLen, proteinSet)))
                ques.AddRange(quesInFile);
            return ques.ToArray();
        }

        public static AndromedaQuerySp[] ParseResSp(
         [NotNull] string resFile,
            int minPepLen,
            ProteinSet proteinSet)
        {
            var qu = new List<AndromedaQuerySp>();
            // The file is opened with FileShare.ReadWrite, so it can be read while another handle
            // has it open for writing.
            using (var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var sr = new StreamReader(fs);

                sr.ReadLine(); // skip header
                var line = sr.ReadLine();
                var masText = line.Substring(line.IndexOf('=') + 1).Trim();
                var masSa = (masText.Length == 0) ? new string[0] : masText.Split(new[] { ',' });
                var maSs = new ushort[masSa.Length];
                for (var i = 0; i < maSs.Length; i++)
                    maSs[i] = masSa[i].Equals("A") ? ushort.MaxValue : ushort.Parse(masSa[i]);

                AndromedaQuerySp query = null;
                var spectId = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();
                    if ((line.Length == 0))
                        continue;
                    if (line.StartsWith(">"))
                    {
                        if (query != null) qu.Add(query);
                        // Every Sp query gets the same `maSs` array parsed from the header line.
                        query = new AndromedaQuerySp(line.Substring(1), maSs);
                        spectId = 0;
                    }
                    else
                    {
                        if (query != null)
                            query.Add(spectId++, line, proteinSet, minPepLen);
                    }
                }

                // Adds the last open query, which the loop never closes because no ">" line
                // follows it.
                if (query != null) qu.Add(query);
                sr.Close();
            }
            return qu.ToArray();
        }

        public static AndromedaQueryStandard[] ParseRes(
          [NotNull] string resFile,
             int minPepLen,
             ProteinSet proteinSet)
        {
            // Opens with read/write sharing like the Sp parser, and delegates the line parsing to
            // the TextReader overload.
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var sr = new StreamReader(fs);
            var queStds = ParseRes(sr, minPepLen, proteinSet);
            sr.Close();
            return queStds;
        }

        /// <summary>
        /// This is the standard parser the file-path overload calls. It works on any TextReader,
        /// which lets it run on in-memory text as well as files.
        /// </summary>
        public static AndromedaQueryStandard[] ParseRes(
            [NotNull] TextReader reader,
            int minPepLen,
            ProteinSet proteinSet)
        {
            var queries = new List<AndromedaQueryStandard>();

            reader.ReadLine(); // skip header
            var line = reader.ReadLine();
            // Header value parsing is the same as in the Sp parser: "A" becomes ushort.MaxValue,
            // and the array is shared by every query in the file.
            var masText = line.Substring(line.IndexOf('=') + 1).Trim();
            var masSa = (masText.Length == 0) ? new string[0] : masText.Split(new[] { ',' });
            var maSs = new ushort[masSa.Length];
            for (var i = 0; i < maSs.Length; i++)
                maSs[i] = masSa[i].Equals("A") ? ushort.MaxValue : ushort.Parse(masSa[i]);
            AndromedaQueryStandard query = null;
            var spectId = 0;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if ((line.Length == 0)) continue;
                if (line.StartsWith(">"))
                {
                    if (query != null) queries.Add(query);
                    // Starting a new query resets `spectId`, so the ids restart at 0 within each
                    // query.
                    query = new AndromedaQueryStandard(line.Substring(1), maSs);
                    spectId = 0;
                }
                else
                {
                    if (query != null)
                        query.Add(spectId++, line, proteinSet, minPepLen);
                }
            }

            // Without this line the last query in the file would be lost.
            if (query != null) queries.Add(query);
            return queries.ToArray();
        }
    }
}
