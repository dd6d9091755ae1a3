/*
 * Holds a free text value edited in a single-line text box, where every text change is written to
 * Value at once.
 */
using System;
using System.Windows;

namespace BaseLib.Param
{
    [Serializable]
    public class StringParam : ValueParam<string>
    {
        public StringParam(string name, string value)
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
            // Clear sets the empty string, not Default.
            Value = "";
        }

        protected override UIElement Control
        {
            get
            {
                var tb = ParamUi.TextBox(Value, () => SetValueFromControl());
                Bind(() => tb.Text, v => tb.Text = v);
                return tb;
            }
        }
    }
}
