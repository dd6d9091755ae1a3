/*
 * A Windows Forms control that plots retention-time alignment data in a drawing pane. The pane is
 * framed by a top and a bottom horizontal axis kept on the same zoom, and a reversed left
 * intensity axis. ProvideChromatogramData fills the plot, with one bin per pixel column of the
 * pane. It either takes mass-trace values from the viewer panel or bins one file's calibration
 * function; the Data or Values setter then rescales the left axis and repaints. A zoom on either
 * horizontal axis moves the pane's X range, clears both cached arrays and raises OnZoomChange with
 * the pane's range.
 */
#region using

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Axis;
using ObdaLio.Viewer.Forms.TimeInfo;
using MsLib.Raw;

#endregion

namespace ObdaLio.Viewer.Forms
{
    public class RtAlignmentViewer : UserControl
    {
        private IContainer components = null;
        private TableLayoutPanel tableLayoutPanel1;
        private NumericAxis bottomAxis;
        private NumericAxis leftAxis;
        private NumericAxis topAxis;
        private RtAlignmentPane chromatogramPane1;
        private TimeInfoStripChromatogram timeInfoStrip;
        /// <summary>
        /// Binned calibration data for the single-trace mode; AdjustIntensityAxisTic reads row 1 of
        /// it as intensities.
        /// </summary>
        private double[][] data;
        /// <summary>
        /// Two-dimensional intensities for the mass-trace mode, scanned cell by cell by
        /// AdjustIntensityAxisTraces.
        /// </summary>
        private float[,] values;
        private bool logarithmic;
        /// <summary>
        /// When true, AdjustIntensityAxisTraces keeps an existing intensity range and only fills it
        /// while the axis TotalMin is still NaN.
        /// </summary>
        public bool fixedScale;
        private double maxIntensity;
        private ViewerControl viewerMainPanel;
        private bool showMassTraces;
        protected bool fullZoom = true;

        public event ZoomChangeHandler OnZoomChange;

        public bool Logarithmic
        {
            get
            {
                return logarithmic;
            }
            set
            {
                logarithmic = value;
            }
        }

        public double MaxIntensity
        {
            get
            {
                return maxIntensity;
            }
            set
            {
                maxIntensity = value;
            }
        }

        public ViewerControl ViewerMainPanel
        {
            get
            {
                return viewerMainPanel;
            }
            set
            {
                viewerMainPanel = value;
            }
        }

        public bool ShowMassTraces
        {
            get
            {
                return showMassTraces;
            }
            set
            {
                showMassTraces = value;
            }
        }

        public RtAlignmentViewer()
        {
            InitializeComponent();
            ((Control)bottomAxis).Font = global::BaseLib.Forms.Base.FormUtil.defaultFont;
            ((Control)topAxis).Font = global::BaseLib.Forms.Base.FormUtil.defaultFont;
            ((Control)leftAxis).Font = global::BaseLib.Forms.Base.FormUtil.defaultFont;
            // Starts with no cached data, so the plot holds nothing until a Data or Values setter
            // supplies it.
            InvalidateData();
            MaxIntensity = double.NaN;
            ResizeRedraw = true;
            // Gives the pane a back-reference to this control.
            chromatogramPane1.GetView().MsSpectrumPlot = (this);
            leftAxis.GetView().Positioning = AxisPositioning.Left;
            leftAxis.GetView().Reverse = true;
            bottomAxis.GetView().Positioning = AxisPositioning.Bottom;
            bottomAxis.GetView().ZoomType = AxisZoomType.Zoom;
            topAxis.GetView().ZoomType = AxisZoomType.Zoom;
            // Zoom on one horizontal axis is copied to the other, and both also drive the pane
            // through UpdateZoomHorizontal, so the two axes and the pane stay on one range.
            topAxis.GetView().OnZoomChange += (new ZoomChangeHandler(this.UpdateZoomBottom));
            bottomAxis.GetView().OnZoomChange += (new ZoomChangeHandler(this.UpdateZoomTop));
            topAxis.GetView().OnZoomChange += (new ZoomChangeHandler(this.UpdateZoomHorizontal));
            bottomAxis.GetView().OnZoomChange += (new ZoomChangeHandler(this.UpdateZoomHorizontal));
        }

