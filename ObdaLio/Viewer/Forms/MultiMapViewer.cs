/*
 * Lays out one small heat-map plot per selected raw file in a grid inside mainPanel. Each plot has
 * a file-name label above it, each row a Time axis on the left and each column an m/z axis below,
 * all bound to the window range of ViewerMainPanel.HeatMap. RefreshPlot is the entry point: on
 * first use it selects all files and a near-square row count, then either builds the grid with
 * CreateTablePanel or only invalidates the existing plots. Changing NRows, PlotWidth or
 * PlotHeight, also through FitHeight, FitWidth, ZoomIn and ZoomOut, drops tablePanel, so the next
 * RefreshPlot rebuilds the grid at the new size.
 */
using System;
using System.Windows.Forms;
using BaseLib.Forms.Axis;
using BaseLib.Forms.Base;
using BaseLib.Forms.Scatter;
using BaseLib.Num;
using BaseLib.Param;
using BaseLib.Graphic;
using BaseLib.Util;
using System.Drawing;

namespace ObdaLio.Viewer.Forms
{
    public partial class MultiMapViewer : UserControl
    {
        /// <summary>
        /// Width of the left axis column and height of the bottom axis row, in pixels.
        /// </summary>
        private const int axisSize = 36;
        /// <summary>
        /// Height of the label row above each plot row.
        /// </summary>
        private const int nameHeight = 19;
        /// <summary>
        /// Width of the spacer column after each plot column; it holds no control in plot rows, so
        /// the black table background shows there as a separator line.
        /// </summary>
        private const int vertSpace = 1;

        /// <summary>
        /// Indices of the raw files to plot, in grid order; stays null until EnsureSelectedRawFiles
        /// fills it.
        /// </summary>
        private int[] selectedRawFiles = null;
        private int nrows = 0;
        private int plotWidth;
        private int plotHeight;
        private int ncols = 0;
        /// <summary>
        /// Null means the grid must be rebuilt on the next RefreshPlot.
        /// </summary>
        private TableLayoutPanel tablePanel = null;
        private NumericAxis[] rowAxis = null;
        private NumericAxis[] colAxis = null;
        private SmallMapControl[] plots = null;
        /// <summary>
        /// Must be set before RefreshPlot runs or any Window property is read, since these go
        /// through its HeatMap.
        /// </summary>
        private ViewerControl viewerMainPanel;

