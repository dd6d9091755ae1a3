/*
 * Extends dependent peptides with one task per file over Nthreads threads. Each task calls
 * DependentSearch.IncompletePeptides with the parameter file and its file index.
 */
using ObdaLio.Basic;
using ObdaLio.Dependent;

namespace ObdaLio.Work
{
    internal class DependentExtendedPeptide : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentExtendedPeptide(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal DependentExtendedPeptide()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.IncompletePeptides(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Unlike DependentPeptide, the parameter file comes first and the task index second,
            // and Calculation reads them in that order.
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id
        {
            get { return taskDependentExtendedPep; }
        }

        protected override string MessagePrefix
        {
            get { return "Extending dependent peptides"; }
        }
    }
}
