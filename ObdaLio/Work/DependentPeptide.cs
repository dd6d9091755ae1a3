/*
 * Finds dependent peptides with one task per file across Nthreads threads. Each task hands its
 * index and the parameter file to DependentSearch.FindDependentPeptides.
 */
using ObdaLio.Basic;
using ObdaLio.Dependent;

namespace ObdaLio.Work
{
    internal class DependentPeptide : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptide(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal DependentPeptide()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.FindDependentPeptides(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The task index serves as the file index and comes first, matching the int.Parse of
            // args[0] in Calculation.
            return new object[] {taskIndex, epar.ParameterFile};
        }

        protected override int Id
        {
            get { return taskDependentPep; }
        }

        protected override string MessagePrefix
        {
            get { return "Finding Dependent Peptides"; }
        }
    }
}
