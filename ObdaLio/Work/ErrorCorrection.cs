/*
 * Computes error correction in one single-threaded task, passing the parameter file and
 * epar.Nthreads to MassCalc.CalcErrorCorrection.
 */
using ObdaLio.Basic;
using ObdaLio.Features;

namespace ObdaLio.Work
{
    internal class ErrorCorrection : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ErrorCorrection(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// The dispatcher's task switch builds this form. epar stays null, so it can run
        /// Calculation but not GetArguments.
        /// </summary>
        internal ErrorCorrection()
        {
        }

        public override void Calculation(string[] args)
        {
            MassCalc.CalcErrorCorrection(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id
        {
            get { return taskErrorCorrection; }
        }

        protected override string MessagePrefix
        {
            get { return "Correcting errors"; }
        }
    }
}
