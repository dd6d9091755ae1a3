/*
 * Prepares the combined folder in one single-threaded task that passes the parameter file and the
 * combined folder to DorleRaTasks.Configure.
 */
using ObdaLio.Basic;

namespace ObdaLio.Work
{
    internal class ConfigureCombinedFolder : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ConfigureCombinedFolder(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null. Instances made this way, as the dispatcher's task switch makes them,
        /// can run Calculation but not GetArguments.
        /// </summary>
        internal ConfigureCombinedFolder()
        {
        }

        public override void Calculation(string[] args)
        {
            DorleRaTasks.Configure(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.CombinedFolder};
        }

        protected override int Id
        {
            get { return taskConfigureCombinedFolder; }
        }

        protected override string MessagePrefix
        {
            get { return "Preparing combined folder "; }
        }
    }
}
