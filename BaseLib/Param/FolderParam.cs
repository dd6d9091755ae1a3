/*
 * The text is stored as is. The button opens a Windows Forms folder browser, and its choice is
 * written into the text box.
 */
using System;
using System.Windows;

namespace BaseLib.Param
{
    /// <summary>
    /// A folder, chosen with a folder dialog or typed in.
    /// </summary>
    [Serializable]
    public class FolderParam : ValueParam<string>
    {
        public FolderParam(string name)
            : this(name, "")
        {
        }

        public FolderParam(string name, string value)
            : base(name, value)
        {
        }

        public override string StringValue
        {
            get { return Value; }
            set { Value = value; }
        }

        public override void Clear()
        {
            Value = "";
        }

        protected override UIElement Control
        {
            get
            {
                var tb = ParamUi.TextBox(Value, () => SetValueFromControl());
                // Writes from Value replace the text, and reads return the text unchanged, so any
                // text counts as a folder.
                Bind(() => tb.Text, v => tb.Text = v);
                return ParamUi.WithButton(tb, () =>
                {
                    // The browser starts at the path currently typed.
                    var fbd = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = tb.Text };
                    // Cancelling leaves the text, and so the value, as it was.
                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        tb.Text = fbd.SelectedPath;
                    }
                });
            }
        }
    }
}
