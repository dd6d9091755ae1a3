// Stand-in for the Microsoft Ribbon for WPF library (RibbonControlsLibrary.dll): each class of
// namespace Microsoft.Windows.Controls.Ribbon is the .NET class of the same name in
// System.Windows.Controls.Ribbon, keeping that class's look (its default style).
using System.Windows;

namespace Microsoft.Windows.Controls.Ribbon
{
    /// <summary>
    /// As a subclass of the .NET Framework Ribbon, this class is also a
    /// System.Windows.Controls.Ribbon.Ribbon and has that class's members and behavior. In the
    /// library, the class of this name is a separate type.
    /// </summary>
    public class Ribbon : System.Windows.Controls.Ribbon.Ribbon
    {
        static Ribbon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Ribbon),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.Ribbon)));
        }
    }

    public class RibbonWindow : System.Windows.Controls.Ribbon.RibbonWindow
    {
        static RibbonWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonWindow),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonWindow)));
        }
    }

    public class RibbonTab : System.Windows.Controls.Ribbon.RibbonTab
    {
        static RibbonTab()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonTab),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonTab)));
        }
    }

    public class RibbonGroup : System.Windows.Controls.Ribbon.RibbonGroup
    {
        static RibbonGroup()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonGroup),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonGroup)));
        }
    }

    public class RibbonButton : System.Windows.Controls.Ribbon.RibbonButton
    {
        static RibbonButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonButton),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonButton)));
        }
    }

    public class RibbonSplitButton : System.Windows.Controls.Ribbon.RibbonSplitButton
    {
        static RibbonSplitButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonSplitButton),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonSplitButton)));
        }
    }

    public class RibbonMenuItem : System.Windows.Controls.Ribbon.RibbonMenuItem
    {
        static RibbonMenuItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonMenuItem),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonMenuItem)));
        }
    }

    public class RibbonToggleButton : System.Windows.Controls.Ribbon.RibbonToggleButton
    {
        static RibbonToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonToggleButton),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonToggleButton)));
        }
    }

    public class RibbonTextBox : System.Windows.Controls.Ribbon.RibbonTextBox
    {
        static RibbonTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonTextBox),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonTextBox)));
        }
    }

    public class RibbonControlGroup : System.Windows.Controls.Ribbon.RibbonControlGroup
    {
        static RibbonControlGroup()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonControlGroup),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonControlGroup)));
        }
    }

    public class RibbonSeparator : System.Windows.Controls.Ribbon.RibbonSeparator
    {
        static RibbonSeparator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonSeparator),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonSeparator)));
        }
    }

    public class RibbonApplicationMenu : System.Windows.Controls.Ribbon.RibbonApplicationMenu
    {
        static RibbonApplicationMenu()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonApplicationMenu),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonApplicationMenu)));
        }
    }

    public class RibbonApplicationMenuItem : System.Windows.Controls.Ribbon.RibbonApplicationMenuItem
    {
        static RibbonApplicationMenuItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonApplicationMenuItem),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonApplicationMenuItem)));
        }
    }

    public class RibbonQuickAccessToolBar : System.Windows.Controls.Ribbon.RibbonQuickAccessToolBar
    {
        static RibbonQuickAccessToolBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonQuickAccessToolBar),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Ribbon.RibbonQuickAccessToolBar)));
        }
    }

}
