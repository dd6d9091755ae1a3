/*
 * Shows a read-only reference window that lists monoisotopic masses of particles, elements, small
 * molecules, single amino acid residues and a few residue combinations. The constructor builds the
 * whole table once through CreateMassTable, which sends each value through AddRow for rounding.
 * Closing the window only hides it, so the same instance and its table can be shown again.
 */
using System;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Mol;

namespace ObdaLio.Forms {
	public class MoleculeMassesForm : Form {
		TableView tableView1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public MoleculeMassesForm() {
			InitializeComponent();
			// InitializeComponent leaves TableModel null, so the model has to be assigned after it
			// runs.
			tableView1.TableModel = CreateMassTable();
		}

		/// <summary>
		/// Rows are added in a fixed order: particles, elements, small molecules, then residues and
		/// combinations. The view is sortable, so the user can reorder them by mass.
		/// </summary>
		private static ITableModel CreateMassTable() {
			DataTable2 table = new DataTable2("Mass table", "");
			table.AddColumn("Mass", 120, ColumnType.Double, "Monoisotopic mass of the molecule.");
			table.AddColumn("Molecule", 120, ColumnType.String, "");
			// Mass of the "H3C2NO" group, which is added to cysteine for the "C+57" row further
			// down.
			double carbamidomethylM = Molecule.CalcMonoMass("H3C2NO");
			// These residue masses are cached because the combination rows below reuse them.
			double aM = AminoAcids.FromLetter('A').MonoIsotopicMass;
			double cM = AminoAcids.FromLetter('C').MonoIsotopicMass;
			double gM = AminoAcids.FromLetter('G').MonoIsotopicMass;
			double mM = AminoAcids.FromLetter('M').MonoIsotopicMass;
			double pM = AminoAcids.FromLetter('P').MonoIsotopicMass;
			double sM = AminoAcids.FromLetter('S').MonoIsotopicMass;
			double vM = AminoAcids.FromLetter('V').MonoIsotopicMass;
			AddRow(table, "e-", Molecule.massElectron);
			AddRow(table, "p+", Molecule.massProton);
			AddRow(table, "H", Molecule.massH);
			AddRow(table, "C", Molecule.massC);
			AddRow(table, "N", Molecule.massN);
			AddRow(table, "O", Molecule.massO);
			AddRow(table, "P", Molecule.massP);
			AddRow(table, "S", Molecule.massS);
			AddRow(table, "CH4", Molecule.CalcMonoMass("CH4"));
			AddRow(table, "NH3", Molecule.CalcMonoMass("NH3"));
			AddRow(table, "H2O", Molecule.CalcMonoMass("H2O"));
			AddRow(table, "HPO3", Molecule.CalcMonoMass("HPO3"));
			AddRow(table, "H3PO4", Molecule.CalcMonoMass("H3PO4"));
			AddRow(table, "G", gM);
			AddRow(table, "A", aM);
			AddRow(table, "S", sM);
			AddRow(table, "P", pM);
			AddRow(table, "V", vM);
			AddRow(table, "T", AminoAcids.FromLetter('T').MonoIsotopicMass);
			AddRow(table, "C", AminoAcids.FromLetter('C').MonoIsotopicMass);
			AddRow(table, "L", AminoAcids.FromLetter('L').MonoIsotopicMass);
			// Rows named with two entries take their mass from the first residue alone; the second
			// name is only part of the label.
			AddRow(table, "N, GG", AminoAcids.FromLetter('N').MonoIsotopicMass);
			AddRow(table, "D", AminoAcids.FromLetter('D').MonoIsotopicMass);
			AddRow(table, "Q, AG", AminoAcids.FromLetter('Q').MonoIsotopicMass);
			AddRow(table, "K", AminoAcids.FromLetter('K').MonoIsotopicMass);
			AddRow(table, "E", AminoAcids.FromLetter('E').MonoIsotopicMass);
			AddRow(table, "M", AminoAcids.FromLetter('M').MonoIsotopicMass);
			AddRow(table, "H", AminoAcids.FromLetter('H').MonoIsotopicMass);
			// Combination rows add cached residue masses, for example "AA" is 2 * aM and "GS" is
			// gM + sM.
			AddRow(table, "AA", 2 * aM);
			AddRow(table, "GS", gM + sM);
			// Oxidised methionine is the methionine residue mass plus one oxygen.
			AddRow(table, "M(ox)", mM + Molecule.CalcMonoMass("O"));
			AddRow(table, "F", AminoAcids.FromLetter('F').MonoIsotopicMass);
			AddRow(table, "GP", gM + pM);
			AddRow(table, "GV", gM + vM);
			AddRow(table, "R", AminoAcids.FromLetter('R').MonoIsotopicMass);
			AddRow(table, "AS, GT", aM + sM);
			// Cysteine residue plus the carbamidomethyl group computed at the start of the method.
			AddRow(table, "C+57, CG", cM + carbamidomethylM);
			AddRow(table, "Y", AminoAcids.FromLetter('Y').MonoIsotopicMass);
			return table;
		}

		/// <summary>
		/// The row keys must match the column names given to AddColumn. The mass is rounded to 6
		/// decimal places before it is stored.
		/// </summary>
		private static void AddRow(IDataTable table, string name, double mass) {
			DataRow2 row = table.NewRow();
			row["Molecule"] = name;
			row["Mass"] = Utils.Num.NumUtil.RoundDecimals(mass, 6);
			table.AddRow(row);
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			// Cancelling the close and hiding the window keeps it undisposed, so it can be shown
			// again later.
			e.Cancel = true;
			this.Visible = false;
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
			this.components = new System.ComponentModel.Container();
			this.tableView1 = new BaseLib.Forms.Table.TableView();
			base.SuspendLayout();
			this.tableView1.ColumnHeaderHeight = 26;
			this.tableView1.Dock = DockStyle.Fill;
			this.tableView1.HasHelp = true;
			this.tableView1.Location = new System.Drawing.Point(0, 0);
			this.tableView1.MultiSelect = true;
			this.tableView1.Name = "tableView1";
			this.tableView1.RowHeaderWidth = 70;
			this.tableView1.Size = new System.Drawing.Size(564, 574);
			this.tableView1.Sortable = true;
			this.tableView1.TabIndex = 0;
			this.tableView1.TableModel = null;
			this.tableView1.VisibleX = 0;
			this.tableView1.VisibleY = 0;
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(564, 574);
			base.Controls.Add(this.tableView1);
			base.Name = "MoleculeMassesForm";
			this.Text = "Mass table";
			base.ResumeLayout(false);
		}
		#endregion
	}
}
