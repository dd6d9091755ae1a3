/*
 * Extracts mass trace values from one raw file as a single dispatcher task and returns them
 * through a temporary binary file. The constructor stores the request and picks a random temporary
 * name beside the raw file. GetArguments flattens the request, Calculation parses it back and
 * calls GetMassTraces, which writes the matrix to that file. GetValues then reads the matrix and
 * deletes the file, so it has to run after the calculation has written it.
 */
using System;
using System.IO;
using BaseLib.Util;
using ObdaLio.Data;

namespace ObdaLio.Work
{
    public class MassTraceValues : DorleRaWorkDispatcher
    {
        private readonly string rawFilePath;
        private readonly double minRt;
        private readonly double rtStep;
        private readonly int rtCount;
        private readonly double[] masses;
        private readonly int blur;
        private readonly VisibleData visibleData;
        private readonly bool recalTimes;
        private readonly bool positiveMode;
        private readonly bool readCentroids;
        /// <summary>
        /// The name is "mtval" plus a nonnegative random int, in the raw file's directory;
        /// GetMassTraces writes this path and GetValues reads it.
        /// </summary>
        private readonly string tmpFileName;

        public MassTraceValues(string rawFilePath,
            double minRt,
            double rtStep,
            int rtCount,
            double[] masses,
            int blur,
            VisibleData visibleData,
            bool positiveMode,
            bool recalTimes,
            bool readCentroids,
            Random random) : base(1, 1, null)
        {
            this.rawFilePath = rawFilePath;
            this.minRt = minRt;
            this.rtStep = rtStep;
            this.rtCount = rtCount;
            this.masses = masses;
            this.blur = blur;
            this.visibleData = visibleData;
            this.recalTimes = recalTimes;
            this.positiveMode = positiveMode;
            this.readCentroids = readCentroids;
            tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "mtval" + random.Next());
        }

        /// <summary>
        /// This leaves every field at its default, so only Calculation, which works from its args
        /// alone, is usable on such an instance.
        /// </summary>
        public MassTraceValues() : base(1, 1, null) {}

        /// <summary>
        /// Reads the layout that GetMassTraces writes: the row count, the column count, then the
        /// floats row by row. A 2 by 3 matrix is therefore two ints followed by six floats. The
        /// file is deleted after reading, so the values can be fetched only once.
        /// </summary>
        public float[,] GetValues()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(tmpFileName);
            int n = reader.ReadInt32();
            int m = reader.ReadInt32();
            float[,] values = new float[n, m];
            for (int j = 0; j < n; j++)
            {
                for (int k = 0; k < m; k++)
                {
                    values[j, k] = reader.ReadSingle();
                }
            }
            reader.Close();
            File.Delete(tmpFileName);
            return values;
        }

        public override void Calculation(string[] args)
        {
            // The argument positions mirror GetArguments exactly, and args[6] is turned back into
            // VisibleData with Enum.Parse.
            GetMassTraces(
                args[0],
                double.Parse(args[1]),
                double.Parse(args[2]),
                int.Parse(args[3]),
                args[4],
                int.Parse(args[5]),
                (VisibleData)Enum.Parse(typeof(VisibleData), args[6]),
                bool.Parse(args[7]),
                bool.Parse(args[8]),
                bool.Parse(args[9]),
                args[10]
            );
        }

        private static void GetMassTraces(
            string rawFileName,
            double minRt,
            double rtStep,
            int rtCount,
            string m,
            int blur,
            VisibleData visibleData,
            bool positiveMode,
            bool recalTimes,
            bool readCentroids,
            string tmpFileName)
        {
            RunLayer runLayer = new Run(rawFileName).GetLayer(positiveMode);            
            // The guard avoids splitting an empty string, which would yield one empty entry that
            // double.Parse rejects. For example, "500.25;612.3" gives two masses and "" gives
            // none.
            string[] mstrings = m.Length > 0 ? m.Split(';') : new string[0];
            double[] masses = new double[mstrings.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = double.Parse(mstrings[i]);
            }

            float[,] values = MsUtil.GetMassTraces(runLayer.RawFileLayer, runLayer.PeakListLayer, minRt, rtStep, rtCount, masses, blur, visibleData, recalTimes, readCentroids);
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpFileName);
            // The dimensions are written first so that GetValues can size its array before reading
            // the floats.
            writer.Write(values.GetLength(0));
            writer.Write(values.GetLength(1));
            for (int j = 0; j < values.GetLength(0); j++)
            {
                for (int k = 0; k < values.GetLength(1); k++)
                {
                    writer.Write(values[j, k]);
                }
            }
            writer.Close();
            runLayer.Dispose();
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return
                new object[]
                        {
                            rawFilePath, minRt, rtStep, rtCount, StringUtils.Concat(";", masses), blur, visibleData,
                            positiveMode, recalTimes, readCentroids, tmpFileName
                        };
        }

        protected override int Id
        {
            get { return 75; }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Get mass traces";
            }
        }
    }
}
