/*
 * Prepares MS/MS data for the main search per task by calling
 * MsmsFileWriting.PrepareMsmsMainSearch with the task index and the parameter file. GetComment
 * labels each task with the file name at that index.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class MsmsPreparationForMainSearch : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MsmsPreparationForMainSearch(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal MsmsPreparationForMainSearch() { }

        public override void Calculation(string[] args)
        {
            MsmsFileWriting.PrepareMsmsMainSearch(int.Parse(args[0]), args[1]);   
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index comes first here, to match Calculation's int.Parse(args[0]).
            return new object[] {taskIndex, epar.ParameterFile};
        }

        protected override int Id
        {
            get { return 12; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "MS/MS preparation for main search";
            }
        }

        /// <summary>
        /// taskIndex must be a valid index into epar.Filenames, or this throws.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
