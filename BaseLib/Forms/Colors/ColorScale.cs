using System;
using System.Drawing;

namespace BaseLib.Forms.Colors
{
    /// <summary>
    /// Maps values from 0 to Max onto a colour gradient (on a log scale at first, or linearly).
    /// </summary>
    public class ColorScale
    {
        private readonly float[] positions = { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f };
        private readonly Color[] colors = { Color.White, Color.Blue, Color.Cyan, Color.Lime, Color.Yellow, Color.Red };
        private bool isLogarithmic = true;

        public event ColorChangeHandler OnColorChange;

        /// <summary>
        /// Value mapped to the top colour; larger values get the top colour as well.
        /// </summary>
        public double Max { get; set; }

        public bool IsLogarithmic
        {
            get { return isLogarithmic; }
            set
            {
                isLogarithmic = value;
                FireColorChange();
            }
        }

        public int StopCount => colors.Length;
        public float GetStopPosition(int i) => positions[i];
        public Color GetStopColor(int i) => colors[i];

        public void SetStopColor(int i, Color c)
        {
            colors[i] = c;
            FireColorChange();
        }

        public void FireColorChange()
        {
            OnColorChange?.Invoke();
        }

        /// <summary>
        /// Raises Max to the largest of the values, so that none of them is cut off.
        /// </summary>
        public void Adjust(float[,] values)
        {
            foreach (float v in values)
            {
                if (v > Max)
                {
                    Max = v;
                }
            }
        }

        /// <summary>
        /// Position of the value on the gradient, from 0 to 1.
        /// </summary>
        public float GetFraction(float value)
        {
            if (!(Max > 0) || !(value > 0))
            {
                return 0;
            }
            double f = isLogarithmic ? Math.Log(1 + value) / Math.Log(1 + Max) : value / Max;
            return (float)Math.Min(1, f);
        }

        public Color GetColor(float value)
        {
            return GetColorAt(GetFraction(value));
        }

        public Color GetColorAt(float f)
        {
            int i = 1;
            while (i < positions.Length - 1 && f > positions[i])
            {
                i++;
            }
            float t = Math.Max(0, Math.Min(1, (f - positions[i - 1]) / (positions[i] - positions[i - 1])));
            Color a = colors[i - 1];
            Color b = colors[i];
            return Color.FromArgb((int)(a.R + t * (b.R - a.R)), (int)(a.G + t * (b.G - a.G)), (int)(a.B + t * (b.B - a.B)));
        }
    }
}
