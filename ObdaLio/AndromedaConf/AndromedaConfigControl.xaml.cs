/*
 * Shows one of four configuration tables (modifications, proteases, sequence databases,
 * crosslinks) in a single table view, lets the user add, remove, duplicate, reorder and edit its
 * rows, and writes the result back to an XML file in the config folder. Every table change goes
 * through a shared cycle. A data-type button loads a table and builds the matching item buttons.
 * An item button sets currentItem, and UpdateParameters builds an editor panel from the first
 * selected row plus an updateTable closure. "Modify table" runs that closure on all selected rows.
 * The Changed flag then locks other ribbon tabs and the data-type group until Save or Discard
 * resets it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using BaseLib.Wpf;
using ObdaLio.Common;
using Microsoft.Windows.Controls.Ribbon;
using Utils.Mol;

namespace ObdaLio.AndromedaConf {
  public partial class AndromedaConfigControl: UserControl {
    /// <summary>
    /// Shared width for every ribbon button this control creates; all of them also use a height of
    /// 22.
    /// </summary>
    private const int buttonWidth = 114;

    /// <summary>
    /// Ribbon groups built here and exposed internally so the hosting window can place them on its
    /// ribbon; this control only fills them with buttons.
    /// </summary>
    internal readonly RibbonGroup dataTypeRibbonGroup, tableActionsRibbonGroup, itemsRibbonGroup, actionsRibbonGroup;
    private RibbonButton addButton, removeButton, copyButton, moveUpButton, moveDownButton, saveChangesButton, discardChangesButton;
    /// <summary>
    /// Selects which read, save and new-row routine the Add, Save and Discard handlers use. It
    /// starts at Modifications because the constructor loads that table first, and the data-type
    /// buttons must update it each time they swap the table model.
    /// </summary>
    private AndromedaConfigTable visibleTable = AndromedaConfigTable.Modifications;
    private readonly Ribbon ribbon;
    /// <summary>
    /// Closure built by the current Update*Parameter method that copies the editor panel's value
    /// into every selected row. It is null when no item is chosen, and then "Modify table" does
    /// nothing.
    /// </summary>
    private Action updateTable;
    /// <summary>
    /// Editor parameters currently shown in ParameterPanel; the updateTable closure reads its
    /// Value2 at click time, so both must be replaced together.
    /// </summary>
    private Parameters parameters;
    /// <summary>
    /// Key of the column being edited, set by the item buttons. It must match one of the case
    /// labels in UpdateParameters, or that method throws; null or empty means no editor.
    /// </summary>
    private string currentItem;

    private bool changed;
    /// <summary>
    /// The setter keeps the UI consistent with unsaved edits. Save and Discard become usable, and
    /// every ribbon tab whose header does not start with "Andromeda" plus the data-type group is
    /// disabled. This way the user cannot switch table or leave the tab while edits are pending.
    /// Setting it to false reverses all of this.
    /// </summary>
    internal bool Changed {
      get { return changed; }
      set {
        changed = value;
        saveChangesButton.IsEnabled = value;
        discardChangesButton.IsEnabled = value;
        // Matches tabs by header text, so a tab renamed to start with "Andromeda" would stay
        // enabled during edits.
        foreach (RibbonTab rt in ribbon.Items.OfType<RibbonTab>().Where(rt => !rt.Header.ToString().StartsWith("Andromeda"))) { rt.IsEnabled = !changed; }
        dataTypeRibbonGroup.IsEnabled = !changed;
      }
    }

    /// <summary>
    /// Construction order matters. CreateTableActionButtons must run before anything sets Changed,
    /// because the setter dereferences saveChangesButton. The modification items and the
    /// modifications table are loaded together so that they agree with the initial visibleTable.
    /// </summary>
    public AndromedaConfigControl(Ribbon ribbon) {
      InitializeComponent();
      this.ribbon = ribbon;
      dataTypeRibbonGroup = new RibbonGroup {Header = "Data type", ContextMenu = null};
      tableActionsRibbonGroup = new RibbonGroup { Header = "Table actions", ContextMenu = null };
      // Starts disabled because item editors need a selected row; ActivateTableOptions enables it
      // once a row is selected.
      itemsRibbonGroup = new RibbonGroup { Header = "Items", ContextMenu = null, IsEnabled = false};
      actionsRibbonGroup = new RibbonGroup { Header = "Actions", ContextMenu = null };
      CreateDataTypeButtons();
      CreateTableActionButtons();
      CreateActionButtons();
      CreateModificationItems(itemsRibbonGroup);
      MainTableView.TableModel = ReadModificationsTable();
      // Each selection change toggles row-dependent buttons. With a selection it also rebuilds the
      // editor so that the panel reflects the first selected row for the current item.
      MainTableView.SelectionChanged += delegate {
                                             if (MainTableView.HasSelectedRows()) {
                                               ActivateTableOptions();
                                               UpdateParameters();
                                             } else {
                                               DeactivateTableOptions();
                                             }
                                           };
    }

    /// <summary>
    /// Enables the buttons that act on selected rows together with the item group; it is paired
    /// with DeactivateTableOptions.
    /// </summary>
    private void ActivateTableOptions() {
      removeButton.IsEnabled = true;
      copyButton.IsEnabled = true;
      moveUpButton.IsEnabled = true;
      moveDownButton.IsEnabled = true;
      itemsRibbonGroup.IsEnabled = true;
    }

    /// <summary>
    /// Counterpart of ActivateTableOptions, used when the selection becomes empty and whenever the
    /// table type changes.
    /// </summary>
    private void DeactivateTableOptions() {
      removeButton.IsEnabled = false;
      copyButton.IsEnabled = false;
      moveUpButton.IsEnabled = false;
      moveDownButton.IsEnabled = false;
      itemsRibbonGroup.IsEnabled = false;
      // Clears the highlight on every item button so that no item looks chosen after the group is
      // disabled. currentItem itself is left alone here.
      foreach (RibbonButton rb in itemsRibbonGroup.Items) { rb.Background = DorleRaMainWindow.unselectedBrush; }
    }

    /// <summary>
    /// Builds the single "Modify table" button that applies the pending edit from the parameter
    /// panel.
    /// </summary>
    private void CreateActionButtons() {
      var updateButton = new RibbonButton {
                                            Label = "Modify table",
                                            Width = buttonWidth,
                                            Height = 22,
                                            Background = DorleRaMainWindow.unselectedBrush,
                                            ContextMenu = null
                                          };
      // Only marks the table as changed when an edit closure exists. Clicking with no item chosen
      // therefore neither changes rows nor locks the other tabs.
      updateButton.Click += delegate {
                              if (updateTable != null) {
                                updateTable();
                                Changed = true;
                                MainTableView.Invalidate(true);
                              }
                            };
      actionsRibbonGroup.Items.Add(updateButton);
    }

    /// <summary>
    /// Creates the seven row-level buttons and their handlers. Remove, Duplicate and the two move
    /// buttons start disabled until a row is selected, and Save and Discard start disabled until
    /// Changed is set.
    /// </summary>
    private void CreateTableActionButtons() {
      addButton = new RibbonButton {Label = "Add", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      removeButton = new RibbonButton {Label = "Remove", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null, IsEnabled = false};
      copyButton = new RibbonButton { Label = "Duplicate", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null, IsEnabled = false };
      moveUpButton = new RibbonButton {Label = "Move up", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null, IsEnabled = false};
      moveDownButton = new RibbonButton {Label = "Move down", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null, IsEnabled = false};
      saveChangesButton = new RibbonButton {Label = "Save changes", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null, IsEnabled = false};
      discardChangesButton = new RibbonButton {Label = "Discard changes", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null, IsEnabled = false};
      // Add builds a row for the visible table, fills type-specific defaults, then stamps dates
      // and the current OS user. It appends the row and selects it, so the selection handler opens
      // the editor on the new row.
      addButton.Click += delegate {
                           var dt = (DataTable2) MainTableView.TableModel;
                           DataRow2 r = dt.NewRow();
                           // Each case fills only the columns of its own table; the common date
                           // and user columns are set after the switch for all four.
                           switch (visibleTable) {
                              case AndromedaConfigTable.Modifications:
                                 NewModificationRow(r);
                                 break;
                              case AndromedaConfigTable.Proteases:
                                 NewProteaseRow(r);
                                 break;
                              case AndromedaConfigTable.Databases:
                                 NewDatabaseRow(r);
                                 break;
                              case AndromedaConfigTable.Crosslinks:
                                 NewCrosslinkRow(r);
                                 break;
                           }
                           // These date cells must be filled because the save routines cast them
                           // straight to DateTime.
                           r["Creation date"] = DateTime.Now;
                           r["Last modified"] = DateTime.Now;
                           r["User"] = Environment.UserName;
                           dt.AddRow(r);
                           // The new row is the last one, so its index is RowCount - 1 after
                           // AddRow.
                           MainTableView.SetSelectedRowAndMove(MainTableView.RowCount - 1);
                           Changed = true;
                         };
      // Removes all selected rows at once, then fires a selection change so that the handler above
      // re-evaluates which buttons stay enabled.
      removeButton.Click += delegate {
                              var dt = (DataTable2) MainTableView.TableModel;
                              dt.RemoveRows(MainTableView.GetSelectedRows());
                              MainTableView.FireSelectionChange();
                              MainTableView.Invalidate(true);
                              Changed = true;
                            };
      // Duplicate appends one copy per selected row after the last existing row. Each copy gets
      // new dates, the current user and a "Copy of " prefix on its first column.
      copyButton.Click += delegate {
                            var dt = (DataTable2)MainTableView.TableModel;
                            int[] selRows = MainTableView.GetSelectedRows();
                            int n = selRows.Length;
                            // Copies are appended in the order GetSelectedRows returns, so their
                            // relative order follows the selection order.
                            foreach (int row in selRows) {
                              DataRow2 rClone = dt.NewRow();
                              rClone.ItemArray = (object[])dt.GetRow(row).ItemArray.Clone();
                              ((object[]) rClone.ItemArray)[0] = "Copy of " + ((object[]) rClone.ItemArray)[0];
                              rClone["Creation date"] = DateTime.Now;
                              rClone["Last modified"] = DateTime.Now;
                              rClone["User"] = Environment.UserName;
                              dt.AddRow(rClone);
                            }
                            // Selects exactly the appended copies. For example, with 5 rows and 2
                            // duplicated, RowCount becomes 7 and the range starts at 7 - 2 = 5,
                            // covering rows 5 and 6.
                            MainTableView.SetSelectedRowsAndMove(ArrayUtils.ConsecutiveInts(MainTableView.RowCount - n, MainTableView.RowCount));
                            Changed = true;
                          };
      // Move up shifts only the last contiguous block of the selection up by one row. The row just
      // above that block is rotated to the block's bottom.
      moveUpButton.Click += delegate {
                              var dt = (DataTable2) MainTableView.TableModel;
                              int[] selRows = MainTableView.GetSelectedRows();
                              // Assumes the selected indices are in ascending order; for {1, 4, 5}
                              // the block to move is {4, 5}.
                              int[] toBeMoved = ToBeMovedUp(selRows);
                              // A block already starting at row 0 cannot move further up, so the
                              // click does nothing and Changed stays as it was.
                              if (toBeMoved[0] == 0) { return; }
                              // Saves the row above the block before the loop overwrites that
                              // slot.
                              DataRow2 r = dt.Rows[toBeMoved[0] - 1];
                              // Walks the block top to bottom, copying each row one slot up. For
                              // block {4, 5}, row 4 goes to 3 and row 5 goes to 4, and then the
                              // saved old row 3 is put into slot 5.
                              foreach (int row in toBeMoved) { dt.Rows[row - 1] = dt.Rows[row]; }
                              dt.Rows[toBeMoved[toBeMoved.Length - 1]] = r;
                              // Marks the block's new top index and the index of its old bottom
                              // slot. With the true/false arguments shown, the exact selection
                              // result depends on SetSelectedRow.
                              MainTableView.SetSelectedRow(toBeMoved[0] - 1, true, false);
                              MainTableView.SetSelectedRow(toBeMoved[toBeMoved.Length - 1], true, false);
                              // Scrolls to two rows above the first original selected row, clamped
                              // at 0 so that selecting row 0 or 1 does not pass a negative index.
                              MainTableView.ScrollToRow(Math.Max(selRows[0] - 2, 0));
                              MainTableView.FireSelectionChange();
                              MainTableView.Invalidate(true);
                              Changed = true;
                            };
      // Mirror of Move up. It moves the first contiguous block of the selection down by one and
      // rotates the row just below that block to the block's top.
      moveDownButton.Click += delegate {
                                var dt = (DataTable2) MainTableView.TableModel;
                                int[] selRows = MainTableView.GetSelectedRows();
                                // Takes the leading consecutive run of the ascending selection;
                                // for {1, 2, 6} the block is {1, 2}.
                                int[] toBeMoved = ToBeMovedDown(selRows);
                                // A block ending at the last row cannot move down, so the click
                                // does nothing.
                                if (toBeMoved[toBeMoved.Length - 1] == dt.RowCount - 1) { return; }
                                // Saves the row just below the block before it is overwritten.
                                DataRow2 r = dt.Rows[toBeMoved[toBeMoved.Length - 1] + 1];
                                // Runs bottom to top so that each row is copied before the slot
                                // above it is reused. For block {1, 2}, row 2 goes to 3 first,
                                // then row 1 goes to 2, and the saved old row 3 lands in slot 1.
                                for (int i = toBeMoved.Length - 1; i >= 0; i--) { dt.Rows[toBeMoved[i] + 1] = dt.Rows[toBeMoved[i]]; }
                                dt.Rows[toBeMoved[0]] = r;
                                MainTableView.SetSelectedRow(toBeMoved[0], true, false);
                                MainTableView.SetSelectedRow(toBeMoved[toBeMoved.Length - 1] + 1, true, false);
                                MainTableView.ScrollToRow(selRows[0]);
                                MainTableView.FireSelectionChange();
                                MainTableView.Invalidate(true);
                                Changed = true;
                              };
      // Save writes the visible table to its XML file, then clears the selection, the editor and
      // the Changed lock. The reset runs after the write even for the crosslink table, whose save
      // only shows a message.
      saveChangesButton.Click += delegate {
                                   switch (visibleTable) {
                                     case AndromedaConfigTable.Modifications:
                                       SaveModificationsTable((DataTable2) MainTableView.TableModel);
                                       break;
                                     case AndromedaConfigTable.Crosslinks:
                                       SaveCrosslinkTable((DataTable2) MainTableView.TableModel);
                                       break;
                                     case AndromedaConfigTable.Databases:
                                       SaveDatabaseTable((DataTable2) MainTableView.TableModel);
                                       break;
                                     case AndromedaConfigTable.Proteases:
                                       SaveProteasesTable((DataTable2) MainTableView.TableModel);
                                       break;
                                   }
                                   // Clearing the selection before firing the change lets the
                                   // selection handler disable the row buttons and the item group.
                                   MainTableView.SetSelectedRows(new int[0]);
                                   MainTableView.Invalidate(true);
                                   MainTableView.FireSelectionChange();
                                   // currentItem is cleared before UpdateParameters, so the panel
                                   // is rebuilt empty instead of reading a selected row.
                                   currentItem = null;
                                   UpdateParameters();
                                   // Unlocks the other ribbon tabs and the data-type group and
                                   // disables Save and Discard again.
                                   Changed = false;
                                 };
      // Discard replaces the table model with a fresh read of the stored data for the visible
      // table, then resets the editor and the Changed lock the same way Save does.
      discardChangesButton.Click += delegate {
                                      switch (visibleTable) {
                                        case AndromedaConfigTable.Modifications:
                                          // Each branch reloads through the same Read* method the
                                          // data-type buttons use, so discarded rows look exactly
                                          // as they did when the table was first shown.
                                          MainTableView.TableModel = ReadModificationsTable();
                                          break;
                                        case AndromedaConfigTable.Crosslinks:
                                          MainTableView.TableModel = ReadCrosslinkTable();
                                          break;
                                        case AndromedaConfigTable.Databases:
                                          MainTableView.TableModel = ReadDatabaseTable();
                                          break;
                                        case AndromedaConfigTable.Proteases:
                                          MainTableView.TableModel = ReadProteasesTable();
                                          break;
                                      }
                                      MainTableView.Invalidate(true);
                                      MainTableView.FireSelectionChange();
                                      currentItem = null;
                                      UpdateParameters();
                                      Changed = false;
                                    };
      tableActionsRibbonGroup.Items.Add(addButton);
      tableActionsRibbonGroup.Items.Add(removeButton);
      tableActionsRibbonGroup.Items.Add(copyButton);
      tableActionsRibbonGroup.Items.Add(moveUpButton);
      tableActionsRibbonGroup.Items.Add(moveDownButton);
      tableActionsRibbonGroup.Items.Add(saveChangesButton);
      tableActionsRibbonGroup.Items.Add(discardChangesButton);
    }

    /// <summary>
    /// Converts every table row into an Enzyme, with Index taken from the row position so that the
    /// saved order follows the on-screen order. It writes the list to enzymes.xml in the config
    /// folder and then calls Tables.ClearEnzymes.
    /// </summary>
    private static void SaveProteasesTable(DataTable2 t) {
      var proteases = new Enzyme[t.RowCount];
      for (int r= 0; r < t.RowCount; r++) {
        DataRow2 dr = t.GetRow(r);
        // The Specificity cell holds a comma-joined list, the same form ReadProteasesTable builds,
        // and is split back on commas. The date casts throw if a row lacks a date.
        var enz = new Enzyme {
                               Name = dr["Name"].ToString(),
                               Description = dr["Description"].ToString(),
                               Specificity = dr["Specificity"].ToString().Split(','),
                               CreationDate = (DateTime) dr["Creation date"],
                               ModifiedDate = (DateTime) dr["Last modified"],
                               User = dr["User"].ToString(),
                               Index = (ushort) r
                             };
        proteases[r] = enz;
      }
      var enzymeList = new EnzymeList {
                              Enzymes = proteases
                            };
      // The file name is fixed, so each save overwrites the whole stored protease list with the
      // table's current contents.
      string fn = Path.Combine(FileUtils.GetConfigPath(), "enzymes.xml");
      XmlSerialization.SerializeObject(enzymeList, fn);
      Tables.ClearEnzymes();
    }

    /// <summary>
    /// Converts each row into a SequenceDatabase and writes all of them to databases.xml. Row
    /// position becomes Index.
    /// </summary>
    private static void SaveDatabaseTable(DataTable2 t) {
      var databases = new SequenceDatabase[t.RowCount];
      for (int r = 0; r < t.RowCount; r++) {
        DataRow2 dr = t.GetRow(r);
        // These four cells may be empty, so they are read as objects and null-checked before
        // ToString. Fasta file and Name parse rule below are converted directly and must not be
        // null.
        object source = dr["Source"];
        object orga = dr["Organism"];
        object taxid = dr["Taxonomy ID"];
        object user = dr["User"];
        // A missing Source, Organism or Taxonomy ID becomes an empty string, and a missing User
        // becomes the current OS user name.
        var sdb = new SequenceDatabase {
                                          Filename = dr["Fasta file"].ToString(),
                                          SearchExpression = dr["Name parse rule"].ToString(),
                                          Source = source != null ? source.ToString() : "",
                                          Species = orga != null ? orga.ToString() : "",
                                          Taxid = taxid != null ? taxid.ToString() : "",
                                          CreationDate = (DateTime) dr["Creation date"],
                                          ModifiedDate = (DateTime) dr["Last modified"],
                                          User = user != null ? user.ToString() : Environment.UserName,
                                          Index = (ushort) r
                                        };
        databases[r] = sdb;
      }
      var sdbList = new SequenceDatabaseList {
                                               SequenceDatabases = databases
                                             };
      string fn = Path.Combine(FileUtils.GetConfigPath(), "databases.xml");
      XmlSerialization.SerializeObject(sdbList, fn);
      // Called only after the file is written, so it never runs if serialization throws.
      Tables.ClearDatabases();
    }

    /// <summary>
    /// Crosslink rows can be added and edited, but saving only shows a message and writes nothing,
    /// while the Save handler still clears Changed afterwards.
    /// </summary>
    private static void SaveCrosslinkTable(DataTable2 t) {
      MessageBox.Show("Not yet supported.");
    }

    /// <summary>
    /// Rebuilds a Modification from each row by turning the display strings back into enum values.
    /// Every Type, Position and New terminus cell must therefore hold one of the canonical labels,
    /// or the String-to-enum helpers throw.
    /// </summary>
    private static void SaveModificationsTable(DataTable2 t) {
      var mods = new Modification[t.RowCount];
      for (int r = 0; r < t.RowCount; r++) {
        DataRow2 dr = t.GetRow(r);
        var mod = new Modification {
                                     Name = dr["Name"].ToString(),
                                     Description = dr["Description"].ToString(),
                                     Composition = dr["Composition"].ToString(),
                                     Position = StringToPosition(dr["Position"].ToString()),
                                     ModificationType = StringToModificationType(dr["Type"].ToString()),
                                     NewTerminusType = StringToNewTerminusType(dr["New terminus"].ToString()),
                                     CreationDate = (DateTime) dr["Creation date"],
                                     ModifiedDate = (DateTime) dr["Last modified"],
                                     User = dr["User"].ToString(),
                                     Sites = StringToSites(dr["Specificities"].ToString()),
                                     Index = (ushort) r
                                   };
        // Correction factors are stored as four ';'-separated numbers in the order -2, -1, +1, +2,
        // for example "0;0;0;0". The read and the editor both build this form.
        string factors = dr["Correction factors"].ToString();
        string[] fs = factors.Split(';');
        // double.Parse uses the current culture, the same culture the string concatenation that
        // built this cell used.
        mod.ReporterCorrectionM2 = double.Parse(fs[0]);
        mod.ReporterCorrectionM1 = double.Parse(fs[1]);
        mod.ReporterCorrectionP1 = double.Parse(fs[2]);
        mod.ReporterCorrectionP2 = double.Parse(fs[3]);
        mods[r] = mod;
      }
      var modifications = new ModificationList {
                                               Modifications = mods
                                             };
      // The whole modification list is overwritten with the table contents, in row order.
      string fn = Path.Combine(FileUtils.GetConfigPath(), "modifications.xml");
      XmlSerialization.SerializeObject(modifications, fn);
      Tables.ClearModifications();
    }

    /// <summary>
    /// Splits the Specificities cell into one spec per site with SpecificityControl.SplitSpecs,
    /// then parses each spec independently.
    /// </summary>
    private static ModificationSite[] StringToSites(string s) {
      string[] specs = SpecificityControl.SplitSpecs(s);
      var sites = new ModificationSite[specs.Length];
      for (int i = 0; i < sites.Length; i++) { sites[i] = StringToSite(specs[i]); }
      return sites;
    }

    /// <summary>
    /// Parses one site spec into a ModificationSite. The first comma-separated piece supplies the
    /// amino acid character, and any further pieces are grouped into tagged blocks of neutral
    /// losses ("NL") and diagnostic peaks ("DP").
    /// </summary>
    private static ModificationSite StringToSite(string spec) {
      var ms = new ModificationSite();
      // The layout mirrors SiteToString: the amino acid first, then repeated tag groups, each
      // followed by three fields.
      string[] opts = spec.Split(',');
      string aa = opts[0];
      // Only the first character of the first piece is kept.
      ms.Aa = aa[0];
      var diaks = new List<DiagnosticPeak>();
      var neus = new List<NeutralLoss>();
      // A spec with no extra pieces yields a site with empty neutral-loss and diagnostic-peak
      // arrays, not null ones.
      if (opts.Length > 1) {
        // SpecificityControl.GetBlocks regroups the flat option list. Each block is read as its
        // tag at b[0] followed by the three fields at b[1] to b[3].
        IEnumerable<string[]> blocks = SpecificityControl.GetBlocks(opts);
        foreach (string[] b in blocks) {
          switch (b[0]) {
            // The two text fields go to the NeutralLoss constructor in swapped order, b[2] and
            // then b[1], and the composition is set afterwards.
            case "NL":
              neus.Add(new NeutralLoss(b[2], b[1]) {Composition = b[3]});
              break;
            case "DP":
              // The diagnostic peak's mass is computed from its composition string here, so it is
              // never stored in the table.
              diaks.Add(new DiagnosticPeak(b[1], b[2], b[3], ChemElements.GetMassFromComposition(b[3])));
              break;
            default:
              // Any tag other than NL or DP ends parsing with an exception, which aborts the whole
              // save.
              throw new Exception("Never get here");
          }
        }
      }
      // Both collections are always assigned, even when empty.
      ms.diagnostic_collection = diaks.ToArray();
      ms.neutralloss_collection = neus.ToArray();
      return ms;
    }

    /// <summary>
    /// Returns the first run of consecutive indices in an ascending selection, which is the block
    /// Move down shifts. For {3, 4, 7}, the loop stops at n = 1 and the slice 0 to 2 covers {3, 4}.
    /// </summary>
    private static int[] ToBeMovedDown(int[] sel) {
      // Zero or one selected index is returned unchanged, as a single-row or empty block.
      if (sel.Length < 2) { return sel; }
      int n;
      // Stops at the first gap. If none is found, n ends at sel.Length - 1 and the full selection
      // is one block.
      for (n = 0; n < sel.Length - 1; n++) {
        if (sel[n + 1] != sel[n] + 1) { break; }
      }
      // A fully consecutive selection is returned as the same array instead of a copy.
      return n == sel.Length - 1 ? sel : ArrayUtils.SubArray(sel, 0, n + 1);
    }

    /// <summary>
    /// Returns the last run of consecutive indices in an ascending selection, for Move up. For {1,
    /// 5, 6}, the loop stops at n = 1 and the slice from 1 to the end covers {5, 6}.
    /// </summary>
    private static int[] ToBeMovedUp(int[] sel) {
      if (sel.Length < 2) { return sel; }
      int n;
      // Scans backwards from the last index until it finds a gap; reaching n = 0 means the whole
      // selection is consecutive.
      for (n = sel.Length - 1; n > 0; n--) {
        if (sel[n - 1] != sel[n] - 1) { break; }
      }
      // A fully consecutive selection is returned as the same array instead of a copy.
      return n == 0 ? sel : ArrayUtils.SubArray(sel, n, sel.Length);
    }

    /// <summary>
    /// Defaults for a new crosslink row. The Add handler adds the date and user columns.
    /// </summary>
    private static void NewCrosslinkRow(DataRow2 r) {
      r["Name"] = "New crosslink";
      r["Description"] = "";
    }

    /// <summary>
    /// Defaults for a new sequence database. The parse rule is a regular expression that captures
    /// the text after '&gt;' up to the first space, and the organism defaults to Homo sapiens.
    /// </summary>
    private static void NewDatabaseRow(DataRow2 r) {
      r["Fasta file"] = "";
      r["Name parse rule"] = ">([^ ]*)";
      r["Source"] = "";
      r["Organism"] = "Homo sapiens";
      // Stored as an int to match the Integer column type and the (int?) cast in
      // UpdateTaxonomyParameter.
      r["Taxonomy ID"] = 9606;
    }

    private static void NewProteaseRow(DataRow2 r) {
      r["Name"] = "New protease";
      r["Description"] = "";
      r["Specificity"] = "";
    }

    /// <summary>
    /// Defaults for a new modification. Every enum-backed column gets a canonical label, so a new
    /// row can be saved without editing it.
    /// </summary>
    private static void NewModificationRow(DataRow2 r) {
      r["Name"] = "New modification";
      r["Description"] = "New modification";
      r["Composition"] = "H(2) O";
      r["Position"] = "Anywhere";
      r["Type"] = "Standard";
      r["New terminus"] = "None";
      r["Specificities"] = "[K]";
      // Four zero factors in the -2;-1;+1;+2 layout that SaveModificationsTable and the
      // correction-factor editor both expect.
      r["Correction factors"] = "0;0;0;0";
    }

    /// <summary>
    /// Builds the data-type buttons that switch the visible table. Each handler highlights its own
    /// button, rebuilds the item group for that table, resets the editor and loads the table from
    /// storage.
    /// </summary>
    private void CreateDataTypeButtons() {
      var modButton = new RibbonButton {Label = "Modifications", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.selectedBrush, ContextMenu = null};
      var protDbButton = new RibbonButton {Label = "Proteases", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var seqDbButton = new RibbonButton {Label = "Sequence databases", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var crosslinkButton = new RibbonButton { Label = "Crosslinks", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null };
      // The handlers share one order. They clear the old item buttons, disable row options, add
      // the new items, set visibleTable, clear currentItem, reset the panel, and only then swap
      // the table model, so the empty-editor reset never reads a row of the old table.
      modButton.Click += delegate {
                           modButton.Background = DorleRaMainWindow.selectedBrush;
                           protDbButton.Background = DorleRaMainWindow.unselectedBrush;
                           seqDbButton.Background = DorleRaMainWindow.unselectedBrush;
                           crosslinkButton.Background = DorleRaMainWindow.unselectedBrush;
                           // Removes the previous table's item buttons; their click handlers refer
                           // to columns the new table may not have.
                           itemsRibbonGroup.Items.Clear();
                           DeactivateTableOptions();
                           CreateModificationItems(itemsRibbonGroup);
                           visibleTable = AndromedaConfigTable.Modifications;
                           currentItem = null;
                           // currentItem is null at this point, so this only clears the panel and
                           // the updateTable closure.
                           UpdateParameters();
                           // Reading anew each time means switching away from a table always
                           // reloads its stored state.
                           MainTableView.TableModel = ReadModificationsTable();
                           MainTableView.Invalidate(true);
                         };
      protDbButton.Click += delegate {
                              modButton.Background = DorleRaMainWindow.unselectedBrush;
                              protDbButton.Background = DorleRaMainWindow.selectedBrush;
                              seqDbButton.Background = DorleRaMainWindow.unselectedBrush;
                              crosslinkButton.Background = DorleRaMainWindow.unselectedBrush;
                              itemsRibbonGroup.Items.Clear();
                              DeactivateTableOptions();
                              CreateProteasesItems(itemsRibbonGroup);
                              visibleTable = AndromedaConfigTable.Proteases;
                              currentItem = null;
                              UpdateParameters();
                              MainTableView.TableModel = ReadProteasesTable();
                              MainTableView.Invalidate(true);
                            };
      seqDbButton.Click += delegate {
                             modButton.Background = DorleRaMainWindow.unselectedBrush;
                             protDbButton.Background = DorleRaMainWindow.unselectedBrush;
                             seqDbButton.Background = DorleRaMainWindow.selectedBrush;
                             crosslinkButton.Background = DorleRaMainWindow.unselectedBrush;
                             itemsRibbonGroup.Items.Clear();
                             DeactivateTableOptions();
                             CreateDatabasesItems(itemsRibbonGroup);
                             visibleTable = AndromedaConfigTable.Databases;
                             currentItem = null;
                             UpdateParameters();
                             MainTableView.TableModel = ReadDatabaseTable();
                             MainTableView.Invalidate(true);
                           };
      crosslinkButton.Click += delegate {
                                modButton.Background = DorleRaMainWindow.unselectedBrush;
                                protDbButton.Background = DorleRaMainWindow.unselectedBrush;
                                seqDbButton.Background = DorleRaMainWindow.unselectedBrush;
                                crosslinkButton.Background = DorleRaMainWindow.selectedBrush;
                                itemsRibbonGroup.Items.Clear();
                                DeactivateTableOptions();
                                CreateCrosslinksItems(itemsRibbonGroup);
                                visibleTable = AndromedaConfigTable.Crosslinks;
                                currentItem = null;
                                UpdateParameters();
                                MainTableView.TableModel = ReadCrosslinkTable();
                                MainTableView.Invalidate(true);
                              };
      dataTypeRibbonGroup.Items.Add(modButton);
      dataTypeRibbonGroup.Items.Add(protDbButton);
      dataTypeRibbonGroup.Items.Add(seqDbButton);
    }

    /// <summary>
    /// Loads the stored modifications and turns them into a table of display strings. Enum values
    /// become the canonical labels, sites become bracketed spec text, and the four correction
    /// factors become one ';'-joined cell.
    /// </summary>
    private static DataTable2 ReadModificationsTable() {
      IList<Modification> ms = Tables.ReadModificationList();
      var t = new DataTable2("databases");
      t.AddColumn("Name", 80, ColumnType.String);
      t.AddColumn("Description", 190, ColumnType.String);
      t.AddColumn("Composition", 80, ColumnType.String);
      t.AddColumn("Position", 80, ColumnType.String);
      t.AddColumn("Type", 80, ColumnType.String);
      t.AddColumn("New terminus", 80, ColumnType.String);
      t.AddColumn("Specificities", 80, ColumnType.String);
      t.AddColumn("Correction factors", 80, ColumnType.String);
      t.AddColumn("Creation date", 80, ColumnType.Date);
      t.AddColumn("Last modified", 80, ColumnType.Date);
      t.AddColumn("User", 80, ColumnType.String);
      foreach (Modification m in ms) {
        DataRow2 r = t.NewRow();
        r["Name"] = m.Name;
        r["Description"] = m.Description;
        r["Composition"] = m.Composition;
        r["Position"] = PositionToString(m.Position);
        r["Type"] = ModificationTypeToString(m.ModificationType);
        r["New terminus"] = NewTerminusTypeToString(m.NewTerminusType);
        r["Specificities"] = SitesToString(m.Sites);
        // Builds the four-part "-2;-1;+1;+2" text, for example "0;0;0;0", that
        // SaveModificationsTable splits back with ';'.
        r["Correction factors"] = m.ReporterCorrectionM2 + ";" + m.ReporterCorrectionM1 + ";" + m.ReporterCorrectionP1 + ";" + m.ReporterCorrectionP2;
        r["Creation date"] = m.CreationDate;
        r["Last modified"] = m.ModifiedDate;
        r["User"] = m.User;
        t.AddRow(r);
      }
      return t;
    }

    /// <summary>
    /// Joins the site specs with commas. For example, two plain sites K and S give "[K],[S]".
    /// </summary>
    private static string SitesToString(IList<ModificationSite> sites) {
      var ss = new string[sites.Count];
      for (int i = 0; i < ss.Length; i++) { ss[i] = SiteToString(sites[i]); }
      return StringUtils.Concat(",", ss);
    }

    /// <summary>
    /// Writes one site as "[" + amino acid, followed by ",NL,name,shortname,composition" for each
    /// neutral loss and ",DP,name,shortname,composition" for each diagnostic peak, and closes with
    /// "]". A plain lysine site yields "[K]".
    /// </summary>
    private static string SiteToString(ModificationSite site) {
      var sb = new StringBuilder();
      sb.Append("[" + site.Aa);
      // The loops run only when the site reports having entries, so a site without any becomes
      // just the bracketed amino acid.
      if (site.HasNeutralLoss) {
        foreach (NeutralLoss neu in site.neutralloss_collection) { sb.Append(",NL," + neu.Name + "," + neu.ShortName + "," + neu.Composition); }
      }
      if (site.HasDiagnosticPeak) {
        foreach (DiagnosticPeak dia in site.diagnostic_collection) { sb.Append(",DP," + dia.Name + "," + dia.ShortName + "," + dia.Composition); }
      }
      sb.Append("]");
      return sb.ToString();
    }

    /// <summary>
    /// Loads the stored proteases into a six-column table; each specificity list becomes one
    /// comma-joined cell.
    /// </summary>
    private static DataTable2 ReadProteasesTable() {
      IList<Enzyme> protDbs = Tables.ReadProteaseList();
      var t = new DataTable2("databases");
      t.AddColumn("Name", 80, ColumnType.String);
      t.AddColumn("Description", 190, ColumnType.String);
      t.AddColumn("Specificity", 180, ColumnType.String);
      t.AddColumn("Creation date", 80, ColumnType.Date);
      t.AddColumn("Last modified", 80, ColumnType.Date);
      t.AddColumn("User", 80, ColumnType.String);
      foreach (Enzyme protDb in protDbs) {
        DataRow2 r = t.NewRow();
        r["Name"] = protDb.Name;
        r["Description"] = protDb.Description;
        // Comma-joined so that SaveProteasesTable and UpdateSpecificityParameter can split it back
        // on ','.
        r["Specificity"] = StringUtils.Concat(",", protDb.Specificity);
        r["Creation date"] = protDb.CreationDate;
        r["Last modified"] = protDb.ModifiedDate;
        r["User"] = protDb.User;
        t.AddRow(r);
      }
      return t;
    }

    /// <summary>
    /// Loads the stored sequence databases into an eight-column table, with the taxonomy ID held as
    /// an integer.
    /// </summary>
    private static DataTable2 ReadDatabaseTable() {
      SequenceDatabase[] seqDbs = Tables.ReadDatabaseList();
      var t = new DataTable2("databases");
      t.AddColumn("Fasta file", 140, ColumnType.String);
      t.AddColumn("Name parse rule", 80, ColumnType.String);
      t.AddColumn("Source", 80, ColumnType.String);
      t.AddColumn("Organism", 80, ColumnType.String);
      t.AddColumn("Taxonomy ID", 70, ColumnType.Integer);
      t.AddColumn("Creation date", 80, ColumnType.Date);
      t.AddColumn("Last modified", 80, ColumnType.Date);
      t.AddColumn("User", 80, ColumnType.String);
      foreach (SequenceDatabase seqDb in seqDbs) {
        DataRow2 r = t.NewRow();
        r["Fasta file"] = seqDb.Filename;
        r["Name parse rule"] = seqDb.SearchExpression;
        r["Source"] = seqDb.Source;
        r["Organism"] = seqDb.Species;
        // An empty or missing Taxid leaves the cell unset instead of storing 0, and a non-numeric
        // Taxid makes Int32.Parse throw while the table is being read.
        if (!String.IsNullOrEmpty(seqDb.Taxid)) { r["Taxonomy ID"] = Int32.Parse(seqDb.Taxid); }
        r["Creation date"] = seqDb.CreationDate;
        r["Last modified"] = seqDb.ModifiedDate;
        r["User"] = seqDb.User;
        t.AddRow(r);
      }
      return t;
    }

    /// <summary>
    /// Loads the stored crosslinkers into a table that holds only name, description, dates and
    /// user.
    /// </summary>
    private static DataTable2 ReadCrosslinkTable() {
      CrossLinker[] crosslinks = Tables.ReadCrossLinkList();
      var t = new DataTable2("databases");
      t.AddColumn("Name", 80, ColumnType.String);
      t.AddColumn("Description", 80, ColumnType.String);
      t.AddColumn("Creation date", 80, ColumnType.Date);
      t.AddColumn("Last modified", 80, ColumnType.Date);
      t.AddColumn("User", 80, ColumnType.String);
      foreach (CrossLinker crosslink in crosslinks) {
        DataRow2 r = t.NewRow(); 
        r["Name"] = crosslink.Name;
        r["Description"] = crosslink.Description;
        r["Creation date"] = crosslink.CreationDate;
        r["Last modified"] = crosslink.ModifiedDate;
        r["User"] = crosslink.User;
        t.AddRow(r);
      }
      return t;
    }

    /// <summary>
    /// Returns the row the view reports as its single selected row. The editors use it as the
    /// source of their initial value.
    /// </summary>
    private DataRow2 GetSelectedRow() {
      var t = (DataTable2) MainTableView.TableModel;
      return t.GetRow(MainTableView.GetSelectedRow());
    }

    /// <summary>
    /// Materializes the selected rows into an array at call time. The updateTable closures call it
    /// when "Modify table" is clicked, so an edit always hits the current selection, not the one at
    /// panel build time.
    /// </summary>
    private IEnumerable<DataRow2> GetSelectedRows() {
      var t = (DataTable2) MainTableView.TableModel;
      int[] rows = MainTableView.GetSelectedRows();
      var rs = new DataRow2[rows.Length];
      for (int i = 0; i < rows.Length; i++) { rs[i] = t.GetRow(rows[i]); }
      return rs;
    }

    /// <summary>
    /// Rebuilds ParameterPanel for currentItem from the selected row and installs the matching
    /// updateTable closure. With no item it installs an empty panel and clears both parameters and
    /// updateTable.
    /// </summary>
    private void UpdateParameters() {
      if (String.IsNullOrEmpty(currentItem)) {
        parameters = null;
        updateTable = null;
        ParameterPanel.Init(new Parameters());
      } else {
        // Only the first selected row seeds the editor, even when several rows are selected and
        // will all receive the edited value.
        DataRow2 selRow = GetSelectedRow();
        // With no selected row, the panel and closure are left as they were.
        if (selRow == null) { return; }
        // Keys are the strings set by the item buttons. Name, Description, Name parse rule and
        // Source share the plain text editor because they all live in string columns of the same
        // name.
        switch (currentItem) {
          case "Name":
          case "Description":
          case "Name parse rule":
          case "Source":
            UpdateStringParameter(selRow, currentItem);
            break;
          case "Fasta file":
            UpdateFastaFileParameter(selRow, currentItem);
            break;
          case "Specificity":
            UpdateSpecificityParameter(selRow);
            break;
          case "Taxonomy":
            UpdateTaxonomyParameter(selRow);
            break;
          case "Composition":
            UpdateCompositionParameter(selRow);
            break;
          case "Position":
            UpdatePositionParameter(selRow);
            break;
          case "Type":
            UpdateTypeParameter(selRow);
            break;
          case "New terminus":
            UpdateNewTerminusParameter(selRow);
            break;
          case "Specificities":
            UpdateSpecificitiesParameter(selRow);
            break;
          case "Correction factors":
            UpdateCorrectionFactorsParameter(selRow);
            break;
          default:
            // An item key without a case here throws, so every new item button needs a matching
            // case.
            throw new Exception("Unknown item: " + currentItem);
        }
      }
    }

    /// <summary>
    /// Edits the four reporter correction factors as separate numeric fields, labelled "% -2", "%
    /// -1", "% +1" and "% +2".
    /// </summary>
    private void UpdateCorrectionFactorsParameter(DataRow2 r) {
      string factors = r["Correction factors"].ToString().Trim();
      double m2 = 0, m1 = 0, p1 = 0, p2 = 0;
      // An empty or blank cell starts all four fields at 0. Otherwise the cell must hold at least
      // four ';'-separated numbers.
      if (factors.Length > 0) {
        string[] fs = factors.Split(';');
        m2 = Double.Parse(fs[0]);
        m1 = Double.Parse(fs[1]);
        p1 = Double.Parse(fs[2]);
        p2 = Double.Parse(fs[3]);
      }
      // The parameter names are the lookup keys used in the closure below, so both places must use
      // the same strings.
      parameters = new Parameters(new DoubleParam("% -2", m2), new DoubleParam("% -1", m1), new DoubleParam("% +1", p1), new DoubleParam("% +2", p2));
      ParameterPanel.Init(parameters, 100, 500);
      // Rejoins the four values in the same -2;-1;+1;+2 order as the read and the save, then
      // writes that string to every selected row.
      updateTable = delegate {
                      double mm2 = parameters.GetDoubleParam("% -2").Value2;
                      double mm1 = parameters.GetDoubleParam("% -1").Value2;
                      double mp1 = parameters.GetDoubleParam("% +1").Value2;
                      double mp2 = parameters.GetDoubleParam("% +2").Value2;
                      string fs = mm2 + ";" + mm1 + ";" + mp1 + ";" + mp2;
                      // All selected rows get the same factor string, not only the row that seeded
                      // the editor.
                      foreach (DataRow2 rr in GetSelectedRows()) { rr["Correction factors"] = fs; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Edits the whole Specificities text in one SpecificityParam and writes the edited text back
    /// unchanged in form to all selected rows.
    /// </summary>
    private void UpdateSpecificitiesParameter(DataRow2 r) {
      string specs = r["Specificities"].ToString();
      parameters = new Parameters(new SpecificityParam("Specificities") {Value = specs});
      ParameterPanel.Init(parameters, 100, 650);
      updateTable = delegate {
                      string specs2 = ((SpecificityParam)parameters.GetParam("Specificities")).Value2;
                      foreach (DataRow2 rr in GetSelectedRows()) { rr["Specificities"] = specs2; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Canonical New terminus labels; their order defines the choice index, and they must match the
    /// strings StringToNewTerminusType accepts.
    /// </summary>
    private static readonly string[] newTerminusStrings = {"None", "N-term", "C-term"};
    /// <summary>
    /// Lower-case, space- and hyphen-free forms in the same index order, accepted as fallbacks when
    /// matching a cell value.
    /// </summary>
    private static readonly string[] altNewTerminusStrings = {"none", "nterm", "cterm"};

    /// <summary>
    /// Maps the current cell to a choice index and writes back the canonical label of the chosen
    /// index.
    /// </summary>
    private void UpdateNewTerminusParameter(DataRow2 r) {
      string newTerminusString = r["New terminus"].ToString();
      // Tries an exact canonical match first; for example "C-term" gives index 2.
      int selInd = Array.IndexOf(newTerminusStrings, newTerminusString);
      // Falls back to the lower-cased cell against the alternate list; for example "CTERM" lowered
      // to "cterm" also gives index 2.
      if (selInd < 0) { selInd = Array.IndexOf(altNewTerminusStrings, newTerminusString.ToLower()); }
      // Unrecognised text defaults to index 0, "None".
      if (selInd < 0) { selInd = 0; }
      parameters = new Parameters(new SingleChoiceParam("New terminus") {Values = newTerminusStrings, Value = selInd});
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      int newTerminusInd = parameters.GetSingleChoiceParam("New terminus").Value2;
                      // Always writes a canonical label, so rows edited here can be converted by
                      // StringToNewTerminusType on save.
                      foreach (DataRow2 rr in GetSelectedRows()) { rr["New terminus"] = newTerminusStrings[newTerminusInd]; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Canonical Type labels; their order defines the choice index and must match
    /// StringToModificationType.
    /// </summary>
    private static readonly string[] typeStrings = {"Standard", "Label", "Isobaric label"};
    private static readonly string[] altTypeStrings = {"standard", "label", "isobariclabel"};

    /// <summary>
    /// Same matching scheme as the New terminus editor. An exact label is tried first, then the
    /// lower-cased alternate form (for example "isobaric label" does not match but "isobariclabel"
    /// gives index 2), and otherwise index 0, "Standard".
    /// </summary>
    private void UpdateTypeParameter(DataRow2 r) {
      string typeString = r["Type"].ToString();
      int selInd = Array.IndexOf(typeStrings, typeString);
      if (selInd < 0) { selInd = Array.IndexOf(altTypeStrings, typeString.ToLower()); }
      if (selInd < 0) { selInd = 0; }
      parameters = new Parameters(new SingleChoiceParam("Type") {Values = typeStrings, Value = selInd});
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      int newTypeInd = parameters.GetSingleChoiceParam("Type").Value2;
                      foreach (DataRow2 rr in GetSelectedRows()) { rr["Type"] = typeStrings[newTypeInd]; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Accepts only the three canonical Type labels and throws on anything else, including the
    /// lower-case alternates.
    /// </summary>
    private static ModificationType StringToModificationType(string s) {
      switch (s) {
        case "Standard": return ModificationType.Standard;
        case "Label": return ModificationType.Label;
        case "Isobaric label": return ModificationType.IsobaricLabel;
      }
      throw new Exception("Never get here.");
    }

    /// <summary>
    /// Inverse of StringToModificationType; an enum value outside the three handled ones throws.
    /// </summary>
    private static string ModificationTypeToString(ModificationType type) {
      switch (type) {
        case ModificationType.Standard: return "Standard";
        case ModificationType.Label: return "Label";
        case ModificationType.IsobaricLabel: return "Isobaric label";
      }
      throw new Exception("Never get here.");
    }

    /// <summary>
    /// Accepts only "None", "N-term" and "C-term", the strings newTerminusStrings holds.
    /// </summary>
    private static NewTerminusType StringToNewTerminusType(string s) {
      switch (s) {
        case "None": return NewTerminusType.None;
        case "N-term": return NewTerminusType.Nterm;
        case "C-term": return NewTerminusType.Cterm;
      }
      throw new Exception("Never get here.");
    }

    /// <summary>
    /// Inverse of StringToNewTerminusType, used when reading the table.
    /// </summary>
    private static string NewTerminusTypeToString(NewTerminusType type) {
      switch (type) {
        case NewTerminusType.None: return "None";
        case NewTerminusType.Nterm: return "N-term";
        case NewTerminusType.Cterm: return "C-term";
      }
      throw new Exception("Never get here.");
    }

    /// <summary>
    /// Canonical Position labels in choice-index order; they must match the cases in
    /// StringToPosition and PositionToString.
    /// </summary>
    private static readonly string[] positionStrings = {"Anywhere", "Any C-term", "Any N-term", "Protein C-term", "Protein N-term", "Not C-term", "Not N-term", "Not term"};
    /// <summary>
    /// Alternate forms in the same index order, for example "proteinnterm" at index 4 pairs with
    /// "Protein N-term".
    /// </summary>
    private static readonly string[] altPositionStrings = {"anywhere", "anycterm", "anynterm", "proteincterm", "proteinnterm", "notcterm", "notnterm", "notterm"};

    /// <summary>
    /// Accepts only the eight canonical Position labels; any other text throws during save.
    /// </summary>
    private static ModificationPosition StringToPosition(string s) {
      switch (s) {
        case "Anywhere": return ModificationPosition.Anywhere;
        case "Any C-term": return ModificationPosition.AnyCterm;
        case "Any N-term": return ModificationPosition.AnyNterm;
        case "Protein C-term": return ModificationPosition.ProteinCterm;
        case "Protein N-term": return ModificationPosition.ProteinNterm;
        case "Not C-term": return ModificationPosition.NotCterm;
        case "Not N-term": return ModificationPosition.NotNterm;
        case "Not term": return ModificationPosition.NotTerm;
      }
      throw new Exception("Never get here.");
    }

    /// <summary>
    /// Inverse of StringToPosition, used when reading the table.
    /// </summary>
    private static string PositionToString(ModificationPosition pos) {
      switch (pos) {
        case ModificationPosition.Anywhere: return "Anywhere";
        case ModificationPosition.AnyCterm: return "Any C-term";
        case ModificationPosition.AnyNterm: return "Any N-term";
        case ModificationPosition.ProteinCterm: return "Protein C-term";
        case ModificationPosition.ProteinNterm: return "Protein N-term";
        case ModificationPosition.NotCterm: return "Not C-term";
        case ModificationPosition.NotNterm: return "Not N-term";
        case ModificationPosition.NotTerm: return "Not term";
      }
      throw new Exception("Never get here.");
    }

    /// <summary>
    /// Same matching scheme as the Type editor. For example "Not term" gives index 7 directly,
    /// "NOTTERM" lowered gives 7 through the alternates, and unknown text falls back to 0,
    /// "Anywhere".
    /// </summary>
    private void UpdatePositionParameter(DataRow2 r) {
      string positionString = r["Position"].ToString();
      int selInd = Array.IndexOf(positionStrings, positionString);
      if (selInd < 0) { selInd = Array.IndexOf(altPositionStrings, positionString.ToLower()); }
      if (selInd < 0) { selInd = 0; }
      parameters = new Parameters(new SingleChoiceParam("Position") {Values = positionStrings, Value = selInd});
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      int newPositionInd = parameters.GetSingleChoiceParam("Position").Value2;
                      foreach (DataRow2 rr in GetSelectedRows()) { rr["Position"] = positionStrings[newPositionInd]; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Edits the elemental composition text with a CompositionParam seeded from the first selected
    /// row.
    /// </summary>
    private void UpdateCompositionParameter(DataRow2 r) {
      string comp = r["Composition"].ToString();
      parameters = new Parameters(new CompositionParam("Composition", comp));
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      string comp2 = ((CompositionParam) parameters.GetParam("Composition")).Value2;
                      foreach (DataRow2 rr in GetSelectedRows()) { rr["Composition"] = comp2; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Stamps every selected row with the current time and OS user. Each updateTable closure calls
    /// it after writing its value.
    /// </summary>
    private void UpdateUser() {
      foreach (DataRow2 rr in GetSelectedRows()) {
        rr["Last modified"] = DateTime.Now;
        rr["User"] = Environment.UserName;
      }
    }

    /// <summary>
    /// Edits the taxonomy ID. A successful edit also rewrites the Organism column with the
    /// scientific name looked up for the new ID.
    /// </summary>
    private void UpdateTaxonomyParameter(DataRow2 r) {
      // The cell is expected to be an int or empty; the cast to int? yields null for an empty
      // cell.
      var taxidIndex = (int?) r["Taxonomy ID"];
      // A row without a taxonomy ID gets no taxonomy editor.
      if (taxidIndex == null) { return; }
      var taxId = (int) taxidIndex;
      parameters = new Parameters(new TaxonomyParam("Taxonomy", taxId));
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      int taxId2 = ((TaxonomyParam) parameters.GetParam("Taxonomy")).Value2;
                      // An ID not present in TaxonomyItems.taxId2Item is ignored, so neither the
                      // rows nor their modified stamps change.
                      if (!TaxonomyItems.taxId2Item.ContainsKey(taxId2)) { return; }
                      string scienceName = TaxonomyItems.taxId2Item[taxId2].GetScientificName();
                      foreach (DataRow2 rr in GetSelectedRows()) {
                        // ID and organism are written together so that the two columns stay
                        // consistent.
                        rr["Taxonomy ID"] = taxId2;
                        rr["Organism"] = scienceName;
                      }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Edits the protease specificity list with an EnzymeParam and stores it back as one
    /// comma-joined cell.
    /// </summary>
    private void UpdateSpecificityParameter(DataRow2 r) {
      string specs = r["Specificity"].ToString();
      // An empty cell becomes an empty array rather than one empty entry, which splitting "" on
      // ',' would give.
      parameters = new Parameters(new EnzymeParam("Specificity", specs.Length > 0 ? specs.Split(',') : new string[0]));
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      string[] specs2 = ((EnzymeParam) parameters.GetParam("Specificity")).Value2;
                      string s = StringUtils.Concat(",", specs2);
                      foreach (DataRow2 rr in GetSelectedRows()) { rr["Specificity"] = s; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Plain text editor for any string column named by paramName; the name is both the parameter
    /// label and the column key.
    /// </summary>
    private void UpdateStringParameter(DataRow2 r, string paramName) {
      object s = r[paramName];
      // An empty cell starts the editor with an empty string.
      string val = s != null ? s.ToString() : "";
      parameters = new Parameters(new StringParam(paramName, val));
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      string s2 = parameters.GetStringParam(paramName).Value2;
                      foreach (DataRow2 rr in GetSelectedRows()) { rr[paramName] = s2; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// File picker for the FASTA column, seeded with the current cell text.
    /// </summary>
    private void UpdateFastaFileParameter(DataRow2 r, string paramName) {
      object s = r[paramName];
      string val = s != null ? s.ToString() : "";
      // The picker filters with FileUtils.fastaFilter and passes chosen names through
      // Path.GetFileName, which drops any directory part.
      parameters = new Parameters(new FileParam(paramName, val) {Filter = FileUtils.fastaFilter, ProcessFileName = s1 => Path.GetFileName(s1)});
      ParameterPanel.Init(parameters, 100, 500);
      updateTable = delegate {
                      string s2 = parameters.GetFileParam(paramName).Value2;
                      foreach (DataRow2 rr in GetSelectedRows()) { rr[paramName] = s2; }
                      UpdateUser();
                    };
    }

    /// <summary>
    /// Item buttons for the crosslink table. Each click highlights its own button, clears its
    /// sibling, and sets the item key that UpdateParameters switches on.
    /// </summary>
    private void CreateCrosslinksItems(ItemsControl rg) {
      var nameButton = new RibbonButton {Label = "Name", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var descButton = new RibbonButton {Label = "Description", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      nameButton.Click += delegate {
                             nameButton.Background = DorleRaMainWindow.selectedBrush;
                             descButton.Background = DorleRaMainWindow.unselectedBrush;
                             currentItem = "Name";
                             UpdateParameters();
                           };
      descButton.Click += delegate {
                             nameButton.Background = DorleRaMainWindow.unselectedBrush;
                             descButton.Background = DorleRaMainWindow.selectedBrush;
                             currentItem = "Description";
                             UpdateParameters();
                           };
      rg.Items.Add(nameButton);
      rg.Items.Add(descButton);
    }

    /// <summary>
    /// Item buttons for the sequence database table. The Taxonomy button uses the key "Taxonomy",
    /// which UpdateParameters maps to the taxonomy editor, not to a column of that name.
    /// </summary>
    private void CreateDatabasesItems(ItemsControl rg) {
      var fastaFileButton = new RibbonButton {Label = "Fasta file", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var parseRuleButton = new RibbonButton {Label = "Name parse rule", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var sourceButton = new RibbonButton {Label = "Source", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var taxonomyButton = new RibbonButton {Label = "Taxonomy", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      fastaFileButton.Click += delegate {
                                 fastaFileButton.Background = DorleRaMainWindow.selectedBrush;
                                 parseRuleButton.Background = DorleRaMainWindow.unselectedBrush;
                                 sourceButton.Background = DorleRaMainWindow.unselectedBrush;
                                 taxonomyButton.Background = DorleRaMainWindow.unselectedBrush;
                                 currentItem = "Fasta file";
                                 UpdateParameters();
                               };
      parseRuleButton.Click += delegate {
                                 fastaFileButton.Background = DorleRaMainWindow.unselectedBrush;
                                 parseRuleButton.Background = DorleRaMainWindow.selectedBrush;
                                 sourceButton.Background = DorleRaMainWindow.unselectedBrush;
                                 taxonomyButton.Background = DorleRaMainWindow.unselectedBrush;
                                 currentItem = "Name parse rule";
                                 UpdateParameters();
                               };
      sourceButton.Click += delegate {
                              fastaFileButton.Background = DorleRaMainWindow.unselectedBrush;
                              parseRuleButton.Background = DorleRaMainWindow.unselectedBrush;
                              sourceButton.Background = DorleRaMainWindow.selectedBrush;
                              taxonomyButton.Background = DorleRaMainWindow.unselectedBrush;
                              currentItem = "Source";
                              UpdateParameters();
                            };
      taxonomyButton.Click += delegate {
                                fastaFileButton.Background = DorleRaMainWindow.unselectedBrush;
                                parseRuleButton.Background = DorleRaMainWindow.unselectedBrush;
                                sourceButton.Background = DorleRaMainWindow.unselectedBrush;
                                taxonomyButton.Background = DorleRaMainWindow.selectedBrush;
                                currentItem = "Taxonomy";
                                UpdateParameters();
                              };
      rg.Items.Add(fastaFileButton);
      rg.Items.Add(parseRuleButton);
      rg.Items.Add(sourceButton);
      rg.Items.Add(taxonomyButton);
    }

    /// <summary>
    /// Item buttons for the protease table. Their keys Name, Description and Specificity match both
    /// UpdateParameters cases and column names.
    /// </summary>
    private void CreateProteasesItems(ItemsControl rg) {
      var nameButton = new RibbonButton {Label = "Name", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var descButton = new RibbonButton {Label = "Description", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var specButton = new RibbonButton {Label = "Specificity", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      nameButton.Click += delegate {
                             nameButton.Background = DorleRaMainWindow.selectedBrush;
                             descButton.Background = DorleRaMainWindow.unselectedBrush;
                             specButton.Background = DorleRaMainWindow.unselectedBrush;
                             currentItem = "Name";
                             UpdateParameters();
                           };
      descButton.Click += delegate {
                             nameButton.Background = DorleRaMainWindow.unselectedBrush;
                             descButton.Background = DorleRaMainWindow.selectedBrush;
                             specButton.Background = DorleRaMainWindow.unselectedBrush;
                             currentItem = "Description";
                             UpdateParameters();
                           };
      specButton.Click += delegate {
                            nameButton.Background = DorleRaMainWindow.unselectedBrush;
                            descButton.Background = DorleRaMainWindow.unselectedBrush;
                            specButton.Background = DorleRaMainWindow.selectedBrush;
                            currentItem = "Specificity";
                            UpdateParameters();
                          };
      rg.Items.Add(nameButton);
      rg.Items.Add(descButton);
      rg.Items.Add(specButton);
    }

    /// <summary>
    /// Item buttons for the modification table, one per editable column. Each handler highlights
    /// only itself among the eight, then rebuilds the editor for its column key.
    /// </summary>
    private void CreateModificationItems(ItemsControl rg) {
      var nameButton = new RibbonButton {Label = "Name", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var descButton = new RibbonButton {Label = "Description", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var compButton = new RibbonButton {Label = "Composition", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var posButton = new RibbonButton {Label = "Position", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var typeButton = new RibbonButton {Label = "Type", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var termButton = new RibbonButton {Label = "New terminus", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var specButton = new RibbonButton {Label = "Specificities", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      var reporterButton = new RibbonButton {Label = "Correction factors", Width = buttonWidth, Height = 22, Background = DorleRaMainWindow.unselectedBrush, ContextMenu = null};
      nameButton.Click += delegate {
                             nameButton.Background = DorleRaMainWindow.selectedBrush;
                             descButton.Background = DorleRaMainWindow.unselectedBrush;
                             compButton.Background = DorleRaMainWindow.unselectedBrush;
                             posButton.Background = DorleRaMainWindow.unselectedBrush;
                             typeButton.Background = DorleRaMainWindow.unselectedBrush;
                             termButton.Background = DorleRaMainWindow.unselectedBrush;
                             specButton.Background = DorleRaMainWindow.unselectedBrush;
                             reporterButton.Background = DorleRaMainWindow.unselectedBrush;
                             currentItem = "Name";
                             UpdateParameters();
                           };
      descButton.Click += delegate {
                             nameButton.Background = DorleRaMainWindow.unselectedBrush;
                             descButton.Background = DorleRaMainWindow.selectedBrush;
                             compButton.Background = DorleRaMainWindow.unselectedBrush;
                             posButton.Background = DorleRaMainWindow.unselectedBrush;
                             typeButton.Background = DorleRaMainWindow.unselectedBrush;
                             termButton.Background = DorleRaMainWindow.unselectedBrush;
                             specButton.Background = DorleRaMainWindow.unselectedBrush;
                             reporterButton.Background = DorleRaMainWindow.unselectedBrush;
                             currentItem = "Description";
                             UpdateParameters();
                           };
      compButton.Click += delegate {
                            nameButton.Background = DorleRaMainWindow.unselectedBrush;
                            descButton.Background = DorleRaMainWindow.unselectedBrush;
                            compButton.Background = DorleRaMainWindow.selectedBrush;
                            posButton.Background = DorleRaMainWindow.unselectedBrush;
                            typeButton.Background = DorleRaMainWindow.unselectedBrush;
                            termButton.Background = DorleRaMainWindow.unselectedBrush;
                            specButton.Background = DorleRaMainWindow.unselectedBrush;
                            reporterButton.Background = DorleRaMainWindow.unselectedBrush;
                            currentItem = "Composition";
                            UpdateParameters();
                          };
      posButton.Click += delegate {
                           nameButton.Background = DorleRaMainWindow.unselectedBrush;
                           descButton.Background = DorleRaMainWindow.unselectedBrush;
                           compButton.Background = DorleRaMainWindow.unselectedBrush;
                           posButton.Background = DorleRaMainWindow.selectedBrush;
                           typeButton.Background = DorleRaMainWindow.unselectedBrush;
                           termButton.Background = DorleRaMainWindow.unselectedBrush;
                           specButton.Background = DorleRaMainWindow.unselectedBrush;
                           reporterButton.Background = DorleRaMainWindow.unselectedBrush;
                           currentItem = "Position";
                           UpdateParameters();
                         };
      typeButton.Click += delegate {
                            nameButton.Background = DorleRaMainWindow.unselectedBrush;
                            descButton.Background = DorleRaMainWindow.unselectedBrush;
                            compButton.Background = DorleRaMainWindow.unselectedBrush;
                            posButton.Background = DorleRaMainWindow.unselectedBrush;
                            typeButton.Background = DorleRaMainWindow.selectedBrush;
                            termButton.Background = DorleRaMainWindow.unselectedBrush;
                            specButton.Background = DorleRaMainWindow.unselectedBrush;
                            reporterButton.Background = DorleRaMainWindow.unselectedBrush;
                            currentItem = "Type";
                            UpdateParameters();
                          };
      termButton.Click += delegate {
                            nameButton.Background = DorleRaMainWindow.unselectedBrush;
                            descButton.Background = DorleRaMainWindow.unselectedBrush;
                            compButton.Background = DorleRaMainWindow.unselectedBrush;
                            posButton.Background = DorleRaMainWindow.unselectedBrush;
                            typeButton.Background = DorleRaMainWindow.unselectedBrush;
                            termButton.Background = DorleRaMainWindow.selectedBrush;
                            specButton.Background = DorleRaMainWindow.unselectedBrush;
                            reporterButton.Background = DorleRaMainWindow.unselectedBrush;
                            currentItem = "New terminus";
                            UpdateParameters();
                          };
      specButton.Click += delegate {
                            nameButton.Background = DorleRaMainWindow.unselectedBrush;
                            descButton.Background = DorleRaMainWindow.unselectedBrush;
                            compButton.Background = DorleRaMainWindow.unselectedBrush;
                            posButton.Background = DorleRaMainWindow.unselectedBrush;
                            typeButton.Background = DorleRaMainWindow.unselectedBrush;
                            termButton.Background = DorleRaMainWindow.unselectedBrush;
                            specButton.Background = DorleRaMainWindow.selectedBrush;
                            reporterButton.Background = DorleRaMainWindow.unselectedBrush;
                            currentItem = "Specificities";
                            UpdateParameters();
                          };
      reporterButton.Click += delegate {
                            nameButton.Background = DorleRaMainWindow.unselectedBrush;
                            descButton.Background = DorleRaMainWindow.unselectedBrush;
                            compButton.Background = DorleRaMainWindow.unselectedBrush;
                            posButton.Background = DorleRaMainWindow.unselectedBrush;
                            typeButton.Background = DorleRaMainWindow.unselectedBrush;
                            termButton.Background = DorleRaMainWindow.unselectedBrush;
                            specButton.Background = DorleRaMainWindow.unselectedBrush;
                            reporterButton.Background = DorleRaMainWindow.selectedBrush;
                            currentItem = "Correction factors";
                            UpdateParameters();
                          };
      rg.Items.Add(nameButton);
      rg.Items.Add(descButton);
      rg.Items.Add(compButton);
      rg.Items.Add(posButton);
      rg.Items.Add(typeButton);
      rg.Items.Add(termButton);
      rg.Items.Add(specButton);
      rg.Items.Add(reporterButton);
    }
  }
}
