/*
 * Shows the tables of a search result in tabs: protein groups, peptides, modification-specific
 * peptides, evidence, MS/MS, one site table per internal modification, scans, features and
 * metadata. It builds a ribbon group of actions for whichever table is selected. SetResultTables
 * first appends the site tabs, then loads each table model from its ".ser" file in the result's
 * "ser" folder and attaches selection handlers. Ribbon buttons either toggle display flags, which
 * those handlers read to drive the spectrum viewer, heat map and sequence window of
 * ViewerMainPanel, or copy the IDs in a column of the selected rows into a selection in another
 * table. ViewerMainPanel, whose heat-map data must be a ShotgunHeatMapData, and SequenceWindow
 * have to be set before results are loaded. The per-site arrays are all indexed by the position of
 * the modification in GetInternalModifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Windows.Controls.Ribbon;
using Microsoft.Win32;
using BaseLib.Wpf;
using BaseLib.Util;
using BaseLib.Mol;
using BaseLib.Forms.Table;
using MsLib.Search;
using MsLib.Raw;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Data.Evidence;
using MsLib.Sequence;
using ObdaLio.Basic;
using ObdaLio.Viewer.Msms;
using ObdaLio.Table;
using ObdaLio.Data;
using ObdaLio.Common;

namespace ObdaLio.Viewer
{
	/// <summary>
	/// This control shows the results of an andromeda search in a table.
	/// </summary>
	public partial class ShotgunTableControl : UserControl
	{
		/// <summary>
		/// Factory that SetResultTables builds for the result folder's "ps" path; it is handed to
		/// the sequence window, which decides when to open the protein set.
		/// </summary>
		private Func<ProteinSet> createProteinSet;
		/// <summary>
		/// One table model per internal modification, at the same index as siteViews,
		/// showMsmsFromSite and showProteinSequencesFromSite; all four stay null until
		/// SetResultTables runs with usable data.
		/// </summary>
		private VirtualDataTable[] siteTables;
		/// <summary>
		/// Views on the site tab pages added by AddTabPage, in modification order; site ribbon
		/// buttons and the per-modification transfer buttons index into this array.
		/// </summary>
		private TableViewWpf[] siteViews;
		private VirtualDataTable msmsTable;
		private VirtualDataTable msmsScansTable;
		private VirtualDataTable proteinGroupTable;
		/// <summary>
		/// Run parameters kept from SetResultTables; ShowEvidenceInMap1 uses them to turn an
		/// evidence's raw file index into a file name for the viewer.
		/// </summary>
		private DorleRaParams mqpar;
		private ViewerControl viewerMainPanel;
		/// <summary>
		/// Per site table, which MS/MS spectrum a row selection should display; set by the
		/// split-button menu built in SetSite and read by the site view's selection handler.
		/// </summary>
		private ShowMsmsFromSite[] showMsmsFromSite;
		/// <summary>
		/// Per site table, whether a row selection also selects the linked protein groups and
		/// refreshes the sequence window; AddSiteTabPages starts every entry at true.
		/// </summary>
		private bool[] showProteinSequencesFromSite;

		/// <summary>
		/// Receives protein sequence displays; SetResultTables calls Init on it, so it must be
		/// assigned before results are loaded.
		/// </summary>
		public SequenceControl SequenceWindow { get; set; }
		public ShotgunTableControl()
		{
			// ShowProteinSequences starts true so it matches the selected background that
			// SetProteinGroups gives its sequence button.
			InitializeComponent();
			ShowProteinSequences = true;
			// The AIF MS/MS tab is shown only outside the standard build, the same condition under
			// which FillTables loads the AIF table.
			AifMsmsTabPage.Visibility = Utils.BuildType.versionType != Utils.VersionType.StandardBuild
				? Visibility.Visible
				: Visibility.Hidden;
			// update ribbon if the selected tabs in the tab controls change
			ScansTabControl.SelectionChanged += (sender, args) => { if (ViewerMainPanel == null) return;
				// Each inner tab control rebuilds the ribbon only when a main panel and its table
				// ribbon group exist, because SetTableRibbon clears and refills that group.
				var tableRg = ViewerMainPanel.TableRibbonGroup; if (tableRg == null) return; SelectScans(tableRg); };
			IdentificationsTabControl.SelectionChanged += (sender, args) => { if (ViewerMainPanel == null) return;
				var tableRg = ViewerMainPanel.TableRibbonGroup; if (tableRg == null) return; SelectIdentifications(tableRg); };
			FeaturesTabControl.SelectionChanged += (sender, args) => { if (ViewerMainPanel == null) return;
				var tableRg = ViewerMainPanel.TableRibbonGroup; if (tableRg == null) return; SelectFeatures(tableRg); };
			MetadataTabControl.SelectionChanged += (sender, args) => { if (ViewerMainPanel == null) return;
				var tableRg = ViewerMainPanel.TableRibbonGroup; if (tableRg == null) return; SelectMetadata(tableRg); };
			ToplevelTabControl.SelectionChanged += (sender, args) => { if (ViewerMainPanel == null) return;
				// The top-level tab index picks the category (0 scans, 1 identifications, 2
				// features, 3 metadata); the inner tab control's current index then picks the
				// table.
				var tableRg = ViewerMainPanel.TableRibbonGroup; if (tableRg == null) return;
				switch (ToplevelTabControl.SelectedIndex)
				{
					case 0: SelectScans(tableRg); break;
					case 1: SelectIdentifications(tableRg); break;
					case 2: SelectFeatures(tableRg); break;
					case 3: SelectMetadata(tableRg); break;
				} };
		}

		private ObdaLio.Viewer.Forms.ShotgunHeatMapData HeatMapData	{
			// Casts the main panel's heat-map data to the shotgun type; reading it with no main
			// panel set throws, so callers that may run early check ViewerMainPanel first.
			get { return (ObdaLio.Viewer.Forms.ShotgunHeatMapData)ViewerMainPanel.HeatMapData; }
		}

		public ViewerControl ViewerMainPanel
		{
			get { return viewerMainPanel; }
			// Setting the panel rebuilds the ribbon for the scans tab at once; unlike the tab
			// handlers this does not check TableRibbonGroup for null, and SetTableRibbon reads
			// HeatMapData, so the panel must already carry shotgun heat-map data.
			set { viewerMainPanel = value;
				if (viewerMainPanel != null) SelectScans(viewerMainPanel.TableRibbonGroup);
			}
		}

		private void SelectScans(HeaderedItemsControl rg)
		{
			// Index 0 is MS scans, 1 MS/MS scans and 2 MS3 scans; any other index, such as -1 for
			// no tab, leaves the ribbon as it was because SetTableRibbon is never called.
			switch (ScansTabControl.SelectedIndex)
			{
				case 0: SetTableRibbon(Table.MsScans, rg, -1);
					break;
				case 1: SetTableRibbon(Table.MsmsScans, rg, -1);
					break;
				case 2: SetTableRibbon(Table.Ms3Scans, rg, -1);
					break;
			}
		}

		private void SelectIdentifications(HeaderedItemsControl rg)
		{
			// The six fixed tabs come first and AddTabPage appends one site tab per modification
			// after them, so index 6 + k is the site table of modification k; for example index 7
			// opens the ribbon for modification 1.
			int index = IdentificationsTabControl.SelectedIndex;
			switch (index)
			{
				case -1: break;
				case 0: SetTableRibbon(Table.ProteinGroups, rg, -1); break;
				case 1: SetTableRibbon(Table.Peptides, rg, -1); break;
				case 2: SetTableRibbon(Table.ModSpecPeptides, rg, -1); break;
				case 3: SetTableRibbon(Table.Evidence, rg, -1); break;
				case 4: SetTableRibbon(Table.Msms, rg, -1); break;
				case 5: SetTableRibbon(Table.AifMsms, rg, -1); break;
				default: SetTableRibbon(Table.Site, rg, index - 6); break;
			}
		}

		private void SelectFeatures(HeaderedItemsControl rg)
		{
			// Index 0 is the unmatched-peptide features table, 1 the matched features; other
			// indices leave the ribbon unchanged.
			switch (FeaturesTabControl.SelectedIndex)
			{
				case 0: SetTableRibbon(Table.AllFeatures, rg, -1); break;
				case 1: SetTableRibbon(Table.MatchedFeatures, rg, -1); break;
			}
		}

		private void SelectMetadata(HeaderedItemsControl rg)
		{
			// Metadata tabs map 0 to the summary, 1 to parameters and 2 to the m/z range table.
			switch (MetadataTabControl.SelectedIndex)
			{
				case 0: SetTableRibbon(Table.Summary, rg, -1); break;
				case 1: SetTableRibbon(Table.Parameters, rg, -1); break;
				case 2: SetTableRibbon(Table.MzRange, rg, -1); break;
			}
		}

		private void SetTableRibbon(Table table, HeaderedItemsControl rg, int siteIndex)
		{
			// Clearing first keeps buttons of the previously shown table out of the group; every
			// branch below adds to an empty group.
			rg.Items.Clear();
			// mods stays null when no combined data has been loaded yet; the identification
			// setters then skip their per-modification buttons, while SetSite indexes it directly.
			string[] mods = HeatMapData.CombinedData?.GetInternalModifications();
			// Tables with actions get a setter that adds buttons; the AIF MS/MS, feature and
			// metadata tables only get a header, so their ribbon group stays empty.
			switch (table)
			{
				case Table.MsScans: SetMsScans(rg); break;
				case Table.MsmsScans: SetMsmsScans(rg); break;
				case Table.Ms3Scans: SetMs3Scans(rg); break;
				case Table.ProteinGroups: SetProteinGroups(rg, mods); break;
				case Table.Peptides: SetPeptides(rg, mods); break;
				case Table.ModSpecPeptides: SetModSpecPeptides(rg, mods); break;
				case Table.Evidence: SetEvidence(rg, mods); break;
				case Table.Msms: SetMsms(rg, mods); break;
				case Table.AifMsms: rg.Header = "AIF MS/MS";
					break;
				case Table.Site: SetSite(rg, mods, siteIndex); break;
				case Table.AllFeatures: rg.Header = "All features";
					break;
				case Table.MatchedFeatures: rg.Header = "Matched features";
					break;
				case Table.Summary: rg.Header = "Summary";
					break;
				case Table.Parameters: rg.Header = "Parameters";
					break;
				case Table.MzRange: rg.Header = "m/z range";
					break;
			}
		}

		private void SetSite(HeaderedItemsControl rg, IList<string> mods, int siteIndex)
		{
			// The header uses the modification name, so for a modification named X the group reads
			// "X sites"; siteIndex is the position of that modification in mods and in the
			// per-site arrays.
			rg.Header = mods[siteIndex] + " sites";

			// The split button and its three menu items act as a radio group for
			// showMsmsFromSite[siteIndex]; the button label mirrors the chosen item.
			var displaySpectrumButton = new RibbonSplitButton
			{
				Width = 113,
				Height = 20,
				Label = "None",
				Margin = new Thickness(0, 1, 1, 1),
				ToolTipTitle = "Which peaks to show",
				ContextMenu = null
			};
			var e1 = new RibbonMenuItem
			{
				Header = "None",
				IsChecked = true,
				ContextMenu = null
			};
			var e2 = new RibbonMenuItem
			{
				Header = "Best identified",
				ContextMenu = null
			};
			var e3 = new RibbonMenuItem
			{
				Header = "Best localized",
				ContextMenu = null
			};
			// Each item unchecks the other two, stores its choice and fires the site view's
			// selection change so the handler from SetSiteTables redisplays the current selection
			// with the new choice.
			e1.Click += (sender, args) =>
			{
				displaySpectrumButton.Label = "None";
				e1.IsChecked = true;
				e2.IsChecked = false;
				e3.IsChecked = false;
				showMsmsFromSite[siteIndex] = ShowMsmsFromSite.None;
				siteViews[siteIndex].FireSelectionChange();
			};
			e2.Click += (sender, args) =>
			{
				displaySpectrumButton.Label = "Best identified";
				e1.IsChecked = false;
				e2.IsChecked = true;
				e3.IsChecked = false;
				showMsmsFromSite[siteIndex] = ShowMsmsFromSite.BestIdentified;
				siteViews[siteIndex].FireSelectionChange();
			};
			e3.Click += (sender, args) =>
			{
				displaySpectrumButton.Label = "Best localized";
				e1.IsChecked = false;
				e2.IsChecked = false;
				e3.IsChecked = true;
				showMsmsFromSite[siteIndex] = ShowMsmsFromSite.BestLocalized;
				siteViews[siteIndex].FireSelectionChange();
			};

			displaySpectrumButton.Items.Add(e1);
			displaySpectrumButton.Items.Add(e2);
			displaySpectrumButton.Items.Add(e3);
			rg.Items.Add(displaySpectrumButton);

			// Starts with the selected background because showProteinSequencesFromSite entries
			// start true.
			RibbonButton rb1 = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.selectedBrush,
				Label = "Show protein sequences"
			};
			rb1.Click += (sender, args) =>
			{
				// Turning the toggle on replays the site selection, which selects the linked
				// protein groups and fills the sequence window; turning it off clears the sequence
				// window by passing five empty arrays.
				showProteinSequencesFromSite[siteIndex] = !showProteinSequencesFromSite[siteIndex];
				rb1.Background = showProteinSequencesFromSite[siteIndex] ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (showProteinSequencesFromSite[siteIndex]) siteViews[siteIndex].FireSelectionChange();
				else if (ViewerMainPanel != null)
					UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][]);
			};
			rg.Items.Add(rb1);

			// Each of these buttons reads the named ID column of the selected site rows and
			// selects those IDs as rows in the target table.
			rg.Items.Add(GetStandardButon("Show in protein groups table",
				() => TransferSelectedIds(siteViews[siteIndex], "Protein group IDs", ProteinGroupsTableView)));
			rg.Items.Add(GetStandardButon("Show in peptide table",
				() => TransferSelectedIds(siteViews[siteIndex], "Peptide IDs", PeptidesTableView)));
			rg.Items.Add(GetStandardButon("Show in mod. spec. pep. table",
				() => TransferSelectedIds(siteViews[siteIndex], "Mod. peptide IDs", ModifiedPeptidesTableView)));
			rg.Items.Add(GetStandardButon("Show in evidence table",
				() => TransferSelectedIds(siteViews[siteIndex], "Evidence IDs", EvidenceTableView)));
			rg.Items.Add(GetStandardButon("Show in msms table",
				() => TransferSelectedIds(siteViews[siteIndex], "MS/MS IDs", MsmsTableView)));
			// These two columns hold a single MS/MS ID per site row, chosen by best score or best
			// localization, rather than the full ID list used by the button above.
			rg.Items.Add(GetStandardButon("Show best identified in msms table",
				() => TransferSelectedIds(siteViews[siteIndex], "Best score MS/MS ID", MsmsTableView)));
			rg.Items.Add(GetStandardButon("Show best localized in msms table",
				() => TransferSelectedIds(siteViews[siteIndex], "Best localization MS/MS ID", MsmsTableView)));
		}

		/// <summary>
		/// Builds a ribbon button with the same size and unselected background as the hand-built
		/// ones and runs the given action on each click.
		/// </summary>
		private static RibbonButton GetStandardButon(string text, Action action)
		{
			var rb = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = text
			};
			rb.Click += (sender, args) => action();
			return rb;
		}

		private void SetMsms(HeaderedItemsControl rg, IList<string> mods)
		{
			#region Msms
			// Ribbon for the MS/MS table: spectrum display and export actions first, then
			// transfers of the selected rows' IDs to the other identification tables.
			rg.Header = "MS/MS";

			var displaySelectedSpectrumButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Display selected spectrum"
			};
			// The button is passed in so the shared toggle method can recolour it; the export
			// button below reuses the same method.
			displaySelectedSpectrumButton.Click += (sender, args) =>DisplaySelectedSpectrumButtonClick(displaySelectedSpectrumButton);

			var exportAnnotatedSpectraButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Export annotated spectra"
			};
			exportAnnotatedSpectraButton.Click += (sender, args) =>
			{
				// Export turns the display toggle on first when it is off, so that each row
				// ExportMsms selects can drive the shown spectrum through
				// MsmsTableViewSelectionChanged before the image is written.
				if (!DisplaySelectedMs2Spectrum2) DisplaySelectedSpectrumButtonClick(displaySelectedSpectrumButton);
				ExportMsms();
			};

			var copyPeakListButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Copy peak list to clipboard"
			};
			copyPeakListButton.Click += (sender, args) =>
			{
				// Get the selected MS/MS spectrum
				var toSelect = GetMsmsGridViewSelection();
				// Count is the number of distinct raw files in the selection, not the number of
				// rows; with one file CopyPeakList copies the first selected scan of that file.
				if (toSelect == null || toSelect.Count != 1)
				{
					System.Windows.Forms.MessageBox.Show("Please select exactly one.");
					return;
				}

				// Get peak list of MS/MS spectrum
				CopyPeakList(toSelect);
			};

			var exportPeakListButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Export peak list"
			};
			exportPeakListButton.Click += (sender, args) =>
			{
				// Get the selected MS/MS spectrum
				var toSelect = GetMsmsGridViewSelection();

				// No count check here: every selected row is exported, and an empty selection
				// still asks for a file and writes no blocks.
				ExportPeakList(toSelect);
			};
			var msmsShowProteinGroupsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in protein groups table"
			};
			msmsShowProteinGroupsButton.Click += (sender, args) => TransferSelectedIds(MsmsTableView, "Protein group IDs", ProteinGroupsTableView);
			var msmsShowPeptidesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in peptide table"
			};
			// The MS/MS table holds one peptide ID per row, hence the singular column name, while
			// the site tables use the plural list column.
			msmsShowPeptidesButton.Click += (sender, args) => TransferSelectedIds(MsmsTableView, "Peptide ID", PeptidesTableView);

			rg.Items.Add(displaySelectedSpectrumButton);
			rg.Items.Add(exportAnnotatedSpectraButton);
			rg.Items.Add(copyPeakListButton);
			rg.Items.Add(exportPeakListButton);
			rg.Items.Add(msmsShowProteinGroupsButton);
			rg.Items.Add(msmsShowPeptidesButton);
			rg.Items.Add(GetStandardButon("Show in mod. spec. pep. table",
				() => TransferSelectedIds(MsmsTableView, "Mod. peptide ID", ModifiedPeptidesTableView)));
			rg.Items.Add(GetStandardButon("Show in evidence table",
				() => TransferSelectedIds(MsmsTableView, "Evidence ID", EvidenceTableView)));
			// One transfer button per internal modification; when no combined data is loaded mods
			// is null and none are added.
			if (mods != null)
			{
				for (int i = 0; i < mods.Count; i++)
				{
					var rb = new RibbonButton
					{
						Width = 150,
						Height = 22,
						Background = DorleRaMainWindow.unselectedBrush,
						Label = "Show in " + mods[i] + " sites table"
					};
					// The copy is needed because the lambda would otherwise capture the single
					// loop variable i and read its final value; with two modifications every
					// button would index siteViews[2].
					int i1 = i;
					rb.Click += (sender, args) =>
						TransferSelectedIds(MsmsTableView, mods[i1] + " site IDs", siteViews[i1]);
					rg.Items.Add(rb);
				}
			}
			#endregion
		}

		private void DisplaySelectedSpectrumButtonClick(System.Windows.Controls.Button displaySelectedSpectrumButton)
		{
			// Toggles the MS/MS table display flag and its button colour; turning it on shows the
			// current selection at once, while turning it off leaves the displayed spectrum as it
			// is.
			DisplaySelectedMs2Spectrum2 = !DisplaySelectedMs2Spectrum2;
			displaySelectedSpectrumButton.Background = DisplaySelectedMs2Spectrum2 ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
			if (!DisplaySelectedMs2Spectrum2) return;
			if (ViewerMainPanel != null)
				SelectMs2(GetMsmsGridViewSelection());
		}

		private void SetEvidence(HeaderedItemsControl rg, IList<string> mods)
		{
			#region Evidence
			// Ribbon for the evidence table: two display toggles, then transfers to the other
			// tables through the evidence row's ID columns.
			rg.Header = "Evidence";

			var displayBestSpectrumButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Display best spectrum"
			};
			displayBestSpectrumButton.Click += (sender, args) =>
			{
				// The flag is read by EvidenceGridViewSelectionChanged; when switched on with a
				// main panel present, the best MS/MS of each currently selected evidence row is
				// shown at once.
				DisplayMs2SpectrumFromEvidence = !DisplayMs2SpectrumFromEvidence;
				displayBestSpectrumButton.Background = DisplayMs2SpectrumFromEvidence ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (ViewerMainPanel == null) return;
				if (DisplayMs2SpectrumFromEvidence)
				{
					if (ViewerMainPanel != null)
						SelectMs2(GetMs2ScansFromEvidenceSelection());
				}
			};

			var showInMapButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in map"
			};
			showInMapButton.Click += (sender, args) =>
			{
				// When switched on with rows selected, ShowEvidence draws the first selected
				// evidence in the heat map; later selections follow through
				// EvidenceGridViewSelectionChanged.
				ShowEvidenceInMap = !ShowEvidenceInMap;
				showInMapButton.Background = ShowEvidenceInMap ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (ViewerMainPanel == null) return;
				if (ShowEvidenceInMap)
				{
					if (EvidenceTableView.GetSelectedRows().Length > 0) ShowEvidence();
				}
			};

			var evidenceShowProteinGroupsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in protein groups table"
			};
			evidenceShowProteinGroupsButton.Click += (sender, args) => TransferSelectedIds(EvidenceTableView, "Protein group IDs", ProteinGroupsTableView);
			var evidenceShowPeptidesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in peptide table"
			};
			evidenceShowPeptidesButton.Click += (sender, args) => TransferSelectedIds(EvidenceTableView, "Peptide ID", PeptidesTableView);
			var evidenceShowModPeptidesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in mod. spec. pep. table"
			};
			evidenceShowModPeptidesButton.Click += (sender, args) => TransferSelectedIds(EvidenceTableView, "Mod. peptide ID", ModifiedPeptidesTableView);
			var evidenceShowMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in MS/MS table"
			};
			evidenceShowMsmsButton.Click += (sender, args) => TransferSelectedIds(EvidenceTableView, "MS/MS IDs", MsmsTableView);
			var evidenceShowBestMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show best in MS/MS table"
			};
			// "Best MS/MS" holds one MS/MS ID per evidence row, so only the best-scoring spectrum
			// row is selected in the MS/MS table.
			evidenceShowBestMsmsButton.Click += (sender, args) => TransferSelectedIds(EvidenceTableView, "Best MS/MS", MsmsTableView);

			rg.Items.Add(displayBestSpectrumButton);
			rg.Items.Add(showInMapButton);
			rg.Items.Add(evidenceShowProteinGroupsButton);
			rg.Items.Add(evidenceShowPeptidesButton);
			rg.Items.Add(evidenceShowModPeptidesButton);
			rg.Items.Add(evidenceShowMsmsButton);
			rg.Items.Add(evidenceShowBestMsmsButton);
			if (mods != null)
			{
				for (int i = 0; i < mods.Count; i++)
				{
					var rb = new RibbonButton
					{
						Width = 150,
						Height = 22,
						Background = DorleRaMainWindow.unselectedBrush,
						Label = "Show in " + mods[i] + " sites table"
					};
					int i1 = i;
					// Uses the per-modification site ID column of the evidence row, such as "X
					// site IDs" for modification X.
					rb.Click += (sender, args) =>
						TransferSelectedIds(EvidenceTableView, mods[i1] + " site IDs", siteViews[i1]);
					rg.Items.Add(rb);
				}
			}
			#endregion
		}

		private void SetModSpecPeptides(HeaderedItemsControl rg, IList<string> mods)
		{
			#region Mod. specific peptides
			// Same layout as the evidence ribbon without the map toggle; the transfers read
			// columns of the modification-specific peptides table.
			rg.Header = "Mod. spec. pep.";

			var displayBestSpectrumButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Display best spectrum"
			};
			displayBestSpectrumButton.Click += (sender, args) =>
			{
				// The flag is read by ModPeptideGridViewSelectionChanged; switching it on shows
				// the best MS/MS of the current selection straight away.
				DisplayMs2SpectrumFromModPeptide = !DisplayMs2SpectrumFromModPeptide;
				displayBestSpectrumButton.Background = DisplayMs2SpectrumFromModPeptide ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (!DisplayMs2SpectrumFromModPeptide) return;
				if (ViewerMainPanel != null)
					SelectMs2(GetMs2ScansFromModPeptideSelection());
			};

			var evidenceShowProteinGroupsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in protein groups table"
			};
			evidenceShowProteinGroupsButton.Click += (sender, args) => TransferSelectedIds(ModifiedPeptidesTableView, "Protein group IDs", ProteinGroupsTableView);
			var evidenceShowPeptidesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in peptide table"
			};
			evidenceShowPeptidesButton.Click += (sender, args) => TransferSelectedIds(ModifiedPeptidesTableView, "Peptide ID", PeptidesTableView);
			var evidenceShowEvidenceButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in evidence table"
			};
			evidenceShowEvidenceButton.Click += (sender, args) => TransferSelectedIds(ModifiedPeptidesTableView, "Evidence IDs", EvidenceTableView);
			var evidenceShowMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in MS/MS table"
			};
			evidenceShowMsmsButton.Click += (sender, args) => TransferSelectedIds(ModifiedPeptidesTableView, "MS/MS IDs", MsmsTableView);
			var evidenceShowBestMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show best in MS/MS table"
			};
			evidenceShowBestMsmsButton.Click += (sender, args) => TransferSelectedIds(ModifiedPeptidesTableView, "Best MS/MS", MsmsTableView);

			rg.Items.Add(displayBestSpectrumButton);
			rg.Items.Add(evidenceShowProteinGroupsButton);
			rg.Items.Add(evidenceShowPeptidesButton);
			rg.Items.Add(evidenceShowEvidenceButton);
			rg.Items.Add(evidenceShowMsmsButton);
			rg.Items.Add(evidenceShowBestMsmsButton);
			if (mods != null)
			{
				for (int i = 0; i < mods.Count; i++)
				{
					var rb = new RibbonButton
					{
						Width = 150,
						Height = 22,
						Background = DorleRaMainWindow.unselectedBrush,
						Label = "Show in " + mods[i] + " sites table"
					};
					int i1 = i;
					// The captured copy i1 keeps each button bound to its own modification and
					// site view.
					rb.Click += (sender, args) =>
						TransferSelectedIds(ModifiedPeptidesTableView, mods[i1] + " site IDs", siteViews[i1]);
					rg.Items.Add(rb);
				}
			}
			#endregion
		}

		private void SetPeptides(HeaderedItemsControl rg, IList<string> mods)
		{
			#region Peptides
			// Same layout as the mod. spec. peptides ribbon, with the transfers reading columns of
			// the peptides table.
			rg.Header = "Peptides";

			var displayBestSpectrumButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Display best spectrum"
			};
			displayBestSpectrumButton.Click += (sender, args) =>
			{
				// The flag is read by PeptideGridViewSelectionChanged; switching it on shows the
				// best MS/MS of the current selection straight away.
				DisplayMs2SpectrumFromPeptide = !DisplayMs2SpectrumFromPeptide;
				displayBestSpectrumButton.Background = DisplayMs2SpectrumFromPeptide ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (!DisplayMs2SpectrumFromPeptide) return;
				if (ViewerMainPanel != null)
					SelectMs2(GetMs2ScansFromPeptideSelection());
			};

			var evidenceShowProteinGroupsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in protein groups table"
			};
			evidenceShowProteinGroupsButton.Click += (sender, args) => TransferSelectedIds(PeptidesTableView, "Protein group IDs", ProteinGroupsTableView);
			var evidenceShowModPeptidesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in mod. spec. pep. table"
			};
			evidenceShowModPeptidesButton.Click += (sender, args) => TransferSelectedIds(PeptidesTableView, "Mod. peptide IDs", ModifiedPeptidesTableView);
			var evidenceShowEvidenceButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in evidence table"
			};
			evidenceShowEvidenceButton.Click += (sender, args) => TransferSelectedIds(PeptidesTableView, "Evidence IDs", EvidenceTableView);
			var evidenceShowMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in MS/MS table"
			};
			evidenceShowMsmsButton.Click += (sender, args) => TransferSelectedIds(PeptidesTableView, "MS/MS IDs", MsmsTableView);
			var evidenceShowBestMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show best in MS/MS table"
			};
			evidenceShowBestMsmsButton.Click += (sender, args) => TransferSelectedIds(PeptidesTableView, "Best MS/MS", MsmsTableView);

			rg.Items.Add(displayBestSpectrumButton);
			rg.Items.Add(evidenceShowProteinGroupsButton);
			rg.Items.Add(evidenceShowModPeptidesButton);
			rg.Items.Add(evidenceShowEvidenceButton);
			rg.Items.Add(evidenceShowMsmsButton);
			rg.Items.Add(evidenceShowBestMsmsButton);
			if (mods != null)
			{
				for (int i = 0; i < mods.Count; i++)
				{
					var rb = new RibbonButton
					{
						Width = 150,
						Height = 22,
						Background = DorleRaMainWindow.unselectedBrush,
						Label = "Show in " + mods[i] + " sites table"
					};
					int i1 = i;
					// Transfers the peptide rows' site IDs for modification i1 to that
					// modification's site view.
					rb.Click += (sender, args) =>
						TransferSelectedIds(PeptidesTableView, mods[i1] + " site IDs", siteViews[i1]);
					rg.Items.Add(rb);
				}
			}
			#endregion
		}

		private void SetProteinGroups(HeaderedItemsControl rg, IList<string> mods)
		{
			#region Protein group
			// Ribbon for the protein groups table: a sequence toggle followed by transfers to the
			// other identification tables and the site tables.
			rg.Header = "Protein groups";
			var displaySequenceButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.selectedBrush,
				Label = "Show protein sequences"
			};
			displaySequenceButton.Click += (sender, args) =>
			{
				// On, the current protein-group selection is replayed into the sequence window;
				// off, the window is cleared with empty arrays as long as a main panel exists.
				ShowProteinSequences = !ShowProteinSequences;
				displaySequenceButton.Background = ShowProteinSequences ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (ShowProteinSequences) ProteinGroupsTableSelectionChanged();
				else if (ViewerMainPanel != null)
					UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][]);
			};
			var groupShowPeptidesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in peptide table"
			};
			groupShowPeptidesButton.Click += (sender, args) => TransferSelectedIds(ProteinGroupsTableView, "Peptide IDs", PeptidesTableView);
			var groupShowModPeptidesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in mod. spec. pep. table"
			};
			groupShowModPeptidesButton.Click += (sender, args) => TransferSelectedIds(ProteinGroupsTableView, "Mod. peptide IDs", ModifiedPeptidesTableView);
			var groupShowEvidenceButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in evidence table"
			};
			groupShowEvidenceButton.Click += (sender, args) => TransferSelectedIds(ProteinGroupsTableView, "Evidence IDs", EvidenceTableView);
			var groupShowMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in MS/MS table"
			};
			groupShowMsmsButton.Click += (sender, args) => TransferSelectedIds(ProteinGroupsTableView, "MS/MS IDs", MsmsTableView);
			var groupShowBestMsmsButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show best in MS/MS table"
			};
			// Selects the MS/MS rows listed in the groups' "Best MS/MS" column, which may hold
			// several IDs separated by semicolons.
			groupShowBestMsmsButton.Click += (sender, args) => TransferSelectedIds(ProteinGroupsTableView, "Best MS/MS", MsmsTableView);

			rg.Items.Add(displaySequenceButton);
			rg.Items.Add(groupShowPeptidesButton);
			rg.Items.Add(groupShowModPeptidesButton);
			rg.Items.Add(groupShowEvidenceButton);
			rg.Items.Add(groupShowMsmsButton);
			rg.Items.Add(groupShowBestMsmsButton);
			if (mods != null)
			{
				for (int i = 0; i < mods.Count; i++)
				{
					var rb = new RibbonButton
					{
						Width = 150,
						Height = 22,
						Background = DorleRaMainWindow.unselectedBrush,
						Label = "Show in " + mods[i] + " sites table"
					};
					int i1 = i;
					rb.Click += (sender, args) =>
						TransferSelectedIds(ProteinGroupsTableView, mods[i1] + " site IDs", siteViews[i1]);
					rg.Items.Add(rb);
				}
			}
			#endregion
		}

		private void SetMsScans(HeaderedItemsControl rg)
		{
			// MS1 scans get only a display toggle; the selection is grouped per raw file and
			// passed to the main panel's SelectMs1.
			rg.Header = "MS scans";
			var msScansShowSpectrumButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Display selected spectrum"
			};
			msScansShowSpectrumButton.Click += (sender, args) =>
			{
				// The flag is also read by MsScansGridViewSelectionChanged, so later selections
				// follow while it is on.
				DisplaySelectedMs1Spectrum = !DisplaySelectedMs1Spectrum;
				msScansShowSpectrumButton.Background = DisplaySelectedMs1Spectrum ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (!DisplaySelectedMs1Spectrum) return;
				if (ViewerMainPanel != null)
					ViewerMainPanel.SelectMs1(GetMs1ScansGridViewSelection());
			};
			rg.Items.Add(msScansShowSpectrumButton);
		}

		private void SetMs3Scans(HeaderedItemsControl rg)
		{
			// The MS3 scans table has no ribbon actions, only its header.
			rg.Header = "MS3 scans";
		}

		private void SetMsmsScans(HeaderedItemsControl rg)
		{
			// Ribbon for the MS/MS scans table: display toggle, image export, peak-list copy and
			// export, and a jump to the MS/MS table.
			rg.Header = "MS/MS scans";
			var msMsScansShowSpectrumButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Display selected spectrum"
			};
			msMsScansShowSpectrumButton.Click += (sender, args) =>
			{
				// This flag belongs to the MS/MS scans table; the MS/MS identifications table uses
				// DisplaySelectedMs2Spectrum2.
				DisplaySelectedMs2Spectrum = !DisplaySelectedMs2Spectrum;
				msMsScansShowSpectrumButton.Background = DisplaySelectedMs2Spectrum ? DorleRaMainWindow.selectedBrush : DorleRaMainWindow.unselectedBrush;
				if (!DisplaySelectedMs2Spectrum) return;
				if (ViewerMainPanel != null)
					SelectMs2(GetMs2ScansGridViewSelection());
			};

			var exportImagesButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Export images"
			};
			exportImagesButton.Click += (sender, args) => ExportMsmsScans();

			var systemCopyButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Copy peak list to clipboard"
			};
			systemCopyButton.Click += (sender, args) =>
			{
				var toSelect = GetMs2ScansGridViewSelection();
				// As in the MS/MS ribbon, Count counts raw files, so several rows from one file
				// pass and only the first scan is copied.
				if (toSelect == null || toSelect.Count != 1)
				{
					System.Windows.Forms.MessageBox.Show("Please select exactly one.");
					return;
				}

				CopyPeakList(toSelect);
			};

			var systemExportButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Export peak list"
			};
			systemExportButton.Click += (sender, args) =>
			{
				var toSelect = GetMs2ScansGridViewSelection();

				ExportPeakList(toSelect);
			};
			var msmsScansShowMsmsTableButton = new RibbonButton
			{
				Width = 150,
				Height = 22,
				Background = DorleRaMainWindow.unselectedBrush,
				Label = "Show in MS/MS table"
			};
			// Reads the "MS/MS IDs" column of the selected scan rows and selects those rows in the
			// MS/MS table.
			msmsScansShowMsmsTableButton.Click += (sender, args) => TransferSelectedIds(MsmsScansGridView, "MS/MS IDs", MsmsTableView);

			rg.Items.Add(msMsScansShowSpectrumButton);
			rg.Items.Add(exportImagesButton);
			rg.Items.Add(systemCopyButton);
			rg.Items.Add(systemExportButton);
			rg.Items.Add(msmsScansShowMsmsTableButton);
		}

		/// <summary>
		/// Takes raw file name to list of (scan index, 0) pairs; a null map does nothing, while an
		/// empty map still brings the MS2 tab forward.
		/// </summary>
		internal void SelectMs2(Dictionary<string, List<Tuple<int, byte>>> toSelect)
		{
			if (toSelect != null)
			{
				ViewerMainPanel.EnsureMs2TabVisible();
				foreach (string rawFileName in toSelect.Keys)
				{
					// Only the first key with a non-empty name is handled, because of the break
					// below; when the selection spans several raw files, scans of the other files
					// are not shown.
					if (string.IsNullOrEmpty(rawFileName)) continue;
					ViewerMainPanel.SelectFile(rawFileName);
					// The previous MS2 selection is cleared before the new scans are selected, and
					// the main panel is told of the change only if Select reports that something
					// was selected.
					HeatMapData.ClearMs2Selection();
					bool selected = HeatMapData.Select(toSelect[rawFileName], false, false);
					if (selected) ViewerMainPanel.Ms2SelectionChanged();
					break;
				}
			}
		}

		private void UpdateSequenceWindow(int[] groupIndices, string[][] proteinIds, int[][] pepIds, bool[][] razor, int[][] proteinLengths)
		{
			// The five arrays are parallel, one entry per selected protein group; five empty
			// arrays clear the display, and a new display model wraps the current combined data on
			// each call.
			SequenceWindow.UpdateSequenceDisplay(
				groupIndices,
				proteinIds,
				pepIds,
				razor,
				proteinLengths,
				createProteinSet,
				new ObdaLio.Viewer.Forms.SequenceDisplayModel(HeatMapData.CombinedData));
		}

		public void SetResultTables(CombinedData cData, DorleRaParams mqpar1)
		{
			// Returns without any change when either argument is null or the data has no variable
			// modifications.
			if (cData == null || mqpar1 == null) return;
			if (cData.AllVarMods == null) return;
			// Site tab pages are created before FillTables, because SetSiteTables fills the views
			// that AddSiteTabPages puts into siteViews.
			AddSiteTabPages(cData);

			// CombinedData is stored before the tables are built so that ribbon rebuilds can read
			// the modification names.
			HeatMapData.CombinedData = cData;
			mqpar = mqpar1;

			// Captures cData so that the sequence window opens the protein set under the result
			// folder's "ps" path.
			createProteinSet = () => new ProteinSet(cData.Folder + "\\ps");
			FillTables(cData, mqpar1);
			SequenceWindow.Init(cData.GetAllFeatureTypes());

			this.InvalidateVisual();
		}

		private void AddSiteTabPages(BasicCombinedData combinedData)
		{
			// The same modification list and order are used by SetTableRibbon, FillTables and the
			// ribbon transfer buttons, so position k means the same modification everywhere.
			string[] mods = combinedData.GetInternalModifications();

			showMsmsFromSite = new ShowMsmsFromSite[mods.Length];
			showProteinSequencesFromSite = new bool[mods.Length];
			// Every site starts with no MS/MS display and with protein sequences shown, matching
			// the initial look of the site ribbon buttons.
			for (int i = 0; i < showMsmsFromSite.Length; i++)
			{
				showMsmsFromSite[i] = ShowMsmsFromSite.None;
				showProteinSequencesFromSite[i] = true;
			}

			siteTables = new VirtualDataTable[mods.Length];
			siteViews = new TableViewWpf[mods.Length];
			for (int i = 0; i < mods.Length; i++)
			{
				siteViews[i] = AddTabPage(mods[i], i);
			}
		}

		/// <summary>
		/// Appends a new tab with an empty table view after the existing identification tabs; index
		/// sets the keyboard TabIndex, while SelectIdentifications relies on the tab's position.
		/// </summary>
		private TableViewWpf AddTabPage(string mod, int index)
		{
			var tabPage = new TabItem();
			var table = new TableViewWpf();
			IdentificationsTabControl.Items.Add(tabPage);
			tabPage.Content = table;
			tabPage.TabIndex = index;
			tabPage.Header = mod;
			return table;
		}

		private void SetProteinGroupTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				// The model is built only if proteinGroups.ser exists; any exception is caught,
				// leaving the view without a new model.
				if (File.Exists(serFolder + "\\proteinGroups.ser"))
				{
					proteinGroupTable = new ProteinGroupTable(cData);
					ProteinGroupTable.CreateColumns(proteinGroupTable, cData, mqpar1);
					ProteinGroupsTableView.TableModel = proteinGroupTable;
				}
			}
			catch (System.Exception) { }
			// The handler is attached whether or not the model loaded; GroupIndices returns empty
			// arrays when the view has no model.
			ProteinGroupsTableView.SelectionChanged += (sender, e) => ProteinGroupsTableSelectionChanged();
		}

		private void SetPeptideTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + "\\peptides.ser"))
				{
					var peptideTable = new PeptideTable(cData);
					PeptideTable.CreateColumns(peptideTable, cData, mqpar1);
					PeptidesTableView.TableModel = peptideTable;
				}
			}
			catch (System.Exception) { }
			// Attached even when no peptides model was loaded; the handler only acts while
			// DisplayMs2SpectrumFromPeptide is on.
			PeptidesTableView.SelectionChanged += (sender, e) => PeptideGridViewSelectionChanged();
		}

		private void SetModifiedPeptideTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + "\\modificationSpecificPeptides.ser"))
				{
					var modPeptideTable = new ModificationSpecificPeptideTable(cData);
					ModificationSpecificPeptideTable.CreateColumns(modPeptideTable, cData, mqpar1);
					ModifiedPeptidesTableView.TableModel = modPeptideTable;
				}
			}
			catch (System.Exception) { }
			ModifiedPeptidesTableView.SelectionChanged += (sender, e) => ModPeptideGridViewSelectionChanged();
		}

		private void SetEvidenceTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + "\\evidence.ser"))
				{
					var evidenceTable = new EvidenceTable(cData);
					EvidenceTable.CreateColumns(evidenceTable, cData, mqpar1);
					EvidenceTableView.TableModel = evidenceTable;
				}
			}
			catch (System.Exception) { }
			// One handler covers both evidence toggles, spectrum display and heat-map display.
			EvidenceTableView.SelectionChanged += (sender, e) => EvidenceGridViewSelectionChanged();
		}

		private void SetMsmsTable(CombinedData cData, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + "\\msms.ser"))
				{
					msmsTable = new MsmsTable(cData);
					MsmsTable.CreateColumns(msmsTable, cData);
					MsmsTableView.TableModel = msmsTable;
				}
			}
			catch (System.Exception) { }
			// Subscribed as a method rather than a lambda, since its signature already matches the
			// event.
			MsmsTableView.SelectionChanged += MsmsTableViewSelectionChanged;
		}

		private void SetAifMsmsTable(CombinedData cData, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + "\\aifMsms.ser"))
				{
					// This local msmsTable is a separate object and leaves the msmsTable field
					// untouched.
					var msmsTable = new AifMsmsTable(cData);
					AifMsmsTable.CreateColumns(msmsTable, cData);
					AifMsmsGridView.TableModel = msmsTable;
				}
			}
			catch (System.Exception) { }
		}

		private void SetAllPeptidesTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + "\\allPeptides.ser"))
				{
					// The all-peptides table needs the amino acids of the run, built from the
					// letters in cData.AllAas.
					var aas = AminoAcids.FromLetters(cData.AllAas);
					var table2 = new AllPeptidesTable("Unmatched Peptides", cData);
					AllPeptidesTable.CreateColumns(table2, cData, aas, mqpar1);
					AllFeaturesTableView.TableModel = table2;
				}
			}
			catch (System.Exception) { }
		}

		private void SetMsScansTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msScans.ser"))
				{
					var table2 = new MsScansTable("MsScans", cData);
					MsScansTable.CreateColumns(table2, cData, mqpar1);
					MsScansGridView.TableModel = table2;
					// Unlike the other views, the MS scans handler is attached only when the model
					// loaded without error.
					MsScansGridView.SelectionChanged += MsScansGridViewSelectionChanged;
				}
			}
			catch (System.Exception) { }
		}

		private void SetMsMsScansTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msmsScans.ser"))
				{
					msmsScansTable = new MsmsScansTable("MsmsScans", cData);
					MsmsScansTable.CreateColumns(msmsScansTable, cData, mqpar1);
					MsmsScansGridView.TableModel = msmsScansTable;
				}
			}
			catch (System.Exception) { }
			// Attached whether or not the model loaded; the handler acts only while
			// DisplaySelectedMs2Spectrum is on.
			MsmsScansGridView.SelectionChanged += (sender, e) => MsmsScansGridViewSelectionChanged();
		}

		private void SetMs3ScansTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(serFolder + Path.DirectorySeparatorChar + "ms3Scans.ser"))
				{
					var table2 = new Ms3ScansTable("Ms3Scans", cData);
					Ms3ScansTable.CreateColumns(table2, cData, mqpar1);
					Ms3ScansGridView.TableModel = table2;
				}
			}
			catch (System.Exception) { }
			Ms3ScansGridView.SelectionChanged += (sender, e) => Ms3ScansGridViewSelectionChanged();
		}

		private void SetSiteTables(CombinedData cData, IList<string> mods, DorleRaParams mqpar1)
		{
			// Each site table is built on its own inside a try, so a failure leaves only that view
			// without a model and handler.
			for (int i = 0; i < siteViews.Length; i++)
			{
				try
				{
					siteTables[i] = new ObdaLio.Table.SiteTable(cData, mods[i], i);
					// The last argument tells the column builder whether this modification is an
					// LFQ occupancy modification in the run parameters.
					SiteTable.CreateColumns(siteTables[i], cData, mods[i], mqpar1, mqpar1.IsLfqOccModification(mods[i]));
					siteViews[i].TableModel = siteTables[i];
					siteViews[i].ColumnHeaderHeight = 47;
					int i2 = i;
					// i2 copies the loop index for the handler; the handler reads the per-site
					// choices each time, so ribbon changes take effect without re-subscribing.
					siteViews[i].SelectionChanged += (o, args) =>
					{
						int[] toSelectIds;
						if (showMsmsFromSite[i2] != ShowMsmsFromSite.None)
						{
							if (ViewerMainPanel != null)
							{
								// The chosen column holds one MS/MS ID per site row, and
								// GetMsmsGridViewSelection then treats those IDs as row indices of
								// the MS/MS table, so MS/MS IDs must equal their row positions.
								toSelectIds = GetSelectedIds(siteViews[i2], showMsmsFromSite[i2] == ShowMsmsFromSite.BestIdentified ? "Best score MS/MS ID" : "Best localization MS/MS ID");
								SelectMs2(GetMsmsGridViewSelection(toSelectIds));
							}
						}
						if (showProteinSequencesFromSite[i2])
						{
							toSelectIds = GetSelectedIds(siteViews[i2], "Protein group IDs");
							// Protein group IDs are likewise used as row indices; the sequence
							// window then updates only if the protein-groups sequence toggle,
							// ShowProteinSequences, is also on.
							ProteinGroupsTableView.SetSelectedRowsAndMove(toSelectIds);
							ProteinGroupsTableSelectionChanged();
						}
						else
						{
							if (ViewerMainPanel != null)
								UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][]);
						}
					};
				}
				catch (System.Exception) { }
			}
		}

		private void FillTables(CombinedData cData, DorleRaParams mqpar1)
		{
			// Loads every table model from the "ser" folder of the result; each setter checks its
			// own file, so missing files only leave their tabs empty.
			string[] mods = cData.GetInternalModifications();
			string serFolder = Path.Combine(cData.Folder, "ser");
			SetProteinGroupTable(cData, mqpar1, serFolder);
			SetPeptideTable(cData, mqpar1, serFolder);
			SetModifiedPeptideTable(cData, mqpar1, serFolder);
			SetEvidenceTable(cData, mqpar1, serFolder);
			SetMsmsTable(cData, serFolder);
			if (Utils.BuildType.versionType != Utils.VersionType.StandardBuild)
				SetAifMsmsTable(cData, serFolder);
			SetAllPeptidesTable(cData, mqpar1, serFolder);
			SetMsScansTable(cData, mqpar1, serFolder);
			SetMsMsScansTable(cData, mqpar1, serFolder);
			SetMs3ScansTable(cData, mqpar1, serFolder);
			// Needs siteViews and siteTables from AddSiteTabPages, sized by the same modification
			// list.
			SetSiteTables(cData, mods, mqpar1);
			SetSummaryTable(cData, mqpar1, serFolder);
			SetMzRangeTable(cData, serFolder);
			SetParameterTable(cData, serFolder);
		}

		private void SetParameterTable(CombinedData cData, string serFolder)
		{
			try
			{
				// Metadata tables use Path.Combine while older setters join with a backslash; both
				// build the same path on Windows.
				if (File.Exists(Path.Combine(serFolder, "parameters.ser")))
				{
					VirtualDataTable table1 = new ParameterTable("Parameters", cData);
					ParameterTable.CreateColumns(table1);
					ParametersGridView.TableModel = table1;
				}
			}
			catch (System.Exception) { }
		}

		private void SetSummaryTable(CombinedData cData, DorleRaParams mqpar1, string serFolder)
		{
			try
			{
				if (File.Exists(Path.Combine(serFolder, "summary.ser")))
				{
					var summaryTable = new SummaryTable("Summary", cData);
					SummaryTable.CreateColumns(summaryTable, cData, mqpar1);
					SummaryGridView.TableModel = summaryTable;
				}
			}
			catch (System.Exception) { }
		}

		private void SetMzRangeTable(CombinedData cData, string serFolder)
		{
			try
			{
				if (File.Exists(Path.Combine(serFolder, "mzRange.ser")))
				{
					VirtualDataTable table1 = new MzRangeTable("MzRange", cData);
					MzRangeTable.CreateColumns(table1, cData);
					MzRangeGridView.TableModel = table1;
				}
			}
			catch (System.Exception) { }
		}

		/// <summary>
		/// Rows are row indices of the MS/MS table; rows without a raw file or scan index are
		/// skipped and the rest are grouped per raw file with 0 as the second pair value. Example:
		/// rows 3 and 4 in file A with scan indices 100 and 205 give {A: [(100, 0), (205, 0)]}.
		/// </summary>
		private Dictionary<string, List<Tuple<int, byte>>> GetMsmsGridViewSelection(
			IEnumerable<int> rows)
		{
			var toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel table = MsmsTableView.TableModel;
			foreach (int r in rows)
			{
				object o = table.GetEntry(r, "Raw file");
				if (o == null) continue;
				string rawFileName = (string)o;
				o = table.GetEntry(r, "Scan index");
				if (o == null) continue;
				int scan = (int)o;
				if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<Tuple<int, byte>>());
				toSelect[rawFileName].Add(new Tuple<int, byte>(scan, 0));
			}
			return toSelect;
		}

		/// <summary>
		/// Keeps the row itself with the scan number, not the scan index, so ExportMsms can
		/// reselect each row and name its file after the scan number.
		/// </summary>
		private Dictionary<string, List<Tuple<int, int>>> GetMsmsTableSelection()
		{
			int[] rows = MsmsTableView.GetSelectedRows();
			var toSelect = new Dictionary<string, List<Tuple<int, int>>>();
			ITableModel table = MsmsTableView.TableModel;
			foreach (int row in rows)
			{
				object o = table.GetEntry(row, "Raw file");
				if (o == null) continue;
				string rawFileName = (string)o;
				o = table.GetEntry(row, "Scan number");
				if (o == null) continue;
				int scan = (int)o;
				if (!toSelect.ContainsKey(rawFileName))
					toSelect.Add(rawFileName, new List<Tuple<int, int>>());
				toSelect[rawFileName].Add(new Tuple<int, int>(row, scan));
			}
			return toSelect;
		}

		/// <summary>
		/// Same grouping, taken from the rows currently selected in the MS/MS table.
		/// </summary>
		private Dictionary<string, List<Tuple<int, byte>>> GetMsmsGridViewSelection()
		{
			return GetMsmsGridViewSelection(MsmsTableView.GetSelectedRows());
		}

		/// <summary>
		/// Reads the MS/MS scans table; Convert.ToInt32 accepts any numeric cell type, and rows
		/// missing either value are skipped.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansGridViewSelection()
		{
			var toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel table = MsmsScansGridView.TableModel;
			foreach (var row in MsmsScansGridView.GetSelectedRows())
			{
				object o = table.GetEntry(row, "Scan index");
				if (o == null) continue;
				var scan = Convert.ToInt32(o);
				o = table.GetEntry(row, "Raw file");
				if (o == null) continue;
				string rawFileName = Convert.ToString(o);
				if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<Tuple<int, byte>>());
				toSelect[rawFileName].Add(new Tuple<int, byte>(scan, 0));
			}
			return toSelect;
		}

		/// <summary>
		/// Pairs (row, scan number) per raw file from the MS/MS scans table, the form
		/// ExportMsmsScans collects.
		/// </summary>
		public Dictionary<string, List<Tuple<int, int>>> GetMs2ScansTableSelection()
		{
			var toSelect = new Dictionary<string, List<Tuple<int, int>>>();
			ITableModel table = MsmsScansGridView.TableModel;
			foreach (int row in MsmsScansGridView.GetSelectedRows())
			{
				object o = table.GetEntry(row, "Raw file");
				if (o == null) continue;
				var rawFileName = Convert.ToString(o);
				o = table.GetEntry(row, "Scan number");
				if (o == null) continue;
				var scan = (int)o;
				if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<Tuple<int, int>>());
				toSelect[rawFileName].Add(new Tuple<int, int>(row, scan));
			}
			return toSelect;
		}

		/// <summary>
		/// Groups the selected MS1 scan indices by raw file for the main panel's SelectMs1.
		/// </summary>
		public Dictionary<string, List<int>> GetMs1ScansGridViewSelection()
		{
			var toSelect = new Dictionary<string, List<int>>();
			ITableModel table = MsScansGridView.TableModel;
			foreach (int row in MsScansGridView.GetSelectedRows())
			{
				object o = table.GetEntry(row, "Scan index");
				if (o == null) continue;
				var scan = Convert.ToInt32(o);
				o = table.GetEntry(row, "Raw file");
				if (o == null) continue;
				string rawFileName = Convert.ToString(o);
				if (!toSelect.ContainsKey(rawFileName))
					toSelect.Add(rawFileName, new List<int>());
				toSelect[rawFileName].Add(scan);
			}
			return toSelect;
		}

		/// <summary>
		/// A cell may hold a single int or a semicolon-separated list of ints; negative values,
		/// nulls, DBNull and empty strings are skipped. Example: rows with "3;7" and "7;12" yield
		/// 3, 7 and 12 once each after UniqueValues.
		/// </summary>
		private static int[] GetSelectedIds(TableViewWpf gridView, string name)
		{
			ITableModel table = gridView.TableModel;
			var ids = new List<int>();
			foreach (int row in gridView.GetSelectedRows())
			{
				object o = table.GetEntry(row, name);
				if (o == null || o is DBNull) continue;
				if (o is int)
				{
					int value = (int)o;
					if (value >= 0) ids.Add(value);
				}
				else
				{
					string s = (string)o;
					if (s.Length == 0) continue;
					string[] sTokens1 = s.Split(';');
					foreach (string sToken1 in sTokens1)
					{
						// int.Parse throws on a token that is not an integer, and the exception
						// propagates to the button handler that called this.
						int value = int.Parse(sToken1);
						if (value >= 0) ids.Add(value);
					}
				}
			}
			return ArrayUtils.UniqueValues(ids.ToArray());
		}

		/// <summary>
		/// The IDs become row indices of the destination view, so each destination table must keep
		/// a row at the position equal to its ID; an empty ID list gives an empty selection.
		/// </summary>
		private static void TransferSelectedIds(TableViewWpf source, string name, TableViewWpf dest)
		{
			int[] ids = GetSelectedIds(source, name);
			dest.SetSelectedRows(ids);
			dest.BringSelectionToTop();
		}

		/// <summary>
		/// Writes one peak-list block per selected MS/MS spectrum to a chosen ".apl" file, ordered
		/// by ascending precursor neutral mass; cancelling the dialog writes nothing.
		/// </summary>
		private void ExportPeakList(Dictionary<string, List<Tuple<int, byte>>> toSelect)
		{
			SaveFileDialog dlg = new SaveFileDialog { Filter = "Andromeda peak list (*.apl)|*.apl" };
			string selectedFileName = null;
			if (dlg.ShowDialog() == true)
			{
				selectedFileName = dlg.FileName;
			}
			if (selectedFileName == null) return;
			// An existing file is deleted first because the stream below opens with CreateNew,
			// which fails on an existing file.
			if (File.Exists(selectedFileName)) File.Delete(selectedFileName);
			var stream = new System.IO.FileStream(selectedFileName, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.Write);
			var writer = new StreamWriter(stream);
			var rawFileNames = new List<string>();
			foreach (var rawFileName in toSelect.Keys)
			{
				var name = rawFileName;
				rawFileNames.Add(name);
			}
			// Keyed by neutral mass so that enumerating Values yields blocks in ascending mass
			// order; spectra of equal mass share one list.
			var mzMap = new SortedList<double, List<string>>();
			// Each run layer stays open until the blocks are written: the peak list of a block is
			// read from the layer of its raw file.
			var runLayers = new RunLayer[rawFileNames.Count];
			for (int r = 0; r < rawFileNames.Count; r++)
			{
				var rawFileName = rawFileNames[r];
				RunLayer ahandlePos = runLayers[r] = (new ObdaLio.Data.Run(ViewerMainPanel.GetRawfilePath(rawFileName))).GetPosLayer();
				for (int t = 0; t < toSelect[rawFileName].Count; t++)
				{
					var pair = toSelect[rawFileName][t];
					// The selection stores scan indices; the raw file layer maps them to MS2 scan
					// numbers, which the precursor lookup and block comment use.
					int ms2ScanNumber = ahandlePos.RawFileLayer.Ms2ScanNumbers[pair.Item1];
					byte precursorCharge;
					double precursorMz;
					byte precursorKind;
					ahandlePos.GetPrecursorInfo(out precursorCharge, out precursorMz, out precursorKind, ms2ScanNumber);
					FragmentationTypeEnum msType = ahandlePos.RawFileLayer.GetMs2FragmentationType(ahandlePos.RawFileLayer.GetMs2IndexFromScanNumber(ms2ScanNumber));
					string what;
					// The precursor kind picks the tag written into the block comment; any value
					// other than 0, 1 or 2 throws and ends the export.
					switch (precursorKind)
					{
						case 0:
							what = "_multi_";
							break;
						case 1:
							what = "_iso_";
							break;
						case 2:
							what = "_peak_";
							break;
						default:
							throw new System.Exception("Never get here.");
					}
					double mass = Molecule.ConvertToMass(precursorMz, precursorCharge);
					// Fields are scan number, the selection's byte, tag, precursor m/z, charge,
					// fragmentation type and the position r of the run layer; the second loop
					// splits them back apart and never reads field 1.
					string line = string.Format("{0},{1},{2},{3},{4},{5},{6}", ms2ScanNumber, pair.Item2, what, precursorMz, precursorCharge, msType, r);
					if (!mzMap.ContainsKey(mass)) mzMap.Add(mass, new List<string>());
					mzMap[mass].Add(line);
				}
			}
			int cnt = 0;
			foreach (var items in mzMap.Values)
			{
				foreach (var item in items)
				{
					var strArray = item.Split(new char[] { ',' });
					int index = System.Convert.ToInt32(strArray[0]);
					var compressed = strArray[2];
					double mz = System.Convert.ToDouble(strArray[3]);
					int charge = System.Convert.ToInt32(strArray[4]);
					FragmentationTypeEnum msTyp = (FragmentationTypeEnum)Enum.Parse(typeof(FragmentationTypeEnum), strArray[5], true);
					// Field 6 is the position in rawFileNames and runLayers, so the block's peaks
					// come from the layer of its own raw file.
					string rawFileName = rawFileNames[System.Convert.ToInt32(strArray[6])];
					var peakList = ViewerMainPanel.GetMsmsPeakList(runLayers[System.Convert.ToInt32(strArray[6])], index);
					// The comment records the file name without extension, the scan number, a
					// literal 0 and the kind tag.
					string comments = string.Format("RawFile: {0} Index: {1} Precursor: {2} {3}", System.IO.Path.GetFileNameWithoutExtension(rawFileName), index, 0, compressed);
					AplParser.WriteBlock(writer, mz, msTyp, charge, comments, peakList);
					// Each peak list is disposed right after its block is written.
					peakList.Dispose();
					++cnt;
				}
				// Flushes after each mass group, so the blocks of that group are written to the
				// file before the next group is read.
				writer.Flush();
				GC.Collect();
			}
			writer.Close();
			// Run layers stay open until all blocks are written, then each one is disposed.
			foreach (RunLayer runLayer in runLayers) runLayer.Dispose();
			System.Windows.Forms.MessageBox.Show("Export of PeakList finished. Wrote to " + selectedFileName + " " + cnt + " entries");
		}

		/// <summary>
		/// Copies only the first selected scan of the first raw file as lines of mass, tab and
		/// intensity, ending in "\n", to the clipboard.
		/// </summary>
		private void CopyPeakList(Dictionary<string, List<Tuple<int, byte>>> toSelect)
		{
			foreach (var rawFileName in toSelect.Keys)
			{
				// Opens the layer that matches the heat map's polarity setting, whereas
				// ExportPeakList always opens the positive layer.
				RunLayer ahandlePos = (new ObdaLio.Data.Run(ViewerMainPanel.GetRawfilePath(rawFileName))).GetLayer(ViewerMainPanel.HeatMapData.Positive);

				// Get peaklist of MS/MS spectrum
				var toSelectTemp = toSelect[rawFileName][0];
				int index1 = ahandlePos.RawFileLayer.Ms2ScanNumbers[toSelectTemp.Item1];
				MsmsSpectrum peakList = ViewerMainPanel.GetMsmsPeakList(ahandlePos, index1);
				var content = new System.Text.StringBuilder();
				for (int c = 0; c < peakList.Count; c++)
				{
					content.Append(string.Format("{0}\t{1}\n", peakList.GetMass(c), peakList.GetIntensity(c)));
				}



				System.Windows.Clipboard.SetText(content.ToString());
				break;
			}
		}

		private void ProteinGroupsTableSelectionChanged()
		{
			// Does nothing while the protein-groups sequence toggle is off or before a main panel
			// is set.
			if (!ShowProteinSequences) return;
			if (ViewerMainPanel != null)
			{
				string[][] proteinIds;
				int[][] pepIds, lengths;
				bool[][] razor;
				int[] groupIndices = GroupIndices(out proteinIds, out lengths, out pepIds, out razor);
				UpdateSequenceWindow(groupIndices, proteinIds, pepIds, razor, lengths);
			}
		}

		/// <summary>
		/// Builds parallel arrays, one entry per selected protein-group row, from
		/// semicolon-separated cells; a null cell gives an empty array and a null id gives -1.
		/// Example: "P1;P2", "120;340" and "True;False" give ["P1", "P2"], [120, 340] and [true,
		/// false].
		/// </summary>
		private int[] GroupIndices(out string[][] proteinIds, out int[][] lengths, out int[][] pepIds, out bool[][] razor)
		{
			ITableModel table = ProteinGroupsTableView.TableModel;
			// With no model loaded, empty arrays are returned, which clear the sequence window.
			if (table == null)
			{
				proteinIds = new string[0][];
				lengths = new int[0][];
				pepIds = new int[0][];
				razor = new bool[0][];
				return new int[0];
			}

			// Column positions are looked up once and then reused for every selected row.
			int idIdx = table.GetColumnIndex("id");
			int proteinIdx = table.GetColumnIndex("Protein IDs");
			int lengthIdx = table.GetColumnIndex("Sequence lengths");
			int pepIdx = table.GetColumnIndex("Peptide IDs");
			int razorIdx = table.GetColumnIndex("Peptide is razor");

			int[] rows = ProteinGroupsTableView.GetSelectedRows();
			var ids = new int[rows.Length];
			proteinIds = new string[rows.Length][];
			lengths = new int[rows.Length][];
			pepIds = new int[rows.Length][];
			razor = new bool[rows.Length][];
			for (int i = 0; i < rows.Length; i++)
			{
				int row = rows[i];
				object idObj = table.GetEntry(row, idIdx);
				ids[i] = idObj != null ? (int)idObj : -1;
				object proteinObj = table.GetEntry(row, proteinIdx);
				if (proteinObj != null)
				{
					string s = (string)proteinObj;
					proteinIds[i] = s.Length > 0 ? s.Split(';') : new string[0];
				}
				else proteinIds[i] = new string[0];
				object lengthObj = table.GetEntry(row, lengthIdx);
				if (lengthObj != null)
				{
					string s = (string)lengthObj;
					var ssplit = s.Length > 0 ? s.Split(';') : new string[0];
					lengths[i] = new int[ssplit.Length];
					for (var j = 0; j < ssplit.Length; j++)
					{
						lengths[i][j] = int.Parse(ssplit[j]);
					}
				}
				else lengths[i] = new int[0];
				object pepObj = table.GetEntry(row, pepIdx);
				if (pepObj != null)
				{
					string s = (string)pepObj;
					string[] ssplit = s.Length > 0 ? s.Split(';') : new string[0];
					pepIds[i] = new int[ssplit.Length];
					for (int j = 0; j < ssplit.Length; j++)
					{
						pepIds[i][j] = int.Parse(ssplit[j]);
					}
				}
				else pepIds[i] = new int[0];
				object peptideRazorObj = table.GetEntry(row, razorIdx);
				if (peptideRazorObj != null)
				{
					string s = (string)peptideRazorObj;
					string[] ssplit = s.Length > 0 ? s.Split(';') : new string[0];
					razor[i] = new bool[ssplit.Length];
					for (int j = 0; j < ssplit.Length; j++)
					{
						// bool.Parse accepts "True" and "False" in any letter case and throws on
						// other text.
						razor[i][j] = bool.Parse(ssplit[j]);
					}
				}
				else razor[i] = new bool[0];
			}
			return ids;
		}

		private void PeptideGridViewSelectionChanged()
		{
			if (!DisplayMs2SpectrumFromPeptide) return;
			if (ViewerMainPanel != null)
				SelectMs2(GetMs2ScansFromPeptideSelection());
		}

		private void ModPeptideGridViewSelectionChanged()
		{
			if (!DisplayMs2SpectrumFromModPeptide) return;
			if (ViewerMainPanel != null)
				SelectMs2(GetMs2ScansFromModPeptideSelection());
		}

		/// <summary>
		/// The evidence row's "Best MS/MS" ID is used as a row index into the MS/MS table to read
		/// its scan index and raw file; rows with a missing value are skipped.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansFromEvidenceSelection()
		{
			var toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel table = EvidenceTableView.TableModel;
			var msmsTable = MsmsTableView.TableModel;
			foreach (int row in EvidenceTableView.GetSelectedRows())
			{
				object o = table.GetEntry(row, "Best MS/MS");
				if (o == null) continue;
				var msmsId = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Scan index");
				if (o == null) continue;
				var scan = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Raw file");
				if (o == null) continue;
				string rawFileName = Convert.ToString(o);
				if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<Tuple<int, byte>>());
				toSelect[rawFileName].Add(new Tuple<int, byte>(scan, 0));
			}
			return toSelect;
		}

		/// <summary>
		/// Same lookup as for evidence, starting from the selected modification-specific peptide
		/// rows.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansFromModPeptideSelection()
		{
			var toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel table = ModifiedPeptidesTableView.TableModel;
			ITableModel msmsTable = MsmsTableView.TableModel;
			foreach (int row in ModifiedPeptidesTableView.GetSelectedRows())
			{
				object o = table.GetEntry(row, "Best MS/MS");
				if (o == null) continue;
				var msmsId = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Scan index");
				if (o == null) continue;
				var scan = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Raw file");
				if (o == null) continue;
				string rawFileName = Convert.ToString(o);
				if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<Tuple<int, byte>>());
				toSelect[rawFileName].Add(new Tuple<int, byte>(scan, 0));
			}
			return toSelect;
		}

		/// <summary>
		/// Same lookup as for evidence, starting from the selected peptide rows.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansFromPeptideSelection()
		{
			var toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			var table = PeptidesTableView.TableModel;
			ITableModel msmsTable = MsmsTableView.TableModel;
			foreach (int row in PeptidesTableView.GetSelectedRows())
			{
				object o = table.GetEntry(row, "Best MS/MS");
				if (o == null) continue;
				var msmsId = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Scan index");
				if (o == null) continue;
				var scan = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Raw file");
				if (o == null) continue;
				string rawFileName = Convert.ToString(o);
				if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<Tuple<int, byte>>());
				toSelect[rawFileName].Add(new Tuple<int, byte>(scan, 0));
			}
			return toSelect;
		}

		/// <summary>
		/// Follows the MS/MS table selection only while DisplaySelectedMs2Spectrum2 is on, which
		/// also makes each row selected by ExportMsms visible.
		/// </summary>
		private void MsmsTableViewSelectionChanged(object sender, EventArgs e)
		{
			if (!DisplaySelectedMs2Spectrum2) return;
			if (ViewerMainPanel != null)
				SelectMs2(GetMsmsGridViewSelection());
		}

		/// <summary>
		/// Follows the MS scans selection only while DisplaySelectedMs1Spectrum is on.
		/// </summary>
		private void MsScansGridViewSelectionChanged(object sender, EventArgs e)
		{
			if (!DisplaySelectedMs1Spectrum) return;
			if (ViewerMainPanel != null)
				ViewerMainPanel.SelectMs1(GetMs1ScansGridViewSelection());
		}

		/// <summary>
		/// Follows the MS/MS scans selection only while DisplaySelectedMs2Spectrum is on.
		/// </summary>
		private void MsmsScansGridViewSelectionChanged()
		{
			if (!DisplaySelectedMs2Spectrum) return;
			if (ViewerMainPanel != null)
				SelectMs2(GetMs2ScansGridViewSelection());
		}

		private void Ms3ScansGridViewSelectionChanged()
		{
		}

		/// <summary>
		/// Both evidence toggles can be on at once, in which case the spectrum is selected first
		/// and the map is drawn second.
		/// </summary>
		private void EvidenceGridViewSelectionChanged()
		{
			if (ViewerMainPanel == null) return;
			if (DisplayMs2SpectrumFromEvidence)
			{
				if (ViewerMainPanel != null)
					SelectMs2(GetMs2ScansFromEvidenceSelection());
			}
			if (ShowEvidenceInMap)
			{
				if (EvidenceTableView.GetSelectedRows().Length > 0) ShowEvidence();
			}
		}

		/// <summary>
		/// Uses only the first selected row; a missing "id" column throws, while an empty id cell
		/// leaves the map unchanged.
		/// </summary>
		private void ShowEvidence()
		{
			ITableModel table = EvidenceTableView.TableModel;
			int row = EvidenceTableView.GetSelectedRows()[0];
			int idIndex = table.GetColumnIndex("id");
			if (idIndex == -1) throw new System.Exception("Could not find Column 'id'.");
			object o = table.GetEntry(row, idIndex);
			if (o == null) return;
			var id = (int)o;
			ShowEvidenceInMap1(id);
		}

		/// <summary>
		/// Selects the evidence's raw file in the viewer, then zooms the heat map to the evidence
		/// and draws its m/z traces, each in its own predefined colour.
		/// </summary>
		internal void ShowEvidenceInMap1(int evidenceId)
		{
			AbstractEvidence ev = HeatMapData.GetEvidenceAt(evidenceId);
			string rawFileName = mqpar.GetFileNameWithoutExtension(ev.RawFileIndex);
			ViewerMainPanel.SelectFile(rawFileName);
			int charge = ev.Charge;
			// The traces are read for HeatMapData.selectedFileIndex after SelectFile has run; null
			// traces leave the window unchanged.
			IList<double> traces = HeatMapData.GetMzTraces(evidenceId, HeatMapData.selectedFileIndex);
			if (traces == null) return;
			// The m/z window runs from the first to the last trace, widened by one isotope spacing
			// 1/charge on each side. Example: traces 500.0 to 501.0 at charge 2 give 499.5 to
			// 501.5.
			double mzMin = traces[0] - 1d / charge;
			double mzMax = traces[traces.Count - 1] + 1d / charge;
			double rtMin = ev.RetentionTimeMin;
			double rtMax = ev.RetentionTimeMax;
			float rt = ev.RetentionTime;
			RawFileLayer rawFileLayer = HeatMapData.GetRawFileLayer(HeatMapData.selectedFileIndex);
			// The MS1 index is found from the evidence retention time in the current file's layer
			// and becomes the selected MS1 scan.
			int ms1Index = rawFileLayer.GetMs1IndexFromRt(rt);
			ViewerMainPanel.HeatMapData.selectedMs1Index = ms1Index;

			ViewerMainPanel.SetWindow(mzMin, mzMax, rtMin, rtMax);
			// The old traces and colours are replaced; colour i is chosen by the trace position i,
			// so the two lists stay the same length.
			ViewerMainPanel.HeatMapData.MassTraces.Clear();
			ViewerMainPanel.HeatMapData.MassTraces.AddRange(traces);
			ViewerMainPanel.HeatMapData.MassTraceColors.Clear();
			for (int i = 0; i < traces.Count; i++)
			{
				ViewerMainPanel.HeatMapData.MassTraceColors.Add(BaseLib.Forms.Base.FormUtil.GetPredefinedColor(i));
			}
			ViewerMainPanel.InvalidateHeatmapData();
		}

		/// <summary>
		/// Display flags change only through the ribbon toggles in this control; the selection
		/// handlers read them to decide whether to update the viewer.
		/// </summary>
		public bool DisplaySelectedMs1Spectrum { get; private set; }

		public bool DisplaySelectedMs2Spectrum { get; private set; }

		/// <summary>
		/// Flag for the MS/MS identifications table; DisplaySelectedMs2Spectrum above belongs to
		/// the MS/MS scans table.
		/// </summary>
		public bool DisplaySelectedMs2Spectrum2 { get; private set; }

		public bool DisplayMs2SpectrumFromPeptide { get; private set; }

		public bool DisplayMs2SpectrumFromModPeptide { get; private set; }

		public bool DisplayMs2SpectrumFromEvidence { get; private set; }

		public bool ShowEvidenceInMap { get; private set; }

		private void ExportMsms()
		{
			// The selection is read before the dialog opens, because the loop below changes the
			// table's selected row.
			var toSelect = GetMsmsTableSelection();

			var ui = new ExportImagesControl();
			ui.ShowDialog();
			if (!ui.Ok) return;
			string outDir = ui.Folder;
			if (String.IsNullOrEmpty(outDir))
			{
				System.Windows.MessageBox.Show("Please specify an output folder");
				return;
			}
			if (!Directory.Exists(outDir))
			{
				System.Windows.MessageBox.Show("The folder " + outDir + " does not exist.");
				return;
			}

			// The current rows are kept so the selection can be put back after each row has been
			// selected in turn for export.
			int[] selection = MsmsTableView.GetSelectedRows();
			foreach (string rawFileName in toSelect.Keys)
			{
				List<Tuple<int, int>> idsAndScanNumbers = toSelect[rawFileName];
				foreach (var idAndScanNumber in idsAndScanNumbers)
				{
					var id = idAndScanNumber.Item1;
					var scanNumber = idAndScanNumber.Item2;
					// Selecting the row shows its spectrum in the main panel, which is then saved
					// as a PDF named after raw file and scan number; for example raw file A with
					// scan 1234 gives A_1234.pdf in the chosen folder.
					MsmsTableView.SetSelectedRow(id); // Select the row containing the msms spectrum
					string fileName = Path.Combine(outDir, rawFileName + "_" + scanNumber + ".pdf");
					viewerMainPanel.exportSpectrumImage(fileName, false);
				}
			}
			MsmsTableView.SetSelectedRows(selection); // Reset selection
		}

		private void ExportMsmsScans()
		{
			// Collects the MS/MS scans selection and checks the chosen folder the same way
			// ExportMsms does.
			var toSelect = GetMs2ScansTableSelection();

			var ui = new ExportImagesControl();
			ui.ShowDialog();
			if (!ui.Ok) return;
			string outDir = ui.Folder;
			if (String.IsNullOrEmpty(outDir))
			{
				System.Windows.MessageBox.Show("Please specify an output folder");
				return;
			}
			if (!Directory.Exists(outDir))
			{
				System.Windows.MessageBox.Show("The folder " + outDir + " does not exist.");
			}

		}

		/// <summary>
		/// Toggled by the protein-groups ribbon; ProteinGroupsTableSelectionChanged checks it, so
		/// site tables feed the sequence window only while it is on.
		/// </summary>
		private bool ShowProteinSequences { get; set; }

		public void Clear()
		{
			// Asks the loaded combined data to clear its row readers; the table models and tabs
			// are left in place.
			if (HeatMapData != null && HeatMapData.CombinedData != null)
			{
				HeatMapData.CombinedData.ClearRowReaders();
			}
		}
	}
}
