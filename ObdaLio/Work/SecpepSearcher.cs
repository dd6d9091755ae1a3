/*
 * Runs the second peptide search once per raw file task through
 * AndromedaAnalysis.SecpepSearchFile, with the search folder supplied by the caller and the
 * combined folder taken from epar. GetArguments builds six values that Calculation parses back by
 * position, ending with the external-calculation build flag.
 */
using System;
using System.Linq;
using ObdaLio.Basic;
using MsLib.Search;
using Utils;

namespace ObdaLio.Work
{
    class SecpepSearcher : DorleRaWorkDispatcher
    {
        public override void Calculation(string[] args)
        {
            // Positions 2 to 4 are parsed as ints and position 5 as a bool, so GetArguments must
            // keep this order; bool.Parse accepts True or False in any case.
            AndromedaAnalysis.SecpepSearchFile(args[0],args[1],int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), bool.Parse(args[5]));
        }

        private readonly ExecutionParams epar;
        private readonly string searchFolder;

        public SecpepSearcher( ExecutionParams epar,string searchFolder ) : base(epar.Nthreads,epar.Nfiles,epar.InfoFolder)
        {
            this.epar = epar;
            this.searchFolder = searchFolder;
        }

        /// <summary>
        /// Example: with nThreads 4, task 6 sits in slot 6 % 4 = 2 and gets offset 200.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            // The count is the number of tasks (one per raw file), and the offset is 100 times the
            // thread slot, so tasks running together get distinct offsets.
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex,
                                  epar.Filenames.Length, 100 * (taskIndex % nThreads),
                                  BuildType.externalCalculations};
        }


        protected override int Id
        {
            get { return 71; }
        }

        protected override string MessagePrefix
        {
            get { return "Second peptide search"; }
        }

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }

        internal SecpepSearcher() { }
    }
}
