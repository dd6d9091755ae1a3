using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Query
{
    /// <summary>
    /// Small modal window: the input element above OK and Cancel. OK closes with DialogResult
    /// true once Accept agrees.
    /// </summary>
    public abstract class QueryWindow : Window
    {
        protected QueryWindow(string title, UIElement input)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            Button ok = new Button { Content = "OK", Width = 70, Margin = new Thickness(4), IsDefault = true };
            Button cancel = new Button { Content = "Cancel", Width = 70, Margin = new Thickness(4), IsCancel = true };
            ok.Click += (s, e) =>
            {
                if (Accept())
                {
                    DialogResult = true;
                }
            };
            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            StackPanel panel = new StackPanel { Margin = new Thickness(6) };
            panel.Children.Add(input);
            panel.Children.Add(buttons);
            Content = panel;
        }

        /// <summary>
        /// Takes the input into the window's values; false keeps the window open.
        /// </summary>
        protected abstract bool Accept();

        protected static bool ParseInt(TextBox box, int min, int max, out int value)
        {
            return int.TryParse(box.Text.Trim(), out value) && value >= min && value <= max;
        }
    }
}
