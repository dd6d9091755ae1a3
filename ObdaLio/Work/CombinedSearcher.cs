/*
 * Runs the MS/MS search as max(Nfiles, Nthreads) tasks over nThreads threads. Each task calls
 * AndromedaAnalysis.SearchFile with its task index and the run-wide settings, and firstSearch both
 * reaches the search and picks the progress message.
 */
using System;
using ObdaLio.Basic;
using MsLib.Search;

namespace ObdaLio.Work
{
    internal class CombinedSearcher : DorleRaWorkDispatcher
    {

        private readonly string searchFolder;
        private readonly bool firstSearch;
        private readonly ExecutionParams epar;

        public CombinedSearcher(ExecutionParams epar, string searchFolder, bool firstSearch)
            : base(epar.Nthreads, Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder)
        {
            this.searchFolder = searchFolder;
            this.firstSearch = firstSearch;
            this.epar = epar;
        }

        internal CombinedSearcher()
        {
        }

        public override void Calculation(string[] args)
        {
            AndromedaAnalysis.SearchFile(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]),
                bool.Parse(args[5]), bool.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The fifth value cycles with the thread slot: with nThreads 4, task 6 gets 100*(6%4)
            // = 200. Calculation reads the entries back by these same positions, the last two as
            // booleans.
            return new object[]
            {
                searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Filenames.Length, nThreads), 100*(taskIndex%nThreads),
                firstSearch, Utils.BuildType.externalCalculations
            };
        }

        protected override int Id
        {
            get { return taskCombinedSearcher; }
        }

        protected override string MessagePrefix
        {
            get { return "MS/MS " + (firstSearch ? "first search" : "main search"); }
        }
    }
}
