/*
 * Displays the proteins of one or more protein groups as stacked tracks of residue cells, with a
 * toolbar for track selection, zooming and image export above a MultiProteinGroupPanel.
 * UpdateSequenceDisplay stores per-group arrays that are indexed first by local group index. The
 * Get*Info methods map a local group index through GroupIndices to the global index the model
 * uses, then build one track's data for one protein. Pixel sizes come from CellWidth, CellHeight,
 * protein counts and the visible-track count kept by TracksSelectionForm. ProteinGroupStarts
 * caches each group's vertical offset and is recomputed whenever cell height or the set of tracks
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Util;
using MsLib.Data.Protein;

namespace MsLib.Sequence {
	public class SequenceControl : UserControl {
		/// <summary>
		/// Maps a local group index (the first index of the arrays below) to the global group index
		/// passed to the model.
		/// </summary>
		internal int[] GroupIndices { get; set; }
		internal string[][] ProteinIds { get; set; }
		internal int[][] PeptideIds { get; set; }
		internal bool[][] Razor { get; set; }
		internal int[][] ProteinLengths { get; set; }
		/// <summary>
		/// Null means unaligned, and then Length falls back to LongestProteinLength;
		/// UpdateSequenceDisplay resets it to null.
		/// </summary>
		private int[][] alignment;
		private int alignmentLength;
		private ProteinSet proteinSet;
		private ISequenceDisplayModel model;
		/// <summary>
		/// Pixel size of one residue cell; the zoom buttons change it in steps of 1 and never go
		/// below 1.
		/// </summary>
		internal int CellWidth { get; set; }
		internal int CellHeight { get; set; }
		/// <summary>
		/// Vertical pixel offset of the first row of each local group, filled by
		/// CalcProteinGroupStarts.
		/// </summary>
		internal int[] ProteinGroupStarts { get; set; }
		/// <summary>
		/// Created once in the constructor and hidden rather than closed, so it holds the track
		/// visibility state for the control's lifetime.
		/// </summary>
		private readonly TracksSelectionForm tracksForm;
		private ToolStrip buttonPanel;
		private ToolStripButton exportButton;
		private ToolStripLabel statusLabel;
		private MultiProteinGroupPanel multiProteinGroupPanel;
		private ToolStripButton zoomInHorizButton;
		private ToolStripButton zoomOutHorizButton;
		private ToolStripButton zoomInVertButton;
		private ToolStripButton zoomOutVertButton;
		private ToolStripButton tracksButton;

		private System.ComponentModel.IContainer components = null;

		public SequenceControl() {
			InitializeComponent();

			// Must follow InitializeComponent, which sets SequenceWindow to null and both header
			// sizes to 40; these lines override them.
			multiProteinGroupPanel.SequenceWindow = this;
			multiProteinGroupPanel.ColumnHeaderHeight = 20;
			multiProteinGroupPanel.RowHeaderWidth = 160;

			CellWidth = 6;
			CellHeight = 10;
			ResizeRedraw = true;
			// The back reference lets the form's add and remove buttons call TracksChanged.
			tracksForm = new TracksSelectionForm {TopMost = true, SequenceWindow = this};
		}

		/// <summary>
		/// Replaces all data at once: the arrays are kept by reference, createProteinSet is called
		/// once, and scrolling returns to the origin. CalcProteinGroupStarts must run after
		/// ProteinIds is set because it reads each group's protein count.
		/// </summary>
		public void UpdateSequenceDisplay(int[] groupIndices1, string[][] proteinIds1, int[][] pepIds1, bool[][] razor1, int[][] proteinLengths1, Func<ProteinSet> createProteinSet, ISequenceDisplayModel model1) {
			GroupIndices = groupIndices1;
			ProteinIds = proteinIds1;
			PeptideIds = pepIds1;
			Razor = razor1;
			ProteinLengths = proteinLengths1;
			alignment = null;
			alignmentLength = 0;
			proteinSet = createProteinSet();
			model = model1;
			multiProteinGroupPanel.VisibleX = 0;
			multiProteinGroupPanel.VisibleY = 0;
			CalcProteinGroupStarts();
			Invalidate(true);
		}

		/// <summary>
		/// protGroupInd is a local group index and protInd is the position of the protein within
		/// that group.
		/// </summary>
		internal KnownModsTrackInfo GetKnownModsInfo(int protGroupInd, int protInd) {
			int globGroupInd = GroupIndices[protGroupInd];
			ProteinAnnotation protAnnot = model.GetProteinAnnotation(globGroupInd, protInd);
			return new KnownModsTrackInfo(protAnnot.ModTypesPsp, protAnnot.ModPosPsp);
		}

		internal PfamDomainsTrackInfo GetPfamDomainsInfo(int protGroupInd, int protInd) {
			int globGroupInd = GroupIndices[protGroupInd];
			ProteinAnnotation protAnnot = model.GetProteinAnnotation(globGroupInd, protInd);
			return new PfamDomainsTrackInfo(protAnnot.PfamIds, protAnnot.PfamNames, protAnnot.PfamDescriptions, protAnnot.PfamStart, protAnnot.PfamEnd);
		}

		internal UniprotFeatureTrackInfo GetUniprotFeatureInfo(int protGroupInd, int protInd, string title) {
			int globGroupInd = GroupIndices[protGroupInd];
			ProteinAnnotation protAnnot = model.GetProteinAnnotation(globGroupInd, protInd);
			// Titles come from the track table as "UniProt:" plus the feature name; everything
			// after the first colon is used, so "UniProt:X" becomes "X".
			if (title.StartsWith("UniProt:"))
				title = title.Substring(title.IndexOf(':') + 1);
			var featureType = BaseLib.Parse.Uniprot.FeatureType.GetFeatureType(title);
			// A feature type the protein has no entries for yields an empty track instead of a
			// missing-key error.
			var features = protAnnot.Features.ContainsKey(featureType) ? protAnnot.Features[featureType] : new List<BaseLib.Parse.Uniprot.UniprotFeature>();
			return new UniprotFeatureTrackInfo(features.ToArray());
		}

		/// <summary>
		/// For each internal modification, each site in the group and each peptide carrying that
		/// site, the peptide is located in the protein by its first exact match. The site position
		/// is then the peptide start plus the offset within the peptide, so a start of 10 and an
		/// offset of 3 gives 13. Peptides that are not found are skipped. A decoy uses an empty
		/// sequence, so no non-empty peptide matches.
		/// </summary>
		internal MeasuredModsTrackInfo GetMeasuredModsInfo(int protGroupInd, int protInd) {
			string protId = ProteinIds[protGroupInd][protInd];
			Protein protein = proteinSet.Get(protId);
			string seq = protein.Decoy ? "" : protein.Sequence;
			int globGroupInd = GroupIndices[protGroupInd];
			string[] mods = model.GetInternalModifications();
			int numMods = mods.Length;

			// Tuples compare by value, so the same modification at the same position, reached
			// through several sites or peptides, is kept once.
			var modsAndPositions = new HashSet<Tuple<string, int>>();
			for (int modi = 0; modi < numMods; modi++) {
				string mod = mods[modi];
				foreach (var siteId in model.GetSiteIdsForProteinGroup(globGroupInd, modi)) {
					var pepIds = model.GetPeptideIdsForSite(siteId, modi);
					var posWithinPeps = model.GetPositionsWithinPepForSite(siteId, modi);
					for (int j = 0; j < pepIds.Count; j++) {
						int pepId = pepIds[j];
						int posWithinPep = posWithinPeps[j];
						string peptideSeq = model.GetPeptideSequenceAt(pepId);
						int j1 = seq.IndexOf(peptideSeq, StringComparison.InvariantCulture);
						if (j1 < 0)
							continue;
						int pos = posWithinPep + j1;
						modsAndPositions.Add(new Tuple<string, int>(mod, pos));
					}
				}
			}
			var modArr = new string[modsAndPositions.Count];
			int[] modPositions = new int[modsAndPositions.Count];
			var modsAndPosArr = ArrayUtils.ToArray(modsAndPositions);
			// Both arrays are filled from the same element k, so names and positions stay paired
			// whatever order the set yields.
			for (int k = 0; k < modArr.Length; k++) {
				modArr[k] = modsAndPosArr[k].Item1;
				modPositions[k] = modsAndPosArr[k].Item2;
			}
			return new MeasuredModsTrackInfo(modArr, modPositions);
		}

		/// <summary>
		/// razor1 must be parallel to pepIds. A peptide not found in the sequence is dropped
		/// together with its razor flag, so all five lists keep the same length and order.
		/// </summary>
		internal SequenceTrackInfo GetSequenceInfo(string protId, int[] pepIds, bool[] razor1) {
			Protein protein = proteinSet.Get(protId);
			string seq = protein.Decoy ? "" : protein.Sequence;
			var post = new List<int>();
			var pepLengths = new List<int>();
			var uniqueGenes = new List<bool>();
			var uniqueProteins = new List<bool>();
			var razor2 = new List<bool>();
			for (int j = 0; j < pepIds.Length; j++) {
				int peptideInd = pepIds[j];
				string pepStr = model.GetPeptideSequenceAt(peptideInd);
				int startInSeq = seq.IndexOf(pepStr, StringComparison.InvariantCulture);
				if (startInSeq < 0)
					continue;
				post.Add(startInSeq);
				pepLengths.Add(pepStr.Length);
				uniqueGenes.Add(model.PeptideIsUniqueGroup(peptideInd));
				uniqueProteins.Add(model.PeptideIsUniqueProtein(peptideInd));
				razor2.Add(razor1[j]);
			}
			return new SequenceTrackInfo(seq, post.ToArray(), pepLengths.ToArray(), uniqueGenes.ToArray(), uniqueProteins.ToArray(), razor2.ToArray());
		}

		private bool IsAligned {
			get { return alignment != null; }
		}

		private int TrackCount {
			get { return tracksForm.TrackCount; }
		}
		public DisplayTrack[] GetTracks() {
			return tracksForm.GetTracks();
		}

		/// <summary>
		/// Maximum over all groups and proteins; 0 when no data is loaded.
		/// </summary>
		private int LongestProteinLength {
			get {
				if (ProteinLengths == null)
					return 0;
				int max = 0;
				foreach (int[] lens in ProteinLengths) {
					foreach (int len in lens)
						if (len > max)
							max = len;
				}
				return max;
			}
		}

		private int ProteinCount {
			get {
				if (ProteinIds == null)
					return 0;
				int count = 0;
				foreach (string[] ids in ProteinIds)
					count += ids.Length;
				return count;
			}
		}

		internal int BetweenProteinsGap {
			get { return 1; }
		}

		internal int BetweenTracksGap {
			get { return 0; }
		}

		private int Length {
			get {
				return IsAligned ? alignmentLength : LongestProteinLength;
			}
		}

		/// <summary>
		/// With a longest protein of 500 residues and CellWidth 6, this gives 3000 pixels.
		/// </summary>
		internal int TotalWidth {
			get {
				return Length * CellWidth;
			}
		}

		/// <summary>
		/// Total height is each protein times each track times the cell height, plus one gap
		/// between consecutive proteins and one between tracks. For 3 proteins, 4 tracks and
		/// CellHeight 10: 3*4*10 + 2*1 + 3*3*0 = 122. It returns 0 when there are no proteins or no
		/// visible tracks.
		/// </summary>
		internal int TotalHeight {
			get {
				int pc = ProteinCount;
				if (pc == 0)
					return 0;
				int tc = TrackCount;
				if (tc == 0)
					return 0;
				return pc * tc * CellHeight + (pc - 1) * BetweenProteinsGap + (tc - 1) * pc * BetweenTracksGap;
			}
		}

		/// <summary>
		/// Group 0 starts at 0, and each later group starts after the previous one's height, using
		/// the TotalHeight formula for that group's proteins. With groups of 2 and 3 proteins, 4
		/// tracks and CellHeight 10, group 1 starts at 2*4*10 + 1*1 + 0 = 81.
		/// </summary>
		private void CalcProteinGroupStarts() {
			if (GroupIndices == null)
				return;
			ProteinGroupStarts = new int[GroupIndices.Length];
			for (int p = 1; p < ProteinGroupStarts.Length; p++) {
				int tc = TrackCount;
				int pc = ProteinIds[p - 1].Length;
				int height = pc * tc * CellHeight + (pc - 1) * BetweenProteinsGap + (tc - 1) * pc * BetweenTracksGap;
				ProteinGroupStarts[p] = ProteinGroupStarts[p - 1] + height;
			}
		}

		/// <summary>
		/// Called by TracksSelectionForm after visibility edits; the track count changes every
		/// group height, so the starts are recomputed and scrolling is reset.
		/// </summary>
		internal void TracksChanged() {
			multiProteinGroupPanel.VisibleX = 0;
			multiProteinGroupPanel.VisibleY = 0;
			CalcProteinGroupStarts();
			Invalidate(true);
		}

		private void ExportButtonClick(object sender, EventArgs e) {
			Printing.PrintFullSize(multiProteinGroupPanel, "ProteinFeatures");
		}

		/// <summary>
		/// Horizontal zoom leaves ProteinGroupStarts alone because those depend only on heights.
		/// </summary>
		private void ZoomInHorizButtonClick(object sender, EventArgs e) {
			CellWidth += 1;
			Invalidate(true);
		}

		private void ZoomOutHorizButtonClick(object sender, EventArgs e) {
			if (CellWidth == 1)
				return;
			CellWidth -= 1;
			Invalidate(true);
		}

		/// <summary>
		/// Vertical zoom changes group heights, so the starts must be recomputed before repainting.
		/// </summary>
		private void ZoomInVertButtonClick(object sender, EventArgs e) {
			CellHeight += 1;
			CalcProteinGroupStarts();
			Invalidate(true);
		}

		private void ZoomOutVertButtonClick(object sender, EventArgs e) {
			if (CellHeight == 1)
				return;
			CellHeight -= 1;
			CalcProteinGroupStarts();
			Invalidate(true);
		}

		/// <summary>
		/// Fills the track table; GetTracks reads its first four rows, so this must run before any
		/// tracks are requested.
		/// </summary>
		public void Init(BaseLib.Parse.Uniprot.FeatureType[] allFeatureTypes1) {
			tracksForm.Init(allFeatureTypes1);
		}

		/// <summary>
		/// Shows the same form instance, whose OnClosing only hides it.
		/// </summary>
		private void TracksButtonClick(object sender, EventArgs e) {
			tracksForm.Visible = true;
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SequenceControl));
			buttonPanel = new System.Windows.Forms.ToolStrip();
			statusLabel = new System.Windows.Forms.ToolStripLabel();
			tracksButton = new System.Windows.Forms.ToolStripButton();
			zoomInHorizButton = new System.Windows.Forms.ToolStripButton();
			zoomOutHorizButton = new System.Windows.Forms.ToolStripButton();
			zoomInVertButton = new System.Windows.Forms.ToolStripButton();
			zoomOutVertButton = new System.Windows.Forms.ToolStripButton();
			exportButton = new System.Windows.Forms.ToolStripButton();
			multiProteinGroupPanel = new MultiProteinGroupPanel();
			buttonPanel.SuspendLayout();
			SuspendLayout();
			// 
			// buttonPanel
			// 
			buttonPanel.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			statusLabel,
			tracksButton,
			zoomInHorizButton,
			zoomOutHorizButton,
			zoomInVertButton,
			zoomOutVertButton,
			exportButton});
			buttonPanel.Location = new System.Drawing.Point(0, 0);
			buttonPanel.Name = "buttonPanel";
			buttonPanel.Size = new System.Drawing.Size(605, 25);
			buttonPanel.TabIndex = 1;
			buttonPanel.Text = "toolStrip1";
			// 
			// statusLabel
			// 
			statusLabel.ForeColor = System.Drawing.Color.Black;
			statusLabel.Name = "statusLabel";
			statusLabel.Size = new System.Drawing.Size(0, 22);
			// 
			// tracksButton
			// 
			tracksButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			tracksButton.Image = ((System.Drawing.Image)(resources.GetObject("tracksButton.Image")));
			tracksButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			tracksButton.Name = "tracksButton";
			tracksButton.Size = new System.Drawing.Size(23, 22);
			tracksButton.Text = "Select tracks";
			tracksButton.Click += new System.EventHandler(TracksButtonClick);
			// 
			// zoomInHorizButton
			// 
			zoomInHorizButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			zoomInHorizButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomInHorizButton.Image")));
			zoomInHorizButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			zoomInHorizButton.Name = "zoomInHorizButton";
			zoomInHorizButton.Size = new System.Drawing.Size(23, 22);
			zoomInHorizButton.Text = "Zoom in horiz.";
			zoomInHorizButton.Click += new System.EventHandler(ZoomInHorizButtonClick);
			// 
			// zoomOutHorizButton
			// 
			zoomOutHorizButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			zoomOutHorizButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomOutHorizButton.Image")));
			zoomOutHorizButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			zoomOutHorizButton.Name = "zoomOutHorizButton";
			zoomOutHorizButton.Size = new System.Drawing.Size(23, 22);
			zoomOutHorizButton.Text = "Zoom out horiz.";
			zoomOutHorizButton.Click += new System.EventHandler(ZoomOutHorizButtonClick);
			// 
			// zoomInVertButton
			// 
			zoomInVertButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			zoomInVertButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomInVertButton.Image")));
			zoomInVertButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			zoomInVertButton.Name = "zoomInVertButton";
			zoomInVertButton.Size = new System.Drawing.Size(23, 22);
			zoomInVertButton.Text = "Zoom in vert.";
			zoomInVertButton.Click += new System.EventHandler(ZoomInVertButtonClick);
			// 
			// zoomOutVertButton
			// 
			zoomOutVertButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			zoomOutVertButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomOutVertButton.Image")));
			zoomOutVertButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			zoomOutVertButton.Name = "zoomOutVertButton";
			zoomOutVertButton.Size = new System.Drawing.Size(23, 22);
			zoomOutVertButton.Text = "Zoom out vert.";
			zoomOutVertButton.Click += new System.EventHandler(ZoomOutVertButtonClick);
			// 
			// exportButton
			// 
			exportButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			exportButton.Image = ((System.Drawing.Image)(resources.GetObject("exportButton.Image")));
			exportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			exportButton.Name = "exportButton";
			exportButton.Size = new System.Drawing.Size(23, 22);
			exportButton.Text = "Save image";
			exportButton.Click += new System.EventHandler(ExportButtonClick);
			// 
			// multiProteinGroupPanel
			// 
			multiProteinGroupPanel.ColumnHeaderHeight = 40;
			multiProteinGroupPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			multiProteinGroupPanel.Location = new System.Drawing.Point(0, 25);
			multiProteinGroupPanel.Name = "multiProteinGroupPanel";
			multiProteinGroupPanel.RowHeaderWidth = 40;
			multiProteinGroupPanel.SequenceWindow = null;
			multiProteinGroupPanel.Size = new System.Drawing.Size(605, 533);
			multiProteinGroupPanel.TabIndex = 2;
			multiProteinGroupPanel.VisibleX = 0;
			multiProteinGroupPanel.VisibleY = 0;
			// 
			// SequenceWindow2
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			BackColor = System.Drawing.Color.White;
			Controls.Add(multiProteinGroupPanel);
			Controls.Add(buttonPanel);
			ForeColor = System.Drawing.Color.White;
			Name = "SequenceWindow2";
			Size = new System.Drawing.Size(605, 558);
			buttonPanel.ResumeLayout(false);
			buttonPanel.PerformLayout();
			ResumeLayout(false);
			PerformLayout();

		}

	}
}