        public MultiMapViewer()
        {
            InitializeComponent();
            PlotWidth = 180;
            PlotHeight = 180;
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

        /// <summary>
        /// Current x range of the main heat map; CreateAxis copies this and the y range into each
        /// axis when the grid is built.
        /// </summary>
        internal double WindowXMin
        {
            get
            {
                return ViewerMainPanel.HeatMap.WindowXMin;
            }
        }

        internal double WindowXMax
        {
            get
            {
                return ViewerMainPanel.HeatMap.WindowXMax;
            }
        }

        internal double WindowYMin
        {
            get
            {
                return ViewerMainPanel.HeatMap.WindowYMin;
            }
        }

        internal double WindowYMax
        {
            get
            {
                return ViewerMainPanel.HeatMap.WindowYMax;
            }
        }

        /// <summary>
        /// Builds the whole grid with layout suspended. Column 0 holds row axes, column 2c+1 the
        /// plots of column c and 2c+2 spacers; row 2r holds labels, 2r+1 plots, and the last row
        /// 2*nrows the m/z axes. For 2 rows and 3 columns this gives 5 rows and 7 columns, matching
        /// the style counts added below.
        /// </summary>
        private void CreateTablePanel()
        {
            tablePanel = new TableLayoutPanel();
            tablePanel.SuspendLayout();
            // Removes the previous grid so a rebuild does not stack tables.
            mainPanel.Controls.Clear();
            mainPanel.Controls.Add(tablePanel);
            mainPanel.BackColor = Color.White;
            tablePanel.BackColor = Color.White;
            tablePanel.RowCount = 2 * nrows + 1;
            tablePanel.ColumnCount = 2 * ncols + 1;
            tablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, axisSize));
            for (int i = 0; i < ncols; i++)
            {
                tablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, PlotWidth));
                tablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, vertSpace));
            }
            tablePanel.Location = new System.Drawing.Point(3, 3);
            tablePanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            tablePanel.Name = "tablePanel";
            for (int i = 0; i < nrows; i++)
            {
                tablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, nameHeight));
                tablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, PlotHeight));
            }
            tablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, axisSize));
            // For 3 columns and 2 rows of 180x180: width 36 + 3*181 - 1 = 578, height 36 + 2*199 =
            // 434; the trailing spacer is not counted.
            tablePanel.Size = new System.Drawing.Size(axisSize + ncols * (PlotWidth + vertSpace) - vertSpace, axisSize + nrows * (PlotHeight + nameHeight));
            tablePanel.TabIndex = 1;
            this.plots = new SmallMapControl[this.selectedRawFiles.Length];
            this.rowAxis = new NumericAxis[nrows];
            this.colAxis = new NumericAxis[ncols];
            string[] strs = new string[selectedRawFiles.Length];
            for (int i = 0; i < selectedRawFiles.Length; i++)
            {
                strs[i] = ViewerMainPanel.HeatMapData.GetRawFileName(selectedRawFiles[i]);
            }
            // Labels are the file names after StringUtils.RemoveCommonSubstrings, kept in the same
            // order as selectedRawFiles.
            strs = StringUtils.RemoveCommonSubstrings(strs);
            for (int i = 0; i < selectedRawFiles.Length; i++)
            {
                SmallMapControl plot = this.CreatePlot(selectedRawFiles[i]);
                // Fills row by row: with 3 columns, position 4 gives c 1 and r 1, so the plot goes
                // to cell (3, 3) and its label to (3, 2).
                int c = i % ncols;
                int r = i / ncols;
                tablePanel.Controls.Add(plot, 2 * c + 1, 2 * r + 1);
                plot.Dock = DockStyle.Fill;
                this.plots[i] = plot;
                Panel panel = new Panel();
                panel.BackColor = Color.White;
                panel.Margin = new System.Windows.Forms.Padding(0);
                panel.Dock = DockStyle.Fill;
                Label label = new Label();
                label.Text = strs[i];
                label.Dock = DockStyle.Fill;
                panel.Controls.Add(label);
                tablePanel.Controls.Add(panel, 2 * c + 1, 2 * r);
            }
            // Grid cells past the last file get white panels in both the plot and label cell so
            // the black background does not show there.
            for (int i = selectedRawFiles.Length; i < nrows * ncols; i++)
            {
                int c = i % ncols;
                int r = i / ncols;
                Panel panel = new Panel();
                panel.BackColor = Color.White;
                panel.Dock = DockStyle.Fill;
                panel.Margin = new System.Windows.Forms.Padding(0);
                tablePanel.Controls.Add(panel, 2 * c + 1, 2 * r + 1);
                Panel panel1 = new Panel();
                panel1.BackColor = Color.White;
                panel1.Dock = DockStyle.Fill;
                panel1.Margin = new System.Windows.Forms.Padding(0);
                tablePanel.Controls.Add(panel1, 2 * c + 1, 2 * r);
            }
            // Each plot row gets a left Time axis and a blank panel beside its label row.
            for (int r = 0; r < nrows; r++)
            {
                NumericAxis axis = CreateAxis(false);
                rowAxis[r] = axis;
                tablePanel.Controls.Add(axis, 0, 2 * r + 1);
                Panel panel = new Panel();
                panel.BackColor = Color.White;
                panel.Margin = new Padding(0);
                tablePanel.Controls.Add(panel, 0, 2 * r);
            }
            for (int c = 0; c < ncols; c++)
            {
                NumericAxis axis = CreateAxis(true);
                colAxis[c] = axis;
                // The white panel at column 2c covers the corner cell for c 0 and the spacer cells
                // of the axis row otherwise.
                tablePanel.Controls.Add(axis, 2 * c + 1, 2 * nrows);
                Panel panel = new Panel();
                panel.BackColor = Color.White;
                panel.Margin = new System.Windows.Forms.Padding(0);
                panel.Dock = DockStyle.Fill;
                tablePanel.Controls.Add(panel, 2 * c, 2 * nrows);
            }
            // Black only shows where a cell has no control.
            tablePanel.BackColor = BackgroundColor;
            tablePanel.ResumeLayout(true);
            // Needs a Parent; the parent lays out again to pick up the new table size.
            this.Parent.PerformLayout();
        }

        private static Color BackgroundColor
        {
            get
            {
                return Color.Black;
            }
        }

        /// <summary>
        /// col true gives a bottom m/z axis over the heat map's x window; false gives a left Time
        /// axis over its y window, drawn reversed. Both start zoomed to the full window, with no
        /// zero point.
        /// </summary>
        private NumericAxis CreateAxis(bool col)
        {
            NumericAxis result = new NumericAxis();
            result.BackColor = System.Drawing.Color.White;
            result.Dock = DockStyle.Fill;
            result.ForeColor = System.Drawing.Color.Black;
            result.Margin = new System.Windows.Forms.Padding(0);
            result.Name = col ? "m/z" : "Time";
            result.Size = new System.Drawing.Size(96, 38);
            result.TabIndex = 12;
            result.GetView().Positioning = col ? AxisPositioning.Bottom : AxisPositioning.Left;
            result.GetView().Reverse = col ? false : true;
            result.GetView().Text = result.Name;
            result.GetView().numbersFont = new Font("Arial", 8f, FontStyle.Regular);
            result.GetView().labelFont = new Font("Arial Unicode MS", 8f, FontStyle.Regular);
            result.GetView().TotalMax = col ? WindowXMax : WindowYMax;
            result.GetView().TotalMin = col ? WindowXMin : WindowYMin;
            result.GetView().ZeroPoint = double.NaN;
            result.GetView().ZoomMax = result.GetView().TotalMax;
            result.GetView().ZoomMin = result.GetView().TotalMin;
            result.GetView().ZoomType = AxisZoomType.Zoom;
            return result;
        }

        /// <summary>
        /// Each plot shares ViewerMainPanel and is told which raw file to draw through RunIndex.
        /// </summary>
        private SmallMapControl CreatePlot(int fileIndex)
        {
            SmallMapControl msControl = new SmallMapControl();
            msControl.BackColor = Color.FromArgb(247, 247, 247);
            msControl.Dock = DockStyle.Fill;
            msControl.Margin = new System.Windows.Forms.Padding(0);
            msControl.Name = "plot";
            msControl.Text = "plot";
            msControl.ViewerMainPanel = this.ViewerMainPanel;
            msControl.RunIndex = fileIndex;
            return msControl;
        }

        public int NRows
        {
            get
            {
                return nrows;
            }
            // Recomputes ncols as the ceiling of files over rows, e.g. 7 files in 3 rows give 6/3
            // + 1 = 3 columns; the value must be nonzero once files are selected.
            set
            {
                tablePanel = null;
                nrows = value;
                if (selectedRawFiles != null)
                {
                    ncols = (selectedRawFiles.Length - 1) / NRows + 1;
                }
            }
        }

        public int PlotWidth
        {
            get
            {
                return plotWidth;
            }
            set
            {
                tablePanel = null;
                plotWidth = value;
            }
        }

        public int PlotHeight
        {
            get
            {
                return plotHeight;
            }
            set
            {
                tablePanel = null;
                plotHeight = value;
            }
        }

        /// <summary>
        /// Shows a message and stops when no raw files are loaded.
        /// </summary>
        internal void RefreshPlot()
        {
            if (ViewerMainPanel.RawFileCount == 0)
            {
                MessageBox.Show("Please load some raw files.");
                return;
            }
            // A NaN x window is taken from the main view first, because the axes built below copy
            // it.
            if (Double.IsNaN(WindowXMin))
            {
                ViewerMainPanel.SetWindowFromView();
            }
            EnsureSelectedRawFiles();
            if (tablePanel == null)
            {
                // first plot or rows or columns changed.
                CreateTablePanel();
            }
            else
            {
                // Same grid: only the plots' data are invalidated, while the axes keep the range
                // they were built with.
                foreach (SmallMapControl plot in plots)
                {
                    plot.InvalidateData(true);
                }
            }
            this.PerformLayout();
            this.Invalidate(true);
        }

        /// <summary>
        /// Acts only while selectedRawFiles is null: selects ArrayUtils.ConsecutiveInts(n) and, if
        /// NRows is unset, uses the rounded square root of the file count, e.g. 7 files give 2.65,
        /// so 3 rows and 3 columns, shown on the rows button.
        /// </summary>
        private void EnsureSelectedRawFiles()
        {
            if (selectedRawFiles == null)
            {
                int n = ViewerMainPanel.RawFileCount;
                selectedRawFiles = ArrayUtils.ConsecutiveInts(n);
                if (NRows == 0)
                {
                    NRows = (int)Math.Round(Math.Sqrt(n));
                    ViewerMainPanel.multiMapRowsButton.Label = "" + nrows;
                }
                // Computed here as well because the NRows setter skips ncols when the row count
                // was set before any files were selected.
                ncols = (n - 1) / NRows + 1;
            }
        }


        /// <summary>
        /// Plots not yet created are skipped.
        /// </summary>
        public void InvalidateImages()
        {
            if (plots == null) return;
            foreach (SmallMapControl plot in plots)
            {
                if (plot == null) continue;
                plot.InvalidateImage();
            }
        }

        /// <summary>
        /// Integer division: height 434 with 2 rows gives 398/2 - 19 - 1 = 179.
        /// </summary>
        public void FitHeight()
        {
            PlotHeight = (Height - axisSize) / NRows - nameHeight - vertSpace;
        }

        /// <summary>
        /// Width 578 with 3 columns gives 542/3 - 1 - 1 = 178.
        /// </summary>
        public void FitWidth()
        {
            PlotWidth = (Width - axisSize) / ncols - vertSpace - vertSpace;
        }

        /// <summary>
        /// Grows each side by 30 percent, rounded: 180 becomes 234. Each setter drops the grid, so
        /// a RefreshPlot must follow to show it.
        /// </summary>
        public void ZoomIn()
        {
            PlotWidth += (int)Math.Round(PlotWidth * 0.3);
            PlotHeight += (int)Math.Round(PlotHeight * 0.3);
   
        }
        /// <summary>
        /// Shrinks each side by 30 percent with a floor of 10 pixels: 180 becomes 126, while 12
        /// becomes 8 and then 10.
        /// </summary>
        public void ZoomOut()
        {
            PlotWidth -= (int)Math.Round(PlotWidth * 0.3);
            PlotWidth = Math.Max(PlotWidth, 10);
            PlotHeight -= (int)Math.Round(PlotHeight * 0.3);
            PlotHeight = Math.Max(PlotHeight, 10);
        }

        /// <summary>
        /// Exports the whole grid, including labels and axes.
        /// </summary>
        public void SaveImage()
        {
            Utils.Util.ExportGraphics.ExportGraphic(tablePanel, "MultiMap", true);
        }

        public void SelectFiles()
        {

        }
    }
}
