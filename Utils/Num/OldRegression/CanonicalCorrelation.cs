using System;

namespace Utils.Num.OldRegression
{
    /// <summary>
    /// Regression on canonical variates: the canonical directions w of x maximize the correlation
    /// of x w with y, and y is predicted by a linear fit on the variates. With one response there
    /// is a single canonical direction, the solution of Sxx w = Sxy.
    /// </summary>
    public class CanonicalCorrelation : AbstractRegressionModel
    {
        private readonly int ncomponents;
        private double[] xMean;
        private double yMean;
        private double[] weights;

        public CanonicalCorrelation(int ncomponents)
        {
            this.ncomponents = ncomponents;
        }

        /// <summary>The features a sample is described by; the quadratic model extends them.</summary>
        protected virtual double[] Expand(double[] x)
        {
            return x;
        }

        public override void Train(double[,] x, double[] y)
        {
            int n = x.GetLength(0);
            double[][] rows = new double[n][];
            int p0 = x.GetLength(1);
            for (int i = 0; i < n; i++)
            {
                double[] row = new double[p0];
                for (int j = 0; j < row.Length; j++)
                {
                    row[j] = x[i, j];
                }
                rows[i] = Expand(row);
            }
            int p = n > 0 ? rows[0].Length : Expand(new double[p0]).Length;
            xMean = new double[p];
            yMean = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    xMean[j] += rows[i][j] / n;
                }
                yMean += y[i] / n;
            }
            double[,] sxx = new double[p, p];
            double[] sxy = new double[p];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    double dj = rows[i][j] - xMean[j];
                    sxy[j] += dj * (y[i] - yMean);
                    for (int k = 0; k <= j; k++)
                    {
                        sxx[j, k] += dj * (rows[i][k] - xMean[k]);
                    }
                }
            }
            for (int j = 0; j < p; j++)
            {
                for (int k = 0; k < j; k++)
                {
                    sxx[k, j] = sxx[j, k];
                }
            }
            double[] w = NumUtil.SolveLinearEquation(sxx, sxy);
            // Canonical variate u = (x - mean) w; y is regressed on the first min(ncomponents, 1)
            // of them (a single response has one canonical pair).
            double suu = 0, suy = 0;
            for (int i = 0; i < n && ncomponents > 0; i++)
            {
                double u = 0;
                for (int j = 0; j < p; j++)
                {
                    u += (rows[i][j] - xMean[j]) * w[j];
                }
                suu += u * u;
                suy += u * (y[i] - yMean);
            }
            double b = suu > 0 ? suy / suu : 0;
            weights = new double[p];
            for (int j = 0; j < p; j++)
            {
                weights[j] = b * w[j];
            }
        }

        public override double Test(double[] x)
        {
            double[] e = Expand(x);
            double result = yMean;
            for (int j = 0; j < weights.Length; j++)
            {
                result += (e[j] - xMean[j]) * weights[j];
            }
            return result;
        }
    }
}
