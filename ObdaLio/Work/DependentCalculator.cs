/*
 * Finishes the dependent peptide calculations in one single-threaded task that passes the
 * parameter file and epar.Nthreads to DependentSearch.DependentCalculation. Its Id,
 * taskFinishDependentPep, is the constant the dispatcher's switch maps back to this class.
 */
using ObdaLio.Basic;
using ObdaLio.Dependent;

namespace ObdaLio.Work
{
    internal class DependentCalculator : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public DependentCalculator(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal DependentCalculator()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Positions match Calculation: the parameter file first, then the thread count, which
            // is read back with int.Parse.
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.DependentCalculation(args[0], int.Parse(args[1]));
        }

        protected override string MessagePrefix
        {
            get { return "Finish dependent peptide calculations"; }
        }

        protected override int Id
        {
            get { return taskFinishDependentPep; }
        }
    }
}
