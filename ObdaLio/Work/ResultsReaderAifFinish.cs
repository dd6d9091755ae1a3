/*
 * Finishes the AIF search engine results per task.
 * ReadAndromedaResults.FinishSearchEngineResultsAif receives the parameter file, the combined
 * folder and the task index.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class ResultsReaderAifFinish : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderAifFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ResultsReaderAifFinish() { }

        /// <summary>
        /// This is fixed at false; among these dispatchers only PrepareProteinAssembly returns
        /// true.
        /// </summary>
        public override bool IsFallbackPosition
        {
            get
            {
                return false;
            }
        }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.FinishSearchEngineResultsAif(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The same order as ResultsReaderAif: the parameter file, then the combined folder,
            // then the index that Calculation parses from args[2].
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id
        {
            get { return 51; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Finish search engine results (AIF)";
            }
        }
    }
}
