/*
 * Runs the main window of a processing workflow. Its ribbon has four fixed tabs: a raw-file table,
 * group-specific parameters, global parameters and a process table. Viewer, configuration and QC
 * tabs are added only when the workflow model offers them. Raw files come from drag and drop, file
 * and folder dialogs, or a loaded parameter file. Every change to the file table's "Parameter
 * group" column goes through SetGroups, which keeps the group dictionaries, ribbon buttons and
 * parameter panels keyed by the same group numbers. Start runs a chain of checks, disables the
 * controls and runs DoWork on a worker thread, which reaches the UI only through
 * Dispatcher.Invoke. Meanwhile a second thread polls marker files in the process folder to fill
 * the process table, and Stop aborts both threads and kills unfinished processes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BaseLib.Param;
using Microsoft.Win32;
using BaseLib.Forms.Table;
using BaseLib.Query;
using BaseLib.Util;
using BaseLib.Wpf;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Instrument;
using MsLib.Raw;
using Utils;
using Utils.Util;
using BaseLib.Parse;
using ObdaLio.AndromedaConf;
using Microsoft.Windows.Controls.Ribbon;
using ObdaLio.Viewer;
using MsLib.Util;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace ObdaLio.Common {
    public partial class DorleRaMainWindow {
        /// <summary>
        /// Sleep interval in milliseconds, used both by the process-table polling loop and by
        /// DoWork while it waits for the partial-processing control to close.
        /// </summary>
        private const int updateSpeedMs = 1000;

        /// <summary>
        /// Runs DoWork. It is created by StartButton_OnClick, and StopButton_OnClick aborts it and
        /// sets it back to null.
        /// </summary>
        private Thread workThread;
        /// <summary>
        /// Killed on window close if it is set and has not exited. Nothing in this class assigns
        /// it.
        /// </summary>
        private Process process;

        /// <summary>
        /// Session name. It prefixes the window title, is written to BasicParams.name and appears
        /// in the completion email. Loading a parameter file or using Rename replaces it.
        /// </summary>
        private string fileName = "Session1";

        /// <summary>
        /// Background used for the highlighted button in each button set (group buttons, global
        /// headings, group headings, the show-all toggle).
        /// </summary>
        public static readonly Brush selectedBrush = Brushes.Pink;
        /// <summary>
        /// Background used for every button that is not the highlighted one.
        /// </summary>
        public static readonly Brush unselectedBrush = Brushes.PowderBlue;

        /// <summary>
        /// Ribbon index whose content is currently in MainPanel. The value -1 means nothing has
        /// been shown yet, and DeselectTab does nothing for it.
        /// </summary>
        private int previouslySelectedTabInd = -1;
        /// <summary>
        /// Static wait flag. DoWork sets it to true and sleeps until ClosePartialProcessing sets it
        /// back to false.
        /// </summary>
        internal static bool blocked = false;
        /// <summary>
        /// Set by PartialProcessingButton_OnClick just before it runs the start checks. DoWork
        /// reads it once to decide whether to show the job selection, then clears it.
        /// </summary>
        private bool editWorkflow = false;
        private readonly IWorkflowModel wmodel;
        private readonly DorleRaWorkspace workspace;
        private readonly TableViewWpf fileTableView;
        private readonly TableViewWpf performanceTableView;
        private readonly Parameters parameters;
        /// <summary>
        /// Parameters per group number, where group numbers are parsed from "Group N" in the file
        /// table. It starts with group 0, and SetGroups adds or drops keys so they match the groups
        /// used in the table.
        /// </summary>
        private readonly Dictionary<int, Parameters> groupParameters = new Dictionary<int, Parameters>();
        /// <summary>
        /// When true, ReadProcessInfo also lists finished processes, not only running and failed
        /// ones.
        /// </summary>
        private bool showAllActivities = false;
        private Thread updateThread;
        /// <summary>
        /// Process folder of the current run, from BasicParams.ProcessFolder. It stays null until
        /// the first run, and while it is null the polling and kill logic do nothing.
        /// </summary>
        private string infoFolder;
        /// <summary>
        /// Model behind performanceTableView. The polling thread fills it through UpdateStep.
        /// </summary>
        private readonly DataTable2 processTable;
        private readonly Dictionary<int, RibbonButton> groupButtons = new Dictionary<int, RibbonButton>();
        /// <summary>
        /// One ScrollViewer per global parameter heading, parallel to globalHeadingsButtons.
        /// globalHeadingsIndex selects which one is in MainPanel.
        /// </summary>
        private ScrollViewer[] globalParameterPanels;
        private RibbonButton[] globalHeadingsButtons;
        private int globalHeadingsIndex;
        /// <summary>
        /// Heading buttons shared by every parameter group. groupHeadingsIndex is one index for all
        /// groups, so switching groups keeps the same heading open.
        /// </summary>
        private RibbonButton[] groupHeadingsButtons;
        private int groupHeadingsIndex;
        /// <summary>
        /// Key of the group whose panels are shown. It can still name a removed group once all
        /// groups are gone, which is why SelectTab and DeselectTab check ContainsKey.
        /// </summary>
        private int parameterGroupIndex = 0;
        private ViewerControl viewerPanel;
        private AndromedaConfigControl andromedaConfigPanel;
        private QcControl qcPanel;
        /// <summary>
        /// Stays null when the model has no viewer. Disable and Enable check it before toggling the
        /// tab.
        /// </summary>
        private RibbonTab viewerTab = null;
        /// <summary>
        /// For each group key, one ScrollViewer per group heading, in the order of
        /// groupHeadingsButtons.
        /// </summary>
        private readonly Dictionary<int, ScrollViewer[]> groupParameterPanels = new Dictionary<int, ScrollViewer[]>();
        /// <summary>
        /// Email settings edited in EmailQueryWindow. The address, server and sender can also come
        /// from a loaded parameter file. The password is only set from the dialog.
        /// </summary>
        private string emailTo;
        private string smtpServer;
        private string emailFrom;
        private string password;
        /// <summary>
        /// Fixed part of the window title, built once in the constructor from the model's name
        /// extension.
        /// </summary>
        private readonly string title = "";
        /// <summary>
        /// Stays true until the viewer has loaded raw files for the first time. After that
        /// LoadIntoViewer does nothing.
        /// </summary>
        private bool viewerFirstTime = true;

        /// <summary>
        /// Ribbon indices of the optional tabs. An absent tab keeps the default 0, which SelectTab
        /// and DeselectTab handle as the file-table case and never reach through their default
        /// branch.
        /// </summary>
        private readonly int viewerTabIndex;
        private readonly int andromedaConfigTabIndex;
        private readonly int qcTabIndex;

        public DorleRaMainWindow(IWorkflowModel wmodel) {
            InitializeComponent();
            // The global and group-0 parameters must exist before InitParameters, which builds its
            // buttons and panels from them.
            parameters = wmodel.GetGlobalParameters();
            groupParameters.Add(0, wmodel.GetGroupParameters());
            InitParameters();
            H1.Source = WpfUtils.GetHelpBitmap();
            H2.Source = WpfUtils.GetMinMaxRibbonBitmap();
            HelpMenuItem.ImageSource = WpfUtils.GetHelpBitmap();
            ToolsMenuItem.ImageSource = WpfUtils.GetToolsBitmap();
            ExitMenuItem.ImageSource = WpfUtils.GetExitBitmap();
            LoadParametersMenuItem.ImageSource = WpfUtils.GetOpenBitmap();
            SaveParametersMenuItem.ImageSource = WpfUtils.GetSaveBitmap();
            RibbonWindow1.Icon = wmodel.GetIcon();

            string vers = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
            if (BuildType.versionType != VersionType.Release) {
                vers += "i";
            }
            VersionLabel.Text = vers; 
            
            
            // Creating the group-0 button selected also sets parameterGroupIndex to 0.
            // InitParameters has already built group 0's panels.
            RibbonButton gb = CreateRibbonButton(0, true);
            GroupButtonGroup.Items.Add(gb);
            this.groupButtons.Add(0, gb);
            this.wmodel = wmodel;

            workspace = new DorleRaWorkspace();
            fileTableView = new TableViewWpf() { TableModel = CreateFileTable() };
            performanceTableView = new TableViewWpf();
            processTable = InitProcessTable();
            performanceTableView.TableModel = processTable;

            // ReturnAtWhitespace breaks the long tooltip texts at spaces so they wrap.
            PartialProcessingButton.ToolTip = StringUtils.ReturnAtWhitespace("This option allows you to run only parts of the DorleRa workflow. " +
                "This is a generalization of the 'Identify.exe' program which you " +
                "may know from older DorleRa versions. The Identify program does no longer exist. " +
                "Instead, the 'Partial processing' button allows you to resume the DorleRa workflow from many different fallback positions.");

            NumProcessorsBox.ToolTip = StringUtils.ReturnAtWhitespace("The degree of parallel execution of DorleRa can be specified here. " +
                "This number should never exceed the available number of (logical) cores on your computer. " +
                "For instance, on a quad core computer with hyperthreading this number should not exceed 8. " +
                "If you intend to use other programs during the running time of DorleRa it is advisable " +
                "to save at least one core for this purpose.");

            // An empty or null extension gives the plain title. Otherwise the extension is
            // appended after a dash.
            string nextension = wmodel.GetNameExtension();
            if (!string.IsNullOrEmpty(nextension)) {
                title = "DorleRa - " + nextension;
            } else {
                title = "DorleRa";
            }

            AddToolsMenuItems(ToolsMenuItem, wmodel);

            // Tabs 0 to 3 are fixed, so optional tabs are numbered from 4 in the order viewer,
            // configuration, QC. With no viewer, for example, configuration gets 4 and QC gets 5.
            // When a viewer exists it is always 4, which SetTitle and LoadParameters rely on.
            int nextTabInd = 4;
            if (wmodel.HasViewer) {
                CreateViewerTab();
                Ribbon1.Items.Add(viewerTab);
                viewerTabIndex = nextTabInd;
                nextTabInd++;
            }
            if (wmodel.HasAndromedaConfig) {
                Ribbon1.Items.Add(CreateAndromedaTab());
                andromedaConfigTabIndex = nextTabInd;
                nextTabInd++;
            }
            if (wmodel.HasQc) {
                Ribbon1.Items.Add(CreateQcTab());
                qcTabIndex = nextTabInd;
            }

            // SetTitle runs last because it reads viewerPanel and the ribbon state set up above.
            SetTitle();

            AllowDrop = true;
            DragEnter += MainFormDragEnter;
            Drop += MainFormDragDrop;
        }

        /// <summary>
        /// Sorts dropped paths into existing files and existing directories and ignores anything
        /// else. A lone .xml file is loaded as a parameter file. Otherwise recognised raw files and
        /// raw-type folders are added. Only when none were recognised are the dropped folders
        /// opened and their children scanned, so a folder whose name matches no raw-folder suffix
        /// is treated as a container of raw data.
        /// </summary>
        private void MainFormDragDrop(object sender, DragEventArgs e) {
             string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            var files = new List<string>();
            var folders = new List<string>();            
            foreach (var fileName in fileNames) {
                if (File.Exists(fileName)) {
                    files.Add(fileName);
                } else if (Directory.Exists(fileName)) {
                    folders.Add(fileName);
                }
            }
            // ToUpper makes the extension test case-insensitive, so "params.Xml" also counts.
            if (files.Count == 1 && folders.Count == 0 && files[0].ToUpper().EndsWith(".XML")) {
                DropMqpar(files[0]);
            } else {
                // When something was added the method returns here, so NoFractions below runs only
                // on the folder-scanning path.
                bool filesAdded = AddRawFiles(files, folders);
                if (filesAdded) {
                    return;
                }
                foreach (var fileName in folders) {
                    AddRawFilesInFolder(fileName);
                }
                if (wmodel.DataType == MsDataType.Peptides) {
                    NoFractions();
                }
            }
        }

        /// <summary>
        /// Loading replaces the file table and all parameter values, then refreshes the title and
        /// redraws the window.
        /// </summary>
        private void DropMqpar(string filename) {            
            LoadParameters(filename);
            SetTitle();
            InvalidateVisual();
        }

        /// <summary>
        /// Shows the copy cursor only for a file drop with at least one path. Every other payload
        /// is refused.
        /// </summary>
        public static void MainFormDragEnter(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)) {
                string[] fileNames = (string[]) e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop, false);
                e.Effects = fileNames.Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            } else {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// headers and actions are parallel arrays from the model. Item i runs actions[i].
        /// </summary>
        private static void AddToolsMenuItems(ItemsControl menu, IWorkflowModel wmodel1) {
            string[] headers = wmodel1.GetToolsHeaders();
            var actions = wmodel1.GetToolsActions();
            for (int i = 0; i < headers.Length; i++) {
                // Each handler needs its own copy of the index. With the shared loop variable,
                // every click would see the final value of i, which is past the end of the array.
                var inow = i;
                var item = new RibbonApplicationMenuItem {
                    Header = headers[i],
                    ContextMenu = null
                };
                item.Click += (sender, args) => actions[inow]();
                menu.Items.Add(item);                
            }
        }

        /// <summary>
        /// Adds the content for ribbon index ind to MainPanel and sets the height of the lower
        /// button row: 46 for the four fixed tabs, 0 for optional tabs. It must follow DeselectTab
        /// on the previous index, or several panels would stack in MainPanel.
        /// </summary>
        private void SelectTab(int ind) {
            switch (ind) {
                case 0:
                    ButtonPanelRow.Height = new GridLength(46);
                    if (fileTableView != null) {
                        MainPanel.Children.Add(fileTableView);
                    }
                    break;
                case 1:
                    ButtonPanelRow.Height = new GridLength(46);
                    if (groupParameterPanels.ContainsKey(parameterGroupIndex)) {
                        // Shows the current group's panel for the current heading. Both indices
                        // are kept up to date by the button handlers in CreateRibbonButton and
                        // InitParameters.
                        MainPanel.Children.Add(groupParameterPanels[parameterGroupIndex][groupHeadingsIndex]);
                    }
                    break;
                case 2:
                    ButtonPanelRow.Height = new GridLength(46);
                    MainPanel.Children.Add(globalParameterPanels[globalHeadingsIndex]);
                    break;
                case 3:
                    ButtonPanelRow.Height = new GridLength(46);
                    if (performanceTableView != null) {
                        MainPanel.Children.Add(performanceTableView);
                    }
                    break;
                default:
                    if (ind == viewerTabIndex) {
                        // The viewer opens only when every row's stored Exists flag is true.
                        // Otherwise the method returns before adding anything and before SetTitle.
                        bool cif = CheckIfFilesExist();
                        if (!cif) {
                            MessageBox.Show("Cannot open viewer because some of the raw data paths do not exist.");
                            return;
                        }
                        ButtonPanelRow.Height = new GridLength(0);
                        MainPanel.Children.Add(viewerPanel);
                        LoadIntoViewer();
                    } else if (ind == andromedaConfigTabIndex) {
                        ButtonPanelRow.Height = new GridLength(0);
                        MainPanel.Children.Add(andromedaConfigPanel);
                    } else if (ind == qcTabIndex) {
                        ButtonPanelRow.Height = new GridLength(0);
                        MainPanel.Children.Add(qcPanel);
                    }
                    break;
            }
            SetTitle();
        }

        /// <summary>
        /// Relies on the Exists flags recorded in the table, not on a fresh disk check.
        /// </summary>
        private bool CheckIfFilesExist() {
            return !HasNonexistentFiles();
        }

        /// <summary>
        /// Loads the whole file list into the viewer the first time this is called with a non-empty
        /// table. After that, later table changes are not pushed to the viewer from here.
        /// </summary>
        private void LoadIntoViewer() {
            if (viewerFirstTime) {
                string[] filenames = GetFilenames();
                if (filenames.Length > 0) {
                    viewerFirstTime = false;
                    viewerPanel.LoadRawFiles(filenames);
                }
            }
        }

        /// <summary>
        /// Undoes SelectTab for index ind by removing the same control from MainPanel. The index -1
        /// marks the start state, when nothing is shown.
        /// </summary>
        private void DeselectTab(int ind) {
            switch (ind) {
                case -1:
                    break;
                case 0:
                    if (fileTableView != null) {
                        MainPanel.Children.Remove(fileTableView);
                    }
                    break;
                case 1:
                    if (groupParameterPanels.ContainsKey(parameterGroupIndex)) {
                        MainPanel.Children.Remove(groupParameterPanels[parameterGroupIndex][groupHeadingsIndex]);
                    }
                    break;
                case 2:
                    MainPanel.Children.Remove(globalParameterPanels[globalHeadingsIndex]);
                    break;
                case 3:
                    if (performanceTableView != null) {
                        MainPanel.Children.Remove(performanceTableView);
                    }
                    break;
                default:
                    if (ind == viewerTabIndex) {
                        MainPanel.Children.Remove(viewerPanel);
                    } else if (ind == andromedaConfigTabIndex) {
                        MainPanel.Children.Remove(andromedaConfigPanel);
                    } else if (ind == qcTabIndex) {
                        MainPanel.Children.Remove(qcPanel);
                    }
                    break;
            }
        }

        /// <summary>
        /// The tab holds the configuration control's ribbon groups. The control itself goes into
        /// MainPanel only when SelectTab picks this tab.
        /// </summary>
        private RibbonTab CreateAndromedaTab() {                       
            RibbonTab tab = new RibbonTab() { Header = "Andromeda configuration", ContextMenu = null};
            andromedaConfigPanel = new AndromedaConfigControl(Ribbon1);
            tab.Items.Add(andromedaConfigPanel.dataTypeRibbonGroup);
            tab.Items.Add(andromedaConfigPanel.tableActionsRibbonGroup);
            tab.Items.Add(andromedaConfigPanel.itemsRibbonGroup);
            tab.Items.Add(andromedaConfigPanel.actionsRibbonGroup);            
            return tab;
        }

        /// <summary>
        /// The QC tab has no ribbon groups. qcPanel is only shown in MainPanel.
        /// </summary>
        private RibbonTab CreateQcTab() {
            RibbonTab tab = new RibbonTab { Header = "QC", ContextMenu = null };
            qcPanel = new QcControl();
            return tab;
        }

        /// <summary>
        /// Creates the viewer control with this window and the model. The constructor calls this
        /// only after wmodel has been assigned.
        /// </summary>
        private void CreateViewerTab() {
            viewerTab = new RibbonTab() { Header = "Viewer", ContextMenu = null};
            viewerPanel = new ViewerControl(this, wmodel);
            viewerTab.Items.Add(viewerPanel.mapRibbonGroup);
            viewerTab.Items.Add(viewerPanel.spectrumRibbonGroup);
            viewerTab.Items.Add(viewerPanel.tableRibbonGroup1);
        }

        /// <summary>
        /// Creates the button for group gind, labelled "Group gind". The click handler highlights
        /// only this button and replaces the panel in MainPanel. It removes the current group's
        /// panel for the open heading and adds gind's panel for the same heading.
        /// </summary>
        private RibbonButton CreateRibbonButton(int gind, bool selected) {
            var gb = new RibbonButton {
                Label = "Group " + gind,
                Width = 120, Height = 22,
                Background = selected ? selectedBrush : unselectedBrush,
                ContextMenu = null
            };
            gb.Click += (sender, e) => {
                ClearGroupButtons();
                var button = (RibbonButton)sender;
                button.Background = selectedBrush;
                MainPanel.Children.Remove(groupParameterPanels[parameterGroupIndex][groupHeadingsIndex]);
                parameterGroupIndex = gind;
                MainPanel.Children.Add(groupParameterPanels[parameterGroupIndex][groupHeadingsIndex]);
            };
            // Creating a selected button also makes gind the current parameter group. An
            // unselected one leaves the current group, and the panel shown for it, unchanged.
            if (selected) {
                parameterGroupIndex = gind;
            }
            return gb;
        }

        /// <summary>
        /// Builds one button and one panel per global heading and one button per group heading,
        /// with the first of each highlighted, so both indices start at 0. Group headings come from
        /// group 0's parameters, and AddGroupParameterPanels sizes every group's panel array from
        /// these buttons. Every group object returned by wmodel.GetGroupParameters must therefore
        /// have the same subgroups in the same order.
        /// </summary>
        private void InitParameters() {
            string[] headers = parameters.GetAllGroupHeadings();
            globalHeadingsButtons = new RibbonButton[headers.Length];
            globalParameterPanels = new ScrollViewer[headers.Length];
            for (int i = 0; i < headers.Length; i++) {
                string header = headers[i];
                globalHeadingsButtons[i] = new RibbonButton() {
                    Label = header, Width = 120, Height = 22, Background = i == 0 ? selectedBrush : unselectedBrush, ContextMenu = null
                };
                GlobalParameterSection.Items.Add(globalHeadingsButtons[i]);
                var paramPanel = new ParameterPanel();
                paramPanel.Init(parameters.GetSubGroupAt(i));
                var scrollViewer = new ScrollViewer {
                    Content = paramPanel,
                    VerticalAlignment = VerticalAlignment.Top
                };
                globalParameterPanels[i] = scrollViewer;
            }
            for (int i = 0; i < headers.Length; i++) {
                var inow = i;
                // Highlights the clicked heading, takes the old global panel out of MainPanel and
                // puts in the panel at the captured index inow.
                globalHeadingsButtons[i].Click += (sender, args) => {
                    ClearGlobalHeadings();
                    var button = (RibbonButton)sender;
                    button.Background = selectedBrush;
                    MainPanel.Children.Remove(globalParameterPanels[globalHeadingsIndex]);
                    globalHeadingsIndex = inow;
                    MainPanel.Children.Add(globalParameterPanels[globalHeadingsIndex]);
                };
            }

            string[] sheaders = groupParameters[0].GetAllGroupHeadings();
            groupHeadingsButtons = new RibbonButton[sheaders.Length];
            for (int i = 0; i < sheaders.Length; i++) {
                string header = sheaders[i];
                groupHeadingsButtons[i] = new RibbonButton() {
                    Label = header, Width = 120, Height = 22, Background = i == 0 ? selectedBrush : unselectedBrush, ContextMenu = null
                };
                GroupParameterSection.Items.Add(groupHeadingsButtons[i]);
            }
            // Must come after groupHeadingsButtons is filled, because the number of panels per
            // group is taken from its length.
            AddGroupParameterPanels(0);

            for (int i = 0; i < sheaders.Length; i++) {
                var inow = i;
                // Switches heading within the current group. The new groupHeadingsIndex then
                // applies to every group, because group buttons reuse it.
                groupHeadingsButtons[i].Click += (sender, args) => {
                    ClearGroupSpecificHeadings();
                    var button = (RibbonButton)sender;
                    button.Background = selectedBrush;
                    MainPanel.Children.Remove(groupParameterPanels[parameterGroupIndex][groupHeadingsIndex]);
                    groupHeadingsIndex = inow;
                    MainPanel.Children.Add(groupParameterPanels[parameterGroupIndex][groupHeadingsIndex]);
                };
            }
        }

        /// <summary>
        /// Builds one ParameterPanel per group heading from groupParameters[grp], so that entry
        /// must already exist. Dictionary.Add throws if grp already has panels, so this is only
        /// called for new groups.
        /// </summary>
        private void AddGroupParameterPanels(int grp) {
            groupParameterPanels.Add(grp, new ScrollViewer[groupHeadingsButtons.Length]);
            for (int j = 0; j < groupHeadingsButtons.Length; j++) {
                ParameterPanel ppanel = new ParameterPanel();
                ppanel.Init(groupParameters[grp].GetSubGroupAt(j));
                var sc = new ScrollViewer {
                    Content = ppanel,
                    VerticalAlignment = VerticalAlignment.Top
                };
                groupParameterPanels[grp][j] = sc;
            }
        }

        /// <summary>
        /// Only drops the dictionary entry. A panel of grp that is currently in MainPanel stays
        /// there.
        /// </summary>
        private void RemoveGroupParameterPanels(int grp) {
            groupParameterPanels.Remove(grp);
        }

        /// <summary>
        /// Resets every global heading button to the unselected colour. The caller then highlights
        /// the chosen one.
        /// </summary>
        private void ClearGlobalHeadings() {
            foreach (var button in globalHeadingsButtons) {
                button.Background = unselectedBrush;
            }
        }

        private void ClearGroupSpecificHeadings() {
            foreach (var button in groupHeadingsButtons) {
                button.Background = unselectedBrush;
            }
        }

        private void ClearGroupButtons() {
            foreach (var b in groupButtons.Values) {
                b.Background = unselectedBrush;
            }
        }

        /// <summary>
        /// Column names must match those written by UpdateRow. Column 0, "ID", is the column
        /// UpdateStep reads to match existing rows.
        /// </summary>
        private static DataTable2 InitProcessTable() {
            var mytable = new DataTable2("Processes", "");
            mytable.AddColumn("ID", 50, ColumnType.String, "Identifier of process.", Visibility.Visible);
            mytable.AddColumn("Start time", 130, ColumnType.String, "Time at which job started.", Visibility.Visible);
            mytable.AddColumn("Running time", 90, ColumnType.String, "Total running time of the process.", Visibility.Visible);
            mytable.AddColumn("Status", 70, ColumnType.String, "The status of the process (running/finished/error)", Visibility.Visible);
            mytable.AddColumn("Title", 250, ColumnType.String, "The name of the process.", Visibility.Visible);
            mytable.AddColumn("Description", 500, ColumnType.String, "Description of the input for the process.", Visibility.Visible);
            return mytable;
        }

        /// <summary>
        /// The column names are the keys that every other method uses to read and write rows.
        /// "Fraction" is declared Integer but always holds short values, and ReadTable casts it
        /// back to short.
        /// </summary>
        private static DataTable2 CreateFileTable() {
            var mytable = new DataTable2("File table", "Table containing all raw files that are being processed together.");
            mytable.AddColumn("File", 370, ColumnType.String, "File path of the raw file.", Visibility.Visible);
            mytable.AddColumn("Size", 80, ColumnType.String, "File size of the raw file.", Visibility.Visible);
            mytable.AddColumn("Exists", 60, ColumnType.Boolean, "The file path as it is stored in the mqpar.xml file might not be correct, e.g. after moving a complete project to another folder or disk. Here is is indicated which of the specified file paths do not point to actual files.", Visibility.Visible);
            mytable.AddColumn("Parameter group", 110, ColumnType.String, "The parameter group this raw file is associated with. " +
                "'Parameter group' is a concept which allows you to specify different parameter settings to different subsets of raw files. " +
                "For each parameter group you use in this table there will appear a new parameter group page in " +
                "the 'Group-specific parameters' section. To assign a parameter group to selected raw files " +
                "in the table use the right mouse button.", Visibility.Visible);
            mytable.AddColumn("Experiment", 110, ColumnType.String, "", Visibility.Visible);
            mytable.AddColumn("Fraction", 110, ColumnType.Integer, "", Visibility.Visible);
            return mytable;
        }
        

        /// <summary>
        /// The email settings button is only usable while email notification is switched on.
        /// </summary>
        private void EmailToggleButton_OnChecked(object sender, RoutedEventArgs e) {
            EmailButton.IsEnabled = true;
        }

        private void EmailToggleButton_OnUnchecked(object sender, RoutedEventArgs e) {
            EmailButton.IsEnabled = false;
        }

        /// <summary>
        /// Swaps MainPanel content from the previous tab to the newly selected one and remembers
        /// the new index for the next swap.
        /// </summary>
        private void Ribbon1_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {            
            int ind = Ribbon1.SelectedIndex;
            DeselectTab(previouslySelectedTabInd);
            SelectTab(ind);
            previouslySelectedTabInd = ind;
        }

        /// <summary>
        /// Asks for confirmation before closing. On yes, it stops work with null arguments and
        /// kills process if that is still running.
        /// </summary>
        private void DorleRaMainWindow_OnClosing(object sender, CancelEventArgs e) {
            var result = MessageBox.Show("Do you really want to exit?", "Please confirm...", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No) {
                e.Cancel = true;
            } else {
                e.Cancel = false;
                // Passing null event arguments makes StopButton_OnClick skip its own confirmation
                // dialog.
                StopButton_OnClick(null, null);
                if (process != null && !process.HasExited) {
                    process.Kill();
                    process = null;
                }
            }            
        }

        /// <summary>
        /// Locks every input while a run is active. Stop is left as the only enabled run control.
        /// Enable reverses each of these settings.
        /// </summary>
        private void Disable() {
            StartButton.IsEnabled = false;
            PartialProcessingButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            ProcessorsGroupBox.IsEnabled = false;
            DisableParameterPanels();
            InputDataGroup.IsEnabled = false;
            DesignFileGroup.IsEnabled = false;
            DesignEditGroup.IsEnabled = false;
            LoadParametersMenuItem.IsEnabled = false;
            if (viewerTab != null) {
                viewerTab.IsEnabled = false;
            }
        }

        /// <summary>
        /// Every ScrollViewer built in this class holds a ParameterPanel, so the casts hold. It
        /// covers all global panels and the panels of every group.
        /// </summary>
        private void DisableParameterPanels() {
            foreach (var scrollViewer in globalParameterPanels) {
                var paramPanel = (ParameterPanel)scrollViewer.Content;
                paramPanel.IsEnabled = false;
            }
            foreach (var scrollViewers in groupParameterPanels.Values) {
                foreach (var scrollViewer in scrollViewers) {
                    var paramPanel = (ParameterPanel)scrollViewer.Content;
                    paramPanel.IsEnabled = false;
                }
            }
        }

        private void Enable() {
            StartButton.IsEnabled = true;
            PartialProcessingButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            ProcessorsGroupBox.IsEnabled = true;
            EnableParameterPanels();
            InputDataGroup.IsEnabled = true;
            DesignFileGroup.IsEnabled = true;
            DesignEditGroup.IsEnabled = true;
            LoadParametersMenuItem.IsEnabled = true;
            if (viewerTab != null) {
                viewerTab.IsEnabled = true;
            }
        }

        private void EnableParameterPanels() {
            foreach (var scrollViewer in globalParameterPanels) {
                var paramPanel = (ParameterPanel)scrollViewer.Content;
                paramPanel.IsEnabled = true;
            }
            foreach (var scrollViewers in groupParameterPanels.Values) {
                foreach (var scrollViewer in scrollViewers) {
                    var paramPanel = (ParameterPanel)scrollViewer.Content;
                    paramPanel.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Copies the GUI state into the model's BasicParams. It is called on the worker thread by
        /// DoWork and on the UI thread by SaveParametersMenuItem_OnClick. Every GUI read goes
        /// through Dispatcher.Invoke, which runs inline when already on the UI thread.
        /// </summary>
        private void UpdateMqParameters() {
            string[] filePaths;
            int[] groupIndices;
            string[] experiments;
            short[] fractions;

            wmodel.InitParameters();
            ReadTable(out filePaths, out groupIndices, out experiments, out fractions);

            var basicGroupParams = new List<BasicGroupParams>();
            // Distinct group numbers from the table. One BasicGroupParams is built per number, in
            // the same order.
            int[] ind = ArrayUtils.UniqueValues(groupIndices);
            foreach (int gr in ind) {
                Dispatcher.Invoke(new Action(() => basicGroupParams.Add(wmodel.GetGroupParams(groupParameters[gr]))));
            }
            var basicGroupParamsca = basicGroupParams.ToArray();
            // Turns each row's group number into its position in ind. Rows in groups {0,3,3,7}
            // give ind {0,3,7} and indices {0,1,1,2}. Array.BinarySearch needs ind in ascending
            // order.
            for (int i = 0; i < groupIndices.Length; i++) {
                int index = Array.BinarySearch(ind, groupIndices[i]);
                groupIndices[i] = index;
            }

            wmodel.SetGroupParams(basicGroupParamsca);
            wmodel.BasicParams.FilePaths = filePaths;
            wmodel.BasicParams.ParamGroupIndices = groupIndices;
            wmodel.BasicParams.Experiments = experiments;
            wmodel.BasicParams.Fractions = fractions;

            int nThreads = 1;
            bool success = false;
            // The thread count comes from the text box. If it does not parse, the method returns
            // before the thread count, email settings and global parameters are written.
            Dispatcher.Invoke(new Action(() => success = int.TryParse(NumProcessorsBox.Text, out nThreads)));
            if (!success) {
                MessageBox.Show("Cannot parse number of threads.");
                return;
            }

            wmodel.BasicParams.numThreads = nThreads;

            bool sendEmail = false;
            // IsChecked is a nullable bool, and only an explicit true enables email.
            Dispatcher.Invoke(new Action(() => sendEmail = EmailToggleButton.IsChecked.GetValueOrDefault() && EmailToggleButton.IsChecked.HasValue));
            wmodel.BasicParams.sendEmail = sendEmail;
            wmodel.BasicParams.emailAddress = emailTo;
            wmodel.BasicParams.smtpHost = smtpServer;
            wmodel.BasicParams.emailFromAddress = emailFrom;
            wmodel.BasicParams.name = fileName;

            wmodel.BasicParams.dorleRaVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            
            // Global parameters are read into the model on the UI thread because they come from
            // GUI-bound parameter objects.
            Action work = () => wmodel.UpdateParameters(parameters);
            Dispatcher.Invoke(work);
        }

        /// <summary>
        /// Reads every file-table row on the UI thread into parallel arrays. The lambda fills local
        /// variables, which are then copied to the out parameters, because C# lambdas cannot
        /// capture out parameters. Experiments are trimmed, and group text such as "Group 2"
        /// becomes 2.
        /// </summary>
        internal void ReadTable(out string[] filePaths, out int[] groupIndices, out string[] experiments, out short[] fractions) {
            DataTable2 fileTabl = null;
            var n = 0;
            string[] filePaths2 = null;
            int[] groupIndices2 = null;
            string[] experiments2 = null;
            short[] fractions2 = null;
            Action read = () => {
                fileTabl = (DataTable2)fileTableView.TableModel;
                n = fileTabl.RowCount;
                filePaths2 = new string[n];
                groupIndices2 = new int[n];
                experiments2 = new string[n];
                fractions2 = new short[n];
                for (int i = 0; i < n; i++) {
                    DataRow2 row = fileTabl.GetRow(i);
                    string filePath = (string)row["File"];
                    string experiment = (string)row["Experiment"];
                    short fraction = (short)row["Fraction"];
                    int groupInd = ToGroup((string)row["Parameter group"]);
                    filePaths2[i] = filePath;
                    experiments2[i] = experiment.Trim();
                    fractions2[i] = fraction;
                    groupIndices2[i] = groupInd;
                }
            };
            Dispatcher.Invoke(read);            
            filePaths = filePaths2;
            groupIndices = groupIndices2;
            experiments = experiments2;
            fractions = fractions2;
            // If CalcBasePathPos gives more than 250 characters for any file, a message is shown
            // and an exception is thrown, so callers never get a table with such a path.
            foreach (var file in filePaths) {
                if (file.CalcBasePathPos().Length > 250) {
                    MessageBox.Show("Your fully qualified path is too long.");
                    throw new Exception("Your fully qualified path is too long.");
                }
            }
        }

        /// <summary>
        /// Parses the text after the first space, so "Group 12" gives 12. With no space, IndexOf
        /// returns -1 and the whole string is parsed.
        /// </summary>
        private static int ToGroup(string x) {
            int ind = x.IndexOf(' ');
            string x2 = x.Substring(ind + 1);
            return int.Parse(x2);
        }
        
        /// <summary>
        /// Worker-thread body of a run. It gathers parameters and resets the process folder, so old
        /// marker files cannot show up in the process table. It then starts polling, writes the
        /// parameter file into GlobalBaseFolder, makes sure the combined folder exists and builds
        /// the job list. It optionally lets the user choose a subset of jobs before running them,
        /// and finally sends the optional email.
        /// </summary>
        private void DoWork() {
            UpdateMqParameters();
            infoFolder = wmodel.BasicParams.ProcessFolder;
            if (Directory.Exists(infoFolder)) {
                try {
                    // A failed delete is reported and turned into an exception. This happens
                    // before the try block, so that finally does not run.
                    FileUtils.Rmdir(infoFolder);
                } catch (Exception) {
                    string str = string.Format("Cannot delete folder {0}. Please make sure no other processes are accessing it.", infoFolder);
                    MessageBox.Show(str);
                    throw new Exception(str);
                }                
            }
            // An empty process folder path leaves nothing to create, and UpdateStep then finds no
            // folder to read.
            if (!string.IsNullOrEmpty(infoFolder)) {
                Directory.CreateDirectory(infoFolder);
            }
            StartPerformanceTable();
            string parameterFilePath = Path.Combine(wmodel.BasicParams.GlobalBaseFolder, "mqpar.xml");
            wmodel.WriteParameterFile(parameterFilePath);
            if (!Directory.Exists(wmodel.BasicParams.CombinedFolder)) {
                Directory.CreateDirectory(wmodel.BasicParams.CombinedFolder);
            }
            var jobs = wmodel.GetAllJobs(wmodel.BasicParams.numThreads, parameterFilePath);
            ObdaLio.Basic.PartialProcessingControl ppf = null;
            // For partial processing, the job list is shown in place of MainPanel with the ribbon
            // and lower buttons disabled. This thread then sleeps until ClosePartialProcessing
            // clears blocked.
            if (editWorkflow) {
                Dispatcher.Invoke(new Action(() => {
                    ppf = new ObdaLio.Basic.PartialProcessingControl(jobs, this) {
                        Background = System.Windows.Media.Brushes.PaleGoldenrod
                    };
                    Ribbon1.IsEnabled = false;
                    LowerButtonPanel.IsEnabled = false;
                    MainPanel.Children.Clear();
                    MainPanel.Children.Add(ppf);
                }));
                editWorkflow = false;
                blocked = true;
                while (blocked) {
                    Thread.Sleep(updateSpeedMs);
                }
                Dispatcher.Invoke(new Action(() => {
                    Ribbon1.IsEnabled = true;
                    LowerButtonPanel.IsEnabled = true;
                    MainPanel.Children.Clear();
                    SelectTab(Ribbon1.SelectedIndex);
                }));
                // Dispatcher.Invoke is synchronous, so ppf has been assigned by now. On cancel the
                // GUI is re-enabled and nothing runs. On OK only the jobs at the chosen indices
                // are kept.
                if (ppf.Ok) {
                    jobs = new List<WorkDispatcher>(jobs.SubArray(ppf.GetIndices()));
                } else {
                    Dispatcher.Invoke(new Action(Enable));
                    return;
                }
            }
            try {
                Dispatcher.Invoke(new Action(() => { ProgressBar1.IsIndeterminate = true; }));
                workspace.SetJobs(jobs);
                workspace.Work(infoFolder);
                // Email goes out only if it is switched on and both addresses pass ValidEmail. The
                // summary file is attached only if it exists; otherwise null is passed.
                if (wmodel.BasicParams.sendEmail && ValidEmail(wmodel.BasicParams.emailAddress) && ValidEmail(wmodel.BasicParams.emailFromAddress)) {
                    string sumFile = Path.Combine(wmodel.BasicParams.TxtFolder, "summary.txt");
                    if (!File.Exists(sumFile)) {
                        sumFile = null;
                    }
                    NetworkingUtils.SendEmail(
                        wmodel.BasicParams.emailAddress,
                        "DorleRa job " + fileName + " is finished.",
                        "Dear DorleRa user,\n\n" +
                        "Thank you for running DorleRa. " +
                        "Your DorleRa run " + fileName + " finished successfully. " +
                        "Attached is the summary file. Have a nice day.",
                        sumFile,
                        wmodel.BasicParams.smtpHost,
                        wmodel.BasicParams.emailFromAddress,
                        password);
                }
                Dispatcher.Invoke(new Action(() => {
                                                  ProgressBar1.IsIndeterminate = false;
                                                  MessageBox.Show(this, "Done.");
                }));
            } catch (ThreadAbortException) {                                                
            }
            finally {
                // in any case, reenable the gui.
                if (!CheckAccess()) {
                    Dispatcher.Invoke(new Action(Enable));
                } else {
                    Enable();
                }
            }
        }

        /// <summary>
        /// Only checks that '@' and '.' both occur anywhere, so "a.b@c" passes and "a@b" fails.
        /// </summary>
        private static bool ValidEmail(string emailAddress) {
            return emailAddress.Contains("@") && emailAddress.Contains(".");
        }

        /// <summary>
        /// Adds one to the thread count. Text that does not parse is left as it is.
        /// </summary>
        private void Increase(object sender, RoutedEventArgs e) {
            int n1;
            if (int.TryParse(NumProcessorsBox.Text, out n1)) {
                NumProcessorsBox.Text = "" + (n1 + 1);
            }
        }

        private void Decrease(object sender, RoutedEventArgs e) {
            int n1;
            // Lowers the thread count but never below 1.
            if (int.TryParse(NumProcessorsBox.Text, out n1) && n1 > 1) {
                NumProcessorsBox.Text = "" + (n1 - 1);
            }
        }

        /// <summary>
        /// Runs the checks in order: framework version, at least one file, file suffixes accepted
        /// by the model, all Exists flags true, model parameter validation, write access to the
        /// first file's folder, and '.' as decimal separator. Each failure shows a message or
        /// simply returns, and nothing starts. On success the viewer is cleared, the GUI is
        /// disabled and DoWork starts on a new thread.
        /// </summary>
        private void StartButton_OnClick(object sender, RoutedEventArgs e) {
            if (!FileUtils.IsNet45OrNewer()) {
                Dispatcher.Invoke(new Action(() => MessageBox.Show(".NET 4.5 framework is not installed.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
                return;
            }

            if (!HasFiles) {
                Dispatcher.Invoke(new Action(() => MessageBox.Show("Please specify some raw files.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
                return;
            }

            string errStr = null;
            if (!wmodel.ValidSuffix(GetSuffixes(), ref errStr)) {
                Dispatcher.Invoke(new Action(() => MessageBox.Show(errStr, "Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
                return;
            }

            if (HasNonexistentFiles()) {
                Dispatcher.Invoke(new Action(() => MessageBox.Show("Some of the specified raw files do not exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
                return;
            }

            bool ok = wmodel.ValidateParams();
            if (!ok) {
                return;
            }

            string folder = BaseFolder;

            try {
                // Checks write access by creating and deleting a randomly named test folder next
                // to the raw files. It draws a new name while a file of that name exists.
                var r = new Random((int)DateTime.Now.Ticks);
                string testOutputFolder = Path.Combine(folder, "test_" + r.Next());
                while (File.Exists(testOutputFolder)) {
                    testOutputFolder = Path.Combine(folder, "test_" + r.Next());
                }
                Directory.CreateDirectory(testOutputFolder);
                Thread.Sleep(100);                
                FileUtils.Rmdir(testOutputFolder);
            } catch (Exception) {
                Dispatcher.Invoke(new Action(() => MessageBox.Show(string.Format("Cannot write into folder '{0}' presumably due to lack of permission.", folder))));
                return;
            }

            // Runs are refused unless the current culture's decimal separator is '.'. For example,
            // a ',' separator stops here.
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (!sep.Equals(".")) {
                Dispatcher.Invoke(new Action(() => {
                    MessageBox.Show(string.Format("You are using regional settings that have '{0}' as a decimal separator. Please change your regional settings to English.", sep));
                }));
                return;
            }

            if (viewerPanel != null) {
                viewerPanel.Clear();
            }
            Dispatcher.Invoke(new Action(Disable));
            workThread = new Thread(DoWork);
            workThread.Start();
            // Selecting index 3 goes through Ribbon1_OnSelectionChanged and shows the process
            // table.
            Ribbon1.SelectedIndex = 3;
        }

        /// <summary>
        /// Folder of the first table row, the text before its last backslash. "C:\d\a.raw" gives
        /// "C:\d". An empty table gives null.
        /// </summary>
        private string BaseFolder {
            get {
                var dtable = (DataTable2)fileTableView.TableModel;
                if (dtable.RowCount > 0) {
                    string filep = (string)dtable.GetRow(0)["File"];
                    return filep.Substring(0, filep.LastIndexOf("\\", StringComparison.InvariantCulture));
                }
                return null;
            }
        }

        /// <summary>
        /// Collects each distinct extension, from the last '.' onwards and including it, so "x.raw"
        /// gives ".raw".
        /// </summary>
        private IEnumerable<string> GetSuffixes() {
            var suffices = new HashSet<string>();
            foreach (var name in GetFilenames()) {
                string suffix = name.Substring(name.LastIndexOf('.'));
                if (!suffices.Contains(suffix)) {
                    suffices.Add(suffix);
                }
            }
            return suffices.ToArray();
        }

        /// <summary>
        /// File paths in table row order, read by column index.
        /// </summary>
        private string[] GetFilenames() {
            var fileTable = (DataTable2)fileTableView.TableModel;
            int columnIndex = fileTable.GetColumnIndex("File");
            var filePaths = new string[fileTable.RowCount];
            for (int i = 0; i < filePaths.Length; i++) {
                filePaths[i] = (string)fileTable.GetEntry(i, columnIndex);
            }
            return filePaths;
        }

        /// <summary>
        /// True as soon as one row has Exists false. The flag was set when the row was added or its
        /// folder changed, and it is not rechecked on disk.
        /// </summary>
        private bool HasNonexistentFiles() {
            var fileTable = (DataTable2)fileTableView.TableModel;
            int columnIndex = fileTable.GetColumnIndex("Exists");
            for (int i = 0; i < fileTable.RowCount; i++) {
                bool exists = (bool)fileTable.GetEntry(i, columnIndex);
                if (!exists) {
                    return true;
                }
            }
            return false;
        }

        private bool HasFiles {
            get {
                var fileTable = (DataTable2)fileTableView.TableModel;
                return fileTable.RowCount > 0;
            }
        }

        /// <summary>
        /// A null e means the caller already confirmed, as on window close. Otherwise the user is
        /// asked. It aborts the worker thread and the workspace, stops polling, kills unfinished
        /// processes listed in the marker files and re-enables the GUI.
        /// </summary>
        private void StopButton_OnClick(object sender, RoutedEventArgs e) {
            if (e != null) {
                var result = MessageBox.Show(this, "Do you really want to stop the calculations?", "Please confirm...", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No) {
                    return;
                }
            }
            if (workThread != null) {
                workThread.Abort();
                workThread = null;
            }
            if (wmodel != null) {
                workspace.Abort();
            }
            StopPerformanceTable();
            KillProcesses();
            Dispatcher.Invoke(new Action(() => { ProgressBar1.IsIndeterminate = false;}));
            Dispatcher.Invoke(new Action(Enable));
        }

        private void PartialProcessingButton_OnClick(object sender, RoutedEventArgs e) {
            // The flag makes DoWork show the job selection once all start checks have passed.
            editWorkflow = true;
            StartButton_OnClick(sender, e);
        }

        private void LoadButton_OnClick(object sender, RoutedEventArgs e) {
            OpenFiles();
            if (wmodel.DataType == MsDataType.Peptides) {
                NoFractions();
            }
        }

        /// <summary>
        /// Adds every selected file with the instrument guessed from the file names, and redraws
        /// the table even after a cancel.
        /// </summary>
        private void OpenFiles() {
            var diag = new OpenFileDialog {
                Multiselect = true,
                Filter = wmodel.GetFileDialogFilter()                
            };
            bool? dialogResult = diag.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                AddRawFiles(diag.FileNames, GetInstrument(diag.FileNames));
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// For each file, finds the first raw-file type whose suffix matches, ignoring case. Later
        /// matching files overwrite earlier ones, so the result comes from the last file that
        /// matched. It is null when none match.
        /// </summary>
        private static MsInstrument GetInstrument(IEnumerable<string> files) {
            MsInstrument instrument = null;
            RawFile[] rawFiles = RawFileUtil.GetRawFiles(false);
            foreach (string file in files) {
                string file1 = file.ToUpper();
                foreach (var rawFile in rawFiles) {
                    if (file1.EndsWith(rawFile.Suffix.ToUpper())) {
                        instrument = rawFile.DefaultInstrument;
                        break;
                    }
                }
            }
            return instrument;
        }

        /// <summary>
        /// New rows go to group 0 with an empty experiment and fraction short.MaxValue, the same
        /// value NoFractions writes. Groups are then rebuilt from the table and the instrument is
        /// applied.
        /// </summary>
        private void AddRawFiles(IEnumerable<string> fileNames, MsInstrument instrument) {
            foreach (var fileName in fileNames) {
                AddRawFile(fileName, 0, "", short.MaxValue);
            }
            const string groupHeader = "Parameter group";
            int columnindex = fileTableView.TableModel.GetColumnIndex(groupHeader);
            SetGroups(GetCurrentParamGroups(columnindex));
            SetInstrumentType(instrument);
        }

        /// <summary>
        /// Sets group 0's "Instrument type" choice to the instrument's position in
        /// MsInstrument.AllInstruments. A null or unlisted instrument, or a missing group 0,
        /// changes nothing.
        /// </summary>
        private void SetInstrumentType(MsInstrument instrument) {
            if (!groupParameters.ContainsKey(0)) {
                return;
            }
            int index = -1;
            for (int i = 0; i < MsInstrument.AllInstruments.Length; i++) {
                if (MsInstrument.AllInstruments[i].Equals(instrument)) {
                    index = i;
                    break;
                }
            }
            if (index < 0) {
                return;
            }
            var paramsh = groupParameters[0];
            SingleChoiceWithSubParams instrumentParam = paramsh.GetSingleChoiceWithSubParams("Instrument type");
            instrumentParam.Value = index;
            instrumentParam.UpdateControlFromValue();
        }

        /// <summary>
        /// Reconciles groups with the sorted list ginds, which is sorted in place, so the caller's
        /// array changes too. Old groups not in ginds are removed, and new ones get a button,
        /// parameters and panels. Old {0,2} with new {0,1} removes 2 and adds 1. An empty ginds,
        /// from an empty table, removes every group, group 0 included.
        /// </summary>
        public void SetGroups(int[] ginds) {
            Array.Sort(ginds);
            int[] oldGinds = groupParameters.Keys.ToArray();
            Array.Sort(oldGinds);
            foreach (int oldGind in oldGinds.Where(oldGind => Array.BinarySearch(ginds, oldGind) < 0)) {
                RemoveGroup(oldGind);
            }
            foreach (int gind in ginds.Where(gind => Array.BinarySearch(oldGinds, gind) < 0)) {
                AddGroup(gind);
            }
            // RemoveGroup leaves groupParameters alone, so the parameters of dropped groups are
            // removed here.
            foreach (int oldGind in oldGinds) {
                if (Array.BinarySearch(ginds, oldGind) < 0) {
                    if (groupParameters.ContainsKey(oldGind)) {
                        groupParameters.Remove(oldGind);
                    }
                }
            }
        }

        /// <summary>
        /// The new button is highlighted only if no other group button exists, for example after
        /// all groups were removed. Parameters must be added before the panels, which are built
        /// from them.
        /// </summary>
        private void AddGroup(int gind) {
            var b = CreateRibbonButton(gind, groupButtons.Count == 0);
            GroupButtonGroup.Items.Add(b);
            groupButtons.Add(gind, b);
            groupParameters.Add(gind, wmodel.GetGroupParameters());
            AddGroupParameterPanels(gind);
        }

        /// <summary>
        /// If the removed group was the current one and others remain, the first key in
        /// groupButtons' enumeration becomes current and is highlighted. The panel in MainPanel is
        /// not swapped here.
        /// </summary>
        private void RemoveGroup(int oldGind) {
            GroupButtonGroup.Items.Remove(groupButtons[oldGind]);
            groupButtons.Remove(oldGind);
            if (parameterGroupIndex == oldGind && groupButtons.Any()) {
                parameterGroupIndex = groupButtons.Keys.ToArray()[0];
                groupButtons[parameterGroupIndex].Background = selectedBrush;
            }
            RemoveGroupParameterPanels(oldGind);
        }

        /// <summary>
        /// Strips "Group" from each row's text and parses the rest, so "Group 3" gives 3. It
        /// returns the distinct numbers.
        /// </summary>
        private int[] GetCurrentParamGroups(int columnindex) {
            var grps = new List<int>();
            for (int i = 0; i < fileTableView.TableModel.RowCount; i++) {
                int col = int.Parse(((string)fileTableView.TableModel.GetEntry(i, columnindex)).Replace("Group", "").Trim());
                grps.Add(col);
            }
            return ArrayUtils.UniqueValues(grps);
        }

        /// <summary>
        /// Skips a path whose exact string is already in the table. A directory also counts as
        /// existing, but size is only shown for files.
        /// </summary>
        private void AddRawFile(string name, int group, string exp, short frac) {
            var fileTabl = (DataTable2)fileTableView.TableModel;
            for (int i = 0; i < fileTabl.RowCount; i++) {
                if (fileTabl.GetRow(i)["File"].Equals(name)) {
                    return; // no duplicates allowed
                }
            }
            DataRow2 row = fileTabl.NewRow();
            row["File"] = name;
            bool exists = File.Exists(name) || Directory.Exists(name);
            row["Exists"] = exists;
            row["Size"] = File.Exists(name) ? name.GetFileSizeString() : "";
            row["Parameter group"] = "Group " + group;
            row["Fraction"] = frac;
            row["Experiment"] = exp;
            fileTabl.AddRow(row);
        }

        private void LoadFolderButton_OnClick(object sender, RoutedEventArgs e) {
            OpenFolder();
            if (wmodel.DataType == MsDataType.Peptides) {
                NoFractions();
            }
        }

        /// <summary>
        /// Places the folder dialog just above and to the right of the file table's top-left
        /// corner.
        /// </summary>
        private void OpenFolder() {
            var diag = new FolderQueryWindow("");
            var f = fileTableView.PointToScreen(new Point(0, 0));
            diag.Top = f.Y - 40;
            diag.Left = f.X + 10;
            bool? dialogResult = diag.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                string path = diag.Value;
                AddRawFilesInFolder(path);
            }
        }

        /// <summary>
        /// Only the folder's direct children are considered. Subfolders count as candidates only
        /// when their names end in a raw-folder suffix.
        /// </summary>
        private void AddRawFilesInFolder(string path) {
            AddRawFiles(Directory.GetFiles(path), Directory.GetDirectories(path));
        }

        /// <summary>
        /// Keeps files whose names end in a raw-file suffix and folders whose names end in a
        /// raw-folder suffix, ignoring case. The instrument is the default of the last match. It
        /// returns whether anything was recognised. The inner AddRawFiles still runs with an empty
        /// list, which rebuilds groups, while SetInstrumentType does nothing for a null instrument.
        /// </summary>
        private bool AddRawFiles(IEnumerable<string> files, IEnumerable<string> folders) {
            var files1 = new List<string>();
            MsInstrument instrument = null;
            var rawFiles = RawFileUtil.GetRawFiles(false);
            foreach (string file in files) {
                string v = file;
                string file1 = v.ToUpper();
                bool found = false;
                foreach (var rawFile in rawFiles) {
                    if (file1.EndsWith(rawFile.Suffix.ToUpper())) {
                        instrument = rawFile.DefaultInstrument;
                        found = true;
                        break;
                    }
                }
                if (found) {
                    files1.Add(v);
                }
            }
            var rawFolders = RawFileUtil.GetRawFiles(true);
            foreach (string folder in folders) {
                var v = folder;
                string folder1 = v.ToUpper();
                bool found = false;
                foreach (var rawFolder in rawFolders) {
                    if (folder1.EndsWith(rawFolder.Suffix.ToUpper())) {
                        instrument = rawFolder.DefaultInstrument;
                        found = true;
                        break;
                    }
                }
                if (found) {
                    files1.Add(v);
                }
            }

            bool filesAdded = files1.Count > 0;
            AddRawFiles(files1.ToArray(), instrument);
            fileTableView.Invalidate(true);
            return filesAdded;
        }

        private void RemoveButton_OnClick(object sender, RoutedEventArgs e) {
            Delete();
        }

        /// <summary>
        /// Collects the selected rows before removing any, so removals cannot shift the indices
        /// still to be read.
        /// </summary>
        private void Delete() {
            var ftable = (DataTable2)fileTableView.TableModel;
            var rows = new List<DataRow2>();
            foreach (int indSelectedRow in fileTableView.GetSelectedRows()) {
                rows.Add(ftable.GetRow(indSelectedRow));
            }
            foreach (var row in rows) {
                ftable.RemoveRow(row);
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// Starts the dialog in the first selected row's folder. Each selected path then keeps its
        /// file name but moves to the chosen folder, so "C:\old\a.raw" with "D:\new" becomes
        /// "D:\new\a.raw".
        /// </summary>
        private void ChangeFolderButton_OnClick(object sender, RoutedEventArgs e) {
            var inds = fileTableView.GetSelectedRows();
            if (inds.Length == 0) {
                MessageBox.Show("Please select some rows.");
                return;
            }
            var tabl = (DataTable2)fileTableView.TableModel;
            string file = (string)tabl.GetRow(inds[0])["File"];
            string path = Path.GetDirectoryName(file);
            var diag = new FolderQueryWindow(path);
            var f = fileTableView.PointToScreen(new Point(0, 0));
            diag.Top = f.Y - 40;
            diag.Left = f.X + 130;
            bool? dialogResult = diag.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                string newPath = diag.Value;
                foreach (int i in inds) {
                    string file0 = (string)tabl.GetRow(i)["File"];
                    string file1 = Path.Combine(newPath, Path.GetFileName(file0));
                    DataRow2 row = tabl.GetRow(i);
                    row["File"] = file1;
                    // As in AddRawFile, a file or a directory counts as existing, and size is
                    // shown only for files.
                    bool exists = File.Exists(file1) || Directory.Exists(file1);
                    row["Exists"] = exists;
                    row["Size"] = File.Exists(file1) ? file1.GetFileSizeString() : "";
                }
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// Writes the template into a "combined" folder next to the first raw file, with the GUI
        /// disabled during the write.
        /// </summary>
        private void WriteTemplateButton_OnClick(object sender, RoutedEventArgs e) {
            var table = (DataTable2)fileTableView.TableModel;
            if (table.RowCount == 0) {
                MessageBox.Show("Please specify some raw files.");
                return;
            }
            string filesFolder;
            IEnumerable<string> names = GetFilenames(out filesFolder);
            Disable();
            bool written = WriteExperimentalDesignTemplate(filesFolder, names);
            if (written) {
                MessageBox.Show("Done writing a template file to "+ filesFolder + @"\experimentalDesignTemplate.txt");
            }
            Enable();
        }

        /// <summary>
        /// Creates the folder if needed and asks before overwriting. It writes a header and then
        /// one line per file with its name between the last backslash and the last dot plus two
        /// empty fields. "C:\d\run1.raw" gives "run1", a tab and another tab, leaving Fraction and
        /// Experiment blank.
        /// </summary>
        private static bool WriteExperimentalDesignTemplate(string path, IEnumerable<string> names) {
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }            
            string fileName = path + @"\experimentalDesignTemplate.txt";
            if (File.Exists(fileName)) {
                var result = MessageBox.Show("The file '" + fileName + "' exists. Are you sure you want to overwrite it.", "Please confirm", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No) {
                    return false;
                }
            }

            StreamWriter str;
            try {
                str = new StreamWriter(fileName);
            } catch (Exception) {
                MessageBox.Show(string.Format("Could not write file {0}. Maybe it already exists and is open in some other inferior software.", fileName));
                return false;
            }
            str.WriteLine("Name\tFraction\tExperiment");
            foreach (string name in names) {
                int ind = name.LastIndexOf("\\", StringComparison.Ordinal);
                int ind2 = name.LastIndexOf(".",  StringComparison.Ordinal);
                string qcname = name.Substring(ind + 1, ind2 - ind - 1);
                string line = qcname + "\t" + "\t";
                str.WriteLine(line);
            }
            str.Close();
            return true;
        }

        /// <summary>
        /// Needs at least one row, because it indexes fnames[0]. The caller checks RowCount first.
        /// </summary>
        private IEnumerable<string> GetFilenames(out string combinedFolder) {
            DataTable2 dtable = (DataTable2) fileTableView.TableModel;
            var fnames = new string[dtable.RowCount];
            for (int i = 0; i < fnames.Length; i++) {
                fnames[i] = (string) dtable.GetRow(i)["File"];
            }
            string f1 = fnames[0];
            combinedFolder = f1.Substring(0, f1.LastIndexOf("\\", StringComparison.InvariantCulture)) + @"\combined";
            return fnames;
        }

        /// <summary>
        /// Reads a tab-separated design file that must have a "Name" column. "Experiment" and
        /// "Fraction" are optional and are located by header, not by position. Fractions that do
        /// not parse become short.MaxValue. Rows are matched to the table by file name without
        /// extension, and names not in the table are skipped.
        /// </summary>
        private void ReadFromFileButton_OnClick(object sender, RoutedEventArgs e) {
            var diag = new OpenFileDialog { Title = "Read experimental design...", Filter = "Tab-separated text files|*.txt" };
            bool? dialogResult = diag.ShowDialog();
            if (!dialogResult.GetValueOrDefault() || !dialogResult.HasValue) {
                return;
            }
            string mfile = diag.FileName;
            try {
                if (!TabSep.HasColumn("Name", mfile, '\t')) {
                    MessageBox.Show("A 'Name' column is required in the experimental design file.");
                    return;
                }
            } catch (IOException) {
                MessageBox.Show("Cannot open file " + mfile + ". Is it open in another program, e.g. Excel?");
                return;
            }
            bool hasFractions = TabSep.HasColumn("Fraction", mfile, '\t');
            bool hasExperiments = TabSep.HasColumn("Experiment", mfile, '\t');
            string[] names = TabSep.GetColumn("Name", mfile, '\t');
            string[] exs = null;
            if (hasExperiments) {
                exs = TabSep.GetColumn("Experiment", mfile, '\t');
                for (int i = 0; i < exs.Length; i++) {
                    exs[i] = exs[i].Trim();
                }
            }
            short[] fracs = null;

            if (hasFractions) {
                var fracs1 = TabSep.GetColumn("Fraction", mfile, '\t');
                fracs = new short[fracs1.Length];
                for (int i = 0; i < fracs1.Length; i++) {
                    bool success = short.TryParse(fracs1[i], out fracs[i]);
                    if (!success) {
                        fracs[i] = short.MaxValue;
                    }
                }
            }
            var map = CreateNameToRowMap();
            var ftable = (DataTable2)fileTableView.TableModel;
            for (int i = 0; i < names.Length; i++) {
                if (!map.ContainsKey(names[i])) {
                    continue;
                }
                int ind = map[names[i]];
                DataRow2 row = ftable.GetRow(ind);
                if (hasExperiments) {
                    row["Experiment"] = exs[i];
                }
                if (hasFractions) {
                    row["Fraction"] = fracs[i];
                }
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// Maps each row's file name without folder or extension to its row index. Two rows whose
        /// names are equal without extension make Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, int> CreateNameToRowMap() {
            var dict = new Dictionary<string, int>();
            var ftable = (DataTable2)fileTableView.TableModel;
            for (int i = 0; i < ftable.RowCount; i++) {
                DataRow2 row = ftable.GetRow(i);
                string file = (string)row["File"];
                dict.Add(Path.GetFileNameWithoutExtension(file), i);
            }
            return dict;
        }

        /// <summary>
        /// Pre-fills the dialog with the first selected row's experiment, or empty text when
        /// nothing is selected. The trimmed answer is written to every selected row.
        /// </summary>
        private void SetExperimentButton_OnClick(object sender, RoutedEventArgs e) {
            int[] indSelectedRows = fileTableView.GetSelectedRows();
            const string header = "Experiment";
            int queryRowInd = -1;
            if (indSelectedRows != null && indSelectedRows.Length > 0) {
                queryRowInd = indSelectedRows.First();
            }
            string queryContent = "";
            if (queryRowInd != -1) {
                int colInd = fileTableView.TableModel.GetColumnIndex(header);
                queryContent = fileTableView.TableModel.GetEntry(queryRowInd, colInd).ToString();
            }
            var queryWindow = new StringQueryWindow(queryContent);
            var p = SetExperimentButton.PointToScreen(new Point(0, 0));
            queryWindow.Top = p.Y + 27;
            queryWindow.Left = p.X;
            bool? dialogResult = queryWindow.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                string queryResult = queryWindow.Value;
                SetSelectedExperiment(queryResult.Trim());
            }
        }

        private void SetFractionsButton_OnClick(object sender, RoutedEventArgs e) {
            var sel = fileTableView.GetSelectedRows();
            if (sel.Length == 0) {
                MessageBox.Show("Please select some rows.");
                return;
            }

            // Asks for a value range that SetSelectedFraction cycles through.
            var queryWindow = new IntMinMaxQueryWindow(1, 1, -1, short.MaxValue);
            var f = SetFractionsButton.PointToScreen(new Point(0, 0));
            queryWindow.Top = f.Y + 27;
            queryWindow.Left = f.X;
            bool? dialogResult = queryWindow.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                SetSelectedFraction(queryWindow.Value1, queryWindow.Value2);
            }
        }

        private void SetParameterButton_OnClick(object sender, RoutedEventArgs e) {
            var sel = fileTableView.GetSelectedRows();
            if (sel.Length == 0) {
                MessageBox.Show("Please select some rows.");
                return;
            }
            // The choices are fixed as "Group 0" to "Group 9". Assigning a new one creates that
            // group through SetGroups.
            var queryWindow = new SingleChoiceQueryWindow(new[] {
                "Group 0",
                "Group 1",
                "Group 2",
                "Group 3",
                "Group 4",
                "Group 5",
                "Group 6",
                "Group 7",
                "Group 8",
                "Group 9"
            }) { Label = "Parameter group" };
            var f = SetParameterButton.PointToScreen(new Point(0, 0));
            queryWindow.Top = f.Y + 27;
            queryWindow.Left = f.X;
            bool? dialogResult = queryWindow.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                SetSelectedParameterGroups(queryWindow.SelectedText);
            }
        }

        private void NoFractionsButton_OnClick(object sender, RoutedEventArgs e) {
            NoFractions();
        }

        /// <summary>
        /// Sets each row's experiment to its file name after StringUtils.RemoveCommonSubstrings
        /// across all names, and sets every fraction to short.MaxValue.
        /// </summary>
        private void NoFractions() {
            ITableModel model = fileTableView.TableModel;
            int columnindex1 = model.GetColumnIndex("File");
            int columnindex2 = model.GetColumnIndex("Experiment");
            int columnindex3 = model.GetColumnIndex("Fraction");
            var filenames = new string[model.RowCount];
            for (int i = 0; i < model.RowCount; i++) {
                string fullName = (string) model.GetEntry(i, columnindex1);
                filenames[i] = Path.GetFileName(fullName);
            }
            filenames = StringUtils.RemoveCommonSubstrings(filenames);
            for (int i = 0; i < model.RowCount; i++) {
                model.SetEntry(i, columnindex2, filenames[i]);
                model.SetEntry(i, columnindex3, short.MaxValue);
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// Writes the chosen group text to the selected rows and then reconciles groups, which adds
        /// and removes groups as needed.
        /// </summary>
        private void SetSelectedParameterGroups(string value) {
            const string header = "Parameter group";
            int columnindex = fileTableView.TableModel.GetColumnIndex(header);
            int[] sel = fileTableView.GetSelectedRows();
            foreach (int i in sel) {
                fileTableView.TableModel.SetEntry(i, columnindex, value);
            }
            fileTableView.Invalidate(true);
            SetGroups(GetCurrentParamGroups(columnindex));
        }

        private void SetSelectedExperiment(string value) {
            const string header = "Experiment";
            int columnindex = fileTableView.TableModel.GetColumnIndex(header);
            int[] sel = fileTableView.GetSelectedRows();
            foreach (int i in sel) {
                fileTableView.TableModel.SetEntry(i, columnindex, value);
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// Cycles fractions over the selected rows from value1 to value2. With 1 and 3 over five
        /// rows, cycle is 3 and the values are 1, 2, 3, 1, 2.
        /// </summary>
        private void SetSelectedFraction(int value1, int value2) {
            const string header = "Fraction";
            int columnindex = fileTableView.TableModel.GetColumnIndex(header);
            var cycle = value2 - value1 + 1;
            int i1 = 0;
            int[] sel = fileTableView.GetSelectedRows();
            foreach (int i in sel) {
                fileTableView.TableModel.SetEntry(i, columnindex, (short)(i1 % cycle + value1));
                i1++;
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// Brings the model up to date from the GUI first, so the written file matches what is on
        /// screen. The dialog opens in the global base folder when one is set.
        /// </summary>
        private void SaveParametersMenuItem_OnClick(object sender, RoutedEventArgs e) {
            UpdateMqParameters();
            var diag = new SaveFileDialog {
                FileName = "mqpar.xml",
                Filter = "DorleRa parameter file (*.xml)|*.xml"
            };
            if (wmodel.BasicParams.GlobalBaseFolder != null) {
                diag.InitialDirectory = wmodel.BasicParams.GlobalBaseFolder;
            }
            bool? dialogResult = diag.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                string str = diag.FileName;
                wmodel.WriteParameterFile(str);
            }
        }

        private void LoadParametersMenuItem_OnClick(object sender, RoutedEventArgs e) {
            var diag = new OpenFileDialog {
                Multiselect = false,
                Filter = "DorleRa parameter file (*.xml)|*.xml"
            };
            bool? dialogResult = diag.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                LoadParameters(diag.FileName);
            }
            // The title is refreshed even when the dialog was cancelled.
            SetTitle();
            InvalidateVisual();
        }

        /// <summary>
        /// The order matters. The table is cleared and refilled first, which creates the file's
        /// groups through SetGroups. The global and per-group values can then be pushed into the
        /// parameter objects that now exist. The thread count, email settings and session name
        /// follow, and the viewer reloads if its tab (index 4) is showing.
        /// </summary>
        private void LoadParameters(string filename) {
            ClearRawFileTable();
            wmodel.ReadParameterFile(filename);
            var bmodelParams1 = wmodel.BasicParams;
            AddRawFiles(bmodelParams1.FilePaths, bmodelParams1.Experiments, bmodelParams1.Fractions, bmodelParams1.ParamGroupIndices);
            wmodel.SetParametersInGui(parameters);
            foreach (var gind in groupParameters.Keys) {
                wmodel.SetGroupParamsInGui(gind, groupParameters[gind]);
            }
            SetExecutionDetails(bmodelParams1.numThreads, bmodelParams1.sendEmail, bmodelParams1.emailAddress, bmodelParams1.smtpHost, bmodelParams1.emailFromAddress);
            fileName = bmodelParams1.name;
            if (viewerPanel != null && Ribbon1.SelectedIndex == 4) {
                LoadIntoViewer();
            }
        }

        /// <summary>
        /// Restores the thread count, email addresses, server and email switch. The password is not
        /// part of this and keeps its current value.
        /// </summary>
        private void SetExecutionDetails(int numThreads, bool sendEmail, string emailAddress, string smtpHost, string emailFrom1) {
            NumProcessorsBox.Text = "" + numThreads;
            emailTo = emailAddress;
            smtpServer = smtpHost;
            emailFrom = emailFrom1;
            EmailToggleButton.IsChecked = sendEmail;
        }

        /// <summary>
        /// Copies all row references first and then removes them, so the loop over indices is not
        /// disturbed by removal.
        /// </summary>
        internal void ClearRawFileTable() {
            var ftable = (DataTable2)fileTableView.TableModel;
            var rows = new List<DataRow2>();
            for (int i = 0; i < ftable.RowCount; i++) {
                rows.Add(ftable.GetRow(i));
            }
            foreach (var row in rows) {
                ftable.RemoveRow(row);
            }
            fileTableView.Invalidate(true);
        }

        /// <summary>
        /// Adds rows from loaded parameters. Null experiments or fractions fall back to an empty
        /// experiment and short.MaxValue per row. groupIndices must have an entry for every file.
        /// </summary>
        internal void AddRawFiles(IList<string> fileNames, string[] experiments, short[] fractions, int[] groupIndices) {
            // A null file list adds nothing and leaves the groups unchanged.
            if (fileNames == null) {
                return;
            }
            for (int i = 0; i < fileNames.Count; i++) {
                AddRawFile(fileNames[i], groupIndices[i], experiments != null ? experiments[i] : "", fractions != null ? fractions[i] : short.MaxValue);
            }
            const string groupHeader = "Parameter group";
            int columnindex = fileTableView.TableModel.GetColumnIndex(groupHeader);
            // Creates a group for every group number in the loaded rows and drops groups that no
            // row uses.
            SetGroups(GetCurrentParamGroups(columnindex));
        }

        private void ShowAllActivitiesButton_OnClick(object sender, RoutedEventArgs e) {
            // The colour shows the state after the toggle. The next poll reads the new flag.
            ShowAllActivitiesButton.Background = showAllActivities ? unselectedBrush : selectedBrush;
            showAllActivities = !showAllActivities;
        }

        /// <summary>
        /// Stops any running poller first, so only one update thread exists at a time.
        /// </summary>
        public void StartPerformanceTable() {
            StopPerformanceTable();
            updateThread = new Thread(UpdateLoop);            
            updateThread.Start();
        }

        public void StopPerformanceTable() {
            if (updateThread != null) {
                updateThread.Abort();
                updateThread = null;
            }
        }
      
        /// <summary>
        /// Never returns on its own. It ends only when StopPerformanceTable aborts the thread.
        /// </summary>
        private void UpdateLoop() {
            while (true) {
                Thread.Sleep(updateSpeedMs);
                UpdateStep();
            }
        }

        /// <summary>
        /// Builds one entry per process from the marker files. Entries whose ID matches a table row
        /// update that row and are taken out of the dictionary, and the rest are appended as new
        /// rows. A read failure skips the refresh, and the redraw is marshalled to the UI thread
        /// with its errors ignored.
        /// </summary>
        private void UpdateStep() {
            if (infoFolder == null) {
                return;                
            }
            if (!Directory.Exists(infoFolder)) {
                return;
            }
            try {
                var runningProcesses = ReadProcessInfo();
                processTable.Clear();
                var ids = processTable.GetStringValuesInColumn(0);
                for (int i = 0; i < ids.Length; i++) {
                    if (runningProcesses.ContainsKey(ids[i])) {
                        var row = processTable.GetRow(i);
                        UpdateRow(row, runningProcesses[ids[i]]);
                        runningProcesses.Remove(ids[i]);
                    }
                }
                var remainingProcs = runningProcesses.GetValues();
                foreach (var pinfo in remainingProcs) {
                    var row = processTable.NewRow();
                    UpdateRow(row, pinfo);
                    processTable.AddRow(row);
                }
            } catch (Exception) {
                return;
            }            
            try {
                Dispatcher.Invoke(new Action(() => performanceTableView.Invalidate(true)));
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Status shows "Done" first, then "Error", then "Running". An error message replaces the
        /// description.
        /// </summary>
        private static void UpdateRow(DataRow2 row, MqProcessInfo pinfo) {
            row["ID"] = pinfo.Id;
            row["Start time"] = pinfo.StartTime.ToString(CultureInfo.InvariantCulture);
            row["Running time"] = StringUtils.GetTimeString(pinfo.RunningTime);
            row["Status"] = pinfo.Finished ? "Done" : pinfo.Error ? "Error" : "Running";            
            row["Title"] = pinfo.Title;
            row["Description"] = pinfo.Description;
            if (pinfo.ErrorMessage != null) {
                row["Description"] = pinfo.ErrorMessage;
            }
        }

        /// <summary>
        /// Treats each unfinished entry's Id as an operating-system process id and kills it. Parse
        /// or kill failures are ignored one by one, and a failure to read the folder ends the whole
        /// method quietly.
        /// </summary>
        public void KillProcesses() {
            try {
                var runningProcesses = ReadProcessInfo();
                foreach (var pinfo in runningProcesses.GetValues()) {
                    if (!pinfo.Finished) {
                        try {
                            Process process = Process.GetProcessById(int.Parse(pinfo.Id));
                            process.Kill();
                        } catch (Exception) {
                        }                        
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Lists processes from the marker files in infoFolder. A started marker is dropped when a
        /// matching finished or error marker exists. Still-started entries and errors are always
        /// listed, and finished ones only when showAllActivities is set. With a.started, a.finished
        /// and b.started, only b is listed unless finished ones are shown.
        /// </summary>
        private Dictionary<string, MqProcessInfo> ReadProcessInfo() {
            var runningProcesses = new Dictionary<string, MqProcessInfo>();
            if (infoFolder == null) {
                return runningProcesses;
            }
            var started = new List<string>(Directory.GetFiles(infoFolder, "*.started.txt"));            
            string[] finished = Directory.GetFiles(infoFolder, "*.finished.txt");
            string[] errors = Directory.GetFiles(infoFolder, "*.error.txt");

            foreach (string file in finished) {
                string f2 = file.Replace(".finished.", ".started.");
                if (File.Exists(f2) && started.Contains(f2)) {
                    started.Remove(f2);
                }
            }

            foreach (string file in errors) {
                string f2 = file.Replace(".error.", ".started.");
                if (File.Exists(f2) && started.Contains(f2)) {
                    started.Remove(f2);
                }
            }

            var toRemove = new List<string>();
            toRemove.AddRange(started);
            toRemove.AddRange(errors);
            if (showAllActivities) {
                toRemove.AddRange(finished);
            }
            foreach (string file in toRemove) {
                var pinfo = new MqProcessInfo(file);
                // Keys are MqProcessInfo.UniqueIdentifier. Dictionary.Add throws on a repeated
                // identifier, and UpdateStep's catch then skips that refresh.
                runningProcesses.Add(pinfo.UniqueIdentifier, pinfo);
            }
            return runningProcesses;
        }

        /// <summary>
        /// The title is "session - fixed title". When the viewer tab (index 4) shows a file, " -
        /// file" is added at the end.
        /// </summary>
        internal void SetTitle() {
            string title;
            if (viewerPanel != null && Ribbon1.SelectedIndex == 4 && !string.IsNullOrEmpty(viewerPanel.currentFilename)) {
                title = fileName + " - " + this.title + " - " + viewerPanel.currentFilename;
            } else {
                title = fileName + " - " + this.title;
            }
            Ribbon1.Title = title;
            RibbonWindow1.Title = title;
        }

        private void MinMaxButton_OnClick(object sender, RoutedEventArgs e) {
            Ribbon1.IsMinimized = !Ribbon1.IsMinimized;
        }

        private void HelpMenuItem_OnClick(object sender, RoutedEventArgs e) {
            Help();
        }        

        private void ExitMenuItem_OnClick(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Event-style handler whose sender carries the enabled state as a bool. Any other sender
        /// is ignored.
        /// </summary>
        public void EnableForm(object sender, EventArgs e) {
            if (sender is bool) {
                bool useit = (bool) sender;
                IsEnabled = useit;
            }
        }

        /// <summary>
        /// Releases the wait loop in DoWork, which then reads the control's result.
        /// </summary>
        public void ClosePartialProcessing () {
            blocked = false;
        }

        private void HelpButton_OnClick(object sender, RoutedEventArgs e) {
            Help();
        }

        /// <summary>
        /// Opens the online documentation only in non-release builds. Release builds do nothing.
        /// </summary>
        private static void Help() {
            if (BuildType.versionType != VersionType.Release) {
                NetworkingUtils.TryOpenUrl("http://www.docs.example/doc.html");
            }
        }

        /// <summary>
        /// Opens the rename dialog below the button with the current name. On OK the session name
        /// and title change.
        /// </summary>
        private void RenameButton_OnClick(object sender, RoutedEventArgs e) {
            var qw = new StringQueryWindow(fileName);
            var f = RenameButton.PointToScreen(new Point(0, 0));
            qw.Top = f.Y+27;
            qw.Left = f.X;
            bool? dialogResult = qw.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                fileName = qw.Value;
                SetTitle();
            }
        }

        /// <summary>
        /// Pre-fills the dialog with the stored settings. On OK all four values, password included,
        /// are kept in memory for UpdateMqParameters and DoWork.
        /// </summary>
        private void EmailButton_OnClick(object sender, RoutedEventArgs e) {
            var qw = new EmailQueryWindow
                     {
                         EmailTo = emailTo,
                         SmtpServer = smtpServer,
                         EmailFrom = emailFrom,
                         Password = password
                     };
            var f = EmailButton.PointToScreen(new Point(0, 0));
            qw.Top = f.Y -170;
            qw.Left = f.X;
            bool? dialogResult = qw.ShowDialog();
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue) {
                emailTo = qw.EmailTo;
                smtpServer = qw.SmtpServer;
                emailFrom = qw.EmailFrom;
                password = qw.Password;
            }
        }
    }
}
