/*
 * Predicts compositions with one task per file over Nthreads threads. Each task passes the
 * parameter file, the combined folder and its file index to CompositionPrediction.Predict, and its
 * progress is labelled with that file's name.
 */
using ObdaLio.Basic;
using ObdaLio.Features;

namespace ObdaLio.Work
{
    internal class CompositionPredictor : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal CompositionPredictor(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal CompositionPredictor()
        {
        }

        public override void Calculation(string[] args)
        {
            CompositionPrediction.Predict(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.CombinedFolder, taskIndex};
        }

        protected override int Id
        {
            get { return taskCompositionPrediction; }
        }

        protected override string MessagePrefix
        {
            get { return "Predicting compositions"; }
        }

        protected override string GetComment(int taskIndex)
        {
            // Indexes epar.Filenames by task index, so it relies on that array holding at least
            // Nfiles entries.
            return epar.Filenames[taskIndex];
        }
    }
}
