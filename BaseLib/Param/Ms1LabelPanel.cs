/*
 * Lays out one column per label state. Each column is a titled list box holding every label in the
 * same order, so a label's index is its position in labels. SelectedIndices reads or sets the
 * selection of all lists at once.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Param
{
    /// <summary>
    /// Selection of the labels of each MS1 label state (light, medium, heavy, ...): one list of
    /// all labels per state.
    /// </summary>
    public class Ms1LabelPanel : Grid
    {
        private readonly ListBox[] lists;

        public Ms1LabelPanel(int multiplicity, string[] labels)
        {
            // Only multiplicities 2 and 3 have named titles; any other count gets "Labels 1",
            // "Labels 2" and so on.
            string[] titles = multiplicity == 2 ? new[] { "Light labels", "Heavy labels" }
                : multiplicity == 3 ? new[] { "Light labels", "Medium labels", "Heavy labels" } : null;
            // Row 0 sizes to the titles, and row 1 takes the remaining height for the lists.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition());
            lists = new ListBox[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                ColumnDefinitions.Add(new ColumnDefinition());
                var title = new TextBlock { Text = titles != null ? titles[i] : "Labels " + (i + 1) };
                lists[i] = new ListBox { SelectionMode = SelectionMode.Multiple, Margin = new Thickness(0, 0, 4, 0) };
                // Each list gets its own ListBoxItem objects, because one item can sit in only one
                // list.
                foreach (string label in labels)
                {
                    lists[i].Items.Add(new ListBoxItem { Content = label });
                }
                SetColumn(title, i);
                SetColumn(lists[i], i);
                SetRow(lists[i], 1);
                Children.Add(title);
                Children.Add(lists[i]);
            }
        }

        /// <summary>
        /// Indices of the selected labels per state; a missing or null entry selects none.
        /// </summary>
        public int[][] SelectedIndices
        {
            get
            {
                // Each inner array lists the selected positions in ascending order, and is empty
                // when nothing is picked.
                var result = new int[lists.Length][];
                for (int i = 0; i < lists.Length; i++)
                {
                    var sel = new List<int>();
                    for (int j = 0; j < lists[i].Items.Count; j++)
                    {
                        if (((ListBoxItem) lists[i].Items[j]).IsSelected)
                        {
                            sel.Add(j);
                        }
                    }
                    result[i] = sel.ToArray();
                }
                return result;
            }
            set
            {
                for (int i = 0; i < lists.Length; i++)
                {
                    // For value {{0, 2}} and three states, the first list selects items 0 and 2
                    // and the other two lists are cleared. Indices past the end of a list are
                    // ignored.
                    int[] sel = value != null && i < value.Length ? value[i] : null;
                    for (int j = 0; j < lists[i].Items.Count; j++)
                    {
                        ((ListBoxItem) lists[i].Items[j]).IsSelected = sel != null && System.Array.IndexOf(sel, j) >= 0;
                    }
                }
            }
        }
    }
}
