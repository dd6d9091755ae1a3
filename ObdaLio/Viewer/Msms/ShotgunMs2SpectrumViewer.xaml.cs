/*
 * Hosts a WinForms MS2 spectrum plot inside a WPF user control and builds the ribbon controls that
 * drive it: axis zoom and pan, scan navigation, annotation style, appearance editing, log scale
 * and image export. Scan navigation changes the shared heat map data's Ms2Selection and then calls
 * viewerMainPanel.Ms2SelectionChanged so the main viewer can respond. The ViewerMainPanel setter
 * must run before any member that reads HeatMapData, because that property dereferences
 * viewerMainPanel. GetRibbonButtons creates the scan number text box, so UpdateScanNumber and
 * SelectMs2FromInput depend on it having been called. Export briefly moves the spectrum plot and
 * the peptide plot into a separate panel and then puts them back.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Windows.Controls.Ribbon;
using System;
using BaseLib.Forms.Axis;
using BaseLib.Forms.Scatter;
using BaseLib.Forms.Table;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing;
using System.Windows;
using Utils;
using Utils.Util;
using ObdaLio.Viewer.Forms;
using BaseLib.Wpf;
using MsLib;
using MsLib.Raw;
using BaseLib.Util;


namespace ObdaLio.Viewer.Msms
{
    public partial class ShotgunMs2SpectrumViewer : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The plot is created and placed in UpperPanel before Init and before the label setters
        /// run, because the XLabel and YLabel setters write straight into the plot's axes.
        /// spectrumPanel is cached only after Init.
        /// </summary>
        public ShotgunMs2SpectrumViewer()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it assigns the new plot to UpperPanel.
            InitializeComponent2(); 
            this.spectrumPlot.Init(this);
            this.spectrumPanel = spectrumPlot.SpectrumPanel;
            XLabel = "m/z";
            YLabel = new []{"Relative Abundance", "Intensity"};
        }

        /// <summary>
        /// The WinForms plot shown in UpperPanel. ExportSpectrumImage temporarily moves it
        /// elsewhere.
        /// </summary>
        private Ms2SpectrumPlot spectrumPlot;
        /// <summary>
        /// Cached once in the constructor and used by the annotation methods and InvalidateData.
        /// The SpectrumPanel property reads the plot's panel fresh on each call instead.
        /// </summary>
        private Ms2SpectrumPanel spectrumPanel;
        /// <summary>
        /// Stays null until GetRibbonButtons runs. Each later call replaces it, so only the most
        /// recently built text box is read or written.
        /// </summary>
        private RibbonTextBox ms2SpectrumNumberTextBox;

        /// <summary>
        /// Sets up the plot the way designer code would: white fill and background, docked to fill
        /// its host, Arial fonts, 0.5 line and tick widths, and a linear scale. It finishes by
        /// handing the plot to UpperPanel.
        /// </summary>
        private void InitializeComponent2()
        {
            this.spectrumPlot = new Ms2SpectrumPlot();
            // 
            // spectrumPlot
            // 
            this.spectrumPlot.BackColor = System.Drawing.Color.White;
            this.spectrumPlot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.spectrumPlot.FillColor = System.Drawing.Color.White;
            this.spectrumPlot.LabelFont = new System.Drawing.Font("Arial Unicode MS", 10F);
            this.spectrumPlot.LineColor = System.Drawing.SystemColors.ControlText;
            this.spectrumPlot.LineWidth = 0.5F;
            this.spectrumPlot.Location = new System.Drawing.Point(0, 0);
            this.spectrumPlot.Logarithmic = false;
            this.spectrumPlot.MajorTickLength = 6;
            this.spectrumPlot.MajorTickLineWidth = 0.5F;
            this.spectrumPlot.Margin = new System.Windows.Forms.Padding(0);
            this.spectrumPlot.MinorTickLength = 3;
            this.spectrumPlot.MinorTickLineWidth = 0.5F;
            this.spectrumPlot.Name = "spectrumPlot";
            this.spectrumPlot.NumbersFont = new System.Drawing.Font("Arial", 8F);
            this.spectrumPlot.Size = new System.Drawing.Size(600, 369);
            this.spectrumPlot.TabIndex = 9;
            // ExportSpectrumImage repeats this assignment to return the plot after exporting.
            this.UpperPanel.Child = this.spectrumPlot;
           
        }

        /// <summary>
        /// Casts the viewer's heat map data to the shotgun type. This throws if viewerMainPanel is
        /// unset or if its data is of another type.
        /// </summary>
        private ShotgunHeatMapData HeatMapData
        {
            get { return (ShotgunHeatMapData)viewerMainPanel.HeatMapData; }
        }

        
        /// <summary>
        /// Turns the scan number typed in the text box into an MS2 index for the selected file,
        /// using FloorIndex on that file's Ms2ScanNumbers. It then replaces the selection with that
        /// single entry and notifies the viewer. An empty or unparsable entry yields scan number -1
        /// before the lookup.
        /// </summary>
        public void SelectMs2FromInput()
        {
            int scanNumber = GetScanNumberFromControl();
            RawFileLayer rfl = HeatMapData.GetRawFileLayer((HeatMapData.selectedFileIndex));
            // Nothing is selected when the selected file has no raw file layer.
            if (rfl == null) return;
            int index = rfl.Ms2ScanNumbers.FloorIndex(scanNumber);
            // A negative index is clamped to 0, which selects the first MS2 entry instead of doing
            // nothing.
            if (index < 0) index = 0;
            // An index past the end of Ms2Mz leaves the selection unchanged.
            if (index >= rfl.Ms2Mz.Length) return;
            // Each selection entry pairs an MS2 index with a precursor byte. Typed input always
            // uses precursor 0.
            List<Tuple<int, byte>> ms2Selection = new List<Tuple<int, byte>>{new Tuple<int,byte>(index, 0)};
            HeatMapData.Ms2Selection.Select(ms2Selection, false, false, HeatMapData.GetRawFileLayer(HeatMapData.selectedFileIndex));
            // Notifying the viewer after the selection has changed lets it react to the new state.
            // GoToFirstScan and the other navigation methods follow the same order.
            viewerMainPanel.Ms2SelectionChanged();
        }

        /// <summary>
        /// Write-only. It stores the viewer for HeatMapData and the navigation calls, and also
        /// hands the viewer to the plot.
        /// </summary>
        public ViewerControl ViewerMainPanel
        {
            set { viewerMainPanel = value; spectrumPlot.ViewerMainPanel = value; }
        }
        private ViewerControl viewerMainPanel;

        private Ms2SpectrumPanel SpectrumPanel
        {
            get { return spectrumPlot.SpectrumPanel; }
        }

        /// <summary>
        /// Appends " (zoom)" to the given text, so the constructor's "m/z" appears as "m/z (zoom)".
        /// </summary>
        public string XLabel
        {
            set { spectrumPlot.BottomAxis.Text = value + " (zoom)"; }
        }

        /// <summary>
        /// The array needs at least two elements: index 0 labels the left axis and index 1 the
        /// right axis. A shorter array throws IndexOutOfRangeException.
        /// </summary>
        public string[] YLabel
        {
            set { spectrumPlot.LeftAxis.Text = value[0]; spectrumPlot.RightAxis.Text = value[1]; }
        }

        /// <summary>
        /// Order of steps: the panel's layout is marked stale, then the plot's data, and finally
        /// the plot is repainted. Passing true also invalidates the plot's child controls.
        /// </summary>
        public void InvalidateData()
        {
            spectrumPanel.InvalidateLayout();
            spectrumPlot.InvalidateData();
            spectrumPlot.Invalidate(true);
        }

        /// <summary>
        /// Reacts only when the modifiers are exactly Ctrl+Shift, and only in non-Release builds. E
        /// toggles between Expert and Regular annotation, K only repaints, and S toggles display of
        /// the second peptide. Any other key or modifier combination is ignored.
        /// </summary>
        public void KeyDownImpl(System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Modifiers == (Keys.Shift | Keys.Control))
            {
                // This local variable reads the plot's panel directly and hides the cached field
                // inside this method.
                Ms2SpectrumPanel spectrumPanel = SpectrumPanel;
                if (BuildType.versionType != VersionType.Release)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.E:
                            AnnotationStyle annotationStyle = spectrumPanel.AnnotationStyle;
                            spectrumPanel.AnnotationStyle = 
                                annotationStyle == AnnotationStyle.Expert ? AnnotationStyle.Regular : AnnotationStyle.Expert;
                            // Changing the annotation style needs a fresh layout before
                            // repainting. Toggling the second peptide only repaints.
                            spectrumPanel.InvalidateLayout();
                            spectrumPanel.Invalidate();
                            break;
                        case Keys.K:
                            spectrumPanel.Invalidate();
                            break;
                        case Keys.S:
                            spectrumPanel.ShowSecondPeptide = !spectrumPanel.ShowSecondPeptide;
                            spectrumPanel.Invalidate();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The step size comes from the view's GetLength, computed from the axis's current width
        /// and height. ZoomOut and the two move methods use the same step.
        /// </summary>
        private void ZoomIn()
        {
            NumericAxis axis = spectrumPlot.BottomAxis;
            axis.GetView().ZoomIn(axis.GetView().GetLength(axis.Width, axis.Height));
        }
        private void ZoomOut()
        {
            NumericAxis axis = spectrumPlot.BottomAxis;
            axis.GetView().ZoomOut(axis.GetView().GetLength(axis.Width, axis.Height));
        }
        /// <summary>
        /// Resets the bottom axis view to full range, then runs the plot's own double-click
        /// handling for that axis.
        /// </summary>
        private void FullRange() { spectrumPlot.BottomAxis.GetView().FullZoom(); spectrumPlot.BottomAxisDoubleClick(); }
        /// <summary>
        /// MoveDown shifts the view toward lower m/z, which is why it backs the "Move left" button.
        /// MoveUp in MoveRight shifts it the other way.
        /// </summary>
        private void MoveLeft() { NumericAxis axis = spectrumPlot.BottomAxis; axis.GetView().MoveDown(axis.GetView().GetLength(axis.Width, axis.Height)); }
        private void MoveRight() { NumericAxis axis = spectrumPlot.BottomAxis; axis.GetView().MoveUp(axis.GetView().GetLength(axis.Width, axis.Height)); }
        /// <summary>
        /// Each of the three annotation setters sets a style, marks the layout stale, and repaints
        /// the panel with its children. This one turns annotation off, backing the "None" menu
        /// item.
        /// </summary>
        private void NoAnnotation()
        {
            spectrumPanel.AnnotationStyle = AnnotationStyle.None;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }
        /// <summary>
        /// Regular style, offered as "Standard" in the annotation menu.
        /// </summary>
        private void SimpleAnnotation()
        {
            spectrumPanel.AnnotationStyle = AnnotationStyle.Regular;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }
        /// <summary>
        /// Expert style, offered as "Advanced" in the annotation menu.
        /// </summary>
        private void AdditionalAnnotation()
        {
            spectrumPanel.AnnotationStyle = AnnotationStyle.Expert;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }
        /// <summary>
        /// Opens a modal dialog filled with the plot's current grid, zero-line, tick, color, axis
        /// and font settings. The settings are written back only if the user confirms. Font sizes
        /// are truncated to int for the dialog, so an 8.5 pt font is offered as 8.
        /// </summary>
        private void EditProperties()
        {
            // Both checks return quietly before any dialog is built.
            if (spectrumPlot == null) return;
            if (spectrumPlot.SpectrumPanel == null) return;

            PlanePropertiesForm planeProperties = new PlanePropertiesForm(
                spectrumPlot.SpectrumPanel.HorizontalGridColor, spectrumPlot.SpectrumPanel.VerticalGridColor,
                spectrumPlot.SpectrumPanel.HorizontalGrid,
                spectrumPlot.SpectrumPanel.VerticalGrid, spectrumPlot.SpectrumPanel.HorizontalGridWidth,
                spectrumPlot.SpectrumPanel.VerticalGridWidth,
                spectrumPlot.FillColor, spectrumPlot.BackColor, spectrumPlot.LineColor, spectrumPlot.MajorTickLength,
                spectrumPlot.MajorTickLineWidth,
                spectrumPlot.MinorTickLength, spectrumPlot.MinorTickLineWidth,
                false, spectrumPlot.RightAxis.Visible, spectrumPlot.LineWidth,
                (int)spectrumPlot.NumbersFont.Size, spectrumPlot.NumbersFont.Bold,
                (int)spectrumPlot.LabelFont.Size,
                spectrumPlot.LabelFont.Bold,
                spectrumPlot.SpectrumPanel.HorizontalZeroColor, spectrumPlot.SpectrumPanel.VerticalZeroColor,
                spectrumPlot.SpectrumPanel.HorizontalZeroWidth, spectrumPlot.SpectrumPanel.VerticalZeroWidth,
                spectrumPlot.SpectrumPanel.HorizontalZeroVisible, spectrumPlot.SpectrumPanel.VerticalZeroVisible);

            // ShowDialog blocks until the dialog closes. The Ok flag then decides whether anything
            // changes.
            planeProperties.ShowDialog();

            if (planeProperties.Ok)
            {
                spectrumPlot.SpectrumPanel.HorizontalGrid = planeProperties.HorizontalGrid;
                spectrumPlot.SpectrumPanel.VerticalGrid = planeProperties.VerticalGrid;
                spectrumPlot.SpectrumPanel.HorizontalGridColor = planeProperties.HorizontalGridColor;
                spectrumPlot.SpectrumPanel.VerticalGridColor = planeProperties.VerticalGridColor;
                spectrumPlot.SpectrumPanel.HorizontalGridWidth = planeProperties.HorizontalGridWidth;
                spectrumPlot.SpectrumPanel.VerticalGridWidth = planeProperties.VerticalGridWidth;
                spectrumPlot.SpectrumPanel.HorizontalZeroColor = planeProperties.HorizontalZeroColor;
                spectrumPlot.SpectrumPanel.VerticalZeroColor = planeProperties.VerticalZeroColor;
                spectrumPlot.SpectrumPanel.HorizontalZeroWidth = planeProperties.HorizontalZeroWidth;
                spectrumPlot.SpectrumPanel.VerticalZeroWidth = planeProperties.VerticalZeroWidth;
                spectrumPlot.SpectrumPanel.HorizontalZeroVisible = planeProperties.HorizontalZeroVisible;
                spectrumPlot.SpectrumPanel.VerticalZeroVisible = planeProperties.VerticalZeroVisible;

                spectrumPlot.FillColor = planeProperties.FillColor;
                spectrumPlot.LineColor = planeProperties.LineColor;
                spectrumPlot.BackColor = planeProperties.BackgroundColor;
                spectrumPlot.RightAxis.Visible = planeProperties.RightAxesVisible;
                spectrumPlot.MajorTickLength = planeProperties.MajorTickLength;
                spectrumPlot.MajorTickLineWidth = planeProperties.MajorTickLineWidth;
                spectrumPlot.MinorTickLength = planeProperties.MinorTickLength;
                spectrumPlot.MinorTickLineWidth = planeProperties.MinorTickLineWidth;
                spectrumPlot.LineWidth = planeProperties.LineWidth;
                // The font family is fixed here, matching InitializeComponent2: Arial for numbers
                // and Arial Unicode MS for labels. Only size and bold come from the dialog.
                spectrumPlot.NumbersFont = new Font("Arial", planeProperties.NumbersFontSize, planeProperties.NumbersFontBold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
                spectrumPlot.LabelFont = new Font("Arial Unicode MS", planeProperties.TitleFontSize, planeProperties.TitleFontBold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
                spectrumPlot.Invalidate();
                // The WinForms plot and the hosting WPF control are both invalidated so each one
                // repaints.
                InvalidateVisual();
            }
            // The dialog is disposed whether or not its settings were applied.
            planeProperties.Dispose();
        }

        /// <summary>
        /// Does nothing when nothing is selected. Otherwise it passes only the first selection
        /// entry to the viewer.
        /// </summary>
        public void ShowMs2RegionInMap()
        {
            if (!HeatMapData.Ms2Selection.Any()) return;
            Tuple<int, byte> rc = HeatMapData.Ms2Selection.GetSelection()[0];
            viewerMainPanel.ShowMs2RegionInMap(rc);
        }

        /// <summary>
        /// Unlike the other navigation methods, this one passes no raw file layer to the selection.
        /// </summary>
        private void GoToFirstScan()
        {
            HeatMapData.Ms2Selection.SelectFirstScan();
            viewerMainPanel.Ms2SelectionChanged();
        }
        private void GoToLastScan()
        {
            HeatMapData.Ms2Selection.SelectLastScan(HeatMapData.GetRawFileLayer((HeatMapData.selectedFileIndex)));
            viewerMainPanel.Ms2SelectionChanged();
        }
        private void GoToNextScan()
        {
            HeatMapData.Ms2Selection.SelectNextScan(HeatMapData.GetRawFileLayer((HeatMapData.selectedFileIndex)));
            viewerMainPanel.Ms2SelectionChanged();
        }
        private void GoToPreviousScan()
        {
            HeatMapData.Ms2Selection.SelectPreviousScan(HeatMapData.GetRawFileLayer((HeatMapData.selectedFileIndex)));
            viewerMainPanel.Ms2SelectionChanged();
        }
        /// <summary>
        /// Shows the selected MS2's scan number in the text box, for example Ms2ScanNumbers[3] when
        /// index 3 is selected. The box is cleared when nothing is selected. It needs
        /// GetRibbonButtons to have created the text box.
        /// </summary>
        public void UpdateScanNumber()
        {
            byte precursor;
            int ms2Index = GetSelectedMs2Index(out precursor);
            if (ms2Index < 0)
            {
                ms2SpectrumNumberTextBox.Text = "";
                return;
            }

            RawFileLayer rfl = HeatMapData.GetRawFileLayer((HeatMapData.selectedFileIndex));
            int scanNumber = rfl.Ms2ScanNumbers[ms2Index];
            ms2SpectrumNumberTextBox.Text = "" + scanNumber;
        }

        /// <summary>
        /// Returns index of selected ms2 (-1 if none)
        /// </summary>
        public int GetSelectedMs2Index(out byte precursor)
        {
            // Only the first selection entry counts, even if more than one is selected.
            if (HeatMapData.Ms2Selection.Any())
            {
                Tuple<int, byte> rc = HeatMapData.Ms2Selection.GetSelection()[0];
                precursor = rc.Item2;
                return rc.Item1;
            }
            // The out parameter must be assigned on every path, so 0 is used when the selection is
            // empty.
            precursor = 0;
            return -1;
        }

        /// <summary>
        /// Returns -1 for empty or unparsable text, so "abc" gives -1 and "1234" gives 1234. The
        /// default int.TryParse also accepts surrounding whitespace and a leading sign.
        /// </summary>
        private int GetScanNumberFromControl()
        {
            if (string.IsNullOrEmpty(ms2SpectrumNumberTextBox.Text)) return -1;
            int scanNumber;
            bool success = int.TryParse(ms2SpectrumNumberTextBox.Text, out scanNumber);
            if (!success) scanNumber = -1;
            return scanNumber;
        }

        /// <summary>
        /// Builds new ribbon controls on every call. The plain buttons use ClickMode.Press, so they
        /// act on mouse down. The list ends with the annotation split button and a grid holding the
        /// scan number box and its Go button.
        /// </summary>
        public object[] GetRibbonButtons()
        {
            List<object> l = new List<object>();

            RibbonButton moveLeftButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveLeftButton),
                ToolTipTitle = "Move left",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            moveLeftButton.Click += (sender, args) => MoveLeft();
            l.Add(moveLeftButton);

            RibbonButton zoomInButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomInButton),
                ToolTipTitle = "Zoom in",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            zoomInButton.Click += (sender, args) => ZoomIn();
            l.Add(zoomInButton);

            RibbonButton fullRangeButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.fullRangesButton),
                ToolTipTitle = "Full ranges",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            fullRangeButton.Click += (sender, args) => FullRange();
            l.Add(fullRangeButton);

            RibbonButton moveRightButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveRightButton),
                ToolTipTitle = "Move right",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            moveRightButton.Click += (sender, args) => MoveRight();
            l.Add(moveRightButton);

            RibbonButton zoomOutButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomOutButton),
                ToolTipTitle = "Zoom out",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            zoomOutButton.Click += (sender, args) => ZoomOut();
            l.Add(zoomOutButton);

            RibbonButton firstScanButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.firstButton),
                ToolTipTitle = "First",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            firstScanButton.Click += (sender, args) => GoToFirstScan();
            l.Add(firstScanButton);

            RibbonButton previousScanButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.previousButton),
                ToolTipTitle = "Previous",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            previousScanButton.Click += (sender, args) => GoToPreviousScan();
            l.Add(previousScanButton);

            RibbonButton nextScanButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.nextButton),
                ToolTipTitle = "Next",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            nextScanButton.Click += (sender, args) => GoToNextScan();
            l.Add(nextScanButton);

            RibbonButton lastScanButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.lastButton),
                ToolTipTitle = "Last",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            lastScanButton.Click += (sender, args) => GoToLastScan();
            l.Add(lastScanButton);

            RibbonButton propertiesButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetToolsBitmap(),
                ToolTipTitle = "Properties",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            propertiesButton.Click += (sender, args) => EditProperties();
            l.Add(propertiesButton);

            // A toggle rather than a press button. Its Click handler reads IsChecked after the
            // toggle, and a null state counts as linear.
            RibbonToggleButton logButton = new RibbonToggleButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.logButton),
                ToolTipTitle = "Log",
                ContextMenu = null
            };
            logButton.Click += (sender, args) => { spectrumPlot.Logarithmic = logButton.IsChecked == true; };
            l.Add(logButton);

            RibbonButton showMs2ScanButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.dataTypeDownButton_Image),
                ToolTipTitle = "Show in map",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            showMs2ScanButton.Click += (sender, args) => ShowMs2RegionInMap();
            l.Add(showMs2ScanButton);

            RibbonButton exportButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetPdfBitmap(),
                ToolTipTitle = "Export graphics",
                ContextMenu = null,
                ClickMode = System.Windows.Controls.ClickMode.Press
            };
            exportButton.Click += (sender, args) => ExportSpectrumImage("Spectrum", true);
            l.Add(exportButton);
            l.Add(GetDataButton());

            // Stored in the field so UpdateScanNumber can write to it and GetScanNumberFromControl
            // can read from it.
            ms2SpectrumNumberTextBox = new RibbonTextBox
            {
                Width = 98,
                Height = 22,
                ToolTipTitle = "Scan number",
                Text = ""
            };
            // Keeps the default click mode, unlike the other buttons.
            RibbonButton goButton = new RibbonButton
            {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.goButton),
                ToolTipTitle = "Go",
                ContextMenu = null
            };
            goButton.Click += (sender, args) => SelectMs2FromInput();

            // Both columns are Auto, so they size to their content.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(98, GridUnitType.Auto) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(22, GridUnitType.Auto) });
            System.Windows.Controls.Grid.SetColumn(ms2SpectrumNumberTextBox, 0);
            System.Windows.Controls.Grid.SetColumn(goButton, 1);

            grid.Children.Add(ms2SpectrumNumberTextBox);
            grid.Children.Add(goButton);
            l.Add(grid);

            return l.ToArray();
        }

        /// <summary>
        /// Builds the annotation split button with three menu items that behave as mutually
        /// exclusive choices. Each handler sets the label, applies the matching style, and moves
        /// the check mark. At first the label and check mark show Standard, but no style is applied
        /// until an item is clicked.
        /// </summary>
        private RibbonSplitButton GetDataButton()
        {
            RibbonSplitButton dataButton = new RibbonSplitButton
            {
                Width = 80,
                Height = 20,
                Label = "Standard",
                Margin = new System.Windows.Thickness(0, 1, 1, 1),
                ToolTipTitle = "Annotation",
                ContextMenu = null
            };

            RibbonMenuItem r1 = new RibbonMenuItem
            {
                Header = "None",
                ContextMenu = null
            };

            RibbonMenuItem r2 = new RibbonMenuItem
            {
                Header = "Standard",
                IsChecked = true,
                ContextMenu = null
            };

            RibbonMenuItem r3 = new RibbonMenuItem
            {
                Header = "Advanced",
                ContextMenu = null
            };

            r1.Click += delegate
            {
                dataButton.Label = "None";
                NoAnnotation();
                r1.IsChecked = true;
                r2.IsChecked = false;
                r3.IsChecked = false;
            };
            r2.Click += delegate
            {
                dataButton.Label = "Standard";
                SimpleAnnotation();
                r1.IsChecked = false;
                r2.IsChecked = true;
                r3.IsChecked = false;
            };
            r3.Click += delegate
            {
                dataButton.Label = "Advanced";
                AdditionalAnnotation();
                r1.IsChecked = false;
                r2.IsChecked = false;
                r3.IsChecked = true;
            };

            dataButton.Items.Add(r1);
            dataButton.Items.Add(r2);
            dataButton.Items.Add(r3);

            return dataButton;
        }
        


        /// <summary>
        /// Places the spectrum plot above the peptide plot in a two-row panel whose fixed rows
        /// match their current heights, plus 5 pixels of total height. It exports that panel and
        /// then returns each plot to its usual host.
        /// </summary>
        internal void ExportSpectrumImage(String filename, bool showDialog)
        {
            TableLayoutPanel p = new TableLayoutPanel { RowCount = 2, ColumnCount = 1 };
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, spectrumPlot.Height));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, PeptideControl.peptidePlot.Height));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, spectrumPlot.Width));
            // Adding a WinForms control to a new parent detaches it from its previous one, so both
            // plots leave their normal hosts here.
            p.Controls.Add(spectrumPlot, 0, 0);
            p.Controls.Add(PeptideControl.peptidePlot, 0, 1);
            p.Width = spectrumPlot.Width;
            p.Height = spectrumPlot.Height + PeptideControl.peptidePlot.Height + 5;
            ExportGraphics.ExportGraphic(p, filename, showDialog);
            // Clearing the panel detaches both plots before they are put back: the spectrum plot
            // into UpperPanel, and the peptide plot through ReturnPeptidePlot.
            p.Controls.Clear();
            UpperPanel.Child = spectrumPlot;
            PeptideControl.ReturnPeptidePlot();
        }
    }
}
