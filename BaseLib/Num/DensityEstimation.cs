/*
 * Estimates a two-dimensional point density on a grid. Each point is first spread over its four
 * surrounding grid nodes by bilinear weights. The count grid is then blurred with a Gaussian along
 * the first index and again along the second; two one-dimensional passes act as one Gaussian with
 * independent axes. Finally the grid is scaled so its values approximate a density per unit area.
 * CalcRanges gives data bounds a caller can use to choose xmin, ymin and the steps, and
 * DivideByMaximum rescales a result so its peak is 1.
 */
using System;
using System.Collections.Generic;

namespace BaseLib.Num
{
    /// <summary>Two-dimensional Gaussian kernel density estimation on a regular grid.</summary>
    public static class DensityEstimation
    {
        public static void CalcRanges(IList<float> x, IList<float> y, out double xmin, out double xmax, out double ymin,
            out double ymax)
        {
            // Starting at the opposite extremes lets the first point set both bounds; with no
            // points the outputs stay at MaxValue and MinValue.
            xmin = ymin = double.MaxValue;
            xmax = ymax = double.MinValue;
            for (int i = 0; i < x.Count; i++)
            {
                xmin = Math.Min(xmin, x[i]);
                xmax = Math.Max(xmax, x[i]);
                ymin = Math.Min(ymin, y[i]);
                ymax = Math.Max(ymax, y[i]);
            }
        }

        /// <summary>
        /// The density of the points (x, y) at the grid points (xmin + i xStep, ymin + j yStep),
        /// indexed [i, j]. The bandwidth per axis is the standard deviation times n^(-1/6).
        /// </summary>
        public static float[,] GetValuesOnGrid(IList<float> x, double xmin, double xStep, int xDim, IList<float> y,
            double ymin, double yStep, int yDim)
        {
            int n = x.Count;
            double[,] counts = new double[xDim, yDim];
            for (int k = 0; k < n; k++)
            {
                // Positions in grid units; a zero or negative step puts every point in column or
                // row 0.
                double gx = xStep > 0 ? (x[k] - xmin) / xStep : 0;
                double gy = yStep > 0 ? (y[k] - ymin) / yStep : 0;
                // Bilinear split: for example gx = 2.3 gives 0.7 of the weight to index 2 and 0.3
                // to index 3, and the four weights of a point sum to 1.
                int ix = (int)Math.Floor(gx);
                int iy = (int)Math.Floor(gy);
                double fx = gx - ix;
                double fy = gy - iy;
                // AddCount drops weights that fall outside the grid, so points beyond the range
                // lose part or all of their mass.
                AddCount(counts, ix, iy, (1 - fx) * (1 - fy));
                AddCount(counts, ix + 1, iy, fx * (1 - fy));
                AddCount(counts, ix, iy + 1, (1 - fx) * fy);
                AddCount(counts, ix + 1, iy + 1, fx * fy);
            }
            double factor = Math.Pow(Math.Max(n, 1), -1.0 / 6);
            // Bandwidths are converted to grid cells and held at no less than half a cell. For
            // example, a standard deviation of 2, n = 64 (factor 0.5) and xStep 0.5 give hx = 2.
            double hx = xStep > 0 ? Math.Max(StdDev(x) * factor / xStep, 0.5) : 0.5;
            double hy = yStep > 0 ? Math.Max(StdDev(y) * factor / yStep, 0.5) : 0.5;
            double[,] smoothed = Smooth(counts, hx, true);
            smoothed = Smooth(smoothed, hy, false);
            float[,] result = new float[xDim, yDim];
            // Each Gaussian pass spreads a unit of count over about sqrt(2 pi) h, so dividing by n
            // * 2 pi hx hy gives a fraction of the points per cell. Dividing further by the cell
            // area turns that fraction into a density. The 1e-300 floor keeps the denominator
            // nonzero when a step is zero.
            double norm = 1.0 / (Math.Max(n, 1) * 2 * Math.PI * hx * hy * Math.Max(xStep, 1e-300) * Math.Max(yStep, 1e-300));
            for (int i = 0; i < xDim; i++)
            {
                for (int j = 0; j < yDim; j++)
                {
                    result[i, j] = (float)(smoothed[i, j] * norm);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds w at [i, j] only when both indices lie inside the grid.
        /// </summary>
        private static void AddCount(double[,] counts, int i, int j, double w)
        {
            if (i >= 0 && j >= 0 && i < counts.GetLength(0) && j < counts.GetLength(1))
            {
                counts[i, j] += w;
            }
        }

        private static double StdDev(IList<float> x)
        {
            double mean = 0;
            foreach (float f in x)
            {
                mean += f;
            }
            mean /= x.Count;
            double sum = 0;
            foreach (float f in x)
            {
                sum += (f - mean) * (f - mean);
            }
            // Sample standard deviation with the n - 1 divisor. A single point gives 0, which the
            // half-cell floor in GetValuesOnGrid then replaces.
            return x.Count > 1 ? Math.Sqrt(sum / (x.Count - 1)) : 0;
        }

        /// <summary>Gaussian smoothing along the first (alongFirst) or second index; h in grid cells.</summary>
        private static double[,] Smooth(double[,] data, double h, bool alongFirst)
        {
            int n1 = data.GetLength(0);
            int n2 = data.GetLength(1);
            int len = alongFirst ? n1 : n2;
            // The kernel is cut off at four bandwidths and is never longer than the axis, since no
            // offset beyond len - 1 can occur.
            int radius = Math.Min((int)Math.Ceiling(4 * h), len);
            double[] kernel = new double[radius + 1];
            for (int d = 0; d <= radius; d++)
            {
                // Unnormalized Gaussian weights by distance in cells; the norm in GetValuesOnGrid
                // supplies the scaling.
                kernel[d] = Math.Exp(-0.5 * d * d / (h * h));
            }
            double[,] result = new double[n1, n2];
            for (int i = 0; i < n1; i++)
            {
                for (int j = 0; j < n2; j++)
                {
                    // Scatter form: each nonzero cell spreads its value onto its neighbours, so
                    // empty cells are skipped at no cost.
                    double v = data[i, j];
                    if (v == 0)
                    {
                        continue;
                    }
                    int c = alongFirst ? i : j;
                    // Neighbours past either edge are dropped, so mass near the border is partly
                    // lost rather than reflected back.
                    for (int k = Math.Max(0, c - radius); k <= Math.Min(len - 1, c + radius); k++)
                    {
                        double w = v * kernel[Math.Abs(k - c)];
                        if (alongFirst)
                        {
                            result[k, j] += w;
                        }
                        else
                        {
                            result[i, k] += w;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Divides every value by the largest one; for example {2, 4} becomes {0.5, 1}.
        /// </summary>
        public static void DivideByMaximum(float[,] values)
        {
            float max = float.MinValue;
            foreach (float v in values)
            {
                max = Math.Max(max, v);
            }
            for (int i = 0; i < values.GetLength(0); i++)
            {
                for (int j = 0; j < values.GetLength(1); j++)
                {
                    values[i, j] /= max;
                }
            }
        }
    }
}
