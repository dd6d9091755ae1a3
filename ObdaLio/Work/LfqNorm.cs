/*
 * Runs the label-free normalization step as a single task. The task passes the parameter file, the
 * combined folder, the thread count and the LFQ index to LabelFreeQuantification.CalcNormCoeffs.
 */
using ObdaLio.Basic;
using ObdaLio.Lfq;

namespace ObdaLio.Work
{
    class LfqNorm : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;

        public LfqNorm(ExecutionParams epar, int lfqInd)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqNorm() {}

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex is unused because there is only one task; the thread count from epar is
            // passed on to the callee.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, lfqInd };
        }

        public override void Calculation(string[] args)
        {
            LabelFreeQuantification.CalcNormCoeffs(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Label-free normalization";
            }
        }

        protected override int Id
        {
            get { return 52; }
        }
    }
}
