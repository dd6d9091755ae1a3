/*
 * Displays a molecule's computed isotope pattern as a plot with four numeric axes around a central
 * IsotopePanel. SetData turns the spectrum into a cubic spline and sets the horizontal range. The
 * sampled Data is filled later by FireDataNeeded, which reduces the spline to one min/max pair per
 * pixel column of the current zoom window and refits the intensity axis. The top and bottom axes
 * mirror each other's zoom, and any horizontal zoom change clears Data, moves the panel's X range
 * and raises OnZoomChange. Appearance properties fan out to all axes and the panel, and
 * PropertiesButtonClick edits them through a dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Axis;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Forms.Base;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using BaseLib.Util;
using Utils.Util;

namespace ObdaLio.Viewer.Forms {
    /// <summary>
    /// Owns the four axes and the SpectrumPanel; the constructor gives the panel a back-reference
    /// to this control through IsotopePlot.
    /// </summary>
    public class IsotopeViewer:BasicUserControl {
        /// <summary>
        /// Raised by FireZoomChanged with the panel's current XMin and XMax after either horizontal
        /// axis changes its zoom.
        /// </summary>
        public event ZoomChangeHandler OnZoomChange;

        /// <summary>
        /// Backing field for MaxIntensity, which the constructor sets to NaN.
        /// </summary>
        private double maxIntensity;

        public double MaxIntensity
        {
            get { return maxIntensity; }
            set { maxIntensity = value; }
        }

        /// <summary>
        /// FireDataNeeded does nothing while this is null, so Data stays empty until a
        /// ViewerControl is assigned.
        /// </summary>
        private ViewerControl viewerControl;

        public ViewerControl ViewerMainPanel
        {
            get { return viewerControl; }
            set { viewerControl = value; }
        }

        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The order matters: InitializeComponent must create tableLayoutPanel1 before the axis
        /// setters add to it, and InitializeComponent1 must create SpectrumPanel before it is wired
        /// to this control and read by the zoom handlers.
        /// </summary>
        public IsotopeViewer() {
            InitializeComponent();

            TopAxis = GetDefaultAxis(AxisPositioning.Top);
            LeftAxis = GetDefaultAxis(AxisPositioning.Left);
            RightAxis = GetDefaultAxis(AxisPositioning.Right);
            BottomAxis = GetDefaultAxis(AxisPositioning.Bottom);

            tableLayoutPanel1.Controls.Add(topAxis,1,0);
            tableLayoutPanel1.Controls.Add(leftAxis, 0, 1);
            tableLayoutPanel1.Controls.Add(rightAxis, 2, 1);
            tableLayoutPanel1.Controls.Add(bottomAxis, 1, 2);

            InitializeComponent1();
            MaxIntensity = Double.NaN;
            ResizeRedraw = true;

            SpectrumPanel.IsotopePlot = this;

            // Top and bottom zoom are kept in step: a zoom on one axis is copied to the other, and
            // both also move the panel's X range through UpdateZoomHorizontal.
            topAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomBottom);
            bottomAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomTop);
            topAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomHorizontal);
            bottomAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomHorizontal);

            bottomAxis.GetView().Text = "m/z";

            // Starts with no sampled data, so the first FireDataNeeded builds it.
            InvalidateData();
        }

        public String XLabel {
            // Reverses the setter by cutting the last 7 characters, the length of " (full)"; a
            // label shorter than 7 characters gives an empty string.
            get {
                String label = TopAxis.Text;
                int index = label.Length - 7;
                if(index < 0) {
                    index = 0;
                }
                return label.Substring(0, index);
            }
            set {
                TopAxis.Text = value + " (full)";
                BottomAxis.Text = value + " (zoom)";
            }

        }

        public String YLabel {
            get {
                String label = LeftAxis.Text;
                return label;
            }
            set {
                LeftAxis.Text = value;
            }
        }

        /// <summary>
        /// Reads only the bottom axis, so it needs a non-null BottomAxis.
        /// </summary>
        public void GetZoom(out double min, out double max)
        {
          min = BottomAxis.GetView().ZoomMin;
          max = BottomAxis.GetView().ZoomMax;
        }

        /// <summary>
        /// Applies the window to both horizontal axes and the panel, then clears Data so the next
        /// FireDataNeeded resamples at the new range; it does not call FireZoomChanged itself.
        /// </summary>
        public void SetZoom(double min, double max)
        {
          BottomAxis.GetView().ZoomMin = min;
          BottomAxis.GetView().ZoomMax = max;
          BottomAxis.Invalidate();

          TopAxis.GetView().ZoomMin = min;
          TopAxis.GetView().ZoomMax = max;
          TopAxis.Invalidate();

          SpectrumPanel.XMin = min;
          SpectrumPanel.XMax = max;

          InvalidateData();
          Invalidate();
          SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// Fills a modal dialog with the current grid, colour, tick, font and axis settings and
        /// writes them all back only if the user confirms; font sizes are cast to int on the way
        /// in, so a size of 8.25 is offered as 8.
        /// </summary>
        internal void PropertiesButtonClick() {
            PlanePropertiesForm form = new PlanePropertiesForm(
                SpectrumPanel.HorizontalGridColor, SpectrumPanel.VerticalGridColor, SpectrumPanel.HorizontalGrid, SpectrumPanel.VerticalGrid,
                SpectrumPanel.HorizontalGridWidth, SpectrumPanel.VerticalGridWidth,
                FillColor, BackColor, LineColor,
                MajorTickLength, MajorTickLineWidth, MinorTickLength, MinorTickLineWidth,
                TopAxis != null && TopAxis.Visible,
                RightAxis != null && RightAxis.Visible,
                LineWidth, (int)NumbersFont.Size, NumbersFont.Bold, (int)LabelFont.Size, LabelFont.Bold,
                SpectrumPanel.HorizontalZeroColor, SpectrumPanel.VerticalZeroColor,
                SpectrumPanel.HorizontalZeroWidth, SpectrumPanel.VerticalZeroWidth,
                SpectrumPanel.HorizontalZeroVisible, SpectrumPanel.VerticalZeroVisible
                );
            form.ShowDialog();
            if(form.Ok) {
                SpectrumPanel.HorizontalGrid = form.HorizontalGrid;
                SpectrumPanel.VerticalGrid = form.VerticalGrid;
                SpectrumPanel.HorizontalGridColor = form.HorizontalGridColor;
                SpectrumPanel.VerticalGridColor = form.VerticalGridColor;
                SpectrumPanel.HorizontalGridWidth = form.HorizontalGridWidth;
                SpectrumPanel.VerticalGridWidth = form.VerticalGridWidth;
                SpectrumPanel.HorizontalZeroColor = form.HorizontalZeroColor;
                SpectrumPanel.VerticalZeroColor = form.VerticalZeroColor;
                SpectrumPanel.HorizontalZeroWidth = form.HorizontalZeroWidth;
                SpectrumPanel.VerticalZeroWidth = form.VerticalZeroWidth;
                SpectrumPanel.HorizontalZeroVisible = form.HorizontalZeroVisible;
                SpectrumPanel.VerticalZeroVisible = form.VerticalZeroVisible;
                FillColor = form.FillColor;
                LineColor = form.LineColor;
                BackColor = form.BackgroundColor;
                TopAxis.Visible = form.TopAxesVisible;
                RightAxis.Visible = form.RightAxesVisible;
                MajorTickLength = form.MajorTickLength;
                MajorTickLineWidth = form.MajorTickLineWidth;
                MinorTickLength = form.MinorTickLength;
                MinorTickLineWidth = form.MinorTickLineWidth;
                LineWidth = form.LineWidth;
                // Both fonts are rebuilt with fixed family names; only size and bold come from the
                // dialog.
                NumbersFont = new Font("Arial", form.NumbersFontSize, form.NumbersFontBold ? FontStyle.Bold : FontStyle.Regular);
                LabelFont = new Font("Arial Unicode MS", form.TitleFontSize, form.TitleFontBold ? FontStyle.Bold : FontStyle.Regular);
                // Repaints the panel and then the whole control with its children so every axis
                // picks up the new settings.
                InvalidateImage();
                Invalidate(true);
            }
            // Disposed on both paths, confirmed or not.
            form.Dispose();
        }

        /// <summary>
        /// Left and Right shift the bottom axis view down or up by a length the view computes from
        /// the axis size; Up and Down are handled as no-ops. Every key is still passed on to the
        /// base, so nothing is consumed here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
          NumericAxis axis = BottomAxis;
          switch(keyData)
          {
            case Keys.Down:
              break;
            case Keys.Up:             
              break;
            case Keys.Left:
              axis.GetView().MoveDown(axis.GetView().GetLength((axis).Width, (axis).Height));
              break;
            case Keys.Right:
              axis.GetView().MoveUp(axis.GetView().GetLength((axis).Width, (axis).Height));
              break;
          }
          return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// A null molecule is ignored and leaves the previous profile in place.
        /// </summary>
        public void SetData(Molecule molecule, double resolution, int charge) {
            if (molecule == null) {
                return;
            }
            // spectrum[0] holds the m/z positions and spectrum[1] the intensities; the first array
            // must not be empty because its first and last elements are read below.
            double[][] spectrum = molecule.GetIsotopeSpectrum(resolution, charge);
            // The spline is prepared here and sampled later by GetIsotopePatternOnGrid.
            moleculeProfile = new CubicSpline(spectrum[0], spectrum[1], 0, 0);
            moleculeProfile.CalcSpline();
            // Pads the range by half a unit of m/z per charge on each side: for positions 100 to
            // 103 at charge 2 the range is 99.75 to 103.25. A charge of 0 makes the padding
            // infinite in double arithmetic.
            UpdateRange(spectrum[0][0] - (0.5 / Math.Abs(charge)), spectrum[0][spectrum[0].Length - 1] + (0.5 / Math.Abs(charge)), true);
        }

        private bool logarithmic = false;

        /// <summary>
        /// Controls if data is logarithmic or not
        /// </summary>
        public bool Logarithmic {
            get { return this.logarithmic; }
            // Changing the scale clears Data and repaints everything so the intensity axis is
            // refitted on the next sampling.
            set { 
                logarithmic = value;
                InvalidateData();
                Invalidate(true); 
            }
        }

        private NumericAxis topAxis;
        private NumericAxis bottomAxis;
        private NumericAxis leftAxis;
        private NumericAxis rightAxis;

        /// <summary>
        /// Each axis setter removes the old axis from its fixed table cell and either adds the new
        /// one to the same cell or, for null, collapses that row or column to zero size.
        /// </summary>
        public NumericAxis TopAxis {
            get {
                return topAxis;
            }
            set {
                tableLayoutPanel1.Controls.Remove(topAxis);
                topAxis = value;
                if(value == null) {
                    tableLayoutPanel1.RowStyles[0].Height = 0;
                } else {
                    tableLayoutPanel1.Controls.Add(topAxis, 1, 0);
                }
            }
        }

        public NumericAxis BottomAxis {
            get {
                return bottomAxis;
            }
            set {
                tableLayoutPanel1.Controls.Remove(bottomAxis);
                bottomAxis = value;
                if(value == null) {
                    tableLayoutPanel1.RowStyles[2].Height = 0;
                } else {
                    tableLayoutPanel1.Controls.Add(bottomAxis, 1, 2);
                }
            }
        }

        public NumericAxis LeftAxis {
            get {
                return leftAxis;
            }
            set {
                tableLayoutPanel1.Controls.Remove(leftAxis);
                leftAxis = value;
                if(value == null) {
                    tableLayoutPanel1.ColumnStyles[0].Width = 0;
                } else {
                    tableLayoutPanel1.Controls.Add(leftAxis, 0, 1);
                }

            }
        }

        public NumericAxis RightAxis {
            get {
                return rightAxis;
            }
            set {
                tableLayoutPanel1.Controls.Remove(rightAxis);
                rightAxis = value;
                if(value == null) {
                    tableLayoutPanel1.ColumnStyles[2].Width = 0;
                } else {
                    tableLayoutPanel1.Controls.Add(rightAxis, 2, 1);
                }
            }
        }

        /// <summary>
        /// Builds a plain linear axis for one side; left and right axes are reversed, and only the
        /// bottom axis uses the LEFT zoom type. Any other positioning value returns null.
        /// </summary>
        public static NumericAxis GetDefaultAxis(AxisPositioning position) {
            NumericAxis axis = null;

            switch(position) {
                case AxisPositioning.Top:
                    axis =
                        new NumericAxis { Font = FormUtil.defaultFont };
                    axis.GetView().Positioning = AxisPositioning.Top;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.Zoom;
                    break;

                case AxisPositioning.Bottom:
                    axis =
                        new NumericAxis { Font = FormUtil.defaultFont };
                    axis.GetView().Positioning = AxisPositioning.Bottom;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.LEFT;

                    break;

                case AxisPositioning.Left:
                    axis =
                        new NumericAxis { Font = FormUtil.defaultFont };
                    axis.GetView().Positioning = AxisPositioning.Left;
                    axis.GetView().Reverse = true;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.Zoom;
                    break;

                case AxisPositioning.Right:
                    axis =
                        new NumericAxis { Font = FormUtil.defaultFont };
                    axis.GetView().Positioning = AxisPositioning.Right;
                    axis.GetView().Reverse = true;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.Zoom;
                    break;
            }
            return axis;

        }



        /// <summary>
        /// Creates the isotope panel and places it in the drawing panel.
        /// </summary>
        private void InitializeComponent1() {
            // SpectrumPanel fills drawPanel, the centre cell of the table; its X and Y ranges
            // start at zero until zoom and data set them.
            this.SpectrumPanel = new IsotopePanel();
            this.SuspendLayout();
            // 
            // spectrumPanel
            // 
            drawPanel.Controls.Add(SpectrumPanel);
            this.SpectrumPanel.BackColor = System.Drawing.Color.White;
            this.SpectrumPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SpectrumPanel.Location = new System.Drawing.Point(0, 0);
            this.SpectrumPanel.Margin = new System.Windows.Forms.Padding(0);
            this.SpectrumPanel.Name = "spectrumPanel";
            this.SpectrumPanel.Size = new System.Drawing.Size(400, 341);
            this.SpectrumPanel.TabIndex = 4;
            this.SpectrumPanel.XMax = 0;
            this.SpectrumPanel.XMin = 0;
            this.SpectrumPanel.YMax = 0;
            this.SpectrumPanel.YMin = 0;
            // 
            // MsSpectrumPlot
            // 
            this.Name = "MsSpectrumPlot";
            this.ResumeLayout(false);

        }

        private double[][] data;

        /// <summary>
        /// Setting non-null data refits the left axis first and then copies its total range into
        /// the panel's Y range, so the panel and the axis agree. Null is stored without any
        /// repaint.
        /// </summary>
        public double[][] Data {
            get {
                return data;
            }
            set {
                this.data = value; 
                if(data != null) {
                    AdjustIntensityAxis();
                    SpectrumPanel.YMin = LeftAxis.GetView().TotalMin;
                    SpectrumPanel.YMax = LeftAxis.GetView().TotalMax;
                    LeftAxis.Invalidate();
                    Invalidate();
                    SpectrumPanel.Invalidate();
                }
            }

        }

        /// <summary>
        /// Samples one bin per pixel column of the panel across the current zoom window; if no
        /// profile exists, Data becomes null.
        /// </summary>
        public void FireDataNeeded() {
            if (ViewerMainPanel != null) {
                int bins = GetBinCount();
                double min = GetMinX();
                double max = GetMaxX();
                this.Data = GetIsotopePatternOnGrid(moleculeProfile, min, max, bins);
                AdjustIntensityAxis();
            }
        }

        /// <summary>
        /// Null until SetData succeeds; the sampling code returns null for it.
        /// </summary>
        internal CubicSpline moleculeProfile;

        /// <summary>
        /// Samples the isotope profile on <c>bins</c> equally wide m/z intervals
        /// between <c>minMz</c> and <c>maxMz</c>.
        /// </summary>
        /// <returns>
        /// The first array contains the minimum, the second the maximum intensity of each interval.
        /// If no profile is available, <c>null</c> is returned instead.
        /// </returns>
        private static double[][] GetIsotopePatternOnGrid(CubicSpline p, double minMz, double maxMz, int bins) {
            // Without a profile no data can be sampled, which the Data setter stores without
            // refitting.
            if (p == null) {
                return null;
            }
            double[] intensitiesMin = new double[bins];
            double[] intensitiesMax = new double[bins];
            // Example: minMz 100, maxMz 104 and 4 bins give step 1, so bin 2 covers 102 to 103.
            // With 0 bins the loop never runs and both arrays are empty.
            double step = (maxMz - minMz) / bins;
            for (int i = 0; i < bins; i++) {
                double tics1 = minMz + i * step;
                double tics2 = minMz + (i + 1) * step;

                // currentMax starts at double.MaxValue and is passed as Treat's minVal, so it ends
                // as the bin's smallest value; currentMin starts at double.MinValue and ends as
                // the largest.
                double currentMax = double.MaxValue;
                double currentMin = double.MinValue;
                // The spline is evaluated at both bin edges, and every knot whose x lies inside
                // the bin is added below, so a narrow peak between two edges still reaches the
                // bin's maximum.
                Treat(ref currentMax, ref currentMin, p.Interpolate(tics1));
                Treat(ref currentMax, ref currentMin, p.Interpolate(tics2));
                int start = ArrayUtils.CeilIndex(p.x, tics1);
                int end = ArrayUtils.FloorIndex(p.x, tics2);

                // A negative index from either lookup means no knot lies in range, and the knot
                // scan is skipped.
                if (start >= 0 && end >= 0) {
                    for (int j = start; j <= end; j++) {
                        Treat(ref currentMax, ref currentMin, p.Y[j]);
                    }
                }
                // The first array therefore gets each bin's minimum and the second its maximum.
                intensitiesMin[i] = currentMax;
                intensitiesMax[i] = currentMin;
            }
            return new double[][] { intensitiesMin, intensitiesMax };
        }

        /// <summary>
        /// Widens a running minimum and maximum to include val; a NaN val fails both comparisons
        /// and changes neither.
        /// </summary>
        private static void Treat(ref double minVal, ref double maxVal, double val) {
            if (val < minVal) {
                minVal = val;
            }
            if (val > maxVal) {
                maxVal = val;
            }
        }

        /// <summary>
        /// Retrieves the tics currently visible on the x-Axis.
        /// </summary>
        /// <returns>
        /// <c>null</c> if unknown, a double array consisting of the actual tics in the 
        /// first element and their respective description as strings in the second element.
        /// </returns>
        public double[][] GetXTics() {
            if (bottomAxis != null) {
                return bottomAxis.GetView().GetTics(bottomAxis.Width, bottomAxis.Height);
            } else if (topAxis != null) {
                return topAxis.GetView().GetTics(topAxis.Width, topAxis.Height);
            }
            return null;
        }

        /// <summary>
        /// Retrieves the tics currently visible on the y-Axis.
        /// </summary>
        /// <returns>
        /// <c>null</c> if unknown, a double array consisting of the actual tics in the 
        /// first element and their respective description as strings in the second element.
        /// </returns>
        public double[][] GetYTics() {
            if (leftAxis != null) {
                return leftAxis.GetView().GetTics(leftAxis.Width, leftAxis.Height);
            }
            return null;
        }

        /// <summary>
        /// Writes the field directly, bypassing the Data setter, so nothing is refitted or
        /// repainted; the next FireDataNeeded refills it.
        /// </summary>
        public void InvalidateData() {
            this.data = null;
        }

        /// <summary>
        /// Fits the intensity axis to the current data displayed
        /// </summary>
        private void AdjustIntensityAxis() {
            // Starting at 0 means only values above 0 can raise the maximum; in logarithmic mode
            // that excludes intensities of 1 or less, whose logarithm is not positive.
            double maxInt = 0;
            // This local shadows the field of the same name.
            double[][] data = this.Data;
            if(data == null) {
                return;
            }

            double val, val2;
            // Only the per-bin maxima in data[1] are scanned.
            foreach(double intens in data[1]) {
                val = intens;
                if(Logarithmic) {
                    if(val > 0) {
                        val2 = Math.Log10(val);
                    } else {
                        // Non-positive intensities have no logarithm; NaN then fails the
                        // comparison below and is skipped.
                        val2 = Double.NaN;
                    }
                } else {
                    val2 = val;
                }
                if(val2 > maxInt) {
                    maxInt = val2;
                }
            }

            if(leftAxis != null) {
                // If nothing raised the maximum, the axis ranges are set to NaN.
                if(maxInt == 0) {
                    LeftAxis.GetView().TotalMin = Double.NaN;
                    LeftAxis.GetView().TotalMax = Double.NaN;
                    LeftAxis.GetView().ZoomMin = Double.NaN;
                    LeftAxis.GetView().ZoomMax = Double.NaN;
                } else {
                    // The lower bound is 0 on a linear scale or -4 on a logarithmic one, and the
                    // top adds 3% headroom: a maximum of 200 gives 206, and a log maximum of 2
                    // gives 2.06.
                    LeftAxis.GetView().TotalMin = Logarithmic ? -4 : 0;
                    LeftAxis.GetView().TotalMax = maxInt * 1.03;
                    LeftAxis.GetView().ZoomMin = Logarithmic ? -4 : 0; 
                    LeftAxis.GetView().ZoomMax = maxInt * 1.03;
                }
            }
        }

        /// <summary>
        /// One bin per pixel column, so a 400 pixel wide panel gives 400 bins.
        /// </summary>
        public int GetBinCount() {
            return SpectrumPanel.Width;
        }

        /// <summary>
        /// Returns the zoom window's lower bound, preferring the bottom axis, or NaN when neither
        /// horizontal axis exists.
        /// </summary>
        public double GetMinX() {
            if(bottomAxis != null) {
                return bottomAxis.GetView().ZoomMin;
            } else if(topAxis != null) {
                return topAxis.GetView().ZoomMin;
            }
            return Double.NaN;
        }

        /// <summary>
        /// Upper-bound counterpart of GetMinX with the same axis preference and NaN fallback.
        /// </summary>
        public double GetMaxX() {
            if(bottomAxis != null) {
                return bottomAxis.GetView().ZoomMax;
            } else if(topAxis != null) {
                return topAxis.GetView().ZoomMax;
            }
            return Double.NaN;
        }

        /// <summary>
        /// This reads the axis totals, not the zoom limits that GetMinX reads.
        /// </summary>
        public double GetTotalMinX() {
            if(bottomAxis != null) {
                return bottomAxis.GetView().TotalMin;
            } else if(topAxis != null) {
                return topAxis.GetView().TotalMin;
            }
            return Double.NaN;
        }

        /// <summary>
        /// Upper-bound counterpart of GetTotalMinX.
        /// </summary>
        public double GetTotalMaxX() {
            if(bottomAxis != null) {
                return bottomAxis.GetView().TotalMax;
            } else if(topAxis != null) {
                return topAxis.GetView().TotalMax;
            }
            return Double.NaN;
        }

        private IsotopePanel spectrumPanel;

        public IsotopePanel SpectrumPanel
        {
            get { return spectrumPanel; }
            private set { spectrumPanel = value; }
        }


        /// <summary>
        /// The fill of the plot area itself, kept separate from BackColor, which colours the axes
        /// and frame.
        /// </summary>
        public Color FillColor {
            get { return SpectrumPanel.BackColor; }
            set { SpectrumPanel.BackColor = value; }
        }

        /// <summary>
        /// Pushes the colour to every existing axis and the table; the null checks matter because
        /// InitializeComponent sets BackColor before any axis exists.
        /// </summary>
        public override Color BackColor {
            get {
                return base.BackColor;
            }
            set {
                if(topAxis != null) {
                    topAxis.BackColor = value;
                }
                if(bottomAxis != null) {
                    bottomAxis.BackColor = value;
                }
                if(leftAxis != null) {
                    leftAxis.BackColor = value;
                }
                if(rightAxis != null) {
                    rightAxis.BackColor = value;
                }
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        /// <summary>
        /// The getter reads only the bottom axis, so it needs a non-null BottomAxis, while the
        /// setter skips any axis that is null.
        /// </summary>
        public Color LineColor {
            get { return bottomAxis.ForeColor; }
            set {
                if(topAxis != null) {
                    topAxis.ForeColor = value;
                }
                if(bottomAxis != null) {
                    bottomAxis.ForeColor = value;
                }
                if(leftAxis != null) {
                    leftAxis.ForeColor = value;
                }
                if(rightAxis != null) {
                    rightAxis.ForeColor = value;
                }
            }
        }

        /// <summary>
        /// This and the following tick and font properties read from the bottom axis and write to
        /// all four axes without null checks, so all four must exist.
        /// </summary>
        public float LineWidth {
            get { return bottomAxis.GetView().LineWidth; }
            set {
                topAxis.GetView().LineWidth = value;
                bottomAxis.GetView().LineWidth = value;
                leftAxis.GetView().LineWidth = value;
                rightAxis.GetView().LineWidth = value;
            }
        }

        public int MajorTickLength {
            get { return bottomAxis.GetView().MajorTickLength; }
            set {
                topAxis.GetView().MajorTickLength = value;
                bottomAxis.GetView().MajorTickLength = value;
                leftAxis.GetView().MajorTickLength = value;
                rightAxis.GetView().MajorTickLength = value;
            }
        }

        public int MinorTickLength {
            get { return bottomAxis.GetView().MinorTickLength; }
            set {
                topAxis.GetView().MinorTickLength = value;
                bottomAxis.GetView().MinorTickLength = value;
                leftAxis.GetView().MinorTickLength = value;
                rightAxis.GetView().MinorTickLength = value;
            }
        }

        public float MajorTickLineWidth {
            get { return bottomAxis.GetView().MajorTickLineWidth; }
            set {
                topAxis.GetView().MajorTickLineWidth = value;
                bottomAxis.GetView().MajorTickLineWidth = value;
                leftAxis.GetView().MajorTickLineWidth = value;
                rightAxis.GetView().MajorTickLineWidth = value;
            }
        }

        public float MinorTickLineWidth {
            get { return bottomAxis.GetView().MinorTickLineWidth; }
            set {
                topAxis.GetView().MinorTickLineWidth = value;
                bottomAxis.GetView().MinorTickLineWidth = value;
                leftAxis.GetView().MinorTickLineWidth = value;
                rightAxis.GetView().MinorTickLineWidth = value;
            }
        }

        public Font NumbersFont {
            get { return bottomAxis.GetView().numbersFont; }
            set {
                topAxis.GetView().numbersFont = value;
                bottomAxis.GetView().numbersFont = value;
                leftAxis.GetView().numbersFont = value;
                rightAxis.GetView().numbersFont = value;
            }
        }

        public Font LabelFont {
            get { return bottomAxis.GetView().labelFont; }
            set {
                topAxis.GetView().labelFont = value;
                bottomAxis.GetView().labelFont = value;
                leftAxis.GetView().labelFont = value;
                rightAxis.GetView().labelFont = value;
            }
        }

        public void InvalidateImage() {
            SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// Copies a zoom from the top axis onto the bottom one.
        /// </summary>
        protected void UpdateZoomBottom(Object source, double min, double max) {
            if(bottomAxis != null) {
                BottomAxis.GetView().ZoomMin = min;
                BottomAxis.GetView().ZoomMax = max;
                BottomAxis.Invalidate();
            }
        }

        /// <summary>
        /// Copies a zoom from the bottom axis onto the top one.
        /// </summary>
        protected void UpdateZoomTop(Object source, double min, double max) {
            if(topAxis != null) {
                TopAxis.GetView().ZoomMin = min;
                TopAxis.GetView().ZoomMax = max;
                TopAxis.Invalidate();
            }
        }

        /// <summary>
        /// Common step for zooming on either horizontal axis: moves the panel's X range, clears
        /// Data so it is resampled, notifies listeners and repaints the panel.
        /// </summary>
        protected void UpdateZoomHorizontal(Object source, double min, double max) {
            SpectrumPanel.XMin = min;
            SpectrumPanel.XMax = max;
            InvalidateData();
            FireZoomChanged();
            SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// Forwards to both horizontal axes only; the intensity axes are left alone.
        /// </summary>
        public void UpdateRange(double min, double max, bool full) {
            if(topAxis != null) {
                topAxis.GetView().UpdateRange(min, max, full);
            }
            if(bottomAxis != null) {
                bottomAxis.GetView().UpdateRange(min, max, full);
            }
        }

        /// <summary>
        /// Same forwarding as UpdateRange, but through each view's WidenRange.
        /// </summary>
        public void WidenRange(double min, double max, bool full) {
            if(topAxis != null) {
                topAxis.GetView().WidenRange(min, max, full);
            }
            if(bottomAxis != null) {
                bottomAxis.GetView().WidenRange(min, max, full);
            }
        }

        /// <summary>
        /// Reports the panel's X range, which UpdateZoomHorizontal and SetZoom keep equal to the
        /// axis zoom.
        /// </summary>
        public void FireZoomChanged() {
            if(OnZoomChange != null) {
                OnZoomChange(this, spectrumPanel.XMin, spectrumPanel.XMax);
            }
        }

        /// <summary>
        /// Paints through the IGraphics abstraction rather than a window, drawing this control and
        /// then the table with its axes and panel; hidden controls draw nothing.
        /// </summary>
        public override void DoPaint(IGraphics g) {
            if(!Visible) {
                return;
            }
            base.DoPaint(g);
            ExportGraphics.DoPaint(g, this.tableLayoutPanel1);
        }

        /// <summary>
        /// Covers the whole control area with BackColor before the contents are drawn.
        /// </summary>
        public override void DoPaintBackground(IGraphics g) {
            if(!Visible) {
                return;
            }
            base.DoPaintBackground(g);
            g.FillRectangle(new SolidBrush(this.BackColor), 0f, 0f, this.Width, this.Height);
        }

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing) {
            // Disposes the designer container only when called from Dispose rather than a
            // finalizer.
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Vom Komponenten-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent() {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.drawPanel = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 37F));
            this.tableLayoutPanel1.Controls.Add(this.drawPanel, 1, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(500, 408);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // drawPanel
            // 
            this.drawPanel.BackColor = System.Drawing.Color.White;
            this.drawPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.drawPanel.ForeColor = System.Drawing.Color.Black;
            this.drawPanel.Location = new System.Drawing.Point(50, 50);
            this.drawPanel.Margin = new System.Windows.Forms.Padding(0);
            this.drawPanel.Name = "drawPanel";
            this.drawPanel.Size = new System.Drawing.Size(400, 308);
            this.drawPanel.TabIndex = 4;
            // 
            // IsotopeViewer
            // 
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "BasePlot";
            this.Size = new System.Drawing.Size(500, 500);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// A 3 by 3 grid: fixed-width left and right columns, fixed-height top and bottom rows, and
        /// a stretching centre cell.
        /// </summary>
        protected System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        /// <summary>
        /// Centre cell of the table; it hosts SpectrumPanel.
        /// </summary>
        protected System.Windows.Forms.Panel drawPanel;
        #endregion
    }
}
