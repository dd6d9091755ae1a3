/*
 * A double parameter stored as invariant-culture text and edited in a text box.
 */
using System;
using System.Globalization;
using System.Windows;

namespace BaseLib.Param
{
    [Serializable]
    public class DoubleParam : ValueParam<double>
    {
        public DoubleParam(string name, double value)
            : base(name, value)
        {
        }

        public override string StringValue
        {
            get { return Value.ToString(CultureInfo.InvariantCulture); }
            // Invariant culture makes "1.5" the stored form on every locale. Unlike the text box,
            // Parse throws on text that is not a number.
            set { Value = double.Parse(value, CultureInfo.InvariantCulture); }
        }

        public override void Clear()
        {
            Value = 0;
        }

        /// <summary>
        /// Text that does not parse as a number leaves the value unchanged; "NaN" is a number.
        /// </summary>
        protected override UIElement Control
        {
            get
            {
                var tb = ParamUi.TextBox(StringValue, () => SetValueFromControl());
                // NumberStyles.Float allows a sign, a decimal point and an exponent such as 1e-3,
                // but no thousands separators.
                Bind(() => double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : Value,
                    v => tb.Text = v.ToString(CultureInfo.InvariantCulture));
                return tb;
            }
        }
    }
}
