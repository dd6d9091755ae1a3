/*
 * A whole-number input built in code from a text box docked beside a two-row grid of repeat
 * buttons. Every change goes through the Value setter, whether it comes from the buttons, typed
 * text or new bounds. The setter clamps the number to Minimum..Maximum, rewrites the text box, and
 * raises the bubbling ValueChanged event only when the stored number actually differs.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BaseLib.Wpf
{
    /// <summary>
    /// Whole-number spinner: a text box with up and down buttons, Value kept within Minimum and
    /// Maximum; ValueChanged is raised whenever Value changes.
    /// </summary>
    public class NumericUpDownControl : UserControl
    {
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NumericUpDownControl));

        private readonly TextBox textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        private decimal value;
        private decimal minimum;
        private decimal maximum = 100;

        public NumericUpDownControl()
        {
            RepeatButton up = new RepeatButton { Content = "\u25B2", FontSize = 6 };
            RepeatButton down = new RepeatButton { Content = "\u25BC", FontSize = 6 };
            // Value++ reads the getter and assigns through the setter, so stepping past Maximum is
            // clamped back and raises no event.
            up.Click += (s, e) => Value++;
            down.Click += (s, e) => Value--;
            // Typed text is committed only when the box loses focus or Enter is pressed, not on
            // each keystroke.
            textBox.LostFocus += (s, e) => ReadText();
            textBox.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    ReadText();
                }
            };
            Grid buttons = new Grid { Width = 16 };
            buttons.RowDefinitions.Add(new RowDefinition());
            buttons.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(down, 1);
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(textBox);
            Content = panel;
            textBox.Text = "0";
        }

        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public decimal Value
        {
            get { return value; }
            set
            {
                // With Minimum 0 and Maximum 100, setting 150 stores 100 and setting -3 stores 0.
                decimal v = Math.Max(minimum, Math.Min(maximum, value));
                // The text is rewritten before the equality check, so a typed 150 is shown as 100
                // even when Value was already 100.
                textBox.Text = v.ToString(CultureInfo.InvariantCulture);
                if (v == this.value)
                {
                    return;
                }
                this.value = v;
                RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));
            }
        }

        public decimal Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                // Reassigning the current value re-clamps it to the new bound and raises
                // ValueChanged if it moves.
                Value = this.value;
            }
        }

        public decimal Maximum
        {
            get { return maximum; }
            set
            {
                maximum = value;
                Value = this.value;
            }
        }

        /// <summary>
        /// Takes a typed number; anything else restores the shown value.
        /// </summary>
        private void ReadText()
        {
            decimal v;
            if (decimal.TryParse(textBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out v))
            {
                // Math.Round on a decimal rounds halves to even, so 2.5 becomes 2 and 3.5 becomes
                // 4 before the setter clamps the result.
                Value = Math.Round(v);
            }
            else
            {
                textBox.Text = value.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
