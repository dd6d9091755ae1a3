/*
 * Finishes protein assembly in one single-threaded task that passes the combined folder and the
 * parameter file to ProteinAssembly.FinishProteinAssembly. It also returns false for
 * IsFallbackPosition.
 */
using ObdaLio.Basic;
using ObdaLio.ProteinTasks;

namespace ObdaLio.Work
{
    internal class FinishProteinAssembly : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishProteinAssembly(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal FinishProteinAssembly()
        {
        }

        public override void Calculation(string[] args)
        {
            ProteinAssembly.FinishProteinAssembly(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Combined folder first, parameter file second: the same order in which Calculation
            // passes on args[0] and args[1].
            return new object[] {epar.CombinedFolder, epar.ParameterFile};
        }

        protected override int Id
        {
            get { return taskFinishProteinAssembly; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish protein assembly"; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }
    }
}
