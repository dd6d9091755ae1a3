namespace ObdaLio.AndromedaConf
{
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Windows;
    using BaseLib.Param;

    /// <summary>
    ///     A parameter of the sequence database search.
    /// </summary>
    public class TaxonomyParam : Parameter
    {
        /// <summary>
        ///     The <see cref="Value" /> property backend.
        /// </summary>
        private int value;

        /// <summary>
        ///     The <see cref="Default" /> property backend.
        /// </summary>
        private int @default;

        /// <summary>
        ///     Initializes a new instance of the <see cref="TaxonomyParam" /> class
        ///     with the specified parameters.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        /// <param name="value">The initial parameter value.</param>
        public TaxonomyParam(string name, int value)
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
        public int Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        ///     Gets or sets the string value to be written to an XML parameter file.
        /// </summary>
        /// <value>The string value to be written to an XML parameter file.</value>
        public override string StringValue
        {
            // Writes with the invariant culture. For example, 42 becomes "42".
            get { return Value.ToString(CultureInfo.InvariantCulture); }
            // int.Parse throws on null, on non-integer text, and on numbers outside the Int32
            // range.
            set { Value = int.Parse(value); }
        }

        /// <summary>
        ///     Sets the <see cref="Value" /> property from the editor control
        ///     and returns it.
        /// </summary>
        public int Value2
        {
            get
            {
                // Reading this property first overwrites Value from the editor control, so a
                // control must already exist.
                SetValueFromControl();
                return Value;
            }
        }

        /// <summary>
        ///     Gets the default value of the parameter, to be used when the
        ///     <see cref="ResetValue" /> method is called.
        /// </summary>
        /// <value>The default parameter value.</value>
        public int Default
        {
            get { return @default; }
            private set { @default = value; }
        }

        /// <summary>
        ///     Resets the parameter to its <see cref="Default" /> value.
        /// </summary>
        public override void ResetValue()
        {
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
            // This is a plain integer comparison, so no null case arises, unlike the string
            // parameter.
            get { return (Value != Default); }
        }

        /// <summary>
        ///     Sets the <see cref="Value" /> property from the editor control.
        /// </summary>
        public override void SetValueFromControl()
        {
            // There is no null check here. With no editor control, the cast yields null and
            // reading Id throws.
            var taxonomyControl = (TaxonomyControl) control;
            Value = taxonomyControl.Id;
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

            var taxonomyControl = (TaxonomyControl) control;
            taxonomyControl.Id = Value;
        }

        /// <summary>
        ///     Clears the value of the parameter.
        /// </summary>
        public override void Clear()
        {
            // Clear sets 0 rather than Default, so the parameter counts as modified unless Default
            // is 0.
            Value = 0;
        }

        /// <summary>
        ///     Gets an editor control for this parameter.
        /// </summary>
        /// <value>The editor control.</value>
        protected override UIElement Control
        {
            get
            {
                var control = new TaxonomyControl {Id = Value};
                return control;
            }
        }

        /// <summary>
        ///     Clones the parameter.
        /// </summary>
        /// <returns>A copy of the parameter.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        public override object Clone()
        {
            // Default is assigned after the constructor, which had set it to Value, so the clone
            // keeps the source's modified state.
            return new TaxonomyParam(Name, Value) {Help = Help, Visible = Visible, Default = Default};
        }
    }
}
