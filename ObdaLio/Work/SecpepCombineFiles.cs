/*
 * Combines second peptide files in one task, handing Nthreads to
 * SecondPeptide.SecpepWriteCombinedFiles instead of to the base.
 */
using ObdaLio.Basic;
using ObdaLio.Search;
using Utils;

namespace ObdaLio.Work
{
    class SecpepCombineFiles : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// One thread and one task in the base, so the whole combine runs as a single call.
        /// </summary>
        public SecpepCombineFiles(ExecutionParams epar) : base(1,1,epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal SecpepCombineFiles(): base() { }

        protected override object[] GetArguments(int taskIndex)
        {
            // The combined folder comes before the parameter file here, and Calculation parses
            // args[2] back to the thread count.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args)
        {
            SecondPeptide.SecpepWriteCombinedFiles(args[0],args[1], int.Parse(args[2]));
        }

        protected override string MessagePrefix {
            get { return "Combining second peptide files"; }
        }

        protected override int  Id
        {
            get { return 36; }
        }
    }
}
