/*
 * Wraps the MS/MS identification filter as a dispatcher job. GetArguments packs the parameter file
 * and the task index, and Calculation parses them back from strings and hands them to
 * DorleRaTasks.FilterIdentifications.
 */
using ObdaLio.Basic;

namespace ObdaLio.Work
{
    class IdentificationFilter : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IdentificationFilter(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// The parameterless form leaves epar null, so GetArguments would throw on such an
        /// instance; Calculation reads only its args.
        /// </summary>
        internal IdentificationFilter() { }

        public override void Calculation(string[] args)
        {
            DorleRaTasks.FilterIdentifications(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 31; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Filter identifications (MS/MS)";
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
