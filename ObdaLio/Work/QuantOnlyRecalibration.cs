/*
 * Runs quantification-only processing per task through QuantificationOnly.QuantOnly, passing the
 * parameter file and the task index. Each task is labelled with the file name at that index.
 */
using ObdaLio.Basic;
using ObdaLio.Matching;

namespace ObdaLio.Work
{
    class QuantOnlyRecalibration : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public QuantOnlyRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal QuantOnlyRecalibration() { }

        /// <summary>
        /// taskIndex must be a valid index into epar.Filenames, or this throws.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }

        public override void Calculation(string[] args)
        {
            QuantificationOnly.QuantOnly(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation parses args[1] back as the task index.
            return new object[] { epar.ParameterFile, taskIndex};
        }

        protected override int Id
        {
            get { return 63; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Quantification-only";  
            }
        }
    }
}
