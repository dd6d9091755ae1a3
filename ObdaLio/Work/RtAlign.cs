/*
 * Runs retention time alignment as a single task: the base gets one thread and one task, while
 * Nthreads goes to RetentionTimeAlignment.Align as an argument.
 */
using ObdaLio.Basic;
using ObdaLio.Matching;
using MsLib.Search;
using Utils;

namespace ObdaLio.Work
{
    class RtAlign : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal RtAlign(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal RtAlign() : base() { }

        protected override object[] GetArguments(int taskIndex)
        {    

            // taskIndex is ignored here, and Calculation parses args[1] back to the thread count.
            return new object[] {epar.ParameterFile, epar.Nthreads};
            
        }

        public override void Calculation(string[] args)
        {
            RetentionTimeAlignment.Align(args[0], int.Parse(args[1]));
        }

        protected override int Id
        {
            get { return 20; }
        }

        protected override string MessagePrefix
        {
            get { return "Retention time alignment"; }
        }

        /// <summary>
        /// Labels the task with the file name at its index in epar.Filenames.
        /// </summary>
        protected override string  GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
