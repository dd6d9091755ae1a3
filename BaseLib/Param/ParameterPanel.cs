/*
 * Lays out a parameter set as a two-column grid, with labels in the first column and the controls
 * from each parameter's CreateControl in the second. When the set has more than one group, each
 * group instead gets a full-width expander holding a nested panel. That panel is built from that
 * group alone, so it has a single group and shows its rows directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Param
{
    /// <summary>
    /// Shows a set of parameters, one row per visible parameter with its name on the left and its
    /// editor control on the right. A set with several groups gets one expander per group.
    /// </summary>
    public class ParameterPanel : Grid
    {
        public void Init(Parameters parameters)
        {
            // The default widths give a 250 pixel name column and a 750 pixel control column.
            Init(parameters, 250, 1000);
        }

        public void Init(Parameters parameters, int paramNameWidth, int totalWidth)
        {
            // Everything is cleared first, so calling Init again rebuilds the panel instead of
            // appending rows.
            Children.Clear();
            RowDefinitions.Clear();
            ColumnDefinitions.Clear();
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(paramNameWidth) });
            // Clamped at zero so a name width above the total does not give a negative width.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, totalWidth - paramNameWidth)) });
            bool withHeadings = parameters.groups.Count > 1;
            for (int i = 0; i < parameters.groups.Count; i++)
            {
                if (withHeadings)
                {
                    var inner = new ParameterPanel();
                    inner.Init(parameters.GetSubGroupAt(i), paramNameWidth, totalWidth);
                    var group = parameters.groups[i];
                    // The expander starts open unless the group was added with collapsedDefault
                    // true.
                    AddRow(new Expander { Header = group.name, IsExpanded = !group.collapsedDefault, Content = inner }, null);
                    continue;
                }
                foreach (Parameter p in parameters.groups[i].parameters)
                {
                    // Hidden parameters get no row at all, and their controls are not built.
                    if (!p.Visible)
                    {
                        continue;
                    }
                    var label = new TextBlock { Text = p.Name, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 4, 2) };
                    if (!string.IsNullOrEmpty(p.Help))
                    {
                        label.ToolTip = new ToolTip { Content = new TextBlock { Text = p.Help, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 } };
                    }
                    UIElement c = p.CreateControl();
                    if (c is FrameworkElement fe)
                    {
                        fe.Margin = new Thickness(2);
                        if (!float.IsNaN(p.Height))
                        {
                            // The 2 pixel margin adds 4 to the height, so the row totals the
                            // parameter's Height; e.g. 26 gives a 22 pixel control. NaN skips this
                            // and lets the control size itself.
                            fe.Height = p.Height - 4;
                        }
                    }
                    AddRow(label, c);
                }
            }
        }

        /// <summary>
        /// Adds a row; without a control the first element spans both columns.
        /// </summary>
        private void AddRow(UIElement first, UIElement second)
        {
            // The new row's index is the current row count, so rows appear in call order.
            int row = RowDefinitions.Count;
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SetRow(first, row);
            Children.Add(first);
            if (second == null)
            {
                SetColumnSpan(first, 2);
                return;
            }
            SetRow(second, row);
            SetColumn(second, 1);
            Children.Add(second);
        }
    }
}
