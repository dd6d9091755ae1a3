/*
 * Runs table preparation as one task whose only argument is the parameter file, which is passed to
 * TableUtils.PrepareTables.
 */
using ObdaLio.Basic;
using ObdaLio.Table;

namespace ObdaLio.Work
{
    class PrepareTable : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareTable(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal PrepareTable() { }

        public override void Calculation(string[] args)
        {
            TableUtils.PrepareTables(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The array has one element: Calculation reads only args[0], and taskIndex is not
            // used.
            return new object[] { epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 16; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Prepare writing tables ";
            }
        }
    }
}
