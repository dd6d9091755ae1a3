using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Param
{
    /// <summary>
    /// A choice of one of <see cref="Values"/>; the value is the index of the chosen item.
    /// </summary>
    [Serializable]
    public class SingleChoiceParam : ValueParam<int>
    {
        public SingleChoiceParam(string name)
            : this(name, 0)
        {
        }

        public SingleChoiceParam(string name, int value)
            : base(name, value)
        {
            Values = new string[0];
        }

        public IList<string> Values { get; set; }

        /// <summary>
        /// The chosen item, null if the index is outside <see cref="Values"/>. Setting an item that
        /// is not among the values sets the index to -1.
        /// </summary>
        public string SelectedValue
        {
            get { return Value >= 0 && Value < Values.Count ? Values[Value] : null; }
            set { Value = Values.IndexOf(value); }
        }

        public override string StringValue
        {
            get { return Value.ToString(); }
            set { Value = int.Parse(value); }
        }

        public override void Clear()
        {
            Value = 0;
        }

        protected override UIElement Control
        {
            get
            {
                var cb = new ComboBox { ItemsSource = Values, SelectedIndex = Value, VerticalAlignment = VerticalAlignment.Center };
                Bind(() => cb.SelectedIndex, v => cb.SelectedIndex = v);
                cb.SelectionChanged += (s, e) => SetValueFromControl();
                return cb;
            }
        }
    }
}
