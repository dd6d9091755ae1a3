/*
 * A folder-choice window: Folder reads the path text box, Browse fills it from a folder picker,
 * and Ok records which button closed the window.
 */
using System.Windows;
using System.Windows.Forms;

namespace ObdaLio.Viewer.Msms
{
    public partial class ExportImagesControl
    {
        /// <summary>
        /// Set just before closing: true from OK, false from Cancel.
        /// </summary>
        public bool Ok { get; set; }

        public string Folder
        {
            get { return OutputFolderBox.Text; }
        }

        public ExportImagesControl()
        {
            InitializeComponent();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Ok = false;
            Close();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Ok = true;
            Close();
        }

        private void BrowseFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderBrowserDialog();
            // The text box keeps its old value if the picker is cancelled.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OutputFolderBox.Text = dialog.SelectedPath;
            }
        }
    }
}
