/*
 * Tests raw files per task: DorleRaTasks.TestFile receives the task index and the parameter file,
 * and GetComment reports the matching entry of epar.Filenames.
 */
using ObdaLio.Basic;

namespace ObdaLio.Work
{
    class RawFileTester : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal RawFileTester(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal RawFileTester() { }

        public override void Calculation(string[] args)
        {
            DorleRaTasks.TestFile(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index comes first, and Calculation parses args[0] as the int.
            return new object[] {taskIndex, epar.ParameterFile}; 
        }

        protected override int Id
        {
            get { return 56; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Testing files";  
            }
        }

        /// <summary>
        /// This throws unless taskIndex is a valid index into epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
