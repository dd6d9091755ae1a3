/*
 * Writes the combined files in one single-threaded task by calling
 * MsmsFileWriting.WriteCombinedFiles with the parameter file, the combined folder and the thread
 * count. firstSearch only changes the progress message.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    internal class CombineFiles : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly bool firstSearch;

        public CombineFiles(ExecutionParams epar, bool firstSearch) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
            this.firstSearch = firstSearch;
        }

        internal CombineFiles()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // epar.Nthreads goes to the calculation itself, because this dispatcher runs one task
            // on one thread.
            return new object[] {epar.ParameterFile, epar.CombinedFolder, epar.Nthreads};
        }

        public override void Calculation(string[] args)
        {
            MsmsFileWriting.WriteCombinedFiles(args[0], args[1], int.Parse(args[2]));
        }

        protected override string MessagePrefix
        {
            get { return "Combining apl files for " + (firstSearch ? "first search" : "main search"); }
        }

        protected override int Id
        {
            get { return taskCombineFiles; }
        }
    }
}
