using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Table;

namespace ObdaLio.Viewer.Forms
{
    /// <summary>
    /// Floating list of the raw files loaded in the viewer; selecting a row selects the file.
    /// Closing the window only hides it, so the viewer can show it again.
    /// </summary>
    public class FileListForm : Form
    {
        public FileListForm()
        {
            Text = "Raw files";
            Size = new Size(420, 400);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            RawFilesTableView = new TableView { Dock = DockStyle.Fill };
            Controls.Add(RawFilesTableView);
        }

        public TableView RawFilesTableView { get; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
