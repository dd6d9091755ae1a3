/*
 * Hosts the periodic table control in a window and forwards a write-only element callback to it.
 */
using System;
using System.Windows;
using BaseLib.Mol;

namespace ObdaLio.AndromedaConf
{
    /// <summary>
    /// Interaction logic for PeriodicTableWindow.xaml
    /// </summary>
    public partial class PeriodicTableWindow
    {
        public Action<ChemElement> Act { set { PeriodicTable.Act = value; } }

        public PeriodicTableWindow()
        {
            InitializeComponent();
        }
    }
}
