using System;
using System.Collections.Generic;

namespace BaseLib.Util
{
    /// <summary>
    /// Array and list functions, most of them also usable as extension methods. They return arrays
    /// (not lazy sequences), so that callers can index the results.
    /// </summary>
    public static class ArrayUtils
    {
        public static T[] SubArray<T>(this IList<T> a, IList<int> indices)
        {
            T[] result = new T[indices.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = a[indices[i]];
            }
            return result;
        }

        /// <summary>
        /// The first <paramref name="length"/> elements (all if there are fewer).
        /// </summary>
        public static T[] SubArray<T>(this IList<T> a, int length)
        {
            return SubArray(a, 0, Math.Min(length, a.Count));
        }

        /// <summary>
        /// The elements from <paramref name="start"/> (inclusive) to <paramref name="end"/> (exclusive).
        /// </summary>
        public static T[] SubArray<T>(this IList<T> a, int start, int end)
        {
            T[] result = new T[Math.Max(0, end - start)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = a[start + i];
            }
            return result;
        }

        public static List<T> SubList<T>(this IList<T> a, IList<int> indices)
        {
            List<T> result = new List<T>(indices.Count);
            foreach (int index in indices)
            {
                result.Add(a[index]);
            }
            return result;
        }

        /// <summary>
        /// The permutation that sorts <paramref name="x"/> ascending. Equal values keep their
        /// original order.
        /// </summary>
        public static int[] Order<T>(this IList<T> x)
        {
            int n = x.Count;
            T[] keys = new T[n];
            x.CopyTo(keys, 0);
            int[] order = ConsecutiveInts(n);
            Array.Sort(keys, order);
            Comparer<T> comp = Comparer<T>.Default;
            for (int i = 0; i < n;)
            {
                int j = i + 1;
                while (j < n && comp.Compare(keys[i], keys[j]) == 0)
                {
                    j++;
                }
                if (j - i > 1)
                {
                    Array.Sort(order, i, j - i);
                }
                i = j;
            }
            return order;
        }

        public static T[] Concat<T>(this IList<T> a, IList<T> b)
        {
            T[] result = new T[a.Count + b.Count];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Count);
            return result;
        }

        public static T[] Concat<T>(this IList<T> a, T b)
        {
            T[] result = new T[a.Count + 1];
            a.CopyTo(result, 0);
            result[a.Count] = b;
            return result;
        }

        /// <summary>
        /// The arrays joined one after the other into a single array.
        /// </summary>
        public static T[] Concat<T>(this IList<T[]> arrays)
        {
            int n = 0;
            foreach (T[] a in arrays)
            {
                n += a.Length;
            }
            T[] result = new T[n];
            int pos = 0;
            foreach (T[] a in arrays)
            {
                a.CopyTo(result, pos);
                pos += a.Length;
            }
            return result;
        }

        public static K[] GetKeys<K, V>(this IDictionary<K, V> dict)
        {
            K[] result = new K[dict.Count];
            dict.Keys.CopyTo(result, 0);
            return result;
        }

        public static V[] GetValues<K, V>(this IDictionary<K, V> dict)
        {
            V[] result = new V[dict.Count];
            dict.Values.CopyTo(result, 0);
            return result;
        }

        public static T[] ToArray<T>(IEnumerable<T> x)
        {
            return new List<T>(x).ToArray();
        }

