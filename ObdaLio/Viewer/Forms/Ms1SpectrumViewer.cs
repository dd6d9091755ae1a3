/*
 * Hosts an MS1 spectrum plot: a 3×3 table layout puts four numeric axes around a central panel,
 * and an Ms1SpectrumPanel fills that panel and draws the spectrum. The top and bottom axes are the
 * zoomable m/z axes. A zoom on either one is copied to the other, copied into the spectrum panel's
 * XMin/XMax, clears the cached data and raises OnZoomChange. Spectra arrive through
 * ProvideMs1Data, which asks the selected raw file layer for one bin per pixel of panel width. The
 * Data setter then rescales the left intensity axis from the intensities in data[1]. Cursor keys
 * step through MS1 scans via the ViewerControl or pan the m/z range, and the styling properties
 * copy one value to all four axes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using BaseLib.Forms.Axis;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using System.Drawing.Drawing2D;
using BaseLib.Forms.Base;
using MsLib.Raw;
using Utils.Util;

namespace ObdaLio.Viewer.Forms 
{
    public class Ms1SpectrumViewer : BasicUserControl
    {
        /// <summary>
        /// Backing delegate for OnZoomChange; FireZoomChanged invokes it with the spectrum panel's
        /// current x range.
        /// </summary>
        private ZoomChangeHandler zoomChangeHandler;

        public event ZoomChangeHandler OnZoomChange
        {
            add
            {
                // Lock-free subscribe: combine with a snapshot and publish only if the field still
                // holds that snapshot. Otherwise CompareExchange returns the newer delegate and
                // the loop retries with it, so concurrent subscriptions are not lost.
                ZoomChangeHandler current = this.zoomChangeHandler;
                ZoomChangeHandler previous;
                do
                {
                    previous = current;
                    ZoomChangeHandler combined = (ZoomChangeHandler)Delegate.Combine(
                        previous, value);
                    current = Interlocked.CompareExchange<ZoomChangeHandler>(ref this.zoomChangeHandler, 
                        combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                // Same compare-and-swap retry loop as add, but removes the handler from the
                // snapshot before publishing.
                ZoomChangeHandler current = this.zoomChangeHandler;
                ZoomChangeHandler previous;
                do
                {
                    previous = current;
                    ZoomChangeHandler combined = (ZoomChangeHandler)Delegate.Remove(
                        previous, value);
                    current = Interlocked.CompareExchange<ZoomChangeHandler>(ref this.zoomChangeHandler, 
                        combined, previous);
                }
                while (current != previous);
            }
        }



        /// <summary>
        /// Spectrum from the raw file layer; AdjustIntensityAxis reads intensities from data[1].
        /// Null means it must be fetched again, as after any zoom or scale change.
        /// </summary>
        private double[][] data;
        private NumericAxis bottomAxis;
        private NumericAxis leftAxis;
        private NumericAxis rightAxis;
        private NumericAxis topAxis;
        /// <summary>
        /// When true, the intensity range is set once from the first non-empty spectrum and then
        /// kept across scans (see AdjustIntensityAxis).
        /// </summary>
        internal bool fixedScale;
        /// <summary>
        /// Only changes how AdjustIntensityAxis computes the intensity maximum; the left axis
        /// itself is created linear.
        /// </summary>
        private bool logarithmic;

        /// <summary>
        /// Set to NaN by the constructor; nothing in this class reads it back.
        /// </summary>
        private double maxIntensity;

        protected TableLayoutPanel tableLayoutPanel1;
        protected System.Windows.Forms.Panel drawPanel;

        /// <summary>
        /// Owner that supplies heat map state and scan selection; GoTo*Scan, the Data setter and
        /// ProvideMs1Data dereference it, so it must be assigned before those run.
        /// </summary>
        private ViewerControl viewerControl;

        private Ms1SpectrumPanel spectrumPanel;

        public double MaxIntensity
        {
            get
            {
                return this.maxIntensity;
            }
            set
            {
                this.maxIntensity = value;
            }
        }

        public ViewerControl ViewerMainPanel
        {
            get
            {
                return viewerControl;
            }
            set
            {
                viewerControl = value;
            }
        }

        /*
         * Required designer variable.
         */
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent must run first because it creates tableLayoutPanel1 and drawPanel,
        /// which the axis setters and InitializeComponent1 use.
        /// </summary>
        public Ms1SpectrumViewer()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Each axis setter removes the current control (null at this point) and adds the new
            // axis to its grid cell.
            TopAxis = GetDefaultAxis(AxisPositioning.Top);
            LeftAxis = GetDefaultAxis(AxisPositioning.Left);
            RightAxis = GetDefaultAxis(AxisPositioning.Right);
            BottomAxis = GetDefaultAxis(AxisPositioning.Bottom);
            
            tableLayoutPanel1.Controls.Add(topAxis, 1, 0);
            tableLayoutPanel1.Controls.Add(leftAxis, 0, 1);
            tableLayoutPanel1.Controls.Add(rightAxis, 2, 1);
            tableLayoutPanel1.Controls.Add(bottomAxis, 1, 2);

            // Creates the spectrum panel inside drawPanel; the SpectrumPanel uses below depend on
            // this call.
            InitializeComponent1();

            MaxIntensity = double.NaN;

            // allow to redraw as soon as control is resized
            ResizeRedraw = true;

            // Gives the panel a back reference to this viewer.
            SpectrumPanel.MsSpectrumPlot = this;

            // Top and bottom zooms are mirrored onto each other, and both also feed
            // UpdateZoomHorizontal, which moves the plotted range and notifies subscribers.
            topAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomBottom);
            
            bottomAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomTop);
            
            topAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomHorizontal);
            
            bottomAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomHorizontal);
            
            bottomAxis.GetView().Text = "m/z";

            // Starts with no data, so the first spectrum has to be supplied through
            // ProvideMs1Data.
            InvalidateData();
        }

        /*
         * Returns x axis label.
         */
        public string XLabel
        {
            get
            {
                // The setter appends " (full)", which is seven characters, so stripping the last
                // seven recovers the label: "m/z (full)" gives "m/z". A text shorter than seven
                // characters clamps pos to 0 and yields an empty string.
                string label = TopAxis.Text;
                int pos = label.Length - 7;
                if (pos < 0)
                {
                    pos = 0;
                }
                return label.Substring(0, pos);
            }
            set
            {
                // The top axis shows the full range and the bottom axis the zoomed one, so each
                // gets its own suffix.
                TopAxis.Text = value + " (full)";
                BottomAxis.Text = value + " (zoom)";
            }
        }

        /*
         * Returns y axis label.
         */
        public string YLabel
        {
            get
            {
                return LeftAxis.Text;
            }
            set
            {
                LeftAxis.Text = value;
            }
        }

        /*
         * Zooms into the spectrum plot.
         */
        internal void ZoomIn()
        {
            // Zooming goes through the bottom axis view; its zoom event then updates the top axis
            // and the spectrum panel through the handlers wired in the constructor.
            NumericAxis axis = BottomAxis;
            double length = axis.GetView().GetLength(axis.Width, 
                axis.Height);
            // GetLength takes the axis' pixel size, so the zoom step is measured against the
            // on-screen axis length.
            axis.GetView().ZoomIn(length);
        }

        /*
         * Zooms out of the spectrum plot.
         */
        internal void ZoomOut()
        {
            NumericAxis axis = BottomAxis;
            double length = axis.GetView().GetLength(axis.Width,
                axis.Height);
            axis.GetView().ZoomOut(length);
        }

        /*
         * Zooms to the full range of the spectrum plot.
         */
        internal void FullRange()
        {
            // Resets the bottom axis to its total range; the resulting zoom event propagates as
            // for ZoomIn.
            BottomAxis.GetView().FullZoom();
        }


        /*
         * Sets the y scale of the scatter plot to a logarithmic scale.
         */
        internal bool Logarithmic
        {
            get
            {
                return logarithmic;
            }
            set
            {
                // Cached data was computed under the old scale, so it is dropped; Invalidate(true)
                // also repaints the child controls.
                logarithmic = value;
                InvalidateData();
                Invalidate(true);
            }
        }

        /*
         * Specifies whether the scale of the scatter plot should be fixed,
         * i.e., remain unchanged at all times.
         */
        internal bool FixedScale
        {
            get
            {
                return fixedScale;
            }
            set
            {
                // Dropping the data means the next spectrum goes through AdjustIntensityAxis under
                // the new mode.
                fixedScale = value;
                InvalidateData();
                Invalidate(true);
            }
        }


        /*
         * Moves plot to the left.
         */
        internal void MoveLeft()
        {
            NumericAxis axis = BottomAxis;
            double length = axis.GetView().GetLength(axis.Width,
                axis.Height);
            // Left maps to the view's MoveDown and right to MoveUp, the same mapping ProcessCmdKey
            // uses for the arrow keys.
            axis.GetView().MoveDown(length);
        }

        /*
         * Moves plot to the right.
         */
        internal void MoveRight()
        {
            NumericAxis axis = BottomAxis;
            double length = axis.GetView().GetLength(axis.Width, 
                axis.Height);
            axis.GetView().MoveUp(length);
        }

        /*
         * Provides zoom limits.
         */
        public void GetZoom(out double min, out double max)
        {
            // Reads the zoom window, not the total range; see GetTotalMinX/GetTotalMaxX for the
            // latter.
            min = BottomAxis.GetView().ZoomMin;
            max = BottomAxis.GetView().ZoomMax;
        }

        /*
         * Sets zoom limits.
         */
        public void SetZoom(double min, double max)
        {
            // Writes the range straight into both axes and the panel rather than going through the
            // axis zoom handlers. This method itself does not call FireZoomChanged.
            BottomAxis.GetView().ZoomMin = min;
            BottomAxis.GetView().ZoomMax = max;
            BottomAxis.Invalidate();
            TopAxis.GetView().ZoomMin = min;
            TopAxis.GetView().ZoomMax = max;
            TopAxis.Invalidate();
            SpectrumPanel.XMin = min;
            SpectrumPanel.XMax = max;
            // Cached data belongs to the previous range, so it is cleared before the repaint.
            InvalidateData();
            Invalidate();
            SpectrumPanel.Invalidate();
        }

        /*
         * Lets spectrum plot style to lines.
         */
        internal void SelectStyleLines()
        {
            // Only changes the drawing style in the panel; the data and the axes are untouched.
            SpectrumPanel.Style = SpectrumPlotStyle.Line;
        }

        /*
         * Lets spectrum plot style to sticks.
         */
        internal void SelectStyleSticks()
        {
            SpectrumPanel.Style = SpectrumPlotStyle.Sticks;
        }

        /*
         * Lets spectrum plot style to lines and points.
         */
        internal void SelectStyleLinesAndPoints()
        {
            SpectrumPanel.Style = SpectrumPlotStyle.LinesPoints;
        }


        /*
         * Opens a dialog form containing properties of this scatter plot.
         */
        internal void PropertiesButtonClick()
	    {
            // The dialog is pre-filled with the current settings. Font sizes are truncated to int,
            // so a 9.5 pt font shows as 9.
            PlanePropertiesForm ppf = new PlanePropertiesForm(
                SpectrumPanel.HorizontalGridColor,
                SpectrumPanel.VerticalGridColor, SpectrumPanel.HorizontalGrid,
                SpectrumPanel.VerticalGrid,
                SpectrumPanel.HorizontalGridWidth,
                SpectrumPanel.VerticalGridWidth,
                FillColor, BackColor, LineColor, MajorTickLength,
                MajorTickLineWidth, MinorTickLength, MinorTickLineWidth,
                TopAxis != null && TopAxis.Visible,
                RightAxis != null && RightAxis.Visible, LineWidth,
                ((int)NumbersFont.Size), NumbersFont.Bold,
                ((int)LabelFont.Size), LabelFont.Bold,
                SpectrumPanel.HorizontalZeroColor,
                SpectrumPanel.VerticalZeroColor,
                SpectrumPanel.HorizontalZeroWidth,
                SpectrumPanel.VerticalZeroWidth,
                SpectrumPanel.HorizontalZeroVisible,
                SpectrumPanel.VerticalZeroVisible);
            ppf.ShowDialog();
            // Nothing is applied unless the user confirms; the dialog is disposed at the end
            // either way.
            if (ppf.Ok)
		    {
                SpectrumPanel.HorizontalGrid = ppf.HorizontalGrid;
                SpectrumPanel.VerticalGrid = ppf.VerticalGrid;
                SpectrumPanel.HorizontalGridColor = ppf.HorizontalGridColor;
                SpectrumPanel.VerticalGridColor = ppf.VerticalGridColor;
                SpectrumPanel.HorizontalGridWidth = ppf.HorizontalGridWidth;
                SpectrumPanel.VerticalGridWidth = ppf.VerticalGridWidth;
                SpectrumPanel.HorizontalZeroColor = ppf.HorizontalZeroColor;
                SpectrumPanel.VerticalZeroColor = ppf.VerticalZeroColor;
                SpectrumPanel.HorizontalZeroWidth = ppf.HorizontalZeroWidth;
                SpectrumPanel.VerticalZeroWidth = ppf.VerticalZeroWidth;
                SpectrumPanel.HorizontalZeroVisible = ppf.HorizontalZeroVisible;
                SpectrumPanel.VerticalZeroVisible = ppf.VerticalZeroVisible;
                this.FillColor = ppf.FillColor;
                this.LineColor = ppf.LineColor;
                this.BackColor = ppf.BackgroundColor;
                this.TopAxis.Visible = ppf.TopAxesVisible;
                this.RightAxis.Visible = ppf.RightAxesVisible;
                this.MajorTickLength = ppf.MajorTickLength;
                this.MajorTickLineWidth = ppf.MajorTickLineWidth;
                this.MinorTickLength = ppf.MinorTickLength;
                this.MinorTickLineWidth = ppf.MinorTickLineWidth;
                this.LineWidth = ppf.LineWidth;
                // Fonts are rebuilt with fixed families, taking only size and bold from the
                // dialog; other styles of the previous fonts are not kept.
                this.NumbersFont = new Font("Arial", (float)
                    ppf.NumbersFontSize, ppf.NumbersFontBold ? FontStyle.Bold :
                    FontStyle.Regular);
                this.LabelFont = new Font("Arial Unicode MS",
                    (float)ppf.TitleFontSize, ppf.TitleFontBold ? FontStyle.Bold :
                    FontStyle.Regular);
                // InvalidateImage repaints only the spectrum panel; Invalidate(true) repaints the
                // axes and other children.
                InvalidateImage();
                Invalidate(true);
            }
            ppf.Dispose();
	    }
        /*
	     * Saves the current graphic to a file.
	     */
        internal void SaveAs()
	    {
            ExportGraphics.ExportGraphic(this, null);
	    }

        internal void GoToPreviousScan()
        {
            // Clamped at 0, so Down on the first scan reselects scan 0.
            viewerControl.SelectMs1(Math.Max(0,
                    viewerControl.HeatMapData.selectedMs1Index - 1));
        }

        internal void GoToNextScan()
        {
            // Without a layer for the selected file there is no scan count to clamp against, so
            // nothing happens.
            RawFileLayer rawFile = viewerControl.HeatMapData.GetRawFileLayer(
                viewerControl.HeatMapData.selectedFileIndex);
            if (rawFile == null) 
            {
                return;
            }
            int maxScan = rawFile.Ms1Count - 1;
            // Clamped to the last MS1 index: with 10 scans and index 9 selected, Min(9, 10) keeps
            // 9. With Ms1Count 0, maxScan is -1 and -1 is passed on.
            viewerControl.SelectMs1(Math.Min(maxScan,
                    viewerControl.HeatMapData.selectedMs1Index + 1));
        }

        internal void GoToLastScan()
        {
            RawFileLayer rawFile = viewerControl.HeatMapData.GetRawFileLayer(
                viewerControl.HeatMapData.selectedFileIndex);
            if (rawFile == null)
            {
                return;
            }
            int maxScan = rawFile.Ms1Count - 1;
            // Jumps straight to the last MS1 index, Ms1Count - 1.
            viewerControl.SelectMs1(maxScan);
        }

        //Accepts cursor key input and changes the visible range as needed
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            NumericAxis axis = BottomAxis;
            // Up/Down step scans and Left/Right pan the bottom axis by its own pixel length. The
            // base result is returned in every case, so these keys are not marked handled here.
            switch (keyData)
            {
                case Keys.Down:
                    GoToPreviousScan(); 
                    break;
                case Keys.Up:
                    GoToNextScan(); 
                    break;
                case Keys.Left:
                    axis.GetView().MoveDown(axis.GetView().GetLength(axis.Width, 
                        axis.Height));
                    break;
                case Keys.Right:
                    axis.GetView().MoveUp(axis.GetView().GetLength(
                        axis.Width, axis.Height));
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        
        public NumericAxis TopAxis
        {
            get
            {
                return topAxis;
            }
            set
            {
                // The old axis is removed first, so the cell never holds two axes.
                tableLayoutPanel1.Controls.Remove(topAxis);
                topAxis = value;
                if (value == null)
                {
                    // A null axis collapses row 0 to zero height. A later non-null axis is added
                    // back, but the row height is not restored here.
                    tableLayoutPanel1.RowStyles[0].Height = 0;
                }
                else
                {
                    tableLayoutPanel1.Controls.Add(topAxis, 1, 0);
                }
            }
        }

        public NumericAxis BottomAxis
        {
            get
            {
                return bottomAxis;
            }
            set
            {
                tableLayoutPanel1.Controls.Remove(bottomAxis);
                bottomAxis = value;
                if (value == null)
                {
                    // Same as TopAxis but for row 2; the centre cell (1,1) is drawPanel.
                    tableLayoutPanel1.RowStyles[2].Height = 0;
                }
                else
                {
                    tableLayoutPanel1.Controls.Add(bottomAxis, 1, 2);
                }
            }
        }

        public NumericAxis LeftAxis
        {
            get
            {
                return leftAxis;
            }
            set
            {
                tableLayoutPanel1.Controls.Remove(leftAxis);
                leftAxis = value;
                if (value == null)
                {
                    // Column 0 is the left axis column; zero width removes it from the layout.
                    tableLayoutPanel1.ColumnStyles[0].Width = 0;
                }
                else
                {
                    tableLayoutPanel1.Controls.Add(leftAxis, 0, 1);
                }
            }
        }

        public NumericAxis RightAxis
        {
            get
            {
                return rightAxis;
            }
            set
            {
                tableLayoutPanel1.Controls.Remove(rightAxis);
                rightAxis = value;
                if (value == null)
                {
                    // Column 2 is the right axis column; zero width removes it from the layout.
                    tableLayoutPanel1.ColumnStyles[2].Width = 0;
                }
                else
                {
                    tableLayoutPanel1.Controls.Add(rightAxis, 2, 1);
                }
            }
        }







        /*
	     * Provides a standard axis design given its position.
	     */
        public static NumericAxis GetDefaultAxis(AxisPositioning position)
	    {
            // Any position other than the four handled cases leaves axis null, and null is
            // returned.
            NumericAxis axis = null;
            switch (position)
		    {
                case AxisPositioning.Top:
                    axis = new NumericAxis() { Font = FormUtil.defaultFont };
                    // Horizontal axes are linear and zoomable; these are the m/z axes mirrored by
                    // UpdateZoomBottom/UpdateZoomTop.
                    axis.GetView().Positioning = AxisPositioning.Top;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.Zoom;
                    break;
                case AxisPositioning.Bottom:
                    axis = new NumericAxis() { Font = FormUtil.defaultFont };
                    axis.GetView().Positioning = AxisPositioning.Bottom;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.Zoom;
                    break;
                case AxisPositioning.Left:
                    axis = new NumericAxis() { Font = FormUtil.defaultFont };
                    axis.GetView().Positioning = AxisPositioning.Left;
                    // Vertical axes are reversed and not zoomable, so the intensity range is set
                    // only by AdjustIntensityAxis.
                    axis.GetView().Reverse = true;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.None;
                    break;
                case AxisPositioning.Right:
                    axis = new NumericAxis() { Font = FormUtil.defaultFont };
                    axis.GetView().Positioning = AxisPositioning.Right;
                    axis.GetView().Reverse = true;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.None;
                    break;
            }
            return axis;
	    }

        private void InitializeComponent1()
        {
            // Uses the private setter; this is the only place the panel is created.
            this.SpectrumPanel 
                = new Ms1SpectrumPanel();
            this.SuspendLayout();
            // 
            // spectrumPanel
            // 
            this.drawPanel.Controls.Add(this.SpectrumPanel);
            this.SpectrumPanel.BackColor = System.Drawing.Color.White;
            this.SpectrumPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SpectrumPanel.Location = new System.Drawing.Point(0, 0);
            this.SpectrumPanel.Margin = new System.Windows.Forms.Padding(0);
            this.SpectrumPanel.Name = "spectrumPanel";
            // Placeholder size; Dock Fill sizes the panel to drawPanel at layout time.
            this.SpectrumPanel.Size = new System.Drawing.Size(400, 341);
            this.SpectrumPanel.Style
                = SpectrumPlotStyle.Line;
            this.SpectrumPanel.TabIndex = 4;
            // Ranges stay 0 until a zoom event, SetZoom or the Data setter fills them in.
            this.SpectrumPanel.XMax = 0D;
            this.SpectrumPanel.XMin = 0D;
            this.SpectrumPanel.YMax = 0D;
            this.SpectrumPanel.YMin = 0D;
            // 
            // MsSpectrumPlot
            //

            this.Name = "MsSpectrumPlot";
            this.ResumeLayout(false);
        }
        /*
         * Gets/sets data of this plot.
         */
        public double[][] Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;

                // Assigning null only clears the field, with no rescale or repaint.
                if (data != null)
                {
                    // The intensity axis must be rescaled before its totals are copied into the
                    // panel's Y range.
                    AdjustIntensityAxis();
                    SpectrumPanel.YMin = LeftAxis.GetView().TotalMin;
                    SpectrumPanel.YMax = LeftAxis.GetView().TotalMax;
                    // update MS scan number in ViewerControl.
                    ViewerMainPanel.UpdateMsScanNumber();
                    LeftAxis.Invalidate();
                    Invalidate();
                    SpectrumPanel.Invalidate();
                }
            }
        }

        /*
         * Requests MS1 data from the viewer control.
         */
        public void FireDataNeeded()
        {
            // Without an owner there is nowhere to request data from, so the call does nothing.
            if (ViewerMainPanel != null)
            {
                ViewerMainPanel.ProvideMs1Data();
            }
        }

        /*
         * Provides x positions of tics.
         */
        public double[][] GetXTics()
        {
            // The bottom axis is preferred and the top axis is the fallback; null when neither
            // exists.
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().GetTics(bottomAxis.Width,
                    bottomAxis.Height);
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().GetTics(topAxis.Width,
                    topAxis.Height);
            }
            return null;
        }

        /*
         * Provides y positions of tics.
         */
        public double[][] GetYTics()
        {
            // Only the left axis supplies y ticks; the right axis is never consulted.
            if (leftAxis != null)
            {
                return leftAxis.GetView().GetTics(leftAxis.Width,
                    leftAxis.Height);
            }
            return null;
        }

        /*
         * Deletes all data and leads to a redraw of the spectrum plot
         * as soon as new data is provided. Hence, data must be requested
         * again.
         */
        public void InvalidateData()
        {
            // Only drops the reference; no repaint is triggered here.
            data = null;
        }

        /**
         * Sets the range of the intensity axis from the maximal intensity
         * of the current data.
         */
        private void AdjustIntensityAxis()
        {
            // Starting at 0 means negative intensities never set the maximum.
            double yMax = 0;
            // Works on a local copy of the field reference.
            double[][] data = this.data;
            if (data == null)
            {
                return;
            }
            foreach (double yy0 in data[1])
            {
                double y;
                if (Logarithmic)
                {
                    // Non-positive intensities have no logarithm, so they become NaN, and NaN >
                    // yMax is false, so they are skipped. Values up to 1 give a log of 0 or less
                    // and never raise yMax either.
                    if (yy0 > 0)
                    {
                        y = Math.Log(yy0);
                    }
                    else
                    {
                        y = double.NaN;
                    }
                }
                else
                {
                    y = yy0;
                }

                // create max value
                if (y > yMax)
                {
                    yMax = y;
                }
            }
            // Without a fixed scale the range follows every spectrum. Example: intensities [0, 50,
            // 200] give yMax 200 and an axis of 0 to 206 (3% headroom). In log mode ln(200) ≈
            // 5.298 gives 0 to about 5.457.
            if (!fixedScale)
            {
                if (leftAxis != null)
                {
                    // A spectrum with no positive maximum (all zero or empty, or all ≤ 1 in log
                    // mode) sets the whole axis to NaN.
                    if (yMax == 0)
                    {
                        LeftAxis.GetView().TotalMin = double.NaN;
                        LeftAxis.GetView().TotalMax = double.NaN;
                        LeftAxis.GetView().ZoomMin = double.NaN;
                        LeftAxis.GetView().ZoomMax = double.NaN;
                    }
                    else
                    {
                        LeftAxis.GetView().TotalMin = 0;
                        LeftAxis.GetView().TotalMax = yMax * 1.03;
                        LeftAxis.GetView().ZoomMin = 0;
                        LeftAxis.GetView().ZoomMax = yMax * 1.03;
                    }
                }
            }
            else
            {
                if (leftAxis != null)
                {
                    // With a fixed scale, only an unset axis (TotalMin NaN) is initialised, so the
                    // first non-empty spectrum sets the range and later scans keep it.
                    if (yMax > 0 && double.IsNaN(LeftAxis.GetView().TotalMin))
                    {
                        LeftAxis.GetView().TotalMin = 0;
                        LeftAxis.GetView().TotalMax = yMax * 1.03;
                        LeftAxis.GetView().ZoomMin = 0;
                        LeftAxis.GetView().ZoomMax = yMax * 1.03;
                    }
                }
            }
        }

        /*
         * Provides bin count of x axis (number of drawing points).
         */
        public int GetBinCount()
        {
            // One bin per pixel column of the spectrum panel, e.g. 400 bins for a 400 px wide
            // panel; a collapsed panel gives 0.
            return SpectrumPanel.Width;
        }

        /*
         * Gets minimal zoom value of x axis.
         */
        public double GetMinX()
        {
            // The bottom axis zoom window is preferred, with the top axis as fallback; NaN when
            // neither axis exists.
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().ZoomMin;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().ZoomMin;
            }
            return double.NaN;
        }

        /*
         * Gets maximal zoom value of x axis.
         */
        public double GetMaxX()
        {
            // Same fallback order as GetMinX, for the upper zoom bound.
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().ZoomMax;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().ZoomMax;
            }
            return double.NaN;
        }

        /*
         * Gets minimal total value of x axis.
         */
        public double GetTotalMinX()
        {
            // Returns the total bounds, not the zoom bounds returned by GetMinX.
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().TotalMin;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().TotalMin;
            }

            return double.NaN;
        }

        /*
         * Gets maximal total value of x axis.
         */
        public double GetTotalMaxX()
        {
            // Same fallback order as GetTotalMinX, for the upper total bound.
            if (bottomAxis != null)
            {
                return bottomAxis.GetView().TotalMax;
            }
            else if (topAxis != null)
            {
                return topAxis.GetView().TotalMax;
            }
            return double.NaN;
        }

        /*
         * Queries the selected raw file for the MS1 spectrum of the selected
         * scan within the given m/z range.
         */
        internal void ProvideMs1Data(HeatMapData heatMapData,
            double minMz, double maxMz)
        {
            // Nothing is fetched until the heat map is initialised and an MS1 scan is selected (a
            // negative index means none).
            int scan = heatMapData.selectedMs1Index;
            if (heatMapData.IsInitialized() && scan >= 0)
            {

                int count = GetBinCount();
                RawFileLayer layer = heatMapData.GetRawFileLayer(
                    heatMapData.selectedFileIndex);
                // The layer resamples the scan onto count bins between minMz and maxMz, reading
                // centroids or profile data as the owner's ReadCentroids says. The Data setter
                // then rescales the axis and repaints.
                this.Data = layer
                    .GetMs1SpectrumOnGrid(scan,
                        ViewerMainPanel.ReadCentroids,
                        minMz, maxMz, count);
            }

            // update intensity axis
            AdjustIntensityAxis();
        }

        /*
         * Gets the spectrum panel
         */

        public Ms1SpectrumPanel SpectrumPanel { 
            get => spectrumPanel; 
            private set => spectrumPanel = value; 
        }

        /*
         * Gets/sets color of fill.
         */
        public Color FillColor
        {
            get
            {
                // Fill colour is the plot area's background, separate from BackColor, which
                // colours the axes and the frame.
                return SpectrumPanel.BackColor;
            }
            set
            {
                SpectrumPanel.BackColor = value;
            }
        }

        /*
         * Gets/sets color of background.
         */
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                // Each existing axis and the layout panel get the colour so the frame around the
                // plot area looks uniform.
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
                if (rightAxis != null)
                {
                    rightAxis.BackColor = value;
                }
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        /*
         * Gets/sets color of axes.
         */
        public Color LineColor
        {
            get
            {
                // Read from the bottom axis only; the setter keeps all existing axes in step.
                return bottomAxis.ForeColor;
            }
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
                if (rightAxis != null)
                {
                    rightAxis.ForeColor = value;
                }
            }
        }

        /*
         * Gets/sets line width of axes.
         */
        public float LineWidth
        {
            get
            {
                // Getter reads the bottom axis; the setter writes all four axes without null
                // checks, so all four must exist.
                return bottomAxis.GetView().LineWidth;
            }
            set
            {
                topAxis.GetView().LineWidth = value;
                bottomAxis.GetView().LineWidth = value;
                leftAxis.GetView().LineWidth = value;
                rightAxis.GetView().LineWidth = value;
            }
        }

        /*
         * Gets/sets length of major ticks.
         */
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
                rightAxis.GetView().MajorTickLength = value;
            }
        }

        /*
         * Gets/sets length of minor ticks.
         */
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
                rightAxis.GetView().MinorTickLength = value;
            }
        }

        /*
         * Gets/sets line width of major ticks (and the frame).
         */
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
                rightAxis.GetView().MajorTickLineWidth = value;
            }
        }

        /*
         * Gets/sets line width of minor ticks.
         */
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
                rightAxis.GetView().MinorTickLineWidth = value;
            }
        }

        /*
         * Gets/sets font of axes numbers.
         */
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
                rightAxis.GetView().numbersFont = value;
            }
        }

        /*
         * Gets/sets font of axes labels.
         */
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
                rightAxis.GetView().labelFont = value;
            }
        }


        public void InvalidateImage()
        {
            // Repaints only the plot area, not the axes.
            SpectrumPanel.Invalidate();
        }
        /*
	     * Listens to a zoom change event of the top x axis.
	     */
        private void UpdateZoomBottom(object source, double min, double max)
	    {
            // Mirrors a top axis zoom onto the bottom axis so both show the same window.
            if (bottomAxis != null)
        	{
                BottomAxis.GetView().ZoomMin = min;
                BottomAxis.GetView().ZoomMax = max;
                BottomAxis.Invalidate();
        	}
	    }

        /*
         * Listens to a zoom change event of the bottom x axis.
         */
        private void UpdateZoomTop(object source, double min, double max)
	    {
            // Mirrors a bottom axis zoom onto the top axis.
            if (topAxis != null)
			{
                TopAxis.GetView().ZoomMin = min;
                TopAxis.GetView().ZoomMax = max;
                TopAxis.Invalidate();
			}
	    }

        /*
         * Listens to a horizontal zoom change event.
         */
        private void UpdateZoomHorizontal(object source, double min, double max)
	    {
            // The panel range must be set before FireZoomChanged, because subscribers receive
            // SpectrumPanel.XMin/XMax. Clearing the data first means the old range's spectrum is
            // not reused.
            SpectrumPanel.XMin = min;
            SpectrumPanel.XMax = max;
            InvalidateData();
            FireZoomChanged();
            SpectrumPanel.Invalidate();
	    }
        
        /*
	     * Widens the maximum range to the given values. Takes the
	     * zoom type into account.
	     */
        public void WidenRange(double min, double max, bool full)
	    {
            // Only the horizontal axes are widened; the intensity axis is managed by
            // AdjustIntensityAxis.
            if (topAxis != null)
            {
                topAxis.GetView().WidenRange(min, max, full);
            }
            if (bottomAxis != null)
            {
                bottomAxis.GetView().WidenRange(min, max, full);
            }
	    }

        /*
	     * Invokes the event OnZoomChange.
	     */
        public void FireZoomChanged()
	    {
            if (zoomChangeHandler != null)
            {
                // Passes the panel's x range, which UpdateZoomHorizontal and SetZoom keep in step
                // with the axes.
                zoomChangeHandler(this, SpectrumPanel.XMin,
                    SpectrumPanel.XMax);
            }
	    }
        public override void DoPaint(IGraphics g)
        {
            // A hidden plot draws nothing, including its children.
            if (!Visible)
            {
                return;
            }
            base.DoPaint(g);
            // Draws the table layout's contents (axes and plot) onto the same IGraphics after the
            // base drawing.
            ExportGraphics.DoPaint(g, tableLayoutPanel1);
        }

        public override void DoPaintBackground(IGraphics g)
	    {
            if (!Visible)
            {
                return;
            }
            base.DoPaintBackground(g);
            // Fills the whole control with BackColor.
            g.FillRectangle(new SolidBrush(BackColor), 0, 0,
                    Width, Height);
	    }
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit Dispose, not from a finalizer,
            // before the base cleanup.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the 3×3 grid: columns of 43 px, fill and 37 px, and rows of 32 px, fill and 40
        /// px. drawPanel goes in the centre cell (1,1) and the axes go in the edge cells.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.drawPanel = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.BackColor = System.Drawing.Color.White;
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(
                new ColumnStyle(SizeType.Absolute, 43F));
            this.tableLayoutPanel1.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(
                new ColumnStyle(SizeType.Absolute, 37F));
            this.tableLayoutPanel1.Controls.Add(this.drawPanel, 1, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(
                500, 408);
            this.tableLayoutPanel1.TabIndex = 2;
            this.drawPanel.BackColor = System.Drawing.Color.White;
            this.drawPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.drawPanel.ForeColor = System.Drawing.Color.Black;
            this.drawPanel.Location = new System.Drawing.Point(50, 50);
            this.drawPanel.Margin = new System.Windows.Forms.Padding(0);
            this.drawPanel.Name = "drawPanel";
            this.drawPanel.Size = new System.Drawing.Size(400, 308);
            this.drawPanel.TabIndex = 4;
            // 
            // BasePlot
            // 
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "BasePlot";
            this.Size = new System.Drawing.Size(500, 500);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
