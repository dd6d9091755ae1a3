/*
 * Check box that shows its help text as a tooltip, through a ToolTip it owns and disposes along
 * with itself.
 */
using System.Windows.Forms;

namespace BaseLib.Forms.Help
{
    /// <summary>
    /// CheckBox that shows its HelpText as tooltip.
    /// </summary>
    public class HelpCheckBox : CheckBox
    {
        private readonly ToolTip toolTip = new ToolTip();
        private string helpText;

        public string HelpText
        {
            get { return helpText; }
            set
            {
                helpText = value;
                // The text is registered with the tooltip at once, so a new value replaces the tip
                // shown.
                toolTip.SetToolTip(this, value);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                toolTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
