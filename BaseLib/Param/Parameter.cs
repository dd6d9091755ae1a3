using System;
using System.Windows;

namespace BaseLib.Param
{
    /// <summary>
    /// A named parameter of the settings GUI. The model holds no WPF object in a typed field
    /// (<see cref="control"/> is an object), so parameters can be used without a GUI; the editor
    /// control is only built by <see cref="CreateControl"/>.
    /// </summary>
    [Serializable]
    public abstract class Parameter : ICloneable
    {
        /// <summary>
        /// The editor control last built for this parameter, or null while none exists.
        /// </summary>
        [NonSerialized]
        protected object control;

        protected Parameter(string name)
        {
            Name = name;
            Help = "";
            Visible = true;
        }

        public string Name { get; private set; }
        public string Help { get; set; }
        public bool Visible { get; set; }

        public abstract string StringValue { get; set; }
        public abstract bool IsModified { get; }
        public abstract void ResetValue();
        public abstract void ResetDefault();
        public abstract void SetValueFromControl();
        public abstract void UpdateControlFromValue();
        public abstract void Clear();
        public abstract object Clone();

        /// <summary>
        /// Builds a new editor control seeded with the current value.
        /// </summary>
        protected abstract UIElement Control { get; }

        /// <summary>
        /// Height of the editor row in pixels; NaN lets the control size itself.
        /// </summary>
        public virtual float Height
        {
            get { return 26; }
        }

        /// <summary>
        /// Builds the editor control and binds it to this parameter.
        /// </summary>
        public UIElement CreateControl()
        {
            UIElement c = Control;
            control = c;
            return c;
        }
    }
}
