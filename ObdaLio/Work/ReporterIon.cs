/*
 * Runs reporter ion quantification per task, passing the parameter file and the task index to
 * ReporterQuantification.Quantify.
 */
using ObdaLio.Basic;
using ObdaLio.Reporter;

namespace ObdaLio.Work
{
    class ReporterIon : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ReporterIon(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// epar stays null here, so only Calculation, which uses its args alone, works on such an
        /// instance.
        /// </summary>
        internal ReporterIon() { }

        public override void Calculation(string[] args)
        {
            ReporterQuantification.Quantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 9; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Reporter quantification";
            }
        }
    }
}
