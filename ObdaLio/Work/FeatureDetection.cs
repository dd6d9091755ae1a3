/*
 * Detects features once per file, running Nfiles tasks over Nthreads threads. Each task passes the
 * parameter file and its file index to FeatureDetectionUtil.DetectFeatures, and its progress
 * comment is that file's name.
 */
using ObdaLio.Basic;
using ObdaLio.Features;

namespace ObdaLio.Work
{
    internal class FeatureDetection : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FeatureDetection(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder)
        {
            this.epar = epar;
        }

        internal FeatureDetection()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionUtil.DetectFeatures(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id
        {
            get { return taskFeatureDetection; }
        }

        protected override string MessagePrefix
        {
            get { return "Feature detection"; }
        }

        protected override string GetComment(int taskIndex)
        {
            // Relies on epar.Filenames having an entry for every task index below Nfiles.
            return epar.Filenames[taskIndex];
        }
    }
}
