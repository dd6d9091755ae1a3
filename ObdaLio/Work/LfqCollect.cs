/*
 * Runs the label-free collect step as a single task. The task passes the parameter file, the
 * combined folder, the thread count and the LFQ index to LabelFreeQuantification.Collect.
 */
using ObdaLio.Basic;
using ObdaLio.Lfq;

namespace ObdaLio.Work
{
    class LfqCollect : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;

        public LfqCollect(ExecutionParams epar, int lfqInd)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqCollect() {}

        protected override object[] GetArguments(int taskIndex)
        {
            // The whole of epar.Nthreads goes to the one task while the base gets 1 and 1, and
            // taskIndex is unused.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, lfqInd };
        }

        public override void Calculation(string[] args)
        {
            LabelFreeQuantification.Collect(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Label-free collect";
            }
        }

        protected override int Id
        {
            get { return 50; }
        }
    }
}
