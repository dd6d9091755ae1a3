/*
 * Reads search engine results per task: ReadAndromedaResults.ReadSearchEngineResultsNormalTask
 * gets the parameter file, the combined folder and the task index.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class ResultsReader : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReader(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ResultsReader() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadSearchEngineResultsNormalTask(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order is parameter file, combined folder, index, which reverses the first two of
            // ResultReaderForRecalibration; Calculation reads them in this order.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id
        {
            get { return 27; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Reading search engine results";
            }
        }
    }
}
