namespace ObdaLio.AndromedaConf
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using BaseLib.Param;

    /// <summary>
    ///     A parameter of the sequence database search.
    /// </summary>
    [Serializable]
    public class SpecificityParam : Parameter
    {
        /// <summary>
        ///     The <see cref="Value" /> property backend.
        /// </summary>
        private string @value;

        /// <summary>
        ///     The <see cref="Default" /> property backend.
        /// </summary>
        private string @default;

        /// <summary>
        ///     Initializes a new instance of the <see cref="SpecificityParam" /> class
        ///     with the <see cref="Parameter.Name" /> property initialized to
        ///     the value of the <paramref name="name" /> parameter.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        public SpecificityParam(string name)
            : this(name, "")
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="SpecificityParam" /> class
        ///     with the specified parameters.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        /// <param name="value">The value.</param>
        public SpecificityParam(string name, string value)
            : base(name)
        {
            // Value and Default start equal, so a new instance reports IsModified as false.
            Value = value;
            Default = value;
        }

        /// <summary>
        ///     Gets or sets the parameter value.
        /// </summary>
        /// <value>The parameter value.</value>
        public string Value
        {
            get { return @value; }
            set { this.@value = value; }
        }

        /// <summary>
        ///     Gets or sets the string value to be written to an XML parameter file.
        /// </summary>
        /// <value>The string value to be written to an XML parameter file.</value>
        public override string StringValue
        {
            get { return Value; }
            set { Value = value; }
        }

        /// <summary>
        ///     Sets the <see cref="Value" /> property from the editor control
        ///     and returns it.
        /// </summary>
        public string Value2
        {
            get
            {
                // Reading this property has a side effect: it overwrites Value with whatever the
                // editor control holds. It therefore requires an editor control, as
                // SetValueFromControl does.
                SetValueFromControl();
                return Value;
            }
        }

        /// <summary>
        ///     Gets the default value of the parameter, to be used when the
        ///     <see cref="ResetValue" /> method is called.
        /// </summary>
        /// <value>The default parameter value.</value>
        public string Default
        {
            get { return @default; }
            private set { @default = value; }
        }

        /// <summary>
        ///     Resets the parameter to its <see cref="Default" /> value.
        /// </summary>
        public override void ResetValue()
        {
            // Copies Default into Value. ResetDefault copies in the opposite direction.
            Value = Default;
        }

        /// <summary>
        ///     Makes the current <see cref="Value" /> the new <see cref="Default" />.
        /// </summary>
        public override void ResetDefault()
        {
            Default = Value;
        }

        /// <summary>
        ///     Gets a value indicating whether the parameter has been modified.
        /// </summary>
        /// <value><c>true</c> if modified; otherwise, <c>false</c>.</value>
        public override bool IsModified
        {
            // This is an ordinal, case-sensitive comparison. A null Value throws here, and a null
            // Default with a non-null Value counts as modified.
            get { return !Value.Equals(Default); }
        }

        /// <summary>
        ///     Sets the <see cref="Value" /> property from the editor control.
        /// </summary>
        public override void SetValueFromControl()
        {
            // Unlike UpdateControlFromValue, there is no null check. If no editor control exists,
            // the cast yields null and reading its Value throws.
            var specificityControl = (SpecificityControl) control;
            string newValue = specificityControl.Value;
            Value = newValue;
        }

        /// <summary>
        ///     Transfers the parameter value to the editor control.
        ///     This method has no effect if no editor control has been
        ///     created for this parameter.
        /// </summary>
        public override void UpdateControlFromValue()
        {
            if (control == null)
            {
                return;
            }

            var specificityControl = (SpecificityControl) control;
            specificityControl.Value = Value;
        }

        /// <summary>
        ///     Clears the value of the parameter.
        /// </summary>
        public override void Clear()
        {
            // Clear sets an empty string rather than Default, so the parameter counts as modified
            // unless Default is also empty.
            Value = "";
        }

        /// <summary>
        ///     Gets an editor control for this parameter.
        /// </summary>
        /// <value>The editor control.</value>
        protected override UIElement Control
        {
            // Each read builds a new control seeded with the current Value.
            get { return new SpecificityControl {Value = Value}; }
        }

        /// <summary>
        ///     Clones the parameter.
        /// </summary>
        /// <returns>A copy of the parameter.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        public override object Clone()
        {
            // Default is assigned after the constructor has set it to Value. For example, a source
            // with Value "a" and Default "b" yields a clone with the same pair, so it stays
            // modified.
            return new SpecificityParam(Name, Value) {Help = Help, Visible = Visible, Default = Default};
        }

        public override float Height
        {
            get { return 500; }
        }
    }
}
