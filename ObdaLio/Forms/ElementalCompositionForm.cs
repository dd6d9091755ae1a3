/*
 * Opens a centred 900 by 600 window titled for the elemental composition calculator, whose only
 * content is an ElementalCompositionControl that fills the whole client area.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObdaLio.Forms
{
    /// <summary>
    /// Tools window of the elemental composition calculator.
    /// </summary>
    public class ElementalCompositionForm : Form
    {
        public ElementalCompositionForm()
        {
            Text = "Elemental composition";
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new ElementalCompositionControl { Dock = DockStyle.Fill });
        }
    }
}
