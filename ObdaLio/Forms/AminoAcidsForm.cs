/*
 * Shows a sortable table with one row per entry of AminoAcids.aminoAcids, listing each entry's
 * mass, composition, occurrence, codons, type and GRAVY value. The table is built once in the
 * constructor. Closing only hides the window, so the same instance can be shown again.
 */
namespace ObdaLio.Forms {

    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Forms;
    using BaseLib.Forms.Table;
    using BaseLib.Mol;
    using BaseLib.Util;
    using Utils.Num;

    public class AminoAcidsForm : Form {
        private TableView tableView1;
        private IContainer components = null;

        public AminoAcidsForm() {
            InitializeComponent();
            tableView1.TableModel = CreateMassTable();
        }

        /// <summary>
        /// Column names act as the keys that AddRow writes to, so renaming a column here also
        /// requires changing AddRow. The numbers are column widths.
        /// </summary>
        private static ITableModel CreateMassTable() {
            DataTable2 table = new DataTable2("Mass table", "");
            table.AddColumn("Name", 94, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("3-letter symbol", 55, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("1-letter symbol", 55, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("Monoisotopic mass", 90, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Composition", 90, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("Occurence [%]", 75, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Codons", 110, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("Type", 110, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("GRAVY value", 55, ColumnType.Double, "", Visibility.Visible);
            foreach (AminoAcid aa in AminoAcids.aminoAcids) {
                AddRow(table, aa);
            }
            return table;
        }

        private static void AddRow(IDataTable table, AminoAcid aa) {
            DataRow2 row = table.NewRow();
            row["Name"] = aa.Name;
            row["3-letter symbol"] = aa.Abbreviation;
            row["1-letter symbol"] = aa.Letter;
            // Mass keeps 6 decimals. Occurrence is scaled to a percentage and then rounded, so
            // 0.0712 becomes 7.1.
            row["Monoisotopic mass"] = NumUtil.RoundDecimals(aa.MonoIsotopicMass, 6);
            row["Occurence [%]"] = NumUtil.RoundDecimals(100 * aa.Occurence, 1);
            // Codons are joined with commas into one cell.
            row["Codons"] = StringUtils.Concat(",", aa.Codons);
            row["Type"] = aa.Type;
            row["Composition"] = aa.GetEmpiricalFormula(false);
            row["GRAVY value"] = NumUtil.RoundDecimals(aa.Gravy, 1);
            table.AddRow(row);
        }

        /// <summary>
        /// Cancelling the close and hiding the form keeps the instance and its table alive for
        /// reuse.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) {
            e.Cancel = true;
            Visible = false;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The table fills the 829 by 529 client area. Its model stays null here until the
        /// constructor assigns the mass table.
        /// </summary>
        private void InitializeComponent() {
            components = new Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AminoAcidsForm));
            tableView1 = new TableView();
            SuspendLayout();
            // tableView1
            tableView1.ColumnFooterHeight = 0;
            tableView1.ColumnHeaderHeight = 40;
            tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
            tableView1.HasHelp = true;
            tableView1.Location = new System.Drawing.Point(0, 0);
            tableView1.MultiSelect = true;
            tableView1.Name = "tableView1";
            tableView1.RowFooterWidth = 0;
            tableView1.RowHeaderWidth = 70;
            tableView1.Size = new System.Drawing.Size(829, 529);
            tableView1.Sortable = true;
            tableView1.TabIndex = 0;
            tableView1.TableModel = null;
            tableView1.VisibleX = 0;
            tableView1.VisibleY = 0;
            // AminoAcidsForm
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(829, 529);
            Controls.Add(tableView1);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AminoAcidsForm";
            Text = "Amino acids";
            ResumeLayout(false);

        }
    }
}
