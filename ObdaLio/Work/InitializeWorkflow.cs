/*
 * Runs workflow initialization as a single-task job that hands the combined folder and the
 * parameter file to DorleRaTasks.InitWorkflow.
 */
using ObdaLio.Basic;

namespace ObdaLio.Work
{
    class InitializeWorkflow : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal InitializeWorkflow(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal InitializeWorkflow() {}

        public override void Calculation(string[] args)
        {
            DorleRaTasks.InitWorkflow(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 48; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Configuring";
            }
        }
    }
}
