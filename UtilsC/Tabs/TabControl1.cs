using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace UtilsC.Tabs
{
    /// <summary>
    /// TabControl of one tab group of MultiTabControl: reports a right click on the tab headers
    /// through fireTabRegionMenu, and its own selection changes (not those bubbling up from
    /// controls inside the tabs) to the handlers given to AddSelectionChange.
    /// </summary>
    public class TabControl1 : TabControl
    {
        public Action fireTabRegionMenu;

        public int TabCount => Items.Count;

        public void AddSelectionChange(SelectionChangedEventHandler handler)
        {
            SelectionChanged += (sender, e) =>
            {
                if (e.OriginalSource == this)
                {
                    handler(sender, e);
                }
            };
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            for (DependencyObject d = e.OriginalSource as DependencyObject; d != null && d != this;
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is TabPanel)
                {
                    fireTabRegionMenu?.Invoke();
                    e.Handled = true;
                    return;
                }
            }
        }
    }
}
