/*
 * The first constructor takes the kernel bandwidth from the covariance and the count of the given
 * data, while the second accepts them from the caller. The constructor bins target and decoy hits
 * linearly on a 200 by 200 grid that extends three kernel widths beyond the data. It smooths both
 * grids with a truncated Gaussian kernel in parallel and turns their ratio into the stored grid.
 * GetValue clamps a point to that grid and interpolates bilinearly. IsValid reports whether the
 * grid holds numbers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BaseLib.Num;

namespace Utils.Num
{
    /// <summary>
    /// Posterior error probability as a function of two variables (x = score, y = a second
    /// property) from target (correct) and decoy hits: the ratio of the decoy to the target
    /// kernel density sums, on a grid, clipped to [0, 1] and made non-increasing in x. A cell
    /// without hits of either kind takes the value of the cell above it in x (0 at the top).
    /// </summary>
    public class BayesianInversion2D
    {
        /// <summary>
        /// Number of grid points along each axis.
        /// </summary>
        private const int dim = 200;
        private readonly double xmin;
        private readonly double ymin;
        private readonly double xStep;
        private readonly double yStep;
        private readonly double[,] pep;
        private readonly bool valid;

        public BayesianInversion2D(List<double> x, List<double> y, List<bool> correct, int nthreads)
            : this(x, y, correct, nthreads, x.Count, Covariance(x, y))
        {
        }

        /// <summary>
        /// The kernel is a Gaussian with covariance cov * ndata^(-1/3) (Scott's rule in two
        /// dimensions); cov and ndata describe the data the bandwidth is taken from.
        /// </summary>
        public BayesianInversion2D(List<double> x, List<double> y, List<bool> correct, int nthreads, int ndata,
            double[,] cov)
        {
            int n = x.Count;
            // With no data, pep stays null and valid stays false.
            if (n == 0)
            {
                return;
            }
            // With ndata at least 2, e.g. ndata = 1000, this gives f = 0.1.
            double f = Math.Pow(Math.Max(ndata, 2), -1.0 / 3);
            // A variance that is not positive is replaced by f alone, as if the variance were 1,
            // and then the covariance term is dropped.
            double h11 = cov[0, 0] > 0 ? cov[0, 0] * f : f;
            double h22 = cov[1, 1] > 0 ? cov[1, 1] * f : f;
            double h12 = cov[0, 0] > 0 && cov[1, 1] > 0 ? cov[0, 1] * f : 0;
            double det = h11 * h22 - h12 * h12;
            // Also catches NaN; dropping the correlation keeps the kernel a proper Gaussian.
            if (!(det > 0))
            {
                h12 = 0;
                det = h11 * h22;
            }
            double sx = Math.Sqrt(h11), sy = Math.Sqrt(h22);
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            for (int k = 0; k < n; k++)
            {
                x0 = Math.Min(x0, x[k]);
                x1 = Math.Max(x1, x[k]);
                y0 = Math.Min(y0, y[k]);
                y1 = Math.Max(y1, y[k]);
            }
            xmin = x0 - 3 * sx;
            ymin = y0 - 3 * sy;
            // The range plus margins is split into 199 intervals: x in [0, 10] with sx = 0.5 gives
            // xmin = -1.5 and xStep = 13 / 199 ≈ 0.065.
            xStep = (x1 + 3 * sx - xmin) / (dim - 1);
            yStep = (y1 + 3 * sy - ymin) / (dim - 1);
            double[][,] counts = { new double[dim, dim], new double[dim, dim] };
            for (int k = 0; k < n; k++)
            {
                double gx = (x[k] - xmin) / xStep, gy = (y[k] - ymin) / yStep;
                // Clamping to dim - 2 lets a point on the upper edge (gx = 199) put its full
                // weight, fx = 1, into the last cell.
                int ix = Math.Min((int)gx, dim - 2), iy = Math.Min((int)gy, dim - 2);
                double fx = gx - ix, fy = gy - iy;
                double[,] c = counts[correct[k] ? 0 : 1];
                // Each hit is spread over four neighbouring cells with weights summing to 1: gx =
                // 3.25 and gy = 7.5 give 0.375 at [3,7], 0.125 at [4,7], 0.375 at [3,8] and 0.125
                // at [4,8].
                c[ix, iy] += (1 - fx) * (1 - fy);
                c[ix + 1, iy] += fx * (1 - fy);
                c[ix, iy + 1] += (1 - fx) * fy;
                c[ix + 1, iy + 1] += fx * fy;
            }
            // The kernel is cut off at four standard deviations, counted in cells and capped at
            // the grid size.
            int rx = Math.Min((int)Math.Ceiling(4 * sx / xStep), dim);
            int ry = Math.Min((int)Math.Ceiling(4 * sy / yStep), dim);
            double[,] kernel = new double[2 * rx + 1, 2 * ry + 1];
            for (int u = -rx; u <= rx; u++)
            {
                for (int v = -ry; v <= ry; v++)
                {
                    double dx = u * xStep, dy = v * yStep;
                    // The exponent uses the inverse of the bandwidth matrix; the kernel is not
                    // normalized, which cancels in the decoy to target ratio because both grids
                    // use the same kernel.
                    kernel[u + rx, v + ry] = Math.Exp(-0.5 * (h22 * dx * dx - 2 * h12 * dx * dy + h11 * dy * dy) / det);
                }
            }
            double[][,] dens = { new double[dim, dim], new double[dim, dim] };
            Parallel.For(0, 2, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, nthreads) },
                c => Convolute(counts[c], kernel, rx, ry, dens[c]));
            pep = new double[dim, dim];
            for (int j = 0; j < dim; j++)
            {
                for (int i = dim - 1; i >= 0; i--)
                {
                    // The ratio is capped at 1; decoy density without target density gives 1, and
                    // neither gives 0.
                    double p = dens[0][i, j] > 0 ? Math.Min(1, dens[1][i, j] / dens[0][i, j]) : dens[1][i, j] > 0 ? 1 : 0;
                    // Walking from the highest x downwards keeps the maximum: p = 0.2 at i = 198
                    // and 0.05 at i = 197 store 0.2 in both cells.
                    pep[i, j] = i < dim - 1 ? Math.Max(p, pep[i + 1, j]) : p;
                }
            }
            // Only the two corner cells are checked for NaN.
            valid = !double.IsNaN(pep[0, 0]) && !double.IsNaN(pep[dim - 1, dim - 1]);
        }

        private static double[,] Covariance(IList<double> x, IList<double> y)
        {
            double[,] data = new double[x.Count, 2];
            for (int i = 0; i < x.Count; i++)
            {
                data[i, 0] = x[i];
                data[i, 1] = y[i];
            }
            // With fewer than two points, a zero covariance makes the constructor fall back to f
            // for both variances.
            return x.Count > 1 ? NumUtils.CalcCovariance(data) : new double[2, 2];
        }

        /// <summary>
        /// Adds a copy of the kernel, weighted by each nonzero count, around its cell, cut off at
        /// the grid edges.
        /// </summary>
        private static void Convolute(double[,] counts, double[,] kernel, int rx, int ry, double[,] result)
        {
            for (int i = 0; i < dim; i++)
            {
                for (int j = 0; j < dim; j++)
                {
                    double c = counts[i, j];
                    if (c == 0)
                    {
                        continue;
                    }
                    for (int k = Math.Max(0, i - rx); k <= Math.Min(dim - 1, i + rx); k++)
                    {
                        for (int l = Math.Max(0, j - ry); l <= Math.Min(dim - 1, j + ry); l++)
                        {
                            result[k, l] += c * kernel[k - i + rx, l - j + ry];
                        }
                    }
                }
            }
        }

        public bool IsValid()
        {
            return valid;
        }

        /// <summary>The posterior error probability at (x, y), interpolated bilinearly on the grid.</summary>
        public double GetValue(double x, double y)
        {
            // Positions outside the grid take the edge value; a NaN coordinate stays NaN through
            // Math.Max and Math.Min and returns 1.
            double gx = Math.Max(0, Math.Min(dim - 1, (x - xmin) / xStep));
            double gy = Math.Max(0, Math.Min(dim - 1, (y - ymin) / yStep));
            if (double.IsNaN(gx) || double.IsNaN(gy))
            {
                return 1;
            }
            // The same cell bracketing and edge clamp as in the binning.
            int ix = Math.Min((int)gx, dim - 2), iy = Math.Min((int)gy, dim - 2);
            double fx = gx - ix, fy = gy - iy;
            return (1 - fx) * ((1 - fy) * pep[ix, iy] + fy * pep[ix, iy + 1]) +
                   fx * ((1 - fy) * pep[ix + 1, iy] + fy * pep[ix + 1, iy + 1]);
        }
    }
}
