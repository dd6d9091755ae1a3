/*
 * Wraps the AIF identification filter as a dispatcher job. Each task's parameter file and index go
 * through GetArguments, come back as strings in Calculation and reach
 * DorleRaTasks.FilterIdentificationsAif.
 */
using ObdaLio.Basic;

namespace ObdaLio.Work
{
    class IdentificationFilterAif : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IdentificationFilterAif(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal IdentificationFilterAif() { }

        public override void Calculation(string[] args)
        {
            DorleRaTasks.FilterIdentificationsAif(args[0], int.Parse(args[1]));
        }

        /// <summary>
        /// Keep this order in step with Calculation: position 0 is the parameter file and position
        /// 1 is the task index that it parses as an int.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 33; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Filter identifications (AIF)";
            }
        }

        public override bool IsFallbackPosition
        {
            get
            {
                return false;
            }
        }
    }
}
