/*
 * Wraps the SP identification filter as a dispatcher job. The parameter file and task index are
 * packed by GetArguments and parsed back in Calculation for DorleRaTasks.FilterIdentificationsSp.
 */
using ObdaLio.Basic;

namespace ObdaLio.Work
{
    class IdentificationFilterSp : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IdentificationFilterSp(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal IdentificationFilterSp() { }

        public override void Calculation(string[] args)
        {
            // args[1] must parse as an int because it is the task index packed second.
            DorleRaTasks.FilterIdentificationsSp(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 35; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Filtering identifications (SP)";
            }
        }
    }
}
