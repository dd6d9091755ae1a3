using BaseLib.Forms.Base;

namespace BaseLib.Forms.Axis
{
    /// <summary>
    /// WinForms control showing a NumericAxisView; Text is the axis title.
    /// </summary>
    public class NumericAxis : BasicControl
    {
        public NumericAxis()
        {
            view = new NumericAxisView();
            view.Activate(this);
            // The viewers put their axes into table cells without docking them.
            Dock = System.Windows.Forms.DockStyle.Fill;
        }

        public new NumericAxisView GetView()
        {
            return (NumericAxisView)view;
        }

        public override string Text
        {
            get { return GetView()?.Text; }
            set
            {
                if (view != null)
                {
                    GetView().Text = value;
                    Invalidate();
                }
            }
        }
    }
}
