/*
 * Runs ProteinAssembly.ProcessUPeptidesX once per task with the combined folder, parameter file
 * and task index, and overrides IsFallbackPosition to false.
 */
using ObdaLio.Basic;
using ObdaLio.ProteinTasks;
using Utils;

namespace ObdaLio.Work
{
    class UPeptideAssembler : DorleRaWorkDispatcher
    {
        public override bool IsFallbackPosition { get { return false; } }

        public override void Calculation(string[] args)
        {
            // args[2] is the task index, parsed back from the third element that GetArguments
            // returns.
            ProteinAssembly.ProcessUPeptidesX(args[0], args[1], int.Parse(args[2]));
        }

        readonly ExecutionParams epar;

        public UPeptideAssembler(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles,epar.InfoFolder)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so only Calculation can be used on such an instance.
        /// </summary>
        internal UPeptideAssembler()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }


        protected override int Id
        {
            get {   return 69; }
        }

        protected override string MessagePrefix
        {
            get { return "Assembling unidentified peptides"; }
        }
    }
}
