/*
 * Samples one raw file's values on a retention time by mass grid as a separate task and returns
 * the result through a temporary file. The full constructor copies the grid settings and picks a
 * randomly numbered file in the raw file's folder. Calculation parses the arguments and calls
 * GetValuesOnGrid, which writes the two grid dimensions and then every value row by row.
 * GetValues, called on the constructing instance after the task has run, reads that layout back
 * and deletes the file.
 */
using BaseLib.Util;
using ObdaLio.Data;
using System;
using System.IO;

namespace ObdaLio.Work
{
    public class GridValues : DorleRaWorkDispatcher
    {
        private readonly string rawFilePath;
        private readonly double minRt;
        private readonly double rtStep;
        private readonly int rtCount;
        private readonly double minMass;
        private readonly double massStep;
        private readonly int massCount;
        private readonly int blur;
        private readonly VisibleData visibleData;
        private readonly bool positiveMode;
        /// <summary>
        /// Both the writing task and GetValues use this exact path, so it must not change between
        /// them.
        /// </summary>
        private readonly string tmpFileName;
        private readonly bool recalMasses;
        private readonly bool recalTimes;
        private readonly bool readCentroids;

        public GridValues(RunLayer run, double minRt, double rtStep, int rtCount, double minMass, double massStep, int massCount, int blur, VisibleData visibleData, bool positiveMode,
            bool recalMasses, bool recalTimes, bool readCentroids, Random random)
            : base(1, 1, null)
        {
            rawFilePath = run.Run.RawFilePath;
            this.minRt = minRt;
            this.rtStep = rtStep;
            this.rtCount = rtCount;
            this.minMass = minMass;
            this.massStep = massStep;
            this.massCount = massCount;
            this.blur = blur;
            this.visibleData = visibleData;
            this.positiveMode = positiveMode;
            this.recalMasses = recalMasses;
            this.recalTimes = recalTimes;
            this.readCentroids = readCentroids;
            tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "gval" + random.Next());
        }

        /// <summary>
        /// This form sets one thread and one task explicitly. Its fields stay default, so GetValues
        /// has no file name to read.
        /// </summary>
        public GridValues()
            : base(1, 1, null)
        {
        }

        /// <summary>
        /// Reads the task's output: two Int32 dimensions, then n1*n2 floats in row-major order,
        /// which is the layout GetValuesOnGrid writes. Example: a 2 by 3 grid takes 8 header bytes
        /// plus 6 four-byte floats, 32 bytes in all.
        /// </summary>
        public float[,] GetValues()
        {
            BinaryReader br = FileUtils.GetBinaryReader(tmpFileName);
            int n1 = br.ReadInt32();
            int n2 = br.ReadInt32();
            float[,] res = new float[n1, n2];
            for (int i = 0; i < n1; i++)
            {
                for (int j = 0; j < n2; j++)
                {
                    res[i, j] = br.ReadSingle();
                }
            }
            br.Close();
            // Any error while deleting the temporary file is swallowed, so the values already read
            // are still returned.
            try
            {
                File.Delete(tmpFileName);
            }
            catch (Exception)
            {
                
            }
            return res;
        }

        public override void Calculation(string[] args)
        {
            // Parses the fourteen arguments by position. visibleData is restored from its text
            // with Enum.Parse.
            GetValuesOnGrid(args[0], double.Parse(args[1]), double.Parse(args[2]), int.Parse(args[3]), double.Parse(args[4]), double.Parse(args[5]), int.Parse(args[6]), int.Parse(args[7]), (VisibleData)Enum.Parse(typeof(VisibleData), args[8]),
                bool.Parse(args[9]), args[10], bool.Parse(args[11]), bool.Parse(args[12]), bool.Parse(args[13]));
        }

        public static void GetValuesOnGrid(string rawFilePath, double minRt, double rtStep, int rtCount, double minMass, double massStep, int massCount, int blur, VisibleData visibleData, bool positiveMode,
            string tmpFileName, bool recalMasses, bool recalTimes, bool readCentroids)
        {
            // Opens the run from its path and takes the layer for the requested polarity.
            Run run = new Run(rawFilePath);
            RunLayer layer = run.GetLayer(positiveMode);
            float[,] values = MsUtil.GetValuesOnGrid(layer.RawFileLayer, layer.PeakListLayer, minRt, rtStep, rtCount, minMass, massStep, massCount, blur, visibleData, recalMasses, recalTimes, readCentroids);
            // Writes the header first, then the values row by row; GetValues depends on this exact
            // order.
            BinaryWriter bw = FileUtils.GetBinaryWriter(tmpFileName);
            bw.Write(values.GetLength(0));
            bw.Write(values.GetLength(1));
            for (int i = 0; i < values.GetLength(0); i++)
            {
                for (int j = 0; j < values.GetLength(1); j++)
                {
                    bw.Write(values[i, j]);
                }
            }
            bw.Close();
            // The writer is closed before the layer is disposed, so the file is complete by then.
            layer.Dispose();
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Same order as the parameters of GetValuesOnGrid and the indices in Calculation, with
            // tmpFileName at position 10.
            return new object[] { rawFilePath, minRt, rtStep, rtCount, minMass, massStep, massCount, blur, visibleData, positiveMode , tmpFileName, recalMasses, recalTimes, readCentroids };
        }

        protected override int Id
        {
            get { return taskGridValues; }
        }

        protected override string MessagePrefix
        {
            get { return "Calculate grid values"; }
        }
    }
}
