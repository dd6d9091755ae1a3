/*
 * Runs Avalon.Quantify as one task on one thread, handing it the parameter file and the combined
 * folder.
 */
using ObdaLio.Basic;
using ObdaLio.Lfq;

namespace ObdaLio.Work
{

    internal class AvalonWorker : DorleRaWorkDispatcher
    {

        private readonly ExecutionParams epar;

        internal AvalonWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// The dispatcher's task switch builds this form. epar stays null, so an instance made this
        /// way can run Calculation but not GetArguments.
        /// </summary>
        internal AvalonWorker()
        {
        }

        public override void Calculation(string[] args)
        {
            Avalon.Quantify(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.CombinedFolder, false};
        }

        protected override int Id
        {
            get { return taskAvalon; }
        }

        protected override string MessagePrefix
        {
            get {return "AVALON"; }
        }

    }
}
