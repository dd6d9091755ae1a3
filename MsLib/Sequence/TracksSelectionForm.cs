/*
 * Provides a tool window that lists display tracks as rows of a two-column table holding a name
 * and a visible flag. Init adds four fixed tracks, then one hidden row per UniProt feature type,
 * named with a "UniProt:" prefix. The add and remove buttons set the flag on the selected rows and
 * then call SequenceControl.TracksChanged. TrackCount counts the checked rows, and GetTracks turns
 * them into DisplayTrack objects in row order. Closing only hides the window, so its state
 * persists.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLib.Forms.Table;

namespace MsLib.Sequence {
	public class TracksSelectionForm : Form {
		public SequenceControl SequenceWindow { get; set; }
		/// <summary>
		/// Number of fixed rows that Init adds before the feature rows; the UniProt loop in
		/// GetTracks starts at this row.
		/// </summary>
		public static int numFixedItems = 4;

		private readonly DataTable2 table;
		private ToolStrip toolStrip1;
		private ToolStripButton addButton;
		private ToolStripButton removeButton;
		private TableView tracksTableView;

		private System.ComponentModel.IContainer components = null;

		public TracksSelectionForm() {
			InitializeComponent();
			tracksTableView.ColumnHeaderHeight = 22;
			// GetTracks reads the fixed tracks by row position, so the rows must keep the order
			// Init gave them.
			tracksTableView.Sortable = false;
			table = CreateTableModel();
			tracksTableView.TableModel = table;
		}

		private static DataTable2 CreateTableModel() {
			var result = new DataTable2("TracksTable", "");
			result.AddColumn("Name", 215, ColumnType.String, "", System.Windows.Visibility.Visible);
			result.AddColumn("Visible", 50, ColumnType.Boolean, "", System.Windows.Visibility.Visible);
			return result;
		}

		/// <summary>
		/// Cancels the close and hides the form, keeping the instance and its table for the next
		/// time it is shown.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			e.Cancel = true;
			Visible = false;
		}

		public TableView TracksTableView {
			get {
				return tracksTableView;
			}
		}

		/// <summary>
		/// Column 1 holds the visible flag as a bool.
		/// </summary>
		public int TrackCount {
			get {
				int count = 0;
				for (int i = 0; i < table.RowCount; i++) {
					if ((bool) table.GetEntry(i, 1))
						count++;
				}
				return count;
			}
		}
		/// <summary>
		/// Each call appends rows, so it is meant to run once; the fixed rows must come first, in
		/// this order, to match GetTracks.
		/// </summary>
		public void Init(BaseLib.Parse.Uniprot.FeatureType[] allFeatureTypes1) {
			AddRow("Sequence", true);
			AddRow("Known mods", true);
			AddRow("Measured mods", true);
			AddRow("Domains", true);
			foreach (var f in allFeatureTypes1)
				AddRow("UniProt:" + f.UniprotName, false);
		}

		public void AddRow(string name, bool visible) {
			var row = table.NewRow();
			row["Name"] = name;
			row["Visible"] = visible;
			table.AddRow(row);
		}

		private void AddButtonClick(object sender, EventArgs e) {
			var selRows = tracksTableView.GetSelectedRows();
			if (selRows.Length == 0) {
				MessageBox.Show("Please select some rows.");
				return;
			}
			foreach (int rowInd in selRows) {
				table.SetEntry(rowInd, 1, true);
			}
			// SequenceWindow must be set, which SequenceControl does when it creates this form.
			SequenceWindow.TracksChanged();
		}

		private void RemoveButtonClick(object sender, EventArgs e) {
			var selRows = tracksTableView.GetSelectedRows();
			if (selRows.Length == 0) {
				MessageBox.Show("Please select some rows.");
				return;
			}
			foreach (int rowInd in selRows) {
				table.SetEntry(rowInd, 1, false);
			}
			SequenceWindow.TracksChanged();
		}

		internal DisplayTrack[] GetTracks() {
			var result = new List<DisplayTrack>();
			// Rows 0 to 3 are assumed to be, in order, Sequence, Known mods, Measured mods and
			// Domains, as Init adds them.
			if ((bool) table.GetEntry(0, 1))
				result.Add(new DisplayTrackSequence());
			if ((bool)table.GetEntry(1, 1))
				result.Add(new DisplayTrackKnownMods());
			if ((bool)table.GetEntry(2, 1))
				result.Add(new DisplayTrackMeasuredMods());
			if ((bool)table.GetEntry(3, 1))
				result.Add(new DisplayTrackPfamDomains());
			for (int i = numFixedItems; i < table.RowCount; i++) {
				if ((bool) table.GetEntry(i, 1))
					result.Add(new DisplayTrackUniprotFeature((string) table.GetEntry(i, 0)));
			}
			return result.ToArray();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TracksSelectionForm));
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.addButton = new System.Windows.Forms.ToolStripButton();
			this.removeButton = new System.Windows.Forms.ToolStripButton();
			this.tracksTableView = new BaseLib.Forms.Table.TableView();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.addButton,
			this.removeButton});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(368, 25);
			this.toolStrip1.TabIndex = 0;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// addButton
			// 
			this.addButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.addButton.Image = ((System.Drawing.Image)(resources.GetObject("addButton.Image")));
			this.addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.addButton.Name = "addButton";
			this.addButton.Size = new System.Drawing.Size(23, 22);
			this.addButton.Text = "Add selection";
			this.addButton.Click += new System.EventHandler(this.AddButtonClick);
			// 
			// removeButton
			// 
			this.removeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.removeButton.Image = ((System.Drawing.Image)(resources.GetObject("removeButton.Image")));
			this.removeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.removeButton.Name = "removeButton";
			this.removeButton.Size = new System.Drawing.Size(23, 22);
			this.removeButton.Text = "Remove selection";
			this.removeButton.Click += new System.EventHandler(this.RemoveButtonClick);
			// 
			// tracksTableView
			// 
			this.tracksTableView.ColumnHeaderHeight = 26;
			this.tracksTableView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tracksTableView.HasHelp = true;
			this.tracksTableView.Location = new System.Drawing.Point(0, 25);
			this.tracksTableView.MultiSelect = true;
			this.tracksTableView.Name = "tracksTableView";
			this.tracksTableView.RowHeaderWidth = 70;
			this.tracksTableView.Size = new System.Drawing.Size(368, 568);
			this.tracksTableView.Sortable = true;
			this.tracksTableView.TabIndex = 1;
			this.tracksTableView.TableModel = null;
			this.tracksTableView.VisibleX = 0;
			this.tracksTableView.VisibleY = 0;
			// 
			// TracksSelectionForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(368, 593);
			this.Controls.Add(this.tracksTableView);
			this.Controls.Add(this.toolStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TracksSelectionForm";
			this.Text = "Select tracks";
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
