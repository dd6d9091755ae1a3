/*
 * Start reads the run selected in the viewer, builds an analyzer from the settings and hands it,
 * together with copies of the other settings, to a background thread running Run. Run turns each
 * MS1 spectrum into a two-row array and passes it with its retention time to the analyzer. It
 * reports the first Topx candidates back as sequenced and repaints the viewer on the UI thread
 * through Invoke. The volatile stop flag is the only state shared with the UI: the Stop button and
 * closing the form set it, and the loop checks it before each scan. When the loop ends,
 * BeginInvoke puts the outcome in front of the last status text and re-enables Start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ObdaLio.Realtime;
using MsLib.Raw;

namespace ObdaLio.Viewer.Forms
{
    /// <summary>
    /// Replays the MS1 scans of the file selected in the viewer through a real-time analyzer, as
    /// an instrument would see them, and shows the traced peaks, the candidates and the precursors
    /// picked for sequencing on the map as the simulated time advances.
    /// </summary>
    public class RealtimeSimulationForm : Form
    {
        /// <summary>
        /// The selected index is the type passed to CreateAnalyzer: index 0 reaches
        /// IntensitySortedAnalyzer through the default branch, and indices 1 to 5 match the switch
        /// cases in this order.
        /// </summary>
        private static readonly string[] analyzerNames =
            { "Intensity sorted", "SILAC", "SILAC + isotope", "SILAC + SILAC", "SILAC + isotope + SILAC", "SILAC + SILAC + isotope" };
        /// <summary>
        /// Only the selected index is used; it is passed unchanged to viewer.RealtimeRepaint for
        /// every scan.
        /// </summary>
        private static readonly string[] coloringNames =
            { "Single colour", "By isotope cluster", "Isotope clusters only", "By label cluster", "Label clusters only" };
        private readonly ViewerControl viewer;
        /// <summary>
        /// Add places controls in pairs, so each label sits to the left of its input; statusLabel
        /// is added last and spans both columns.
        /// </summary>
        private readonly TableLayoutPanel panel = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoScroll = true };
        private readonly ComboBox analyzerBox = Combo(analyzerNames);
        private readonly ComboBox coloringBox = Combo(coloringNames);
        /// <summary>
        /// The value is cast to byte in Start, which the range 1 to 3 allows.
        /// </summary>
        private readonly NumericUpDown multiplicityBox = Number(1, 3, 1);
        private readonly TextBox labels1Box = new TextBox { Text = "Arg10,Lys8", Dock = DockStyle.Fill };
        private readonly TextBox labels2Box = new TextBox { Text = "Arg6,Lys4", Dock = DockStyle.Fill };
        private readonly NumericUpDown topxBox = Number(1, 100, 10);
        private readonly NumericUpDown minChargeBox = Number(1, 10, 2);
        private readonly NumericUpDown maxChargeBox = Number(1, 10, 6);
        private readonly NumericUpDown thresholdBox = Number(0, 1e9m, 0);
        /// <summary>
        /// Milliseconds slept after each scan has been drawn; 0 replays the scans without pause.
        /// </summary>
        private readonly NumericUpDown delayBox = Number(0, 5000, 50);
        private readonly Button startButton = new Button { Text = "Start", Dock = DockStyle.Fill };
        private readonly Button stopButton = new Button { Text = "Stop", Dock = DockStyle.Fill, Enabled = false };
        private readonly Label statusLabel = new Label { Dock = DockStyle.Fill, AutoSize = true };
        private Thread thread;
        /// <summary>
        /// Volatile because the UI thread writes it and the worker thread reads it in its loop
        /// condition.
        /// </summary>
        private volatile bool stop;

        public RealtimeSimulationForm(ViewerControl viewer)
        {
            this.viewer = viewer;
            Text = "Realtime simulation";
            Size = new Size(380, 420);
            StartPosition = FormStartPosition.CenterScreen;
            analyzerBox.SelectedIndex = 0;
            coloringBox.SelectedIndex = 1;
            Add("Analyzer", analyzerBox);
            Add("Multiplicity", multiplicityBox);
            Add("Heavy labels", labels1Box);
            Add("Medium labels", labels2Box);
            Add("Top x", topxBox);
            Add("Min. charge", minChargeBox);
            Add("Max. charge", maxChargeBox);
            Add("Intensity threshold", thresholdBox);
            Add("Delay per scan [ms]", delayBox);
            Add("Peak colouring", coloringBox);
            Add(startButton, stopButton);
            panel.Controls.Add(statusLabel);
            panel.SetColumnSpan(statusLabel, 2);
            Controls.Add(panel);
            startButton.Click += (s, e) => Start();
            // Stopping only sets the flag, so the worker finishes its current scan, including the
            // delay, before it ends.
            stopButton.Click += (s, e) => stop = true;
        }

        private static ComboBox Combo(string[] items)
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            box.Items.AddRange(items.Cast<object>().ToArray());
            return box;
        }

        private static NumericUpDown Number(decimal min, decimal max, decimal value)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Value = value, Dock = DockStyle.Fill };
        }

        private void Add(string label, Control c)
        {
            Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, c);
        }

        private void Add(Control c1, Control c2)
        {
            panel.Controls.Add(c1);
            panel.Controls.Add(c2);
        }

        /// <summary>
        /// Splits on commas, semicolons and spaces and drops empty entries: "Arg10, Lys8" gives two
        /// labels, and an empty box gives an empty array.
        /// </summary>
        private static string[] Labels(TextBox box)
        {
            return box.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Any type outside 1 to 5, including -1 when nothing is selected, yields the
        /// intensity-sorted analyzer.
        /// </summary>
        internal static RealTimeAnalyzer CreateAnalyzer(int type, byte multiplicity, string[] labels1, string[] labels2)
        {
            switch (type)
            {
                case 1:
                    return new SilacAnalyzer(multiplicity, labels1, labels2);
                case 2:
                    return new SilacIsotopeAnalyzer(multiplicity, labels1, labels2);
                case 3:
                    return new SilacSilacAnalyzer(multiplicity, labels1, labels2);
                case 4:
                    return new SilacIsotopeSilacAnalyzer(multiplicity, labels1, labels2);
                case 5:
                    return new SilacSilacIsotopeAnalyzer(multiplicity, labels1, labels2);
                default:
                    return new IntensitySortedAnalyzer(multiplicity, labels1, labels2);
            }
        }

        private void Start()
        {
            // Yields null when the viewer has no data or the data are not initialized yet, so the
            // check below covers both cases.
            RawFileLayer rawFile = viewer.HeatMapData == null || !viewer.HeatMapData.IsInitialized() ? null :
                viewer.HeatMapData.GetRawFileLayer(viewer.HeatMapData.selectedFileIndex);
            if (rawFile == null || rawFile.Ms1Count == 0)
            {
                statusLabel.Text = "No raw file with MS1 scans is selected in the viewer.";
                return;
            }
            // All settings are read here on the UI thread; changing the controls during a run
            // therefore has no effect on that run.
            RealTimeAnalyzer analyzer = CreateAnalyzer(analyzerBox.SelectedIndex, (byte)multiplicityBox.Value,
                Labels(labels1Box), Labels(labels2Box));
            analyzer.Topx = (int)topxBox.Value;
            analyzer.MinCharge = (int)minChargeBox.Value;
            analyzer.MaxCharge = (int)maxChargeBox.Value;
            analyzer.IntensityThreshold = (double)thresholdBox.Value;
            int coloring = coloringBox.SelectedIndex;
            int delay = (int)delayBox.Value;
            bool centroids = viewer.ReadCentroids;
            // The flag is reset before the thread starts so that a previous Stop does not end the
            // new run at once; disabling Start prevents a second concurrent run.
            stop = false;
            startButton.Enabled = false;
            stopButton.Enabled = true;
            // As a background thread it does not keep the process alive after the form and
            // application close.
            thread = new Thread(() => Run(analyzer, rawFile, centroids, coloring, delay)) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Feeds one MS1 scan after the other to the analyzer; the top x candidates of each scan are
        /// taken as sequenced, and the state is pushed to the map after every scan.
        /// </summary>
        private void Run(RealTimeAnalyzer analyzer, RawFileLayer rawFile, bool centroids, int coloring, int delay)
        {
            // Running total over all scans so far, shown in the status line.
            int sequencedCount = 0;
            string message;
            try
            {
                for (int i = 0; i < rawFile.Ms1Count && !stop; i++)
                {
                    rawFile.GetMs1SpectrumArray(i, centroids, out double[] masses, out float[] intensities);
                    // Row 0 holds the masses and row 1 the intensities, widened from float to
                    // double.
                    double[,] spec = new double[2, masses.Length];
                    for (int j = 0; j < masses.Length; j++)
                    {
                        spec[0, j] = masses[j];
                        spec[1, j] = intensities[j];
                    }
                    double time = rawFile.Ms1Rt[i];
                    // Materialized once because the candidates are counted, sliced and passed on
                    // to the repaint.
                    List<Candidate> candidates = analyzer.Next(spec, time).ToList();
                    // Takes the first Topx in the order the analyzer returns them; if fewer
                    // candidates exist, all of them are taken.
                    List<Candidate> sequenced = candidates.Take(analyzer.Topx).ToList();
                    // The analyzer learns which candidates were sequenced before it receives the
                    // next scan.
                    analyzer.SetSequencedCandidates(sequenced);
                    sequencedCount += sequenced.Count;
                    RealTimePeak[] peaks = analyzer.Peaks;
                    string status = $"Scan {i + 1} of {rawFile.Ms1Count}, time {time:0.00}: {peaks.Length} peaks, " +
                                    $"{candidates.Count} candidates, {sequencedCount} sequenced";
                    // Invoke blocks until the UI thread has drawn this scan, so the replay never
                    // runs ahead of the display. An exception here, as from the raw file or the
                    // analyzer, ends the loop in the catch below.
                    Invoke(new Action(() =>
                    {
                        viewer.RealtimeRepaint(time, peaks, coloring, candidates, sequenced);
                        statusLabel.Text = status;
                    }));
                    if (delay > 0)
                    {
                        Thread.Sleep(delay);
                    }
                }
                // Set only when the loop ends without an exception; stop tells a user stop from a
                // complete replay.
                message = stop ? "Stopped. " : "Finished. ";
            }
            catch (Exception e)
            {
                message = "Error: " + e.Message + " ";
            }
            // BeginInvoke does not wait for the UI thread; the message is prefixed, e.g.
            // "Finished. Scan 120 of 120, …".
            if (!IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    statusLabel.Text = message + statusLabel.Text;
                    startButton.Enabled = true;
                    stopButton.Enabled = false;
                }));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Lets the worker end after its current scan instead of drawing into a closing form.
            stop = true;
            base.OnFormClosing(e);
        }
    }
}
