/*
 * Plain settings holder for one run: thread count, input file names, and the info, combined and
 * parameter file paths, each a field behind a get/set property with no checks.
 */
using ObdaLio.Common;
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using ObdaLio.Data;
using ObdaLio.Lfq;
using MsLib.Search;
using System.Windows;
using System.Xml.Serialization;
using MsLib.Util;
using MsLib.Data;
using MsLib.Decoy;

namespace ObdaLio.Basic
{
    public class ExecutionParams
    {
        private int nthreads;
        private string[] filenames;
        private string infoFolder;
        private string combinedFolder;
        private string parameterFile;

        public int Nthreads
        {
            get { return nthreads; }
            set { nthreads = value; }
        }


        public string[] Filenames
        {
            get { return filenames; }
            set { filenames = value; }
        }
        public string InfoFolder
        {
            get { return infoFolder; }
            set { infoFolder = value; }
        }
        public string CombinedFolder
        {
            get { return combinedFolder; }
            set { combinedFolder = value; }
        }
        public string ParameterFile
        {
            get { return parameterFile; }
            set { parameterFile = value; }
        }
        /// <summary>
        /// Computed on each read from Filenames, so it follows any replacement of that array and
        /// throws a NullReferenceException while Filenames is unset.
        /// </summary>
        public int Nfiles { get { return Filenames.Length; } }
    }
}
