/*
 * Runs Recalibration.PrepareSearches as one task with the parameter file, the thread count and the
 * info folder.
 */
using ObdaLio.Basic;
using ObdaLio.Matching;
using Utils;

namespace ObdaLio.Work
{
    class SearchPreparation : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public SearchPreparation(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal SearchPreparation() : base() { }

        public override void Calculation(string[] args)
        {
            Recalibration.PrepareSearches(args[0], int.Parse(args[1]), args[2]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // infoFolder is the base class field, not an epar value; the thread count goes second
            // so Calculation can parse args[1] as an int.
            return new object[] { epar.ParameterFile, epar.Nthreads, infoFolder };
        }

        protected override int  Id
        {
            get { return 67; }
        }

        protected override string MessagePrefix
        {
            get { return "Preparing searches"; }
        }
    }
}
