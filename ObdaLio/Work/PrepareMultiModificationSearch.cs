/*
 * Runs the multi-modification search preparation as one task, passing the parameter file and the
 * combined folder to MultiModificationSearch.PrepareMultiModificationSearch.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class PrepareMultiModificationSearch : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// With 1 and 1 given to the base, GetArguments ignores taskIndex and returns the same pair
        /// for the single task.
        /// </summary>
        public PrepareMultiModificationSearch(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal PrepareMultiModificationSearch() { }

        public override void Calculation(string[] args)
        {
            MultiModificationSearch.PrepareMultiModificationSearch(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.CombinedFolder};
        }

        protected override int Id
        {
            get { return 61; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Multi modification search preparation";
            }
        }
    }
}