        public string XLabel
        {
            // The setter appends a 7-character suffix to the top axis text, so the getter cuts the
            // last 7 characters: "Time (full)" gives "Time". Text shorter than 7 characters gives
            // an empty string.
            get
            {
                var str = ((Control)topAxis).Text;
                var num = str.Length - 7;
                if (num < 0)
                {
                    num = 0;
                }
                return str.Substring(0, num);
            }
            set
            {
                ((Control)topAxis).Text = value + " (full)";
                ((Control)bottomAxis).Text = value + " (zoom)";
            }
        }

        public string YLabel
        {
            get
            {
                return ((Control)leftAxis).Text;
            }
            set
            {
                ((Control)leftAxis).Text = value;
            }
        }

        /// <summary>
        /// Puts both horizontal axes and the pane on the same range, then drops the cached data so
        /// the next data supply fits the new range.
        /// </summary>
        public void SetZoom(double min, double max)
        {
            bottomAxis.GetView().ZoomMin = min;
            bottomAxis.GetView().ZoomMax = max;
            ((Control)bottomAxis).Invalidate();
            topAxis.GetView().ZoomMin = min;
            topAxis.GetView().ZoomMax = max;
            ((Control)topAxis).Invalidate();
            SpectrumPanel.GetView().XMin = min;
            SpectrumPanel.GetView().XMax = max;
            InvalidateData();
            Invalidate();
            ((Control)SpectrumPanel).Invalidate();
        }

        /// <summary>
        /// Switches to the single-trace mode and clears the cached arrays; the plot stays empty
        /// until new data is provided.
        /// </summary>
        internal void DisplayTic()
        {
            ShowMassTraces = false;
            InvalidateData();
            Invalidate();
            ((Control)SpectrumPanel).Invalidate();
        }

        /// <summary>
        /// Switches to the mass-trace mode, which makes ProvideChromatogramData fill Values instead
        /// of Data.
        /// </summary>
        internal void DisplayMassTraces()
        {
            ShowMassTraces = true;
            InvalidateData();
            Invalidate();
            ((Control)SpectrumPanel).Invalidate();
        }

        internal void RefreshPlot()
        {
            InvalidateData();
            Invalidate();
            ((Control)SpectrumPanel).Invalidate();
        }

