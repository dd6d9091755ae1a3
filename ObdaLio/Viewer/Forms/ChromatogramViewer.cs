/*
 * Hosts a chromatogram plot: a pane framed by a left intensity axis, a top time axis that cannot
 * be zoomed and a bottom time axis that can. A zoom change on either time axis is copied to the
 * other axis and into the pane's X range, clears the cached curve and is raised again through
 * OnZoomChange. Curve data comes in through ProvideChromatogramData, which fills either Values
 * (mass traces) or Data (TIC) on a grid with one bin per pane pixel column. Each of those setters
 * rescales the left axis and copies its total range into the pane's Y range, while the style
 * properties apply one setting to all three axes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Axis;
using BaseLib.Forms.Base;

namespace ObdaLio.Viewer.Forms
{
    public partial class ChromatogramViewer : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first because every later line uses the axes and the pane
        /// it creates; InvalidateData starts the control with no cached curve.
        /// </summary>
        public ChromatogramViewer()
        {
            InitializeComponent();
            bottomAxis.Font = FormUtil.defaultFont;
            topAxis.Font = FormUtil.defaultFont;
            leftAxis.Font = FormUtil.defaultFont;
            InvalidateData();
            MaxIntensity = double.NaN;
            ResizeRedraw = true;
            // Gives the pane's view a reference back to this control.
            chromatogramPane1.GetView().MsSpectrumPlot=this;
            leftAxis.GetView().Positioning = AxisPositioning.Left;
            leftAxis.GetView().Reverse = true;
            bottomAxis.GetView().Positioning = AxisPositioning.Bottom;
            // Only the bottom axis accepts user zoom; the top axis keeps showing the full range
            // with the zoom window marked on it.
            bottomAxis.GetView().ZoomType = AxisZoomType.Zoom;
            topAxis.GetView().ZoomType = AxisZoomType.None;
            // Each time axis copies its zoom into the other, and both also call
            // UpdateZoomHorizontal, so one zoom gesture updates the top axis, the bottom axis and
            // the pane together.
            topAxis.GetView().OnZoomChange += UpdateZoomBottom;
            bottomAxis.GetView().OnZoomChange += UpdateZoomTop;
            topAxis.GetView().OnZoomChange += UpdateZoomHorizontal;
            bottomAxis.GetView().OnZoomChange += UpdateZoomHorizontal;
        }

        public string XLabel
        {
            // Drops the last seven characters, which is the length of the " (full)" suffix the
            // setter appends. For example "Time (full)" gives "Time". Text shorter than seven
            // characters gives an empty string.
            get
            {
                String full=topAxis.Text;
                int idx=full.Length - 7;
                if (idx < 0)
                    idx = 0;
                return full.Substring(0,idx);
            }
            // Both time axes get the same base label, and the suffix tells the full view apart
            // from the zoomed view.
            set
            {
                topAxis.Text = value + " (full)";
                bottomAxis.Text = value + " (zoom)";
            }
        }

        public string YLabel
        {
            get { return leftAxis.Text; }
            set { leftAxis.Text = value; }
        }

        /// <summary>
        /// Sets the zoom in code without going through the axes' zoom events, so OnZoomChange is
        /// not raised here. It clears the cached curve because that curve was binned for the old
        /// range.
        /// </summary>
        public void SetZoom(double min, double max)
        {
            bottomAxis.GetView().ZoomMin = min;
            bottomAxis.GetView().ZoomMax = max;
            bottomAxis.Invalidate();
            topAxis.GetView().ZoomMin = min;
            topAxis.GetView().ZoomMax = max;
            topAxis.Invalidate();

            SpectrumPanel.GetView().XMin = min;
            SpectrumPanel.GetView().XMax = max;
            InvalidateData();
            Invalidate();
            SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// Switches the pane to the total ion chromatogram and drops both cached arrays so nothing
        /// from the mass-trace mode is left over.
        /// </summary>
        internal void DisplayTic()
        {
            ShowMassTraces = false;
            InvalidateData();
            Invalidate();
            SpectrumPanel.Invalidate();
            
        }
        /// <summary>
        /// Switches the pane to mass traces and clears the cached arrays in the same way as
        /// DisplayTic.
        /// </summary>
        internal void DisplayMassTraces()
        {
            
            ShowMassTraces = true;
            InvalidateData();
            Invalidate();
            SpectrumPanel.Invalidate();
            
        }


        internal void RefreshPlot()
        {
            InvalidateData();
            Invalidate();
            SpectrumPanel.Invalidate();

        }

        /// <summary>
        /// data holds the TIC curve and values holds the mass-trace grid; ProvideChromatogramData
        /// fills only one of them, depending on ShowMassTraces.
        /// </summary>
        private double[][] data;
        private float[,] values;


        /// <summary>
        /// Assigning null only clears the field and leaves the axes and the pane as they were.
        /// </summary>
        public double[][] Data 
        { 
            get { return data; }
            set
            {
                data = value;
                if (data != null)
                {
                    AdjustIntensityAxisTic();
                    // The left axis range has to be computed first, because the pane's Y range is
                    // copied from it.
                    SpectrumPanel.GetView().YMin = leftAxis.GetView().TotalMin;
                    SpectrumPanel.GetView().YMax = leftAxis.GetView().TotalMax;
                    // everything can see new total min and max
                    leftAxis.Invalidate();
                    Invalidate();
                    SpectrumPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Works like Data, but scans every cell of the grid instead of one row.
        /// </summary>
        public float[,] Values
        {
            get { return values; }
            set
            {
                values = value;
                if (values != null)
                {
                    AdjustIntensityAxisTraces();
                    SpectrumPanel.GetView().YMin = leftAxis.GetView().TotalMin;
                    SpectrumPanel.GetView().YMax = leftAxis.GetView().TotalMax;
                    // everything can see new total min and max
                    leftAxis.Invalidate();
                    Invalidate();
                    SpectrumPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// When true, the intensity axis is scaled only once, the first time it still has no range
        /// (TotalMin is NaN); after that, new data does not rescale it.
        /// </summary>
        public bool fixedScale = false;

        public bool Logarithmic { get; set; }
        public double MaxIntensity { get; set; }

        /// <summary>
        /// Does nothing until ViewerMainPanel is assigned.
        /// </summary>
        public void FireDataNeeded()
        {
            if (ViewerMainPanel != null)
            {
                ViewerMainPanel.ProvideChromatogramData();
            }
        }

        /// <summary>
        /// Tick positions come from the bottom axis at its current pixel size; the top axis is used
        /// only if the bottom one is null.
        /// </summary>
        public double[][] GetXTics()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().GetTics(bottomAxis.Width, bottomAxis.Height);
            if (topAxis != null)
                return topAxis.GetView().GetTics(topAxis.Width, topAxis.Height);
            return null;
        }

        public double[][] GetYTics()
        {
            if (leftAxis != null)
                return leftAxis.GetView().GetTics(leftAxis.Width,leftAxis.Height);
            return null;
        }

        /// <summary>
        /// Only drops the references and does not repaint; callers invalidate afterwards.
        /// </summary>
        public void InvalidateData()
        {
            data = null;
            values = null;
        }

        /// <summary>
        /// Finds the largest intensity in the mass-trace grid and sets the left axis range from it.
        /// </summary>
        private void AdjustIntensityAxisTraces()
        {
            // Starting at 0 means negative values, and logarithms of values at or below 1, never
            // raise the maximum.
            double maxLocal = 0;
            if (values == null) return;
            float value;
            double adjusted;
            foreach (float v in values)
            {
                value = v;
                // A value of zero or less turns into NaN, and because NaN > maxLocal is always
                // false, such values are skipped instead of producing negative infinity.
                if (Logarithmic)
                {
                    adjusted = (value > 0)
                              ? Math.Log(value)
                              : Double.NaN;
                }
                else
                {
                    adjusted = value;
                }
                if (adjusted > maxLocal)
                    maxLocal = adjusted;
            }

            // In the free-scaling case, a maximum of 0 (empty or all non-positive data) sets the
            // axis range to NaN instead of a zero-height range.
            if (!fixedScale)
            {
                if (leftAxis != null)
                {
                    if (maxLocal == 0)
                    {
                        leftAxis.GetView().TotalMin = double.NaN;
                        leftAxis.GetView().TotalMax = double.NaN;
                        leftAxis.GetView().ZoomMin = double.NaN;
                        leftAxis.GetView().ZoomMax = double.NaN;
                    }
                    else
                    {
                        leftAxis.GetView().TotalMin = 0;
                        // The 3 % headroom means a peak of 1000 gives TotalMax 1030, and in log
                        // mode ln(1000) ≈ 6.908 gives ≈ 7.115.
                        leftAxis.GetView().TotalMax = maxLocal * 1.03; // give space for tics first and last
                        leftAxis.GetView().ZoomMin = 0;
                        leftAxis.GetView().ZoomMax = maxLocal * 1.03; // give space for tics first and last
                    }
                }
            }
            else // anything fixed
            {
                // With a fixed scale, the range is set only if it has never been set and there is
                // a positive maximum; otherwise the previous range stays.
                if (leftAxis != null && maxLocal > 0 && Double.IsNaN(leftAxis.GetView().TotalMin))
                {
                    leftAxis.GetView().TotalMin = 0;
                    leftAxis.GetView().TotalMax = maxLocal * 1.03; // give space for tics first and last
                    leftAxis.GetView().ZoomMin = 0;
                    leftAxis.GetView().ZoomMax = maxLocal * 1.03; // give space for tics first and last
                }
            }
        }


        /// <summary>
        /// Same scaling rule as AdjustIntensityAxisTraces, applied to the TIC curve.
        /// </summary>
        private void AdjustIntensityAxisTic()
        {
            double maxLocal = 0;
            if (data == null) return;
            double value;
            double adjusted;
            // Only the second row, data[1], is scanned for the maximum intensity.
            foreach (double v in data[1])
            {
                value = v;
                if (Logarithmic)
                {
                    adjusted = (value > 0)
                               ? Math.Log(value)
                               : Double.NaN;
                }
                else
                {
                    adjusted = value;
                }
                if (adjusted > maxLocal)
                    maxLocal = adjusted;
            }

            if (!fixedScale)
            {
                if (leftAxis != null)
                {
                    if (maxLocal == 0)
                    {
                        leftAxis.GetView().TotalMin = double.NaN;
                        leftAxis.GetView().TotalMax = double.NaN;
                        leftAxis.GetView().ZoomMin = double.NaN;
                        leftAxis.GetView().ZoomMax = double.NaN;
                    }
                    else
                    {
                        leftAxis.GetView().TotalMin = 0;
                        leftAxis.GetView().TotalMax = maxLocal*1.03; // give space for tics first and last
                        leftAxis.GetView().ZoomMin = 0;
                        leftAxis.GetView().ZoomMax = maxLocal * 1.03; // give space for tics first and last
                    }
                }

            }
            else // anything fixed
            {
                if (leftAxis != null && maxLocal > 0 && Double.IsNaN(leftAxis.GetView().TotalMin))
                {
                    leftAxis.GetView().TotalMin = 0;
                    leftAxis.GetView().TotalMax = maxLocal * 1.03; // give space for tics first and last
                    leftAxis.GetView().ZoomMin = 0;
                    leftAxis.GetView().ZoomMax = maxLocal * 1.03; // give space for tics first and last
                }
            }
        }

        /// <summary>
        /// One bin per pixel column of the pane, so a pane 512 pixels wide asks for 512 points.
        /// </summary>
        public int GetBinCount()
        {
            return chromatogramPane1.Width;
        }

        /// <summary>
        /// Reads the zoom range, preferring the bottom axis; NaN only if neither axis exists.
        /// </summary>
        public double GetMinX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().ZoomMin;
            if (topAxis != null)
                return topAxis.GetView().ZoomMin;
            return Double.NaN;
        }

        public double GetMaxX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().ZoomMax;
            if (topAxis != null)
                return topAxis.GetView().ZoomMax;
            return Double.NaN;
        }

        /// <summary>
        /// Reads the total range of the time axis, not the zoom range that GetMinX reads.
        /// </summary>
        public double GetTotalMinX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().TotalMin;
            if (topAxis != null)
                return topAxis.GetView().TotalMin;
            return Double.NaN;
        }

        /// <summary>
        /// Reads the total range of the time axis, not the zoom range that GetMaxX reads.
        /// </summary>
        public double GetTotalMaxX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().TotalMax;
            if (topAxis != null)
                return topAxis.GetView().TotalMax;
            return Double.NaN;
        }

        #region Test_MS_Spectrum



        /// <summary>
        /// Requests the curve for the time window minTime to maxTime, binned to the pane width, and
        /// stores it through the setter that matches the current mode.
        /// </summary>
        internal void ProvideChromatogramData(HeatMapData heatMapData, float minTime, float maxTime)
        {
            // Data that is not yet initialized leaves the current curve unchanged.
            if (true != heatMapData.IsInitialized())
                return;
            int binCount = GetBinCount();

            MsLib.Raw.RawFileLayer rawFileLayer = heatMapData.GetRawFileLayer(heatMapData.selectedFileIndex);
            if (ShowMassTraces)
            {
                // Reads through ViewerMainPanel.HeatMapData rather than the heatMapData argument,
                // and uses the main panel's blur, recalibrated-time and centroid settings.
                Values = ViewerMainPanel.HeatMapData.GetChromatogramValues(
                    ViewerMainPanel.HeatMap.blur,
                    ViewerMainPanel.RecalTimes,
                    ViewerMainPanel.ReadCentroids,
                    minTime,
                    maxTime,
                    binCount);
                AdjustIntensityAxisTraces();
            }
            else
            {
                // The TIC comes from the raw file layer of the currently selected file.
                Data = rawFileLayer.GetTicOnGrid(minTime,maxTime,binCount);
                AdjustIntensityAxisTic();
            }
        }

        #endregion


        public ChromatogramPane SpectrumPanel { get { return chromatogramPane1; } }

        /// <summary>
        /// The pane's background serves as the plot fill, separate from the frame color set through
        /// BackColor.
        /// </summary>
        public Color FillColor
        {
            get { return chromatogramPane1.BackColor; }
            set { chromatogramPane1.BackColor = value; }
        }

        /// <summary>
        /// Applies the color to the axes that exist, the layout table and the control itself, so
        /// the whole frame matches.
        /// </summary>
        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                if (topAxis != null)
                {
                    topAxis.BackColor = value;
                }
                if (bottomAxis != null)
                {
                    bottomAxis.BackColor = value;
                }
                if (leftAxis != null)
                {
                    leftAxis.BackColor = value;
                }
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        public Color LineColor
        {
            // Read from the bottom axis only; the setter writes the color to all three axes. The
            // style properties below follow the same pattern.
            get { return bottomAxis.ForeColor; }
            set
            {
                if (topAxis != null)
                {
                    topAxis.ForeColor = value;
                }
                if (bottomAxis != null)
                {
                    bottomAxis.ForeColor = value;
                }
                if (leftAxis != null)
                {
                    leftAxis.ForeColor = value;
                }
            }
        }

        public float LineWidth
        {
            get { return bottomAxis.GetView().LineWidth; }
            set
            {
                topAxis.GetView().LineWidth = value;
                bottomAxis.GetView().LineWidth = value;
                leftAxis.GetView().LineWidth = value;
            }
        }

        public int MajorTickLength
        {
            get { return bottomAxis.GetView().MajorTickLength; }
            set
            {
                topAxis.GetView().MajorTickLength = value;
                bottomAxis.GetView().MajorTickLength = value;
                leftAxis.GetView().MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get { return bottomAxis.GetView().MinorTickLength; }
            set
            {
                topAxis.GetView().MinorTickLength = value;
                bottomAxis.GetView().MinorTickLength = value;
                leftAxis.GetView().MinorTickLength = value;
            }
        }

        public float MajorTickLineWidth
        {
            get { return bottomAxis.GetView().MajorTickLineWidth; }
            set
            {
                topAxis.GetView().MajorTickLineWidth = value;
                bottomAxis.GetView().MajorTickLineWidth = value;
                leftAxis.GetView().MajorTickLineWidth = value;
            }
        }

        public float MinorTickLineWidth
        {
            get { return bottomAxis.GetView().MinorTickLineWidth; }
            set
            {
                topAxis.GetView().MinorTickLineWidth = value;
                bottomAxis.GetView().MinorTickLineWidth = value;
                leftAxis.GetView().MinorTickLineWidth = value;
            }
        }

        public Font NumbersFont
        {
            get { return bottomAxis.GetView().numbersFont; }
            set
            {
                topAxis.GetView().numbersFont = value;
                bottomAxis.GetView().numbersFont = value;
                leftAxis.GetView().numbersFont = value;
            }
        }

        public Font LabelFont
        {
            get { return bottomAxis.GetView().labelFont; }
            set
            {
                topAxis.GetView().labelFont = value;
                bottomAxis.GetView().labelFont = value;
                leftAxis.GetView().labelFont = value;
            }
        }

        public ViewerControl ViewerMainPanel { get; set; }

        public void InvalidateImage()
        {
            chromatogramPane1.Invalidate();
        }

        public event ZoomChangeHandler OnZoomChange;

        protected bool fullZoom = true;

        /// <summary>
        /// Handler for the top axis: copies its zoom into the bottom axis.
        /// </summary>
        protected void UpdateZoomBottom(object source, double min, double max)
        {
            if (bottomAxis != null)
            {
                bottomAxis.GetView().ZoomMin = min;
                bottomAxis.GetView().ZoomMax = max;
                bottomAxis.Invalidate();
            }
        }
        /// <summary>
        /// Handler for the bottom axis: copies its zoom into the top axis.
        /// </summary>
        protected void UpdateZoomTop(object source, double min, double max)
        {
            if (topAxis != null)
            {
                topAxis.GetView().ZoomMin = min;
                topAxis.GetView().ZoomMax = max;
                topAxis.Invalidate();
            }
        }

        /// <summary>
        /// Runs for zoom changes on both axes. It sets the pane's X range before FireZoomChanged so
        /// that listeners read the new range from the pane.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max)
        {
            chromatogramPane1.GetView().XMin = min;
            chromatogramPane1.GetView().XMax = max;
            InvalidateData();
            FireZoomChanged();
            chromatogramPane1.Invalidate();
        }

        public bool ShowMassTraces { get; set; }

        /// <summary>
        /// Passes the range to both time axes; the intensity axis is not affected.
        /// </summary>
        public void UpdateRange(double min, double max, bool full)
        {
            if (topAxis != null)
            {
                topAxis.GetView().UpdateRange(min, max, full);
            }
            if (bottomAxis != null)
            {
                bottomAxis.GetView().UpdateRange(min, max, full);
            }
        }

        public void WidenRange(double min, double max, bool full)
        {
            if (topAxis != null)
            {
                topAxis.GetView().WidenRange(min, max,full);
            }
            if (bottomAxis != null)
            {
                bottomAxis.GetView().WidenRange(min,max,full);
            }
        }

        /// <summary>
        /// Reports the pane's current X range, not the arguments of the zoom event that triggered
        /// it.
        /// </summary>
        public void FireZoomChanged()
        {
            if (OnZoomChange != null)
                OnZoomChange(this, SpectrumPanel.GetView().XMin, SpectrumPanel.GetView().XMax);
        }
 

    }
}
