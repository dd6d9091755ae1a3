/*
 * Matches between runs with one task per precursor charge, running up to nThreads of them at once.
 * Each task passes the combined folder, the parameter file and its charge to
 * BetweenRunsMatching.Match.
 */
using ObdaLio.Matching;

namespace ObdaLio.Work
{
    public class BetweenRunsMatch : DorleRaWorkDispatcher
    {
        private readonly string combinedFolder;
        private readonly string mqparFile;

        public BetweenRunsMatch(int nThreads, string infoFolder, string combinedFolder, int maxCharge, string mqparFile)
            : base(nThreads, maxCharge - 1 + 1, infoFolder)
        {
            this.combinedFolder = combinedFolder;
            this.mqparFile = mqparFile;
        }

        internal BetweenRunsMatch()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Shifts the zero-based task index to a charge. With maxCharge 4, tasks 0 to 3 send
            // charges 1 to 4.
            return new object[] {combinedFolder, mqparFile, 1 + taskIndex};
        }

        public override void Calculation(string[] args)
        {
            BetweenRunsMatching.Match(args[0], args[1], int.Parse(args[2]));
        }

        protected override string MessagePrefix
        {
            get { return "Matching between runs by charge"; }
        }

        protected override int Id
        {
            get { return taskBetweenRunsMatching; }
        }
    }
}
