/*
 * Builds a dialog for editing the marker colour, shape, size and visibility of each fragmentation
 * type, and writes the edited values back when OK is pressed. Each type gets an "identified" row
 * and an "unidentified" row of editors, plus a combined row, and three total rows at the end cover
 * every type. Each combined or total control is a key in a dependency dictionary that lists the
 * per-row controls it drives. Changing such a control pushes its value down to those controls,
 * then the Check methods recompute every key from its dependents: a shared value if they agree, or
 * a neutral value if they differ. The constructor must run Init before InitValues, because Init
 * creates the control arrays that InitValues fills.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLib.Symbol;
using MsLib.Fragment;

namespace ObdaLio.Viewer.Forms {
    public class MsmsForm : Form {
        /// <summary>
        /// Inner grid holding the header row, the editor rows and the total rows. It sits in row 0
        /// of the outer layout built in Init.
        /// </summary>
        private TableLayoutPanel tableLayoutPanel;

        /// <summary>
        /// Per-row editors indexed by position in the fragmentation list. The "u" arrays hold the
        /// unidentified row and the "i" arrays the identified row, so index k in every array
        /// belongs to entry k of fragType.
        /// </summary>
        private Button[] buttonsu;
        private Button[] buttonsi;
        private ComboBox[] comboBoxesu;
        private ComboBox[] comboBoxesi;
        private NumericUpDown[] upDownsu;
        private NumericUpDown[] upDownsi;
        private CheckBox[] checkBoxesu;
        private CheckBox[] checkBoxesi;

        /// <summary>
        /// Each key is a combined or total control; its list holds the per-row controls it sets and
        /// summarises. Keys never appear in another key's list, because only the per-row arrays are
        /// added, so pushing a value down never cascades to another key.
        /// </summary>
        private readonly Dictionary<Button, List<Button>> buttonDep = new Dictionary<Button, List<Button>>();
        private readonly Dictionary<ComboBox, List<ComboBox>> comboBoxDep = new Dictionary<ComboBox, List<ComboBox>>();
        private readonly Dictionary<NumericUpDown, List<NumericUpDown>> upDownDep = new Dictionary<NumericUpDown, List<NumericUpDown>>();
        private readonly Dictionary<CheckBox, List<CheckBox>> checkBoxDep = new Dictionary<CheckBox, List<CheckBox>>();

        /// <summary>
        /// Kept so the OK handler can write back to the same entries the dialog was built from.
        /// </summary>
        private readonly FragmentationType[] fragType;
        private CheckBox allCheckBox;

        /// <summary>
        /// Init must come first: it allocates the arrays and builds the controls that InitValues
        /// indexes into.
        /// </summary>
        public MsmsForm(FragmentationType[] fragType) {
            this.fragType = fragType;
            Init(fragType);
            InitValues(fragType);
        }

        /// <summary>
        /// Loads the current settings into the per-row controls, then derives every combined and
        /// total control from them.
        /// </summary>
        private void InitValues(IList<FragmentationType> fragTypes) {
            for (int i = 0; i < fragTypes.Count; i ++) {
                FragmentationType ft = fragTypes[i];
                buttonsu[i].BackColor = ft.SymbolColorUnidentified;
                buttonsi[i].BackColor = ft.SymbolColorIdentified;
                // The combo items come from SymbolType.allNames, and Apply maps the index back
                // through SymbolType.allSymbols. A symbol's Index is therefore taken as its
                // position in both arrays.
                comboBoxesu[i].SelectedIndex = ft.SymbolTypeUnidentified.Index;
                comboBoxesi[i].SelectedIndex = ft.SymbolTypeIdentified.Index;
                // A NumericUpDown throws when Value falls outside Minimum..Maximum, and
                // CreateSizeUpDown leaves those at their defaults, so stored sizes must fit that
                // range.
                upDownsu[i].Value = ft.SymbolSizeUnidentified;
                upDownsi[i].Value = ft.SymbolSizeIdentified;
                checkBoxesu[i].Checked = ft.SymbolVisibleUnidentified;
                checkBoxesi[i].Checked = ft.SymbolVisibleIdentified;
            }
            // Setting BackColor and setting SelectedIndex in code raise none of the handlers used
            // here, so buttons and combos need these explicit passes. The size and visibility
            // passes make the result complete no matter which events fired above.
            CheckButtons();
            CheckComboBoxes();
            CheckUpDown();
            CheckCheckBoxes();
        }

        /// <summary>
        /// Builds the two nested layouts, the OK/Cancel strip and one editor block per
        /// fragmentation type. ftype.Count sets the number of blocks and the size of every control
        /// array.
        /// </summary>
        private void Init(IList<FragmentationType> ftype) {
            int n = ftype.Count;

            TableLayoutPanel tableLayoutPanel1 = new TableLayoutPanel();
            Panel panel1 = new Panel();
            Button cancelButton = new Button();
            Button okButton = new Button();
            tableLayoutPanel = new TableLayoutPanel();
            // Layout is suspended while dozens of controls are added and resumed in one pass at
            // the end of Init.
            tableLayoutPanel.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.SuspendLayout();
            panel1.SuspendLayout();
            // Outer layout has one column. Row 0 takes all remaining height for the editor grid,
            // and row 1 is a fixed 40-pixel strip for the buttons.
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(tableLayoutPanel, 0, 0);
            tableLayoutPanel1.Controls.Add(panel1, 0, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tableLayoutPanel1.Size = new System.Drawing.Size(494, 224);
            tableLayoutPanel1.TabIndex = 1;
            // 
            // panel1
            // 
            panel1.Controls.Add(okButton);
            panel1.Controls.Add(cancelButton);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new System.Drawing.Point(3, 187);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(488, 34);
            panel1.TabIndex = 1;
            // 
            // cancelButton
            // 
            cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            cancelButton.Location = new System.Drawing.Point(9, 7);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new System.Drawing.Size(75, 23);
            cancelButton.TabIndex = 0;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            okButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            okButton.Location = new System.Drawing.Point(404, 7);
            okButton.Name = "okButton";
            okButton.Size = new System.Drawing.Size(75, 23);
            okButton.TabIndex = 1;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            // Only OK has a click handler. Cancel closes through the form's CancelButton wiring,
            // so nothing is written back.
            okButton.Click += new System.EventHandler(OkButtonClick);
            // 
            // tableLayoutPanel
            // 
            Add(CreateNameLabel("Color"), 1, 0);
            Add(CreateNameLabel("Shape"), 2, 0);
            Add(CreateNameLabel("Size"), 3, 0);
            Add(CreateNameLabel("Visible"), 4, 0);

            // Column 0 is a fixed 120 pixels for labels and column 4 a fixed 60 pixels for the
            // check boxes. The three 20 percent columns share the rest equally.
            tableLayoutPanel.ColumnCount = 5;
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Location = new System.Drawing.Point(3, 3);
            tableLayoutPanel.Name = "tableLayoutPanel";
            // One header row, three rows per type and three total rows. For n = 2 that is 1 + 6 +
            // 3 = 10 rows, numbered 0 to 9.
            tableLayoutPanel.RowCount = 3* n + 4;
            // Every row gets the same percentage, so all rows share the grid's height with equal
            // weight.
            for (int i = 0; i < 3 * n + 4; i++)
                tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, (float)(100.0 / (n + 2))));
            buttonsu = new Button[n];
            buttonsi = new Button[n];
            comboBoxesu = new ComboBox[n];
            comboBoxesi = new ComboBox[n];
            upDownsu = new NumericUpDown[n];
            upDownsi = new NumericUpDown[n];
            checkBoxesu = new CheckBox[n];
            checkBoxesi = new CheckBox[n];
            for (int i = 0; i < n; i++)
                AddRow(i, ftype[i]);
            // Passing n places the total rows at 3n+1 to 3n+3, directly after the last type's
            // block.
            AddTotalRow(n);
            tableLayoutPanel.Size = new System.Drawing.Size(488, 178);
            tableLayoutPanel.TabIndex = 0;

            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(494, 500);
            Controls.Add(tableLayoutPanel1);
            Name = "MsmsForm";
            Text = "MsmsForm";
            tableLayoutPanel1.ResumeLayout(false);
            panel1.ResumeLayout(false);
            tableLayoutPanel.ResumeLayout(false);
            ResumeLayout(false);
            // Enter triggers OK, which applies and closes; Escape is routed to Cancel.
            CancelButton = cancelButton;
            AcceptButton = okButton;


            
        }

        /// <summary>
        /// Writes the edits back before closing. Closing first would lose nothing, but the order
        /// keeps the write before any close handlers run.
        /// </summary>
        private void OkButtonClick(object sender, EventArgs e) {
            Apply(fragType);
            Close();
        }

        /// <summary>
        /// Copies each row's control values into the properties of the fragmentation entry at the
        /// same index. Combined and total controls are never read, because their effect is already
        /// in the per-row controls.
        /// </summary>
        private void Apply(IList<FragmentationType> type) {
            for (int i = 0; i < type.Count; i++) {
                FragmentationType ft = type[i];
                ft.SymbolColorUnidentified = buttonsu[i].BackColor;
                ft.SymbolColorIdentified = buttonsi[i].BackColor;
                // A SelectedIndex of -1 means nothing is selected. In that case the entry keeps
                // its current symbol type instead of indexing allSymbols with -1.
                if (comboBoxesu[i].SelectedIndex >= 0)
                    ft.SymbolTypeUnidentified = SymbolType.allSymbols[comboBoxesu[i].SelectedIndex];
                if (comboBoxesi[i].SelectedIndex >= 0)
                    ft.SymbolTypeIdentified = SymbolType.allSymbols[comboBoxesi[i].SelectedIndex];
                // Value is a decimal; with the default zero decimal places the cast to int loses
                // nothing.
                ft.SymbolSizeUnidentified = (int)upDownsu[i].Value;
                ft.SymbolSizeIdentified = (int)upDownsi[i].Value;
                ft.SymbolVisibleUnidentified = checkBoxesu[i].Checked;
                ft.SymbolVisibleIdentified = checkBoxesi[i].Checked;
            }
        }

        /// <summary>
        /// Wraps a control in a panel docked into cell (column i, row j), so each cell holds
        /// exactly one panel. The fixed location and size are replaced once docking lays the panel
        /// out.
        /// </summary>
        private void Add(Control c, int i, int j) {
            Panel p = new Panel();
            p.SuspendLayout();
            p.Controls.Add(c);
            p.Dock = System.Windows.Forms.DockStyle.Fill;
            p.Location = new System.Drawing.Point(391, 3);
            p.Name = "p";
            p.Size = new System.Drawing.Size(94, 23);
            p.TabIndex = 4;
            tableLayoutPanel.Controls.Add(p, i,j);
            p.ResumeLayout(false);
            p.PerformLayout();
        }

        /// <summary>
        /// Fills the three rows of entry i: identified at 3i+1, unidentified at 3i+2, and a
        /// combined row at 3i+3. For i = 1 these are rows 4, 5 and 6.
        /// </summary>
        private void AddRow(int i, FragmentationType ftype) {
            Label labelIdentified = CreateNameLabel(ftype.Name + " identified");
            Add(labelIdentified, 0, 3*i+1);

            buttonsi[i] = CreateColorButton();
            Add(buttonsi[i], 1, 3 * i + 1);

            comboBoxesi[i] = CreateShapeComboBox();
            Add(comboBoxesi[i], 2, 3 * i + 1);

            upDownsi[i] = CreateSizeUpDown();
            Add(upDownsi[i], 3, 3 * i + 1);

            checkBoxesi[i] = CreateVisibleCheckBox();
            Add(checkBoxesi[i], 4, 3 * i + 1);

            Label labelUnidentified = CreateNameLabel(ftype.Name + " unidentified");
            Add(labelUnidentified, 0, 3*i + 2);

            buttonsu[i] = CreateColorButton();
            Add(buttonsu[i], 1, 3 * i + 2);

            comboBoxesu[i] = CreateShapeComboBox();
            Add(comboBoxesu[i], 2, 3 * i + 2);

            upDownsu[i] = CreateSizeUpDown();
            Add(upDownsu[i], 3, 3 * i + 2);

            checkBoxesu[i] = CreateVisibleCheckBox();
            Add(checkBoxesu[i], 4, 3 * i + 2);

            Label labelTotal = CreateNameLabel(ftype.Name);
            Add(labelTotal, 0, 3*i + 3);

            Button buttonAll = CreateColorButton();
            Add(buttonAll, 1, 3 * i + 3);
            // The combined row's controls drive only this entry's two per-row controls, identified
            // first, then unidentified.
            buttonDep.Add(buttonAll, new List<Button>());
            buttonDep[buttonAll].Add(buttonsi[i]);
            buttonDep[buttonAll].Add(buttonsu[i]);

            ComboBox comboBoxAll = CreateShapeComboBox();
            Add(comboBoxAll, 2, 3 * i + 3);
            comboBoxDep.Add(comboBoxAll, new List<ComboBox>());
            comboBoxDep[comboBoxAll].Add(comboBoxesi[i]);
            comboBoxDep[comboBoxAll].Add(comboBoxesu[i]);

            NumericUpDown updownAll = CreateSizeUpDown();
            Add(updownAll, 3, 3 * i + 3);
            upDownDep.Add(updownAll, new List<NumericUpDown>());
            upDownDep[updownAll].Add(upDownsi[i]);
            upDownDep[updownAll].Add(upDownsu[i]);

            CheckBox all = CreateVisibleCheckBox();
            Add(all, 4, 3 * i + 3);
            checkBoxDep.Add(all, new List<CheckBox>());
            checkBoxDep[all].Add(checkBoxesi[i]);
            checkBoxDep[all].Add(checkBoxesu[i]);
        }

        /// <summary>
        /// Adds the three total rows below the last type block, where i is the number of types.
        /// Identified totals drive every identified control and unidentified totals every
        /// unidentified control. The "All" row drives both sets.
        /// </summary>
        private void AddTotalRow(int i) {
            Label labelIdentified = CreateNameLabel("All identified");
            Add(labelIdentified, 0, 3*i+1);

            Button buttonC = CreateColorButton();
            Add(buttonC, 1, 3 * i + 1);
            buttonDep.Add(buttonC, new List<Button>());
            // AddRange copies the array's current elements, so AddRow must already have filled
            // every slot. Init keeps this by calling AddTotalRow after the AddRow loop.
            buttonDep[buttonC].AddRange(buttonsi);

            ComboBox comboBox = CreateShapeComboBox();
            Add(comboBox, 2, 3 * i + 1);
            comboBoxDep.Add(comboBox, new List<ComboBox>());
            comboBoxDep[comboBox].AddRange(comboBoxesi);

            NumericUpDown updown = CreateSizeUpDown();
            Add(updown, 3, 3 * i + 1);
            upDownDep.Add(updown, new List<NumericUpDown>());
            upDownDep[updown].AddRange(upDownsi);

            CheckBox check = CreateVisibleCheckBox();
            Add(check, 4, 3 * i + 1);
            checkBoxDep.Add(check, new List<CheckBox>());
            checkBoxDep[check].AddRange(checkBoxesi);

            Label labelUnidentified = CreateNameLabel("All unidentified");
            Add(labelUnidentified, 0, 3*i+2);

            Button buttonCU = CreateColorButton();
            Add(buttonCU, 1, 3 * i + 2);
            buttonDep.Add(buttonCU, new List<Button>());
            buttonDep[buttonCU].AddRange(buttonsu);

            ComboBox comboBoxu = CreateShapeComboBox();
            Add(comboBoxu, 2, 3 * i + 2);
            comboBoxDep.Add(comboBoxu, new List<ComboBox>());
            comboBoxDep[comboBoxu].AddRange(comboBoxesu);

            NumericUpDown updownu = CreateSizeUpDown();
            Add(updownu, 3, 3 * i + 2);
            upDownDep.Add(updownu, new List<NumericUpDown>());
            upDownDep[updownu].AddRange(upDownsu);

            CheckBox checkbox = CreateVisibleCheckBox();
            Add(checkbox, 4, 3 * i + 2);
            checkBoxDep.Add(checkbox, new List<CheckBox>());
            checkBoxDep[checkbox].AddRange(checkBoxesu);

            Label labelTotal = CreateNameLabel("All");
            Add(labelTotal, 0, 3*i + 3);

            Button buttonAll = CreateColorButton();
            Add(buttonAll, 1, 3 * i + 3);
            buttonDep.Add(buttonAll, new List<Button>());
            buttonDep[buttonAll].AddRange(buttonsi);
            buttonDep[buttonAll].AddRange(buttonsu);

            ComboBox comboBoxAll = CreateShapeComboBox();
            // Placing the control before or after filling its list makes no difference here. The
            // list is read only when an event fires or a Check method runs.
            comboBoxDep.Add(comboBoxAll, new List<ComboBox>());
            comboBoxDep[comboBoxAll].AddRange(comboBoxesu);
            comboBoxDep[comboBoxAll].AddRange(comboBoxesi);
            Add(comboBoxAll, 2, 3 * i + 3);

            NumericUpDown updownAll = CreateSizeUpDown();
            upDownDep.Add(updownAll, new List<NumericUpDown>());
            upDownDep[updownAll].AddRange(upDownsu);
            upDownDep[updownAll].AddRange(upDownsi);
            Add(updownAll, 3, 3 * i + 3);

            allCheckBox = CreateVisibleCheckBox();
            Add(allCheckBox, 4, 3 * i + 3);
            checkBoxDep.Add(allCheckBox, new List<CheckBox>());
            checkBoxDep[allCheckBox].AddRange(checkBoxesu);
            checkBoxDep[allCheckBox].AddRange(checkBoxesi);
        }

        /// <summary>
        /// Creates a size editor with default range limits. BeginInit and EndInit bracket the setup
        /// as ISupportInitialize requires.
        /// </summary>
        private NumericUpDown CreateSizeUpDown() {
            NumericUpDown n = new NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)(n)).BeginInit();
            n.Dock = System.Windows.Forms.DockStyle.Fill;
            n.Location = new System.Drawing.Point(0, 0);
            n.Name = "numericUpDown1";
            n.Size = new System.Drawing.Size(91, 20);
            n.TabIndex = 0;
            n.ValueChanged += new EventHandler(NumericUpDown1ValueChanged);
            ((System.ComponentModel.ISupportInitialize)(n)).EndInit();
            return n;
        }

        /// <summary>
        /// True while code, not the user, is changing a size editor. The ValueChanged handler then
        /// returns at once.
        /// </summary>
        private bool nIgnore = false;
        /// <summary>
        /// Pushes a key editor's value to its dependents, then recomputes every key. For a per-row
        /// editor nothing is pushed; only the recompute runs.
        /// </summary>
        private void NumericUpDown1ValueChanged(object sender, EventArgs e) {
            if (nIgnore)
                return;
            NumericUpDown key = (NumericUpDown)sender;
            if (upDownDep.ContainsKey(key)) {
                foreach (NumericUpDown b in upDownDep[key]) {
                    // Without the flag, each dependent assignment would re-enter this handler and
                    // run CheckUpDown once per dependent.
                    nIgnore = true;
                    b.Value = key.Value;
                    nIgnore = false;
                }
            }
            CheckUpDown();
        }

        /// <summary>
        /// Sets each key editor to the value its dependents share. The flag stops the assignment
        /// from being treated as a user edit and pushed back down. Without it, a mixed group shown
        /// as 0 would overwrite every dependent with 0.
        /// </summary>
        private void CheckUpDown() {
            foreach (var kv in upDownDep) {
                int v = GetCommonValue(kv.Value);
                // -1 marks a mixed or empty group, shown as 0. No editor with the default minimum
                // of 0 can hold -1, so the marker cannot clash with a real value.
                if (v == -1) {
                    nIgnore = true;
                    kv.Key.Value = 0;
                    nIgnore = false;
                } else {
                    nIgnore = true;
                    kv.Key.Value = v;
                    nIgnore = false;
                }
            }
        }

        /// <summary>
        /// Returns the shared value as an int, or -1 if the list is empty or any value differs from
        /// the first. For example, sizes 5, 5, 7 give -1 and sizes 5, 5 give 5.
        /// </summary>
        private static int GetCommonValue(IList<NumericUpDown> x) {
            if (x.Count == 0)
                return -1;
            if (x.Count == 1)
                return (int)x[0].Value;
            bool allEqual = true;
            for (int i = 1; i < x.Count; i++)
                if (x[0].Value != x[i].Value) {
                    allEqual = false;
                    break;
                }
            return allEqual ? (int)x[0].Value : -1;
        }

        private CheckBox CreateVisibleCheckBox() {
            CheckBox c = new CheckBox {
                AutoSize = true,
                Location = new System.Drawing.Point(6, 5),
                Name = "checkBox1",
                Size = new System.Drawing.Size(15, 14),
                TabIndex = 0,
                UseVisualStyleBackColor = true,
                ThreeState = false
            };
            // Handles both per-row and key check boxes; CbCheckedChanged tells them apart by
            // looking the sender up in checkBoxDep.
            c.CheckedChanged += new EventHandler(CbCheckedChanged);
            return c;
        }

        /// <summary>
        /// Same role as nIgnore, for check boxes.
        /// </summary>
        private bool cbIgnore = false;
        /// <summary>
        /// Copies the key's check state to its dependents, then refreshes every key from its
        /// dependents.
        /// </summary>
        private void CbCheckedChanged(object sender, EventArgs e) {
            if (cbIgnore)
                return;
            CheckBox key = (CheckBox)sender;
            if (checkBoxDep.ContainsKey(key)) {
                foreach (CheckBox b in checkBoxDep[key]) {
                    cbIgnore = true;
                    b.CheckState = key.CheckState;
                    cbIgnore = false;
                }
            }
            CheckCheckBoxes();
        }


        /// <summary>
        /// A mixed group sets its key to Indeterminate, which works in code even though ThreeState
        /// is false. The flag stops that Indeterminate from being pushed down to the dependents.
        /// </summary>
        private void CheckCheckBoxes() {
            foreach (var kv in checkBoxDep) {
                CheckState v = GetCommonCheckState(kv.Value);
                cbIgnore = true;
                kv.Key.CheckState = v;
                cbIgnore = false;
            }
        }

        /// <summary>
        /// Returns the shared check state, or Indeterminate if the list is empty or any state
        /// differs from the first.
        /// </summary>
        private static CheckState GetCommonCheckState(IList<CheckBox> value) {
            if (value.Count == 0)
                return CheckState.Indeterminate;
            if (value.Count == 1)
                return value[0].CheckState;
            bool allEqual = true;
            for (int i = 1; i < value.Count; i++)
                if (value[i].CheckState != value[0].CheckState) {
                    allEqual = false;
                    break;
                }
            return allEqual ? value[0].CheckState : CheckState.Indeterminate;
        }

        private ComboBox CreateShapeComboBox() {
            ComboBox c = new ComboBox {
                Dock = System.Windows.Forms.DockStyle.Fill,
                FormattingEnabled = true,
                Location = new System.Drawing.Point(0, 0),
                Name = "comboBox1",
                Size = new System.Drawing.Size(91, 21),
                TabIndex = 0
            };
            c.Items.AddRange(SymbolType.allNames);
            // SelectionChangeCommitted fires only for user selections, not for SelectedIndex set
            // in code. The combo handler therefore needs no ignore flag, and CheckComboBoxes
            // cannot re-trigger it.
            c.SelectionChangeCommitted += new EventHandler(CbSelectedIndexChanged);
            return c;
        }

        /// <summary>
        /// Copies the key's selection to its dependents, then refreshes all keys. Per-row combos
        /// are not keys, so for them only the refresh runs.
        /// </summary>
        private void CbSelectedIndexChanged(object sender, EventArgs e) {
            ComboBox key = (ComboBox)sender;
            if (comboBoxDep.ContainsKey(key)) {
                foreach (ComboBox b in comboBoxDep[key]) {
                    b.SelectedIndex = key.SelectedIndex;
                }
            }
            CheckComboBoxes();
        }

        private void CheckComboBoxes() {
            foreach (var kv in comboBoxDep) {
                int v = GetCommonIndex(kv.Value);
                if (v == -1) {
                    // A mixed group clears the key's selection. It stays blank until the user
                    // picks a shape for the whole group.
                    kv.Key.SelectedItem = null;
                } else {
                    kv.Key.SelectedIndex = v;
                }
            }
        }

        /// <summary>
        /// Returns the shared selected index, or -1 if the list is empty or any index differs from
        /// the first. An unselected combo also reports -1, so a group where none are selected shows
        /// blank.
        /// </summary>
        private static int GetCommonIndex(IList<ComboBox> x) {
            if (x.Count == 0)
                return -1;
            if (x.Count == 1)
                return x[0].SelectedIndex;
            bool allEqual = true;
            for (int i = 1; i < x.Count; i++)
                if (x[0].SelectedIndex != x[i].SelectedIndex) {
                    allEqual = false;
                    break;
                }
            return allEqual ? x[0].SelectedIndex : -1;
        }

        private static Label CreateNameLabel(String text) {
            Label n = new Label {
                AutoSize = true,
                Location = new System.Drawing.Point(4, 4),
                Name = "label1",
                Size = new System.Drawing.Size(25, 13),
                TabIndex = 0,
                Text = text
            };
            return n;
        }

        private Button CreateColorButton() {
            Button c = new Button {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Location = new System.Drawing.Point(0, 0),
                Name = "button1",
                Size = new System.Drawing.Size(91, 23),
                MaximumSize = new System.Drawing.Size(100000, 23),
                TabIndex = 0,
                UseVisualStyleBackColor = true
            };
            c.Click += new EventHandler(BClick);
            return c;
        }

        /// <summary>
        /// Opens a colour dialog; on cancel it disposes the dialog and changes nothing. On OK it
        /// colours the clicked button and, if it is a key, every dependent button, then refreshes
        /// all key buttons.
        /// </summary>
        private void BClick(object sender, EventArgs e) {
            ColorDialog colorDialog = new ColorDialog();
            if (colorDialog.ShowDialog() != DialogResult.OK) {
                colorDialog.Dispose();
                return;
            }
            Button key = (Button)sender;
            key.BackColor = colorDialog.Color;
            if (buttonDep.ContainsKey(key)) {
                foreach (Button b in buttonDep[key]) {
                    b.BackColor = colorDialog.Color;
                }
            }
            colorDialog.Dispose();
            CheckButtons();
        }

        /// <summary>
        /// Key buttons show the shared colour of their dependents, or the default control colour
        /// when those colours differ or the list is empty.
        /// </summary>
        private void CheckButtons() {
            foreach (var kv in buttonDep) {
                Button v = GetCommonColor(kv.Value);
                kv.Key.BackColor = v == null ? System.Drawing.SystemColors.Control : v.BackColor;
            }
        }

        /// <summary>
        /// Returns the first button when every BackColor matches it, otherwise null. Returning the
        /// button rather than its colour lets null stand for "mixed".
        /// </summary>
        private static Button GetCommonColor(IList<Button> value) {
            if (value.Count == 0)
                return null;
            if (value.Count == 1)
                return value[0];
            bool allEqual = true;
            for (int i = 1; i < value.Count; i++)
                if (value[i].BackColor != value[0].BackColor) {
                    allEqual = false;
                    break;
                }
            return allEqual ? value[0] : null;
        }
    }
}
