/*
 * Runs de novo sequencing one file at a time: Nfiles tasks on a single thread. Each task gets its
 * file index, the thread count, the parameter file and the info folder.
 */
using ObdaLio.Basic;
using ObdaLio.Denovo;

namespace ObdaLio.Work
{
    internal class DenovoSequencer : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DenovoSequencer(ExecutionParams epar)
            : base(1, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal DenovoSequencer()
        {
        }

        public override void Calculation(string[] args)
        {
            DenovoSequencing.Go(int.Parse(args[0]), int.Parse(args[1]), args[2], args[3]);
        }

        protected override sealed object[] GetArguments(int taskIndex)
        {
            // epar.Nthreads goes to DenovoSequencing.Go rather than to the dispatcher, whose own
            // thread count is 1.
            return new object[] {taskIndex, epar.Nthreads, epar.ParameterFile, epar.InfoFolder};
        }

        protected override int Id
        {
            get { return taskDeNovoSequencing; }
        }

        protected override string MessagePrefix
        {
            get { return "De-novo sequencing "; }
        }
    }
}
