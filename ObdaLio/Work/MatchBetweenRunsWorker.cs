/*
 * Runs matching between runs as one task that passes the parameter file, the combined folder, the
 * info folder and epar.Nthreads to BetweenRunsMatching.Match.
 */
using ObdaLio.Basic;
using ObdaLio.Matching;

namespace ObdaLio.Work
{
    class MatchBetweenRunsWorker : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsWorker(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal MatchBetweenRunsWorker()
        {
        }

        public override void Calculation(string[] args)
        {
            BetweenRunsMatching.Match(args[0], args[1], args[2], int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // infoFolder is the inherited field rather than a value read from epar, and taskIndex
            // is ignored because there is only one task.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, infoFolder, epar.Nthreads};
        }

        protected override int Id
        {
            get { return 4; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Matching between runs";
            }
        }
    }
}
