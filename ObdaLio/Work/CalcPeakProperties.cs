/*
 * Runs the peak-property calculation as a dispatcher job. GetArguments packs the parameter file
 * and the task index for each task, and Calculation parses them back and calls
 * PeakProperties.CalcPeakProperties.
 */
using ObdaLio.Basic;
using ObdaLio.Features;

namespace ObdaLio.Work
{
    class CalcPeakProperties : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal CalcPeakProperties(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal CalcPeakProperties() { }

        public override void Calculation(string[] args)
        {
            // The args arrive as strings in the order GetArguments builds them, so args[1] is the
            // task index and must parse as an int.
            PeakProperties.CalcPeakProperties(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id
        {
            get { return 45; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Calculating peak properties";  
            }
        }
    }
}
