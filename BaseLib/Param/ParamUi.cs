using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Param
{
    /// <summary>
    /// Building blocks of the parameter editor controls.
    /// </summary>
    internal static class ParamUi
    {
        internal static TextBox TextBox(string text, Action changed)
        {
            var tb = new TextBox { Text = text, VerticalContentAlignment = VerticalAlignment.Center };
            tb.TextChanged += (s, e) => changed();
            return tb;
        }

        /// <summary>
        /// The element with a "Select" button on its right.
        /// </summary>
        internal static UIElement WithButton(UIElement main, Action click)
        {
            var button = new Button { Content = "Select", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
            button.Click += (s, e) => click();
            var panel = new DockPanel();
            DockPanel.SetDock(button, Dock.Right);
            panel.Children.Add(button);
            panel.Children.Add(main);
            return panel;
        }

        /// <summary>
        /// The selector above the panels, of which only the one at the selected index is shown.
        /// <paramref name="onChange"/> registers the action to run when the selection changes.
        /// </summary>
        internal static UIElement WithSubPanels(UIElement selector, IList<UIElement> panels, Func<int> selected,
            Action<Action> onChange)
        {
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(selector);
            foreach (UIElement p in panels)
            {
                stack.Children.Add(p);
            }
            Action update = () =>
            {
                int sel = selected();
                for (int i = 0; i < panels.Count; i++)
                {
                    panels[i].Visibility = i == sel ? Visibility.Visible : Visibility.Collapsed;
                }
            };
            onChange(update);
            update();
            return stack;
        }
    }
}
