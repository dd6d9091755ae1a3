/*
 * A parameter holding a bool, edited by a check box and stored as text through bool.Parse and
 * bool.ToString.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Param
{
    [Serializable]
    public class BoolParam : ValueParam<bool>
    {
        public BoolParam(string name)
            : this(name, false)
        {
        }

        public BoolParam(string name, bool value)
            : base(name, value)
        {
        }

        public override string StringValue
        {
            get { return Value.ToString(); }
            // bool.Parse accepts "True" or "False" in any case and throws on any other text.
            set { Value = bool.Parse(value); }
        }

        public override void Clear()
        {
            Value = false;
        }

        protected override UIElement Control
        {
            get
            {
                // Each read of Control builds a new check box; clicking it copies its state into
                // Value.
                var cb = new CheckBox { IsChecked = Value, VerticalAlignment = VerticalAlignment.Center };
                Bind(() => cb.IsChecked == true, v => cb.IsChecked = v);
                cb.Click += (s, e) => SetValueFromControl();
                return cb;
            }
        }
    }
}
