/*
 * Computes the FDR for matching between runs per task. Each call gets the combined folder, the
 * parameter file and the task index, and GetComment names each task after the entry of
 * epar.Filenames at that index.
 */
using ObdaLio.Basic;
using ObdaLio.Matching;

namespace ObdaLio.Work
{
    class MatchingBetweenRunsFdr : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public MatchingBetweenRunsFdr(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal MatchingBetweenRunsFdr() { }

        protected override object[] GetArguments(int taskIndex)
        {
            return
                new object[]
                    {
                        epar.CombinedFolder,
                        epar.ParameterFile,
                        taskIndex
                    };
        }

        public override void Calculation(string[] args)
        {
            // args[2] is the task index that GetArguments packed last.
            BetweenRunsMatchingFdr.Calculate(args[0], args[1], int.Parse(args[2]));
        }

        protected override string MessagePrefix
        {
            get
            {
                return "FDR for matching between runs";
            }
        }

        /// <summary>
        /// This fails unless taskIndex is a valid index into epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }

        protected override int Id
        {
            get { return 30; }
        }
    }
}
