using System.Windows;
using System.Windows.Controls;

namespace ObdaLio.Common
{
    /// <summary>
    /// Interaction logic for QcControl.xaml
    /// </summary>
    public partial class QcControl : UserControl
    {
        /// <summary>
        /// Loads QcControl.xaml, which defines no child elements.
        /// </summary>
        public QcControl()
        {
            InitializeComponent();
        }
    }
}
