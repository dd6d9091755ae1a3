/*
 * Reads one integer from min to max inclusive. Value starts as the given number, so a cancelled
 * window reports it unchanged.
 */
using System.Windows.Controls;

namespace BaseLib.Query
{
    /// <summary>
    /// Asks for a whole number from min to max; OK is refused for anything else.
    /// </summary>
    public class IntQueryWindow : QueryWindow
    {
        private readonly TextBox textBox;
        private readonly int min;
        private readonly int max;

        public IntQueryWindow(int value, int min, int max) : this(new TextBox { Text = "" + value, Width = 120 }, min, max)
        {
            Value = value;
        }

        private IntQueryWindow(TextBox textBox, int min, int max) : base("Enter a number (" + min + " - " + max + ")", textBox)
        {
            this.textBox = textBox;
            this.min = min;
            this.max = max;
        }

        public int Value { get; private set; }

        protected override bool Accept()
        {
            int v;
            // With a range of 1 to 100, " 42 " is taken as 42 because the text is trimmed, while
            // "101" or "4.5" keep the window open.
            if (!ParseInt(textBox, min, max, out v))
            {
                return false;
            }
            Value = v;
            return true;
        }
    }
}
