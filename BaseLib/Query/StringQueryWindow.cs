/*
 * Asks for a line of text and accepts anything, including empty text. Value starts as the initial
 * text, with null turned into "", and the box takes focus once the window has loaded.
 */
using System.Windows.Controls;

namespace BaseLib.Query
{
    public class StringQueryWindow : QueryWindow
    {
        private readonly TextBox textBox;

        public StringQueryWindow(string value) : this(new TextBox { Text = value ?? "", Width = 300 })
        {
        }

        private StringQueryWindow(TextBox textBox) : base("Enter text", textBox)
        {
            this.textBox = textBox;
            Value = textBox.Text;
            Loaded += (s, e) => textBox.Focus();
        }

        public string Value { get; private set; }

        protected override bool Accept()
        {
            Value = textBox.Text;
            return true;
        }
    }
}
