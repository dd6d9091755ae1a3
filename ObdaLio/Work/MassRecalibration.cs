/*
 * Runs first-search recalibration per task through Recalibration.FirstSearchRecalibration. Each
 * task gets its index, the combined folder and the parameter file.
 */
using ObdaLio.Basic;
using ObdaLio.Matching;

namespace ObdaLio.Work
{
    class MassRecalibration : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MassRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal MassRecalibration() { }

        public override void Calculation(string[] args)
        {
            Recalibration.FirstSearchRecalibration(int.Parse(args[0]), args[1], args[2]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation relies on this order: args[0] parses as the task index, args[1] is the
            // combined folder and args[2] is the parameter file.
            return new object[] {taskIndex, epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 14; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Mass recalibration";
            }
        }
    }
}
