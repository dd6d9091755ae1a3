/*
 * Shared drawing defaults: a small Arial font and a fixed palette of fourteen colours into which
 * any index, negative or not, maps by wrapping around.
 */
using System.Drawing;

namespace BaseLib.Forms.Base
{
    public static class FormUtil
    {
        public static readonly Font defaultFont = new Font("Arial", 8F);

        private static readonly Color[] predefinedColors =
        {
            Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Brown, Color.Magenta,
            Color.DarkCyan, Color.Olive, Color.Navy, Color.Crimson, Color.DarkGreen, Color.Gold, Color.SlateGray
        };

        /// <summary>
        /// Colour number i of a fixed palette, repeating after the last one.
        /// </summary>
        public static Color GetPredefinedColor(int i)
        {
            // The double modulo keeps negative indices in range; for i = -1, -1 % 14 is -1, plus
            // 14 gives 13, so the last colour is returned.
            return predefinedColors[((i % predefinedColors.Length) + predefinedColors.Length) % predefinedColors.Length];
        }
    }
}
