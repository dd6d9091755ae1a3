/*
 * Holds a list of strings edited as the lines of a multi-line text box. Every text change is
 * parsed by SplitLines and committed to Value, and a value written to the box is joined with "\n".
 */
using System;
using System.Windows;

namespace BaseLib.Param
{
    /// <summary>
    /// A list of strings, edited one per line; blank lines are dropped.
    /// </summary>
    [Serializable]
    public class MultiStringParam : ValueParam<string[]>
    {
        public MultiStringParam(string name)
            : this(name, new string[0])
        {
        }

        public MultiStringParam(string name, string[] value)
            : base(name, value)
        {
        }

        public override string StringValue
        {
            get { return string.Join("\n", Value); }
            set { Value = SplitLines(value); }
        }

        internal static string[] SplitLines(string s)
        {
            // Splitting on both '\r' and '\n' with empty entries removed keeps "\r\n" line ends
            // from producing empty lines.
            var lines = s.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new System.Collections.Generic.List<string>();
            foreach (string line in lines)
            {
                // Whitespace-only lines are dropped and kept lines are trimmed, e.g. " a \r\n\r\n
                // \nb" gives ["a", "b"].
                if (line.Trim().Length > 0)
                {
                    result.Add(line.Trim());
                }
            }
            return result.ToArray();
        }

        public override void Clear()
        {
            Value = new string[0];
        }

        public override float Height
        {
            get { return 100; }
        }

        protected override UIElement Control
        {
            get
            {
                // Each keystroke reads the whole text back through SplitLines.
                var tb = ParamUi.TextBox(StringValue, () => SetValueFromControl());
                tb.AcceptsReturn = true;
                tb.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                Bind(() => SplitLines(tb.Text), v => tb.Text = string.Join("\n", v));
                return tb;
            }
        }
    }
}
