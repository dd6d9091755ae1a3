/*
 * Runs label-free quantification as a job sized by epar.Nthreads. Each task calls
 * LabelFreeQuantification.Quantify with the parameter file, the combined folder, its task index,
 * the thread count and the LFQ index.
 */
using ObdaLio.Basic;
using ObdaLio.Lfq;

namespace ObdaLio.Work
{
    class LfqQuant : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;

        public LfqQuant(ExecutionParams epar, int lfqInd)
            : base(epar.Nthreads, epar.Nthreads, epar.InfoFolder)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqQuant() {}

        protected override object[] GetArguments(int taskIndex)
        {
            // nThreads is the inherited value, so each task receives both its index and the total,
            // for example index 2 of 4.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex, nThreads, lfqInd };
        }

        public override void Calculation(string[] args)
        {
            LabelFreeQuantification.Quantify(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]));
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Label-free quantification";
            }
        }

        protected override int Id
        {
            get { return 54; }
        }
    }
}
