/*
 * Applies the FDR threshold for the SP variant in one single-threaded task through
 * AndromedaEnhancement.FdrThresholdingSp.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    internal class FdrFilterSp : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public FdrFilterSp(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal FdrFilterSp()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The combined folder comes first here, unlike FdrFilter. Calculation parses args[2]
            // as the thread count, so swapping entries would break int.Parse.
            return new object[] {epar.CombinedFolder, epar.ParameterFile, epar.Nthreads};
        }

        public override void Calculation(string[] args)
        {
            AndromedaEnhancement.FdrThresholdingSp(args[0], args[1], int.Parse(args[2]));
        }

        protected override int Id
        {
            get { return taskFdrFilterSp; }
        }

        protected override string MessagePrefix
        {
            get { return "Apply FDR (SP)"; }
        }
    }
}
