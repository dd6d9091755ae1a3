/*
 * An int parameter stored as invariant-culture digits and edited in a text box.
 */
using System;
using System.Globalization;
using System.Windows;

namespace BaseLib.Param
{
    [Serializable]
    public class IntParam : ValueParam<int>
    {
        public IntParam(string name, int value)
            : base(name, value)
        {
        }

        public override string StringValue
        {
            get { return Value.ToString(CultureInfo.InvariantCulture); }
            // int.Parse throws on text that is not an integer or lies outside the int range,
            // unlike the text box.
            set { Value = int.Parse(value, CultureInfo.InvariantCulture); }
        }

        public override void Clear()
        {
            Value = 0;
        }

        /// <summary>
        /// Text that does not parse as an integer leaves the value unchanged.
        /// </summary>
        protected override UIElement Control
        {
            get
            {
                var tb = ParamUi.TextBox(StringValue, () => SetValueFromControl());
                // NumberStyles.Integer allows surrounding whitespace and a leading sign but no
                // decimal point or thousands separator, so "1.0" keeps the old value.
                Bind(() => int.TryParse(tb.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : Value,
                    v => tb.Text = v.ToString(CultureInfo.InvariantCulture));
                return tb;
            }
        }
    }
}
