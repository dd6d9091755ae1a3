/*
 * Reads search results for recalibration in AIF mode as one task, passing the combined folder and
 * the parameter file to ReadAndromedaResults.ReadResultsAif.
 */
using ObdaLio.Basic;
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class ResultReaderForRecalibrationAif : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultReaderForRecalibrationAif(ExecutionParams epar) : base(1, 1, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal ResultReaderForRecalibrationAif() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadResultsAif(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex is ignored, and the single task always gets the same two values, with the
            // folder first.
            return new object[] {epar.CombinedFolder, epar.ParameterFile};
        }
        protected override int Id
        {
            get { return 11; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Read search results for Recalibration (AIF)";
            }
        }
    }
}
