using System;
using System.Windows;
using Microsoft.Win32;

namespace BaseLib.Param
{
    /// <summary>
    /// A file name, chosen with a file dialog or typed in.
    /// </summary>
    [Serializable]
    public class FileParam : ValueParam<string>
    {
        public FileParam(string name)
            : this(name, "")
        {
        }

        public FileParam(string name, string value)
            : base(name, value)
        {
        }

        /// <summary>
        /// The file type filter of the dialog.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Applied to a file name chosen in the dialog before it is shown.
        /// </summary>
        public Func<string, string> ProcessFileName { get; set; }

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
                Bind(() => tb.Text, v => tb.Text = v);
                return ParamUi.WithButton(tb, () =>
                {
                    var ofd = new OpenFileDialog { Filter = Filter };
                    if (ofd.ShowDialog() == true)
                    {
                        tb.Text = ProcessFileName != null ? ProcessFileName(ofd.FileName) : ofd.FileName;
                    }
                });
            }
        }
    }
}
