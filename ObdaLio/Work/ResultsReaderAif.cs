/*
 * Reads AIF search engine results per task by passing the parameter file, the combined folder and
 * the task index to ReadAndromedaResults.ReadSearchEngineResultsAifTask.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class ResultsReaderAif : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderAif(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ResultsReaderAif() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadSearchEngineResultsAifTask(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation reads args in this order and parses the third one, the task index, as an
            // int.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id
        {
            get { return 28; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Reading search engine results (AIF)";
            }
        }
    }
}
