/*
 * Display-only element tile whose write-only setters put the atomic number, prefixed with "Z=", a
 * name and a symbol into three text blocks.
 */
using System.Windows;
using System.Windows.Controls;
using BaseLib.Param;


namespace ObdaLio.AndromedaConf
{
    /// <summary>
    /// Interaction logic for ElementControl.xaml
    /// </summary>
    public partial class ElementControl : UserControl
    {
        public ElementControl()
        {
            InitializeComponent();
        }

        public int Z
        {
            set
            {
                ZLabel.Text = "Z=" + value;
            }
        }

        /// <summary>
        /// Like Z and Symbol, Name1 only writes its label; nothing here reads the text back.
        /// </summary>
        public string Name1
        {
            set
            {
                NameLabel.Text = value;
            }
        }

        public string Symbol
        {
            set
            {
                SymbolLabel.Text = value;
            }

        }
    }
}
