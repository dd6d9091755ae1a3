/*
 * Splits digestion, file merging, peptide modification and search jobs into indexed tasks that
 * GenericWorkDispatcher runs, and rebuilds the matching worker from a numeric task id. Each
 * subclass has a public constructor that stores per-task inputs and sets thread and task counts,
 * GetArguments that turns a task index into an argument array, and Calculation that receives those
 * arguments as strings in the same order and parses them before calling a library routine.
 * PerformTask builds workers with the internal parameterless constructors, whose fields stay null,
 * so on those only Calculation is usable.
 */
using System;
using BaseLib.Util;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MsLib.Work
{
    public abstract class MsLibWorkDispatcher : GenericWorkDispatcher
    {
        /// <summary>
        /// Task ids; each subclass returns one from Id and GetWorker maps the same number back to
        /// that subclass, so both places must change together.
        /// </summary>
        internal const int taskDigestProteins = 0;
        internal const int taskJoinTmpModPeptides = 1;
        internal const int taskJoinTmpPeptides = 2;
        internal const int taskModifyPeptides = 3;
        internal const int taskSearcher = 4;

        /// <summary>
        /// Chains to zero threads, zero tasks, an empty info folder and externalCalculations true;
        /// the internal constructors of the subclasses rely on it.
        /// </summary>
        protected MsLibWorkDispatcher() : this(0, 0, "")
        {
        }

        /// <summary>
        /// Defaults externalCalculations to true.
        /// </summary>
        protected MsLibWorkDispatcher(int nThreads, int nTasks, string infoFolder) : this(nThreads, nTasks, infoFolder, true)
        {
        }

        protected MsLibWorkDispatcher(int nThreads, int nTasks, string infoFolder, bool externalCalculations)
            : base(nThreads, nTasks, infoFolder, externalCalculations)
        {
        }

        /// <summary>
        /// Executable name handed to GenericWorkDispatcher for 64-bit runs.
        /// </summary>
        protected override string Executable64Bit
        {
            get
            {
                return "MsLibTask.exe";
            }
        }

        /// <summary>
        /// Runs one task in place: builds the worker for the id and passes it the string arguments,
        /// so id 4 with six strings runs a search.
        /// </summary>
        public static void PerformTask(int taskType, string[] args)
        {
            var worker = GetWorker(taskType);
            worker.Calculation(args);
        }

        /// <summary>
        /// Any id outside 0 to 4, such as 5 or -1, throws ArgumentException.
        /// </summary>
        private static GenericWorkDispatcher GetWorker(int taskType)
        {
            switch (taskType)
            {
                case taskDigestProteins:
                    return new DigestProteins();
                case taskJoinTmpModPeptides:
                    return new JoinTmpModPeptideFiles();
                case taskJoinTmpPeptides:
                    return new JoinTmpPeptideFiles();
                case taskModifyPeptides:
                    return new ModifyPeptides();
                case taskSearcher:
                    return new Searcher();
                default:
                    throw new ArgumentException("Invalid task type: " + taskType);
            }
        }
    }


    public class DigestProteins : MsLibWorkDispatcher
    {
        /// <summary>
        /// Folder passed to every task; null on instances from the internal constructor.
        /// </summary>
        private readonly string folder;

        /// <summary>
        /// Uses nCores as both thread and task count, so task indexes run from 0 to nCores-1.
        /// </summary>
        public DigestProteins(string infoFolder, int nCores, string folder, bool externalCalculations)
            : base(nCores, nCores, infoFolder, externalCalculations)
        {
            this.folder = folder;
        }

        internal DigestProteins()
        {
        }

        public override void Calculation(string[] args)
        {
            // args[0] is the task index and args[1] the folder, the order GetArguments produces.
            ProteinSet.DigestImpl(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, folder };
        }

        protected override int Id
        {
            get { return taskDigestProteins; }
        }

        protected override string MessagePrefix
        {
            get { return "Digesting proteins"; }
        }
    }

    public class JoinTmpModPeptideFiles : MsLibWorkDispatcher
    {
        private readonly string folder;
        /// <summary>
        /// names1 and names2 are paired by index; names2 needs at least names1.Length entries,
        /// because the task count comes from names1.
        /// </summary>
        private readonly string[] names1;
        private readonly string[] names2;

        /// <summary>
        /// names1.Length is read in the base call, so a null names1 throws NullReferenceException
        /// before any field is set.
        /// </summary>
        public JoinTmpModPeptideFiles(String infoFolder, string folder, string[] names1, string[] names2, bool externalCalculations)
            : base(names1.Length, names1.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.names1 = names1;
            this.names2 = names2;
        }

        internal JoinTmpModPeptideFiles()
        {
        }

        public override void Calculation(string[] args)
        {
            // Arguments are first name, second name, folder and task index.
            DigestionUtil.MergeFilesModPep(args[0], args[1], args[2], int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { names1[taskIndex], names2[taskIndex], folder, taskIndex };
        }

        protected override int Id
        {
            get { return taskJoinTmpModPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Joining temporary mass lists"; }
        }
    }

    public class JoinTmpPeptideFiles : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] names1;
        private readonly string[] names2;

        /// <summary>
        /// Same layout and argument order as JoinTmpModPeptideFiles, but the merge goes through
        /// MergeFilesPeptide.
        /// </summary>
        public JoinTmpPeptideFiles(string infoFolder, string folder, string[] names1, string[] names2, bool externalCalculations)
            : base(names1.Length, names1.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.names1 = names1;
            this.names2 = names2;
        }

        internal JoinTmpPeptideFiles()
        {
        }

        public override void Calculation(string[] args)
        {
            DigestionUtil.MergeFilesPeptide(args[0], args[1], args[2], int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { names1[taskIndex], names2[taskIndex], folder, taskIndex };
        }

        protected override int Id
        {
            get { return taskJoinTmpPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Joining temporary peptide files"; }
        }
    }

    public class ModifyPeptides : MsLibWorkDispatcher
    {
        private readonly string folder;
        /// <summary>
        /// startInds and endInds are paired by index; the task count is startInds.Length, so
        /// endInds needs at least as many entries.
        /// </summary>
        private readonly long[] startInds;
        private readonly long[] endInds;

        public ModifyPeptides(string infoFolder, long[] startInds, long[] endInds, string folder, bool externalCalculations)
            : base(startInds.Length, startInds.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.startInds = startInds;
            this.endInds = endInds;
        }

        internal ModifyPeptides()
        {
        }

        public override void Calculation(string[] args)
        {
            // Arguments are folder, start index, end index, task index and the
            // externalCalculations flag.
            DigestionUtil.ApplyVariableModificationsImpl(args[0], int.Parse(args[1]), int.Parse(args[2]),
                                                               int.Parse(args[3]), bool.Parse(args[4]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Passes the dispatcher's own externalCalculations flag as the fifth argument.
            return new object[] { folder, startInds[taskIndex], endInds[taskIndex], taskIndex, externalCalculations };
        }

        protected override int Id
        {
            get { return taskModifyPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Creating peptide list"; }
        }
    }

    public class Searcher : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] parFiles;
        private readonly string[] msmFiles;

        /// <summary>
        /// Thread count is set apart from the task count, which is parFiles.Length; msmFiles must
        /// pair with parFiles by index.
        /// </summary>
        public Searcher(int nThreads, string folder, string[] parFiles, string[] msmFiles, string infoFolder,
                        bool externalCalculations)
            : base(nThreads, parFiles.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.parFiles = parFiles;
            this.msmFiles = msmFiles;
        }

        internal Searcher()
        {
        }

        /// <summary>
        /// The task's msm file name serves as its comment.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return msmFiles[taskIndex];
        }

        public override void Calculation(string[] args)
        {
            // Arguments are folder, par file, msm file, an integer and two flags, in the order
            // GetArguments builds them.
            AndromedaAnalysis.SearchFile(args[0], args[1], args[2], int.Parse(args[3]), bool.Parse(args[4]), bool.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The fourth value is 100 times the task's slot among nThreads: with nThreads 4, tasks
            // 0 to 5 give 0, 100, 200, 300, 0, 100. The fifth value is always false.
            return new object[] { folder, parFiles[taskIndex], msmFiles[taskIndex], 100*(taskIndex % nThreads), false, externalCalculations };
        }

        protected override int Id
        {
            get { return taskSearcher; }
        }

        protected override string MessagePrefix
        {
            get { return "Searching"; }
        }
    }
}
