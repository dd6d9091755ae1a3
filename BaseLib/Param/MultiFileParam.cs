/*
 * Edits a list of file paths in a list box with Add and Remove buttons beside it. The list box
 * items are the working copy: each button changes the items and then calls SetValueFromControl,
 * which reads them back into Value through the read delegate passed to Bind. The write delegate
 * refills the list from a value. As text the value is one path per line, parsed by the shared
 * MultiStringParam.SplitLines.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BaseLib.Param
{
    /// <summary>
    /// A list of file names, added with a file dialog.
    /// </summary>
    [Serializable]
    public class MultiFileParam : ValueParam<string[]>
    {
        public MultiFileParam(string name)
            : this(name, new string[0])
        {
        }

        public MultiFileParam(string name, string[] value)
            : base(name, value)
        {
        }

        /// <summary>
        /// The file type filter of the dialog.
        /// </summary>
        public string Filter { get; set; }

        public override string StringValue
        {
            get { return string.Join("\n", Value); }
            // Parsing trims each line and drops blank ones, so "a.txt\n\n b.txt " becomes
            // ["a.txt", "b.txt"].
            set { Value = MultiStringParam.SplitLines(value); }
        }

        public override void Clear()
        {
            // Clear empties the list rather than restoring Default.
            Value = new string[0];
        }

        public override float Height
        {
            // Taller than the default row so several paths show; ParameterPanel subtracts the 4
            // pixel margin and sets the control to 106.
            get { return 110; }
        }

        protected override UIElement Control
        {
            get
            {
                var list = new ListBox { SelectionMode = SelectionMode.Extended };
                Action<string[]> write = v =>
                {
                    // write replaces the whole list, so pushing a value never leaves old paths
                    // behind.
                    list.Items.Clear();
                    foreach (string f in v)
                    {
                        list.Items.Add(f);
                    }
                };
                Bind(() =>
                {
                    var files = new string[list.Items.Count];
                    list.Items.CopyTo(files, 0);
                    return files;
                }, write);
                // Seeds the new list with the current value before any button is used.
                write(Value);
                var add = new Button { Content = "Add" };
                add.Click += (s, e) =>
                {
                    var ofd = new OpenFileDialog { Filter = Filter, Multiselect = true };
                    if (ofd.ShowDialog() == true)
                    {
                        foreach (string f in ofd.FileNames)
                        {
                            // A path already in the list is skipped, so picking it again adds no
                            // duplicate.
                            if (!list.Items.Contains(f))
                            {
                                list.Items.Add(f);
                            }
                        }
                        // Commits only when the dialog was confirmed; cancelling leaves both the
                        // list and Value unchanged.
                        SetValueFromControl();
                    }
                };
                var remove = new Button { Content = "Remove" };
                remove.Click += (s, e) =>
                {
                    // The selection is copied first because each removal also shrinks
                    // SelectedItems, which the loop would otherwise be iterating.
                    var sel = new object[list.SelectedItems.Count];
                    list.SelectedItems.CopyTo(sel, 0);
                    foreach (object f in sel)
                    {
                        list.Items.Remove(f);
                    }
                    SetValueFromControl();
                };
                var buttons = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(4, 0, 0, 0) };
                buttons.Children.Add(add);
                buttons.Children.Add(remove);
                var panel = new DockPanel();
                DockPanel.SetDock(buttons, Dock.Right);
                panel.Children.Add(buttons);
                panel.Children.Add(list);
                return panel;
            }
        }
    }
}