        /// <summary>
        /// The distinct values, sorted ascending.
        /// </summary>
        public static T[] UniqueValues<T>(this IList<T> x)
        {
            T[] a = new T[x.Count];
            x.CopyTo(a, 0);
            Array.Sort(a);
            Comparer<T> comp = Comparer<T>.Default;
            int n = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (n == 0 || comp.Compare(a[n - 1], a[i]) != 0)
                {
                    a[n++] = a[i];
                }
            }
            Array.Resize(ref a, n);
            return a;
        }

        public static T[] UniqueValuesSorted<T>(IList<T> x)
        {
            return UniqueValues(x);
        }

        /// <summary>
        /// Index of the largest element that is smaller than or equal to <paramref name="value"/> in
        /// the ascending list <paramref name="a"/>, or -1 if all elements are larger.
        /// </summary>
        public static int FloorIndex<T>(this IList<T> a, T value) where T : IComparable<T>
        {
            int lo = 0;
            int hi = a.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (a[mid].CompareTo(value) <= 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return hi;
        }

        /// <summary>
        /// Index of the smallest element that is larger than or equal to <paramref name="value"/> in
        /// the ascending list <paramref name="a"/>, or -1 if all elements are smaller.
        /// </summary>
        public static int CeilIndex<T>(this IList<T> a, T value) where T : IComparable<T>
        {
            int lo = 0;
            int hi = a.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (a[mid].CompareTo(value) < 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return lo < a.Count ? lo : -1;
        }

        /// <summary>
        /// Index of the element nearest to <paramref name="value"/> in the ascending list
        /// <paramref name="a"/> (the lower one on a tie), or -1 if the list is empty.
        /// </summary>
        public static int ClosestIndex(this IList<double> a, double value)
        {
            int floor = FloorIndex(a, value);
            if (floor < 0)
            {
                return a.Count > 0 ? 0 : -1;
            }
            if (floor == a.Count - 1)
            {
                return floor;
            }
            return value - a[floor] <= a[floor + 1] - value ? floor : floor + 1;
        }

        public static int ClosestIndex(this IList<float> a, float value)
        {
            int floor = FloorIndex(a, value);
            if (floor < 0)
            {
                return a.Count > 0 ? 0 : -1;
            }
            if (floor == a.Count - 1)
            {
                return floor;
            }
            return value - a[floor] <= a[floor + 1] - value ? floor : floor + 1;
        }

        /// <summary>
        /// In the ascending array <paramref name="a"/>, finds the range [min, max] of the entries
        /// equal to <paramref name="value"/>; min and max are -1 if there is none.
        /// </summary>
        public static void BinarySearchWithTies<T>(IList<T> a, T value, ref int min, ref int max)
            where T : IComparable<T>
        {
            int ceil = CeilIndex(a, value);
            if (ceil < 0 || a[ceil].CompareTo(value) != 0)
            {
                min = -1;
                max = -1;
                return;
            }
            min = ceil;
            max = FloorIndex(a, value);
        }

        /// <summary>
        /// Position of the pair (i, j) in a flat array of the pairs (1,0), (2,0), (2,1), (3,0), ...
        /// The order of the two indices does not matter.
        /// </summary>
        public static int TriangleToLinearIndex(int i, int j)
        {
            if (i < j)
            {
                int t = i;
                i = j;
                j = t;
            }
            return i * (i - 1) / 2 + j;
        }

        public static T Max<T>(this IList<T> x) where T : IComparable<T>
        {
            return x[MaxInd(x)];
        }

        public static T Min<T>(this IList<T> x) where T : IComparable<T>
        {
            return x[MinInd(x)];
        }

        /// <summary>
        /// Index of the first maximum.
        /// </summary>
        public static int MaxInd<T>(this IList<T> x) where T : IComparable<T>
        {
            int ind = 0;
            for (int i = 1; i < x.Count; i++)
            {
                if (x[i].CompareTo(x[ind]) > 0)
                {
                    ind = i;
                }
            }
            return ind;
        }

        /// <summary>
        /// Index of the first minimum.
        /// </summary>
        public static int MinInd<T>(this IList<T> x) where T : IComparable<T>
        {
            int ind = 0;
            for (int i = 1; i < x.Count; i++)
            {
                if (x[i].CompareTo(x[ind]) < 0)
                {
                    ind = i;
                }
            }
            return ind;
        }

        public static void MinMax(IList<double> x, out double min, out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            foreach (double v in x)
            {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
        }

        public static void MinMax(IList<float> x, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (float v in x)
            {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
        }

        public static double Sum(this IList<double> x)
        {
            double sum = 0;
            foreach (double v in x)
            {
                sum += v;
            }
            return sum;
        }

        /// <summary>
        /// Summed in double precision, returned as float.
        /// </summary>
        public static float Sum(this IList<float> x)
        {
            double sum = 0;
            foreach (float v in x)
            {
                sum += v;
            }
            return (float)sum;
        }

        public static int Sum(this IList<int> x)
        {
            int sum = 0;
            foreach (int v in x)
            {
                sum += v;
            }
            return sum;
        }

        public static double Product(this IList<double> x)
        {
            double product = 1;
            foreach (double v in x)
            {
                product *= v;
            }
            return product;
        }

        public static double Mean(this IList<double> x)
        {
            return Sum(x) / x.Count;
        }

        public static double Mean(this IList<float> x)
        {
            return Sum(ToDoubles(x)) / x.Count;
        }

        /// <summary>
        /// Unbiased sample variance.
        /// </summary>
        public static double Variance(IList<double> x)
        {
            double mean = Mean(x);
            double sum = 0;
            foreach (double v in x)
            {
                sum += (v - mean) * (v - mean);
            }
            return sum / (x.Count - 1);
        }

        /// <summary>
        /// Returns the mean and sets <paramref name="stddev"/> to the sample standard deviation.
        /// </summary>
        public static double MeanAndStddev(IList<float> x, ref double stddev)
        {
            double[] d = ToDoubles(x);
            stddev = Math.Sqrt(Variance(d));
            return Mean(d);
        }

        public static double Median(this IList<double> x)
        {
            if (x.Count == 0)
            {
                return double.NaN;
            }
            double[] a = new double[x.Count];
            x.CopyTo(a, 0);
            Array.Sort(a);
            int n = a.Length;
            return n % 2 == 1 ? a[n / 2] : 0.5 * (a[n / 2 - 1] + a[n / 2]);
        }

        public static float Median(this IList<float> x)
        {
            return (float)Median(ToDoubles(x));
        }

        /// <summary>
        /// Quantile <paramref name="q"/> (0..1), interpolated linearly between the order statistics.
        /// </summary>
        public static double Quantile(this IList<double> x, double q)
        {
            double[] a = new double[x.Count];
            x.CopyTo(a, 0);
            Array.Sort(a);
            return QuantileOfSorted(a, q);
        }

        public static double Quantile(this IList<float> x, double q)
        {
            return Quantile(ToDoubles(x), q);
        }

        public static double[] Quantiles(IList<double> x, IList<double> q)
        {
            double[] a = new double[x.Count];
            x.CopyTo(a, 0);
            Array.Sort(a);
            double[] result = new double[q.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = QuantileOfSorted(a, q[i]);
            }
            return result;
        }

        internal static double QuantileOfSorted(double[] a, double q)
        {
            if (a.Length == 0)
            {
                return double.NaN;
            }
            double pos = Math.Max(0, Math.Min(1, q)) * (a.Length - 1);
            int i = (int)Math.Floor(pos);
            return i >= a.Length - 1 ? a[a.Length - 1] : a[i] + (pos - i) * (a[i + 1] - a[i]);
        }

        /// <summary>
        /// Ranks 1..n of the values, ties getting the mean of their ranks.
        /// </summary>
        public static double[] Rank(IList<double> x)
        {
            int[] o = Order(x);
            double[] result = new double[o.Length];
            for (int i = 0; i < o.Length;)
            {
                int j = i + 1;
                while (j < o.Length && x[o[j]] == x[o[i]])
                {
                    j++;
                }
                double rank = 0.5 * (i + j + 1);
                for (int k = i; k < j; k++)
                {
                    result[o[k]] = rank;
                }
                i = j;
            }
            return result;
        }

        /// <summary>
        /// Pearson correlation.
        /// </summary>
        public static double Correlation(IList<double> x, IList<double> y)
        {
            double mx = Mean(x);
            double my = Mean(y);
            double sxy = 0;
            double sxx = 0;
            double syy = 0;
            for (int i = 0; i < x.Count; i++)
            {
                double dx = x[i] - mx;
                double dy = y[i] - my;
                sxy += dx * dy;
                sxx += dx * dx;
                syy += dy * dy;
            }
            return sxy / Math.Sqrt(sxx * syy);
        }

        /// <summary>
        /// Cosine of the angle between the two vectors (uncentred correlation).
        /// </summary>
        public static double Cosine(IList<double> x, IList<double> y)
        {
            double sxy = 0;
            double sxx = 0;
            double syy = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sxy += x[i] * y[i];
                sxx += x[i] * x[i];
                syy += y[i] * y[i];
            }
            return sxy / Math.Sqrt(sxx * syy);
        }

        /// <summary>
        /// Histogram over Sturges' number of equal bins between the minimum and the maximum.
        /// <paramref name="histX"/> are the bin centres. With <paramref name="density"/> the counts are
        /// divided by n times the bin width, with <paramref name="cumulative"/> they are summed up.
        /// </summary>
        public static void Histogram(IList<double> x, out double[] histX, out double[] histY, bool density,
            bool cumulative)
        {
            MinMax(x, out double min, out double max);
            int nbins = x.Count == 0 ? 0 : (int)Math.Ceiling(Math.Log(x.Count, 2)) + 1;
            double width = max > min ? (max - min) / nbins : 1;
            histX = new double[nbins];
            histY = new double[nbins];
            for (int i = 0; i < nbins; i++)
            {
                histX[i] = min + (i + 0.5) * width;
            }
            foreach (double v in x)
            {
                histY[Math.Min(nbins - 1, (int)((v - min) / width))]++;
            }
            for (int i = 1; i < nbins && cumulative; i++)
            {
                histY[i] += histY[i - 1];
            }
            if (density)
            {
                for (int i = 0; i < nbins; i++)
                {
                    histY[i] /= x.Count * width;
                }
            }
        }

        /// <summary>
        /// Moving mean over the window i - halfWidth .. i + halfWidth, shortened at the ends.
        /// </summary>
        public static double[] SmoothMean(IList<double> x, int halfWidth)
        {
            double[] result = new double[x.Count];
            for (int i = 0; i < result.Length; i++)
            {
                int start = Math.Max(0, i - halfWidth);
                int end = Math.Min(x.Count, i + halfWidth + 1);
                double sum = 0;
                for (int j = start; j < end; j++)
                {
                    sum += x[j];
                }
                result[i] = sum / (end - start);
            }
            return result;
        }

        public static float[] SmoothMean(IList<float> x, int halfWidth)
        {
            return ToFloats(SmoothMean(ToDoubles(x), halfWidth));
        }

        /// <summary>
        /// Moving median over the window i - halfWidth .. i + halfWidth, shortened at the ends.
        /// </summary>
        public static double[] SmoothMedian(IList<double> x, int halfWidth)
        {
            double[] result = new double[x.Count];
            for (int i = 0; i < result.Length; i++)
            {
                int start = Math.Max(0, i - halfWidth);
                int end = Math.Min(x.Count, i + halfWidth + 1);
                result[i] = Median(SubArray(x, start, end));
            }
            return result;
        }

        public static float[] SmoothMedian(IList<float> x, int halfWidth)
        {
            return ToFloats(SmoothMedian(ToDoubles(x), halfWidth));
        }

        /// <summary>
        /// Indices of the <paramref name="n"/> largest values, largest first.
        /// </summary>
        public static int[] GetTopN(IList<double> x, int n)
        {
            int[] o = Order(x);
            Revert(o);
            return SubArray(o, Math.Min(n, o.Length));
        }

        public static int[] ConsecutiveInts(int n)
        {
            return ConsecutiveInts(0, n);
        }

        /// <summary>
        /// The integers from <paramref name="from"/> (inclusive) to <paramref name="to"/> (exclusive).
        /// </summary>
        public static int[] ConsecutiveInts(int from, int to)
        {
            int[] result = new int[Math.Max(0, to - from)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = from + i;
            }
            return result;
        }

        public static T[] FillArray<T>(Func<int, T> f, int n)
        {
            T[] result = new T[n];
            for (int i = 0; i < n; i++)
            {
                result[i] = f(i);
            }
            return result;
        }

        public static T[] FillArray<T>(T value, int n)
        {
            T[] result = new T[n];
            for (int i = 0; i < n; i++)
            {
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// Splits the list into consecutive parts of <paramref name="size"/> elements (the last one
        /// may be shorter); an empty list gives one empty part, so that each chunked task still writes its output.
        /// </summary>
        public static T[][] Split<T>(IList<T> x, int size)
        {
            T[][] result = new T[Math.Max(1, (x.Count + size - 1) / size)][];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = SubArray(x, i * size, Math.Min(x.Count, (i + 1) * size));
            }
            return result;
        }

        /// <summary>
        /// Index of the first element equal to <paramref name="value"/>, or -1.
        /// </summary>
        public static int IndexOf<T>(IList<T> x, T value)
        {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            for (int i = 0; i < x.Count; i++)
            {
                if (eq.Equals(x[i], value))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Indices of all elements equal to <paramref name="value"/>.
        /// </summary>
        public static int[] IndicesOf<T>(this IList<T> x, T value)
        {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            List<int> result = new List<int>();
            for (int i = 0; i < x.Count; i++)
            {
                if (eq.Equals(x[i], value))
                {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The indices 0..n-1 that are not in <paramref name="indices"/>.
        /// </summary>
        public static int[] Complement(this IList<int> indices, int n)
        {
            bool[] taken = new bool[n];
            foreach (int i in indices)
            {
                taken[i] = true;
            }
            List<int> result = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (!taken[i])
                {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reverses the order of the elements in place.
        /// </summary>
        public static void Revert<T>(this IList<T> x)
        {
            for (int i = 0, j = x.Count - 1; i < j; i++, j--)
            {
                T t = x[i];
                x[i] = x[j];
                x[j] = t;
            }
        }

        /// <summary>
        /// Every <paramref name="n"/>th element, starting with the first.
        /// </summary>
        public static T[] EveryNth<T>(this IList<T> x, int n)
        {
            T[] result = new T[(x.Count + n - 1) / n];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = x[i * n];
            }
            return result;
        }

        public static T[] RemoveAtIndex<T>(this IList<T> x, int index)
        {
            T[] result = new T[x.Count - 1];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = x[i < index ? i : i + 1];
            }
            return result;
        }

        /// <summary>
        /// The elements without those equal to <paramref name="value"/>.
        /// </summary>
        public static T[] Remove<T>(IList<T> x, T value)
        {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            List<T> result = new List<T>();
            foreach (T v in x)
            {
                if (!eq.Equals(v, value))
                {
                    result.Add(v);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Element-wise equality; two nulls are equal.
        /// </summary>
        public static bool EqualArrays<T>(this IList<T> a, IList<T> b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Count; i++)
            {
                if (!eq.Equals(a[i], b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool EqualArraysOfArrays<T>(IList<T[]> a, IList<T[]> b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (!EqualArrays(a[i], b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public static int GetArrayHashCode<T>(this IList<T> x)
        {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            int hash = 17;
            foreach (T v in x)
            {
                hash = hash * 31 + eq.GetHashCode(v);
            }
            return hash;
        }

        public static float[] ToFloats(this IList<double> x)
        {
            float[] result = new float[x.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (float)x[i];
            }
            return result;
        }

        public static double[] ToDoubles(this IList<float> x)
        {
            double[] result = new double[x.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = x[i];
            }
            return result;
        }

        public static double[] ToDoubles(this IList<int> x)
        {
            double[] result = new double[x.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = x[i];
            }
            return result;
        }

        public static int[] ToInts(IList<float> x)
        {
            int[] result = new int[x.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (int)Math.Round(x[i]);
            }
            return result;
        }

        public static string[] ToStrings<T>(IList<T> x)
        {
            string[] result = new string[x.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = x[i].ToString();
            }
            return result;
        }
    }
}
