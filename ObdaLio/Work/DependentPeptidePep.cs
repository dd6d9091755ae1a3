/*
 * Calculates PEP for dependent peptides in one single-threaded task that hands the parameter file
 * and the thread count to DependentSearch.CalcPep.
 */
using ObdaLio.Basic;
using ObdaLio.Dependent;

namespace ObdaLio.Work
{
    internal class DependentPeptidePep : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptidePep(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal DependentPeptidePep()
        {
        }

        public override void Calculation(string[] args)
        {
            // Reads args in GetArguments order: the parameter file, then the thread count parsed
            // as an integer.
            DependentSearch.CalcPep(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id
        {
            get { return taskDependentPeptidePep; }
        }

        protected override string MessagePrefix
        {
            get { return "Dependent peptide PEP"; }
        }
    }
}
