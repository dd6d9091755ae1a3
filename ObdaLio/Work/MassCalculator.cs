/*
 * Precomputes masses per task by passing the parameter file and the task index to
 * MassCalc.PrecalcMasses. GetComment labels each task with the entry of epar.Filenames at the same
 * index.
 */
using ObdaLio.Basic;
using ObdaLio.Features;

namespace ObdaLio.Work
{
    class MassCalculator : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public MassCalculator(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal MassCalculator() { }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        public override void Calculation(string[] args)
        {
            // args[1] parses back to the task index that GetArguments packed second.
            MassCalc.PrecalcMasses(args[0], int.Parse(args[1]));
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Calculating masses";
            }
        }

        protected override int Id
        {
            get
            {
                return 13;
            }
        }

        /// <summary>
        /// This throws unless taskIndex is a valid index into epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
