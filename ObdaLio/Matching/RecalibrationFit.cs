using System;
using BaseLib.Num;

namespace ObdaLio.Matching
{
    /// <summary>
    /// Additive models of the mass error: piecewise-linear curves over retention time and m/z on
    /// given knot grids, plus a polynomial in the intensity term, fitted by least squares
    /// (Levenberg-Marquardt from the given start values).
    /// </summary>
    public static class RecalibrationFit
    {
        private const double epsilon = 1e-8;

        /// <summary>One curve over x: init holds one start value per knot of grid.</summary>
        public static void SmoothCurves1D(double[] x, double[] y, out double[] fitted, out LinearInterpolator curve,
            double[] grid, double[] init)
        {
            Basis bx = new Basis(grid, x);
            double[] a = (double[])init.Clone();
            Fit(y, a, (i, p) => bx.Get(i, p, 0, 0));
            fitted = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                fitted[i] = bx.Get(i, a, 0, 0);
            }
            curve = new LinearInterpolator(grid, a);
        }

        /// <summary>
        /// y = f(x) + g(z): init holds the knot values of f on xGrid, then those of g on zGrid after
        /// its first knot, which is held at 0 so that the offset belongs to f.
        /// </summary>
        public static void SmoothCurves2D(double[] x, double[] z, double[] y, out double[] fittedX, out double[] fittedZ,
            out LinearInterpolator curveX, out LinearInterpolator curveZ, double[] xGrid, double[] zGrid, double[] init)
        {
            Basis bx = new Basis(xGrid, x);
            Basis bz = new Basis(zGrid, z);
            int nx = xGrid.Length;
            double[] a = (double[])init.Clone();
            Fit(y, a, (i, p) => bx.Get(i, p, 0, 0) + bz.Get(i, p, nx, 1));
            Finish2D(bx, bz, a, x.Length, out fittedX, out fittedZ, out curveX, out curveZ);
        }

        /// <summary>
        /// y = f(x) + g(z) + h(w) with h a polynomial without constant whose degree is the number of
        /// start values beyond those of SmoothCurves2D; all terms are fitted together, the fit being
        /// restarted from its result iterations times.
        /// </summary>
        public static void SmoothCurves3D(double[] x, double[] z, double[] w, double[] y, out double[] fittedX,
            out double[] fittedZ, out double[] fittedW, out LinearInterpolator curveX, out LinearInterpolator curveZ,
            out LinearInterpolator curveW, double[] xGrid, double[] zGrid, double[] init, int iterations)
        {
            Basis bx = new Basis(xGrid, x);
            Basis bz = new Basis(zGrid, z);
            int nx = xGrid.Length, n = y.Length;
            int n2 = nx + zGrid.Length - 1;
            double[] a = (double[])init.Clone();
            for (int it = 0; it < iterations; it++)
            {
                Fit(y, a, (i, p) => bx.Get(i, p, 0, 0) + bz.Get(i, p, nx, 1) + Poly(p, n2, w[i]));
            }
            fittedW = new double[n];
            Finish2D(bx, bz, a, n, out fittedX, out fittedZ, out curveX, out curveZ);
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                fittedW[i] = Poly(a, n2, w[i]);
                min = Math.Min(min, w[i]);
                max = Math.Max(max, w[i]);
            }
            const int steps = 100;
            double[] gx = new double[steps + 1], gy = new double[steps + 1];
            for (int k = 0; k <= steps; k++)
            {
                gx[k] = min + (max - min) * k / steps;
                gy[k] = Poly(a, n2, gx[k]);
            }
            curveW = max > min ? new LinearInterpolator(gx, gy) : new LinearInterpolator(Poly(a, n2, min));
        }

        private static void Finish2D(Basis bx, Basis bz, double[] a, int n, out double[] fittedX, out double[] fittedZ,
            out LinearInterpolator curveX, out LinearInterpolator curveZ)
        {
            int nx = bx.grid.Length;
            fittedX = new double[n];
            fittedZ = new double[n];
            for (int i = 0; i < n; i++)
            {
                fittedX[i] = bx.Get(i, a, 0, 0);
                fittedZ[i] = bz.Get(i, a, nx, 1);
            }
            double[] ax = new double[nx];
            Array.Copy(a, ax, nx);
            double[] az = new double[bz.grid.Length];
            Array.Copy(a, nx, az, 1, az.Length - 1);
            curveX = new LinearInterpolator(bx.grid, ax);
            curveZ = new LinearInterpolator(bz.grid, az);
        }

        /// <summary>Sum of c[start + k] x^(k + 1) over the coefficients from start on.</summary>
        private static double Poly(double[] c, int start, double x)
        {
            double s = 0, p = 1;
            for (int k = start; k < c.Length; k++)
            {
                p *= x;
                s += c[k] * p;
            }
            return s;
        }

        private static void Fit(double[] y, double[] a, Func<int, double[], double> f)
        {
            if (a.Length == 0 || y.Length == 0)
            {
                return;
            }
            double[] index = new double[y.Length];
            for (int i = 0; i < index.Length; i++)
            {
                index[i] = i;
            }
            NumUtils.FitNonlin(index, y, null, a, null, null, out double _, (x, p) => f((int)x, p), epsilon, 1);
        }

        /// <summary>
        /// For each point, the knot segment of the grid it lies in and its weight on the right knot
        /// (linear extrapolation beyond the ends).
        /// </summary>
        private class Basis
        {
            internal readonly double[] grid;
            private readonly int[] seg;
            private readonly double[] t;

            internal Basis(double[] grid, double[] x)
            {
                this.grid = grid;
                seg = new int[x.Length];
                t = new double[x.Length];
                int n = grid.Length;
                for (int i = 0; i < x.Length && n > 1; i++)
                {
                    int k = Array.BinarySearch(grid, x[i]);
                    k = k < 0 ? ~k - 1 : k;
                    k = Math.Max(0, Math.Min(n - 2, k));
                    seg[i] = k;
                    t[i] = (x[i] - grid[k]) / (grid[k + 1] - grid[k]);
                }
            }

            /// <summary>
            /// Curve value at point i; knot k has the value a[start + k - skip], knots below skip
            /// are 0.
            /// </summary>
            internal double Get(int i, double[] a, int start, int skip)
            {
                if (grid.Length == 1)
                {
                    return skip > 0 ? 0 : a[start];
                }
                int k = seg[i];
                double v0 = k < skip ? 0 : a[start + k - skip];
                double v1 = k + 1 < skip ? 0 : a[start + k + 1 - skip];
                return v0 + t[i] * (v1 - v0);
            }
        }
    }
}
