/*
 * Lets the user pick a SILAC multiplicity (singlets, doublets or triplets) and choose label names
 * for up to two label sets. A combo box sets the mode, and each mode change clears both checked
 * lists, shows or hides them and preselects default labels. SetLabels fills both lists from the
 * same array and builds a deselection map, so checking one label unchecks the labels it conflicts
 * with in the same list. Callers read the result through LabeledAas, Multiplicity, Labels1 and
 * Labels2.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MsLib.Search;

namespace ObdaLio.Forms {
	public class MultipletControl : UserControl {
		/// <summary>
		/// Dictionary storing the deselection map created by BigMultipletControl.
		/// </summary>
		private Dictionary<int, int[]> deselectionMap;
		private GroupBox labelGroupBox;
		private Label heavyLabel;
		private Label label5;
		private Label labeledAasLabel;
		private NumericUpDown labeledAasBox;
		private CheckedListBox labels2ListBox;
		private ComboBox multipletComboBox;
		private CheckedListBox labels1ListBox;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public MultipletControl() {
			InitializeComponent();
			// This fires the mode-change handler while both lists are still empty, so nothing gets
			// preselected. The ItemCheck handlers are attached only after this line, so the null
			// map is never read here.
			multipletComboBox.SelectedIndex = 1;
			labels1ListBox.ItemCheck += LabelsListBoxItemCheck;
			labels2ListBox.ItemCheck += LabelsListBoxItemCheck;
			labeledAasBox.Value = 3;
		}

		/// <summary>
		/// Items are appended and never cleared, while the map is replaced on each call. The heavy
		/// defaults checked here raise ItemCheck, which applies the new map.
		/// </summary>
		public void SetLabels(LabelModification[] sls) {
			deselectionMap = BigMultipletControl.CreateDeselectionMap(sls);
			foreach (LabelModification sl in sls) {
				labels1ListBox.Items.Add(sl.Name);
				labels2ListBox.Items.Add(sl.Name);
			}
			TrySelect(labels1ListBox, "Arg10");
			TrySelect(labels1ListBox, "Lys8");
		}

		/// <summary>
		/// ItemCheck is raised before the new state is applied, and only checking triggers a
		/// reaction. For example, if the map holds {2: [0, 1]}, checking item 2 unchecks items 0
		/// and 1 in the same box.
		/// </summary>
		private void LabelsListBoxItemCheck(object sender, ItemCheckEventArgs e) {
			CheckedListBox box = (CheckedListBox)sender;
			if (e.NewValue != CheckState.Checked) {
				return;
			}
			if (deselectionMap.ContainsKey(e.Index)) {
				foreach (int i in deselectionMap[e.Index]) {
					box.SetItemChecked(i, false);
				}
			}
		}

		private static void Uncheck(CheckedListBox listBox) {
			for (int i = 0; i < listBox.Items.Count; i++) {
				listBox.SetItemChecked(i, false);
			}
		}

		/// <summary>
		/// Selects only the first item equal to s. A name that is not in the list is ignored
		/// without an error.
		/// </summary>
		private static void TrySelect(CheckedListBox box, string s) {
			int index = -1;
			for (int i = 0; i < box.Items.Count; i++) {
				if (box.Items[i].Equals(s)) {
					index = i;
					break;
				}
			}
			if (index == -1) {
				return;
			}
			box.SetItemChecked(index, true);
		}

		/// <summary>
		/// Clearing both lists first means hidden lists carry no checks, so Labels2 is empty in
		/// doublet mode and both are empty in singlet mode. In triplet mode label5, which sits
		/// above labels1ListBox, reads "Medium" and labels1 gets Arg6/Lys4, while labels2 gets the
		/// heavy Arg10/Lys8.
		/// </summary>
		private void multipletComboBox_SelectedIndexChanged(object sender, EventArgs e) {
			Uncheck(labels1ListBox);
			Uncheck(labels2ListBox);
			if (multipletComboBox.SelectedIndex == 0) {
				labels1ListBox.Enabled = false;
				labels2ListBox.Enabled = false;
				labeledAasBox.Enabled = false;
				labeledAasLabel.Enabled = false;
				heavyLabel.Text = "";
				label5.Text = "";
				labels1ListBox.Visible = false;
				labels2ListBox.Visible = false;
				labeledAasBox.Visible = false;
				labeledAasLabel.Visible = false;
			}
			if (multipletComboBox.SelectedIndex == 1) {
				labels1ListBox.Enabled = true;
				labels2ListBox.Enabled = false;
				TrySelect(labels1ListBox, "Arg10");
				TrySelect(labels1ListBox, "Lys8");
				labeledAasBox.Enabled = true;
				labeledAasLabel.Enabled = true;
				heavyLabel.Text = "";
				label5.Text = "Heavy labels";
				labels1ListBox.Visible = true;
				labels2ListBox.Visible = false;
				labeledAasBox.Visible = true;
				labeledAasLabel.Visible = true;
			}
			if (multipletComboBox.SelectedIndex == 2) {
				labels1ListBox.Enabled = true;
				labels2ListBox.Enabled = true;
				TrySelect(labels1ListBox, "Arg6");
				TrySelect(labels1ListBox, "Lys4");
				TrySelect(labels2ListBox, "Arg10");
				TrySelect(labels2ListBox, "Lys8");
				labeledAasBox.Enabled = true;
				labeledAasLabel.Enabled = true;
				heavyLabel.Text = "Heavy labels";
				label5.Text = "Medium labels";
				labels1ListBox.Visible = true;
				labels2ListBox.Visible = true;
				labeledAasBox.Visible = true;
				labeledAasLabel.Visible = true;
			}
		}

		public int LabeledAas {
			get { return (int)labeledAasBox.Value; }
		}

		/// <summary>
		/// Maps indices 0, 1 and 2 to multiplicities 1, 2 and 3. Any other index, including -1 when
		/// nothing is selected, throws.
		/// </summary>
		public byte Multiplicity {
			get {
				switch (multipletComboBox.SelectedIndex) {
					case 0:
						return 1;
					case 1:
						return 2;
					case 2:
						return 3;
					default:
						throw new Exception("Impossible.");
				}
			}
		}

		public string[] Labels1 {
			get { return LabelsFromBox(labels1ListBox); }
		}

		public string[] Labels2 {
			get { return LabelsFromBox(labels2ListBox); }
		}

		/// <summary>
		/// Returns the checked names in list order. Each name is validated against
		/// LabelModification, and an unknown name throws instead of being skipped.
		/// </summary>
		private static string[] LabelsFromBox(CheckedListBox box) {
			List<string> sls = new List<string>();
			foreach (string s in box.CheckedItems) {
				LabelModification sl = LabelModification.GetLabelByName(s);
				if (sl == null) {
					throw new Exception("Label " + s + " does not exist.");
				}
				sls.Add(sl.Name);
			}
			return sls.ToArray();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.labelGroupBox = new System.Windows.Forms.GroupBox();
			this.heavyLabel = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.labeledAasLabel = new System.Windows.Forms.Label();
			this.labeledAasBox = new System.Windows.Forms.NumericUpDown();
			this.labels2ListBox = new System.Windows.Forms.CheckedListBox();
			this.multipletComboBox = new System.Windows.Forms.ComboBox();
			this.labels1ListBox = new System.Windows.Forms.CheckedListBox();
			this.labelGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.labeledAasBox)).BeginInit();
			this.SuspendLayout();
			this.labelGroupBox.Controls.Add(this.heavyLabel);
			this.labelGroupBox.Controls.Add(this.label5);
			this.labelGroupBox.Controls.Add(this.labeledAasLabel);
			this.labelGroupBox.Controls.Add(this.labeledAasBox);
			this.labelGroupBox.Controls.Add(this.labels2ListBox);
			this.labelGroupBox.Controls.Add(this.multipletComboBox);
			this.labelGroupBox.Controls.Add(this.labels1ListBox);
			this.labelGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelGroupBox.Location = new System.Drawing.Point(0, 0);
			this.labelGroupBox.Name = "labelGroupBox";
			this.labelGroupBox.Size = new System.Drawing.Size(142, 308);
			this.labelGroupBox.TabIndex = 19;
			this.labelGroupBox.TabStop = false;
			this.labelGroupBox.Text = "SILAC";
			this.heavyLabel.AutoSize = true;
			this.heavyLabel.Font = new System.Drawing.Font("Arial Narrow", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.heavyLabel.Location = new System.Drawing.Point(7, 153);
			this.heavyLabel.Name = "heavyLabel";
			this.heavyLabel.Size = new System.Drawing.Size(0, 15);
			this.heavyLabel.TabIndex = 6;
			this.label5.AutoSize = true;
			this.label5.Font = new System.Drawing.Font("Arial Narrow", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label5.Location = new System.Drawing.Point(7, 40);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(62, 15);
			this.label5.TabIndex = 5;
			this.label5.Text = "Heavy labels";
			this.labeledAasLabel.AutoSize = true;
			this.labeledAasLabel.Font = new System.Drawing.Font("Arial Narrow", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labeledAasLabel.Location = new System.Drawing.Point(6, 265);
			this.labeledAasLabel.Name = "labeledAasLabel";
			this.labeledAasLabel.Size = new System.Drawing.Size(81, 15);
			this.labeledAasLabel.TabIndex = 4;
			this.labeledAasLabel.Text = "Max. labeled AAs";
			this.labeledAasBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.labeledAasBox.Location = new System.Drawing.Point(6, 280);
			this.labeledAasBox.Maximum = new decimal(new int[] { 10, 0, 0, 0 });
			this.labeledAasBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.labeledAasBox.Name = "labeledAasBox";
			this.labeledAasBox.Size = new System.Drawing.Size(130, 20);
			this.labeledAasBox.TabIndex = 3;
			this.labeledAasBox.Value = new decimal(new int[] { 3, 0, 0, 0 });
			this.labels2ListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.labels2ListBox.FormattingEnabled = true;
			this.labels2ListBox.Location = new System.Drawing.Point(6, 168);
			this.labels2ListBox.Name = "labels2ListBox";
			this.labels2ListBox.Size = new System.Drawing.Size(130, 94);
			this.labels2ListBox.TabIndex = 2;
			this.multipletComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.multipletComboBox.FormattingEnabled = true;
			this.multipletComboBox.Items.AddRange(new object[] { "Singlets", "Doublets", "Triplets" });
			this.multipletComboBox.Location = new System.Drawing.Point(6, 15);
			this.multipletComboBox.Name = "multipletComboBox";
			this.multipletComboBox.Size = new System.Drawing.Size(130, 21);
			this.multipletComboBox.TabIndex = 0;
			this.multipletComboBox.SelectedIndexChanged += new System.EventHandler(this.multipletComboBox_SelectedIndexChanged);
			this.labels1ListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.labels1ListBox.FormattingEnabled = true;
			this.labels1ListBox.Location = new System.Drawing.Point(6, 56);
			this.labels1ListBox.Name = "labels1ListBox";
			this.labels1ListBox.Size = new System.Drawing.Size(130, 94);
			this.labels1ListBox.TabIndex = 1;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.labelGroupBox);
			this.Name = "MultipletControl";
			this.Size = new System.Drawing.Size(142, 308);
			this.labelGroupBox.ResumeLayout(false);
			this.labelGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.labeledAasBox)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
