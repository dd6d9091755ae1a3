/*
 * Builds the dependent peptide mass histogram in one single-threaded task, passing the parameter
 * file and the thread count to DependentSearch.CalcMassHistogram.
 */
using ObdaLio.Basic;
using ObdaLio.Dependent;

namespace ObdaLio.Work
{
    internal class DependentPeptideHistogram : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptideHistogram(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// epar stays null here. The dispatcher's task switch builds this form, and PerformTask
        /// calls only Calculation on it.
        /// </summary>
        internal DependentPeptideHistogram()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.CalcMassHistogram(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id
        {
            get { return taskDependentPepHistogram; }
        }

        protected override string MessagePrefix
        {
            get { return "Dependent peptide histogram"; }
        }
    }
}
