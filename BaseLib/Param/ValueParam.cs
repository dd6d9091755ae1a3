using System;
using System.Collections;

namespace BaseLib.Param
{
    /// <summary>
    /// A parameter with a single value of type T. <see cref="Value"/> is the committed value;
    /// <see cref="Value2"/> first takes the value from the editor control, if one exists.
    /// </summary>
    [Serializable]
    public abstract class ValueParam<T> : Parameter
    {
        [NonSerialized]
        private Func<T> readControl;
        [NonSerialized]
        private Action<T> writeControl;

        protected ValueParam(string name, T value)
            : base(name)
        {
            Value = value;
            Default = value;
        }

        public T Value { get; set; }
        public T Default { get; set; }

        public T Value2
        {
            get
            {
                SetValueFromControl();
                return Value;
            }
        }

        public override bool IsModified
        {
            get { return !StructuralComparisons.StructuralEqualityComparer.Equals(Value, Default); }
        }

        public override void ResetValue()
        {
            Value = Default;
        }

        public override void ResetDefault()
        {
            Default = Value;
        }

        public override void SetValueFromControl()
        {
            if (control != null)
            {
                Value = readControl();
            }
        }

        public override void UpdateControlFromValue()
        {
            if (control != null)
            {
                writeControl(Value);
            }
        }

        /// <summary>
        /// Called by the control builders: how the value is read from and written to the control.
        /// </summary>
        protected void Bind(Func<T> read, Action<T> write)
        {
            readControl = read;
            writeControl = write;
        }

        /// <summary>
        /// A copy without control; subclasses with reference members copy those themselves.
        /// </summary>
        public override object Clone()
        {
            var p = (ValueParam<T>) MemberwiseClone();
            p.control = null;
            p.readControl = null;
            p.writeControl = null;
            return p;
        }
    }
}
