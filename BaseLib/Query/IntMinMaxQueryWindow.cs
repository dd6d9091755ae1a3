/*
 * Reads two integers, each from min to max inclusive, with the first not above the second. The
 * public constructor creates both boxes and chains them through the private one, so the base
 * window receives the row and Accept keeps the boxes. Value1 and Value2 start as the given values,
 * which are not range-checked, so a cancelled window reports them unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace BaseLib.Query
{
    /// <summary>
    /// Asks for two whole numbers from min to max, the first not above the second.
    /// </summary>
    public class IntMinMaxQueryWindow : QueryWindow
    {
        private readonly TextBox box1;
        private readonly TextBox box2;
        private readonly int min;
        private readonly int max;

        public IntMinMaxQueryWindow(int value1, int value2, int min, int max)
            : this(new TextBox { Text = "" + value1, Width = 80 }, new TextBox { Text = "" + value2, Width = 80 }, min, max)
        {
            Value1 = value1;
            Value2 = value2;
        }

        private IntMinMaxQueryWindow(TextBox box1, TextBox box2, int min, int max)
            : base("Enter a range (" + min + " - " + max + ")", Row(box1, box2))
        {
            this.box1 = box1;
            this.box2 = box2;
            this.min = min;
            this.max = max;
        }

        private static UIElement Row(TextBox box1, TextBox box2)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Label { Content = "From" });
            row.Children.Add(box1);
            row.Children.Add(new Label { Content = "to" });
            row.Children.Add(box2);
            return row;
        }

        public int Value1 { get; private set; }
        public int Value2 { get; private set; }

        protected override bool Accept()
        {
            int v1, v2;
            // With a range of 1 to 10, "3" and "7" are accepted, "7" and "3" are refused because
            // they are out of order, and "0" is refused as out of range. If the first box fails,
            // the second is not parsed.
            if (!ParseInt(box1, min, max, out v1) || !ParseInt(box2, min, max, out v2) || v1 > v2)
            {
                return false;
            }
            // Both values are written only after both checks pass, so a refused OK never leaves
            // them half updated.
            Value1 = v1;
            Value2 = v2;
            return true;
        }
    }
}
