using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Param
{
    /// <summary>
    /// A single choice with one set of sub-parameters per choice; the set of the chosen item is
    /// shown below the selector.
    /// </summary>
    [Serializable]
    public class SingleChoiceWithSubParams : SingleChoiceParam
    {
        public SingleChoiceWithSubParams(string name)
            : this(name, 0)
        {
        }

        public SingleChoiceWithSubParams(string name, int value)
            : base(name, value)
        {
            SubParams = new Parameters[0];
            ParamNameWidth = 200;
            TotalWidth = 650;
        }

        /// <summary>
        /// One entry per item of <see cref="SingleChoiceParam.Values"/>, in the same order.
        /// </summary>
        public IList<Parameters> SubParams { get; set; }
        public int ParamNameWidth { get; set; }
        public int TotalWidth { get; set; }

        /// <summary>
        /// The sub-parameters of the item chosen in <see cref="ValueParam{T}.Value"/>.
        /// </summary>
        public Parameters GetSubParameters()
        {
            return SubParams[Value];
        }

        /// <summary>
        /// Also updates the controls of the sub-parameters, which exist once this control exists.
        /// </summary>
        public override void UpdateControlFromValue()
        {
            base.UpdateControlFromValue();
            if (control != null)
            {
                foreach (Parameters p in SubParams)
                {
                    p.UpdateControlsFromValue();
                }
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
                var cb = (ComboBox) base.Control;
                var panels = new List<UIElement>();
                foreach (Parameters p in SubParams)
                {
                    var panel = new ParameterPanel();
                    panel.Init(p, ParamNameWidth, TotalWidth);
                    panels.Add(panel);
                }
                return ParamUi.WithSubPanels(cb, panels, () => cb.SelectedIndex, h => cb.SelectionChanged += (s, e) => h());
            }
        }

        public override object Clone()
        {
            var p = (SingleChoiceWithSubParams) base.Clone();
            var subParams = new Parameters[SubParams.Count];
            for (int i = 0; i < subParams.Length; i++)
            {
                subParams[i] = (Parameters) SubParams[i].Clone();
            }
            p.SubParams = subParams;
            return p;
        }
    }
}
