/*
 * Edits the per-residue specificity of a modification as three linked tables: a list of amino-acid
 * letters, and for each letter its own neutral-loss table and diagnostic-peak table. The two
 * dictionaries hold one table per letter, keyed by the same string stored in the letter table's AA
 * column, and selecting a letter swaps the matching tables into the two lower views. Value writes
 * everything out as bracketed, comma-separated blocks, and its setter parses that text back
 * through SplitSpecs and GetBlocks, rebuilding every table and recomputing masses from
 * compositions. Button handlers add, copy, remove, reorder and edit rows, and each change is
 * followed by an AdjustButtonEnabling call or a selection-change notification, so the buttons
 * match the row count and selection.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BaseLib.Util;
using BaseLib.Mol;
using BaseLib.Wpf;
using BaseLib.Query;
using BaseLib.Forms.Table;
using BaseLib.Forms;

using System.Windows;
using System.Windows.Controls;
using BaseLib.Param;



namespace ObdaLio.AndromedaConf
{
    /// <summary>
    /// This is the table that specifies the composition of an amino acid based 
    /// on a modification. It therefore can contain neutral losses for a given
    /// amino acid and diagnostic peaks for a given amino acid.
    /// </summary>
    public partial class SpecificityControl
    {
        /// <summary>
        /// Letters offered when adding a residue: '-' plus the letter of each entry in
        /// AminoAcids.aminoAcids, sorted. Its length also caps how many residue rows may be added.
        /// </summary>
        private readonly char[] aas;
        /// <summary>
        /// Neutral-loss table for each residue, keyed by the AA string. Entries are created and
        /// removed together with the residue row and with the matching entry in
        /// diagnosticPeakTables, so the keys of both dictionaries stay equal to the AA column.
        /// </summary>
        private readonly Dictionary<String, DataTable2> neutralLossTables = new Dictionary<String, DataTable2>();
        private readonly Dictionary<String, DataTable2> diagnosticPeakTables = new Dictionary<String, DataTable2>();
        /// <summary>
        /// Single-column table of residue strings. It drives the selection and fixes the order in
        /// which Value writes sites.
        /// </summary>
        private readonly DataTable2 aaTable;
        public SpecificityControl()
        {
            InitializeComponent();
            // The residue table is built first because the selection handler and the Value
            // accessors dereference aaTable.
            aaTable = CreateAminoAcidsTable();
            AminoAcidsTableView.TableModel = aaTable;

            // '-' is added on top of the amino-acid letters. Char sorting places it before any
            // uppercase letter, and it is offered as an ordinary choice.
            List<char> aaList = new List<char> { '-' };
            foreach (AminoAcid aa in AminoAcids.aminoAcids)
            {
                aaList.Add(aa.Letter);
            }
            aaList.Sort();
            aas = aaList.ToArray();

            // No residues exist yet, so there is nothing to remove. The Value setter and the add
            // handler turn this back on.
            RemoveAaButton.IsEnabled = false;

            // When the residue selection changes, both lower views are pointed at that residue's
            // own tables and their first rows are selected. The dictionary indexers would throw
            // KeyNotFoundException for a missing residue, which the paired add/remove code
            // prevents. With no selection the views keep their previous tables, but the buttons
            // are still recomputed.
            AminoAcidsTableView.SelectionChanged += (sender, args) =>
            {
                string aa = GetSelectedAa();
                if (aa != null)
                {
                    NeutralLossTableView.TableModel = neutralLossTables[aa];
                    if (NeutralLossTableView.TableModel.RowCount > 0)
                    {
                        NeutralLossTableView.SetSelectedRow(0);
                    }
                    DiagnosticPeakTableView.TableModel = diagnosticPeakTables[aa];
                    if (DiagnosticPeakTableView.TableModel.RowCount > 0)
                    {
                        DiagnosticPeakTableView.SetSelectedRow(0);
                    }
                }
                AdjustButtonEnablingLoss();
                AdjustButtonEnablingDiag();
            };

            // Row selection in either lower table only affects that table's move buttons, so each
            // view refreshes just its own button set.
            DiagnosticPeakTableView.SelectionChanged += (sender, args) => AdjustButtonEnablingDiag();

            NeutralLossTableView.SelectionChanged += (sender, args) => AdjustButtonEnablingLoss();


        }
        /// <summary>
        /// Sets the eight diagnostic-peak buttons from the current view model. With no table every
        /// button is off, including Add. With zero rows only Add is on. With one row everything
        /// except the move buttons is on. With more rows the move buttons follow the selection: for
        /// 3 rows, row 0 selected enables only Move down, and row 2 selected enables only Move up.
        /// </summary>
        public void AdjustButtonEnablingDiag()
        {
            DataTable2 table = (DataTable2)DiagnosticPeakTableView.TableModel;
            if (table == null)
            {
                AddDiagButton.IsEnabled = false;
                RemoveDiagButton.IsEnabled = false;
                CopyDiagButton.IsEnabled = false;
                MoveUpDiagButton.IsEnabled = false;
                MoveDownDiagButton.IsEnabled = false;
                EditNameDiagButton.IsEnabled = false;
                EditShortNameDiagButton.IsEnabled = false;
                EditCompositionDiagButton.IsEnabled = false;
                return;
            }
            int rows = table.RowCount;
            switch (rows)
            {
                case 0:
                    AddDiagButton.IsEnabled = true;
                    RemoveDiagButton.IsEnabled = false;
                    CopyDiagButton.IsEnabled = false;
                    MoveUpDiagButton.IsEnabled = false;
                    MoveDownDiagButton.IsEnabled = false;
                    EditNameDiagButton.IsEnabled = false;
                    EditShortNameDiagButton.IsEnabled = false;
                    EditCompositionDiagButton.IsEnabled = false;
                    break;
                // A single row has nowhere to move, so both move buttons stay off whatever is
                // selected.
                case 1:
                    AddDiagButton.IsEnabled = true;
                    RemoveDiagButton.IsEnabled = true;
                    CopyDiagButton.IsEnabled = true;
                    MoveUpDiagButton.IsEnabled = false;
                    MoveDownDiagButton.IsEnabled = false;
                    EditNameDiagButton.IsEnabled = true;
                    EditShortNameDiagButton.IsEnabled = true;
                    EditCompositionDiagButton.IsEnabled = true;
                    break;
                default:
                    int row = DiagnosticPeakTableView.GetSelectedRow();
                    AddDiagButton.IsEnabled = true;
                    RemoveDiagButton.IsEnabled = true;
                    CopyDiagButton.IsEnabled = true;
                    MoveUpDiagButton.IsEnabled = row > 0;
                    MoveDownDiagButton.IsEnabled = row < rows - 1;
                    EditNameDiagButton.IsEnabled = true;
                    EditShortNameDiagButton.IsEnabled = true;
                    EditCompositionDiagButton.IsEnabled = true;
                    break;

            }
        }
        /// <summary>
        /// Applies the same rules as AdjustButtonEnablingDiag to the neutral-loss view and its
        /// eight buttons. Keep the two methods in step when a button is added.
        /// </summary>
        public void AdjustButtonEnablingLoss()
        {
            DataTable2 table = (DataTable2)NeutralLossTableView.TableModel;
            if (table == null)
            {
                AddLossButton.IsEnabled = false;
                RemoveLossButton.IsEnabled = false;
                CopyLossButton.IsEnabled = false;
                MoveUpLossButton.IsEnabled = false;
                MoveDownLossButton.IsEnabled = false;
                EditNameLossButton.IsEnabled = false;
                EditShortNameLossButton.IsEnabled = false;
                EditCompositionLossButton.IsEnabled = false;
                return;
            }
            int rows = table.RowCount;
            switch (rows)
            {
                case 0:
                    AddLossButton.IsEnabled = true;
                    RemoveLossButton.IsEnabled = false;
                    CopyLossButton.IsEnabled = false;
                    MoveUpLossButton.IsEnabled = false;
                    MoveDownLossButton.IsEnabled = false;
                    EditNameLossButton.IsEnabled = false;
                    EditShortNameLossButton.IsEnabled = false;
                    EditCompositionLossButton.IsEnabled = false;
                    break;
                case 1:
                    AddLossButton.IsEnabled = true;
                    RemoveLossButton.IsEnabled = true;
                    CopyLossButton.IsEnabled = true;
                    MoveUpLossButton.IsEnabled = false;
                    MoveDownLossButton.IsEnabled = false;
                    EditNameLossButton.IsEnabled = true;
                    EditShortNameLossButton.IsEnabled = true;
                    EditCompositionLossButton.IsEnabled = true;
                    break;
                default:
                    int row = NeutralLossTableView.GetSelectedRow();
                    AddLossButton.IsEnabled = true;
                    RemoveLossButton.IsEnabled = true;
                    CopyLossButton.IsEnabled = true;
                    MoveUpLossButton.IsEnabled = row > 0;
                    MoveDownLossButton.IsEnabled = row < rows - 1;
                    EditNameLossButton.IsEnabled = true;
                    EditShortNameLossButton.IsEnabled = true;
                    EditCompositionLossButton.IsEnabled = true;
                    break;

            }
        }
        /// <summary>
        /// Text form of the whole control. Each residue becomes one bracketed block from
        /// SiteToString, and the blocks are joined with commas in residue-table order. For example,
        /// residue S with one loss and residue T with none give "[S,NL,a,b,c],[T]".
        /// </summary>
        public string Value
        {
            get
            {
                string[] sites = new string[aaTable.RowCount];
                for (int i = 0; i < aaTable.RowCount; i++)
                {
                    sites[i] = SiteToString((string)aaTable.GetEntry(i, "AA"));
                }
                return StringUtils.Concat(",", sites);
            }
            // Replaces all state. The three containers are cleared first. Each spec then creates a
            // residue row with fresh, empty loss and peak tables before its NL/DP blocks are
            // added, because AddNeutralLoss and AddDiagnosticPeak look up their table by residue.
            set
            {

                // Getting a list of modified amino acids

                aaTable.Clear();
                neutralLossTables.Clear();
                diagnosticPeakTables.Clear();
                // Throws on null input, because SplitSpecs reads Length. An empty string yields no
                // specs and leaves everything empty.
                string[] specs = SplitSpecs(value);
                foreach (string spec in specs)
                {
                    // The first word is the residue, and the rest come in groups of four: tag,
                    // name, short name, composition. Example: "S,NL,a,b,c" gives aa "S" and one
                    // block {NL,a,b,c}.
                    string[] words = spec.Split(',');
                    DataRow2 row = aaTable.NewRow();
                    string aa = words[0];
                    row["AA"] = aa;
                    aaTable.AddRow(row);
                    // Dictionary.Add throws ArgumentException if the same residue appears twice in
                    // the text, after its residue row has already been added.
                    diagnosticPeakTables.Add(aa, CreateDiagnosticPeakTable());
                    neutralLossTables.Add(aa, CreateNeutralLossTable());
                    if (words.Length > 1)
                    {
                        var q = GetBlocks(words);
                        foreach (var block in q)
                        {
                            // block[0] is the tag, and block[1] to block[3] are name, short name
                            // and composition in the order SiteToString writes them.
                            string s = block[0];
                            switch (s)
                            {
                                case "NL":
                                    AddNeutralLoss(aa, block[1], block[2], block[3]);
                                    break;
                                case "DP":
                                    AddDiagnosticPeak(aa, block[1], block[2], block[3]);
                                    break;
                                default:
                                    // Any tag other than NL or DP aborts the load with an
                                    // exception, leaving the specs read so far in the tables.
                                    throw new Exception("Never get here");
                            }
                        }
                    }
                }
                // Resets the selections to the first residue and first rows, so the views and
                // buttons start from a defined state.
                RemoveAaButton.IsEnabled = aaTable.RowCount > 0;
                if (aaTable.RowCount > 0)
                {
                    AminoAcidsTableView.SetSelectedRow(0);
                }
                if (DiagnosticPeakTableView.RowCount > 0)
                {
                    DiagnosticPeakTableView.SetSelectedRow(0);
                }
                if (NeutralLossTableView.RowCount > 0)
                {
                    NeutralLossTableView.SetSelectedRow(0);
                }
            }
        }
        /// <summary>
        /// Builds one site block: "[" plus the residue, then each neutral loss as ",NL,name,short
        /// name,composition", then each peak as ",DP,...", then "]". Losses are always written
        /// before peaks, so text that interleaved NL and DP groups comes back grouped. Masses are
        /// not written, because the setter recomputes them from the composition.
        /// </summary>
        private string SiteToString(string aa)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[" + aa);
            DataTable2 neutralLossTable = neutralLossTables[aa];
            for (int i = 0; i < neutralLossTable.RowCount; i++)
            {
                DataRow2 row = neutralLossTable.GetRow(i);
                sb.Append(",NL," + row["Name"] + "," +
                    row["Short name"] + "," + row["Composition"]);
            }
            DataTable2 diagnosticPeaksTable = diagnosticPeakTables[aa];
            for (int i = 0; i < diagnosticPeaksTable.RowCount; i++)
            {
                DataRow2 row = diagnosticPeaksTable.GetRow(i);
                sb.Append(",DP," + row["Name"] + "," +
                    row["Short name"] + "," + row["Composition"]);
            }
            sb.Append("]");
            return sb.ToString();
        }
        /// <summary>
        /// Appends one peak row to the residue's table, so the residue must already be a key or the
        /// indexer throws. Neutral mass comes from the composition, and M + H+ adds
        /// Molecule.massProton to it.
        /// </summary>
        private void AddDiagnosticPeak(string aa, string name, string shortName, string composition)
        {
            DataTable2 table = diagnosticPeakTables[aa];
            DataRow2 row = table.NewRow();
            row["Name"] = name;
            row["Short name"] = shortName;
            row["Composition"] = composition;
            double neutralMass = ChemElements.GetMassFromComposition(composition);
            row["Neutral mass"] = neutralMass;
            row["M + H+"] = neutralMass + Molecule.massProton;
            table.AddRow(row);
        }

        /// <summary>
        /// Neutral-loss counterpart of AddDiagnosticPeak. It stores only the mass from the
        /// composition, in the Mass column.
        /// </summary>
        private void AddNeutralLoss(string aa, string name, string shortName, string composition)
        {
            DataTable2 table = neutralLossTables[aa];
            DataRow2 row = table.NewRow();
            row["Name"] = name;
            row["Short name"] = shortName;
            row["Composition"] = composition;
            double mass = ChemElements.GetMassFromComposition(composition);
            row["Mass"] = mass;
            table.AddRow(row);
        }

        /// <summary>
        /// Splits the comma words of one spec into groups of four, skipping word 0, the residue.
        /// The count uses integer division, so trailing words that do not fill a whole group are
        /// dropped. For example, 5 words give one block sliced as 1..5, 7 words still give one
        /// block, and a lone residue word gives none.
        /// </summary>
        internal static IEnumerable<string[]> GetBlocks(IList<string> q)
        {
            // First block is amino acids
            int n = (q.Count - 1) / 4;
            string[][] blocks = new string[n][];
            for (int i = 0; i < n; i++)
            {
                blocks[i] = ArrayUtils.SubArray(q, 1 + 4 * i, 1 + 4 * i + 4);
            }
            return blocks;
        }


        /// <summary>
        /// Turns Value text into per-residue specs by removing the outermost '[' and ']' and
        /// splitting on "],[". Example: "[S,NL,a,b,c],[T]" becomes "S,NL,a,b,c],[T" and then
        /// "S,NL,a,b,c" and "T". A single block such as "[T]" takes the first branch and becomes
        /// "T". Either way the text is expected to start and end with brackets, as SiteToString
        /// writes it.
        /// </summary>
        public static string[] SplitSpecs(string s)
        {
            if (s.Length == 0)
            {
                return new string[0];
            }
            if (!s.Contains("],["))
            {
                // Only one block
                return new[] { s.Substring(1, s.Length - 2) };
            }
            s = s.Substring(1, s.Length - 2);
            return s.Split(new[] { "],[" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Returns the AA string of the selected residue row, or null when nothing is selected (row
        /// index below zero).
        /// </summary>
        private string GetSelectedAa()
        {
            if (aaTable == null)
            {
                return null;
            }
            int rowNo = AminoAcidsTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return null;
            }
            string aa = (string)aaTable.GetEntry(rowNo, "AA");
            return aa;
        }
        /// <summary>
        /// Table the loss buttons act on: the one for the selected residue, or null when there is
        /// no selection or no entry. On null, every loss handler returns without doing anything.
        /// </summary>
        private DataTable2 GetNeutralLossTable()
        {
            string aa = GetSelectedAa();
            if (aa == null)
            {
                return null;
            }
            return neutralLossTables.ContainsKey(aa) ? neutralLossTables[aa] : null;
        }

        /// <summary>
        /// Peak-table counterpart of GetNeutralLossTable, with the same null cases.
        /// </summary>
        private DataTable2 GetDiagnosticPeakTable()
        {
            string aa = GetSelectedAa();
            if (aa == null)
            {
                return null;
            }
            return diagnosticPeakTables.ContainsKey(aa) ? diagnosticPeakTables[aa] : null;
        }




        /// <summary>
        /// Collects the first character of each residue string. Residues added through the dialog
        /// are single letters or '-', so this is the whole string. An empty AA entry would throw at
        /// s[0].
        /// </summary>
        private HashSet<char> GetAminoAcidsInUse()
        {
            HashSet<char> aasInUse = new HashSet<char>();
            if (aaTable == null)
            {
                return aasInUse;
            }
            for (int i = 0; i < aaTable.RowCount; i++)
            {
                string s = (string)aaTable.GetEntry(i, "AA");
                char c = s[0];
                aasInUse.Add(c);
            }
            return aasInUse;
        }
        /// <summary>
        /// Returns the letters of aas not yet used, in aas's sorted order. This is the choice list
        /// for the add dialog, so a residue cannot be added twice through the UI.
        /// </summary>
        private char[] GetRemainingAminoAcids()
        {
            HashSet<char> aasInUse = GetAminoAcidsInUse();
            List<char> remaining = new List<char>();
            foreach (char aa in aas)
            {
                if (!aasInUse.Contains(aa))
                {
                    remaining.Add(aa);
                }
            }
            return remaining.ToArray();
        }
        /// <summary>
        /// Column layout for peak tables. These column names are the keys that every row access in
        /// this class uses, so renaming one means changing all the matching string indexers.
        /// </summary>
        private static DataTable2 CreateDiagnosticPeakTable()
        {
            DataTable2 table = new DataTable2("Neutral losses");
            table.AddColumn("Name", 79, ColumnType.String);
            table.AddColumn("Short name", 79, ColumnType.String);
            table.AddColumn("Composition", 80, ColumnType.String);
            table.AddColumn("Neutral mass", 79, ColumnType.Double);
            table.AddColumn("M + H+", 79, ColumnType.Double);
            return table;
        }
        /// <summary>
        /// Column layout for loss tables, with a single Mass column instead of the two peak mass
        /// columns.
        /// </summary>
        private static DataTable2 CreateNeutralLossTable()
        {
            DataTable2 table = new DataTable2("Neutral losses");
            table.AddColumn("Name", 79, ColumnType.String);
            table.AddColumn("Short name", 79, ColumnType.String);
            table.AddColumn("Composition", 80, ColumnType.String);
            table.AddColumn("Mass", 79, ColumnType.Double);
            return table;
        }
        /// <summary>
        /// The single AA column is read by Value, GetSelectedAa, GetAminoAcidsInUse and the remove
        /// handler.
        /// </summary>
        private static DataTable2 CreateAminoAcidsTable()
        {
            DataTable2 table = new DataTable2("AAs");
            table.AddColumn("AA", 36, ColumnType.String);
            return table;
        }

        /// <summary>
        /// Offers only unused letters, then adds the chosen residue with empty loss and peak
        /// tables. Once the residue count reaches aas.Length no letter remains, so Add is turned
        /// off.
        /// </summary>
        private void AddAaButton_OnClick(object sender, RoutedEventArgs e)
        {
            char[] remaining = GetRemainingAminoAcids();
            string[] remaining2 = ArrayUtils.ToStrings(remaining);
            SingleChoiceQueryWindow w = new SingleChoiceQueryWindow(remaining2)
            {
                Label = "Amino acid",
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Relative to parent window
            Point p = AddAaButton.PointToScreen(new Point(0, 0));
            // Places the dialog just below the button, with its right edge 24 px to the right of
            // the button's left edge. A button at screen point (500, 300) and a 200 px wide window
            // give Top 324 and Left 324.
            w.Top = p.Y + 24;
            w.Left = p.X - w.Width + 24;
            if (w.ShowDialog() == true)
            {
                DataRow2 row = aaTable.NewRow();
                String aa = w.SelectedText;
                row["AA"] = aa;
                aaTable.AddRow(row);
                if (!(aaTable.RowCount < aas.Length))
                {
                    AddAaButton.IsEnabled = false;
                }
                // Both dictionaries get an entry for the new key, because the selection handler
                // indexes them directly.
                diagnosticPeakTables.Add(aa, CreateDiagnosticPeakTable());
                neutralLossTables.Add(aa, CreateNeutralLossTable());
                RemoveAaButton.IsEnabled = true;
                // Selects the first residue, not the one just added.
                AminoAcidsTableView.SetSelectedRow(0);
                AminoAcidsTableView.Invalidate(true);
                AdjustButtonEnablingDiag();
                AdjustButtonEnablingLoss();
            }
        }

        /// <summary>
        /// Removes the selected residue and both of its tables. When the last residue goes, the
        /// lower views are set to null, so the Adjust methods disable every loss and peak button,
        /// including Add. Otherwise the first residue is selected.
        /// </summary>
        private void RemoveAaButton_OnClick(object sender, RoutedEventArgs e)
        {
            int rowNo = AminoAcidsTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            string aa = (string)aaTable.GetRow(rowNo)["AA"];
            aaTable.RemoveRow(rowNo);
            diagnosticPeakTables.Remove(aa);
            neutralLossTables.Remove(aa);
            // Removing a residue frees a letter, so Add can always be offered again.
            AddAaButton.IsEnabled = true;
            if (aaTable.RowCount == 0)
            {
                RemoveAaButton.IsEnabled = false;
            }
            if (aaTable.RowCount == 0)
            {
                DiagnosticPeakTableView.TableModel = null;
                NeutralLossTableView.TableModel = null;
                DiagnosticPeakTableView.Invalidate(true);
                NeutralLossTableView.Invalidate(true);
            }
            if (aaTable.RowCount > 0)
            {
                AminoAcidsTableView.SetSelectedRow(0);
            }
            AminoAcidsTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
            AdjustButtonEnablingLoss();
        }

        /// <summary>
        /// Appends a placeholder loss with an empty composition and zero mass, then selects it as
        /// the last row.
        /// </summary>
        private void AddRowLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            DataRow2 row = table.NewRow();
            row["Name"] = "New entry";
            row["Short name"] = "X";
            row["Composition"] = "";
            row["Mass"] = 0;
            table.AddRow(row);
            NeutralLossTableView.SetSelectedRow(table.RowCount - 1);
            NeutralLossTableView.Invalidate(true);
            AdjustButtonEnablingLoss();
        }

        /// <summary>
        /// Duplicates the selected loss at the end with "_Copy" appended to its name. The mass is
        /// copied, not recomputed.
        /// </summary>
        private void CopyRowLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            int rowNo = NeutralLossTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            DataRow2 row = table.GetRow(rowNo);
            DataRow2 newRow = table.NewRow();
            newRow["Name"] = row["Name"] + "_Copy";
            newRow["Short name"] = row["Short name"];
            newRow["Composition"] = row["Composition"];
            newRow["Mass"] = row["Mass"];
            table.AddRow(newRow);
            NeutralLossTableView.SetSelectedRow(table.RowCount - 1);
            NeutralLossTableView.Invalidate(true);
            AdjustButtonEnablingLoss();
        }

        /// <summary>
        /// After removal the selection moves to the last remaining row, not to the neighbour of the
        /// removed one. With no rows left nothing is selected, and AdjustButtonEnablingLoss leaves
        /// only Add on.
        /// </summary>
        private void RemoveRowLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            int rowNo = NeutralLossTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            table.RemoveRow(rowNo);
            if (table.RowCount > 0)
            {
                NeutralLossTableView.SetSelectedRow(table.RowCount - 1);
            }
            NeutralLossTableView.Invalidate(true);
            AdjustButtonEnablingLoss();
        }

        /// <summary>
        /// Edits the name in a text dialog. The table changes only when the dialog returns true,
        /// but the view is redrawn either way.
        /// </summary>
        private void EditNameLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            int rowNo = NeutralLossTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            string name = (string)table.GetEntry(rowNo, "Name");
            StringQueryWindow w = new StringQueryWindow(name)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Relative to parent window
            Point p = EditNameLossButton.PointToScreen(new Point(0, 0));
            // Same placement rule as the residue dialog, but offset 23 px horizontally instead of
            // 24.
            w.Top = p.Y + 24;
            w.Left = p.X - w.Width + 23;
            if (w.ShowDialog() == true)
            {
                table.SetEntry(rowNo, "Name", w.Value);
            }
            NeutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Same flow as the name editor, for the Short name column.
        /// </summary>
        private void EditShortNameLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            int rowNo = NeutralLossTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            string name = (string)table.GetEntry(rowNo, "Short name");
            StringQueryWindow w = new StringQueryWindow(name)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Relative to parent window
            Point p = EditShortNameLossButton.PointToScreen(new Point(0, 0));
            w.Top = p.Y + 24;
            w.Left = p.X - w.Width + 23;
            if (w.ShowDialog() == true)
            {
                table.SetEntry(rowNo, "Short name", w.Value);
            }
            NeutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// A composition edit also rewrites Mass from ChemElements.GetMassFromComposition, keeping
        /// the two columns consistent. Cancelling leaves both untouched.
        /// </summary>
        private void EditCompositionLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            int rowNo = NeutralLossTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            string composition = (string)table.GetEntry(rowNo, "Composition");
            CompositionQueryWindow w = new CompositionQueryWindow(composition)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Relative to parent window
            Point p = EditCompositionLossButton.PointToScreen(new Point(0, 0));
            w.Top = p.Y + 24;
            w.Left = p.X - w.Width + 23;
            if (w.ShowDialog() == true)
            {
                composition = w.Composition;
                double mass = ChemElements.GetMassFromComposition(composition);
                table.SetEntry(rowNo, "Composition", composition);
                table.SetEntry(rowNo, "Mass", mass);
            }
            NeutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Swaps the selected row with the one below it in table.Rows. Nothing happens with no
        /// selection or on the last row: with 3 rows, row 1 moves to 2, but row 2 is refused.
        /// </summary>
        private void MoveDownRowLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            int rowNo = NeutralLossTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            if (rowNo >= table.RowCount - 1)
            {
                return;
            }
            DataRow2 row = table.Rows[rowNo + 1];
            table.Rows[rowNo + 1] = table.Rows[rowNo];
            table.Rows[rowNo] = row;
            // Selection is set with the three-argument SetSelectedRow, and no Adjust call follows
            // directly. The move-button state after the swap therefore depends on
            // FireSelectionChange reaching the SelectionChanged handler wired in the constructor.
            NeutralLossTableView.SetSelectedRow(rowNo, true, false);
            NeutralLossTableView.SetSelectedRow(rowNo + 1, true, false);
            NeutralLossTableView.ScrollToRow(rowNo);
            NeutralLossTableView.FireSelectionChange();
            NeutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Mirror of the move-down handler: rowNo &lt; 1 rejects both no selection (-1) and the
        /// first row, then rows rowNo-1 and rowNo are swapped.
        /// </summary>
        private void MoveUpRowLossButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetNeutralLossTable();
            if (table == null)
            {
                return;
            }
            int rowNo = NeutralLossTableView.GetSelectedRow();
            if (rowNo < 1)
            {
                return;
            }
            DataRow2 row = table.Rows[rowNo - 1];
            table.Rows[rowNo - 1] = table.Rows[rowNo];
            table.Rows[rowNo] = row;
            NeutralLossTableView.SetSelectedRow(rowNo - 1, true, false);
            NeutralLossTableView.SetSelectedRow(rowNo, true, false);
            NeutralLossTableView.ScrollToRow(rowNo - 1);
            NeutralLossTableView.FireSelectionChange();
            NeutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Placeholder peak with neutral mass 0, so M + H+ starts at the proton mass alone, the
        /// same result AddDiagnosticPeak gives for a zero mass.
        /// </summary>
        private void AddRowDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            DataRow2 row = table.NewRow();
            row["Name"] = "New entry";
            row["Short name"] = "X";
            row["Composition"] = "";
            row["Neutral mass"] = 0;
            row["M + H+"] = 0.0 + Molecule.massProton;
            table.AddRow(row);
            DiagnosticPeakTableView.SetSelectedRow(table.RowCount - 1);
            DiagnosticPeakTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
        }

        /// <summary>
        /// Copies both mass columns as they are and appends "_Copy" to the name.
        /// </summary>
        private void CopyRowDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            int rowNo = DiagnosticPeakTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            DataRow2 row = table.GetRow(rowNo);
            DataRow2 newRow = table.NewRow();
            newRow["Name"] = row["Name"] + "_Copy";
            newRow["Short name"] = row["Short name"];
            newRow["Composition"] = row["Composition"];
            newRow["Neutral mass"] = row["Neutral mass"];
            newRow["M + H+"] = row["M + H+"];
            table.AddRow(newRow);
            DiagnosticPeakTableView.SetSelectedRow(table.RowCount - 1);
            DiagnosticPeakTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
        }

        /// <summary>
        /// Same removal and reselection rule as the neutral-loss remove handler.
        /// </summary>
        private void RemoveRowDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            int rowNo = DiagnosticPeakTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            table.RemoveRow(rowNo);
            if (table.RowCount > 0)
            {
                DiagnosticPeakTableView.SetSelectedRow(table.RowCount - 1);
            }
            DiagnosticPeakTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
        }

        /// <summary>
        /// Peak version of the loss move-up handler, with the same bounds check and
        /// selection-notification path.
        /// </summary>
        private void MoveUpRowDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            int rowNo = DiagnosticPeakTableView.GetSelectedRow();
            if (rowNo < 1)
            {
                return;
            }
            DataRow2 row = table.Rows[rowNo - 1];
            table.Rows[rowNo - 1] = table.Rows[rowNo];
            table.Rows[rowNo] = row;
            DiagnosticPeakTableView.SetSelectedRow(rowNo - 1, true, false);
            DiagnosticPeakTableView.SetSelectedRow(rowNo, true, false);
            DiagnosticPeakTableView.ScrollToRow(rowNo - 1);
            DiagnosticPeakTableView.FireSelectionChange();
            DiagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// Peak version of the loss move-down handler. The last row and an empty selection are
        /// refused before the swap.
        /// </summary>
        private void MoveDownRowDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            int rowNo = DiagnosticPeakTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            if (rowNo >= table.RowCount - 1)
            {
                return;
            }
            DataRow2 row = table.Rows[rowNo + 1];
            table.Rows[rowNo + 1] = table.Rows[rowNo];
            table.Rows[rowNo] = row;
            DiagnosticPeakTableView.SetSelectedRow(rowNo, true, false);
            DiagnosticPeakTableView.SetSelectedRow(rowNo + 1, true, false);
            DiagnosticPeakTableView.ScrollToRow(rowNo);
            DiagnosticPeakTableView.FireSelectionChange();
            DiagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// Text-dialog edit of the peak name. The table changes only when the dialog returns true.
        /// </summary>
        private void EditNameDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            int rowNo = DiagnosticPeakTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            string name = (string)table.GetEntry(rowNo, "Name");
            StringQueryWindow w = new StringQueryWindow(name)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Relative to parent window
            Point p = EditNameDiagButton.PointToScreen(new Point(0, 0));
            w.Top = p.Y + 24;
            w.Left = p.X - w.Width + 23;
            if (w.ShowDialog() == true)
            {
                table.SetEntry(rowNo, "Name", w.Value);
            }
            DiagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// Same flow as the peak name editor, for the Short name column.
        /// </summary>
        private void EditShortNameDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            int rowNo = DiagnosticPeakTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            string name = (string)table.GetEntry(rowNo, "Short name");
            StringQueryWindow w = new StringQueryWindow(name)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Relative to parent window
            Point p = EditShortNameDiagButton.PointToScreen(new Point(0, 0));
            w.Top = p.Y + 24;
            w.Left = p.X - w.Width + 23;
            if (w.ShowDialog() == true)
            {
                table.SetEntry(rowNo, "Short name", w.Value);
            }
            DiagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// Recomputes both Neutral mass and M + H+ from the new composition, using the formula
        /// AddDiagnosticPeak applies when loading.
        /// </summary>
        private void EditCompositionDiagButton_OnClick(object sender, RoutedEventArgs e)
        {
            DataTable2 table = GetDiagnosticPeakTable();
            if (table == null)
            {
                return;
            }
            int rowNo = DiagnosticPeakTableView.GetSelectedRow();
            if (rowNo < 0)
            {
                return;
            }
            string composition = (string)table.GetEntry(rowNo, "Composition");
            CompositionQueryWindow w = new CompositionQueryWindow(composition)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Relative to parent window
            Point p = EditCompositionDiagButton.PointToScreen(new Point(0, 0));
            w.Top = p.Y + 24;
            w.Left = p.X - w.Width + 23;
            if (w.ShowDialog() == true)
            {
                composition = w.Composition;
                double mass = ChemElements.GetMassFromComposition(composition);
                table.SetEntry(rowNo, "Composition", composition);
                table.SetEntry(rowNo, "Neutral mass", mass);
                table.SetEntry(rowNo, "M + H+", mass + Molecule.massProton);
            }
            DiagnosticPeakTableView.Invalidate(true);
        }
    }
}
