/*
 * Computes and applies the dependent peptide FDR in one single-threaded task.
 * DependentSearch.CalcAndFilterFdr receives the parameter file and epar.Nthreads.
 */
using ObdaLio.Basic;
using ObdaLio.Dependent;

namespace ObdaLio.Work
{
    internal class DependentPeptideApplyFdr : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptideApplyFdr(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal DependentPeptideApplyFdr()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.CalcAndFilterFdr(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The thread count goes to the calculation itself, because the dispatcher was built
            // with one thread and one task.
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id
        {
            get { return taskDependentPeptideFdr; }
        }

        protected override string MessagePrefix
        {
            get { return ("Dependent peptide apply FDR"); }
        }
    }
}
