/*
 * Builds a two-column dialog of label and editor rows for plot appearance settings, each row
 * filled from a constructor argument. Helper methods create one editor per kind of value (a
 * grid-type list, a colour button, a bounded number box or a check box) and append it with its
 * label to the table panel in call order, which fixes the row order. After the dialog closes, the
 * caller checks Ok and reads the read-only properties, which query the editors directly and
 * convert back to the argument types.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BaseLib.Forms.Scatter
{
    /// <summary>
    /// Dialog editing the look of a plot (grid, zero lines, colours, ticks, fonts). The values are
    /// read back from the properties after ShowDialog when Ok is true.
    /// </summary>
    public class PlanePropertiesForm : Form
    {
        /// <summary>
        /// With two columns, each AddRow call fills one row, label then editor; AutoScroll lets the
        /// tall list scroll when the window is smaller than its content.
        /// </summary>
        private readonly TableLayoutPanel panel = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoScroll = true };
        /// <summary>
        /// The editors are kept so the result properties can read the user's choices after the
        /// dialog closes.
        /// </summary>
        private readonly ComboBox horizontalGrid;
        private readonly ComboBox verticalGrid;
        private readonly Button horizontalGridColor;
        private readonly Button verticalGridColor;
        private readonly NumericUpDown horizontalGridWidth;
        private readonly NumericUpDown verticalGridWidth;
        private readonly CheckBox horizontalZeroVisible;
        private readonly CheckBox verticalZeroVisible;
        private readonly Button horizontalZeroColor;
        private readonly Button verticalZeroColor;
        private readonly NumericUpDown horizontalZeroWidth;
        private readonly NumericUpDown verticalZeroWidth;
        private readonly Button fillColor;
        private readonly Button backgroundColor;
        private readonly Button lineColor;
        private readonly NumericUpDown lineWidth;
        private readonly CheckBox topAxesVisible;
        private readonly CheckBox rightAxesVisible;
        private readonly NumericUpDown majorTickLength;
        private readonly NumericUpDown majorTickLineWidth;
        private readonly NumericUpDown minorTickLength;
        private readonly NumericUpDown minorTickLineWidth;
        private readonly NumericUpDown numbersFontSize;
        private readonly CheckBox numbersFontBold;
        private readonly NumericUpDown titleFontSize;
        private readonly CheckBox titleFontBold;

        /// <summary>
        /// The arguments come in a different order than the rows are added; each goes to the helper
        /// that creates its editor.
        /// </summary>
        public PlanePropertiesForm(Color horizontalGridColor, Color verticalGridColor, GridType horizontalGrid,
            GridType verticalGrid, int horizontalGridWidth, int verticalGridWidth, Color fillColor,
            Color backgroundColor, Color lineColor, int majorTickLength, float majorTickLineWidth,
            int minorTickLength, float minorTickLineWidth, bool topAxesVisible, bool rightAxesVisible,
            float lineWidth, int numbersFontSize, bool numbersFontBold, int titleFontSize, bool titleFontBold,
            Color horizontalZeroColor, Color verticalZeroColor, int horizontalZeroWidth, int verticalZeroWidth,
            bool horizontalZeroVisible, bool verticalZeroVisible)
        {
            Text = "Properties";
            Size = new Size(380, 720);
            StartPosition = FormStartPosition.CenterParent;
            this.horizontalGrid = AddGrid("Horizontal grid", horizontalGrid);
            this.horizontalGridColor = AddColor("Horizontal grid color", horizontalGridColor);
            this.horizontalGridWidth = AddNumber("Horizontal grid width", horizontalGridWidth, 0);
            this.verticalGrid = AddGrid("Vertical grid", verticalGrid);
            this.verticalGridColor = AddColor("Vertical grid color", verticalGridColor);
            this.verticalGridWidth = AddNumber("Vertical grid width", verticalGridWidth, 0);
            this.horizontalZeroVisible = AddCheck("Horizontal zero line", horizontalZeroVisible);
            this.horizontalZeroColor = AddColor("Horizontal zero color", horizontalZeroColor);
            this.horizontalZeroWidth = AddNumber("Horizontal zero width", horizontalZeroWidth, 0);
            this.verticalZeroVisible = AddCheck("Vertical zero line", verticalZeroVisible);
            this.verticalZeroColor = AddColor("Vertical zero color", verticalZeroColor);
            this.verticalZeroWidth = AddNumber("Vertical zero width", verticalZeroWidth, 0);
            this.fillColor = AddColor("Fill color", fillColor);
            this.backgroundColor = AddColor("Background color", backgroundColor);
            this.lineColor = AddColor("Line color", lineColor);
            // Float widths become decimals shown with one decimal place; values outside 0 to 100
            // are clamped in AddNumber.
            this.lineWidth = AddNumber("Line width", (decimal)lineWidth, 1);
            this.topAxesVisible = AddCheck("Top axis visible", topAxesVisible);
            this.rightAxesVisible = AddCheck("Right axis visible", rightAxesVisible);
            this.majorTickLength = AddNumber("Major tick length", majorTickLength, 0);
            this.majorTickLineWidth = AddNumber("Major tick line width", (decimal)majorTickLineWidth, 1);
            this.minorTickLength = AddNumber("Minor tick length", minorTickLength, 0);
            this.minorTickLineWidth = AddNumber("Minor tick line width", (decimal)minorTickLineWidth, 1);
            this.numbersFontSize = AddNumber("Numbers font size", numbersFontSize, 0);
            this.numbersFontBold = AddCheck("Numbers font bold", numbersFontBold);
            this.titleFontSize = AddNumber("Title font size", titleFontSize, 0);
            this.titleFontBold = AddCheck("Title font bold", titleFontBold);
            // Each button carries a DialogResult, so clicking it closes the modal dialog with that
            // result, which Ok reads; AcceptButton and CancelButton also map Enter and Escape to
            // them.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            panel.Controls.Add(ok);
            panel.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(panel);
        }

        /// <summary>
        /// True only after OK or Enter; Cancel, Escape or closing through the window frame give
        /// false.
        /// </summary>
        public bool Ok => DialogResult == DialogResult.OK;
        /// <summary>
        /// The list index is cast straight to GridType, which works because the item order matches
        /// the enum values 0, 1 and 2.
        /// </summary>
        public GridType HorizontalGrid => (GridType)horizontalGrid.SelectedIndex;
        public GridType VerticalGrid => (GridType)verticalGrid.SelectedIndex;
        /// <summary>
        /// Colour results are the buttons' back colours, which hold the initial value and are
        /// replaced by the colour dialog.
        /// </summary>
        public Color HorizontalGridColor => horizontalGridColor.BackColor;
        public Color VerticalGridColor => verticalGridColor.BackColor;
        /// <summary>
        /// The int cast drops any fraction of the box value.
        /// </summary>
        public int HorizontalGridWidth => (int)horizontalGridWidth.Value;
        public int VerticalGridWidth => (int)verticalGridWidth.Value;
        public bool HorizontalZeroVisible => horizontalZeroVisible.Checked;
        public bool VerticalZeroVisible => verticalZeroVisible.Checked;
        public Color HorizontalZeroColor => horizontalZeroColor.BackColor;
        public Color VerticalZeroColor => verticalZeroColor.BackColor;
        public int HorizontalZeroWidth => (int)horizontalZeroWidth.Value;
        public int VerticalZeroWidth => (int)verticalZeroWidth.Value;
        public Color FillColor => fillColor.BackColor;
        public Color BackgroundColor => backgroundColor.BackColor;
        public Color LineColor => lineColor.BackColor;
        /// <summary>
        /// Float results come from one-decimal boxes that step by 0.5, so 1.5 reads back as 1.5f.
        /// </summary>
        public float LineWidth => (float)lineWidth.Value;
        public bool TopAxesVisible => topAxesVisible.Checked;
        public bool RightAxesVisible => rightAxesVisible.Checked;
        public int MajorTickLength => (int)majorTickLength.Value;
        public float MajorTickLineWidth => (float)majorTickLineWidth.Value;
        public int MinorTickLength => (int)minorTickLength.Value;
        public float MinorTickLineWidth => (float)minorTickLineWidth.Value;
        public int NumbersFontSize => (int)numbersFontSize.Value;
        public bool NumbersFontBold => numbersFontBold.Checked;
        public int TitleFontSize => (int)titleFontSize.Value;
        public bool TitleFontBold => titleFontBold.Checked;

        /// <summary>
        /// Adds the label, then the editor; in the two-column panel these land in the left and
        /// right cells of the next row, so every row needs exactly two controls.
        /// </summary>
        private void AddRow(string label, Control c)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(c);
        }

        private ComboBox AddGrid(string label, GridType value)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            c.Items.AddRange(new object[] { "None", "Major ticks", "Major and minor ticks" });
            // The enum value is used as the item index, so it must be 0, 1 or 2; any other value
            // makes setting SelectedIndex throw.
            c.SelectedIndex = (int)value;
            AddRow(label, c);
            return c;
        }

        private Button AddColor(string label, Color value)
        {
            // The colour is stored as the button's back colour; a click opens a colour dialog
            // starting from it and replaces it only when the user confirms.
            Button b = new Button { BackColor = value, Width = 60 };
            b.Click += (s, e) =>
            {
                using (ColorDialog d = new ColorDialog { Color = b.BackColor })
                {
                    // Passing the form as owner keeps the colour dialog above this dialog.
                    if (d.ShowDialog(this) == DialogResult.OK)
                    {
                        b.BackColor = d.Color;
                    }
                }
            };
            AddRow(label, b);
            return b;
        }

        private NumericUpDown AddNumber(string label, decimal value, int decimals)
        {
            // decimals selects the kind of number: 0 gives whole steps of 1, while 1 gives one
            // decimal place and steps of 0.5; every box has the range 0 to 100.
            NumericUpDown n = new NumericUpDown
            {
                DecimalPlaces = decimals, Increment = decimals > 0 ? 0.5m : 1, Minimum = 0, Maximum = 100, Width = 60
            };
            // Clamped first because NumericUpDown throws when Value is set outside Minimum to
            // Maximum; for example, 150 becomes 100 and -3 becomes 0.
            n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, value));
            AddRow(label, n);
            return n;
        }

        private CheckBox AddCheck(string label, bool value)
        {
            // The check box has no text of its own; the row label names it.
            CheckBox c = new CheckBox { Checked = value };
            AddRow(label, c);
            return c;
        }
    }
}
