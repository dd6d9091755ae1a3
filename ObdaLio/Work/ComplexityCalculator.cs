/*
 * Estimates complexity once per file, running Nfiles tasks over Nthreads threads. Each task hands
 * its index and the parameter file to PeakListLayer.CalcComplexityData.
 */
using ObdaLio.Basic;
using ObdaLio.Data;

namespace ObdaLio.Work
{
    internal class ComplexityCalculator : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ComplexityCalculator(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ComplexityCalculator()
        {
        }

        public override void Calculation(string[] args)
        {
            // Reads the arguments in the order GetArguments lists them, so the task index comes
            // first.
            PeakListLayer.CalcComplexityData(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {taskIndex, epar.ParameterFile};
        }

        protected override int Id
        {
            get { return taskComplexityCalculation; }
        }

        protected override string MessagePrefix
        {
            get { return "Estimating complexity"; }
        }
    }
}
