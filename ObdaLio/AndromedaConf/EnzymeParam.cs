namespace ObdaLio.AndromedaConf
{
    using System;
    using System.Linq;
    using System.Windows;
    using BaseLib.Param;

    /// <summary>
    ///     Cleavage specificity of an enzyme: the residue pairs (before, after the cut, e.g. "KA")
    ///     it cleaves between, edited in an <see cref="EnzymeControl" />.
    /// </summary>
    [Serializable]
    public class EnzymeParam : Parameter
    {
        public EnzymeParam(string name, string[] value)
            : base(name)
        {
            Value = value;
            Default = value;
        }

        public string[] Value { get; set; }

        /// <summary>
        ///     The pairs joined by commas, as in the enzyme table.
        /// </summary>
        public override string StringValue
        {
            get { return string.Join(",", Value); }
            set { Value = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        /// <summary>
        ///     Takes the value from the editor control (which must exist) and returns it.
        /// </summary>
        public string[] Value2
        {
            get
            {
                SetValueFromControl();
                return Value;
            }
        }

        public string[] Default { get; private set; }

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
            get { return !Value.SequenceEqual(Default); }
        }

        public override void SetValueFromControl()
        {
            Value = ((EnzymeControl) control).Value;
        }

        public override void UpdateControlFromValue()
        {
            if (control == null)
            {
                return;
            }
            ((EnzymeControl) control).Value = Value;
        }

        public override void Clear()
        {
            Value = new string[0];
        }

        protected override UIElement Control
        {
            get { return new EnzymeControl {Value = Value}; }
        }

        public override object Clone()
        {
            return new EnzymeParam(Name, Value) {Help = Help, Visible = Visible, Default = Default};
        }

        public override float Height
        {
            get { return 450; }
        }
    }
}
