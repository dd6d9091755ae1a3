/*
 * Asks for a folder through a text box with a Browse button beside it. OK is refused until the
 * text names an existing directory, and only then is Value set. The public constructor creates the
 * text box and passes it through the private one, so the same instance is placed in the window's
 * row and kept for Accept.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Query
{
    /// <summary>
    /// Asks for an existing folder, typed or picked with Browse.
    /// </summary>
    public class FolderQueryWindow : QueryWindow
    {
        private readonly TextBox textBox;

        /// <summary>
        /// A null starting folder is shown as empty text.
        /// </summary>
        public FolderQueryWindow(string folder) : this(new TextBox { Text = folder ?? "", Width = 350 })
        {
        }

        private FolderQueryWindow(TextBox textBox) : base("Select folder", Row(textBox))
        {
            this.textBox = textBox;
        }

        private static UIElement Row(TextBox textBox)
        {
            Button browse = new Button { Content = "Browse", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
            // The folder dialog opens at the typed path and writes a choice back only when closed
            // with OK. Cancelling leaves the text as it was.
            browse.Click += (s, e) =>
            {
                using (System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = textBox.Text })
                {
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        textBox.Text = d.SelectedPath;
                    }
                }
            };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(textBox);
            row.Children.Add(browse);
            return row;
        }

        /// <summary>
        /// Value stays null until an OK succeeds.
        /// </summary>
        public string Value { get; private set; }

        protected override bool Accept()
        {
            // A nonexistent path keeps the window open with the text unchanged.
            if (!Directory.Exists(textBox.Text))
            {
                return false;
            }
            Value = textBox.Text;
            return true;
        }
    }
}
