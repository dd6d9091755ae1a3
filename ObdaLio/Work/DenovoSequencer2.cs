/*
 * Splits de novo sequencing of one file into nthreads tasks run on nthreads threads. Each task
 * calls DenovoSequencing.GoMultiBatch with the file index, the batch count, its own batch index
 * and the parameter file.
 */
using ObdaLio.Basic;
using ObdaLio.Denovo;

namespace ObdaLio.Work
{
    internal class DenovoSequencer2 : DorleRaWorkDispatcher
    {
        private readonly int fileIndex;
        private readonly int nthreads;
        private readonly string parameterFile;

        internal DenovoSequencer2(int nthreads, int fileIndex, string parameterFile, string infoFolder)
            : base(nthreads, nthreads, infoFolder)
        {
            this.nthreads = nthreads;
            this.fileIndex = fileIndex;
            this.parameterFile = parameterFile;
        }

        internal DenovoSequencer2()
        {
        }

        public override void Calculation(string[] args)
        {
            DenovoSequencing.GoMultiBatch(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]), args[3]);
        }

        protected override sealed object[] GetArguments(int taskIndex)
        {
            // The task index is the batch number. With nthreads 4, tasks 0 to 3 send batches 0 to
            // 3 of 4, all for the same fileIndex.
            return new object[] {fileIndex, nthreads, taskIndex, parameterFile};
        }

        protected override int Id
        {
            get { return taskDeNovoSequencing2; }
        }

        protected override string MessagePrefix
        {
            get { return "De-novo sequencing2 "; }
        }
    }
}
