using System;
using System.Collections.Generic;
using BaseLib.Num;

namespace Utils.Num
{
    public static class NumUtil
    {
        public static double RoundDecimals(double x, int decimals)
        {
            return NumUtils.RoundDecimals(x, decimals);
        }

        /// <summary>Cuts x into consecutive pieces of n elements (the last may be shorter).</summary>
        public static T[][] Cut<T>(T[] x, int n)
        {
            T[][] result = new T[(x.Length + n - 1) / n][];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new T[Math.Min(n, x.Length - i * n)];
                Array.Copy(x, i * n, result[i], 0, result[i].Length);
            }
            return result;
        }

        /// <summary>
        /// Solves a x = b by Gaussian elimination with partial pivoting. Unknowns without a usable
        /// pivot (a singular system) are set to 0.
        /// </summary>
        public static double[] SolveLinearEquation(double[,] a, double[] b)
        {
            int n = b.Length;
            double[,] m = (double[,])a.Clone();
            double[] r = (double[])b.Clone();
            int[] pivotRow = new int[n];
            double scale = 0;
            foreach (double v in m)
            {
                scale = Math.Max(scale, Math.Abs(v));
            }
            int row = 0;
            for (int col = 0; col < n; col++)
            {
                pivotRow[col] = -1;
                int p = row;
                for (int i = row + 1; i < n; i++)
                {
                    if (Math.Abs(m[i, col]) > Math.Abs(m[p, col]))
                    {
                        p = i;
                    }
                }
                if (row >= n || Math.Abs(m[p, col]) <= 1e-12 * scale)
                {
                    continue;
                }
                for (int j = 0; j < n; j++)
                {
                    double t = m[p, j];
                    m[p, j] = m[row, j];
                    m[row, j] = t;
                }
                double tr = r[p];
                r[p] = r[row];
                r[row] = tr;
                for (int i = row + 1; i < n; i++)
                {
                    double f = m[i, col] / m[row, col];
                    for (int j = col; j < n; j++)
                    {
                        m[i, j] -= f * m[row, j];
                    }
                    r[i] -= f * r[row];
                }
                pivotRow[col] = row++;
            }
            double[] x = new double[n];
            for (int col = n - 1; col >= 0; col--)
            {
                int i = pivotRow[col];
                if (i < 0)
                {
                    continue;
                }
                double s = r[i];
                for (int j = col + 1; j < n; j++)
                {
                    s -= m[i, j] * x[j];
                }
                x[col] = s / m[i, col];
            }
            return x;
        }

        /// <summary>Indices of the finite entries.</summary>
        public static int[] ValidEntries(double[] x)
        {
            List<int> valid = new List<int>();
            for (int i = 0; i < x.Length; i++)
            {
                if (!double.IsNaN(x[i]) && !double.IsInfinity(x[i]))
                {
                    valid.Add(i);
                }
            }
            return valid.ToArray();
        }

        /// <summary>Position of the vertex of the parabola through the points index-1, index, index+1.</summary>
        public static double CalcMaxPos(double[] x, double[] y, int index)
        {
            if (index <= 0 || index >= x.Length - 1)
            {
                return x[index];
            }
            double x1 = x[index - 1], x2 = x[index], x3 = x[index + 1];
            double y1 = y[index - 1], y2 = y[index], y3 = y[index + 1];
            double denom = (x2 - x1) * (y2 - y3) - (x2 - x3) * (y2 - y1);
            if (denom == 0)
            {
                return x2;
            }
            return x2 - 0.5 * ((x2 - x1) * (x2 - x1) * (y2 - y3) - (x2 - x3) * (x2 - x3) * (y2 - y1)) / denom;
        }

        /// <summary>
        /// The relative m/z correction of the mass range's spline at mz: the spline holds the
        /// correction in ppm (isPpm) or in Th, so the corrected value is mz * (1 + result).
        /// </summary>
        public static double RelativeCorrectionSpline(double mz, CubicSpline[] splines, int rangeIndex, bool isPpm)
        {
            if (splines == null || rangeIndex < 0 || rangeIndex >= splines.Length)
            {
                return 0;
            }
            double c = splines[rangeIndex].Interpolate(mz);
            return isPpm ? c * 1e-6 : c / mz;
        }

        /// <summary>
        /// Least squares line through the origin, y = a x, weighted by 1/sig^2 (sig null: equal
        /// weights). siga is the standard error of a, chi2 the weighted residual sum of squares and
        /// sigdat the residual standard deviation.
        /// </summary>
        public static void FitOrigin(double[] x, double[] y, double[] sig, out double a, out double siga, out double chi2,
            out double sigdat)
        {
            double sxx = 0, sxy = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double w = sig == null ? 1 : 1 / (sig[i] * sig[i]);
                sxx += w * x[i] * x[i];
                sxy += w * x[i] * y[i];
            }
            a = sxy / sxx;
            chi2 = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double w = sig == null ? 1 : 1 / (sig[i] * sig[i]);
                chi2 += w * (y[i] - a * x[i]) * (y[i] - a * x[i]);
            }
            sigdat = x.Length > 1 ? Math.Sqrt(chi2 / (x.Length - 1)) : double.NaN;
            siga = Math.Sqrt(1 / sxx) * (sig == null ? sigdat : 1);
        }
    }
}
