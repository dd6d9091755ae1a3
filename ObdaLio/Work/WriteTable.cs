/*
 * Writes output tables through TableUtils.WriteTables, once per task index, with a task count the
 * caller passes as nmatrix; IsFallbackPosition is overridden to false.
 */
using ObdaLio.Basic;
using ObdaLio.Table;
using Utils;

namespace ObdaLio.Work
{
    class WriteTable : DorleRaWorkDispatcher
    {
        public override void Calculation(string[] args)
        {
            TableUtils.WriteTables(args[0], args[1], int.Parse(args[2]));
        }

        readonly ExecutionParams epar;

        /// <summary>
        /// nmatrix fills the base slot that the other dispatchers here fill with Nfiles.
        /// </summary>
        internal WriteTable(ExecutionParams epar, int nmatrix) : base(epar.Nthreads, nmatrix,epar.InfoFolder)
        {
            this.epar = epar;
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The task index stays third so that Calculation can parse args[2].
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex }; 
        }

        protected override int Id
        {
            get { return 17; }
        }

        protected override string MessagePrefix
        {
            get { return "Writing tables"; }
        }

        public override bool IsFallbackPosition
        {
            get
            {
                return false;
            }
        }

        internal WriteTable()
        {
        }
    }
}
