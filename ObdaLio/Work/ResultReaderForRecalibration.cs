/*
 * Reads search results for recalibration as a job with epar.Nthreads in both base slots. Each task
 * calls ReadAndromedaResults.ReadResults with the combined folder, the parameter file, its index
 * and the thread count.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class ResultReaderForRecalibration : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultReaderForRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nthreads, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ResultReaderForRecalibration() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadResults(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The thread count travels with the index, so each task receives both, for example
            // index 0 of 8.
            return new object[] {epar.CombinedFolder, epar.ParameterFile, taskIndex, epar.Nthreads};
        }


        protected override int Id
        {
            get { return 10; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Read search results for recalibration";
            }
        }
    }
}
