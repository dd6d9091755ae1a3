/*
 * Shows a composition string in a text box next to a label with its mass, and binds a string
 * parameter to that control. The change button opens a CompositionQueryWindow dialog placed just
 * under the text box. Only when that dialog returns true is the edited composition written back
 * through the Composition setter, which also recomputes the mass. CompositionParam keeps a current
 * Value and a Default. IsModified compares the two, ResetValue and ResetDefault copy one onto the
 * other, and SetValueFromControl and UpdateControlFromValue move the string between the parameter
 * and its control, which must be a CompositionControl.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BaseLib.Param;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.AndromedaConf;

namespace ObdaLio.AndromedaConf
{
    /// <summary>
    /// Interaction logic for CompositionControl.xaml
    /// </summary>
    public partial class CompositionControl : UserControl
    {
        public CompositionControl()
        {
            InitializeComponent();
        }

        public string Composition
        {
            get { return CompositionTextBox.Text; }
            set
            {
                CompositionTextBox.Text = value;
                // The mass label is always recomputed from the new string, so text and mass stay
                // in step; concatenating with an empty string turns the returned value into text.
                Label.Text = "" + ChemElements.GetMassFromComposition(value);
            }
        }

        public string MassLabel
        {
            get { return Label.Text; }
            // Writing MassLabel changes only the label, so the next assignment to Composition
            // replaces whatever was put here.
            set { Label.Text = value; }
        }

        private void ChangeButton_OnClick(object sender, RoutedEventArgs e)
        {
            var comp = new CompositionQueryWindow(CompositionTextBox.Text);
            // shift position down by menu bar and window caption bar
            var point = CompositionTextBox.PointToScreen(new Point(0.0, 0.0));
            comp.Top = point.Y + 27;
            comp.Left = point.X;
            bool? ret=comp.ShowDialog();
            // ShowDialog yields null or false unless OK was pressed; GetValueOrDefault treats null
            // as false, so cancelling or closing the dialog leaves the text unchanged.
            if (ret.GetValueOrDefault())
            {
                Composition = comp.Composition;
            }
        }
    }

    [Serializable]
    public class CompositionParam : Parameter
    {
        /// <summary>
        /// Value is the current composition string; Default is the reference that IsModified,
        /// ResetValue and ResetDefault work against.
        /// </summary>
        public string Value { get; set; }
        public string Default { get; set; }

        public CompositionParam(string name)
            : this(name, "")
        {
        }

        public CompositionParam(string name, string value)
            : base(name)
        {
            Value = value;
            // Both start with the same string, so a newly built parameter reports itself as
            // unmodified.
            Default = value;
        }

        public override string StringValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = value;
            }
        }

        public string Value2
        {
            get
            {
                // Unlike Value, Value2 first pulls the text from the control, so it reflects
                // unsaved edits but needs the control to exist.
                SetValueFromControl();
                return Value;
            }
        }

        public override void ResetValue()
        {
            Value = Default;
        }

        public override void ResetDefault()
        {
            Default = Value;
        }

        public override bool IsModified
        {
            get
            {
                // string.Equals is an ordinal, case-sensitive comparison, so a change in letter
                // case alone counts as a modification.
                return !Value.Equals(Default);
            }
        }

        public override void SetValueFromControl()
        {
            // The cast throws InvalidCastException if the base control field holds any other
            // control type.
            var mpc = (CompositionControl)control;
            Value = mpc.Composition;
            if (Default == null)
            {
                Default = "";
            }
        }


        public override void UpdateControlFromValue()
        {
            var mpc = (CompositionControl)control;
            mpc.Composition = Value;
            mpc.MassLabel = "" + ChemElements.GetMassFromComposition(Value);
        }

        public override void Clear()
        {
            Value = "";
            if (Default == null)
            {
                Default = "";
            }
        }

        protected override UIElement Control
        {
            get { 
                // Each read builds a fresh CompositionControl seeded with the current Value; its
                // setter also fills the mass label.
                var pc = new CompositionControl { Composition = Value }; 
                return pc;
            }
        }

        public override object Clone()
        {
            // The constructor sets Default to Value; the initializer then overwrites it with this
            // parameter's own Default, so the clone keeps the same modified state.
            return new CompositionParam(Name, Value) { Help = Help, Visible = Visible, Default = Default };
        }
    }
}
