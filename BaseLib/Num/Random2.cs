/*
 * Wraps System.Random and locks on it around each draw, and builds permutation, normal and
 * multinomial draws on top of it. NextPermutation and NextMultinomial lock once per draw, so other
 * threads may draw in between. NextGaussian keeps the lock over the whole call because it also
 * reads and writes the cached second deviate.
 */
using System;

namespace BaseLib.Num
{
    /// <summary>Random numbers; an instance may be shared between threads.</summary>
    public class Random2
    {
        private readonly Random random;
        /// <summary>
        /// NaN means nothing is cached; otherwise the next NextGaussian call returns this value.
        /// </summary>
        private double storedGaussian = double.NaN;

        public Random2()
        {
            random = new Random();
        }

        public Random2(int seed)
        {
            random = new Random(seed);
        }

        public int Next(int maxValue)
        {
            lock (random)
            {
                return random.Next(maxValue);
            }
        }

        public double NextDouble()
        {
            lock (random)
            {
                return random.NextDouble();
            }
        }

        /// <summary>A random order of 0..n-1 (Fisher-Yates).</summary>
        public int[] NextPermutation(int n)
        {
            int[] p = new int[n];
            for (int i = 0; i < n; i++)
            {
                p[i] = i;
            }
            for (int i = n - 1; i > 0; i--)
            {
                // j is uniform in 0..i, so each of the n! orders is equally likely.
                int j = Next(i + 1);
                int t = p[i];
                p[i] = p[j];
                p[j] = t;
            }
            return p;
        }

        /// <summary>A standard normal deviate (Box-Muller, polar form).</summary>
        public double NextGaussian()
        {
            lock (random)
            {
                return NextGaussianImpl();
            }
        }

        private double NextGaussianImpl()
        {
            if (!double.IsNaN(storedGaussian))
            {
                double g = storedGaussian;
                storedGaussian = double.NaN;
                return g;
            }
            double v1, v2, rsq;
            do
            {
                v1 = 2 * random.NextDouble() - 1;
                v2 = 2 * random.NextDouble() - 1;
                rsq = v1 * v1 + v2 * v2;
            } while (rsq >= 1 || rsq == 0);
            double fac = Math.Sqrt(-2 * Math.Log(rsq) / rsq);
            storedGaussian = v1 * fac;
            return v2 * fac;
        }

        /// <summary>Counts of n draws from the categories, with probabilities proportional to weights.</summary>
        public int[] NextMultinomial(double[] weights, int n)
        {
            double[] cum = new double[weights.Length];
            double sum = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                sum += weights[i];
                cum[i] = sum;
            }
            int[] counts = new int[weights.Length];
            for (int k = 0; k < n; k++)
            {
                // With weights {1, 0, 3}, cum is {1, 1, 4}. A draw of 2.0 is not found and ~i
                // gives 2. An exact hit on 1.0 may return either tied index, and i + 1 then gives
                // 1 or 2.
                int i = Array.BinarySearch(cum, NextDouble() * sum);
                i = i < 0 ? ~i : i + 1;
                // Skips non-positive weights, such as index 1 in that example; the last category
                // is never skipped.
                while (i < weights.Length - 1 && weights[i] <= 0)
                {
                    i++;
                }
                counts[Math.Min(i, weights.Length - 1)]++;
            }
            return counts;
        }
    }
}
