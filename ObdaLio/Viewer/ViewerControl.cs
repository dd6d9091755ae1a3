/*
 * Hosts a mass-spectrometry viewer: a zoomable m/z-by-time heat map with two info strips, plus
 * tabbed MS1, MS/MS, chromatogram, 3D, multi-map, isotope simulation and RT alignment views. All
 * of these views read one shared HeatMapData. Zoom events link the views both ways: the map's m/z
 * axis follows the spectrum viewers and the map's time axis follows the chromatogram viewers.
 * Ribbon groups are filled with buttons whose handlers change a HeatMapData setting and then
 * invalidate the heat map, strips or viewers so they redraw. Raw files are queued and loaded on a
 * background thread that does its UI work through the Dispatcher. Selecting a row in the file list
 * sets the selected file index and refreshes every dependent view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BaseLib.Forms.Colors;
using BaseLib.Forms.Scroll;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Query;
using BaseLib.Util;
using BaseLib.Wpf;
using ObdaLio.Basic;
using ObdaLio.Common;
using ObdaLio.Data;
using ObdaLio.Masses;
using ObdaLio.Realtime;
using ObdaLio.Viewer.Forms;
using ObdaLio.Viewer.Forms.MassInfo;
using ObdaLio.Viewer.Forms.TimeInfo;
using ObdaLio.Viewer.Msms;
using MsLib.Fragment;
using MsLib.Raw;
using MsLib.Search;
using Microsoft.Win32;
using Microsoft.Windows.Controls.Ribbon;
using Utils.Mol;
using RibbonButton = Microsoft.Windows.Controls.Ribbon.RibbonButton;
using RibbonControlGroup = Microsoft.Windows.Controls.Ribbon.RibbonControlGroup;
using RibbonGroup = Microsoft.Windows.Controls.Ribbon.RibbonGroup;
using RibbonMenuItem = Microsoft.Windows.Controls.Ribbon.RibbonMenuItem;
using RibbonSeparator = Microsoft.Windows.Controls.Ribbon.RibbonSeparator;
using RibbonSplitButton = Microsoft.Windows.Controls.Ribbon.RibbonSplitButton;
using RibbonTextBox = Microsoft.Windows.Controls.Ribbon.RibbonTextBox;
using RibbonToggleButton = Microsoft.Windows.Controls.Ribbon.RibbonToggleButton;
using WpfPoint = System.Windows.Point;

namespace ObdaLio.Viewer {
    /// <summary>
    /// Interaction logic for ViewerControl.xaml
    /// </summary>
    public partial class ViewerControl {
        /// <summary>
        /// The map host. Its horizontal zoom is forwarded to the MS1 and isotope viewers, and its
        /// vertical zoom to the chromatogram and RT alignment viewers, by UpdateZoomHorizontal and
        /// UpdateZoomVertical.
        /// </summary>
        private PlaneViewer planeViewer;
        private Ms1SpectrumViewer ms1SpectrumViewer;
        private IsotopeViewer isotopeViewer;
        private ChromatogramViewer chromatogramViewer;
        private RtAlignmentViewer rtAlignmentViewer;
        private ThreeDControl threeDViewer;

        private MultiMapViewer multiMapViewer;

        /// <summary>
        /// Set by the workflow model in the constructor before InitializeViewerControl runs,
        /// because that method adds it to Tab2.
        /// </summary>
        private UIElement ms2SpectrumViewer;
        public UIElement Ms2SpectrumViewer {
            get { return ms2SpectrumViewer; }
            set { ms2SpectrumViewer = value; }
        }

        /// <summary>
        /// Supplied by the workflow model's CreateRightSide. SetResultTable calls it on the UI
        /// thread with the combined folder that HeatMapData.InitCombinedData returned.
        /// </summary>
        private readonly Action<string> loadCombinedFolder;
        /// <summary>
        /// Also supplied by CreateRightSide. Clear calls it only when it is not null.
        /// </summary>
        private readonly Action clearTables;
        /// <summary>
        /// Full paths of every raw file WorkOnLoadQueue has accepted, in load order. The
        /// exact-string check against this list rejects a path loaded twice. GetRawfilePath maps a
        /// bare file name back to its path through this list, and RawFileCount reports its size.
        /// </summary>
        private readonly List<String> allRawFilePaths = new List<String>();
        /// <summary>
        /// Owns the ColorScale that the heat map draws with. SetViewerRanges raises its maximum to
        /// the highest file intensity seen so far.
        /// </summary>
        private readonly ColorsForm colorsForm = new ColorsForm();
        private readonly FileListForm fileListForm;
        private readonly HeatMapView heatMap;
        /// <summary>
        /// Paths waiting to be loaded. LoadRawFiles adds to it and WorkOnLoadQueue drains it on
        /// loadMapThread.
        /// </summary>
        private readonly Queue<string> loadQueue = new Queue<string>();
        private readonly TimeInfoStrip timeInfoStrip;
        private readonly MassInfoStrip massInfoStrip;
        /// <summary>
        /// A new loader thread is started only when none is alive. Paths enqueued before the
        /// running thread's loop finds the queue empty are loaded by that same thread.
        /// </summary>
        private Thread loadMapThread;
        /// <summary>
        /// Started by LoadRawFiles only when no earlier result thread is alive and InitCombinedData
        /// returned a non-empty folder.
        /// </summary>
        private Thread loadResultThread;

        /// <summary>
        /// Shared state read by all views. It holds the selected file and MS1 indices, visible data
        /// type, peak display and colour modes, polarity, line widths and mass traces. The
        /// constructor sets it through SetHeatMapData before any ribbon button reads from it.
        /// </summary>
        private HeatMapData heatMapData;
        public HeatMapData HeatMapData {
            get { return heatMapData; }
            set { heatMapData = value; }
        }

        /// <summary>
        /// File list table, created by HeatMapData when the first file is loaded. After the load
        /// loop it is attached once as the file list view's model.
        /// </summary>
        private DataTable2 rawFileTable;
        /// <summary>
        /// File name passed to the window title through mainWindow.SetTitle. LoadRawFiles sets it
        /// only while it is empty, and a file list selection replaces it.
        /// </summary>
        internal string currentFilename = "";
        /// <summary>
        /// Settings edited in MassInfoWindow. Its mode decides the branch taken by GetMassesOnGrid
        /// and CreateAuxTable, and ShowAnything decides whether the mass list column is shown.
        /// </summary>
        private readonly MassInfoData massInfoData = new MassInfoData();
        /// <summary>
        /// Shows the map size text written by SetSize; stays null until FillMapRibbonGroup creates
        /// it.
        /// </summary>
        private RibbonButton mapSizeButton;
        internal RibbonGroup mapRibbonGroup;
        private RibbonToggleButton recalMassesButton;
        private RibbonButton clearTracesButton1;
        private RibbonToggleButton logButton1;
        internal RibbonGroup spectrumRibbonGroup;
        internal RibbonGroup tableRibbonGroup1;
        private RibbonToggleButton recalTimesButton1;
        private RibbonToggleButton showTracesButton;
        private readonly DorleRaMainWindow mainWindow;

        /// <summary>
        /// One button set per lower-left tab. SelectSpecTabControl copies the set for the selected
        /// tab into spectrumRibbonGroup, so the same button objects are reused on every switch.
        /// </summary>
        private readonly object[] isotopeSimulationButtons;
        private readonly object[] d3Buttons;
        private readonly object[] chromatogramButtons;
        private readonly object[] rtAlignmentButtons;
        /// <summary>
        /// Kept as fields so the multi-map zoom and fit handlers can rewrite their labels after the
        /// viewer changes its plot size.
        /// </summary>
        internal RibbonButton multiMapRowsButton;
        internal RibbonButton multiMapWidthButon;
        internal RibbonButton multiMapHeightButon;

        private readonly object[] multiMapButtons;
        /// <summary>
        /// Supplied by the workflow model together with the MS/MS viewer and shown when tab index 1
        /// is selected.
        /// </summary>
        private readonly object[] ms2ViewerButtons;
        private readonly object[] ms1ViewerButtons;
        /// <summary>
        /// Supplied by the workflow model with the MS/MS viewer. Ms2SelectionChanged calls it
        /// before asking that viewer to redraw.
        /// </summary>
        private readonly Action invalidateMs2Data;
        internal readonly Action<string, bool> exportSpectrumImage;

        /// <summary>
        /// Toggled by the recalibrated masses button. Each toggle also invalidates the heat map
        /// data so values are recomputed with or without recalibration.
        /// </summary>
        private bool recalMasses;
        public bool RecalMasses {
            get { return recalMasses; }
            private set { recalMasses = value; }
        }

        /// <summary>
        /// Toggled by the recalibrated times button and followed by the same heat map data
        /// invalidation as RecalMasses.
        /// </summary>
        private bool recalTimes;
        public bool RecalTimes {
            get { return recalTimes; }
            private set { recalTimes = value; }
        }

        /// <summary>
        /// The order of steps matters. InitializeComponent creates the XAML panels. The MS/MS
        /// viewer must exist before InitializeViewerControl places it in Tab2. HeatMapData must be
        /// set before FillMapRibbonGroup and CreateMultiMapButtons, whose line width buttons read
        /// it for their labels. ms1ViewerButtons must be built before SelectSpecTabControl(0)
        /// copies it into the ribbon.
        /// </summary>
        public ViewerControl(DorleRaMainWindow mainWindow, IWorkflowModel wmodel) {
            UIElement rtAlignmentViewerElement;
            this.mainWindow = mainWindow;
            InitializeComponent();
            
            // Every ribbon group and item here sets ContextMenu to null, so none of them carries a
            // context menu.
            mapRibbonGroup = new RibbonGroup {
                Header = "Map",
                ContextMenu = null
            };
            spectrumRibbonGroup = new RibbonGroup {
                Header = "Spectrum",
                ContextMenu = null
            };
            tableRibbonGroup1 = new RibbonGroup {
                Header = "Tables",
                ContextMenu = null,
                LargeImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.tables)
            };
            // The workflow model returns the MS/MS viewer and, through out parameters, its
            // invalidation callback, image export callback and ribbon buttons.
            Ms2SpectrumViewer = wmodel.CreateMs2Viewer(this, out invalidateMs2Data, out exportSpectrumImage, out ms2ViewerButtons);
            InitializeViewerControl();
            // The plane viewer is a Windows Forms control assigned to UpperLeftSide's Child, as
            // the other Windows Forms viewers are to their hosts.
            UpperLeftSide.Child = planeViewer;

            SetHeatMapData(wmodel.CreateHeatMapData());

            // The right side and the RT alignment element come from the workflow model. The same
            // call also supplies the load and clear callbacks stored in readonly fields.
            var rightSide = wmodel.CreateRightSide(this, out loadCombinedFolder, out clearTables, out rtAlignmentViewerElement);
            UpperRightPanel.Children.Add(rightSide);
            LowerRightPanel.Children.Add(rtAlignmentViewerElement);

            // Gives every viewer a back reference to this control. InitializeViewerControl sets
            // these to null or this, and here they are all overwritten with this.
            ms1SpectrumViewer.ViewerMainPanel = this;
            isotopeViewer.ViewerMainPanel = this;
            chromatogramViewer.ViewerMainPanel = this;
            rtAlignmentViewer.ViewerMainPanel = this;
            threeDViewer.ViewerMainPanel = this;
            multiMapViewer.ViewerMainPanel = this;
            // TopMost keeps the file list above other windows. It becomes visible only through the
            // file list button.
            fileListForm = new FileListForm {TopMost = true};
            // The heat map draws with colorsForm's ColorScale, so edits in the colour form and the
            // log toggle act on the map directly.
            heatMap = new HeatMapView {
                ColorScale = ColorScale,
                ViewerMainPanel = this
            };
            // The time strip is laid out vertically and the mass strip horizontally. Both are
            // linked to the same heat map and back to this control.
            timeInfoStrip = new TimeInfoStrip();
            timeInfoStrip.GetView().Horizontal = false;
            timeInfoStrip.GetView().HeatMap = heatMap;
            timeInfoStrip.GetView().ViewerMainPanel = this;

            massInfoStrip = new MassInfoStrip();
            massInfoStrip.GetView().Horizontal = true;
            massInfoStrip.GetView().HeatMap = heatMap;
            massInfoStrip.GetView().ViewerMainPanel = this;

            // Gives the heat map and both strips to the plane viewer and then subscribes its zoom
            // events. PerformLayout runs once everything is attached.
            planeViewer.InitializeZoomablePlane(heatMap);
            planeViewer.InitializeVerticalInfoStrip(timeInfoStrip);
            planeViewer.InitializeHorizontalInfoStrip(massInfoStrip);
            planeViewer.OnHorizontalZoomChange += UpdateZoomHorizontal;
            planeViewer.OnVerticalZoomChange += UpdateZoomVertical;
            planeViewer.PerformLayout();

            // Uses only the first selected row; MultiSelect is switched off below. The handler
            // widens the viewer ranges to the chosen file and updates the title on the UI thread.
            // It stores the row index as HeatMapData.selectedFileIndex and turns a None mouse mode
            // into Zoom. Finally it invalidates the heat map, mass strip and both chromatogram
            // views so they reload for that file.
            fileListForm.RawFilesTableView.SelectionChanged += (sender, args) => {
                 var indices = fileListForm.RawFilesTableView.GetSelectedRows();
                if (indices.Length > 0) {
                    var index = indices[0];
                    var model = fileListForm.RawFilesTableView.TableModel;
                    var name = (string)model.GetEntry(index, "Name");
                    // The raw file is looked up by the text in the Name column, not by the row
                    // index.
                    SetViewerRanges(HeatMapData.GetRawFile(name));
                    // Invoke blocks until the UI thread has set the file name and refreshed the
                    // title.
                    Dispatcher.Invoke(new Action(() => { currentFilename = name;
                    mainWindow.SetTitle(); }));
                    HeatMapData.selectedFileIndex = index;
                    if (heatMap.MouseMode == ZoomablePlaneMouseMode.None) {
                        heatMap.MouseMode = ZoomablePlaneMouseMode.Zoom;
                    }
                    // InvalidateData(false) is used here, while the recalibration and polarity
                    // handlers call InvalidateData(true).
                    heatMap.InvalidateData(false);
                    heatMap.Invalidate();

                    massInfoStrip.GetView().InvalidateData();
                    massInfoStrip.Invalidate();
                    chromatogramViewer.InvalidateData();
                    chromatogramViewer.Invalidate(true);
                    rtAlignmentViewer.InvalidateData();
                    rtAlignmentViewer.Invalidate(true);
                }
            };
            ((CompoundScrollableControl)fileListForm.RawFilesTableView).ColumnHeaderHeight = 22;
            fileListForm.RawFilesTableView.MultiSelect = false;
            // Reverse direction of the zoom link. Zooming an MS1 or isotope spectrum sets the
            // map's m/z range, and zooming a chromatogram or RT alignment plot sets the map's time
            // range.
            ms1SpectrumViewer.OnZoomChange += UpdateZoomFromMs1;
            isotopeViewer.OnZoomChange += UpdateZoomFromMs1;
            chromatogramViewer.OnZoomChange += UpdateZoomFromChromatogram;
            rtAlignmentViewer.OnZoomChange += UpdateZoomFromChromatogram;

            // A colour scale change rebuilds only the image, not the underlying heat map data.
            ColorScale.OnColorChange += UpdateColor;
            // Switching a lower-left tab swaps the spectrum ribbon group to that tab's buttons.
            LowerLeftSide.SelectionChanged += (sender, args) => SelectSpecTabControl(LowerLeftSide.SelectedIndex);

            FillMapRibbonGroup(mapRibbonGroup, wmodel);

            multiMapButtons = CreateMultiMapButtons();
            d3Buttons = Create3DButtons();
            isotopeSimulationButtons = CreateIsotopeSimulationButtons();
            ms1ViewerButtons = CreateMs1ViewerButtons();
            chromatogramButtons = CreateChromatogramButtons();
            rtAlignmentButtons = CreateRtAlignmentButtons();
            // Starts with the MS tab's buttons and header, matching tab index 0.
            SelectSpecTabControl(0);
            // Free builds hide the isotope simulation, mass calibration and RT alignment tabs.
            // Hidden keeps their layout space, unlike Collapsed.
            if (Utils.BuildType.versionType == Utils.VersionType.Free) {
                IsotopeSimulationTab.Visibility = Visibility.Hidden;
                MassCalibrationTab.Visibility = Visibility.Hidden;
                RtAlignmentTab.Visibility = Visibility.Hidden;
            }
        }

        #region Spectrum mass column

        /// <summary>
        /// Rebuilds three columns. The viewer takes all remaining width as the only star column,
        /// followed by a 5 pixel gap and a 217 pixel column for the mass list.
        /// </summary>
        public void ShowMassLists() {
            LeftViewerPanel.ColumnDefinitions.Clear();
            LeftViewerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) });
            LeftViewerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Pixel) });
            LeftViewerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(217, GridUnitType.Pixel) });
        }
        /// <summary>
        /// Keeps the three-column layout of ShowMassLists but sets the last two columns to zero
        /// pixels, so the viewer gets the full width.
        /// </summary>
        public void HideMassLists() {
            LeftViewerPanel.ColumnDefinitions.Clear();
            LeftViewerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) });
            LeftViewerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Pixel) });
            LeftViewerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Pixel) });
        }

        #endregion

        /// <summary>
        /// Filters the given scan from the run's MS/MS data through Ms2SpectrumPlot. run must not
        /// be null, since its MsmsData is read.
        /// </summary>
        public MsmsSpectrum GetMsmsPeakList(RunLayer run, int scanNumber) {
            return Ms2SpectrumPlot.GetFilteredMs2Spectrum(scanNumber, run.MsmsData);
        }

        public RibbonGroup TableRibbonGroup {
            get { return tableRibbonGroup1; }
        }

        /// <summary>
        /// Indices are LowerLeftSide tab positions, mapped as follows: 0 MS, 1 MS/MS, 2
        /// chromatogram, 3 3D, 4 multi-map, 5 isotope simulation, 6 mass calibration, 7 RT
        /// alignment. The group is cleared first, so it only ever holds one tab's controls. Any
        /// other index, such as -1 when no tab is selected, leaves the group empty and keeps the
        /// previous header.
        /// </summary>
        void SelectSpecTabControl(int selectedIndex) {
            spectrumRibbonGroup.Items.Clear();
            switch (selectedIndex) {
                case 0:
                    spectrumRibbonGroup.Header = "MS";
                    foreach (var x in ms1ViewerButtons) spectrumRibbonGroup.Items.Add(x);
                    break;
                case 1:
                    spectrumRibbonGroup.Header = "MS/MS";
                    foreach (var x in ms2ViewerButtons) spectrumRibbonGroup.Items.Add(x);
                    break;
                case 2:
                    spectrumRibbonGroup.Header = "Chromatogram";
                    foreach (var x in chromatogramButtons) spectrumRibbonGroup.Items.Add(x);
                    break;
                case 3:
                    spectrumRibbonGroup.Header = "3D";
                    foreach (var x in d3Buttons) spectrumRibbonGroup.Items.Add(x);
                    break;
                case 4:
                    spectrumRibbonGroup.Header = "Multi-map";
                    foreach (var x in multiMapButtons)
                        spectrumRibbonGroup.Items.Add(x);
                    break;
                case 5:
                    spectrumRibbonGroup.Header = "Isotope simulation";
                    foreach (var x in isotopeSimulationButtons) spectrumRibbonGroup.Items.Add(x);
                    break;
                case 6:
                    // The mass calibration tab has no ribbon controls; only the header changes.
                    spectrumRibbonGroup.Header = "Mass calibration";
                    break;
                case 7:
                    spectrumRibbonGroup.Header = "RT alignment";
                    foreach (var x in rtAlignmentButtons) spectrumRibbonGroup.Items.Add(x);
                    break;
            }

        }



        /// <summary>
        /// The three size buttons are created first and stored in fields so the zoom and fit
        /// buttons can update their labels. The returned order is the order they appear in the
        /// ribbon.
        /// </summary>
        private object[] CreateMultiMapButtons() {
            multiMapRowsButton = CreateRowsButton();
            multiMapWidthButon = CreateWidthButton();
            multiMapHeightButon = CreateHeightButton();
            return new object[] {
                                    CreateMultiMapRefreshButton(),
                                    CreateFitHeightButton(),
                                    CreateSelectFilesButton(),
                                    CreateZoomInButton(),
                                    CreateFitWidthButton(),
                                    CreateSaveImageButton(),
                                    CreateZoomOutButton(),
                                    CreateFitAllButton(),
                                    CreateLineWidthMultiButton(),
                                    multiMapRowsButton, 
                                    multiMapWidthButon, 
                                    multiMapHeightButon
                                };
        }

        /// <summary>
        /// The label shows the current row count. A click opens an IntQueryWindow limited to 1
        /// through 9. Only a value that differs from the old one is written back, shown on the
        /// label and replotted. The width and height buttons below follow the same pattern.
        /// </summary>
        private RibbonButton CreateRowsButton() {
            var button = new RibbonButton {
                Width = 35,
                Height = 22,
                Background = DorleRaMainWindow.unselectedBrush,
                ToolTipTitle = " Number of rows",
                Label = "" + multiMapViewer.NRows,
                ContextMenu = null
            };
            button.Click += delegate {
                var oldValue = multiMapViewer.NRows;
                // PointToScreen gives the button's top-left corner in screen coordinates. The
                // dialog is opened 21 units lower and 1 unit to the right, just under the 22 unit
                // high button.
                var point = button.PointToScreen(new WpfPoint(0, 0));
                var query = new IntQueryWindow(oldValue, 1, 9) {
                    Top = point.Y + 21,
                    Left = point.X + 1,
                };
                // ShowDialog returns a nullable bool. Comparing with true treats both false and
                // null as cancelled.
                if (query.ShowDialog() == true) {
                    int newValue = query.Value;
                    if (newValue != oldValue) {
                        button.Label = "" + newValue;
                        multiMapViewer.NRows = newValue;
                        multiMapViewer.RefreshPlot();
                    }
                }
            };
            return button;
        }

        /// <summary>
        /// The plot width uses the same 1 through 9 range and the same placement as the row count
        /// query.
        /// </summary>
        private RibbonButton CreateWidthButton() {
            var button = new RibbonButton {
                Width = 35,
                Height = 22,
                Background = DorleRaMainWindow.unselectedBrush,
                ToolTipTitle = "Plot width",
                Label = "" + multiMapViewer.PlotWidth,
                ContextMenu = null
            };
            button.Click += delegate {
                var oldValue = multiMapViewer.PlotWidth;
                var point = button.PointToScreen(new WpfPoint(0, 0));
                var query = new IntQueryWindow(oldValue, 1, 9) {
                    Top = point.Y + 21,
                    Left = point.X + 1,
                };
                if (query.ShowDialog() == true) {
                    int newValue = query.Value;
                    if (newValue != oldValue) {
                        button.Label = "" + newValue;
                        multiMapViewer.PlotWidth = newValue;
                        multiMapViewer.RefreshPlot();
                    }
                }
            };
            return button;
        }

        /// <summary>
        /// The plot height uses the same 1 through 9 range; only a changed value triggers a replot.
        /// </summary>
        private RibbonButton CreateHeightButton() {
            var button = new RibbonButton {
                Width = 35,
                Height = 22,
                Background = DorleRaMainWindow.unselectedBrush,
                ToolTipTitle = "Plot height",
                Label = "" + multiMapViewer.PlotHeight,
                ContextMenu = null
            };
            button.Click += delegate {
                var oldValue = multiMapViewer.PlotHeight;
                var point = button.PointToScreen(new WpfPoint(0, 0));
                var query = new IntQueryWindow(oldValue, 1, 9) {
                    Top = point.Y + 21,
                    Left = point.X + 1,
                };
                if (query.ShowDialog() == true) {
                    int newValue = query.Value;
                    if (newValue != oldValue) {
                        button.Label = "" + newValue;
                        multiMapViewer.PlotHeight = newValue;
                        multiMapViewer.RefreshPlot();
                    }
                }
            };
            return button;
        }


        /// <summary>
        /// Saves the multi-map image through the viewer; this control does nothing else.
        /// </summary>
        private RibbonButton CreateSaveImageButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.pdf_icon_small),
                ToolTipTitle = "Save image",
                ContextMenu = null
            };
            button.Click += (sender, args) => multiMapViewer.SaveImage();
            return button;
        }

        private RibbonButton CreateSelectFilesButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.filesButton),
                ToolTipTitle = "Select files",
                ContextMenu = null
            };
            button.Click += (sender, args) => multiMapViewer.SelectFiles();
            return button;
        }

        /// <summary>
        /// ZoomIn changes the viewer's plot width and height. Both size labels are rewritten from
        /// the viewer before the replot so they show the new values.
        /// </summary>
        private RibbonButton CreateZoomInButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomInButton),
                ToolTipTitle = "Zoom in",
                ContextMenu = null
            };
            button.Click += (sender, args) => {
                multiMapViewer.ZoomIn();
                multiMapHeightButon.Label = "" + multiMapViewer.PlotHeight;
                multiMapWidthButon.Label = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return button;
        }

        /// <summary>
        /// Mirrors the zoom in button: zooms out, rewrites both size labels, then replots.
        /// </summary>
        private RibbonButton CreateZoomOutButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomOutButton),
                ToolTipTitle = "Zoom out",
                ContextMenu = null
            };
            button.Click += (sender, args) => {
                multiMapViewer.ZoomOut();
                multiMapHeightButon.Label = "" + multiMapViewer.PlotHeight;
                multiMapWidthButon.Label = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return button;
        }

        /// <summary>
        /// Only the height label is refreshed after FitHeight.
        /// </summary>
        private RibbonButton CreateFitHeightButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.fitHeightButton),
                ToolTipTitle = "Fit height",
                ContextMenu = null
            };
            button.Click += (sender, args) => {
                multiMapViewer.FitHeight();
                multiMapHeightButon.Label = "" + multiMapViewer.PlotHeight;
                multiMapViewer.RefreshPlot();
            };
            return button;
        }

        /// <summary>
        /// Only the width label is refreshed after FitWidth.
        /// </summary>
        private RibbonButton CreateFitWidthButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.fitWidthButton),
                ToolTipTitle = "Fit width",
                ContextMenu = null
            };
            button.Click += (sender, args) => {
                multiMapViewer.FitWidth();
                multiMapWidthButon.Label = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return button;
        }

        /// <summary>
        /// Fits height and then width, refreshes both labels, and replots once at the end.
        /// </summary>
        private RibbonButton CreateFitAllButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.fitAllButton),
                ToolTipTitle = "Fit all",
                ContextMenu = null
            };
            button.Click += (sender, args) => {
                multiMapViewer.FitHeight();
                multiMapViewer.FitWidth();
                multiMapHeightButon.Label = "" + multiMapViewer.PlotHeight;
                multiMapWidthButon.Label = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return button;
        }

        private RibbonButton CreateMultiMapRefreshButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.refreshButton),
                ToolTipTitle = "Refresh",
                ContextMenu = null
            };
            button.Click += (sender, args) => multiMapViewer.RefreshPlot();
            return button;
        }

        /// <summary>
        /// The chromatogram tab gets a refresh button and a split button choosing between TIC and
        /// mass traces.
        /// </summary>
        private object[] CreateChromatogramButtons() {
            return new object[] { 
                CreateChromatogramRefreshButton(),
                CreateChromatogramDisplayTypeButton()
            };
        }

        /// <summary>
        /// The RT alignment tab has only a refresh button.
        /// </summary>
        private object[] CreateRtAlignmentButtons() {
            return new object[] { 
                CreateRtAlignmentRefreshButton()
            };
        }

        /// <summary>
        /// Builds the MS tab controls in ribbon order: panning and zoom, scan navigation,
        /// properties, log and y axis toggles, show in map, export, a scan number box with a Go
        /// button, and the display style menu. Most buttons use ClickMode.Press, so they act when
        /// the mouse goes down rather than when it is released.
        /// </summary>
        private object[] CreateMs1ViewerButtons() {
            var result = new List<object>();
            var moveLeftButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveLeftButton),
                ToolTipTitle = "Move left",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            moveLeftButton.Click += (sender, args) => ms1SpectrumViewer.MoveLeft();
            result.Add(moveLeftButton);
            var zoomInButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomInButton),
                ToolTipTitle = "Zoom in",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            zoomInButton.Click += (sender, args) => ms1SpectrumViewer.ZoomIn();
            result.Add(zoomInButton);
            var fullRangeButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.fullRangesButton),
                ToolTipTitle = "Full ranges",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            fullRangeButton.Click += (sender, args) => ms1SpectrumViewer.FullRange();
            result.Add(fullRangeButton);
            var moveRightButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveRightButton),
                ToolTipTitle = "Move right",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            moveRightButton.Click += (sender, args) => ms1SpectrumViewer.MoveRight();
            result.Add(moveRightButton);
            var zoomOutButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomOutButton),
                ToolTipTitle = "Zoom out",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            zoomOutButton.Click += (sender, args) => ms1SpectrumViewer.ZoomOut();
            result.Add(zoomOutButton);
            var firstButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.firstButton),
                ToolTipTitle = "First",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            // First goes through SelectMs1(0), which also refreshes the time strip and spectrum
            // viewers when the index changes. Previous, Next and Last are handled inside the
            // spectrum viewer.
            firstButton.Click += (sender, args) => SelectMs1(0);
            result.Add(firstButton);
            var previousButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.previousButton),
                ToolTipTitle = "Previous",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            previousButton.Click += (sender, args) => ms1SpectrumViewer.GoToPreviousScan();
            result.Add(previousButton);
            var nextButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.nextButton),
                ToolTipTitle = "Next",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            nextButton.Click += (sender, args) => ms1SpectrumViewer.GoToNextScan();
            result.Add(nextButton);
            var lastButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.lastButton),
                ToolTipTitle = "Last",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            lastButton.Click += (sender, args) => ms1SpectrumViewer.GoToLastScan();
            result.Add(lastButton);
            var propertiesButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetToolsBitmap(),
                ToolTipTitle = "Properties",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            propertiesButton.Click += (sender, args) => ms1SpectrumViewer.PropertiesButtonClick();
            result.Add(propertiesButton);
            var logButton = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.logButton),
                ToolTipTitle = "Log",
                ContextMenu = null
            };
            // IsChecked is a nullable bool. The cast expects the toggle to be checked or
            // unchecked, never indeterminate.
            logButton.Click += (sender, args) => { ms1SpectrumViewer.Logarithmic = (bool)logButton.IsChecked; };
            result.Add(logButton);
            // The button starts checked, and FixedScale receives the negation of its checked
            // state. It reuses the log button icon.
            var dynScaleButton = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.logButton),
                ToolTipTitle = "Fixed y axis",
                ContextMenu = null,
                IsChecked = true
            };
            dynScaleButton.Click += (sender, args) => { ms1SpectrumViewer.FixedScale = !(bool)dynScaleButton.IsChecked; };
            result.Add(dynScaleButton);
            var showInMapButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.dataTypeDownButton_Image),
                ToolTipTitle = "Show in map",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            // Copies the spectrum's m/z zoom and the selected scan's time to the map; see
            // ShowMs1RegionInMap.
            showInMapButton.Click += (sender, args) => ShowMs1RegionInMap();
            result.Add(showInMapButton);
            var exportImageButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetPdfBitmap(),
                ToolTipTitle = "Export graphics",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            exportImageButton.Click += (sender, args) => ms1SpectrumViewer.SaveAs();
            result.Add(exportImageButton);
            // Scan number entry read by GetScanNumberFromControl. UpdateMsScanNumber writes the
            // selected scan's number back into it.
            ms1SpectrumNumberTextBox = new RibbonTextBox {
                Width = 98,
                Height = 22,
                ToolTipTitle = "Scan number",
                Text = ""
            };
            var ms1SpectrumSearchButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.goButton),
                ToolTipTitle = "Go",
                ContextMenu = null
            };
            ms1SpectrumSearchButton.Click += (sender, args) => SelectMs1FromInput();
            // The grid puts the text box and Go button side by side as one ribbon item. The
            // columns use GridUnitType.Auto, so they size to their content and the numeric widths
            // are ignored.
            var g1 = new Grid();
            g1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(98, GridUnitType.Auto) });
            g1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22, GridUnitType.Auto) });
            Grid.SetColumn(ms1SpectrumNumberTextBox, 0);
            Grid.SetColumn(ms1SpectrumSearchButton, 1);
            g1.Children.Add(ms1SpectrumNumberTextBox);
            g1.Children.Add(ms1SpectrumSearchButton);
            result.Add(g1);
            // The display style split button is built last and stored in dataButton for the style
            // setters.
            result.Add(GetDisplayStyleButton());

            return result.ToArray();
        }

        /// <summary>
        /// Called after switching between profile and centroid reading: centroid data is shown as
        /// sticks and profile data as lines. Each setter keeps the split button label, the viewer
        /// style and the three check marks in step.
        /// </summary>
        public void SetDisplayStyle(bool readCentroids) {
            if (readCentroids) {
                SetDisplayStyleSticks();
            }
            else {
                SetDisplayStyleLines();
            }
        }

        /// <summary>
        /// Items of the display style menu, kept as fields so each style setter can check one item
        /// and uncheck the other two.
        /// </summary>
        RibbonMenuItem r1, r2, r3;
        RibbonSplitButton dataButton;

        /// <summary>
        /// Builds the split button with its three style items. It stores the button and items in
        /// fields before returning the button.
        /// </summary>
        private RibbonSplitButton GetDisplayStyleButton() {
            var result = new RibbonSplitButton {
                Width = 120,
                Height = 20,
                Label = "Lines",
                Margin = new Thickness(0d, 1d, 1d, 1d),
                ToolTipTitle = "Display style",
                ContextMenu = null
            };
            dataButton = result;
            r1 = new RibbonMenuItem {
                Header = "Lines",
                ContextMenu = null
            };
            r2 = new RibbonMenuItem {
                Header = "Sticks",
                IsChecked = true,
                ContextMenu = null
            };
            r3 = new RibbonMenuItem {
                Header = "Lines and points",
                ContextMenu = null
            };
            r1.Click += (sender, args) => SetDisplayStyleLines();
            r2.Click += (sender, args) => SetDisplayStyleSticks();
            r3.Click += (sender, args) => SetDisplayStyleLinesAndPoints();
            result.Items.Add(r1);
            result.Items.Add(r2);
            result.Items.Add(r3);
            return dataButton;
        }


        /// <summary>
        /// The three setters differ only in label, viewer call and which item is checked. Exactly
        /// one of the three items ends up checked.
        /// </summary>
        private void SetDisplayStyleSticks() {
            dataButton.Label = "Sticks";
            ms1SpectrumViewer.SelectStyleSticks();
            r1.IsChecked = false;
            r2.IsChecked = true;
            r3.IsChecked = false;
        }

        private void SetDisplayStyleLinesAndPoints() {
            dataButton.Label = "Lines and points";
            ms1SpectrumViewer.SelectStyleLinesAndPoints();
            r1.IsChecked = false;
            r2.IsChecked = false;
            r3.IsChecked = true;
        }

        private void SetDisplayStyleLines() {
            dataButton.Label = "Lines";
            ms1SpectrumViewer.SelectStyleLines();
            r1.IsChecked = true;
            r2.IsChecked = false;
            r3.IsChecked = false;
        }

        /// <summary>
        /// Reads the selected file's layer and indexes its MS1 scan numbers with selectedMs1Index.
        /// Both indices must be valid, so this must not be called while selectedMs1Index is -1.
        /// </summary>
        public void UpdateMsScanNumber() {
            var rfl = HeatMapData.GetRawFileLayer(HeatMapData.selectedFileIndex);
            var scanNumber = rfl.Ms1ScanNumbers[HeatMapData.selectedMs1Index];
            ms1SpectrumNumberTextBox.Text = "" + scanNumber;
        }

        /// <summary>
        /// The two items act like radio buttons: the chosen one sets the label, switches the
        /// chromatogram viewer's mode and checks itself. The button starts as TIC.
        /// </summary>
        private RibbonSplitButton CreateChromatogramDisplayTypeButton() {
            RibbonSplitButton button;
            var result = button = new RibbonSplitButton {
                Width = 80,
                Height = 20,
                Label = "TIC",
                Margin = new Thickness(0d, 1d, 1d, 1d),
                ToolTipTitle = "Annotation",
                ContextMenu = null
            };
            var q1 = new RibbonMenuItem {
                Header = "TIC",
                IsChecked = true,
                ContextMenu = null
            };
            var q2 = new RibbonMenuItem {
                Header = "Mass traces",
                ContextMenu = null
            };
            q1.Click += (sender, args) => {
                button.Label = "TIC";
                DisplayTic();
                q1.IsChecked = true;
                q2.IsChecked = false;
            };
            q2.Click += (sender, args) => {
                button.Label = "Mass traces";
                DisplayMassTraces();
                q1.IsChecked = false;
                q2.IsChecked = true;
            };
            result.Items.Add(q1);
            result.Items.Add(q2);
            return result;
        }

        void DisplayMassTraces() {
            chromatogramViewer.DisplayMassTraces();
        }

        void DisplayTic() {
            chromatogramViewer.DisplayTic();
        }

        /// <summary>
        /// Refreshes only the chromatogram plot; the RT alignment tab has its own refresh button
        /// below.
        /// </summary>
        private RibbonButton CreateChromatogramRefreshButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.refreshButton),
                ToolTipTitle = "Refresh",
                ContextMenu = null
            };
            button.Click += (sender, args) => chromatogramViewer.RefreshPlot();
            return button;
        }

        private RibbonButton CreateRtAlignmentRefreshButton() {
            var button = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.refreshButton),
                ToolTipTitle = "Refresh",
                ContextMenu = null
            };
            button.Click += (sender, args) => rtAlignmentViewer.RefreshPlot();
            return button;
        }

        /// <summary>
        /// The 3D tab has a refresh button and an export button, the latter acting on mouse press.
        /// </summary>
        private object[] Create3DButtons() {
            var refreshButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.refreshButton),
                ToolTipTitle = "Refresh",
                ContextMenu = null
            };
            refreshButton.Click += (sender, args) => threeDViewer.RefreshMe();
            var exportImageButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetPdfBitmap(),
                ToolTipTitle = "Export graphics",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            exportImageButton.Click += (sender, args) => threeDViewer.SaveImage();
            return new object[] {
                refreshButton,
                exportImageButton,
            };
        }


        /// <summary>
        /// Builds the isotope simulation inputs: composition, resolution and charge boxes, followed
        /// by Go, log, show in map, export and properties buttons. The composition box starts at
        /// H13C6O6, the resolution at 300000 and the charge at +1.
        /// </summary>
        private object[] CreateIsotopeSimulationButtons() {
            var elem = new RibbonTextBox {
                Width = 120,
                Height = 22,
                ToolTipTitle = "Composition",
                Text = "H13C6O6"
            };
            var res = new RibbonTextBox {
                Width = 120,
                Height = 22,
                ToolTipTitle = "Resolution",
                Text = "300000"
            };
            var ch = new RibbonTextBox {
                Width = 98,
                Height = 22,
                ToolTipTitle = "Charge",
                Text = "+1"
            };
            var goB = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.goButton),
                ToolTipTitle = "Go",
                ContextMenu = null
            };
            // Go checks each input in turn and stops with a message at the first invalid one. Only
            // when all three pass does it send the molecule, resolution and charge to the isotope
            // viewer.
            goB.Click += (sender, args) => {
                string s = elem.Text;
                if (string.IsNullOrEmpty(s)) {
                    MessageBox.Show("Please specify an elemental composition.");
                    return;
                }
                Molecule mol;
                // Any exception from the Molecule constructor is reported as an invalid
                // composition rather than passed on.
                try {
                    mol = new Molecule(s);
                }
                catch (Exception) {
                    MessageBox.Show(s + " is not a valid composition.");
                    return;
                }
                s = res.Text;
                // An empty resolution falls back to 300000, which is written back into the box as
                // well.
                if (string.IsNullOrEmpty(s)) {
                    res.Text = "300000";
                    s = "300000";
                }
                double rs;
                // double.TryParse uses the current culture, so a decimal resolution must use the
                // local decimal separator.
                if (!double.TryParse(s, out rs)) {
                    MessageBox.Show(s + " is not a valid resolution.");
                    return;
                }
                s = ch.Text;
                if (string.IsNullOrEmpty(s)) {
                    // An empty charge box is reset to +1 and parsed as 1. int.TryParse accepts a
                    // leading sign, so typed values such as +2 or -1 parse to 2 and -1.
                    ch.Text = "+1";
                    s = "1";
                }
                int charge;
                if (!int.TryParse(s, out charge)) {
                    MessageBox.Show(s + " is not a valid charge.");
                    return;
                }
                isotopeViewer.SetData(mol, rs, charge);
            };
            var logB = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.logButton),
                ToolTipTitle = "Log",
                ContextMenu = null
            };
            // Same nullable-bool cast as the MS1 log toggle, here setting the isotope viewer's log
            // scale.
            logB.Click += (sender, args) => { isotopeViewer.Logarithmic = (bool)logB.IsChecked; };
            var showInMapButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.dataTypeDownButton_Image),
                ToolTipTitle = "Show in map",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            // Copies the isotope viewer's m/z zoom to the map; see ShowIsotopeRegionInMap.
            showInMapButton.Click += (sender, args) => ShowIsotopeRegionInMap();
            var exportImageButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetPdfBitmap(),
                ToolTipTitle = "Export graphics",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            exportImageButton.Click += (sender, args) => Utils.Util.ExportGraphics.ExportGraphic(isotopeViewer, null);

            var propertiesButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetToolsBitmap(),
                ToolTipTitle = "Properties",
                ContextMenu = null,
                ClickMode = ClickMode.Press
            };
            propertiesButton.Click += (sender, args) => isotopeViewer.PropertiesButtonClick();
            // Charge box and Go button share one grid so they sit together in the ribbon, like the
            // scan number box on the MS tab.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(98, GridUnitType.Auto) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22, GridUnitType.Auto) });
            Grid.SetColumn(ch, 0);
            Grid.SetColumn(goB, 1);
            g.Children.Add(ch);
            g.Children.Add(goB);
            // Composition and resolution appear as separate items, followed by the charge/Go grid
            // and then the four buttons.
            return new object[] { elem, res, g, logB, showInMapButton, exportImageButton, propertiesButton };
        }

        /// <summary>
        /// Rebuilds the heat map image from the unchanged data after the colour scale changes.
        /// </summary>
        private void UpdateColor() {
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        /// <summary>
        /// Returns the first loaded path whose file name without extension equals rawfilename. For
        /// example, data/run1.raw matches run1. Enumerable.First throws InvalidOperationException
        /// when no path matches.
        /// </summary>
        public string GetRawfilePath(string rawfilename) {
            return allRawFilePaths.First(x => Path.GetFileNameWithoutExtension(x) == rawfilename);
        }

        /// <summary>
        /// Finds the file list row whose Name equals filename. It returns without change if the
        /// name is absent or that row is already selected. Otherwise it stores the index in
        /// HeatMapData and selects the row in the view.
        /// </summary>
        public void SelectFile(string filename) {
            var selectedIndex = -1;
            var model = fileListForm.RawFilesTableView.TableModel;
            for (var i = 0; i < model.RowCount; ++i) {
                var name = (string)model.GetEntry(i, "Name");
                // The comparison is exact and case-sensitive.
                if (name.Equals(filename)) {
                    selectedIndex = i;
                    break;
                }
            }
            if (selectedIndex < 0) {
                return;
            }
            var currentIndex = -1;
            var indices = fileListForm.RawFilesTableView.GetSelectedRows();
            if (indices.Length > 0) {
                currentIndex = indices[0];
            }
            if (currentIndex == selectedIndex) {
                return;
            }
            HeatMapData.selectedFileIndex = selectedIndex;
            fileListForm.RawFilesTableView.SetSetectedViewIndex(selectedIndex);
        }

        /// <summary>
        /// Null or empty input does nothing. Otherwise the method sets the title from the first
        /// file if none is set yet, lets HeatMapData prepare combined data, and queues every path.
        /// It then starts a loader thread and, if a combined folder was returned, a result table
        /// thread, each only when no thread of that kind is alive.
        /// </summary>
        public void LoadRawFiles(IList<string> fileNames) {
            string combinedFolder;
            if (fileNames == null || fileNames.Count == 0) {
                return;
            }
            // Invoke blocks until the UI thread has run the delegate, so the title is updated
            // before loading begins.
            Dispatcher.Invoke(new Action(delegate {
                if (string.IsNullOrEmpty(currentFilename)) {
                    currentFilename = Path.GetFileName(fileNames[0]);
                    mainWindow.SetTitle();                    
                }
            }));
            // The combined folder is computed from the whole batch before any path is queued.
            combinedFolder = HeatMapData.InitCombinedData(fileNames);
            foreach (var fileName in fileNames) {
                loadQueue.Enqueue(fileName);
            }
            if (loadMapThread == null || !loadMapThread.IsAlive) {
                loadMapThread = new Thread(WorkOnLoadQueue);
                loadMapThread.Start();
            }
            if (loadResultThread == null || !loadResultThread.IsAlive) {
                if (!string.IsNullOrEmpty(combinedFolder)) {
                    loadResultThread = new Thread(SetResultTable);
                    loadResultThread.Start(combinedFolder);
                }
            }
        }

        /// <summary>
        /// Thread entry taking the folder as an object, as ParameterizedThreadStart requires;
        /// anything that is not a string is ignored. On a worker thread the load is posted with
        /// BeginInvoke and the thread ends at once. On the UI thread it runs through Invoke.
        /// </summary>
        private void SetResultTable(object obj) {
            var combinedFolder = obj as string;
            if (combinedFolder == null) return;
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => loadCombinedFolder(combinedFolder)));
            }
            else {
                Dispatcher.Invoke(new Action(() => loadCombinedFolder(combinedFolder)));
            }
        }

        /// <summary>
        /// Passes the file's ranges to each viewer's WidenRange. The map gets the union of the MS1
        /// and MS2 m/z ranges together with the run's time span, for example MS1 300 to 1600 and
        /// MS2 100 to 2000 give 100 to 2000. The spectrum viewers get only the MS1 m/z range, and
        /// the chromatogram views get the time span.
        /// </summary>
        private void SetViewerRanges(RawFile rawFile) {
            var mzMin = Math.Min(rawFile.Ms1MassMin, rawFile.Ms2MassMin);
            var mzMax = Math.Max(rawFile.Ms1MassMax, rawFile.Ms2MassMax);
            planeViewer.WidenRange(mzMin, mzMax, rawFile.StartTime, rawFile.EndTime, false);
            ms1SpectrumViewer.WidenRange(rawFile.Ms1MassMin, rawFile.Ms1MassMax, false);
            isotopeViewer.WidenRange(rawFile.Ms1MassMin, rawFile.Ms1MassMax, false);
            chromatogramViewer.WidenRange(rawFile.StartTime, rawFile.EndTime, false);
            rtAlignmentViewer.WidenRange(rawFile.StartTime, rawFile.EndTime, false);
            // The colour scale maximum only grows. With a maximum of 1e6 and a file peaking at
            // 5e5, it stays 1e6.
            colorsForm.ColorScale.Max = Math.Max(
                colorsForm.ColorScale.Max,
                rawFile.MaxIntensity);
            // This method also runs on the loader thread, so the colour form repaint goes through
            // the Dispatcher.
            Dispatcher.Invoke(new Action(() => colorsForm.Invalidate(true)));
        }

        /// <summary>
        /// Runs on loadMapThread. It disables this control with a wait cursor and loads each queued
        /// path that is not yet in allRawFilePaths, collecting repeats for one message. Afterwards
        /// it re-enables the control, attaches the table model on first use, and selects the first
        /// row if none is selected.
        /// </summary>
        private void WorkOnLoadQueue() {
            var notLoadedFiles = new List<String>();

            Cursor c = null;
            Dispatcher.Invoke(new Action(delegate {
                // Keeps a cursor to put back on the main window after loading.
                c = Cursor;
                mainWindow.Cursor = Cursors.Wait;
                IsEnabled = false;
            }));
            while (loadQueue.Count > 0) {
                string path = loadQueue.Dequeue();
                // Duplicates are detected by the exact path string, so the same file given with a
                // different path form is loaded again.
                if (!allRawFilePaths.Contains(path)) {
                    allRawFilePaths.Add(path);
                    // The table is created on the first new path. If CreateRawFileTable returns
                    // null, runs are still added but not listed.
                    if (rawFileTable == null) {
                        rawFileTable = HeatMapData.CreateRawFileTable();
                    }
                    if (rawFileTable != null) {
                        HeatMapData.AddToRawFileList(path, rawFileTable);
                    }
                    var rawFile = HeatMapData.AddRun(path);
                    // Only the first file ever loaded sets viewer ranges here. Later files widen
                    // the ranges when their row is selected in the file list.
                    if (allRawFilePaths.Count() == 1) {
                        SetViewerRanges(rawFile);
                    }
                }
                else {
                    notLoadedFiles.Add(path);
                }
            }
            Dispatcher.Invoke(new Action(delegate {
                IsEnabled = true;
                mainWindow.Cursor = c;
            }));
            // The model is attached only once, and sorting is switched off. The view's row indices
            // are used directly as HeatMapData.selectedFileIndex, both in the selection handler
            // and in SelectFile.
            if (fileListForm.RawFilesTableView.TableModel == null && rawFileTable != null) {
                fileListForm.RawFilesTableView.TableModel = rawFileTable;
                fileListForm.RawFilesTableView.Sortable = false;
            }
            Dispatcher.Invoke(new Action(RepaintRawFileTable));
            // Repeated paths are reported together in one message, one path per line.
            if (notLoadedFiles.Count > 0) {
                var sb = new StringBuilder("The following raw files have already been loaded:");
                foreach (var name in notLoadedFiles) {
                    sb.Append("\r\n" + name);
                }
                MessageBox.Show(sb.ToString());
            }
            // When a table exists but no row is selected, the first row is selected and this
            // control is redrawn on the UI thread.
            if (rawFileTable != null && fileListForm.RawFilesTableView.GetSelectedRows().Length == 0) {
                fileListForm.RawFilesTableView.SetSetectedViewIndex(0);
                Dispatcher.Invoke(new Action(InvalidateVisual));
            }
        }

        public void SetStatusLabel(System.Windows.Forms.ToolStripStatusLabel slabel) {
            heatMap.SetStatusLabel(slabel);
        }

        /// <summary>
        /// Rebuilds the heat map data and the mass strip's data, for example after the data source
        /// changes outside the ribbon handlers.
        /// </summary>
        public void InvalidateHeatmapData() {
            heatMap.InvalidateData(true);
            heatMap.Invalidate();
            massInfoStrip.GetView().InvalidateData();
            massInfoStrip.Invalidate();
        }

        /// <summary>
        /// Sets the heat map window to the exact m/z range with 5% time padding on each side, then
        /// zooms the plane viewer with 30% padding on both axes. For m/z 500 to 510 and time 20 to
        /// 30, the window is 500 to 510 by 19.5 to 30.5 and the zoom is 497 to 513 by 17 to 33.
        /// </summary>
        public void SetWindow(double mzmin, double mzmax, double tmin, double tmax) {
            var trange = tmax - tmin;
            var mzrange = mzmax - mzmin;
            heatMap.DefineWindow(
                mzmin, mzmax,
                tmin - 0.05 * trange, tmax + 0.05 * trange);
            planeViewer.SetHorizontalZoom(mzmin - mzrange * (0.3), mzmax + mzrange * (0.3));
            planeViewer.SetVerticalZoom(tmin - trange * (0.3), tmax + trange * (0.3));
        }

        /// <summary>
        /// Index 1 is the MS/MS tab, matching SelectSpecTabControl; the tab's SelectionChanged also
        /// swaps the ribbon buttons.
        /// </summary>
        public void EnsureMs2TabVisible() {
            LowerLeftSide.SelectedIndex = 1;
        }

        /// <summary>
        /// Uses only the first key that is not null or empty. Its list's first entry becomes the
        /// selected MS1 index, or -1 if the list is empty. The MS1 views then refresh and the file
        /// of that name is selected. Later keys are ignored, and a null dictionary does nothing.
        /// </summary>
        public void SelectMs1(Dictionary<string, List<int>> toSelect) {
            if (toSelect != null) {
                foreach (var name in toSelect.Keys) {
                    if (!string.IsNullOrEmpty(name)) {
                        if (toSelect[name].Count > 0) {
                            HeatMapData.selectedMs1Index = toSelect[name][0];
                        }
                        else {
                            HeatMapData.selectedMs1Index = -1;
                        }
                        Ms1SelectionChanged();
                        SelectFile(name);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Focuses and repaints the file list view; called on the UI thread after loading.
        /// </summary>
        private void RepaintRawFileTable() {
            fileListForm.RawFilesTableView.Select();
            fileListForm.RawFilesTableView.Invalidate();
        }

        /// <summary>
        /// Reads a tab-separated file whose header needs a Mass or Mass0 column and a Time or Time0
        /// column, matched in any case; if a name appears twice, the last column wins. Each later
        /// line adds one point. Any read or parse failure aborts with a message and adds nothing.
        /// Points reach the heat map only if at least one row was read.
        /// </summary>
        private void AddPointList(string name) {
            var sr = new StreamReader(name);
            var line = sr.ReadLine();
            if (string.IsNullOrEmpty(line)) {
                sr.Close();
                return;
            }
            var splitted = line.Split('\t');
            var masscol = -1;
            var timecol = -1;
            for (var i = 0; i < splitted.Length; ++i) {
                var s = splitted[i].ToLower();
                if (s.Equals("mass") || s.Equals("mass0")) {
                    masscol = i;
                }
                if (s.Equals("time") || s.Equals("time0")) {
                    timecol = i;
                }
            }
            if (masscol == -1) {
                sr.Close();
                MessageBox.Show("No column called 'Mass' found.");
                return;
            }
            if (timecol == -1) {
                sr.Close();
                MessageBox.Show("No column called 'Time' found.");
                return;
            }
            var masses = new List<double>();
            var times = new List<double>();
            try {
                while ((line = sr.ReadLine()) != null) {
                    var sp = line.Split('\t');
                    // double.Parse uses the current culture. A line with too few fields throws
                    // IndexOutOfRangeException, which the catch below also handles.
                    var mass = double.Parse(sp[masscol]);
                    masses.Add(mass);
                    var time = double.Parse(sp[timecol]);
                    times.Add(time);
                }
            }
            catch (Exception) {
                sr.Close();
                MessageBox.Show("The file " + name + " could not be read.");
                return;
            }
            if (masses.Count > 0) {
                heatMap.AddPoints(masses, times);
            }
            sr.Close();
        }

        /// <summary>
        /// Pushes the realtime simulation state into the heat map. The time strip always repaints,
        /// but the map repaints only when peaks are given and its values need no recalculation.
        /// </summary>
        public void RealtimeRepaint(double realTime, RealTimePeak[] realTimePeaks, int realTimeColoring, List<Candidate> candidates, List<Candidate> sequenced) {
            heatMap.RealTime = realTime;
            heatMap.RealTimePeaks = realTimePeaks;
            heatMap.RealTimeColoring = realTimeColoring;
            heatMap.SetRealTimeSequencing(sequenced);
            heatMap.SetRealTimeCandidates(candidates);
            timeInfoStrip.Invalidate();
            if (realTimePeaks != null && !heatMap.ValuesNeedRecalc()) {
                heatMap.Invalidate();
            }
        }

        /// <summary>
        /// Refreshes the views that depend on the selected MS1 scan: the time strip and both
        /// spectrum viewers. Each is skipped while still null.
        /// </summary>
        private void Ms1SelectionChanged() {
            if (timeInfoStrip != null) { timeInfoStrip.Invalidate(); }
            if (ms1SpectrumViewer != null) {
                ms1SpectrumViewer.InvalidateData();
                ms1SpectrumViewer.Invalidate(true);
            }
            if (isotopeViewer !=null) {
                isotopeViewer.InvalidateData();
                isotopeViewer.Invalidate(true);
            }
        }

        /// <summary>
        /// Refreshes the MS/MS viewer through the callback from the workflow model and rebuilds the
        /// heat map image, which also depends on the MS/MS selection.
        /// </summary>
        public void Ms2SelectionChanged() {
            if (Ms2SpectrumViewer != null) {
                invalidateMs2Data();
                Ms2SpectrumViewer.InvalidateVisual();
            }
            if (heatMap != null) {
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            }
        }

        /// <summary>
        /// Only a changed index triggers a refresh, so selecting the index already selected just
        /// writes the same value back. When traces are shown, the heat map repaints as well.
        /// </summary>
        public void SelectMs1(int index) {
            var ms1Changed = index != HeatMapData.selectedMs1Index;
            HeatMapData.selectedMs1Index = index;
            if (ms1Changed) {
                Ms1SelectionChanged();
                if (ShowTraces) {
                    heatMap.Invalidate();
                }
            }
        }

        /// <summary>
        /// Handler for both the MS1 and the isotope viewer: their m/z zoom becomes the map's
        /// horizontal zoom.
        /// </summary>
        private void UpdateZoomFromMs1(object source, double min, double max) {
            planeViewer.SetHorizontalZoom(min, max);
        }

        /// <summary>
        /// Handler for both the chromatogram and the RT alignment viewer: their time zoom becomes
        /// the map's vertical zoom.
        /// </summary>
        private void UpdateZoomFromChromatogram(object source, double min, double max) {
            planeViewer.SetVerticalZoom(min, max);
        }

        /// <summary>
        /// Reads the viewer's current x range before invalidating it and resets MaxIntensity to
        /// NaN, the value InitializeViewerControl starts with. It then refills from HeatMapData
        /// within that range, only if HeatMapData is set.
        /// </summary>
        internal void ProvideMs1Data() {
            var xMin = ms1SpectrumViewer.GetMinX();
            var xMax = ms1SpectrumViewer.GetMaxX();
            ms1SpectrumViewer.InvalidateData();
            ms1SpectrumViewer.MaxIntensity = double.NaN;
            if (HeatMapData != null) {
                ms1SpectrumViewer.ProvideMs1Data(HeatMapData, xMin, xMax);
            }
        }

        /// <summary>
        /// Works like ProvideMs1Data for the chromatogram, with the x range narrowed to float and
        /// no null check on HeatMapData.
        /// </summary>
        internal void ProvideChromatogramData() {
            var xMin = (float)chromatogramViewer.GetMinX();
            var xMax = (float)chromatogramViewer.GetMaxX();
            chromatogramViewer.InvalidateData();
            chromatogramViewer.MaxIntensity = double.NaN;
            chromatogramViewer.ProvideChromatogramData(HeatMapData, xMin, xMax);
        }

        /// <summary>
        /// Same steps for the RT alignment viewer, which is also filled through
        /// ProvideChromatogramData.
        /// </summary>
        internal void ProvideRtAlignData() {
            var xMin = (float)rtAlignmentViewer.GetMinX();
            var xMax = (float)rtAlignmentViewer.GetMaxX();
            rtAlignmentViewer.InvalidateData();
            rtAlignmentViewer.MaxIntensity = double.NaN;
            rtAlignmentViewer.ProvideChromatogramData(HeatMapData, xMin, xMax);
        }

        /// <summary>
        /// Keeps the MS1 and isotope viewers on the map's m/z range.
        /// </summary>
        private void UpdateZoomHorizontal(object source, double min, double max) {
            ms1SpectrumViewer.SetZoom(min, max);
            isotopeViewer.SetZoom(min, max);
        }

        /// <summary>
        /// Keeps the chromatogram and RT alignment viewers on the map's time range.
        /// </summary>
        private void UpdateZoomVertical(object source, double min, double max) {
            chromatogramViewer.SetZoom(min, max);
            rtAlignmentViewer.SetZoom(min, max);
        }

        RibbonTextBox ms1SpectrumNumberTextBox;

        /// <summary>
        /// Converts the typed scan number to an MS1 index with ArrayUtils.FloorIndex over the
        /// selected run's scan numbers. Any negative index it returns is replaced with 0. Nothing
        /// happens when no run layer is found.
        /// </summary>
        internal void SelectMs1FromInput() {
            var scanNumber = GetScanNumberFromControl();
            var run = HeatMapData.GetRawFileLayer(HeatMapData.selectedFileIndex);
            if (run == null) return;
            var index = ArrayUtils.FloorIndex(run.Ms1ScanNumbers, scanNumber);
            if (index < 0) index = 0;
            SelectMs1(index);
        }

        /// <summary>
        /// Returns -1 for an empty or unparsable entry, otherwise the parsed number.
        /// </summary>
        public int GetScanNumberFromControl() {
            if (string.IsNullOrEmpty(ms1SpectrumNumberTextBox.Text)) {
                return -1;
            }
            int index;
            return int.TryParse(ms1SpectrumNumberTextBox.Text, out index) ? index : -1;
        }

        /// <summary>
        /// Copies the isotope viewer's m/z zoom to the map's horizontal axis and leaves the time
        /// axis unchanged.
        /// </summary>
        public void ShowIsotopeRegionInMap() {
            double min, max;
            isotopeViewer.GetZoom(out min, out max);
            planeViewer.SetHorizontalZoom(min, max);
            planeViewer.Invalidate();
        }

        /// <summary>
        /// Needs a selected scan. It copies the spectrum's m/z zoom to the map and centres the time
        /// axis on that scan's retention time plus or minus 1.4; a retention time of 30 gives 28.6
        /// to 31.4. The m/z zoom is applied before the run lookup, so it still takes effect if no
        /// run is found.
        /// </summary>
        public void ShowMs1RegionInMap() {
            if (HeatMapData.selectedMs1Index < 0) {
                return;
            }
            double min, max;
            ms1SpectrumViewer.GetZoom(out min, out max);
            planeViewer.SetHorizontalZoom(min, max);
            var run = HeatMapData.GetRawFileLayer(HeatMapData.selectedFileIndex);
            if (run == null) {
                return;
            }
            var rt = run.Ms1Rt[HeatMapData.selectedMs1Index];
            planeViewer.SetVerticalZoom(rt - 1.4, rt + 1.4);
            planeViewer.Invalidate();
        }

        /// <summary>
        /// Item1 indexes the run's MS/MS arrays; Item2 is not used. The map shows plus or minus 6
        /// around the MS/MS m/z and plus or minus 1.4 around its time, so m/z 600 at time 12 gives
        /// 594 to 606 by 10.6 to 13.4. A selected file without a layer would fail here, since run
        /// is not checked.
        /// </summary>
        public void ShowMs2RegionInMap(Tuple<int, byte> x) {
            var run = HeatMapData.GetRawFileLayer(HeatMapData.selectedFileIndex);
            var mz = run.Ms2Mz[x.Item1];
            var mzMin = mz - 6;
            var mzMax = mz + 6;
            planeViewer.SetHorizontalZoom(mzMin, mzMax);
            var rt = run.Ms2Rt[x.Item1];
            planeViewer.SetVerticalZoom(rt - 1.4, rt + 1.4);
            planeViewer.Invalidate();
        }

        /// <summary>
        /// Writes the map size text as Size=[width,height]. Calls made before FillMapRibbonGroup
        /// has created the button are ignored.
        /// </summary>
        public void SetSize(int width, int height) {
            if (mapSizeButton != null) {
                mapSizeButton.Label = "Size=[" + width + "," + height + "]";
            }
        }
            
        /// <summary>
        /// Builds the map ribbon group: data, peak and colour selectors, MS/MS and point overlay
        /// buttons, navigation, window buttons, size label, mouse mode, export and colour buttons,
        /// followed by toggles and menus. Most handlers change one HeatMapData or viewer setting
        /// and then invalidate the heat map so it redraws.
        /// </summary>
        private void FillMapRibbonGroup(ItemsControl rg, IWorkflowModel wmodel) {
            rg.Items.Add(CreateDataButton());
            rg.Items.Add(CreateShowPeaksButton());
            rg.Items.Add(CreateColorPeaksButton());
            var msmsButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.msmsButton_Image),
                ToolTipTitle = "MS/MS",
                IsEnabled = false,
                ContextMenu = null
            };
            // The MS/MS button is created disabled.
            msmsButton.Click += MsmsButtonClick;
            rg.Items.Add(msmsButton);
            var x2Button = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.showOnlySelectedMs2Button_Image),
                ToolTipTitle = "Show only selected MS/MS",
                IsChecked = true,
                ContextMenu = null
            };
            // Updates HeatMapData's setting and rebuilds the image. The toggle starts checked.
            x2Button.Click += (sender, args) => {
                HeatMapData.ShowOnlySelectedMsms = (bool)x2Button.IsChecked;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            rg.Items.Add(x2Button);

            var overlayPointsButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.loadPointsButton),
                ToolTipTitle = "Overlay points",
                ContextMenu = null
            };
            // Only tab-separated .txt files are offered. Cancelling the dialog adds nothing.
            overlayPointsButton.Click += (sender, args) => {
                var openDlg = new OpenFileDialog {
                    Multiselect = false,
                    Filter = "Tab Separated Files (*.txt)|*.txt"
                };
                if ((bool)openDlg.ShowDialog()) {
                    AddPointList(openDlg.FileName);
                }
            };
            rg.Items.Add(overlayPointsButton);
            // A narrow, tall control group that works as a visual divider between button clusters.
            rg.Items.Add(new RibbonControlGroup { Height = 55, Width = 5, Margin = new Thickness(5), MinHeight = 55, MaxWidth = 1, ContextMenu = null });
            var zoomOutButtonHorizontal = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomOutHorizontalButton),
                ToolTipTitle = "Zoom out horizontally",
                ContextMenu = null
            };
            zoomOutButtonHorizontal.Click += (sender, args) => planeViewer.ZoomOutHorizontal();
            rg.Items.Add(zoomOutButtonHorizontal);
            var moveLeftButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveLeftButton),
                ToolTipTitle = "Move left",
                ContextMenu = null
            };
            moveLeftButton.Click += (sender, args) => planeViewer.MoveLeft();
            rg.Items.Add(moveLeftButton);
            var zoomInButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomInButton),
                ToolTipTitle = "Zoom in",
                ContextMenu = null
            };
            zoomInButton.Click += (sender, args) => planeViewer.ZoomIn();
            rg.Items.Add(zoomInButton);
            var moveUpButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveUpButton),
                ToolTipTitle = "Move up",
                ContextMenu = null
            };
            moveUpButton.Click += (sender, args) => planeViewer.MoveUp();
            rg.Items.Add(moveUpButton);
            var fullRangesButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.fullRangesButton),
                ToolTipTitle = "Full ranges",
                ContextMenu = null
            };
            fullRangesButton.Click += (sender, args) => planeViewer.FullRanges();
            rg.Items.Add(fullRangesButton);
            var moveDownButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveDownButton),
                ToolTipTitle = "Move down",
                ContextMenu = null
            };
            moveDownButton.Click += (sender, args) => planeViewer.MoveDown();
            rg.Items.Add(moveDownButton);
            var zoomOutButtonVertical = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomOutVerticalButton),
                ToolTipTitle = "Zoom out vertically",
                ContextMenu = null
            };
            zoomOutButtonVertical.Click += (sender, args) => planeViewer.ZoomOutVertical();
            rg.Items.Add(zoomOutButtonVertical);
            var moveRightButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.moveRightButton),
                ToolTipTitle = "Move right",
                ContextMenu = null
            };
            moveRightButton.Click += (sender, args) => planeViewer.MoveRight();
            rg.Items.Add(moveRightButton);
            var zoomOutButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoomOutButton),
                ToolTipTitle = "Zoom out",
                ContextMenu = null
            };
            zoomOutButton.Click += (sender, args) => planeViewer.ZoomOut();
            rg.Items.Add(zoomOutButton);
            rg.Items.Add(new RibbonControlGroup { Height = 55, Width = 5, Margin = new Thickness(5), MinHeight = 55, MaxWidth = 1 });
            // The four window buttons are stacked in one control group, each forwarding to the
            // plane viewer.
            var stack = new RibbonControlGroup();
            var defineWindowButton = new RibbonButton {
                Width = 22,
                Height = 20,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.windowButton),
                ToolTipTitle = "Define window",
                ContextMenu = null
            };
            defineWindowButton.Click += (sender, args) => planeViewer.DefineWindow();
            stack.Items.Add(defineWindowButton);
            var zoomToDefinedWindowButton = new RibbonButton {
                Width = 22,
                Height = 20,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.windowButton),
                ToolTipTitle = "Zoom to window",
                ContextMenu = null
            };
            zoomToDefinedWindowButton.Click += (sender, args) => planeViewer.ZoomToWindow();
            stack.Items.Add(zoomToDefinedWindowButton);
            var setWindowToZoomButton = new RibbonButton {
                Width = 22,
                Height = 20,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.windowButton),
                ToolTipTitle = "Set window to current zoom",
                ContextMenu = null
            };
            setWindowToZoomButton.Click += (sender, args) => planeViewer.SetWindowToZoom();
            stack.Items.Add(setWindowToZoomButton);
            var deleteWindowButton = new RibbonButton {
                Width = 22,
                Height = 20,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.windowButton),
                ToolTipTitle = "Delete window",
                ContextMenu = null
            };
            deleteWindowButton.Click += (sender, args) => planeViewer.DeleteWindow();
            stack.Items.Add(deleteWindowButton);
            rg.Items.Add(stack);
            // Label-only button that shows the map size set by SetSize; it has no click handler.
            mapSizeButton = new RibbonButton {
                Width = 90,
                Height = 22,
                Label = "",
                Background = DorleRaMainWindow.unselectedBrush,
                ContextMenu = null
            };
            rg.Items.Add(mapSizeButton);
            // Four auto-sized columns hold the mouse mode button, a hidden spacer, the export
            // button and the colour scale button side by side.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Auto) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Auto) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Auto) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Auto) });
            var button = new RibbonSplitButton {
                Width = 40,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoom),
                ToolTipTitle = "Mode",
                ContextMenu = null
            };
            // Each mode item checks itself, unchecks the other three, copies its icon to the split
            // button and switches the plane viewer's mouse mode. Zoom is checked at the start.
            var m1 = new RibbonMenuItem {
                ImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoom),
                Header = "Zoom",
                IsChecked = true,
                ContextMenu = null
            };
            var m2 = new RibbonMenuItem {
                ImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.move),
                Header = "Move",
                ContextMenu = null
            };
            var m3 = new RibbonMenuItem {
                ImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.select),
                Header = "Select",
                ContextMenu = null
            };
            var m4 = new RibbonMenuItem {
                ImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.defineWindow),
                Header = "Define window",
                ContextMenu = null
            };
            m1.Click += (sender, args) => {
                button.SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.zoom);
                m1.IsChecked = true;
                m2.IsChecked = false;
                m3.IsChecked = false;
                m4.IsChecked = false;
                planeViewer.ZoomToolStripMenu();
            };
            m2.Click += (sender, args) => {
                button.SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.move);
                m1.IsChecked = false;
                m2.IsChecked = true;
                m3.IsChecked = false;
                m4.IsChecked = false;
                planeViewer.MoveToolStripMenu();
            };
            m3.Click += (sender, args) => {
                button.SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.select);
                m1.IsChecked = false;
                m2.IsChecked = false;
                m3.IsChecked = true;
                m4.IsChecked = false;
                planeViewer.SelectToolStripMenu();
            };
            m4.Click += (sender, args) => {
                button.SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.defineWindow);
                m1.IsChecked = false;
                m2.IsChecked = false;
                m3.IsChecked = false;
                m4.IsChecked = true;
                planeViewer.DefineWindowToolStripMenu();
            };
            button.Items.Add(m1);
            button.Items.Add(m2);
            button.Items.Add(m3);
            button.Items.Add(m4);
            Grid.SetColumn(button, 0);
            g.Children.Add(button);
            var sep = new RibbonSeparator {
                Width = 6,
                Height = 10,
                Visibility = Visibility.Hidden,
                ContextMenu = null
            };
            Grid.SetColumn(sep, 1);
            g.Children.Add(sep);
            var exportButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.pdf_icon_small),
                ToolTipTitle = "Export graphics",
                ContextMenu = null
            };
            exportButton.Click += (sender, args) => planeViewer.SaveAs();
            Grid.SetColumn(exportButton, 2);
            g.Children.Add(exportButton);
            var colorsButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.colorsButton),
                ToolTipTitle = "Color scale",
                ContextMenu = null
            };
            // Restores the colour form from minimised, hides it, brings it to the front, focuses
            // it and shows it, so repeated clicks reuse the same form.
            colorsButton.Click += (sender, args) => {
                colorsForm.Visible = false;
                if (colorsForm.WindowState == System.Windows.Forms.FormWindowState.Minimized) {
                    colorsForm.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }
                colorsForm.BringToFront();
                colorsForm.Focus();
                colorsForm.Show();
            };
            Grid.SetColumn(colorsButton, 3);
            g.Children.Add(colorsButton);
            rg.Items.Add(g);
            logButton1 = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.logButton),
                ToolTipTitle = "Logarithmic intensities",
                IsChecked = true,
                ContextMenu = null
            };
            // Toggles logarithmic intensities on the shared colour scale and repaints the colour
            // form. The toggle starts checked.
            logButton1.Click += (sender, args) => {
                ColorScale.IsLogarithmic = (bool)logButton1.IsChecked;
                colorsForm.BringToFront();
                colorsForm.Invalidate(true);
            };
            rg.Items.Add(logButton1);
            recalTimesButton1 = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.recalibratedTimesButton),
                ToolTipTitle = "Recalibrated times",
                ContextMenu = null
            };
            // Invalidates the data as well as the image, so the map is rebuilt with or without
            // recalibrated times.
            recalTimesButton1.Click += (sender, args) => {
                RecalTimes = (bool)recalTimesButton1.IsChecked;
                heatMap.InvalidateData(true);
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            rg.Items.Add(recalTimesButton1);
            recalMassesButton = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.recalibratedMassesButton),
                ToolTipTitle = "Recalibrated masses",
                ContextMenu = null
            };
            // Same sequence as the recalibrated times toggle, applied to masses.
            recalMassesButton.Click += (sender, args) => {
                RecalMasses = (bool)recalMassesButton.IsChecked;
                heatMap.InvalidateData(true);
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            rg.Items.Add(recalMassesButton);
            showTracesButton = new RibbonToggleButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.showTracesButton),
                ToolTipTitle = "Show traces",
                ContextMenu = null
            };
            // ShowTraces reads this button's checked state directly, so the handler only needs to
            // redraw.
            showTracesButton.Click += (sender, args) => {
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            rg.Items.Add(showTracesButton);
            clearTracesButton1 = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.clearTracesButton),
                ToolTipTitle = "Clear traces",
                ContextMenu = null
            };
            // Clears trace masses and their colours together so the two lists stay the same
            // length. It then redraws the map and mass strip.
            clearTracesButton1.Click += (sender, args) => {
                HeatMapData.MassTraces.Clear();
                HeatMapData.MassTraceColors.Clear();
                heatMap.InvalidateImage();
                heatMap.Invalidate();
                massInfoStrip.Invalidate(true);
                MassTracesChanged();
            };
            rg.Items.Add(clearTracesButton1);
            var massInfoButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.massInfoButton_Image),
                ToolTipTitle = "Mass info",
                ContextMenu = null
            };
            // The mass list column is shown or hidden only when the dialog returns true and
            // reports a change. The mass strip's data is rebuilt in that case.
            massInfoButton.Click += delegate {
                var window = new MassInfoWindow(massInfoData, wmodel);
                if ((bool)window.ShowDialog() && window.Changed) {
                    massInfoStrip.GetView().InvalidateData();
                    massInfoStrip.Invalidate(true);
                    if (massInfoData.ShowAnything) {
                        ShowMassLists();
                    }
                    else {
                        HideMassLists();
                    }
                }
            };
            rg.Items.Add(massInfoButton);
            var filesButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.filesButton),
                ContextMenu = null,
                ToolTipTitle = "File list"
            };
            // Shows the file list form; hiding is left to the form itself.
            filesButton.Click += (sender, args) => { fileListForm.Visible = true; };
            rg.Items.Add(filesButton);
            var polarityButton = new RibbonSplitButton {
                Height = 22,
                SmallImageSource = WpfUtils.GetPlusBitmap(),
                ToolTipTitle = "Polarity"
            };
            var plusMenuItem = new RibbonMenuItem {
                Header = "Positive",
                ImageSource = WpfUtils.GetPlusBitmap(),
                IsChecked = true
            };
            var minusMenuItem = new RibbonMenuItem {
                Header = "Negative",
                ImageSource = WpfUtils.GetMinusBitmap()
            };
            // Acts only on an actual change of polarity. It invalidates heat map data and the mass
            // strip; GetMassesSmallMolecules also reads the polarity through HeatMapData.Positive.
            plusMenuItem.Click += (sender, args) => {
                if (!HeatMapData.Positive) {
                    polarityButton.SmallImageSource = WpfUtils.GetPlusBitmap();
                    HeatMapData.Positive = true;
                    plusMenuItem.IsChecked = true;
                    minusMenuItem.IsChecked = false;
                    heatMap.InvalidateData(true);
                    heatMap.InvalidateImage();
                    heatMap.Invalidate();
                    massInfoStrip.GetView().InvalidateData();
                    massInfoStrip.Invalidate();
                }
            };
            minusMenuItem.Click += (sender, args) => {
                if (HeatMapData.Positive) {
                    polarityButton.SmallImageSource = WpfUtils.GetMinusBitmap();
                    HeatMapData.Positive = false;
                    plusMenuItem.IsChecked = false;
                    minusMenuItem.IsChecked = true;
                    heatMap.InvalidateData(true);
                    heatMap.InvalidateImage();
                    heatMap.Invalidate(); 
                    massInfoStrip.GetView().InvalidateData();
                    massInfoStrip.Invalidate();
                }
            };
            polarityButton.Items.Add(plusMenuItem);
            polarityButton.Items.Add(minusMenuItem);
            rg.Items.Add(polarityButton);
            var specTypeButton = new RibbonSplitButton {
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.profileButton),
                ToolTipTitle = "Type of MS1 spectra"
            };
            var profileMenuItem = new RibbonMenuItem {
                Header = "Profile",
                ImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.profileButton),
                IsChecked = true
            };
            var centroidMenuItem = new RibbonMenuItem {
                Header = "Centroid",
                ImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.centroidButton)
            };
            // Acts only on an actual switch. It rebuilds the map and both spectrum viewers and
            // sets the MS1 display style to match: sticks for centroids, lines for profile.
            profileMenuItem.Click += (sender, args) => {
                if (ReadCentroids) {
                    specTypeButton.SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.profileButton);
                    ReadCentroids = false;
                    profileMenuItem.IsChecked = true;
                    centroidMenuItem.IsChecked = false;
                    heatMap.InvalidateData(true);
                    heatMap.InvalidateImage();
                    heatMap.Invalidate();
                    ms1SpectrumViewer.InvalidateData();
                    ms1SpectrumViewer.Invalidate(true);
                    SetDisplayStyle(ReadCentroids);
                    isotopeViewer.InvalidateData();
                    isotopeViewer.Invalidate(true);
                }
            };
            centroidMenuItem.Click += (sender, args) => {
                if (!ReadCentroids) {
                    specTypeButton.SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.centroidButton);
                    ReadCentroids = true;
                    profileMenuItem.IsChecked = false;
                    centroidMenuItem.IsChecked = true;
                    heatMap.InvalidateData(true);
                    heatMap.InvalidateImage();
                    heatMap.Invalidate();
                    ms1SpectrumViewer.InvalidateData();
                    ms1SpectrumViewer.Invalidate(true);
                    SetDisplayStyle(ReadCentroids);
                    isotopeViewer.InvalidateData();
                    isotopeViewer.Invalidate(true);
                }
            };
            specTypeButton.Items.Add(profileMenuItem);
            specTypeButton.Items.Add(centroidMenuItem);
            rg.Items.Add(specTypeButton);
            rg.Items.Add(CreateLineWidthButton());
            var realtimeButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.LoadBitmap(ObdaLio.Properties.Resources.realtimeButton),
                ToolTipTitle = "Realtime simulation",
                ContextMenu = null,
            };
            // Free builds hide the realtime simulation button along with the tabs hidden in the
            // constructor.
            if (Utils.BuildType.versionType == Utils.VersionType.Free) {
                realtimeButton.Visibility = Visibility.Hidden;
            }
            // Reuses the simulation form until it is disposed. The form is restored if minimised,
            // hidden, then shown, brought to the front and focused.
            realtimeButton.Click += (sender, args) => {
                if (simulationForm == null || simulationForm.IsDisposed) {
                    simulationForm = new RealtimeSimulationForm(this);
                }
                if (simulationForm.WindowState == System.Windows.Forms.FormWindowState.Minimized) {
                    simulationForm.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }
                simulationForm.Visible = false;
                simulationForm.Show();
                simulationForm.BringToFront();
                simulationForm.Focus();
            };
            rg.Items.Add(realtimeButton);
            var propertiesButton = new RibbonButton {
                Width = 22,
                Height = 22,
                SmallImageSource = WpfUtils.GetToolsBitmap(),
                ToolTipTitle = "Properties",
                ContextMenu = null
            };
            propertiesButton.Click += (sender, args) => planeViewer.Configure();
            rg.Items.Add(propertiesButton);
        }

        /// <summary>
        /// The three items act like radio buttons, setting the visible data type in HeatMapData.
        /// FullInvalidate is used here instead of separate data and image invalidation calls.
        /// </summary>
        private RibbonSplitButton CreateDataButton() {
            RibbonSplitButton button;
            var result = button = new RibbonSplitButton {
                Width = 113,
                Height = 20,
                Label = "MS",
                Margin = new Thickness(0d, 1d, 1d, 1d),
                ToolTipTitle = "Data",
                ContextMenu = null
            };
            var q1 = new RibbonMenuItem {
                Header = "MS",
                IsChecked = true,
                ContextMenu = null
            };
            var q2 = new RibbonMenuItem {
                Header = "SIM",
                ContextMenu = null
            };
            var q3 = new RibbonMenuItem {
                Header = "MS/MS",
                ContextMenu = null
            };
            q1.Click += (sender, args) => {
                button.Label = "MS";
                HeatMapData.VisibleData = VisibleData.Ms;
                heatMap.FullInvalidate();
                q1.IsChecked = true;
                q2.IsChecked = false;
                q3.IsChecked = false;
            };
            q2.Click += (sender, args) => {
                button.Label = "SIM";
                HeatMapData.VisibleData = VisibleData.Sim;
                heatMap.FullInvalidate();
                q1.IsChecked = false;
                q2.IsChecked = true;
                q3.IsChecked = false;
            };
            q3.Click += (sender, args) => {
                button.Label = "MS/MS";
                HeatMapData.VisibleData = VisibleData.Msms;
                heatMap.FullInvalidate();
                q1.IsChecked = false;
                q2.IsChecked = false;
                q3.IsChecked = true;
            };
            result.Items.Add(q1);
            result.Items.Add(q2);
            result.Items.Add(q3);
            return result;
        }

        /// <summary>
        /// The five items set HeatMapData.ShowPeakMode. Only the image is rebuilt, since the peak
        /// overlay does not change the heat map data.
        /// </summary>
        private RibbonSplitButton CreateShowPeaksButton() {
            RibbonSplitButton button;
            var result = button = new RibbonSplitButton {
                Width = 113,
                Height = 20,
                Label = "No peaks",
                Margin = new Thickness(0d, 1d, 1d, 1d),
                ToolTipTitle = "Which peaks to show",
                ContextMenu = null
            };
            var n1 = new RibbonMenuItem {
                Header = "No peaks",
                IsChecked = true,
                ContextMenu = null
            };
            var n2 = new RibbonMenuItem {
                Header = "Multiplets",
                ContextMenu = null
            };
            var n3 = new RibbonMenuItem {
                Header = "Isotope patterns",
                ContextMenu = null
            };
            var n4 = new RibbonMenuItem {
                Header = "Charge pairs",
                ContextMenu = null
            };
            var n5 = new RibbonMenuItem {
                Header = "All",
                ContextMenu = null
            };
            n1.Click += (sender, args) => {
                button.Label = "No peaks";
                n1.IsChecked = true;
                n2.IsChecked = false;
                n3.IsChecked = false;
                n4.IsChecked = false;
                n5.IsChecked = false;
                HeatMapData.ShowPeakMode = ShowPeakMode.None;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            n2.Click += (sender, args) => {
                button.Label = "Multiplets";
                n1.IsChecked = false;
                n2.IsChecked = true;
                n3.IsChecked = false;
                n4.IsChecked = false;
                n5.IsChecked = false;
                HeatMapData.ShowPeakMode = ShowPeakMode.Multiplet;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            n3.Click += (sender, args) => {
                button.Label = "Isotope patterns";
                n1.IsChecked = false;
                n2.IsChecked = false;
                n3.IsChecked = true;
                n4.IsChecked = false;
                n5.IsChecked = false;
                HeatMapData.ShowPeakMode = ShowPeakMode.Isotope;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            n4.Click += (sender, args) => {
                button.Label = "Charge pairs";
                n1.IsChecked = false;
                n2.IsChecked = false;
                n3.IsChecked = false;
                n4.IsChecked = true;
                n5.IsChecked = false;
                HeatMapData.ShowPeakMode = ShowPeakMode.ChargePair;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            n5.Click += (sender, args) => {
                button.Label = "All";
                n1.IsChecked = false;
                n2.IsChecked = false;
                n3.IsChecked = false;
                n4.IsChecked = false;
                n5.IsChecked = true;
                HeatMapData.ShowPeakMode = ShowPeakMode.All;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            result.Items.Add(n1);
            result.Items.Add(n2);
            result.Items.Add(n3);
            result.Items.Add(n4);
            result.Items.Add(n5);
            return result;
        }

        /// <summary>
        /// The six items set HeatMapData.PeakColorMode and rebuild only the image. Multiplet is
        /// checked at the start.
        /// </summary>
        private RibbonSplitButton CreateColorPeaksButton() {
            RibbonSplitButton button;
            var result = button = new RibbonSplitButton {
                Width = 113,
                Height = 20,
                Label = "Multiplet",
                Margin = new Thickness(0d, 1d, 1d, 1d),
                ToolTipTitle = "Peaks are colored by",
                ContextMenu = null
            };
            var q1 = new RibbonMenuItem {
                Header = "Multiplet",
                IsChecked = true,
                ContextMenu = null
            };
            var q2 = new RibbonMenuItem {
                Header = "Isotope pattern",
                ContextMenu = null
            };
            var q3 = new RibbonMenuItem {
                Header = "Charge",
                ContextMenu = null
            };
            var q4 = new RibbonMenuItem {
                Header = "Charge pair",
                ContextMenu = null
            };
            var q5 = new RibbonMenuItem {
                Header = "AIF parent",
                ContextMenu = null
            };
            var q6 = new RibbonMenuItem {
                Header = "Peak",
                ContextMenu = null
            };
            q1.Click += (sender, args) => {
                button.Label = "Multiplet";
                q1.IsChecked = true;
                q2.IsChecked = false;
                q3.IsChecked = false;
                q4.IsChecked = false;
                q5.IsChecked = false;
                q6.IsChecked = false;
                HeatMapData.PeakColorMode = PeakColorMode.ByMultiplet;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            q2.Click += (sender, args) => {
                button.Label = "Isotope pattern";
                q1.IsChecked = false;
                q2.IsChecked = true;
                q3.IsChecked = false;
                q4.IsChecked = false;
                q5.IsChecked = false;
                q6.IsChecked = false;
                HeatMapData.PeakColorMode = PeakColorMode.ByIsotopeCluster;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            q3.Click += (sender, args) => {
                button.Label = "Charge";
                q1.IsChecked = false;
                q2.IsChecked = false;
                q3.IsChecked = true;
                q4.IsChecked = false;
                q5.IsChecked = false;
                q6.IsChecked = false;
                HeatMapData.PeakColorMode = PeakColorMode.ByCharge;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            q4.Click += (sender, args) => {
                button.Label = "Charge pair";
                q1.IsChecked = false;
                q2.IsChecked = false;
                q3.IsChecked = false;
                q4.IsChecked = true;
                q5.IsChecked = false;
                q6.IsChecked = false;
                HeatMapData.PeakColorMode = PeakColorMode.ByChargePair;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            q5.Click += (sender, args) => {
                button.Label = "AIF parent";
                q1.IsChecked = false;
                q2.IsChecked = false;
                q3.IsChecked = false;
                q4.IsChecked = false;
                q5.IsChecked = true;
                q6.IsChecked = false;
                HeatMapData.PeakColorMode = PeakColorMode.ByAifParent;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            q6.Click += (sender, args) => {
                button.Label = "Peak";
                q1.IsChecked = false;
                q2.IsChecked = false;
                q3.IsChecked = false;
                q4.IsChecked = false;
                q5.IsChecked = false;
                q6.IsChecked = true;
                HeatMapData.PeakColorMode = PeakColorMode.ByPeak;
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            };
            result.Items.Add(q1);
            result.Items.Add(q2);
            result.Items.Add(q3);
            result.Items.Add(q4);
            result.Items.Add(q5);
            result.Items.Add(q6);
            return result;
        }

        /// <summary>
        /// Shows the MS/MS form modally, disposes it after it closes, then rebuilds the heat map
        /// image.
        /// </summary>
        internal void MsmsButtonClick(object sender, RoutedEventArgs e) {
            var msmsForm = new MsmsForm(FragmentationType.AllTypes);
            msmsForm.ShowDialog();
            msmsForm.Dispose();
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        Forms.RealtimeSimulationForm simulationForm;

        /// <summary>
        /// Same 1 through 9 query pattern as the multi-map size buttons, applied to
        /// HeatMapData.PeakLineWidth and redrawn on the main heat map. The label reads HeatMapData
        /// when the button is built, so HeatMapData must already be set.
        /// </summary>
        private RibbonButton CreateLineWidthButton() {
            var lineWidthButton = new RibbonButton {
                Width = 22,
                Height = 22,
                Background = DorleRaMainWindow.unselectedBrush,
                ToolTipTitle = "Line width",
                Label = "" + HeatMapData.PeakLineWidth,
                ContextMenu = null
            };
            lineWidthButton.Click += delegate {
                var oldValue = HeatMapData.PeakLineWidth;
                var point = lineWidthButton.PointToScreen(new WpfPoint(0, 0));
                var query = new IntQueryWindow(oldValue, 1, 9) {
                    Top = point.Y + 21,
                    Left = point.X + 1,
                };
                if (query.ShowDialog() == true) {
                    int newValue = query.Value;
                    if (newValue != oldValue) {
                        lineWidthButton.Label = "" + newValue;
                        HeatMapData.PeakLineWidth = newValue;
                        heatMap.InvalidateImage();
                        heatMap.Invalidate();
                    }
                }
            };
            return lineWidthButton;
        }

        /// <summary>
        /// Same pattern for HeatMapData.PeakLineWidthMulti, but it invalidates the multi-map
        /// viewer's images instead of the main heat map.
        /// </summary>
        private RibbonButton CreateLineWidthMultiButton() {
            var lineWidthButton = new RibbonButton {
                Width = 22,
                Height = 22,
                Background = DorleRaMainWindow.unselectedBrush,
                ToolTipTitle = "Line width",
                Label = "" + HeatMapData.PeakLineWidthMulti,
                ContextMenu = null
            };
            lineWidthButton.Click += delegate {
                var oldValue = HeatMapData.PeakLineWidthMulti;
                var point = lineWidthButton.PointToScreen(new WpfPoint(0, 0));
                var query = new IntQueryWindow(oldValue, 1, 9) {
                    Top = point.Y + 21,
                    Left = point.X + 1,
                };
                if (query.ShowDialog() == true) {
                    int newValue = query.Value;
                    if (newValue != oldValue) {
                        lineWidthButton.Label = "" + newValue;
                        HeatMapData.PeakLineWidthMulti = newValue;
                        multiMapViewer.InvalidateImages();
                        multiMapViewer.Invalidate(true);
                    }
                }
            };
            return lineWidthButton;
        }

        #region Properties

        /// <summary>
        /// Reads the show traces toggle directly. It must not be read before FillMapRibbonGroup has
        /// created the button.
        /// </summary>
        internal bool ShowTraces {
            get {
                return (bool)showTracesButton.IsChecked;
            }
        }

        /// <summary>
        /// Changed only by the profile and centroid menu items. SetDisplayStyle receives it after
        /// each change.
        /// </summary>
        private bool readCentroids;
        internal bool ReadCentroids {
            get { return readCentroids; }
            private set { readCentroids = value; }
        }

        #endregion

        #region Mass traces

        /// <summary>
        /// Repaints the heat map after the trace lists change; the clear traces button calls it
        /// after clearing them.
        /// </summary>
        internal void MassTracesChanged() {
            heatMap.Invalidate();
        }

        #endregion

        #region Window

        /// <summary>
        /// Copies the plane viewer's current visible range into the heat map's window bounds.
        /// </summary>
        internal void SetWindowFromView() {
            heatMap.WindowXMin = planeViewer.MinX;
            heatMap.WindowXMax = planeViewer.MaxX;
            heatMap.WindowYMin = planeViewer.MinY;
            heatMap.WindowYMax = planeViewer.MaxY;
        }

        #endregion

        /// <summary>
        /// Pushes the heat map's current m/z zoom to both spectrum viewers.
        /// </summary>
        internal void TransferMassRange() {
            ms1SpectrumViewer.SetZoom(heatMap.ZoomXMin, heatMap.ZoomXMax);
            isotopeViewer.SetZoom(heatMap.ZoomXMin, heatMap.ZoomXMax);
        }

        /// <summary>
        /// Returns one flag per m/z bin of width mzStep starting at minMz, true where the mass list
        /// has a value, and outputs the bin index of the first listed mass. Only custom lists and
        /// small molecules produce flags. The other modes return all false with -1, and an unknown
        /// mode value throws.
        /// </summary>
        internal bool[] GetMassesOnGrid(double minMz, double mzStep, int mzCount,
            out int selectedInd) {

            switch (massInfoData.mode) {

                case MassListMode.None:
                    selectedInd = -1;
                    return new bool[mzCount];

                case MassListMode.AndromedaLists:
                    selectedInd = -1;
                    return new bool[mzCount];

                case MassListMode.CustomLists:
                    return GetMassesCustom(minMz, mzStep, mzCount, out selectedInd);

                case MassListMode.PeptdeMasses:
                    selectedInd = -1;
                    return new bool[mzCount];

                case MassListMode.PeptideFragments:
                    selectedInd = -1;
                    return new bool[mzCount];

                case MassListMode.SmallMolecules:
                    return GetMassesSmallMolecules(minMz, mzStep, mzCount, out selectedInd);

                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// For each bin from minMz to minMz plus mzStep, it asks massInfoData for custom m/z values
        /// between the bin's edges and collects them with their other columns. The result fills the
        /// mass list view, whose first row is selected. With minMz 400 and step 0.5, bin 3 spans
        /// 401.5 to 402. Only the first custom data set's column count is used.
        /// </summary>
        private bool[] GetMassesCustom(double minMz, double mzStep, int mzCount,
            out int selectedInd) {

            var result = new bool[mzCount];
            var allMasses = new List<double>();
            var data = massInfoData.customData[0];
            var allOtherCols = new List<string>[data.ColumnCount];
            for (var i = 0; i < allOtherCols.Length; ++i) {
                allOtherCols[i] = new List<string>();
            }
            for (var i = 0; i < mzCount; ++i) {
                double m1 = minMz + mzStep * i;
                double m2 = m1 + mzStep;

                List<string>[] otherCols;
                double[] masses = massInfoData.GetCustomMzValuesBetween(m1, m2, out otherCols);
                if (masses.Length > 0) {
                    result[i] = true;
                    allMasses.AddRange(masses);
                    for (var j = 0; j < allOtherCols.Length; ++j) {
                        allOtherCols[j].AddRange(otherCols[j]);
                    }
                }
            }
            // The mass list is rebuilt and scrolled to the top on every call.
            MassListView.TableModel = 
                CreateCustomMassListTable(allMasses, allOtherCols, data.remainingColNames);
            MassListView.VisibleY = 0;
            if (MassListView.RowCount > 0) {
                MassListView.SetSelectedRow(0);
                var mass = GetSelectedMass();
                // Bin of the first listed mass. For example, mass 401.7 with minMz 400 and step
                // 0.5 gives 1.7/0.5 = 3.4, truncated to bin 3.
                selectedInd = (int)((mass - minMz) / mzStep);
            }
            else {
                selectedInd = -1;
            }
            MassListView.Invalidate(true);
            return result;
        }

        /// <summary>
        /// Same bin walk as GetMassesCustom, but using small molecule masses for the current
        /// polarity, each with its composition and charge.
        /// </summary>
        private bool[] GetMassesSmallMolecules(double minMz, double mzStep, int mzCount,
            out int selectedInd) {

            var result = new bool[mzCount];
            var allMasses = new List<double>();
            var allCompositions = new List<string>();
            var allCharges = new List<int>();
            for (var i = 0; i < mzCount; ++i) {
                double m1 = minMz + mzStep * i;
                double m2 = m1 + mzStep;

                string[] composition;
                int[] charge;
                // Passes HeatMapData.Positive, so the list follows the polarity selector.
                double[] masses = massInfoData.GetSmallMoleculeMzvaluesBetween(
                    m1, m2, HeatMapData.Positive, out composition, out charge);
                if (masses.Length > 0) {
                    result[i] = true;
                    allMasses.AddRange(masses);
                    allCompositions.AddRange(composition);
                    allCharges.AddRange(charge);
                }
            }
            MassListView.TableModel = 
                CreateSmallMoleculeMassListTable(allMasses, allCompositions, allCharges);
            MassListView.VisibleY = 0;
            if (MassListView.RowCount > 0) {
                MassListView.SetSelectedRow(0);
                var mass = GetSelectedMass();
                // Same truncation as the custom case: the first mass minus minMz, divided by
                // mzStep, cast to int.
                selectedInd = (int)((mass - minMz) / mzStep);                
            }
            else {
                // With no masses, the compound table is emptied too, so it does not keep an
                // earlier selection's compounds.
                AuxView.TableModel = CreateCompoundTable(new ChemCompound[0]);
                AuxView.VisibleY = 0;
                AuxView.Invalidate(true);
                selectedInd = -1;
            }
            MassListView.Invalidate(true);
            return result;
        }

        /// <summary>
        /// Returns NaN when nothing is selected. The m/z cell is unboxed as double, which both
        /// table builders store.
        /// </summary>
        private double GetSelectedMass() {
            var index = MassListView.GetSelectedRow();
            if (index < 0) return double.NaN;
            return (double)MassListView.TableModel.GetEntry(index, "m/z");            
        }

        /// <summary>
        /// One row per mass, with its composition and charge at the same list index. The Charge
        /// cell holds the int from allCharges, and GetSelectedComposition reads it back with an int
        /// cast.
        /// </summary>
        private static ITableModel CreateSmallMoleculeMassListTable(
            IList<double> allMasses,
            IList<string> allCompositions,
            IList<int> allCharges) {

            var model = new DataTable2("masses");
            model.AddColumn("m/z", 80, ColumnType.Double, "");
            model.AddColumn("Composition", 80, ColumnType.String, "");
            model.AddColumn("Charge", 34, ColumnType.Double, "");
            for (var i = 0; i < allMasses.Count; ++i) {
                var r = model.NewRow();
                r["m/z"] = allMasses[i];
                r["Composition"] = allCompositions[i];
                r["Charge"] = allCharges[i];
                model.AddRow(r);
            }
            return model;
        }

        /// <summary>
        /// otherCols is indexed first by column and then by row, in the order of remainingColNames.
        /// Each inner list must be as long as allMasses.
        /// </summary>
        private static ITableModel CreateCustomMassListTable(
            IList<double> allMasses,
            IList<List<string>> otherCols,
            IList<string> remainingColNames) {
            
            var model = new DataTable2("masses");
            model.AddColumn("m/z", 80, ColumnType.Double, "");
            foreach (var name in remainingColNames) {
                model.AddColumn(name, 80, ColumnType.String, "");
            }
            for (var i = 0; i < allMasses.Count; ++i) {
                var r = model.NewRow();
                r["m/z"] = allMasses[i];
                for (var j = 0; j < remainingColNames.Count; ++j) {
                    r[remainingColNames[j]] = otherCols[j][i];
                }
                model.AddRow(r);
            }
            return model;
        }

        /// <summary>
        /// Marks the selected m/z on the mass strip and rebuilds the auxiliary table for the new
        /// selection.
        /// </summary>
        private void MassListView_OnSelectionChanged(object sender, EventArgs e) {
            var selectedMass = GetSelectedMass();
            massInfoStrip.GetView().SetSelectedMz(selectedMass);
            massInfoStrip.Invalidate(true);
            AuxView.TableModel = CreateAuxTable();
            AuxView.VisibleY = 0;
            AuxView.Invalidate(true);
        }

        /// <summary>
        /// Only the small molecules mode has an auxiliary table; the other modes return null. An
        /// unknown mode value throws.
        /// </summary>
        private ITableModel CreateAuxTable() {
            switch (massInfoData.mode) {

                case MassListMode.None:
                    return null;

                case MassListMode.AndromedaLists:
                    return null;

                case MassListMode.CustomLists:
                    return null;

                case MassListMode.PeptdeMasses:
                    return null;

                case MassListMode.PeptideFragments:
                    return null;

                case MassListMode.SmallMolecules:
                    return CreateCompoundTable(GetSelectedComposition());

                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Builds a two-column table of CAS number and name. An empty sequence gives an empty table
        /// with the same columns.
        /// </summary>
        private static ITableModel CreateCompoundTable(IEnumerable<ChemCompound> comps) {
            var model = new DataTable2("compounds");
            model.AddColumn("CAS", 75, ColumnType.String, "");
            model.AddColumn("Name", 119, ColumnType.String, "");
            foreach (var comp in comps) {
                var r = model.NewRow();
                r["CAS"] = comp.cas;
                r["Name"] = comp.name;
                model.AddRow(r);
            }
            return model;
        }

        /// <summary>
        /// Turns the listed ion composition back into a neutral formula. For a negative charge,
        /// that many hydrogens are added; for zero or positive charge, that many are removed. For
        /// example, C6H13O6 at charge +1 becomes C6H12O6. The formula of its natural version is
        /// then looked up in ChemCompounds, and an empty list is returned when no row is selected,
        /// the composition is empty or no compound matches.
        /// </summary>
        private IEnumerable<ChemCompound> GetSelectedComposition() {
            var index = MassListView.GetSelectedRow();
            if (index < 0) {
                return new List<ChemCompound>();
            }
            var composition = (string)MassListView.TableModel.GetEntry(index, "Composition");
            if (string.IsNullOrEmpty(composition)) {
                return new List<ChemCompound>();
            }
            var charge = (int)MassListView.TableModel.GetEntry(index, "Charge");
            var mol = charge < 0
                ? Molecule.Sum(new Molecule(composition), new Molecule("H" + Math.Abs(charge)))
                : Molecule.Subtract(new Molecule(composition), new Molecule("H" + Math.Abs(charge)));
            composition = mol.NaturalVersion.GetEmpiricalFormula(false);
            if (!ChemCompounds.compositionToCompounds.ContainsKey(composition)) {
                return new List<ChemCompound>();
            }
            return ChemCompounds.compositionToCompounds[composition];
        }

        private void CompoundView_OnSelectionChanged(object sender, EventArgs e) {
        }

        /// <summary>
        /// Clears the result tables through the callback from the workflow model, if one was
        /// supplied.
        /// </summary>
        public void Clear() {
            if (clearTables != null) {
                clearTables();
            }
        }

        /// <summary>
        /// The colour form's scale is the single scale shared by the heat map and the log toggle.
        /// </summary>
        public BaseLib.Forms.Colors.ColorScale ColorScale {
            get { return colorsForm.ColorScale; }
        }

        /// <summary>
        /// HeatMapData's only setter use in this control, called once in the constructor with the
        /// workflow model's data.
        /// </summary>
        public void SetHeatMapData(HeatMapData hmd) {
            HeatMapData = hmd;
        }

        public int RawFileCount {
            get { return allRawFilePaths.Count; }
        }

        public Forms.HeatMapView HeatMap {
            get { return heatMap; }
        }

        #region Member initialization

        /// <summary>
        /// Creates every viewer and sets its Windows Forms appearance, then places each one into
        /// its XAML host. Where a property is assigned twice, the later assignment holds; for
        /// example, the MS1 viewer ends at size 693 by 237 with the name ms1SpectrumViewer.
        /// </summary>
        private void InitializeViewerControl() {
            planeViewer = new PlaneViewer {
                MainWindow = this
            };
            ms1SpectrumViewer = new Ms1SpectrumViewer();
            isotopeViewer = new IsotopeViewer();
            chromatogramViewer = new ChromatogramViewer();
            threeDViewer = new ThreeDControl();
            multiMapViewer = new MultiMapViewer();
            rtAlignmentViewer = new RtAlignmentViewer();
            // 
            // planeViewer
            // 
            this.planeViewer.BackColor = System.Drawing.Color.White;
            this.planeViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.planeViewer.FillColor = System.Drawing.Color.White;
            this.planeViewer.FullAxesVisible = true;
            this.planeViewer.LabelFont = new System.Drawing.Font("Arial Unicode MS", 10F);
            this.planeViewer.LineColor = System.Drawing.Color.Black;
            this.planeViewer.LineWidth = 0.5F;
            this.planeViewer.Location = new System.Drawing.Point(0, 50);
            this.planeViewer.MajorTickLength = 6;
            this.planeViewer.MajorTickLineWidth = 0.5F;
            this.planeViewer.MinorTickLength = 3;
            this.planeViewer.MinorTickLineWidth = 0.5F;
            this.planeViewer.Name = "planeViewer";
            this.planeViewer.NumbersFont = new System.Drawing.Font("Arial", 8F);
            this.planeViewer.Size = new System.Drawing.Size(701, 279);
            this.planeViewer.TabIndex = 3;
            this.planeViewer.XIsLogarithmic = false;
            this.planeViewer.XLabel = "m/z";
            this.planeViewer.YIsLogarithmic = false;
            this.planeViewer.YLabel = "Time";
            this.planeViewer.ZLabel = "Time";
            // 
            // ms1SpectrumViewer
            // 
            this.ms1SpectrumViewer.BackColor = System.Drawing.Color.White;
            this.ms1SpectrumViewer.Data = null;
            this.ms1SpectrumViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ms1SpectrumViewer.FillColor = System.Drawing.Color.White;
            this.ms1SpectrumViewer.LabelFont = new System.Drawing.Font("Arial Unicode MS", 10F);
            this.ms1SpectrumViewer.LineColor = System.Drawing.Color.Black;
            this.ms1SpectrumViewer.LineWidth = 0.5F;
            this.ms1SpectrumViewer.Location = new System.Drawing.Point(0, 0);
            this.ms1SpectrumViewer.Logarithmic = false;
            this.ms1SpectrumViewer.MajorTickLength = 6;
            this.ms1SpectrumViewer.MajorTickLineWidth = 1F;
            this.ms1SpectrumViewer.Margin = new System.Windows.Forms.Padding(0);
            this.ms1SpectrumViewer.MaxIntensity = double.NaN;
            this.ms1SpectrumViewer.MinorTickLength = 3;
            this.ms1SpectrumViewer.MinorTickLineWidth = 1F;
            this.ms1SpectrumViewer.Name = "spectrumPlot";
            this.ms1SpectrumViewer.NumbersFont = new System.Drawing.Font("Arial", 8F);
            this.ms1SpectrumViewer.Size = new System.Drawing.Size(570, 600);
            this.ms1SpectrumViewer.TabIndex = 9;
            this.ms1SpectrumViewer.ViewerMainPanel = null;
            this.ms1SpectrumViewer.Location = new System.Drawing.Point(0, 0);
            this.ms1SpectrumViewer.Margin = new System.Windows.Forms.Padding(0);
            this.ms1SpectrumViewer.Name = "ms1SpectrumViewer";
            this.ms1SpectrumViewer.Size = new System.Drawing.Size(693, 237);
            this.ms1SpectrumViewer.TabIndex = 1;
            this.ms1SpectrumViewer.ViewerMainPanel = null;
            this.ms1SpectrumViewer.XLabel = "m/z";
            this.ms1SpectrumViewer.YLabel = "Intensity";

            // 
            // isotopeViewer
            // 
            this.isotopeViewer.BackColor = System.Drawing.Color.White;
            this.isotopeViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.isotopeViewer.FillColor = System.Drawing.Color.White;
            this.isotopeViewer.LabelFont = new System.Drawing.Font("Arial Unicode MS", 10F);
            this.isotopeViewer.LineColor = System.Drawing.Color.Black;
            this.isotopeViewer.LineWidth = 0.5F;
            this.isotopeViewer.Location = new System.Drawing.Point(0, 0);
            this.isotopeViewer.Logarithmic = false;
            this.isotopeViewer.MajorTickLength = 6;
            this.isotopeViewer.MajorTickLineWidth = 1F;
            this.isotopeViewer.Margin = new System.Windows.Forms.Padding(0);
            this.isotopeViewer.MaxIntensity = double.NaN;
            this.isotopeViewer.MinorTickLength = 3;
            this.isotopeViewer.MinorTickLineWidth = 1F;
            this.isotopeViewer.Name = "spectrumPlot";
            this.isotopeViewer.NumbersFont = new System.Drawing.Font("Arial", 8F);
            this.isotopeViewer.Size = new System.Drawing.Size(570, 600);
            this.isotopeViewer.TabIndex = 9;
            this.isotopeViewer.Location = new System.Drawing.Point(0, 0);
            this.isotopeViewer.Margin = new System.Windows.Forms.Padding(0);
            this.isotopeViewer.Name = "ms1SpectrumViewer";
            this.isotopeViewer.Size = new System.Drawing.Size(693, 237);
            this.isotopeViewer.TabIndex = 1;
            this.isotopeViewer.ViewerMainPanel = null;
            this.isotopeViewer.XLabel = "m/z";
            this.isotopeViewer.YLabel = "Intensity";
            // 
            // chromatogramViewer
            // 
            this.chromatogramViewer.BackColor = System.Drawing.Color.White;
            this.chromatogramViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chromatogramViewer.FillColor = System.Drawing.Color.White;
            this.chromatogramViewer.LabelFont = new System.Drawing.Font("Arial Unicode MS", 10F);
            this.chromatogramViewer.LineColor = System.Drawing.Color.Black;
            this.chromatogramViewer.LineWidth = 0.5F;
            this.chromatogramViewer.Location = new System.Drawing.Point(0, 0);
            this.chromatogramViewer.Logarithmic = false;
            this.chromatogramViewer.MajorTickLength = 6;
            this.chromatogramViewer.MajorTickLineWidth = 0.5F;
            this.chromatogramViewer.MaxIntensity = double.NaN;
            this.chromatogramViewer.MinorTickLength = 3;
            this.chromatogramViewer.MinorTickLineWidth = 0.5F;
            this.chromatogramViewer.NumbersFont = new System.Drawing.Font("Arial", 8F);
            this.chromatogramViewer.Size = new System.Drawing.Size(467, 416);
            this.chromatogramViewer.TabIndex = 1;
            this.chromatogramViewer.Values = null;
            this.chromatogramViewer.ViewerMainPanel = null;
            this.chromatogramViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chromatogramViewer.Location = new System.Drawing.Point(0, 0);
            this.chromatogramViewer.Margin = new System.Windows.Forms.Padding(0);
            this.chromatogramViewer.Name = "chromatogramViewer";
            this.chromatogramViewer.ShowMassTraces = false;
            this.chromatogramViewer.Size = new System.Drawing.Size(693, 237);
            this.chromatogramViewer.TabIndex = 0;
            this.chromatogramViewer.ViewerMainPanel = null;
            this.chromatogramViewer.XLabel = "Time";
            this.chromatogramViewer.YLabel = "Intensity";
            // 
            // rtAlignmentViewer
            //
            this.rtAlignmentViewer.BackColor = System.Drawing.Color.White;
            this.rtAlignmentViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rtAlignmentViewer.FillColor = System.Drawing.Color.White;
            this.rtAlignmentViewer.LabelFont = new System.Drawing.Font("Arial Unicode MS", 10F);
            this.rtAlignmentViewer.LineColor = System.Drawing.Color.Black;
            this.rtAlignmentViewer.LineWidth = 0.5F;
            this.rtAlignmentViewer.Location = new System.Drawing.Point(0, 0);
            this.rtAlignmentViewer.Logarithmic = false;
            this.rtAlignmentViewer.MajorTickLength = 6;
            this.rtAlignmentViewer.MajorTickLineWidth = 0.5F;
            this.rtAlignmentViewer.MaxIntensity = double.NaN;
            this.rtAlignmentViewer.MinorTickLength = 3;
            this.rtAlignmentViewer.MinorTickLineWidth = 0.5F;
            this.rtAlignmentViewer.NumbersFont = new System.Drawing.Font("Arial", 8F);
            this.rtAlignmentViewer.Size = new System.Drawing.Size(467, 416);
            this.rtAlignmentViewer.TabIndex = 1;
            this.rtAlignmentViewer.Values = null;
            this.rtAlignmentViewer.ViewerMainPanel = null;
            this.rtAlignmentViewer.Location = new System.Drawing.Point(0, 0);
            this.rtAlignmentViewer.Margin = new System.Windows.Forms.Padding(0);
            this.rtAlignmentViewer.Name = "rtAlignmentViewer";
            this.rtAlignmentViewer.ShowMassTraces = false;
            this.rtAlignmentViewer.Size = new System.Drawing.Size(693, 237);
            this.rtAlignmentViewer.TabIndex = 0;
            this.rtAlignmentViewer.ViewerMainPanel = null;
            this.rtAlignmentViewer.XLabel = "Time";
            this.rtAlignmentViewer.YLabel = "Intensity";
            // 
            // threeDViewer
            // 
            this.threeDViewer.Name = "threeDViewer";
            this.threeDViewer.TabIndex = 0;
            this.threeDViewer.ViewerMainPanel = this;
            // 
            // multiMapViewer
            // 
            this.multiMapViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.multiMapViewer.Location = new System.Drawing.Point(0, 0);
            this.multiMapViewer.Name = "multiMapViewer";
            // The multi-map starts with 0 rows, and the rows button label shows this value until
            // it is changed.
            this.multiMapViewer.NRows = 0;
            this.multiMapViewer.Size = new System.Drawing.Size(693, 237);
            this.multiMapViewer.TabIndex = 0;
            this.multiMapViewer.ViewerMainPanel = this;

            // Ms2SpectrumViewer must already be set by the constructor, because it is added to
            // Tab2 here.
            Tab1.Child = ms1SpectrumViewer;
            Tab2.Children.Add(Ms2SpectrumViewer);
            ChromatogramControl.Child = chromatogramViewer;
            Tab4.Children.Add(threeDViewer);
            Tab5.Child = multiMapViewer;
            Tab6.Child = isotopeViewer;
            RtAlignmentControl.Child = rtAlignmentViewer;
        }


        #endregion
    
    }
}
