/*
 * Dispatches the between-runs best-hit search for one split. Each task passes the parameter file,
 * the combined folder, its task index and the split number to
 * BetweenRunsMatching.FindBestSearchEngineHits1. Unlike most of its siblings, it takes plain
 * values instead of an ExecutionParams.
 */
using ObdaLio.Matching;

namespace ObdaLio.Work
{
    public class IdentifyMatches : DorleRaWorkDispatcher
    {
        private readonly int isplit;
        private readonly string combinedFolder;
        private readonly string mqparFile;

        public IdentifyMatches(int nthreads, string combinedFolder, string mqparFile, int nfiles, int isplit, string infoFolder)
            : base(nthreads, nfiles, infoFolder)
        {
            this.isplit = isplit;
            this.combinedFolder = combinedFolder;
            this.mqparFile = mqparFile;
        }

        internal IdentifyMatches() { }

        public override void Calculation(string[] args)
        {
            BetweenRunsMatching.FindBestSearchEngineHits1(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, combinedFolder, taskIndex, isplit };
        }

        protected override int Id
        {
            get { return 64; }
        }

        protected override string MessagePrefix
        {
            get
            {
                // The split number keeps the messages of different splits apart; for example,
                // isplit 2 gives "Identify matches 2".
                return "Identify matches " + isplit;
            }
        }
    }
}
