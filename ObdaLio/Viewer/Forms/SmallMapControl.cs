/*
 * Draws a small heat map for one run inside a larger viewer, reading the zoom window, color scale,
 * blur and overlay data from the linked ViewerControl. Painting goes in stages: a size change
 * clears the cached grids, and a missing grid starts a background thread that computes it and
 * requests a repaint. The next paint then renders the grid, grid lines, run specifics and points
 * into a cached bitmap. That bitmap is copied to the screen and overlaid with a scan line and mass
 * trace lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using BaseLib.Forms.Base;
using BaseLib.Forms.Colors;
using BaseLib.Graphic;
using BaseLib.Util;
using MsLib.Raw;
using UnsafeBitmap = BaseLib.Forms.Base.UnsafeBitmap;

namespace ObdaLio.Viewer.Forms
{
    public class SmallMapControl : System.Windows.Forms.Control
    {
        /// <summary>
        /// Intensity grid indexed [row, column]; its row count, GetLength(0), is matched against
        /// the height when painting. Null means the grid must be fetched again.
        /// </summary>
        private float[,] values;
        // full image with axes and grid
        protected UnsafeBitmap backBuffer;
        // while recalculating a new backbuffer the old is kept
        private bool lockBackBuffer;
        /// <summary>
        /// Worker for the latest recompute; starting a new one aborts the previous one.
        /// </summary>
        private Thread recalcValuesThread;

        private int runIndex;
        public int RunIndex
        {
            get { return runIndex; }
            set { runIndex = value; }
        }

        private ViewerControl viewerMainPanel;
        public ViewerControl ViewerMainPanel
        {
            get { return viewerMainPanel; }
            set { viewerMainPanel = value; }
        }
        private double ZoomXMin { get { return ViewerMainPanel.HeatMap.WindowXMin; } }
        private double ZoomXMax { get { return ViewerMainPanel.HeatMap.WindowXMax; } }
        private double ZoomYMin { get { return ViewerMainPanel.HeatMap.WindowYMin; } }
        private double ZoomYMax { get { return ViewerMainPanel.HeatMap.WindowYMax; } }
        private ColorScale ColorScale { get { return ViewerMainPanel.ColorScale; } }
        private int Blur { get { return ViewerMainPanel.HeatMap.blur; } }
        protected sealed override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics), this.Width, this.Height);
        }

        /// <summary>
        /// Returns without drawing the heat map while a recompute is pending; the worker calls
        /// Invalidate when it is done, and that later paint builds the back buffer. lockBackBuffer
        /// is held across the build so that InvalidateImage, called from the worker, cannot null
        /// the buffer midway.
        /// </summary>
        public void DoPaint(IGraphics g, int width, int height)
        {
            if (!Visible)
                return;

            var brush = new SolidBrush(ForeColor);
            if (IsInitialized())
            {
                g.DrawString("Loading...", Font, brush,
                    width / 2 - 20, height / 2 - 10);
            }
            if (!IsInitialized())
                return;
            // prevWidth and prevHeight start at -1, so the first paint always clears the grid and
            // its cache; any resize does too, since cached grids were computed for the old pixel
            // size.
            if (width != prevWidth || height != prevHeight)
            {
                InvalidateData(true);
            }
            prevHeight = height;
            prevWidth = width;
            if (ValuesNeedRecalc())
            {
                RecalcValues();
            }
            else
            {
                if (backBuffer == null)
                {
                    lockBackBuffer = true;
                    backBuffer = new UnsafeBitmap(width, height);
                    backBuffer.LockBitmap();
                    PaintOnBackBuffer(width, height);
                    backBuffer.UnlockBitmap();
                    lockBackBuffer = false;
                }

                PaintOnGraphics(g, width, height);
            }
        }

        protected void PaintOnGraphics(IGraphics g, int width, int height)
        {
            if (backBuffer == null)
                return;
            // If copying the bitmap throws, the overlays are skipped as well.
            try {
                g.DrawImageUnscaled(backBuffer.Bitmap, 0, 0);
            } catch (Exception) { return; }
            if (ViewerMainPanel.ShowTraces) {
                // The red horizontal line marks the retention time of the selected MS1 scan and is
                // drawn only on the control whose run is the selected file.
                if (RunIndex == ViewerMainPanel.HeatMapData.selectedFileIndex) {
                    var ms1idx = ViewerMainPanel.HeatMapData.selectedMs1Index;
                    if (ms1idx >= 0) {
                        var f = ViewerMainPanel.HeatMapData.GetRawFileLayer(ViewerMainPanel.HeatMapData.selectedFileIndex);
                        var rt = f.Ms1Rt[ms1idx];
                        var scanY = ModelToViewY(rt, height);

                        if (scanY >= 0)
                            g.DrawLine(Pens.Red, 0, scanY, width, scanY);
                    }

                }
                // MassTraces and MassTraceColors are read by the same index i, so they must have
                // matching lengths; each mass becomes a full-height vertical line.
                for (int i = 0; i < ViewerMainPanel.HeatMapData.MassTraces.Count; i++) {
                    var mass = ViewerMainPanel.HeatMapData.MassTraces[i];
                    var color = ViewerMainPanel.HeatMapData.MassTraceColors[i];
                    var pen = new Pen(color);
                    var x = ModelToViewX(mass, width);
                    g.DrawLine(pen, x, 0, x, height);
                }
            }
        }

        protected void RecalcValues()
        {
            if (recalcValuesThread != null)
            {
                recalcValuesThread.Abort();
            }

            recalcValuesThread = new Thread(RecalcValuesImpl);
            recalcValuesThread.Start();
        }

        protected void RecalcValuesImpl()
        {
            // Runs on the worker thread. Nothing is computed before the run is processed or when
            // the cache is null.
            if (!ViewerMainPanel.HeatMapData.IsProcessed1(RunIndex) || valuesBuffer == null)
                return;

            if (valuesBuffer.ContainsKey(ViewerMainPanel.HeatMapData.GetRawFilePath(RunIndex)))
            {
                values = valuesBuffer[ViewerMainPanel.HeatMapData.GetRawFilePath(RunIndex)];
            }
            else
            {
                // buffer keeps the dictionary that was current at the start. If
                // InvalidateData(true) swapped in a new one during the long GetValuesAt call, the
                // result belongs to an old size and is dropped without touching values.
                var buffer = valuesBuffer;
                var newValues = ViewerMainPanel.HeatMapData.GetValuesAt(Width, Height, ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, Blur,
                    ViewerMainPanel.RecalMasses, ViewerMainPanel.RecalTimes, ViewerMainPanel.ReadCentroids,
                    RunIndex);
                if (!ReferenceEquals(buffer, valuesBuffer))
                {
                    return;
                }
                buffer[ViewerMainPanel.HeatMapData.GetRawFilePath(RunIndex)] = newValues;
                values = newValues;
            }
            // Dropping the image forces the next paint to rebuild the bitmap from the new values.
            InvalidateImage();
            Invalidate();
        }

        // if one property of the heat map changes
        public virtual void InvalidateImage()
        {
            if (!lockBackBuffer)
            {
                backBuffer = null;
            }
        }

        /// <summary>
        /// Clearing values alone only forces the grid to be fetched again, which reuses the cached
        /// grid for the run; passing true also empties the cache so a fresh grid is computed.
        /// </summary>
        public void InvalidateData(bool deleteBuffer)
        {
            values = null;
            if (deleteBuffer)
                valuesBuffer = new Dictionary<string, float[,]>();
        }

        protected bool IsInitialized()
        {
            return ViewerMainPanel.HeatMapData.IsInitialized();
        }

        public bool ValuesNeedRecalc()
        {
            return values == null;
        }

        /// <summary>
        /// Rows of values run bottom to top: row y lands at pixel row height - y - 1, so with
        /// height 100, row 0 is drawn at pixel 99.
        /// </summary>
        protected void PaintOnBackBuffer(int width, int height)
        {
            ColorScale.Adjust(values);
            // Loops cover the part shared by the requested size and the values grid.
            int maxX = Math.Min(width, values.GetLength(1));
            int maxY = Math.Min(height, values.GetLength(0));
            for (int x = 0; x < maxX; ++x)
            {
                for (int y = 0; y < maxY; ++y)
                {
                    Color color = ColorScale.GetColor(values[y, x]);
                    backBuffer.SetPixel(x, height - y - 1, color);
                }
            }
            // Overlays go on top of the color pixels in this order: grid lines, then run
            // specifics, then the heat map's points, which are drawn only when Masses is
            // non-empty.
            ViewerFormUtils.PaintGrid(backBuffer, width, height, ViewerMainPanel.HeatMap.XTics, ViewerMainPanel.HeatMap.YTics,
                ViewerMainPanel.HeatMap.HorizontalGrid, ViewerMainPanel.HeatMap.VerticalGrid, ViewerMainPanel.HeatMap.HorizontalGridColor,
                ViewerMainPanel.HeatMap.VerticalGridColor, ViewerMainPanel.HeatMap.HorizontalGridWidth, ViewerMainPanel.HeatMap.VerticalGridWidth,
                ViewerMainPanel.HeatMap.HorizontalZeroVisible, ViewerMainPanel.HeatMap.VerticalZeroVisible, ViewerMainPanel.HeatMap.HorizontalZeroColor,
                ViewerMainPanel.HeatMap.VerticalZeroColor, ViewerMainPanel.HeatMap.HorizontalZeroWidth, ViewerMainPanel.HeatMap.VerticalZeroWidth,
                ModelToViewX, ModelToViewY);

            ViewerMainPanel.HeatMapData.PaintSpecifics(backBuffer, width, height, ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, ViewerMainPanel.RecalTimes,
                ViewerMainPanel.RecalMasses, ModelToViewX, ModelToViewY, RunIndex, ViewerMainPanel.HeatMapData.PeakLineWidthMulti);

            if (ViewerMainPanel.HeatMap.Masses.Count > 0) {
                var massesArr = ViewerMainPanel.HeatMap.Masses;
                ViewerFormUtils.PaintPoints(backBuffer, HeatMapView.pointColor, HeatMapView.pointSymbol, width, height, 
                    massesArr, ViewerMainPanel.HeatMap.Times, ModelToViewX, ModelToViewY);
            }
        }

        /// <summary>
        /// Aborts any running worker before the base dispose runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (recalcValuesThread != null)
            {
                recalcValuesThread.Abort();
                recalcValuesThread = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Maps an x-axis model value linearly onto [0, width]. With a window of 400 to 800 and a
        /// width of 200, the value 500 gives (100 / 400) * 200 = 50.
        /// </summary>
        private int ModelToViewX(double m, int width)
        {
            return (int)Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
        }

        /// <summary>
        /// Uses the same mapping for the y-axis, then flips it so larger values sit higher. A
        /// window of 0 to 10, a height of 100 and t = 2.5 give y = 25 and a returned row of 74.
        /// </summary>
        private int ModelToViewY(double t, int height)
        {
            int y = (int)Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
            return height - y - 1;
        }

        private double ViewToModelX(int x, int width)
        {
            return ZoomXMin + x * (ZoomXMax - ZoomXMin) / width;
        }

        /// <summary>
        /// Inverse of ModelToViewY: row 74 with height 100 flips to 25 and yields 0 + 25 * 10 / 100
        /// = 2.5 for a 0 to 10 window.
        /// </summary>
        private float ViewToModelY(int y, int height)
        {
            y = height - 1 - y;
            return (float)(ZoomYMin + y * (ZoomYMax - ZoomYMin) / height);
        }


        /// <summary>
        /// Grid cache keyed by raw file path only; an entry is reused for its run until
        /// InvalidateData(true) replaces the whole dictionary.
        /// </summary>
        private Dictionary<string, float[,]> valuesBuffer = new Dictionary<string, float[,]>();
        private int prevWidth = -1;
        private int prevHeight = -1;
    }
}