        /// <summary>
        /// Assigning a non-null array rescales the left axis from row 1, then copies that range
        /// into the pane's Y limits. Assigning null only stores it and changes nothing else.
        /// </summary>
        public double[][] Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                if (data != null)
                {
                    AdjustIntensityAxisTic();
                    SpectrumPanel.GetView().YMin = leftAxis.GetView().TotalMin;
                    SpectrumPanel.GetView().YMax = leftAxis.GetView().TotalMax;
                    ((Control)leftAxis).Invalidate();
                    Invalidate();
                    ((Control)SpectrumPanel).Invalidate();
                }
            }
        }

        /// <summary>
        /// Assigning a non-null array rescales the left axis from every cell, honouring Logarithmic
        /// and fixedScale, then copies the range into the pane's Y limits.
        /// </summary>
        public float[,] Values
        {
            get
            {
                return values;
            }
            set
            {
                values = value;
                if (values != null)
                {
                    AdjustIntensityAxisTraces();
                    SpectrumPanel.GetView().YMin = leftAxis.GetView().TotalMin;
                    SpectrumPanel.GetView().YMax = leftAxis.GetView().TotalMax;
                    ((Control)leftAxis).Invalidate();
                    Invalidate();
                    ((Control)SpectrumPanel).Invalidate();
                }
            }
        }

        /// <summary>
        /// Nothing happens while no viewer panel is attached.
        /// </summary>
        public void FireDataNeeded()
        {
            if (ViewerMainPanel != null)
            {
                ViewerMainPanel.ProvideRtAlignData();
            }
        }

        /// <summary>
        /// Uses the bottom axis and its current control size, falls back to the top axis, and
        /// returns null when neither exists.
        /// </summary>
        public double[][] GetXTics()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().GetTics(((Control)bottomAxis).Width, ((Control)bottomAxis).Height);
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().GetTics(((Control)topAxis).Width, ((Control)topAxis).Height);
            }
            return null;
        }

        public double[][] GetYTics()
        {
            if (leftAxis != null)
            {
                return leftAxis.GetView().GetTics(((Control)leftAxis).Width, ((Control)leftAxis).Height);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Drops both cached arrays without repainting; callers follow it with Invalidate when the
        /// display must change.
        /// </summary>
        public void InvalidateData()
        {
            data = null;
            values = null;
        }

        /// <summary>
        /// Finds the largest cell value, or the largest natural log in logarithmic mode, and sets
        /// the intensity axis from 0 to 3% above it. For example, a maximum of 100 gives 0 to 103.
        /// </summary>
        private void AdjustIntensityAxisTraces()
        {
            var max = 0.0;
            if (values == null)
            {
                return;
            }
            for (var i = values.GetLowerBound(0); i <= values.GetUpperBound(0); i++)
            {
                for (var j = values.GetLowerBound(1); j <= values.GetUpperBound(1); j++)
                {
                    float intensity = values[i, j];
                    double tran;
                    if (Logarithmic)
                    {
                        // Non-positive intensities become NaN, and NaN > max is false, so they
                        // never raise the maximum.
                        tran = (intensity > 0f ? Math.Log(intensity) : double.NaN);
                    }
                    else
                    {
                        tran = intensity;
                    }
                    // Because max starts at 0, values below zero are never picked. This includes
                    // logs of intensities under 1.
                    if (tran > max)
                    {
                        max = tran;
                    }
                }
            }
            if (!fixedScale)
            {
                if (leftAxis != null)
                {
                    // A maximum of 0 means no positive value was found, such as all zeros or all
                    // NaN. The axis range is then set to NaN rather than to a zero-height range.
                    if (max == 0.0)
                    {
                        leftAxis.GetView().TotalMin = double.NaN;
                        leftAxis.GetView().TotalMax = double.NaN;
                        leftAxis.GetView().ZoomMin = double.NaN;
                        leftAxis.GetView().ZoomMax = double.NaN;
                    }
                    else
                    {
                        leftAxis.GetView().TotalMin = 0.0;
                        leftAxis.GetView().TotalMax = max * 1.03;
                        leftAxis.GetView().ZoomMin = 0.0;
                        leftAxis.GetView().ZoomMax = max * 1.03;
                    }
                }
            }
            else
            {
                // With a fixed scale, an existing range is left as is; the axis is only set when
                // it has none yet (TotalMin NaN) and there is a positive maximum.
                if (((leftAxis != null) && (max > 0.0)) && double.IsNaN(leftAxis.GetView().TotalMin))
                {
                    leftAxis.GetView().TotalMin = 0.0;
                    leftAxis.GetView().TotalMax = max * 1.03;
                    leftAxis.GetView().ZoomMin = 0.0;
                    leftAxis.GetView().ZoomMax = max * 1.03;
                }
            }
        }

        /// <summary>
        /// Scans row 1 of data for its minimum and maximum and sets the whole and zoomed intensity
        /// range to them, padded by 0.1 on each side. For example, 2.0 to 5.0 becomes 1.9 to 5.1.
        /// Logarithmic and fixedScale are not consulted.
        /// </summary>
        private void AdjustIntensityAxisTic()
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            if (data == null)
            {
                return;
            }
            double[] intensities = this.data[1];
            for (int i = 0; i < intensities.Length; i++)
            {
                double intensity = intensities[i];
                if (intensity > max)
                {
                    max = intensity;
                }
                if (intensity < min)
                {
                    min = intensity;
                }
            }
            min -= 0.1;
            max += 0.1;
            leftAxis.GetView().TotalMin = min;
            leftAxis.GetView().TotalMax = max;
            leftAxis.GetView().ZoomMin = min;
            leftAxis.GetView().ZoomMax = max;
        }

        /// <summary>
        /// One bin per pixel column of the pane, so the bin count follows the control's width.
        /// </summary>
        public int GetBinCount()
        {
            return ((Control)chromatogramPane1).Width;
        }

        /// <summary>
        /// The GetMinX/GetMaxX pair reads the zoomed range and the GetTotalMinX/GetTotalMaxX pair
        /// the full range. All four prefer the bottom axis, then the top, and give NaN when neither
        /// exists.
        /// </summary>
        public double GetMinX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().ZoomMin;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().ZoomMin;
            }
            else return double.NaN;
        }

        public double GetMaxX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().ZoomMax;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().ZoomMax;
            }
            else return double.NaN;
        }

        public double GetTotalMinX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().TotalMin;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().TotalMin;
            }
            else return double.NaN;
        }

        public double GetTotalMaxX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().TotalMax;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().TotalMax;
            }
            else return double.NaN;
        }

        /// <summary>
        /// Does nothing until the given heat map data is initialized; otherwise ViewerMainPanel
        /// must be set, because both branches read from it.
        /// </summary>
        internal void ProvideChromatogramData(HeatMapData heatMapData, float minTime, float maxTime)
        {
            if (!heatMapData.IsInitialized())
            {
                return;
            }
            int binCount = GetBinCount();
            if (ShowMassTraces)
            {
                // Blur, recalibrated times and centroid setting all come from the viewer panel,
                // and the result is binned into binCount columns between minTime and maxTime.
                Values = ViewerMainPanel.HeatMapData.GetChromatogramValues(ViewerMainPanel.HeatMap.blur,
                    ViewerMainPanel.RecalTimes,
                    ViewerMainPanel.ReadCentroids, minTime, maxTime, binCount);
                AdjustIntensityAxisTraces();
            }
            else
            {
                float[] originalTimes, recalTimes;
                // Gets the selected file's retention-time calibration as two parallel arrays:
                // original times and recalibrated times.
                ViewerMainPanel.HeatMapData.GetRtCalibrationFunction(heatMapData.selectedFileIndex, out originalTimes, out recalTimes);
                // The Data setter already rescales the left axis and repaints; the following call
                // sets the same range again.
                this.Data = RawFileLayer.CalcBinMinMaxInSpectrum(minTime, maxTime, binCount, originalTimes, recalTimes);
                AdjustIntensityAxisTic();
            }
        }

        public RtAlignmentPane SpectrumPanel
        {
            get
            {
                return chromatogramPane1;
            }
        }

        public Color FillColor
        {
            get
            {
                return ((Control)chromatogramPane1).BackColor;
            }
            set
            {
                ((Control)chromatogramPane1).BackColor = value;
            }
        }

        /// <summary>
        /// The setter colours each existing axis and the layout table as well as the control, so no
        /// background gaps show between cells.
        /// </summary>
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                if (topAxis != null)
                {
                    ((Control)topAxis).BackColor = value;
                }
                if (bottomAxis != null)
                {
                    ((Control)bottomAxis).BackColor = value;
                }
                if (leftAxis != null)
                {
                    ((Control)leftAxis).BackColor = value;
                }
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        /// <summary>
        /// The getter reads only the bottom axis; the setter colours all existing axes.
        /// </summary>
        public Color LineColor
        {
            get
            {
                return ((Control)bottomAxis).ForeColor;
            }
            set
            {
                if (topAxis != null)
                {
                    ((Control)topAxis).ForeColor = value;
                }
                if (bottomAxis != null)
                {
                    ((Control)bottomAxis).ForeColor = value;
                }
                if (leftAxis != null)
                {
                    ((Control)leftAxis).ForeColor = value;
                }
            }
        }

        /// <summary>
        /// The style properties from here to LabelFont read from the bottom axis and write the same
        /// value to all three axes; they assume all three exist.
        /// </summary>
        public float LineWidth
        {
            get
            {
                return bottomAxis.GetView().LineWidth;
            }
            set
            {
                topAxis.GetView().LineWidth = value;
                bottomAxis.GetView().LineWidth = value;
                leftAxis.GetView().LineWidth = value;
            }
        }

        public int MajorTickLength
        {
            get
            {
                return bottomAxis.GetView().MajorTickLength;
            }
            set
            {
                topAxis.GetView().MajorTickLength = value;
                bottomAxis.GetView().MajorTickLength = value;
                leftAxis.GetView().MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get
            {
                return bottomAxis.GetView().MinorTickLength;
            }
            set
            {
                topAxis.GetView().MinorTickLength = value;
                bottomAxis.GetView().MinorTickLength = value;
                leftAxis.GetView().MinorTickLength = value;
            }
        }

        public float MajorTickLineWidth
        {
            get
            {
                return bottomAxis.GetView().MajorTickLineWidth;
            }
            set
            {
                topAxis.GetView().MajorTickLineWidth = value;
                bottomAxis.GetView().MajorTickLineWidth = value;
                leftAxis.GetView().MajorTickLineWidth = value;
            }
        }

        public float MinorTickLineWidth
        {
            get
            {
                return bottomAxis.GetView().MinorTickLineWidth;
            }
            set
            {
                topAxis.GetView().MinorTickLineWidth = value;
                bottomAxis.GetView().MinorTickLineWidth = value;
                leftAxis.GetView().MinorTickLineWidth = value;
            }
        }

        public Font NumbersFont
        {
            get
            {
                return bottomAxis.GetView().numbersFont;
            }
            set
            {
                topAxis.GetView().numbersFont = value;
                bottomAxis.GetView().numbersFont = value;
                leftAxis.GetView().numbersFont = value;
            }
        }

        public Font LabelFont
        {
            get
            {
                return bottomAxis.GetView().labelFont;
            }
            set
            {
                topAxis.GetView().labelFont = value;
                bottomAxis.GetView().labelFont = value;
                leftAxis.GetView().labelFont = value;
            }
        }

        public void InvalidateImage()
        {
            ((Control)chromatogramPane1).Invalidate();
        }

        /// <summary>
        /// Handler for the top axis zoom: mirrors its range onto the bottom axis.
        /// </summary>
        protected void UpdateZoomBottom(object source, double min, double max)
        {
            if (bottomAxis != null)
            {
                bottomAxis.GetView().ZoomMin = min;
                bottomAxis.GetView().ZoomMax = max;
                ((Control)bottomAxis).Invalidate();
            }
        }

        /// <summary>
        /// Handler for the bottom axis zoom: mirrors its range onto the top axis.
        /// </summary>
        protected void UpdateZoomTop(object source, double min, double max)
        {
            if (topAxis != null)
            {
                topAxis.GetView().ZoomMin = min;
                topAxis.GetView().ZoomMax = max;
                ((Control)topAxis).Invalidate();
            }
        }

        /// <summary>
        /// Moves the pane to the new range and clears cached data, since the bins were computed for
        /// the old range. It then raises OnZoomChange with the pane's range before repainting.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max)
        {
            chromatogramPane1.GetView().XMin = min;
            chromatogramPane1.GetView().XMax = max;
            InvalidateData();
            FireZoomChanged();
            ((Control)chromatogramPane1).Invalidate();
        }

        /// <summary>
        /// Passes the range to both horizontal axes, so top and bottom share the same range.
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
                topAxis.GetView().WidenRange(min, max, full);
            }
            if (bottomAxis != null)
            {
                bottomAxis.GetView().WidenRange(min, max, full);
            }
        }

        /// <summary>
        /// Reports the pane's X range rather than an axis range, and only when a listener is
        /// attached.
        /// </summary>
        public void FireZoomChanged()
        {
            if (OnZoomChange != null)
            {
                OnZoomChange(this, SpectrumPanel.GetView().XMin, SpectrumPanel.GetView().XMax);
            }
        }

        /// <summary>
        /// Releases designer components before the base control cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is two columns (43 px for the left axis, the rest for the plot) and four rows.
        /// Top to bottom, the rows hold the top axis (32 px), the pane (all remaining height), the
        /// time strip (8 px) and the bottom axis (40 px).
        /// </summary>
        private void InitializeComponent()
        {
            tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            bottomAxis = new NumericAxis();
            leftAxis = new NumericAxis();
            topAxis = new NumericAxis();
            chromatogramPane1 = new RtAlignmentPane();
            timeInfoStrip = new TimeInfoStripChromatogram();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(bottomAxis, 1, 3);
            tableLayoutPanel1.Controls.Add(leftAxis, 0, 1);
            tableLayoutPanel1.Controls.Add(topAxis, 1, 0);
            tableLayoutPanel1.Controls.Add(chromatogramPane1, 1, 1);
            tableLayoutPanel1.Controls.Add(timeInfoStrip, 1, 2);
            tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 4;
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 8F));
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            tableLayoutPanel1.Size = new System.Drawing.Size(617, 290);
            tableLayoutPanel1.TabIndex = 1;
            // 
            // bottomAxis
            // 
            bottomAxis.BackColor = System.Drawing.Color.White;
            bottomAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            bottomAxis.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            bottomAxis.ForeColor = System.Drawing.Color.Black;
            bottomAxis.Location = new System.Drawing.Point(43, 250);
            bottomAxis.Margin = new System.Windows.Forms.Padding(0);
            bottomAxis.Name = "bottomAxis";
            bottomAxis.Size = new System.Drawing.Size(574, 40);
            bottomAxis.TabIndex = 0;
            bottomAxis.Text = "numericAxis1";
            // 
            // leftAxis
            // 
            leftAxis.BackColor = System.Drawing.Color.White;
            leftAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            leftAxis.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            leftAxis.ForeColor = System.Drawing.Color.Black;
            leftAxis.Location = new System.Drawing.Point(0, 32);
            leftAxis.Margin = new System.Windows.Forms.Padding(0);
            leftAxis.Name = "leftAxis";
            leftAxis.Size = new System.Drawing.Size(43, 210);
            leftAxis.TabIndex = 1;
            leftAxis.Text = "numericAxis2";
            // 
            // topAxis
            // 
            topAxis.BackColor = System.Drawing.Color.White;
            topAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            topAxis.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            topAxis.ForeColor = System.Drawing.Color.Black;
            topAxis.Location = new System.Drawing.Point(43, 0);
            topAxis.Margin = new System.Windows.Forms.Padding(0);
            topAxis.Name = "topAxis";
            topAxis.Size = new System.Drawing.Size(574, 32);
            topAxis.TabIndex = 2;
            topAxis.Text = "numericAxis3";
            // 
            // chromatogramPane1
            // 
            chromatogramPane1.Dock = System.Windows.Forms.DockStyle.Fill;
            chromatogramPane1.Location = new System.Drawing.Point(43, 32);
            chromatogramPane1.Margin = new System.Windows.Forms.Padding(0);
            chromatogramPane1.Name = "chromatogramPane1";
            chromatogramPane1.Size = new System.Drawing.Size(574, 210);
            chromatogramPane1.TabIndex = 3;
            chromatogramPane1.Text = "chromatogramPane1";
            // 
            // timeInfoStrip
            // 
            timeInfoStrip.Dock = System.Windows.Forms.DockStyle.Fill;
            timeInfoStrip.Location = new System.Drawing.Point(43, 242);
            timeInfoStrip.Margin = new System.Windows.Forms.Padding(0);
            timeInfoStrip.Name = "timeInfoStrip";
            timeInfoStrip.Size = new System.Drawing.Size(574, 8);
            timeInfoStrip.TabIndex = 4;
            timeInfoStrip.Text = "timeInfoStripChromatogram1";
            // 
            // RtAlignmentViewer
            // 
            Controls.Add(tableLayoutPanel1);
            Name = "RtAlignmentViewer";
            Size = new System.Drawing.Size(617, 290);
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);

        }
    }
}
