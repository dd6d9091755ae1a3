/*
 * Gathers numeric helpers for rounding, isotope pattern alignment, least squares fitting, binned
 * quantiles and enumeration of partitions and combinations. FitNonlin (Levenberg-Marquardt) and
 * LinFit2 both build normal equations and solve them with Gaussj. FitNonlin evaluates the model
 * through ChiSquare, which calls For to run either serially or with Parallel.For depending on
 * nthreads. With nthreads above 1, the model function f may therefore be called concurrently. The
 * class holds no fields besides a constant, so every method depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using BaseLib.Num.Test;
using BaseLib.Util;

namespace BaseLib.Num
{
    public static class NumUtils
    {
        /// <summary>Natural logarithm of 10.</summary>
        public const double log10 = 2.3025850929940459;

        /// <summary>
        /// Rounds by formatting with the G format at the given number of significant digits and
        /// parsing the text back, both in the invariant culture; 123.456789 with 4 digits becomes
        /// 123.5. Zero, NaN and infinities come back unchanged.
        /// </summary>
        public static double RoundSignificantDigits(this double x, int digits = 8)
        {
            if (x == 0 || double.IsNaN(x) || double.IsInfinity(x))
            {
                return x;
            }
            return double.Parse(x.ToString("G" + digits, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Widens to double, rounds there and narrows back, giving the float nearest to the rounded
        /// decimal value.
        /// </summary>
        public static float RoundSignificantDigits(this float x, int digits = 8)
        {
            return (float)RoundSignificantDigits((double)x, digits);
        }

        public static double RoundDecimals(this double x, int decimals)
        {
            if (double.IsNaN(x) || double.IsInfinity(x))
            {
                return x;
            }
            // Midpoints go away from zero (2.5 to 3, -2.5 to -3), and decimals is capped at 15,
            // the largest count Math.Round accepts.
            return Math.Round(x, Math.Min(decimals, 15), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Places the measured intensities at every offset against the theoretical pattern (the
        /// first measured peak at isotope s, s may be negative) and returns the offset with the
        /// highest Pearson correlation, taken over all positions of both (a missing value counts as
        /// zero); score receives that correlation. Ties go to the offset tried first (0, 1, ..., -1, ...).
        /// </summary>
        public static int Fit(this double[] pattern, double[] measured, out double score)
        {
            // NaN marks that no offset has given a usable correlation yet; if none ever does,
            // score stays NaN and offset 0 is returned.
            score = double.NaN;
            int best = 0;
            int n = measured.Length;
            for (int k = 0; k < pattern.Length + n - 1; k++)
            {
                // k first yields offsets 0 to pattern.Length - 1, then -1, -2 and so on down to
                // -(n - 1). For example, a pattern of length 3 and n = 2 give s = 0, 1, 2, -1.
                int s = k < pattern.Length ? k : pattern.Length - 1 - k;
                // Both arrays are laid into a common frame that starts at the smaller of 0 and s
                // and ends at the later of the two ends. For example, s = -1, a pattern of length
                // 3 and n = 2 give lo = -1 and len = 4. The pattern then fills positions 1 to 3,
                // the measured values fill 0 to 1, and every other position is zero.
                int lo = Math.Min(0, s);
                int len = Math.Max(pattern.Length, s + n) - lo;
                double[] t = new double[len];
                double[] m = new double[len];
                Array.Copy(pattern, 0, t, -lo, pattern.Length);
                Array.Copy(measured, 0, m, s - lo, n);
                double c = ArrayUtils.Correlation(t, m);
                // NaN correlations are ignored when choosing the best offset.
                if (!double.IsNaN(c) && (double.IsNaN(score) || c > score))
                {
                    score = c;
                    best = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Levenberg-Marquardt least squares fit of y = f(x, a) with numerical derivatives. a holds
        /// the start values and receives the result; sig (standard deviations), amin and amax
        /// (bounds) may be null. Stops when an accepted step lowers chi-square by less than
        /// epsilon relative to it.
        /// </summary>
        public static void FitNonlin(double[] x, double[] y, double[] sig, double[] a, double[] amin, double[] amax,
            out double chisq, Func<double, double[], double> f, double epsilon, int nthreads)
        {
            int n = x.Length;
            int ma = a.Length;
            // Weights are inverse variances; without sig every point weighs 1, and chi-square is
            // the plain sum of squared residuals.
            double[] w = new double[n];
            for (int i = 0; i < n; i++)
            {
                w[i] = sig == null ? 1 : 1 / (sig[i] * sig[i]);
            }
            // fa holds the model values at the current a, so the difference quotients below reuse
            // them instead of evaluating f again.
            double[] fa = new double[n];
            chisq = ChiSquare(x, y, w, a, f, fa, nthreads);
            if (double.IsNaN(chisq))
            {
                throw new ArithmeticException("The fit function returned NaN at the start values.");
            }
            // Damping starts small, close to a Gauss-Newton step. It is divided by 10 after each
            // improving step and multiplied by 10 after a failed one. The loop also ends after
            // 1000 iterations, once lambda reaches 1e10, or once chi-square reaches 0.
            double lambda = 1e-3;
            double[,] dyda = new double[ma, n];
            double[,] alpha = new double[ma, ma];
            double[] beta = new double[ma];
            double[] atry = new double[ma];
            double[] fTry = new double[n];
            // changed marks that a and fa have moved, so the Jacobian and normal equations must be
            // rebuilt; after a rejected step they are reused with a larger lambda.
            bool changed = true;
            for (int iter = 0; iter < 1000 && lambda < 1e10 && chisq > 0; iter++)
            {
                if (changed)
                {
                    for (int j = 0; j < ma; j++)
                    {
                        // Forward differences with a step relative to the parameter size and a
                        // floor for parameters near zero: a[j] = 5 gives h = 5e-6, and a[j] = 0
                        // gives h = 1e-8.
                        double h = 1e-6 * Math.Max(Math.Abs(a[j]), 1e-2);
                        // Each parameter is perturbed in its own copy, so a stays unchanged while
                        // f runs, possibly in parallel.
                        double[] ah = (double[])a.Clone();
                        ah[j] += h;
                        // The loop variable is copied so the lambda captures this iteration's
                        // value of j.
                        int j1 = j;
                        For(n, nthreads, i => dyda[j1, i] = (f(x[i], ah) - fa[i]) / h);
                    }
                    // Normal equations: alpha = J^T W J, filled as a lower triangle and mirrored,
                    // and beta = J^T W r, where r holds the residuals y - fa.
                    for (int j = 0; j < ma; j++)
                    {
                        beta[j] = 0;
                        for (int k = 0; k <= j; k++)
                        {
                            double sum = 0;
                            for (int i = 0; i < n; i++)
                            {
                                sum += w[i] * dyda[j, i] * dyda[k, i];
                            }
                            alpha[j, k] = alpha[k, j] = sum;
                        }
                        for (int i = 0; i < n; i++)
                        {
                            beta[j] += w[i] * (y[i] - fa[i]) * dyda[j, i];
                        }
                    }
                }
                // alpha is cloned because Gaussj overwrites its input with the inverse, and alpha
                // must survive for retries with a different lambda.
                double[,] covar = (double[,])alpha.Clone();
                double[,] da = new double[ma, 1];
                for (int j = 0; j < ma; j++)
                {
                    // Marquardt damping scales the diagonal by 1 + lambda. A zero diagonal entry
                    // gets lambda itself, so that parameter still has a nonzero pivot.
                    covar[j, j] = alpha[j, j] == 0 ? lambda : alpha[j, j] * (1 + lambda);
                    da[j, 0] = beta[j];
                }
                // Solves the damped system for the step; da then holds the parameter change.
                Gaussj(covar, ma, da, 1);
                for (int j = 0; j < ma; j++)
                {
                    atry[j] = a[j] + da[j, 0];
                    // Trial values outside the bounds are clamped to the bounds rather than
                    // rejected.
                    if (amin != null && atry[j] < amin[j]) atry[j] = amin[j];
                    if (amax != null && atry[j] > amax[j]) atry[j] = amax[j];
                }
                double chiTry = ChiSquare(x, y, w, atry, f, fTry, nthreads);
                changed = chiTry < chisq;
                if (changed)
                {
                    // The improvement is compared with epsilon times the new chi-square. For
                    // example, epsilon 1e-6 and chi-square falling from 100.00005 to 100 end the
                    // fit.
                    bool converged = chisq - chiTry <= epsilon * chiTry;
                    chisq = chiTry;
                    // Accepting a step copies both the trial parameters and their model values,
                    // keeping fa consistent with a.
                    Array.Copy(atry, a, ma);
                    Array.Copy(fTry, fa, n);
                    lambda *= 0.1;
                    if (converged)
                    {
                        break;
                    }
                }
                else
                {
                    lambda *= 10;
                }
            }
        }

        private static double ChiSquare(double[] x, double[] y, double[] w, double[] a, Func<double, double[], double> f,
            double[] fa, int nthreads)
        {
            // Fills fa as a side effect, so callers receive the model values along with the
            // chi-square.
            For(x.Length, nthreads, i => fa[i] = f(x[i], a));
            double chisq = 0;
            for (int i = 0; i < x.Length; i++)
            {
                chisq += w[i] * (y[i] - fa[i]) * (y[i] - fa[i]);
            }
            return chisq;
        }

        private static void For(int n, int nthreads, Action<int> action)
        {
            // nthreads of 1 or less runs in index order on the calling thread; otherwise
            // Parallel.For runs with at most nthreads workers and no fixed order.
            if (nthreads <= 1)
            {
                for (int i = 0; i < n; i++)
                {
                    action(i);
                }
            }
            else
            {
                Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = nthreads }, action);
            }
        }

        /// <summary>
        /// General linear least squares: y = sum_j a[j] * b_j(x), where funcs(x, b) fills the basis
        /// values b. The coefficients are written into a.
        /// </summary>
        public static void LinFit2(double[] x, double[] y, double[] a, Action<double, double[]> funcs)
        {
            int ma = a.Length;
            double[,] covar = new double[ma, ma];
            double[,] beta = new double[ma, 1];
            double[] afunc = new double[ma];
            // Accumulates the normal equations: covar sums b b^T and beta sums y b over all
            // points.
            for (int i = 0; i < x.Length; i++)
            {
                funcs(x[i], afunc);
                for (int j = 0; j < ma; j++)
                {
                    for (int k = 0; k < ma; k++)
                    {
                        covar[j, k] += afunc[j] * afunc[k];
                    }
                    beta[j, 0] += y[i] * afunc[j];
                }
            }
            // Gaussj leaves the coefficients in beta and throws if the basis values make covar
            // singular.
            Gaussj(covar, ma, beta, 1);
            for (int j = 0; j < ma; j++)
            {
                a[j] = beta[j, 0];
            }
        }

        /// <summary>
        /// Gauss-Jordan elimination with full pivoting: a (n x n) is replaced by its inverse and
        /// b (n x m) by the solutions. Throws on a singular matrix.
        /// </summary>
        public static void Gaussj(double[,] a, int n, double[,] b, int m)
        {
            int[] indxc = new int[n];
            int[] indxr = new int[n];
            int[] ipiv = new int[n];
            int irow = 0, icol = 0;
            // Each pass picks the largest element in rows and columns not yet used as pivots; ipiv
            // records which columns have been chosen.
            for (int i = 0; i < n; i++)
            {
                double big = 0;
                for (int j = 0; j < n; j++)
                {
                    if (ipiv[j] == 1)
                    {
                        continue;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        if (ipiv[k] == 0 && Math.Abs(a[j, k]) >= big)
                        {
                            big = Math.Abs(a[j, k]);
                            irow = j;
                            icol = k;
                        }
                    }
                }
                // The pivot is moved onto the diagonal by swapping rows of a and b. indxr and
                // indxc record each swap so the column order can be restored at the end.
                ipiv[icol]++;
                if (irow != icol)
                {
                    for (int l = 0; l < n; l++)
                    {
                        Swap(a, irow, l, icol, l);
                    }
                    for (int l = 0; l < m; l++)
                    {
                        Swap(b, irow, l, icol, l);
                    }
                }
                indxr[i] = irow;
                indxc[i] = icol;
                if (a[icol, icol] == 0 || double.IsNaN(a[icol, icol]))
                {
                    throw new ArithmeticException("Gaussj: singular matrix.");
                }
                double pivinv = 1 / a[icol, icol];
                // Setting the pivot to 1 before scaling builds the inverse in place: after the row
                // is scaled, this position holds 1 / pivot.
                a[icol, icol] = 1;
                for (int l = 0; l < n; l++)
                {
                    a[icol, l] *= pivinv;
                }
                for (int l = 0; l < m; l++)
                {
                    b[icol, l] *= pivinv;
                }
                // Eliminates the pivot column from every other row. Zeroing a[ll, icol] first
                // means that, after the subtraction, the position holds the inverse's entry.
                for (int ll = 0; ll < n; ll++)
                {
                    if (ll == icol)
                    {
                        continue;
                    }
                    double dum = a[ll, icol];
                    a[ll, icol] = 0;
                    for (int l = 0; l < n; l++)
                    {
                        a[ll, l] -= a[icol, l] * dum;
                    }
                    for (int l = 0; l < m; l++)
                    {
                        b[ll, l] -= b[icol, l] * dum;
                    }
                }
            }
            // The row swaps leave the inverse's columns permuted, so the columns are swapped back
            // in reverse order of the pivots.
            for (int l = n - 1; l >= 0; l--)
            {
                if (indxr[l] != indxc[l])
                {
                    for (int k = 0; k < n; k++)
                    {
                        Swap(a, k, indxr[l], k, indxc[l]);
                    }
                }
            }
        }

        private static void Swap(double[,] a, int i1, int j1, int i2, int j2)
        {
            double t = a[i1, j1];
            a[i1, j1] = a[i2, j2];
            a[i2, j2] = t;
        }

        /// <summary>
        /// Makes the covariance matrix from Gaussj exactly symmetric (all parameters are fitted,
        /// so no rows need expanding).
        /// </summary>
        public static void Covsrt(double[,] covar)
        {
            // Averages each mirrored pair; for example 0.2 and 0.4 both become 0.3.
            int n = covar.GetLength(0);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    covar[i, j] = covar[j, i] = 0.5 * (covar[i, j] + covar[j, i]);
                }
            }
        }

        /// <summary>
        /// Sorts the points by x into nbins bins of equal count and gives per bin the median
        /// (medians), the 15.87% and 84.13% quantiles of y (lows, highs; the one-sigma range of a
        /// normal distribution) and the count. With a one-sided test the other side is the median.
        /// </summary>
        public static void MovingBoxPlot(double[] x, double[] y, int nbins, out double[] lows, out double[] medians,
            out double[] highs, out double[] nums, TestSide side)
        {
            // o becomes the point indices ordered by x; sorting a clone leaves the caller's x in
            // its order.
            int[] o = new int[x.Length];
            for (int i = 0; i < o.Length; i++)
            {
                o[i] = i;
            }
            Array.Sort((double[])x.Clone(), o);
            lows = new double[nbins];
            medians = new double[nbins];
            highs = new double[nbins];
            nums = new double[nbins];
            for (int b = 0; b < nbins; b++)
            {
                // Bin edges are b * N / nbins, computed in long so the product cannot overflow
                // int. For example, 10 points in 3 bins give bins of 3, 3 and 4 points.
                int start = (int)((long)b * o.Length / nbins);
                int end = (int)((long)(b + 1) * o.Length / nbins);
                double[] v = new double[end - start];
                for (int i = start; i < end; i++)
                {
                    v[i - start] = y[o[i]];
                }
                Array.Sort(v);
                medians[b] = ArrayUtils.QuantileOfSorted(v, 0.5);
                lows[b] = side == TestSide.Right ? medians[b] : ArrayUtils.QuantileOfSorted(v, 0.15865525393);
                highs[b] = side == TestSide.Left ? medians[b] : ArrayUtils.QuantileOfSorted(v, 0.84134474607);
                nums[b] = v.Length;
            }
        }

        /// <summary>
        /// Calls action for every vector of k non-negative integers summing to n (each entry at
        /// most maxValues[i] when maxValues is given). The array passed is reused between calls.
        /// </summary>
        public static void GetPartitions(int n, int k, int[] maxValues, Action<int[]> action)
        {
            // The recursion fixes one position at a time. For example, n = 2 and k = 2 call action
            // with {0, 2}, {1, 1} and {2, 0} in that order.
            GetPartitions(n, new int[k], 0, maxValues, action);
        }

        private static void GetPartitions(int rest, int[] part, int pos, int[] maxValues, Action<int[]> action)
        {
            // The last position takes whatever remains, so every vector passed on sums to n; the
            // vector is skipped when that remainder exceeds its cap.
            if (pos == part.Length - 1)
            {
                if (maxValues == null || rest <= maxValues[pos])
                {
                    part[pos] = rest;
                    action(part);
                }
                return;
            }
            // Earlier positions try every value from 0 up to the smaller of the remainder and
            // their cap.
            int max = maxValues == null ? rest : Math.Min(rest, maxValues[pos]);
            for (int i = 0; i <= max; i++)
            {
                part[pos] = i;
                GetPartitions(rest - i, part, pos + 1, maxValues, action);
            }
        }

        /// <summary>Sample covariance matrix of the columns of data (rows are observations).</summary>
        public static double[,] CalcCovariance(double[,] data)
        {
            int n = data.GetLength(0);
            int p = data.GetLength(1);
            double[] mean = new double[p];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    // Dividing each term by n while summing yields the column means.
                    mean[j] += data[i, j] / n;
                }
            }
            double[,] cov = new double[p, p];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    // Only the lower triangle is accumulated, using the n - 1 divisor of the
                    // sample covariance; the loop below mirrors it to the upper triangle.
                    for (int k = 0; k <= j; k++)
                    {
                        cov[j, k] += (data[i, j] - mean[j]) * (data[i, k] - mean[k]) / (n - 1);
                    }
                }
            }
            for (int j = 0; j < p; j++)
            {
                for (int k = 0; k < j; k++)
                {
                    cov[k, j] = cov[j, k];
                }
            }
            return cov;
        }

        /// <summary>
        /// The k-subsets of 0..n-1 in lexicographic order, at most max of them; incomplete is set
        /// when more exist.
        /// </summary>
        public static int[][] GetCombinations(int n, int k, int max, ref bool incomplete)
        {
            List<int[]> result = new List<int[]>();
            if (k > n || k < 0)
            {
                return result.ToArray();
            }
            // k = 0 gives one empty subset, since the first pass adds the empty array and then
            // finds no entry to advance.
            int[] c = new int[k];
            for (int i = 0; i < k; i++)
            {
                c[i] = i;
            }
            while (true)
            {
                // The cap is checked before adding, so incomplete is set only when another
                // combination exists after max have been taken; it is never reset to false here.
                if (result.Count == max)
                {
                    incomplete = true;
                    break;
                }
                result.Add((int[])c.Clone());
                // Finds the rightmost entry below its highest allowed value n - k + j, increments
                // it and makes the following entries consecutive. For example, with n = 4 and k =
                // 2, {0, 3} becomes {1, 2}.
                int j = k - 1;
                while (j >= 0 && c[j] == n - k + j)
                {
                    j--;
                }
                if (j < 0)
                {
                    break;
                }
                c[j]++;
                for (int l = j + 1; l < k; l++)
                {
                    c[l] = c[l - 1] + 1;
                }
            }
            return result.ToArray();
        }
    }
}
