/*
 * Re-quantifies dependent peptides with one task per file over Nthreads threads. Each task calls
 * ReQuantification.ReQuantifyDependentPeptides with the parameter file and its file index.
 */
using ObdaLio.Basic;
using ObdaLio.Features;

namespace ObdaLio.Work
{
    internal class DependentRequantification : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentRequantification(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal DependentRequantification()
        {
        }

        public override void Calculation(string[] args)
        {
            ReQuantification.ReQuantifyDependentPeptides(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Each task index from 0 to Nfiles - 1 selects one file. With Nfiles 3, the tasks send
            // 0, 1 and 2.
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id
        {
            get { return taskDependentRequant; }
        }

        protected override string MessagePrefix
        {
            get { return "Re-quantifying dependent peptides"; }
        }
    }
}
