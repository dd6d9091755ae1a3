/*
 * Two dispatchers for the SP path of reading search engine results. ResultsReaderSp runs
 * ReadSearchEngineResultsSpTask and ResultsReaderSpFinish runs FinishSearchEngineResultsSp, each
 * once per task index with the parameter file and the combined folder. Both size the base from
 * Nthreads, Nfiles and InfoFolder, and differ only in the method they call, their Id and their
 * message.
 */
using ObdaLio.Basic;
using ObdaLio.Search;
using Utils;

namespace ObdaLio.Work
{
    class ResultsReaderSp : DorleRaWorkDispatcher
    {
        public override void Calculation(string[] args)
        {
            // args[2] is parsed as an int, so the task index must stay third in GetArguments.
            ReadAndromedaResults.ReadSearchEngineResultsSpTask(args[0], args[1], int.Parse(args[2]));
        }

        readonly ExecutionParams epar;

        internal ResultsReaderSp(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles,epar.InfoFolder)
        {
            this.epar = epar;
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex }; 
        }

        protected override int Id { get { return 29; } }

        protected override string MessagePrefix
        {
            get { return "Reading search engine results (SP)"; }
        }

        /// <summary>
        /// Leaves epar null, so an instance built this way can run Calculation, which reads no
        /// fields, but not GetArguments.
        /// </summary>
        internal ResultsReaderSp() {
        }
    }

    class ResultsReaderSpFinish : DorleRaWorkDispatcher
    {
        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.FinishSearchEngineResultsSp(args[0], args[1], int.Parse(args[2]));
        }

        readonly ExecutionParams epar;

        internal ResultsReaderSpFinish(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles,epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Same argument order as ResultsReaderSp, which the int.Parse of args[2] in Calculation
        /// relies on.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex }; 
        }

        protected override int Id
        {
            get { return 53; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish search engine results (SP)"; }
        }

        internal ResultsReaderSpFinish()
        {
        }
    }
}
