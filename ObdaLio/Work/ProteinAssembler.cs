/*
 * Assembles proteins per task. Each call to ProteinAssembly.ProcessPeptidesX gets the combined
 * folder, the parameter file and the task index, while epar.Nthreads and epar.Nfiles go to the
 * base.
 */
using ObdaLio.Basic;
using ObdaLio.ProteinTasks;

namespace ObdaLio.Work
{
    class ProteinAssembler : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public ProteinAssembler(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ProteinAssembler() { }

        public override bool IsFallbackPosition
        {
            get
            {
                return false;
            }
        }

        public override void Calculation(string[] args)
        {
            ProteinAssembly.ProcessPeptidesX(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation expects this order: the folder, then the parameter file, then the index
            // that it parses from args[2].
            return new object[] {epar.CombinedFolder, epar.ParameterFile, taskIndex};
        }

        protected override int Id
        {
            get { return 41; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Assembling proteins";  
            }
        }
    }
}
