/*
 * Command-line entry point: takes exactly one parameter-file path, checks the listed raw files,
 * resets the process folder, writes the parameters back out, then runs all jobs through a
 * DorleRaWorkspace. Exit codes are 2 for wrong usage, 1 for bad raw files or a failed run, and 0
 * on success.
 */
using System;
using System.IO;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Common;

namespace DorleRaCmd
{
    /// <summary>
    /// Does what the main window's Start button does (DoWork), without the window: reads the
    /// parameter file, builds the jobs and runs them in order, printing each step.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: DorleRaCmd.exe mqpar.xml");
                return 2;
            }
            var wmodel = new WorkflowModel();
            wmodel.ReadParameterFile(args[0]);
            // the Start button's checks of the raw-file table
            if (wmodel.BasicParams.FilePaths.Length == 0)
            {
                Console.Error.WriteLine("Please specify some raw files.");
                return 1;
            }
            foreach (string file in wmodel.BasicParams.FilePaths)
            {
                // An entry passes if it exists as a file or as a directory; the first missing one
                // ends the run before any folder is touched.
                if (!File.Exists(file) && !Directory.Exists(file))
                {
                    Console.Error.WriteLine("Some of the specified raw files do not exist.");
                    return 1;
                }
            }
            string infoFolder = wmodel.BasicParams.ProcessFolder;
            // The process folder is removed and created again, so nothing from an earlier run
            // remains in it.
            if (Directory.Exists(infoFolder))
            {
                FileUtils.Rmdir(infoFolder);
            }
            Directory.CreateDirectory(infoFolder);
            // The job list is built from this rewritten copy, not from the file given on the
            // command line.
            string parameterFilePath = Path.Combine(wmodel.BasicParams.GlobalBaseFolder, "mqpar.xml");
            wmodel.WriteParameterFile(parameterFilePath);
            Directory.CreateDirectory(wmodel.BasicParams.CombinedFolder);
            var jobs = wmodel.GetAllJobs(wmodel.BasicParams.numThreads, parameterFilePath);
            var workspace = new DorleRaWorkspace();
            workspace.SetJobs(jobs);
            try
            {
                workspace.Work(infoFolder);
            }
            catch (Exception e)
            {
                // Only failures inside Work become exit code 1; just the message is printed.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine("Done.");
            return 0;
        }
    }
}
