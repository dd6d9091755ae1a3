/*
 * Runs the mass difference search per task, calling MassDifferenceSearch.FindDifferences with the
 * task index and the parameter file.
 */
using ObdaLio.Basic;
using ObdaLio.MassDiff;

namespace ObdaLio.Work
{
    class MassDifferenceFinder : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public MassDifferenceFinder(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal MassDifferenceFinder() { }

        public override void Calculation(string[] args)
        {
            MassDifferenceSearch.FindDifferences(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Here the index comes first and the parameter file second, the reverse of several
            // sibling dispatchers, and Calculation parses args[0] as the int to match.
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 65; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Mass difference search";
            }
        }
    }
}
