/*
 * Lets the user pick a contiguous range of jobs through 1-based start and stop spinners and a
 * single-select job table kept in step with them. Start snaps to jobs marked as fallback
 * positions, and both handlers keep start no greater than stop. OK and Cancel record the outcome
 * in Ok and ask the main window to close the control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BaseLib.Forms.Table;
using BaseLib.Util;
using BaseLib.Wpf;
using ObdaLio.Common;

namespace ObdaLio.Basic
{
    public partial class PartialProcessingControl
    {
        private readonly DorleRaMainWindow mainWindow;
        private readonly IList<WorkDispatcher> jobs;

        public bool Ok { get; set; }

        /// <summary>
        /// Last start value seen by the start handler, used to tell up from down; it begins at 0,
        /// so the first change counts as upward.
        /// </summary>
        private decimal prevVal;

        public PartialProcessingControl(IList<WorkDispatcher> jobs, DorleRaMainWindow mainWindow)
        {
            InitializeComponent();
            this.jobs = jobs;
            this.mainWindow = mainWindow;
            StartNumericUpDown.Minimum = 1;
            StopNumericUpDown.Minimum = 1;
            StartNumericUpDown.Maximum = jobs.Count;
            StopNumericUpDown.Maximum = jobs.Count;
            StartNumericUpDown.Value = 1;
            StopNumericUpDown.Value = jobs.Count;
            TableView1.TableModel = CreateTable(jobs);
            TableView1.ColumnHeaderHeight = 33;
            TableView1.Sortable = false;
            TableView1.MultiSelect = false;
            TableView1.SelectionChanged += TableView1SelectionChanged;
        }

        private void TableView1SelectionChanged(object sender, EventArgs e)
        {
            var ind = TableView1.GetSelectedRows();
            if (ind.Length == 0)
            {
                return;
            }
            // Table rows are zero-based and the spinners 1-based, so row 0 sets start to 1; stop
            // is raised if it would fall below start.
            var start = ind[0]+1;
            StartNumericUpDown.Value = start;
            StopNumericUpDown.Value = Math.Max(StopNumericUpDown.Value, start);
        }

        private static ITableModel CreateTable(IEnumerable<WorkDispatcher> jobs)
        {
            var table = new DataTable2("Job table", "");
            table.AddColumn("Job name", 370, ColumnType.String, "The tasks that are performed in the given order.");

            foreach (var job in jobs)
            {
                var row = table.NewRow();
                row["Job name"] = job.GetMessagePrefix();
                table.AddRow(row);
            }

            return table;
        }

        public int[] GetIndices()
        {
            int[] result = null;
            // Reads the spinners through the UI dispatcher so that the method can be called from a
            // worker thread. Invoke blocks until the lambda has run, so result is set before it is
            // returned.
            Dispatcher.Invoke(new Action(() =>
            {
                // Start is converted to a zero-based index; stop is passed unchanged.
                result = ArrayUtils.ConsecutiveInts((int)StartNumericUpDown.Value - 1, (int)StopNumericUpDown.Value);
            }));
            return result;
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            Ok = true;
            mainWindow.ClosePartialProcessing();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            Ok = false;
            mainWindow.ClosePartialProcessing();
        }

        private void StopNumericUpDown_OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (StopNumericUpDown.Value < StartNumericUpDown.Value)
            {
                StartNumericUpDown.Value = StopNumericUpDown.Value;
            }
        }

        private void StartNumericUpDown_OnValueChanged(object sender, RoutedEventArgs e)
        {
            // Snaps in the direction of travel. For example, with jobs 1 and 4 marked as fallback,
            // moving start from 1 to 2 steps on through 3 to 4, and moving it down from 4 to 3
            // steps back to 1. Both loops stop at the spinner limits.
            var up = prevVal < StartNumericUpDown.Value;
            if (up)
            {
                while (StartNumericUpDown.Value < StartNumericUpDown.Maximum && !jobs[(int)StartNumericUpDown.Value - 1].IsFallbackPosition)
                {
                    StartNumericUpDown.Value++;
                }
            }
            else
            {
                while (StartNumericUpDown.Value > StartNumericUpDown.Minimum && !jobs[(int)StartNumericUpDown.Value - 1].IsFallbackPosition)
                {
                    StartNumericUpDown.Value--;
                }
            }

            if (StopNumericUpDown.Value < StartNumericUpDown.Value)
            {
                StopNumericUpDown.Value = StartNumericUpDown.Value;
            }
            var ind = (int)StartNumericUpDown.Value - 1;
            if (ind < TableView1.RowCount)
            {
                TableView1.SetSelectedRows(new[] { ind });
                TableView1.Invalidate(true);
            }
            prevVal = StartNumericUpDown.Value;
        }
    }
}
