/*
 * Runs library matching as a single task that calls LibraryMatch.MatchFile with the parameter file
 * and epar.Nthreads.
 */
using ObdaLio.Basic;
using ObdaLio.Matching;

namespace ObdaLio.Work
{
    public class LibraryFileMatch : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public LibraryFileMatch(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal LibraryFileMatch() { }

        public override void Calculation(string[] args)
        {
            LibraryMatch.MatchFile(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex is not used, and the thread count from epar is handed to the single task.
            return new object[] { epar.ParameterFile, epar.Nthreads }; 
        }

        protected override int Id
        {
            get { return 76; }
        }

        protected override string MessagePrefix
        {
            get { return "Match2"; }
        }
    }
}
