using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BaseLib.Mol;

namespace ObdaLio.AndromedaConf
{
    /// <summary>
    /// Editor of a taxonomy ID: a list of the known taxa (ID and scientific name) in which any ID
    /// can also be typed; the name of a known ID is shown beside it.
    /// </summary>
    public class TaxonomyControl : UserControl
    {
        private readonly ComboBox box = new ComboBox { IsEditable = true, MinWidth = 120 };
        private readonly TextBlock nameLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };

        public TaxonomyControl()
        {
            foreach (var item in TaxonomyItems.taxId2Item.OrderBy(p => p.Value.GetScientificName()))
            {
                box.Items.Add(item.Key.ToString(CultureInfo.InvariantCulture));
            }
            box.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdateName()));
            box.SelectionChanged += (s, e) => Dispatcher.BeginInvoke(new System.Action(UpdateName));
            var panel = new DockPanel();
            DockPanel.SetDock(box, Dock.Left);
            panel.Children.Add(box);
            panel.Children.Add(nameLabel);
            Content = panel;
        }

        /// <summary>
        /// The taxonomy ID in the box; 0 when the text is no number.
        /// </summary>
        public int Id
        {
            get { return int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : 0; }
            set
            {
                box.Text = value.ToString(CultureInfo.InvariantCulture);
                UpdateName();
            }
        }

        private void UpdateName()
        {
            nameLabel.Text = TaxonomyItems.taxId2Item.TryGetValue(Id, out TaxonomyItem item) ? item.GetScientificName() : "";
        }
    }
}
