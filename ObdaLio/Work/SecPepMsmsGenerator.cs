/*
 * Runs SecondPeptide.AssembleSecondPeptideMsms once per task, sizing the base from Nthreads,
 * Nfiles and InfoFolder.
 */
using ObdaLio.Basic;
using ObdaLio.Search;
using Utils;

namespace ObdaLio.Work
{
    class SecPepMsmsGenerator : DorleRaWorkDispatcher
    {
        public override void Calculation(string[] args)
        {
            // Here the task index comes first and the parameter file second, so GetArguments must
            // keep that order for the int.Parse of args[0].
            SecondPeptide.AssembleSecondPeptideMsms(int.Parse(args[0]), args[1]);
        }

        readonly ExecutionParams epar;

        internal SecPepMsmsGenerator(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 19; }
        }

        protected override string MessagePrefix
        {
            get { return "Assembling second peptide MS/MS"; }
        }

        /// <summary>
        /// epar stays null; only Calculation, which reads no fields, works on such an instance.
        /// </summary>
        internal SecPepMsmsGenerator()
        {
        }
    }
}
