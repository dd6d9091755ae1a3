/*
 * Runs the protein assembly preparation as a single task that gives
 * ProteinAssembly.PrepareProteinAssembly the combined folder and the parameter file.
 */
using ObdaLio.Basic;
using ObdaLio.ProteinTasks;

namespace ObdaLio.Work
{
    class PrepareProteinAssembly : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareProteinAssembly(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal PrepareProteinAssembly() { }

        public override void Calculation(string[] args)
        {
            ProteinAssembly.PrepareProteinAssembly(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.CombinedFolder, epar.ParameterFile};
        }

        protected override int Id
        {
            get { return 43; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Prepare protein assembly";  
            }
        }

        /// <summary>
        /// This returns true, unlike ProteinAssembler, IdentificationFilter,
        /// IdentificationFilterAif and ResultsReaderAifFinish, which all return false.
        /// </summary>
        public override bool IsFallbackPosition
        {
            get
            {
                return true;
            }
        }
    }
}
