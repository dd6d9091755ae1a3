/*
 * An index-set parameter over the strings in Values, edited in a multi-select list box. Optional
 * buttons above the list each select a preset group of those strings. The value and the list are
 * kept in step through the reader and writer passed to Bind and through the list's
 * SelectionChanged event. StringValue stores the indices as semicolon-separated text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BaseLib.Util;

namespace BaseLib.Param
{
    /// <summary>
    /// A choice of any number of <see cref="Values"/>; the value holds the chosen indices.
    /// </summary>
    [Serializable]
    public class MultiChoiceParam : ValueParam<int[]>
    {
        /// <summary>
        /// Read only when Control is built, so selectors added later appear only in the next editor
        /// built, not in one that already exists.
        /// </summary>
        private readonly List<Tuple<string, string[]>> defaultSelectors = new List<Tuple<string, string[]>>();

        public MultiChoiceParam(string name)
            : this(name, new int[0])
        {
        }

        public MultiChoiceParam(string name, int[] value)
            : base(name, value)
        {
            Values = new string[0];
        }

        public IList<string> Values { get; set; }

        public string[] SelectedValues
        {
            get { return Values.SubArray(Value); }
        }

        public string[] SelectedValues2
        {
            get
            {
                // Unlike SelectedValues, calls SetValueFromControl before reading Value.
                SetValueFromControl();
                return SelectedValues;
            }
        }

        /// <summary>
        /// Adds a button to the editor that selects exactly those of <paramref name="values"/>
        /// that are among <see cref="Values"/>.
        /// </summary>
        public void AddDefaultSelector(string title, string[] values)
        {
            defaultSelectors.Add(new Tuple<string, string[]>(title, values));
        }

        /// <summary>
        /// Adds the index to the selection unless it is already selected.
        /// </summary>
        public void AddSelectedIndex(int index)
        {
            if (Array.IndexOf(Value, index) < 0)
            {
                Value = Value.Concat(index);
            }
        }

        public override string StringValue
        {
            get { return string.Join(";", Value); }
            // For "0;2;5" the value is {0, 2, 5}. Empty entries are dropped, so "" gives an empty
            // array and "1;;3" gives {1, 3}; any other non-integer text makes int.Parse throw.
            set { Value = Array.ConvertAll(value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), int.Parse); }
        }

        public override void Clear()
        {
            Value = new int[0];
        }

        public override float Height
        {
            // Adds 30 units for the row of selector buttons.
            get { return defaultSelectors.Count > 0 ? 140 : 110; }
        }

        protected override UIElement Control
        {
            get
            {
                var list = new ListBox { SelectionMode = SelectionMode.Extended };
                foreach (string v in Values)
                {
                    list.Items.Add(new ListBoxItem { Content = v });
                }
                // Selects exactly the items whose positions are in v; entries outside the list's
                // range match no item.
                Action<int[]> write = v =>
                {
                    for (int i = 0; i < list.Items.Count; i++)
                    {
                        ((ListBoxItem) list.Items[i]).IsSelected = Array.IndexOf(v, i) >= 0;
                    }
                };
                Bind(() =>
                {
                    var sel = new List<int>();
                    for (int i = 0; i < list.Items.Count; i++)
                    {
                        if (((ListBoxItem) list.Items[i]).IsSelected)
                        {
                            sel.Add(i);
                        }
                    }
                    return sel.ToArray();
                }, write);
                // Shows the current value before the handler is attached, so this first write does
                // not call SetValueFromControl.
                write(Value);
                list.SelectionChanged += (s, e) => SetValueFromControl();
                var buttons = new WrapPanel();
                foreach (var selector in defaultSelectors)
                {
                    string[] values = selector.Item2;
                    var b = new Button { Content = selector.Item1, Margin = new Thickness(0, 0, 4, 2) };
                    b.Click += (s, e) =>
                    {
                        // With Values {"A", "B", "C"} and a selector of {"C", "X", "A"}, the list
                        // shows A and C selected, and "X" is skipped.
                        var inds = new List<int>();
                        foreach (string v in values)
                        {
                            int ind = Values.IndexOf(v);
                            if (ind >= 0)
                            {
                                inds.Add(ind);
                            }
                        }
                        write(inds.ToArray());
                    };
                    buttons.Children.Add(b);
                }
                var panel = new DockPanel();
                // The buttons take the top edge, and the list, added last, fills the rest.
                DockPanel.SetDock(buttons, Dock.Top);
                panel.Children.Add(buttons);
                panel.Children.Add(list);
                return panel;
            }
        }
    }
}
