/*
 * Builds an MS2 spectrum view: a header row above a drawing panel, framed by left, right and
 * bottom numeric axes inside two nested table layouts. The constructor builds that layout and
 * creates the default axes, the header and the spectrum panel. It then routes bottom-axis zoom
 * into the graph's mass range and header changes back into the header. ProvideMs2Spectrum turns
 * the heat map's first MS2 selection into a scan number. ProvideMs2Data then builds a SpectrumInfo
 * from the MS/MS data, the raw file and a CombinedData read from a "combined" folder beside the
 * raw file, which is cached in static fields shared by all instances. Range methods copy the
 * spectrum panel's extents onto the axes, and styling properties fan out to all three axes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms.Axis;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using ObdaLio.Data;
using ObdaLio.Viewer.Forms;
using MsLib.Data.Peptide;
using Utils.Util;
using Application = System.Windows.Forms.Application;

namespace ObdaLio.Viewer.Msms
{
    public class Ms2SpectrumPlot : BasicUserControl
    {
        /// <summary>
        /// Static, so one cached CombinedData is shared by every plot; LoadCombinedData replaces it
        /// only when the folder changes, and the internal Dispose clears both fields.
        /// </summary>
        private static string combinedPath;
        private static CombinedData combinedData;
        /// <summary>
        /// Axes sit in tableLayoutPanel1 around drawPanel: left in column 0, right in column 2,
        /// bottom in row 2 under the centre cell.
        /// </summary>
        private NumericAxis bottomAxis;
        private NumericAxis leftAxis;
        private NumericAxis rightAxis;

        /// <summary>
        /// Assigned only by Init; UpdatePeptidePanel dereferences it, so Init must run before any
        /// spectrum is pushed to the peptide panel.
        /// </summary>
        internal ShotgunMs2SpectrumViewer shotgunMs2SpectrumViewer;
        private ViewerControl viewerControl;
        /// <summary>
        /// Created in InitializeComponent1, so this and panel2 stay null until the constructor
        /// reaches that call.
        /// </summary>
        private Ms2SpectrumPanel panel1;
        private bool logarithmic;
        private SpectrumHeader panel2;
        protected System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        protected System.Windows.Forms.Panel drawPanel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;

        public ViewerControl ViewerMainPanel
        {
            // The getter is private, and ProvideMs2Spectrum returns null while no viewer control
            // has been set.
            private get { return viewerControl; }
            set { viewerControl = value; }
        }

        public Ms2SpectrumPanel SpectrumPanel
        {
            get { return panel1; }
            internal set { panel1 = value; }
        }

        public SpectrumHeader SpectrumHeader
        {
            get { return panel2; }
            private set { panel2 = value; }
        }

        private System.ComponentModel.IContainer components = null;

        public Ms2SpectrumPlot()
        {
            // Order matters: this creates tableLayoutPanel1, which the axis setters below add
            // into. SpectrumPanel and SpectrumHeader exist only after InitializeComponent1, so the
            // lines that touch them must follow it.
            InitializeComponent();
            LeftAxis = GetDefaultAxis(AxisPositioning.Left);
            RightAxis = GetDefaultAxis(AxisPositioning.Right);
            BottomAxis = GetDefaultAxis(AxisPositioning.Bottom);
            tableLayoutPanel1.Controls.Add(leftAxis, 0, 1);
            tableLayoutPanel1.Controls.Add(rightAxis, 2, 1);
            tableLayoutPanel1.Controls.Add(bottomAxis, 1, 2);
            InitializeComponent1();
            SpectrumPanel.SpectrumPlot = this;
            ResizeRedraw = true;
            // Zoom changes reported by the bottom axis view are forwarded to UpdateZoomTop, which
            // narrows the graph's mass range to the new window.
            bottomAxis.GetView().OnZoomChange += UpdateZoomTop;
            SpectrumHeader.Changed += UpdateData;
            bottomAxis.DoubleClick += BottomAxisOnDoubleClick;
            // drawPanel comes out of InitializeComponent empty, so the spectrum panel is docked
            // into the centre cell here.
            if (drawPanel.Controls.Count == 0)
            {
                drawPanel.Controls.Add(SpectrumPanel);
            }
        }

        public bool Logarithmic
        {
            get { return logarithmic; }
            // Stores the flag, then invalidates the spectrum panel's cached data and repaints this
            // control with its children, so drawing is recomputed.
            set
            {
                logarithmic = value;
                InvalidateData();
                Invalidate(true);
            }
        }

        private void UpdateZoomTop(Object source, double min, double max)
        {
            // Graph is null until a spectrum is shown; in that case only the layout and repaint
            // are requested.
            SpectrumPanel.Graph?.SetMassRange(min, max);
            SpectrumPanel.InvalidateLayout();
            SpectrumPanel.Invalidate(true);
        }

        public NumericAxis BottomAxis
        {
            get { return bottomAxis; }
            // Removes the current axis before swapping. A null value collapses the bottom row to
            // zero height instead of adding a control.
            set
            {
                tableLayoutPanel1.Controls.Remove(bottomAxis);
                bottomAxis = value;
                if (value == null)
                {
                    tableLayoutPanel1.RowStyles[2].Height = 0f;
                }
                else
                {
                    tableLayoutPanel1.Controls.Add(bottomAxis, 1, 2);
                }
            }
        }

        public NumericAxis LeftAxis
        {
            get { return leftAxis; }
            // Same pattern as BottomAxis, but a null value collapses column 0 to zero width.
            private set
            {
                tableLayoutPanel1.Controls.Remove(leftAxis);
                leftAxis = value;
                if (value == null)
                {
                    tableLayoutPanel1.ColumnStyles[0].Width = 0f;
                }
                else
                {
                    tableLayoutPanel1.Controls.Add(leftAxis, 0, 1);
                }
            }
        }

        public NumericAxis RightAxis
        {
            get { return rightAxis; }
            // Same pattern, collapsing column 2 when the value is null.
            private set
            {
                tableLayoutPanel1.Controls.Remove(rightAxis);
                rightAxis = value;
                if (value == null)
                {
                    tableLayoutPanel1.ColumnStyles[2].Width = 0f;
                }
                else
                {
                    tableLayoutPanel1.Controls.Add(rightAxis, 2, 1);
                }
            }
        }

        /// <summary>
        /// Every created axis gets the default font and a linear scale, and only the Top axis
        /// allows zooming. Left and right axes are reversed, while the bottom axis is not. A
        /// position not listed returns null, which the axis setters treat as hiding that axis.
        /// </summary>
        private static NumericAxis GetDefaultAxis(AxisPositioning position)
        {
            NumericAxis axis = null;
            switch (position)
            {
                case AxisPositioning.Top:
                    axis = new NumericAxis(){Font=FormUtil.defaultFont};
                    axis.GetView().Positioning = AxisPositioning.Top;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.Zoom;
                    break;
                case AxisPositioning.Bottom:
                    axis = new NumericAxis(){Font=FormUtil.defaultFont};
                    axis.GetView().Positioning = AxisPositioning.Bottom;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.None;
                    break;
                case AxisPositioning.Right:
                    axis = new NumericAxis(){Font=FormUtil.defaultFont};
                    axis.GetView().Positioning = AxisPositioning.Right;
                    axis.GetView().Reverse = true;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.None;
                    break;
                case AxisPositioning.Left:
                    axis = new NumericAxis(){Font=FormUtil.defaultFont};
                    axis.GetView().Positioning = AxisPositioning.Left;
                    axis.GetView().Reverse = true;
                    axis.GetView().IsLogarithmic = false;
                    axis.GetView().ZoomType = AxisZoomType.None;
                    break;
            }
            return axis;
        }

        /// <summary>
        /// Builds the header and spectrum panel and places the header in row 0 of
        /// tableLayoutPanel2, the 31-pixel row above the plot grid. The spectrum panel starts with
        /// no graph and with grids and zero lines off. It is added to drawPanel by the constructor,
        /// not here.
        /// </summary>
        private void InitializeComponent1()
        {
            components = new System.ComponentModel.Container();
            panel2 = new SpectrumHeader();
            panel1 = new Ms2SpectrumPanel();
            tableLayoutPanel2.SuspendLayout();
            SuspendLayout();
            // 
            // panel2
            // 
            tableLayoutPanel2.Controls.Add(panel2, 0, 0);
            panel2.AutoSize = true;
            panel2.BackColor = Color.Transparent;
            panel2.Dock = DockStyle.Fill;
            panel2.ForeColor = Color.Black;
            panel2.Location = new System.Drawing.Point(0, 0);
            panel2.Margin = new Padding(0);
            panel2.Name = "spectrumHeader";
            panel2.Size = new System.Drawing.Size(679, 65);
            panel2.TabIndex = 0;
            // 
            // panel1
            // 
            panel1.AnnotationStyle = AnnotationStyle.Regular;
            panel1.BackColor = Color.White;
            panel1.Dock = DockStyle.Fill;
            panel1.Graph = null;
            panel1.HorizontalGrid = BaseLib.Forms.Scatter.GridType.None;
            panel1.HorizontalGridColor = Color.Empty;
            panel1.HorizontalGridWidth = 0;
            panel1.HorizontalZeroColor = Color.Empty;
            panel1.HorizontalZeroVisible = false;
            panel1.HorizontalZeroWidth = 0;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "spectrumPanel";
            panel1.ShowSecondPeptide = false;
            panel1.Size = new System.Drawing.Size(579, 363);
            panel1.TabIndex = 3;
            panel1.VerticalGrid = BaseLib.Forms.Scatter.GridType.None;
            panel1.VerticalGridColor = Color.Empty;
            panel1.VerticalGridWidth = 0;
            panel1.VerticalZeroColor = Color.Empty;
            panel1.VerticalZeroVisible = false;
            panel1.VerticalZeroWidth = 0;
            tableLayoutPanel2.ResumeLayout(false);
            ResumeLayout(false);
        }

        private void BottomAxisOnDoubleClick(object sender, EventArgs eventArgs)
        {
            BottomAxisDoubleClick();
        }

        /// <summary>
        /// Resets the zoom: NaN bounds passed to SetMassRange are followed by reading MinMz and
        /// MaxMz back from the graph, and UpdateRange pushes them to the bottom axis. This does
        /// nothing before any graph exists.
        /// </summary>
        public void BottomAxisDoubleClick()
        {
            if (SpectrumPanel.Graph == null)
            {
                return;
            }
            SpectrumPanel.Graph.SetMassRange(Double.NaN, Double.NaN);
            UpdateRange(SpectrumPanel.Graph.MinMz, SpectrumPanel.Graph.MaxMz);
        }

        public Color FillColor
        {
            get { return SpectrumPanel.BackColor; }
            // Keeps the spectrum panel background and the header fill in the same colour.
            set
            {
                SpectrumPanel.BackColor = value;
                SpectrumHeader.FillColor = value;
            }
        }

        public override Color BackColor
        {
            get { return base.BackColor; }
            // The null checks matter because InitializeComponent sets BackColor before any axis
            // exists.
            set
            {
                if (bottomAxis != null) bottomAxis.GetView().BackColor = value;
                if (leftAxis != null) leftAxis.GetView().BackColor = value;
                if (rightAxis != null) rightAxis.GetView().BackColor = value;
                base.BackColor = value;
            }
        }

        public Color LineColor
        {
            get { return bottomAxis.ForeColor; }
            // Tolerates missing axes or header, but the getter needs bottomAxis.
            set
            {
                if (bottomAxis != null) bottomAxis.GetView().ForeColor = value;
                if (leftAxis != null) leftAxis.GetView().ForeColor = value;
                if (rightAxis != null) rightAxis.GetView().ForeColor = value;
                if (SpectrumHeader != null) SpectrumHeader.ForeColor = value;
            }
        }

        public float LineWidth
        {
            get { return bottomAxis.GetView().LineWidth; }
            // Unlike the colour setters, this and the tick and font setters below skip null
            // checks, so they need all three axes present. Line width also becomes the header's
            // border width.
            set
            {
                bottomAxis.GetView().LineWidth = value;
                leftAxis.GetView().LineWidth = value;
                rightAxis.GetView().LineWidth = value;
                SpectrumHeader.BorderWidth = value;
            }
        }

        public int MajorTickLength
        {
            get { return bottomAxis.GetView().MajorTickLength; }
            set
            {
                bottomAxis.GetView().MajorTickLength = value;
                leftAxis.GetView().MajorTickLength = value;
                rightAxis.GetView().MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get { return bottomAxis.GetView().MinorTickLength; }
            set
            {
                bottomAxis.GetView().MinorTickLength = value;
                leftAxis.GetView().MinorTickLength = value;
                rightAxis.GetView().MinorTickLength = value;
            }
        }

        public float MajorTickLineWidth
        {
            get { return bottomAxis.GetView().MajorTickLineWidth; }
            set
            {
                bottomAxis.GetView().MajorTickLineWidth = value;
                leftAxis.GetView().MajorTickLineWidth = value;
                rightAxis.GetView().MajorTickLineWidth = value;
            }
        }

        public float MinorTickLineWidth
        {
            get { return bottomAxis.GetView().MinorTickLineWidth; }
            set
            {
                bottomAxis.GetView().MinorTickLineWidth = value;
                leftAxis.GetView().MinorTickLineWidth = value;
                rightAxis.GetView().MinorTickLineWidth = value;
            }
        }
        public Font NumbersFont
        {
            get { return bottomAxis.GetView().numbersFont; }
            set
            {
                bottomAxis.GetView().numbersFont = value;
                leftAxis.GetView().numbersFont = value;
                rightAxis.GetView().numbersFont = value;
            }
        }

        public Font LabelFont
        {
            get { return bottomAxis.GetView().labelFont; }
            set
            {
                bottomAxis.GetView().labelFont = value;
                leftAxis.GetView().labelFont = value;
                rightAxis.GetView().labelFont = value;
            }
        }

        /// <summary>
        /// Hides the inherited Dispose rather than overriding it. It runs only when called through
        /// a Ms2SpectrumPlot reference, and clearing the static cache affects every other plot too.
        /// </summary>
        internal new void Dispose()
        {
            base.Dispose();
            combinedData = null;
            combinedPath = null;
        }

        internal void InvalidateData()
        {
            SpectrumPanel.InvalidateData();
        }

        /// <summary>
        /// HeatMapData must be a ShotgunHeatMapData, or the cast throws. Only the first selected
        /// tuple is used: Item1 indexes the MS2 scan numbers of the selected file's raw layer, and
        /// Item2 is not read. For example, a selection of (5, b) gives scanNumber =
        /// Ms2ScanNumbers[5].
        /// </summary>
        internal SpectrumInfo ProvideMs2Spectrum()
        {
            if (ViewerMainPanel == null)
            {
                return null;
            }
            ShotgunHeatMapData heatMapData = (ShotgunHeatMapData)ViewerMainPanel.HeatMapData;
            if (!heatMapData.IsInitialized())
            {
                return null;
            }
            Ms2Selection ms2Selection = heatMapData.Ms2Selection;
            if (ms2Selection.Any())
            {
                Tuple<int, byte> selection = ms2Selection.GetSelection().First();
                string rawFilePath = heatMapData.RawFilePath;
                var rawFileLayer = heatMapData.GetRawFileLayer(heatMapData.selectedFileIndex);
                int scanNumber = rawFileLayer.Ms2ScanNumbers[selection.Item1];
                return ProvideMs2Data(scanNumber, heatMapData.GetRunLayer(heatMapData.selectedFileIndex), rawFilePath);
            }
            return null;
        }

        internal SpectrumInfo ProvideMs2Data(int scanNumber, RunLayer run, string rawFilePath)
        {
            // Takes the raw file layer and MS/MS data from the given run.
            return ProvideMs2Data(scanNumber, run.RawFileLayer, rawFilePath, run.MsmsData);
        }

        /// <summary>
        /// For a raw file at data/run1.raw, the combined folder is data/combined and RawFileName is
        /// run1. Each stage is guarded separately, so a failed spectrum, raw read or hit lookup
        /// leaves only its own fields unset.
        /// </summary>
        private static SpectrumInfo ProvideMs2Data(int scanNumber, MsLib.Raw.RawFileLayer rawFile, string rawFilePath,
            ObdaLio.Search.MsmsData msmsData)
        {
            string parentFolder = Path.GetDirectoryName(rawFilePath);
            // GetDirectoryName yields null for a root path, and then no spectrum info is produced.
            if (parentFolder == null) return null;
            string combinedFolder = Path.Combine(parentFolder, "combined");
            CombinedData cdata = LoadCombinedData(combinedFolder);
            // Parameters may be null, which is checked below. AddToSpectra reads
            // mqpar.fixedModifications, so with no parameters its call fails inside the try and
            // the hits stay unset.
            var mqpar = cdata.GetMqParams();
            var spectrumInfo = new SpectrumInfo();
            spectrumInfo.ScanNumber = scanNumber;
            try
            {
                // A failed spectrum load leaves spectrum null and the method continues.
                spectrumInfo.spectrum = GetFilteredMs2Spectrum(spectrumInfo.ScanNumber, msmsData);
            }
            catch (Exception)
            {
                // ignored
            }
            spectrumInfo.RawFilePath = rawFilePath;
            // Fills MassAnalyzer and FragmentationType. The fragment-settings lookup below is
            // keyed by the analyzer's name, so it has to come after this step.
            GetRawData(rawFile, spectrumInfo);
            if (mqpar != null)
            {
                spectrumInfo.FragmentSpectrumSettings =
                    mqpar.GetFragmentSpectrumSettings(spectrumInfo.MassAnalyzer.ToString());
            }
            spectrumInfo.RawFileName = Path.GetFileNameWithoutExtension(rawFilePath);
            spectrumInfo.RawFilePath = rawFilePath;
            spectrumInfo.CombinedPath = combinedFolder;
            // An empty array rather than null when no parameters were loaded.
            spectrumInfo.FixedModifications = mqpar != null ? mqpar.fixedModifications : new string[0];
            MsLib.Data.Psm.MsmsHit msmsHit;
            PeptideHit peptideHit;
            try
            {
                // The main and second peptide hits are looked up independently, so a failure in
                // one does not prevent the other.
                msmsHit = cdata.GetMsmsHit(mqpar, spectrumInfo.RawFileName, spectrumInfo.ScanNumber);
                peptideHit = AddToSpectra(cdata, mqpar, msmsHit);
                if (peptideHit != null)
                {
                    spectrumInfo.MainHit = peptideHit;
                }
            }
            catch (Exception e)
            {
                // ignored
            }

            try
            {
                msmsHit = cdata.GetSecondMsmsHit(mqpar, spectrumInfo.RawFileName, spectrumInfo.ScanNumber);
                peptideHit = AddToSpectra(cdata, mqpar, msmsHit);
                if (peptideHit != null)
                {
                    spectrumInfo.SecondPeptideHit = peptideHit;
                }
            }
            catch (Exception e)
            {
                // ignored
            }

            // Forces a full garbage collection after loading before returning.
            System.GC.Collect();
            return spectrumInfo;
        }

        internal static MsLib.Search.MsmsSpectrum GetFilteredMs2Spectrum(int scanNumber,
            ObdaLio.Search.MsmsData msmsData)
        {
            return msmsData.GetSpectrumFromScanNumber(scanNumber);
        }


        /// <summary>
        /// Returns null for a null hit. Otherwise it builds the hit from the identified peptide's
        /// sequence and fixed modifications. If the protein, gene or name lookups throw, the hit is
        /// still returned, with those fields left as they were.
        /// </summary>
        private static PeptideHit AddToSpectra(CombinedData cdata, ObdaLio.Basic.DorleRaParams mqpar,
            MsLib.Data.Psm.MsmsHit hit)
        {
            if (hit != null)
            {
                var identifiedPeptide =
                    cdata.GetPeptide(hit);
                PeptideHit peptideHit = new PeptideHit(
                    identifiedPeptide.Sequence, hit, mqpar.fixedModifications);
                try
                {
                    peptideHit.ProteinIDs = identifiedPeptide.GetProteinIds(cdata);
                    peptideHit.ProteinNames = identifiedPeptide.GetProteinNames(cdata);
                    peptideHit.GeneNames = identifiedPeptide.GetGeneNames(cdata);
                }
                catch (Exception)
                {
                    // ignored
                }
                return peptideHit;
            }
            return null;
        }

        /// <summary>
        /// With no open raw layer, this falls back to the overload that opens the file from
        /// RawFilePath. RawFilePath is assigned before this step for that reason. A failed scan
        /// lookup shows a message box and leaves analyzer and fragmentation at their defaults.
        /// </summary>
        private static void GetRawData(MsLib.Raw.RawFileLayer rawFile, SpectrumInfo spectrumInfo)
        {
            if (rawFile == null)
            {
                GetRawData(spectrumInfo);
                return;
            }
            try
            {
                int ms2Index = rawFile.GetMs2IndexFromScanNumber(spectrumInfo.ScanNumber);
                spectrumInfo.MassAnalyzer =
                    MsLib.Analyzer.MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(ms2Index));
                spectrumInfo.FragmentationType =
                    MsLib.Fragment.FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(ms2Index));
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Tried to access raw file index {0} scannumber: {1} precursor: 0", spectrumInfo.RawFilePath, spectrumInfo.ScanNumber));
            }
        }

        /// <summary>
        /// Opens the raw file's positive-mode layer through a Run, reads from it and disposes it
        /// afterwards. Exceptions inside the read are already caught by the other overload.
        /// </summary>
        private static void GetRawData(SpectrumInfo spectrumInfo)
        {
            if (spectrumInfo != null)
            {
                Run run = new Run(spectrumInfo.RawFilePath);
                var rawFile = run.GetPosLayer().RawFileLayer;
                GetRawData(rawFile, spectrumInfo);
                rawFile.Dispose();
            }
        }

        /// <summary>
        /// Reuses the cached CombinedData while the folder is unchanged. Passing data/combined
        /// twice loads once, and a different folder resets the cache and loads anew.
        /// </summary>
        private static CombinedData LoadCombinedData(string combinedFolder)
        {
            if (string.IsNullOrEmpty(combinedPath) || combinedPath != combinedFolder)
            {
                combinedPath = combinedFolder;
                combinedData = null;
            }
            return combinedData ?? (combinedData = new CombinedData(combinedPath));
        }

        /// <summary>
        /// Tick positions are computed for the bottom axis control's current pixel size, and the
        /// result is null once the axis has been removed.
        /// </summary>
        internal double[][] GetXTic()
        {
            return bottomAxis != null
                ? bottomAxis.GetView().GetTics(bottomAxis.Width, bottomAxis.Height)
                : null;
        }

        /// <summary>
        /// Only the left axis supplies Y ticks; the right axis is not consulted.
        /// </summary>
        internal double[][] GetYTic()
        {
            return leftAxis != null ? leftAxis.GetView().GetTics(leftAxis.Width, leftAxis.Height) : null;
        }

        /// <summary>
        /// Handles the header's Changed event by pushing the spectrum panel's current SpectrumInfo
        /// back into the header and repainting it. Nothing happens while no spectrum is shown.
        /// </summary>
        internal void UpdateData(System.Object source, EventArgs e)
        {
            if (SpectrumPanel != null && SpectrumPanel.SpectrumInfo != null)
            {
                var panel = SpectrumHeader;
                panel.InvalidateData();
                panel.SpectrumInfo = SpectrumPanel.SpectrumInfo;
                panel.Invalidate();
            }
        }

        /// <summary>
        /// Sets the full data range of the chosen axis. A position with no matching case, such as
        /// Top, and a removed axis both leave everything unchanged.
        /// </summary>
        private void UpdateTotalAxis(AxisPositioning orientation, double totalMin, double totalMax)
        {
            NumericAxis axis = null;
            switch (orientation)
            {
                case AxisPositioning.Bottom:
                    axis = bottomAxis;
                    break;
                case AxisPositioning.Left:
                    axis = leftAxis;
                    break;
                case AxisPositioning.Right:
                    axis = rightAxis;
                    break;
            }
            if (axis != null)
            {
                axis.GetView().TotalMin = totalMin;
                axis.GetView().TotalMax = totalMax;
            }
        }

        /// <summary>
        /// Sets the visible window of the chosen axis, with the same no-op cases as
        /// UpdateTotalAxis.
        /// </summary>
        private void UpdateZoomAxis(AxisPositioning orientation, double zoommin, double zoommax)
        {
            NumericAxis axis = null;
            switch (orientation)
            {
                case AxisPositioning.Bottom:
                    axis = bottomAxis;
                    break;
                case AxisPositioning.Left:
                    axis = leftAxis;
                    break;
                case AxisPositioning.Right:
                    axis = rightAxis;
                    break;
            }
            if (axis != null)
            {
                axis.GetView().ZoomMin = zoommin;
                axis.GetView().ZoomMax = zoommax;
            }
        }

        /// <summary>
        /// Graph must be non-null. The bottom axis then takes the panel's XMin and XMax rather than
        /// the raw arguments.
        /// </summary>
        internal void UpdateRange(double min, double max)
        {
            SpectrumPanel.Graph.SetMassRange(min, max);
            if (bottomAxis != null)
            {
                bottomAxis.GetView().UpdateRange(SpectrumPanel.XMin, SpectrumPanel.XMax, true);
            }
        }

        /// <summary>
        /// Stores both scales on the panel: the data scale (ymin, ymax) and the left axis scale
        /// (leftMin, leftMax).
        /// </summary>
        private void UpdateYSize(double ymin, double ymax, double leftMin, double leftMax)
        {
            SpectrumPanel.YMin = ymin;
            SpectrumPanel.YMax = ymax;
            SpectrumPanel.LeftMin = leftMin;
            SpectrumPanel.LeftMax = leftMax;
        }

        /// <summary>
        /// A zero ymax clears both vertical axes to NaN. Otherwise ymin is forced to 0 and ymax
        /// gets 20% headroom: for ymax 5000 the right axis spans 0 to 6000, while the left axis is
        /// fixed at 0 to 120. leftAxis must exist, because its zoom range is passed to UpdateYSize.
        /// </summary>
        internal void AdjustIntensityAxis(double ymin, double ymax)
        {
            if (ymax.Equals(0))
            {
                UpdateTotalAxis(AxisPositioning.Right, double.NaN, double.NaN);
                UpdateZoomAxis(AxisPositioning.Right, double.NaN, double.NaN);
                UpdateTotalAxis(AxisPositioning.Left, double.NaN, double.NaN);
                UpdateZoomAxis(AxisPositioning.Left, double.NaN, double.NaN);
            }
            else
            {
                ymax = ymax * 1.2;
                ymin = 0;
                UpdateTotalAxis(AxisPositioning.Right, ymin, ymax);
                UpdateZoomAxis(AxisPositioning.Right, ymin, ymax);
                UpdateTotalAxis(AxisPositioning.Left, ymin, 120);
                UpdateZoomAxis(AxisPositioning.Left, ymin, 120);
            }
            UpdateYSize(ymin, ymax, leftAxis.GetView().ZoomMin, leftAxis.GetView().ZoomMax);
        }

        /// <summary>
        /// Copies the panel's X extent to the bottom axis as both total and zoom range. The Top
        /// call matches no axis in UpdateZoomAxis and changes nothing.
        /// </summary>
        internal void AdjustXAxis()
        {
            var xmin = SpectrumPanel.XMin;
            var xmax = SpectrumPanel.XMax;
            UpdateTotalAxis(AxisPositioning.Bottom, xmin, xmax);
            UpdateZoomAxis(AxisPositioning.Bottom, xmin, xmax);
            UpdateZoomAxis(AxisPositioning.Top, xmin, xmax);
        }

        /// <summary>
        /// Sends the spectrum and its peak annotations to the viewer's peptide control, which
        /// requires Init to have been called.
        /// </summary>
        internal void UpdatePeptidePanel(SpectrumInfo spectrumInfo)
        {
            if (spectrumInfo == null)
            {
                return;
            }
            shotgunMs2SpectrumViewer.PeptideControl.SetData(spectrumInfo,
                GetAnnotations(SpectrumPanel.Graph));
        }

        /// <summary>
        /// Collects at most one annotation per peak, the one with the highest priority, and skips
        /// peaks with none. With no graph or no peaks the list is empty.
        /// </summary>
        private static System.Collections.Generic.List<Annotation> GetAnnotations(Graph graph)
        {
            System.Collections.Generic.List<Annotation> list = new System.Collections.Generic.List<Annotation>();
            if (graph == null || graph.Peaks == null)
            {
                return list;
            }
            list.AddRange(graph.Peaks
                .Select(peak => peak.AnnotationWithHighestPriority())
                .Where(annotation => annotation != null));
            return list;
        }

        /// <summary>
        /// Paints into an IGraphics target and skips hidden plots. Drawing of the nested layout and
        /// its children is handed to ExportGraphics.
        /// </summary>
        public override void DoPaint(IGraphics g)
        {
            if (!Visible) return;
            base.DoPaint(g);
            ExportGraphics.DoPaint(g, tableLayoutPanel2);
        }

        /// <summary>
        /// Fills the whole control area with BackColor after the base background.
        /// </summary>
        public override void DoPaintBackground(IGraphics g)
        {
            if (!Visible) return;
            base.DoPaintBackground(g);
            g.FillRectangle(new SolidBrush(BackColor), 0, 0, Width, Height);
        }

        /// <summary>
        /// Links the plot to its owning viewer, which is needed before UpdatePeptidePanel runs.
        /// </summary>
        public void Init(ShotgunMs2SpectrumViewer shotgunMs2SpectrumViewer2)
        {
            this.shotgunMs2SpectrumViewer = shotgunMs2SpectrumViewer2;
        }
        
        /// <summary>
        /// Disposes the component container. The static CombinedData cache is not cleared on this
        /// path.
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
        /// Lays out tableLayoutPanel1 as a 3-by-3 grid: 35-pixel side columns for the axes, a
        /// 1-pixel top row, a 35-pixel bottom row and drawPanel in the centre. tableLayoutPanel2
        /// stacks a 31-pixel header row above that grid.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.drawPanel = new System.Windows.Forms.Panel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this.tableLayoutPanel1.Controls.Add(this.drawPanel, 1, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 60);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 1F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(500, 440);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // drawPanel
            // 
            this.drawPanel.BackColor = System.Drawing.Color.White;
            this.drawPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.drawPanel.ForeColor = System.Drawing.Color.Black;
            this.drawPanel.Location = new System.Drawing.Point(35, 1);
            this.drawPanel.Margin = new System.Windows.Forms.Padding(0);
            this.drawPanel.Name = "drawPanel";
            this.drawPanel.Size = new System.Drawing.Size(430, 404);
            this.drawPanel.TabIndex = 4;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.tableLayoutPanel1, 0, 1);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 31F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(500, 500);
            this.tableLayoutPanel2.TabIndex = 2;
            // 
            // Ms2SpectrumPlot
            // 
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.tableLayoutPanel2);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "Ms2SpectrumPlot2";
            this.Size = new System.Drawing.Size(500, 500);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

    }
}
