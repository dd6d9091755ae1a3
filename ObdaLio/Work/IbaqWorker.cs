/*
 * Runs iBAQ quantification in one single-threaded task by passing the parameter file and the
 * combined folder to Ibaq.Quantify.
 */
using ObdaLio.Basic;
using ObdaLio.Lfq;

namespace ObdaLio.Work
{
    internal class IbaqWorker : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IbaqWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null. The dispatcher builds this form to call Calculation alone.
        /// </summary>
        internal IbaqWorker()
        {
        }

        public override void Calculation(string[] args)
        {
            Ibaq.Quantify(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.CombinedFolder};
        }

        protected override int Id
        {
            get { return taskIbaq; }
        }

        protected override string MessagePrefix
        {
            get { return "iBAQ"; }
        }
    }
}
