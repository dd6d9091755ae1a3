/*
 * Finishes writing the output tables in one single-threaded task through TableUtils.FinishTables.
 * Like FinishProteinAssembly, it returns false for IsFallbackPosition.
 */
using ObdaLio.Basic;
using ObdaLio.Table;

namespace ObdaLio.Work
{
    internal class FinishTable : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishTable(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// epar stays null in this form, which the dispatcher's switch builds in order to call
        /// Calculation.
        /// </summary>
        internal FinishTable()
        {
        }

        public override void Calculation(string[] args)
        {
            TableUtils.FinishTables(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Combined folder, then parameter file, read back in that order by Calculation.
            return new object[] {epar.CombinedFolder, epar.ParameterFile};
        }

        protected override int Id
        {
            get { return taskWriteTableFinish; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish writing tables "; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }
    }
}
