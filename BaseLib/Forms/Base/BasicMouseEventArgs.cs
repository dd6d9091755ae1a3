using System;

namespace BaseLib.Forms.Base
{
    /// <summary>
    /// Mouse event handed to a BasicView: position, size of the view, modifier and button state.
    /// </summary>
    public class BasicMouseEventArgs : EventArgs
    {
        private readonly Action<string> showToolTip;

        public BasicMouseEventArgs(int x, int y, int width, int height, bool controlPressed, bool isMainButton,
            Action<string> showToolTip)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            ControlPressed = controlPressed;
            IsMainButton = isMainButton;
            this.showToolTip = showToolTip;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        public bool ControlPressed { get; }
        public bool IsMainButton { get; }

        /// <summary>
        /// Shows the text as tooltip of the hosting control (null or empty hides it).
        /// </summary>
        public void ViewToolTip(string text)
        {
            showToolTip?.Invoke(text);
        }
    }
}
