/*
 * Evaluates a cubic spline through knot arrays, computing the second derivatives lazily and saving
 * or restoring them in binary form. CalcSpline solves the tridiagonal system for y2, and Write and
 * Interpolate both call it first while y2 is still null, so a spline built from knots needs no
 * explicit setup. The reader constructor restores y2 directly and never recomputes it. The
 * constant constructor has no knots, so Interpolate returns the constant. The binary layout is the
 * constant, the knot count, then x, Y and y2 for each knot, and the reader consumes them in the
 * order Write produces them.
 */
using System;
using System.IO;

namespace BaseLib.Num
{
    /// <summary>
    /// Cubic spline through knots x (ascending), Y with given first derivatives at both ends
    /// (values of 1e30 or more mean natural ends). Outside the knots the end values are held.
    /// </summary>
    public class CubicSpline
    {
        public double[] x;
        public double[] Y;
        /// <summary>
        /// Second derivatives at the knots; null until CalcSpline runs, unless the constant or
        /// reader constructor sets them.
        /// </summary>
        private double[] y2;
        private readonly double yp1;
        private readonly double ypn;
        private readonly double constant;

        public CubicSpline(double[] x, double[] y, double yp1, double ypn)
        {
            this.x = x;
            Y = y;
            this.yp1 = yp1;
            this.ypn = ypn;
        }

        /// <summary>A spline without knots that is constant everywhere.</summary>
        public CubicSpline(double constant)
        {
            x = new double[0];
            Y = new double[0];
            y2 = new double[0];
            this.constant = constant;
        }

        public CubicSpline(BinaryReader reader)
        {
            constant = reader.ReadDouble();
            int n = reader.ReadInt32();
            x = new double[n];
            Y = new double[n];
            y2 = new double[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = reader.ReadDouble();
                Y[i] = reader.ReadDouble();
                y2[i] = reader.ReadDouble();
            }
        }

        public void Write(BinaryWriter writer)
        {
            if (y2 == null)
            {
                CalcSpline();
            }
            writer.Write(constant);
            writer.Write(x.Length);
            for (int i = 0; i < x.Length; i++)
            {
                writer.Write(x[i]);
                writer.Write(Y[i]);
                writer.Write(y2[i]);
            }
        }

        public int Length => x.Length;

        /// <summary>Computes the second derivatives at the knots.</summary>
        public void CalcSpline()
        {
            int n = x.Length;
            y2 = new double[n];
            if (n < 2)
            {
                return;
            }
            double[] u = new double[n];
            if (yp1 >= 1e30)
            {
                // Natural end: zero second derivative and no correction term.
                y2[0] = u[0] = 0;
            }
            else
            {
                // Clamped end: this first row of the tridiagonal system forces the slope yp1 at
                // x[0].
                y2[0] = -0.5;
                u[0] = 3 / (x[1] - x[0]) * ((Y[1] - Y[0]) / (x[1] - x[0]) - yp1);
            }
            // Forward sweep of the tridiagonal decomposition. Here y2 and u hold the eliminated
            // coefficients, which the back substitution below turns into second derivatives.
            for (int i = 1; i < n - 1; i++)
            {
                double sig = (x[i] - x[i - 1]) / (x[i + 1] - x[i - 1]);
                double p = sig * y2[i - 1] + 2;
                y2[i] = (sig - 1) / p;
                u[i] = (Y[i + 1] - Y[i]) / (x[i + 1] - x[i]) - (Y[i] - Y[i - 1]) / (x[i] - x[i - 1]);
                u[i] = (6 * u[i] / (x[i + 1] - x[i - 1]) - sig * u[i - 1]) / p;
            }
            double qn, un;
            if (ypn >= 1e30)
            {
                qn = un = 0;
            }
            else
            {
                qn = 0.5;
                un = 3 / (x[n - 1] - x[n - 2]) * (ypn - (Y[n - 1] - Y[n - 2]) / (x[n - 1] - x[n - 2]));
            }
            y2[n - 1] = (un - qn * u[n - 2]) / (qn * y2[n - 2] + 1);
            // Back substitution from the last knot down to the first.
            for (int k = n - 2; k >= 0; k--)
            {
                y2[k] = y2[k] * y2[k + 1] + u[k];
            }
        }

        public double Interpolate(double xx)
        {
            int n = x.Length;
            if (n == 0)
            {
                return constant;
            }
            if (n == 1 || xx <= x[0])
            {
                return Y[0];
            }
            if (xx >= x[n - 1])
            {
                return Y[n - 1];
            }
            if (y2 == null)
            {
                CalcSpline();
            }
            // An exact knot hit returns its own value. Otherwise the complement of the result is
            // the index of the first knot above xx, so klo is the knot below it. For example, x =
            // {0, 1, 2} and xx = 1.5 give ~2, so klo = 1 and khi = 2.
            int klo = Array.BinarySearch(x, xx);
            if (klo >= 0)
            {
                return Y[klo];
            }
            klo = ~klo - 1;
            int khi = klo + 1;
            double h = x[khi] - x[klo];
            double a = (x[khi] - xx) / h;
            double b = (xx - x[klo]) / h;
            // a and b are the linear weights of the two knots and sum to 1. The cubic terms vanish
            // at both knots, so the curve passes exactly through Y[klo] and Y[khi].
            return a * Y[klo] + b * Y[khi] + ((a * a * a - a) * y2[klo] + (b * b * b - b) * y2[khi]) * h * h / 6;
        }
    }
}
