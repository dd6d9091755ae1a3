using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ObdaLio.Matching
{
  /// <summary>
  /// Empty designer control; holds only disposal of its components.
  /// </summary>
  public class LibraryBrowser : UserControl
  {
    private IContainer components = null;

    public LibraryBrowser()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();

      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;

      this.Name = "LibraryBrowser";
      this.Size = new Size(1087, 846);

      this.ResumeLayout(false);
    }
    #endregion
  }
}
