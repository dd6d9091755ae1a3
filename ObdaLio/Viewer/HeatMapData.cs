using System;
using System.Collections.Generic;
using System.Drawing;
using BaseLib.Forms.Base;
using BaseLib.Forms.Table;
using ObdaLio.Data;
using ObdaLio.Realtime;
using ObdaLio.Viewer.Forms;
using MsLib.Raw;

namespace ObdaLio.Viewer
{
    /// <summary>
    /// Data behind the LC-MS map and the panels around it: the loaded runs, the selected run and
    /// MS1 scan, the polarity shown, the mass traces, and the grids and markers drawn on the map.
    /// </summary>
    public abstract class HeatMapData
    {
        protected readonly Random random = new Random(7);
        protected Color selectedColor = Color.Red;
        public int selectedFileIndex;
        public int selectedMs1Index = -1;

        public bool Positive { get; set; } = true;
        public int PeakLineWidth { get; set; } = 1;
        public int PeakLineWidthMulti { get; set; } = 1;

        /// <summary>m/z values of the traces drawn on the map and in the chromatogram, with one colour each.</summary>
        public List<double> MassTraces { get; } = new List<double>();
        public List<Color> MassTraceColors { get; } = new List<Color>();

        public abstract VisibleData VisibleData { get; set; }
        public abstract string RawFilePath { get; }
        public abstract bool ShowOnlySelectedMsms { get; set; }
        public abstract PeakColorMode PeakColorMode { get; set; }
        public abstract ShowPeakMode ShowPeakMode { get; set; }

        /// <summary>
        /// Intensity grid of a run over the zoom window: [height rows of time, width columns of m/z].
        /// </summary>
        public abstract float[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int runIndex);

        /// <summary>As GetValuesAt for the selected run; calcInd names the slot of the caller.</summary>
        public abstract float[,] GetValues(int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int calcInd);

        /// <summary>Intensities of the mass traces on bins time bins between minTime and maxTime.</summary>
        public abstract float[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, float minTime,
            float maxTime, int bins);

        /// <summary>Draws the features and MS/MS markers of a run over the grid image.</summary>
        public abstract void PaintSpecifics(UnsafeBitmap bitmap, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses,
            Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY, int fileIndex, int lineWidth);

        public abstract void PaintRealTimePeaks(UnsafeBitmap b, IEnumerable<RealTimePeak> realTimePeaks1,
            int realTimeColoring, int width, int height, Func<double, int, int> modelToViewX,
            Func<double, int, int> modelToViewY, double zoomYMin, double zoomYMax);

        /// <summary>Selects the MS/MS scans whose precursors lie in the rectangle.</summary>
        public abstract void Select(double minMass, double maxMass, float minRt, float maxRt, bool add, bool toggle);

        public abstract DataTable2 CreateRawFileTable();
        public abstract void AddToRawFileList(string rawFilePath, DataTable2 rawFileTable);

        /// <summary>Reads the parameters of the combined folder beside the files; returns that folder or null.</summary>
        public abstract string InitCombinedData(IList<string> fileNames);

        public abstract bool IsInitialized();
        public abstract bool IsProcessed1(int fileIndex);
        public abstract RawFile AddRun(string path);
        public abstract RawFile GetRawFile(string filename);
        public abstract RawFileLayer GetRawFileLayer(int fileIndex);
        public abstract string GetRawFileName(int index);
        public abstract string GetRawFilePath(int index);
        public abstract void GetRtCalibrationFunction(int i, out float[] rt, out float[] deltaRt);
    }
}
