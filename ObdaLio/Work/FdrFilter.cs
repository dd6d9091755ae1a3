/*
 * Applies the FDR threshold in one single-threaded task through
 * AndromedaEnhancement.FdrThresholding, given the parameter file, the thread count and the
 * combined folder. It also answers false to IsFallbackPosition.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    internal class FdrFilter : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public FdrFilter(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal FdrFilter()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order differs from FdrFilterSp: parameter file, thread count, combined folder.
            // Calculation reads them in exactly this order.
            return new object[] {epar.ParameterFile, epar.Nthreads, epar.CombinedFolder};
        }


        public override void Calculation(string[] args)
        {
            AndromedaEnhancement.FdrThresholding(args[0], int.Parse(args[1]), args[2]);
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }

        protected override int Id
        {
            get { return taskFdrFilter; }
        }

        protected override string MessagePrefix
        {
            get { return "Applying FDR"; }
        }
    }
}
