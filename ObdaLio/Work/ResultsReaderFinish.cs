/*
 * Dispatches FinishSearchEngineResultsNormal once per task index with the parameter file, combined
 * folder and index; unlike the SP finish step it overrides IsFallbackPosition to false.
 */
using ObdaLio.Basic;
using ObdaLio.Search;
using Utils;

namespace ObdaLio.Work
{
    class ResultsReaderFinish : DorleRaWorkDispatcher
    {
        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.FinishSearchEngineResultsNormal(args[0], args[1], int.Parse(args[2]));
        }

        readonly ExecutionParams epar;

        internal ResultsReaderFinish(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles,epar.InfoFolder)
        {
            this.epar = epar;
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The third element is the task index that Calculation parses back with int.Parse.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex }; 
        }

        protected override int Id
        {
            get { return 49; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish search engine results"; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }

        /// <summary>
        /// epar stays null here, so only Calculation is usable on such an instance.
        /// </summary>
        internal ResultsReaderFinish()
        {
        }
    }
}
