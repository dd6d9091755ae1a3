/*
 * Runs the MS/MS connection step per task, handing the parameter file and the task index to
 * MsmsConnection.ConnectMsms.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class MsmsConnector : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public MsmsConnector(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Parameterless instances leave epar null, so only Calculation, which reads its args
        /// alone, works without it.
        /// </summary>
        internal MsmsConnector() { }

        public override void Calculation(string[] args)
        {
            MsmsConnection.ConnectMsms(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 66; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Connecting ms/ms";
            }
        }
    }
}
