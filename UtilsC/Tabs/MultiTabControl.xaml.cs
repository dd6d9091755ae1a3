/*
 * Lets the user split a set of tabbed pages into several tab groups, each its own TabControl1,
 * laid out along one axis of Grid1. Groups sit at even grid rows or columns (2*i) with a 5-pixel
 * GridSplitter at each odd index between them, and the tabControls and gridSplitters lists are
 * kept in the same order as that layout. New pages always go into the first group, and a context
 * menu raised by each group drives creating, merging and moving between groups. activeRow tracks
 * which group counts as active, and selection changes in any group are forwarded through the
 * SelectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace UtilsC.Tabs
{
    public partial class MultiTabControl : UserControl
    {
        #region Fields
        /// <summary>
        /// True when groups are laid out side by side in columns, false when stacked in rows; picks
        /// which grid definitions and attached Grid properties the layout methods use.
        /// </summary>
        private bool vertical;
        /// <summary>
        /// Tab groups in layout order; entry i sits at grid index 2*i. The constructor creates one,
        /// and groups are removed only while two or more exist, so the list never becomes empty.
        /// </summary>
        private readonly List<TabControl1> tabControls;
        /// <summary>
        /// Splitter i sits between groups i and i+1 at grid index 2*i+1, so this list always holds
        /// one entry fewer than tabControls.
        /// </summary>
        private readonly List<GridSplitter> gridSplitters;
        /// <summary>
        /// Index into tabControls of the active group, or -1 after Clear; it starts at 0 and is
        /// shifted whenever groups before it are removed.
        /// </summary>
        private int activeRow;
        /// <summary>
        /// Backing delegate for SelectionChanged, kept as a field so FireSelectionChange can invoke
        /// it.
        /// </summary>
        private Action selectionChanged;
        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Starts with a single group that fills Grid1 at its default row and column; its menu
        /// callback is wired to ShowMenu so right-clicks on the tab region open the group menu.
        /// </summary>
        public MultiTabControl()
        {
            this.InitializeComponent();
            TabControl1 tabControl = this.CreateTabControl();
            tabControl.fireTabRegionMenu = ()=>this.ShowMenu(tabControl);
            this.tabControls = new List<TabControl1> { tabControl };
            this.gridSplitters = new List<GridSplitter>();

            this.Grid1.Children.Add(tabControl);
        }
        #endregion

        /// <summary>
        /// Explicit accessors over the private delegate so the class can raise it through
        /// FireSelectionChange.
        /// </summary>
        public event Action SelectionChanged
        {
            add
            {
                this.selectionChanged += value;
            }

            remove
            {
                this.selectionChanged -= value;
            }
        }

        #region Properties
        /// <summary>
        /// Contents of every tab page, flattened in group order and then in tab order within each
        /// group.
        /// </summary>
        public UIElement[] Children
        {
            get
            {
                List<UIElement> children = new List<UIElement>();
                foreach (TabControl1 tabControl in this.tabControls)
                {
                    foreach (TabItem ti in tabControl.Items)
                        children.Add((UIElement)ti.Content);
                }
                return children.ToArray();
            }
        }

        /// <summary>
        /// Every TabItem across all groups, in the same order as Children.
        /// </summary>
        public TabItem[] TabItems
        {
            get
            {
                List<TabItem> tabitems = new List<TabItem>();
                foreach (TabControl1 tabControl in this.tabControls)
                {
                    foreach (TabItem ti in tabControl.Items)
                        tabitems.Add(ti);
                }
                return tabitems.ToArray();
            }
        }
        #endregion

        #region Events Handling
        /// <summary>
        /// Invoked both by AddControl and by the selection handler each group gets in
        /// CreateTabControl.
        /// </summary>
        internal void FireSelectionChange()
        {
            if (this.selectionChanged != null)
                this.selectionChanged();
        }
        #endregion

        #region Public Methods and Operators
        /// <summary>
        /// True as soon as any group holds at least one tab.
        /// </summary>
        public bool HasChildControls
        {
            get
            {
                foreach (TabControl1 tabControl in this.tabControls)
                {
                    if (tabControl.Items.Count > 0)
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Content of the selected tab in the active group; null after Clear (activeRow -1) or when
        /// that group has no selection.
        /// </summary>
        public UIElement ActiveChild
        {
            get
            {
                TabControl1 tabControl = this.ActiveTabControl;
                if (tabControl == null)
                    return null;
                int index = tabControl.SelectedIndex;
                if (index < 0)
                    return null;
                TabItem ti = (TabItem)tabControl.Items[index];
                return (UIElement)ti.Content;
            }
        }
        /// <summary>
        /// New pages always land in group 0 and become its selection, and group 0 becomes active.
        /// </summary>
        public void AddControl(UIElement c, string title, Brush fillBrush)
        {
            TabControl1 tabControl;
            int row;
            // With getEmptiest false this always yields group 0 and row 0.
            tabControl = this.GetNextTabControl(out row, false);
            this.activeRow = row;
            TabItem ti = CreateTabPage(title, fillBrush);
            ti.Content = c;
            tabControl.Items.Add(ti);
            tabControl.SelectedItem = ti;

            // The event is raised here only when the page just added is the group's first tab.
            if (tabControl.Items.Count < 2)
                this.FireSelectionChange();
        }
        /// <summary>
        /// Searches groups in order and selects the first tab whose content matches, making its
        /// group the active one; does nothing if no tab matches.
        /// </summary>
        public void ActivateChild(Control c)
        {
            for (int row = 0; row < this.tabControls.Count; row++ )
            {
                TabControl1 tabControl = this.tabControls[row];
                TabItem ti = GetTabPage(tabControl, c);
                if (ti != null)
                {
                    tabControl.SelectedItem = ti;
                    this.activeRow = row;
                    return;
                }
            }
        }
        /// <summary>
        /// Empties every group but keeps the groups and splitters in place; activeRow -1 makes
        /// ActiveChild return null until a page is added or selected.
        /// </summary>
        public void Clear()
        {
            foreach (TabControl1 tabControl in this.tabControls)
            {
                tabControl.Items.Clear();
            }
            this.activeRow = -1;
        }

        /// <summary>
        /// Removes only the first tab whose content equals c; returning right away also avoids
        /// changing Items while the foreach still walks it. Group layout and activeRow are left as
        /// they are.
        /// </summary>
        public void RemoveControl(UIElement c)
        {
            foreach (TabControl1 tabControl in this.tabControls)
            {
                foreach (TabItem ti in tabControl.Items)
                {
                    if (ti.Content != null && ti.Content.Equals(c))
                    {
                        tabControl.Items.Remove(ti);
                        return;
                    }
                }
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// With getEmptiest true, returns the first group whose tab count equals the minimum, e.g.
        /// counts 3,1,1 give row 1; otherwise always group 0. The -1/null branch needs an empty
        /// group list.
        /// </summary>
        private TabControl1 GetNextTabControl(out int row, bool getEmptiest)
        {
            if (getEmptiest)
            {
                int minTabsCount = this.GetMinTabCount();
                for (int i = 0; i < this.tabControls.Count; i++)
                {
                    TabControl1 tabControl = this.tabControls[i];
                    int count = tabControl.Items.Count;
                    if (count == minTabsCount)
                    {
                        row = i;
                        return tabControl;
                    }
                }
                row = -1;
                return null;
            }
            else
            {
                row = 0;
                return this.tabControls[0];
            }
        }

        /// <summary>
        /// Smallest tab count over all groups; stays Int32.MaxValue only if there are no groups.
        /// </summary>
        private int GetMinTabCount()
        {
            int minTabs = Int32.MaxValue;
            int count;
            foreach (TabControl1 tabCntrl in this.tabControls)
            {
                count = tabCntrl.Items.Count;
                if (count < minTabs)
                    minTabs = count;
            }
            return minTabs;
        }


        /// <summary>
        /// Builds one group and hooks its selection changes; callers must still set
        /// fireTabRegionMenu and place it in the grid and list.
        /// </summary>
        private TabControl1 CreateTabControl()
        {
            TabControl1 tabControl = new TabControl1
            {
                Name = "tabControl1",
                SelectedIndex = 0,
                TabIndex = 0,
                Padding = new Thickness(0, 1, 0, 0)
            };

            tabControl.AddSelectionChange((sender, e) =>
            {
                // The row is looked up when the event fires, not captured, because inserting or
                // removing groups shifts indices. It stays -1 until the control has been added to
                // tabControls.
                int row = this.tabControls.IndexOf(tabControl);
                // A group that loses its selection (for example, its last tab removed) does not
                // become active, but the event is still raised.
                if (row >= 0 && tabControl.SelectedIndex >= 0)
                    this.activeRow = row;
                FireSelectionChange();
            });
            return tabControl;
        }

        /// <summary>
        /// With a brush the header is a TextBlock painted with it; without one the plain title
        /// string serves as the header.
        /// </summary>
        private static TabItem CreateTabPage(string text, Brush background)
        {
            TabItem tabItem = new TabItem
            {
                Margin = new Thickness(-2),
            };
            if (background != null)
                tabItem.Header = new TextBlock { Text = text, Background = background };
            else tabItem.Header = text;
            return tabItem;
        }

        /// <summary>
        /// Null only while activeRow is negative, which happens after Clear.
        /// </summary>
        private TabControl1 ActiveTabControl
        {
            get
            {
                if (this.activeRow < 0)
                    return null;
                return this.tabControls[this.activeRow];
            }
        }

        /// <summary>
        /// Returns the first tab in tc whose content equals c, or null when none does.
        /// </summary>
        private static TabItem GetTabPage(TabControl1 tc, Control c)
        {
            foreach (TabItem ti in tc.Items)
            {
                if (ti.Content.Equals(c))
                    return ti;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Number of tab groups, which equals the number of splitters plus one.
        /// </summary>
        private int GroupCount { get { return this.tabControls.Count; } }


        /// <summary>
        /// Builds a fresh context menu for group tc each time. With one group it offers only the
        /// two ways to add a second group, and only when tc has two or more tabs, since one tab is
        /// moved out. With several groups it offers moves toward neighbours that exist, splitting
        /// off a new group when tc has two or more tabs, and a switch of split orientation.
        /// </summary>
        private void ShowMenu(TabControl1 tc)
        {
            // Index is resolved now and captured by the menu lambdas, so it refers to the layout
            // as it was when the menu opened.
            int groupIndex = this.tabControls.IndexOf(tc);
            if (groupIndex < 0)
                return;
            if (this.GroupCount == 1)
            {
                if (tc.TabCount <= 1)
                    return;
                ContextMenu cm = new ContextMenu();
                MenuItem mi = new MenuItem { Header = "New horizontal tab group" };
                mi.Click += (sender, args) => this.AddSecondHorizontalTabGroup();
                cm.Items.Add(mi);

                mi = new MenuItem { Header = "New vertical tab group" };
                mi.Click += (sender, args) => this.AddSecondVerticalTabGroup();

                cm.Items.Add(mi);
                cm.IsOpen = true;
            }
            else
            {
                int tabsCount = tc.TabCount;
                ContextMenu cm = new ContextMenu();
                // The last group has no next neighbour, so the next-group moves are offered only
                // before it.
                if (groupIndex < this.GroupCount - 1)
                {
                    MenuItem mi = new MenuItem { Header = "Move to next tab group" };
                    mi.Click += (sender, args) =>  this.MoveToNextTabGroup(tc, groupIndex);
                    cm.Items.Add(mi);

                    // Moving all of one tab is the same as moving that tab, so the extra entry
                    // appears only for two or more.
                    if (tabsCount > 1)
                    {
                        mi = new MenuItem { Header = "Move all to next tab group" };
                        mi.Click += (sender, args) => this.MoveAllToNextTabGroup(tc, groupIndex);
                        cm.Items.Add(mi);
                    }
                }
                // The first group has no previous neighbour.
                if (groupIndex > 0)
                {
                    MenuItem mi = new MenuItem { Header = "Move to previous tab group" };
                    mi.Click += (sender, args) => this.MoveToPreviousTabGroup(tc, groupIndex);

                    cm.Items.Add(mi);
                    if (tabsCount > 1)
                    {

                        mi = new MenuItem { Header = "Move all to previous tab group" };
                        mi.Click += (sender, args) => this.MoveAllToPreviousTabGroup(tc, groupIndex);
                        cm.Items.Add(mi);
                    }
                }
                if (tabsCount > 1)
                {
                    MenuItem mi = new MenuItem { Header = "Create new tab group" };
                    mi.Click += (sender, args) => this.CreateNewTabGroup(tc, groupIndex);
                    cm.Items.Add(mi);
                }
                if (this.vertical)
                {
                    MenuItem mi = new MenuItem { Header = "Change to horizontal split" };
                    mi.Click += (sender, args) => ChangeToHorizontalSplit(tc, groupIndex);
                    cm.Items.Add(mi);
                }
                else
                {
                    MenuItem mi = new MenuItem { Header = "Change to vertical split" };
                    mi.Click += (sender, args) => ChangeToVerticalSplit(tc, groupIndex);
                    cm.Items.Add(mi);
                }
                cm.IsOpen = true;

            }
        }

        private void ChangeToVerticalSplit(TabControl1 tc, int groupIndex)
        {
            MessageBox.Show("Not implemented.");
        }

        private void ChangeToHorizontalSplit(TabControl1 tc, int groupIndex)
        {
            MessageBox.Show("Not implemented.");
        }

        /// <summary>
        /// Inserts a new group directly after groupIndex and moves tc's selected tab into it. The
        /// grid first gains a splitter slot and a star slot at its end, then every group and
        /// splitter from groupIndex+1 on is renumbered to 2*i and 2*i-1. Example: two columns
        /// groups at 0 and 2, splitting group 0 adds columns 3 and 4; i=1 puts splitter[0] at 1 and
        /// the new group at 2, i=2 puts the new splitter[1] at 3 and the old second group at 4.
        /// </summary>
        private void CreateNewTabGroup(TabControl1 tc, int groupIndex)
        {
            GridSplitter gridSplitter;
            if (this.vertical)
            {
                this.Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5)});
                this.Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });
                gridSplitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
                Grid.SetColumn(gridSplitter, this.Grid1.ColumnDefinitions.Count - 2);
                this.Grid1.Children.Add(gridSplitter);
                // The new splitter is appended at the end of the list; the renumbering loop below
                // moves splitters into slot order, so which physical splitter sits where does not
                // matter.
                this.gridSplitters.Add(gridSplitter);


                TabControl1 tabControl = this.CreateTabControl();
                tabControl.fireTabRegionMenu = ()=>this.ShowMenu(tabControl);
                this.tabControls.Insert(groupIndex + 1, tabControl);
                Grid.SetColumn(tabControl, this.Grid1.ColumnDefinitions.Count - 1);
                this.Grid1.Children.Add(tabControl);

                // Covers the new group and every group after it so each takes the slot its list
                // index now implies.
                for (int i = groupIndex + 1; i < this.GroupCount; i++)
                {
                    Grid.SetColumn(this.gridSplitters[i - 1], 2 * i - 1);
                    Grid.SetColumn(this.tabControls[i], 2 * i);
                }
                var selectedTabPage = (TabItem)tc.SelectedItem;
                tc.Items.Remove(selectedTabPage);
                this.tabControls[groupIndex + 1].Items.Add(selectedTabPage);

            }
            else
            {
                // Row counterpart of the column branch above, with the same renumbering.
                this.Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
                this.Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Star) });
                gridSplitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
                Grid.SetRow(gridSplitter, this.Grid1.RowDefinitions.Count - 2);
                this.Grid1.Children.Add(gridSplitter);
                this.gridSplitters.Add(gridSplitter);

                TabControl1 tabControl = this.CreateTabControl();
                tabControl.fireTabRegionMenu = ()=>this.ShowMenu(tabControl);
                this.tabControls.Insert(groupIndex + 1, tabControl);
                Grid.SetRow(tabControl, this.Grid1.RowDefinitions.Count - 1);
                this.Grid1.Children.Add(tabControl);


                for (int i = groupIndex + 1; i < this.GroupCount; i++)
                {
                    Grid.SetRow(this.gridSplitters[i - 1], 2 * i - 1);
                    Grid.SetRow(this.tabControls[i], 2 * i);
                }

                var selectedTabPage = (TabItem)tc.SelectedItem;
                tc.Items.Remove(selectedTabPage);
                this.tabControls[groupIndex + 1].Items.Add(selectedTabPage);
                
            }
        }

        /// <summary>
        /// Merges every tab of tc into the previous group and then deletes tc and the splitter
        /// before it. Tabs are copied out first so they can be re-added after being cleared from
        /// tc, while the loop walks the array. The last pair of definitions is dropped, keeping the
        /// star/5/star pattern, and later groups shift back two slots. Example: groups at 0,2,4 and
        /// merging group 1 removes group 1 and splitter[0], then group 2 moves 4→2 and splitter[1]
        /// 3→1.
        /// </summary>
        private void MoveAllToPreviousTabGroup(TabControl1 tc, int groupIndex)
        {
            var tabpages = new TabItem[tc.Items.Count];
            tc.Items.CopyTo(tabpages, 0);
            tc.Items.Clear();
            foreach (TabItem tabpage in tabpages)
                this.tabControls[groupIndex - 1].Items.Add(tabpage);

            this.Grid1.Children.Remove(tc);
            this.Grid1.Children.Remove(this.gridSplitters[groupIndex-1]);
            if (this.vertical)
            {

                int count = this.Grid1.ColumnDefinitions.Count;
                this.Grid1.ColumnDefinitions.RemoveAt(count - 1);
                this.Grid1.ColumnDefinitions.RemoveAt(count - 2);
                for (int i = groupIndex + 1; i < this.GroupCount; i++)
                {
                    Grid.SetColumn(this.tabControls[i], Grid.GetColumn(this.tabControls[i]) - 2);
                    // For i = groupIndex+1 this is the splitter after tc, moving into the slot
                    // freed by the removed splitter before it.
                    Grid.SetColumn(this.gridSplitters[i - 1], Grid.GetColumn(this.gridSplitters[i - 1]) - 2);
                }
            }
            else
            {
                int count = this.Grid1.RowDefinitions.Count;
                this.Grid1.RowDefinitions.RemoveAt(count - 1);
                this.Grid1.RowDefinitions.RemoveAt(count - 2);
                for (int i = groupIndex + 1; i < this.GroupCount; i++)
                {
                    Grid.SetRow(this.tabControls[i], Grid.GetRow(this.tabControls[i]) - 2);
                    Grid.SetRow(this.gridSplitters[i - 1], Grid.GetRow(this.gridSplitters[i - 1]) - 2);
                }

            }
            // List entries are removed only after the loop, because the loop's indices still refer
            // to the old list order.
            this.tabControls.RemoveAt(groupIndex);
            this.gridSplitters.RemoveAt(groupIndex - 1);
            // Active rows at or after the merged group move back one; an active tc thus maps to
            // the previous group that now holds its tabs.
            if (this.activeRow >= groupIndex)
                this.activeRow--;

        }
        /// <summary>
        /// Merges every tab of tc into the next group and deletes tc and the splitter after it.
        /// Example: groups at 0,2,4 and merging group 0 removes group 0 and splitter[0]; i=1 moves
        /// group 1 2→0 and splitter[1] 3→1, i=2 moves group 2 4→2 and has no splitter after it.
        /// </summary>
        private void MoveAllToNextTabGroup(TabControl1 tc, int groupIndex)
        {
            var tabpages = new TabItem[tc.Items.Count];
            tc.Items.CopyTo(tabpages, 0);
            tc.Items.Clear();
            foreach (TabItem tabpage in tabpages)
                this.tabControls[groupIndex + 1].Items.Add(tabpage);

            this.Grid1.Children.Remove(tc);
            this.Grid1.Children.Remove(this.gridSplitters[groupIndex]);
            if (this.vertical)
            {
                int count = this.Grid1.ColumnDefinitions.Count;
                this.Grid1.ColumnDefinitions.RemoveAt(count - 1);
                this.Grid1.ColumnDefinitions.RemoveAt(count - 2);
                for (int i = groupIndex + 1; i < this.GroupCount; i++)
                {
                    Grid.SetColumn(this.tabControls[i], Grid.GetColumn(this.tabControls[i]) - 2);
                    // The last group has no following splitter, so the index is checked against
                    // the splitter count.
                    if (i < this.gridSplitters.Count)
                    {
                        int index = Grid.GetColumn(this.gridSplitters[i]) - 2;
                        Grid.SetColumn(this.gridSplitters[i], index);
                    }
                }
            }
            else
            {
                int count = this.Grid1.RowDefinitions.Count;
                this.Grid1.RowDefinitions.RemoveAt(count - 1);
                this.Grid1.RowDefinitions.RemoveAt(count - 2);
                for (int i = groupIndex + 1; i < this.GroupCount; i++)
                {
                    Grid.SetRow(this.tabControls[i], Grid.GetRow(this.tabControls[i]) - 2);
                    if (i < this.gridSplitters.Count)
                    {
                        int index = Grid.GetRow(this.gridSplitters[i])-2;
                        Grid.SetRow(this.gridSplitters[i], index);
                    }
                }

            }
            this.tabControls.RemoveAt(groupIndex);
            this.gridSplitters.RemoveAt(groupIndex);
            // Only rows after tc shift; an active tc keeps its index, which now points to the next
            // group that took over its tabs.
            if (this.activeRow > groupIndex)
                this.activeRow--;
        }
        /// <summary>
        /// When tc holds a single tab, moving it would leave tc empty, so the whole group is merged
        /// away instead; otherwise only the selected tab moves.
        /// </summary>
        private void MoveToPreviousTabGroup(TabControl1 tc, int groupIndex)
        {
            int tabsCount = tc.TabCount;
            if (tabsCount == 1)
                this.MoveAllToPreviousTabGroup(tc, groupIndex);
            else
            {
                TabItem tabItem = (TabItem)tc.SelectedItem;
                tc.Items.Remove(tabItem);
                this.tabControls[groupIndex - 1].Items.Add(tabItem);
            }
        }
        /// <summary>
        /// Mirror of MoveToPreviousTabGroup: a single tab merges tc into the next group, otherwise
        /// only the selected tab moves.
        /// </summary>
        private void MoveToNextTabGroup(TabControl1 tc, int groupIndex)
        {
            int tabsCount = tc.TabCount;
            if (tabsCount == 1)
                this.MoveAllToNextTabGroup(tc, groupIndex);
            else
            {
                TabItem tabItem = (TabItem)tc.SelectedItem;
                tc.Items.Remove(tabItem);
                this.tabControls[groupIndex + 1].Items.Add(tabItem);
            }
        }

        /// <summary>
        /// Turns the single group into two stacked rows, star/5/star, with the first group staying
        /// in row 0 and the new one in row 2. ShowMenu calls this only when group 0 has two or more
        /// tabs, and group 0's selected tab is moved into the new group.
        /// </summary>
        private void AddSecondHorizontalTabGroup()
        {
            this.vertical = false;
            // Row definitions are rebuilt from scratch, so the grid starts from exactly three
            // rows.
            this.Grid1.RowDefinitions.Clear();
            this.Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Star) });
            this.Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            this.Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Star) });
            GridSplitter gridSplitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetRow(gridSplitter, 1);
            this.Grid1.Children.Add(gridSplitter);
            this.gridSplitters.Add(gridSplitter);
            TabControl1 tabControl = this.CreateTabControl();
            tabControl.fireTabRegionMenu = ()=>this.ShowMenu(tabControl);
            this.tabControls.Add(tabControl);
            Grid.SetRow(tabControl, 2);
            this.Grid1.Children.Add(tabControl);

            var selectedTabPage = (TabItem)tabControls[0].SelectedItem;
            tabControls[0].Items.Remove(selectedTabPage);
            tabControls[1].Items.Add(selectedTabPage);
        }
        /// <summary>
        /// Column counterpart of AddSecondHorizontalTabGroup: sets the vertical layout, rebuilds
        /// the columns as star/5/star and moves group 0's selected tab into the new right-hand
        /// group.
        /// </summary>
        private void AddSecondVerticalTabGroup()
        {
            this.vertical = true;
            this.Grid1.ColumnDefinitions.Clear();
            this.Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });
            this.Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            this.Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });
            GridSplitter gridSplitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(gridSplitter, 1);
            this.Grid1.Children.Add(gridSplitter);
            this.gridSplitters.Add(gridSplitter);
            TabControl1 tabControl = this.CreateTabControl();
            tabControl.fireTabRegionMenu = ()=>this.ShowMenu(tabControl);
            this.tabControls.Add(tabControl);
            Grid.SetColumn(tabControl, 2);
            this.Grid1.Children.Add(tabControl);

            var selectedTabPage = (TabItem)tabControls[0].SelectedItem;
            tabControls[0].Items.Remove(selectedTabPage);
            tabControls[1].Items.Add(selectedTabPage);
        }
    }
}
