/*
 * Offers the given texts in a drop-down and preselects the first one. OK stores the chosen text in
 * SelectedText and is refused while nothing is selected, which is the case for an empty choices
 * array. Label writes straight into the caption control, so it can be set after construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Query
{
    /// <summary>
    /// Asks to pick one of the given texts; Label is the caption beside the choice.
    /// </summary>
    public class SingleChoiceQueryWindow : QueryWindow
    {
        private readonly ComboBox comboBox;
        private readonly Label label;

        /// <summary>
        /// An empty array gives SelectedIndex -1, so the box starts with no selection.
        /// </summary>
        public SingleChoiceQueryWindow(string[] choices)
            : this(new ComboBox { ItemsSource = choices, SelectedIndex = choices.Length > 0 ? 0 : -1, MinWidth = 150 }, new Label())
        {
        }

        private SingleChoiceQueryWindow(ComboBox comboBox, Label label) : base("Select", Row(label, comboBox))
        {
            this.comboBox = comboBox;
            this.label = label;
        }

        private static UIElement Row(Label label, ComboBox comboBox)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(label);
            row.Children.Add(comboBox);
            return row;
        }

        public string Label
        {
            get { return (string)label.Content; }
            set { label.Content = value; }
        }

        public string SelectedText { get; private set; }

        protected override bool Accept()
        {
            // The items come from a string array, so the cast yields that text, or null when
            // nothing is selected.
            SelectedText = (string)comboBox.SelectedItem;
            return SelectedText != null;
        }
    }
}
