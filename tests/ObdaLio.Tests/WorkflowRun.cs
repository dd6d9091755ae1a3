using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Common;

namespace ObdaLio.Tests
{
    /// <summary>
    /// Runs the whole workflow as DorleRaCmd does (each step in a DorleRaTask child) on raw files in
    /// a folder, with the example's parameters, and reads its result tables.
    /// </summary>
    internal static class WorkflowRun
    {
        public static string Example => Path.Combine(FileUtils.executablePath, "..", "example");

        /// <summary>
        /// The example's parameters for the raw files of folder dir, searched against the example's
        /// FASTA (copied into dir). Paths are in the Windows form: the program takes raw-file names
        /// after the last backslash. One raw file gets one experiment and no fractions.
        /// </summary>
        public static DorleRaParams Params(string dir, params string[] rawFiles)
        {
            File.Copy(Path.Combine(Example, "proteins.fasta"), Path.Combine(dir, "proteins.fasta"));
            string win = dir.Replace('/', '\\') + "\\";
            DorleRaParams mqpar = DorleRaParams.Read(Path.Combine(Example, "mqpar.xml"));
            mqpar.FilePaths = rawFiles.Select(f => win + f).ToArray();
            mqpar.fastaFiles = new[] {win + "proteins.fasta"};
            if (rawFiles.Length == 1)
            {
                mqpar.Experiments = new[] {"A"};
                mqpar.Fractions = new[] {short.MaxValue};
                mqpar.ParamGroupIndices = new[] {0};
            }
            return mqpar;
        }

        public static void Run(string dir, DorleRaParams mqpar)
        {
            string path = Path.Combine(dir, "mqpar.xml");
            mqpar.Write(path);
            var wmodel = new WorkflowModel();
            wmodel.ReadParameterFile(path);
            Directory.CreateDirectory(wmodel.BasicParams.ProcessFolder);
            Directory.CreateDirectory(wmodel.BasicParams.CombinedFolder);
            var workspace = new DorleRaWorkspace();
            workspace.SetJobs(wmodel.GetAllJobs(wmodel.BasicParams.numThreads, path));
            workspace.Work(wmodel.BasicParams.ProcessFolder);
        }

        /// <summary>The rows of a table in combined/txt as column name to value.</summary>
        public static List<Dictionary<string, string>> Table(string dir, string name)
        {
            string[][] rows = File.ReadAllLines(Path.Combine(dir, "combined", "txt", name)).Select(l => l.Split('\t')).ToArray();
            return rows.Skip(1).Select(r => rows[0].Select((h, i) => (h, i)).ToDictionary(x => x.h, x => r[x.i])).ToList();
        }
    }
}
