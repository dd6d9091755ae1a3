using System;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Param
{
    /// <summary>
    /// A check box with sub-parameters that apply (and are shown) while it is checked.
    /// </summary>
    [Serializable]
    public class BoolWithSubParams : BoolParam
    {
        public BoolWithSubParams(string name)
            : this(name, false)
        {
        }

        public BoolWithSubParams(string name, bool value)
            : base(name, value)
        {
            SubParamsTrue = new Parameters();
            ParamNameWidth = 200;
            TotalWidth = 650;
        }

        public Parameters SubParamsTrue { get; set; }
        public int ParamNameWidth { get; set; }
        public int TotalWidth { get; set; }

        /// <summary>
        /// <see cref="SubParamsTrue"/> while the value is true, otherwise an empty set.
        /// </summary>
        public Parameters GetSubParameters()
        {
            return Value ? SubParamsTrue : new Parameters();
        }

        /// <summary>
        /// Also updates the controls of the sub-parameters, which exist once this control exists.
        /// </summary>
        public override void UpdateControlFromValue()
        {
            base.UpdateControlFromValue();
            if (control != null)
            {
                SubParamsTrue.UpdateControlsFromValue();
            }
        }

        public override float Height
        {
            get { return float.NaN; }
        }

        protected override UIElement Control
        {
            get
            {
                var cb = (CheckBox) base.Control;
                var panel = new ParameterPanel();
                panel.Init(SubParamsTrue, ParamNameWidth, TotalWidth);
                return ParamUi.WithSubPanels(cb, new UIElement[] { new Grid(), panel }, () => cb.IsChecked == true ? 1 : 0,
                    h =>
                    {
                        cb.Checked += (s, e) => h();
                        cb.Unchecked += (s, e) => h();
                    });
            }
        }

        public override object Clone()
        {
            var p = (BoolWithSubParams) base.Clone();
            p.SubParamsTrue = (Parameters) SubParamsTrue.Clone();
            return p;
        }
    }
}
