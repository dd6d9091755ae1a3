/*
 * Creates protein files as a dispatcher job sized by nCores. Each task calls
 * PeptideWishList.CreateProteinFilesImpl with the search folder, the parameter file, the core
 * count and its own task index.
 */
using ObdaLio.Search;

namespace ObdaLio.Work
{
    class ProteinFileCreator : DorleRaWorkDispatcher
    {
        private readonly string searchFolder;
        private readonly string mqparFile;
        private readonly int nCores;

        public ProteinFileCreator(string infoFolder, int nCores, string searchFolder, string mqparFile)
            : base(nCores, nCores, infoFolder)
        {
            this.searchFolder = searchFolder;
            this.mqparFile = mqparFile;
            this.nCores = nCores;
        }

        internal ProteinFileCreator() { }

        public override void Calculation(string[] args)
        {
            PeptideWishList.CreateProteinFilesImpl(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        
        protected override object[] GetArguments(int taskIndex)
        {
            // args[2] and args[3] are parsed as the core count and the task index, in that order.
            return new object[] {searchFolder, mqparFile, nCores, taskIndex};
        }

        protected override int Id
        {
            get { return 62; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Creating protein files";  
            }
        }
    }
}
