/*
 * Parameter holding several lists of selected label indices, one row per group, up to Multiplicity
 * rows, each pointing into the shared Values label names. Value is the current selection and
 * Default the point that ResetValue returns to. The edit panel is built from Multiplicity, Values
 * and Value, and SetValueFromControl and UpdateControlFromValue copy the selection between that
 * panel and Value. GetLabels and SetLabels read or set a row by label name by mapping names to
 * positions in Values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BaseLib.Param;
using BaseLib.Util;

namespace ObdaLio.Basic
{
    [Serializable]
    public class Ms1LabelParam : Parameter
    {
        public int Multiplicity { get; set; }
        public int[][] Value { get; set; }
        public int[][] Default { get; private set; }
        public string[] Values { get; set; }

        /// <summary>
        /// Value and Default start out as the same array reference.
        /// </summary>
        public Ms1LabelParam(string name, int[][] value)
            : base(name)
        {
            Value = value;
            Default = value;
        }

        /// <summary>
        /// Pulls the panel's selection into Value before returning it, so unlike Value it reflects
        /// edits still pending in the control.
        /// </summary>
        public int[][] Value2
        {
            get
            {
                SetValueFromControl();
                return Value;
            }
        }

        public override string StringValue
        {
            get
            {
                // Rows are joined with the two separators, and the setter parses with the same
                // pair, so the text round-trips through StringValue.
                return StringUtils.Concat(",", ";", Value);
            }
            set
            {
                Value = StringUtils.SplitToInt(',', ';', value);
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

        public override void SetValueFromControl()
        {
            var panel = (Ms1LabelPanel)control;
            Value = panel.SelectedIndices;
        }

        public override void Clear()
        {
            // Gives Multiplicity rows, all of them null until they are filled.
            Value = new int[Multiplicity][];
        }

        public override bool IsModified
        {
            get
            {
                // Compares the arrays' contents row by row through the helper rather than
                // comparing references.
                return !(ArrayUtils.EqualArraysOfArrays(Value, Default));
            }
        }

        public override void UpdateControlFromValue()
        {
            var panel = (Ms1LabelPanel)control;
            panel.SelectedIndices = Value;
        }

        protected override UIElement Control
        {
            get
            {
                return new Ms1LabelPanel(Multiplicity, Values)
                {
                    SelectedIndices = Value
                };
            }
        }

        public override float Height
        {
            get { return 154; }
        }

        public override object Clone()
        {
            return new Ms1LabelParam(Name, Value)
            {
                Values = Values,
                Multiplicity = Multiplicity,
                Help = Help,
                Visible = Visible,
                Default = Default
            };
        }

        /// <summary>
        /// Maps each stored index in row ind to its label name in Values.
        /// </summary>
        public string[] GetLabels(int ind)
        {
            return ArrayUtils.SubArray(Values, Value[ind]);
        }

        public void SetLabels(string[][] labels)
        {
            // Only rows below labels.Length are replaced, and they are written in place in Value,
            // while later rows keep their content. When Default holds the same array, its rows
            // change as well.
            for (int i = 0; i < labels.Length; i++)
            {
                Value[i] = GetIndices(Values, labels[i]);
            }
        }

        public static int[] GetIndices(string[] values, IList<string> strings)
        {
            var a = new int[strings.Count];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = ArrayUtils.IndexOf(values, strings[i]);
            }
            return a;
        }

    }
}
