using System;
using System.IO;

namespace BaseLib.Num
{
    /// <summary>
    /// Piecewise-linear function through knots (x ascending). Beyond the first and last knot it
    /// extrapolates the end segments, or stays constant after FlattenEnds().
    /// </summary>
    public class LinearInterpolator
    {
        private double[] x;
        private double[] y;
        private bool flatEnds;

        public LinearInterpolator(double[] x, double[] y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>The constant function.</summary>
        public LinearInterpolator(double constant) : this(new[] { 0.0 }, new[] { constant })
        {
        }

        public LinearInterpolator(BinaryReader reader)
        {
            flatEnds = reader.ReadBoolean();
            int n = reader.ReadInt32();
            x = new double[n];
            y = new double[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = reader.ReadDouble();
                y[i] = reader.ReadDouble();
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(flatEnds);
            writer.Write(x.Length);
            for (int i = 0; i < x.Length; i++)
            {
                writer.Write(x[i]);
                writer.Write(y[i]);
            }
        }

        public double MinX => x[0];
        public double MaxX => x[x.Length - 1];

        public void FlattenEnds()
        {
            flatEnds = true;
        }

        /// <summary>Index of the segment start used for xx and the weight of the right knot.</summary>
        private int Segment(double xx, out double t)
        {
            int n = x.Length;
            if (n == 1 || flatEnds && xx <= x[0])
            {
                t = 0;
                return 0;
            }
            if (flatEnds && xx >= x[n - 1])
            {
                t = 1;
                return n - 2;
            }
            int i = Array.BinarySearch(x, xx);
            if (i < 0)
            {
                i = ~i - 1;
            }
            i = Math.Max(0, Math.Min(n - 2, i));
            t = (xx - x[i]) / (x[i + 1] - x[i]);
            return i;
        }

        public double Get(double xx)
        {
            int i = Segment(xx, out double t);
            return x.Length == 1 ? y[0] : y[i] + t * (y[i + 1] - y[i]);
        }

        /// <summary>Value at xx; dydx receives the slope there (0 on flat ends).</summary>
        public double Get(double xx, ref double dydx)
        {
            int i = Segment(xx, out double t);
            if (x.Length == 1)
            {
                dydx = 0;
                return y[0];
            }
            bool flat = flatEnds && (xx <= x[0] || xx >= x[x.Length - 1]);
            dydx = flat ? 0 : (y[i + 1] - y[i]) / (x[i + 1] - x[i]);
            return y[i] + t * (y[i + 1] - y[i]);
        }

        /// <summary>Value at xx; dyda receives the derivatives with respect to each knot value.</summary>
        public double Get(double xx, out double[] dyda)
        {
            dyda = new double[y.Length];
            int i = Segment(xx, out double t);
            if (x.Length == 1)
            {
                dyda[0] = 1;
                return y[0];
            }
            dyda[i] = 1 - t;
            dyda[i + 1] = t;
            return y[i] + t * (y[i + 1] - y[i]);
        }

        /// <summary>
        /// The shape (centred at 0, x in units of the width, height 1) moved to centre, stretched by
        /// fwhm and multiplied by intensity.
        /// </summary>
        public LinearInterpolator Scale(double centre, double fwhm, double intensity)
        {
            double[] x1 = new double[x.Length];
            double[] y1 = new double[y.Length];
            for (int i = 0; i < x.Length; i++)
            {
                x1[i] = centre + x[i] * fwhm;
                y1[i] = y[i] * intensity;
            }
            return new LinearInterpolator(x1, y1) { flatEnds = flatEnds };
        }

        public void Dispose()
        {
            x = null;
            y = null;
        }
    }
}
