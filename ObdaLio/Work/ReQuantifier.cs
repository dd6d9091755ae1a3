/*
 * Runs re-quantification per task, giving ReQuantification.ReQuantify the parameter file and the
 * task index. Each task is labelled with the entry of epar.Filenames at that index.
 */
using ObdaLio.Basic;
using ObdaLio.Features;

namespace ObdaLio.Work
{
    class ReQuantifier : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ReQuantifier(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ReQuantifier() { }

        public override void Calculation(string[] args)
        {
            // args[1] parses back to the task index that GetArguments packed second.
            ReQuantification.ReQuantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 15; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Re-quantification";
            }
        }

        /// <summary>
        /// This fails unless taskIndex lies within epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
