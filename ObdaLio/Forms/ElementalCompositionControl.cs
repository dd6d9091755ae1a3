/*
 * Windows Forms panel for a measured mass, charge, nitrogen-rule option, tolerance and result
 * limit. When Calculate is clicked it runs ElementalComposition over a fixed list of five
 * elements. BaseLib table views show the element list and the top-ranked candidates. The
 * constructor must run InitializeComponent before it touches the combo boxes and tables that
 * method creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Mol;

namespace ObdaLio.Forms
{
    public class ElementalCompositionControl : UserControl
    {
        private SplitContainer splitContainer1;
        private ToolStrip toolStrip3;
        private ToolStrip toolStrip2;
        private ToolStrip toolStrip1;
        private ToolStripLabel toolStripLabel1;
        private ToolStripTextBox massTextBox;
        private ToolStripLabel toolStripLabel2;
        private ToolStripTextBox maxResultsTextBox;
        private ToolStripButton calculateButton;
        private BaseLib.Forms.Table.TableView elementsTableView;
        private BaseLib.Forms.Table.TableView resultsTableView;
        private ToolStripButton addButton;
        private ToolStripButton removeButton;
        private ToolStripLabel toolStripLabel3;
        private ToolStripTextBox chargeTextBox;
        private ToolStripLabel toolStripLabel4;
        private ToolStripComboBox nitrogenRuleComboBox;
        private ToolStripLabel toolStripLabel5;
        private ToolStripTextBox massToleranceTextBox;
        private ToolStripComboBox toleranceComboBox;
        /// <summary>
        /// Default search space: Min is left at 0, so each element is searched from zero atoms up
        /// to Max, and Calc trims Max further by mass.
        /// </summary>
        private readonly List<Element> elements = new List<Element>
        {
            new Element {Symbol = "C", Valence = 4, Max = 100}, new Element {Symbol = "H", Valence = 1, Max = 200},
            new Element {Symbol = "N", Valence = 3, Max = 10}, new Element {Symbol = "O", Valence = 2, Max = 20},
            new Element {Symbol = "S", Valence = 2, Max = 3}
        };

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Constructor

        public ElementalCompositionControl()
        {
            InitializeComponent();
            // Setting SelectedIndex to the ppm enum value assumes each name's position in
            // Enum.GetNames equals its enum value; CalculateButtonClick relies on the same mapping
            // when it casts the index back.
            toleranceComboBox.Items.AddRange(Enum.GetNames(typeof(BoundUnit)));
            toleranceComboBox.SelectedIndex = (int) BoundUnit.ppm;
            massToleranceTextBox.Text = "5";
            // CalculateButtonClick casts this index straight to NitrogenRule, so the combo box's
            // item order must match the enum's values.
            nitrogenRuleComboBox.SelectedIndex = 0;
            // The elements table is built once, from the list as it is at construction.
            elementsTableView.TableModel = CreateTable("Elements", new[] {"Element", "Mass", "Valence", "Min", "Max"},
                elements.Select(e => new object[] {e.Symbol, e.IsotopicMass, e.Valence, e.Min, e.Max}));
        }

        /// <summary>
        /// The first column is typed as a string with width 150 and every other column as a double
        /// with width 80, so callers must put the text column first.
        /// </summary>
        private static DataTable2 CreateTable(string name, string[] columns, IEnumerable<object[]> rows)
        {
            DataTable2 table = new DataTable2(name);
            for (int i = 0; i < columns.Length; i++)
            {
                table.AddColumn(columns[i], i == 0 ? 150 : 80, i == 0 ? ColumnType.String : ColumnType.Double);
            }
            foreach (object[] items in rows)
            {
                DataRow2 row = table.NewRow();
                row.ItemArray = items;
                table.AddRow(row);
            }
            return table;
        }

        #endregion

        #region Event handling

        private void CalculateButtonClick(object sender, EventArgs e)
        {
            // Every text box is read with double.Parse or int.Parse, so empty or non-numeric input
            // throws a FormatException out of this handler. The unsaturation window is fixed at
            // -0.5 to 100.
            ElementalComposition ec = new ElementalComposition(elements, double.Parse(massToleranceTextBox.Text),
                (BoundUnit) toleranceComboBox.SelectedIndex, (NitrogenRule) nitrogenRuleComboBox.SelectedIndex,
                new[] {-0.5, 100}, int.Parse(chargeTextBox.Text));
            ec.Calc(double.Parse(massTextBox.Text));
            // Take limits the rows shown to the Max. results value, and the deviation header names
            // the unit currently selected.
            resultsTableView.TableModel = CreateTable("Results",
                new[] {"Composition", "Mass", "Deviation [" + toleranceComboBox.Text + "]", "RDBE"},
                ec.Results.Take(int.Parse(maxResultsTextBox.Text)).Select(c => new object[] {c.Name, c.Mass, c.Diff, c.Unsaturation}));
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer-created components only on explicit disposal, then lets the
            // base UserControl release its own resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ElementalCompositionControl));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.toolStrip3 = new System.Windows.Forms.ToolStrip();
            this.toolStrip2 = new System.Windows.Forms.ToolStrip();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.massTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripLabel2 = new System.Windows.Forms.ToolStripLabel();
            this.maxResultsTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.calculateButton = new System.Windows.Forms.ToolStripButton();
            this.elementsTableView = new BaseLib.Forms.Table.TableView();
            this.resultsTableView = new BaseLib.Forms.Table.TableView();
            this.addButton = new System.Windows.Forms.ToolStripButton();
            this.removeButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel3 = new System.Windows.Forms.ToolStripLabel();
            this.chargeTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripLabel4 = new System.Windows.Forms.ToolStripLabel();
            this.nitrogenRuleComboBox = new System.Windows.Forms.ToolStripComboBox();
            this.toolStripLabel5 = new System.Windows.Forms.ToolStripLabel();
            this.massToleranceTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.toleranceComboBox = new System.Windows.Forms.ToolStripComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.toolStrip3.SuspendLayout();
            this.toolStrip2.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.elementsTableView);
            this.splitContainer1.Panel1.Controls.Add(this.toolStrip3);
            this.splitContainer1.Panel1.Controls.Add(this.toolStrip2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.resultsTableView);
            this.splitContainer1.Panel2.Controls.Add(this.toolStrip1);
            this.splitContainer1.Size = new System.Drawing.Size(792, 473);
            this.splitContainer1.SplitterDistance = 376;
            this.splitContainer1.TabIndex = 0;
            // 
            // toolStrip3
            // 
            this.toolStrip3.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addButton,
            this.removeButton,
            this.toolStripLabel5,
            this.massToleranceTextBox,
            this.toleranceComboBox});
            this.toolStrip3.Location = new System.Drawing.Point(0, 25);
            this.toolStrip3.Name = "toolStrip3";
            this.toolStrip3.Size = new System.Drawing.Size(376, 25);
            this.toolStrip3.TabIndex = 1;
            this.toolStrip3.Text = "toolStrip3";
            // 
            // toolStrip2
            // 
            this.toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel3,
            this.chargeTextBox,
            this.toolStripLabel4,
            this.nitrogenRuleComboBox});
            this.toolStrip2.Location = new System.Drawing.Point(0, 0);
            this.toolStrip2.Name = "toolStrip2";
            this.toolStrip2.Size = new System.Drawing.Size(376, 25);
            this.toolStrip2.TabIndex = 0;
            this.toolStrip2.Text = "toolStrip2";
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this.massTextBox,
            this.toolStripLabel2,
            this.maxResultsTextBox,
            this.calculateButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(412, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(34, 22);
            this.toolStripLabel1.Text = "Mass";
            // 
            // massTextBox
            // 
            this.massTextBox.Name = "massTextBox";
            this.massTextBox.Size = new System.Drawing.Size(100, 25);
            // 
            // toolStripLabel2
            // 
            this.toolStripLabel2.Name = "toolStripLabel2";
            this.toolStripLabel2.Size = new System.Drawing.Size(69, 22);
            this.toolStripLabel2.Text = "Max. results";
            // 
            // maxResultsTextBox
            // 
            this.maxResultsTextBox.Name = "maxResultsTextBox";
            this.maxResultsTextBox.Size = new System.Drawing.Size(40, 25);
            this.maxResultsTextBox.Text = "10";
            // 
            // calculateButton
            // 
            this.calculateButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.calculateButton.Image = ((System.Drawing.Image)(resources.GetObject("calculateButton.Image")));
            this.calculateButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.calculateButton.Name = "calculateButton";
            this.calculateButton.Size = new System.Drawing.Size(23, 22);
            this.calculateButton.Text = "Calculate";
            this.calculateButton.Click += new System.EventHandler(this.CalculateButtonClick);
            // 
            // elementsTableView
            // 
            this.elementsTableView.ColumnFooterHeight = 0;
            this.elementsTableView.ColumnHeaderHeight = 40;
            this.elementsTableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.elementsTableView.HasHelp = true;
            this.elementsTableView.Location = new System.Drawing.Point(0, 50);
            this.elementsTableView.MultiSelect = true;
            this.elementsTableView.Name = "elementsTableView";
            this.elementsTableView.RowFooterWidth = 0;
            this.elementsTableView.RowHeaderWidth = 70;
            this.elementsTableView.Size = new System.Drawing.Size(376, 423);
            this.elementsTableView.Sortable = true;
            this.elementsTableView.TabIndex = 2;
            this.elementsTableView.TableModel = null;
            this.elementsTableView.VisibleX = 0;
            this.elementsTableView.VisibleY = 0;
            // 
            // resultsTableView
            // 
            this.resultsTableView.ColumnFooterHeight = 0;
            this.resultsTableView.ColumnHeaderHeight = 40;
            this.resultsTableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.resultsTableView.HasHelp = true;
            this.resultsTableView.Location = new System.Drawing.Point(0, 25);
            this.resultsTableView.MultiSelect = true;
            this.resultsTableView.Name = "resultsTableView";
            this.resultsTableView.RowFooterWidth = 0;
            this.resultsTableView.RowHeaderWidth = 70;
            this.resultsTableView.Size = new System.Drawing.Size(412, 448);
            this.resultsTableView.Sortable = true;
            this.resultsTableView.TabIndex = 1;
            this.resultsTableView.TableModel = null;
            this.resultsTableView.VisibleX = 0;
            this.resultsTableView.VisibleY = 0;
            // 
            // addButton
            // 
            this.addButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.addButton.Image = ((System.Drawing.Image)(resources.GetObject("addButton.Image")));
            this.addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(23, 22);
            this.addButton.Text = "Add";
            // 
            // removeButton
            // 
            this.removeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.removeButton.Image = ((System.Drawing.Image)(resources.GetObject("removeButton.Image")));
            this.removeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(23, 22);
            this.removeButton.Text = "Remove";
            // 
            // toolStripLabel3
            // 
            this.toolStripLabel3.Name = "toolStripLabel3";
            this.toolStripLabel3.Size = new System.Drawing.Size(45, 22);
            this.toolStripLabel3.Text = "Charge";
            // 
            // chargeTextBox
            // 
            this.chargeTextBox.Name = "chargeTextBox";
            this.chargeTextBox.Size = new System.Drawing.Size(25, 25);
            this.chargeTextBox.Text = "1";
            // 
            // toolStripLabel4
            // 
            this.toolStripLabel4.Name = "toolStripLabel4";
            this.toolStripLabel4.Size = new System.Drawing.Size(77, 22);
            this.toolStripLabel4.Text = "Nitrogen rule";
            // 
            // nitrogenRuleComboBox
            // 
            this.nitrogenRuleComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.nitrogenRuleComboBox.Items.AddRange(new object[] {
            "Do not use",
            "Odd electron ions",
            "Even electron ions"});
            this.nitrogenRuleComboBox.Name = "nitrogenRuleComboBox";
            this.nitrogenRuleComboBox.Size = new System.Drawing.Size(121, 25);
            // 
            // toolStripLabel5
            // 
            this.toolStripLabel5.Name = "toolStripLabel5";
            this.toolStripLabel5.Size = new System.Drawing.Size(86, 22);
            this.toolStripLabel5.Text = "Mass tolerance";
            // 
            // massToleranceTextBox
            // 
            this.massToleranceTextBox.Name = "massToleranceTextBox";
            this.massToleranceTextBox.Size = new System.Drawing.Size(50, 25);
            // 
            // toleranceComboBox
            // 
            this.toleranceComboBox.Name = "toleranceComboBox";
            this.toleranceComboBox.Size = new System.Drawing.Size(121, 25);
            // 
            // ElementalCompositionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "ElementalCompositionControl";
            this.Size = new System.Drawing.Size(792, 473);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.toolStrip3.ResumeLayout(false);
            this.toolStrip3.PerformLayout();
            this.toolStrip2.ResumeLayout(false);
            this.toolStrip2.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
