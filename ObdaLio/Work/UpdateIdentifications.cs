/*
 * Runs ProteinAssembly.UpdateIdentifications once per task, sizing the base from Nthreads, Nfiles
 * and InfoFolder and passing the combined folder, parameter file and task index.
 */
using System;
using ObdaLio.Basic;
using ObdaLio.ProteinTasks;
using Utils;

namespace ObdaLio.Work
{
    class UpdateIdentifications : DorleRaWorkDispatcher
    {
        public override void Calculation(string[] args)
        {
            ProteinAssembly.UpdateIdentifications(args[0], args[1], int.Parse(args[2]));
        }

        readonly ExecutionParams epar;

        public UpdateIdentifications(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles,epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal UpdateIdentifications()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Object is System.Object, the same type as object; the task index must stay third for
            // the int.Parse in Calculation.
            return new Object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex }; 
        }


        protected override int Id
        {
            get { return 68; }
        }

        protected override string MessagePrefix
        {
            get { return "Updating identifications"; }
        }
    }
}
