/*
 * Predicts a response as the mean of the k training rows nearest to a query. The regression method
 * reads k from its parameters and hands the rows to the model. The model's constructor sorts an
 * index array into an implicit k-d tree: the middle index of each range is the node, and the
 * halves before and after it are its subtrees. Predict walks that tree while keeping a sorted list
 * of the best candidates, and it skips subtrees that cannot hold a closer row.
 */
using System;
using System.Collections.Generic;
using BaseLib.Api;
using BaseLib.Param;

namespace NumPluginBase.Regression
{
    /// <summary>k-nearest-neighbour regression: the mean response of the k closest training rows (Euclidean).</summary>
    public class KnnRegression : IRegressionMethod
    {
        /// <summary>
        /// A new parameter set, with k defaulting to 5, is built on each access.
        /// </summary>
        public Parameters Parameters => new Parameters(new IntParam("Number of neighbours", 5));

        public RegressionModel Train(float[][] x, float[] y, Parameters param, int nthreads)
        {
            return new KnnRegressionModel(x, y, param.GetIntParam("Number of neighbours").Value);
        }
    }

    /// <summary>The training rows in a k-d tree.</summary>
    public class KnnRegressionModel : RegressionModel
    {
        private readonly float[][] x;
        private readonly float[] y;
        private readonly int k;
        private readonly int[] tree;

        public KnnRegressionModel(float[][] x, float[] y, int k)
        {
            this.x = x;
            this.y = y;
            // k is clamped to the range 1 to the row count, so for 3 rows and k = 5 the mean is
            // taken over all 3; with no rows k becomes 1.
            this.k = Math.Max(1, Math.Min(k, x.Length));
            tree = new int[x.Length];
            for (int i = 0; i < tree.Length; i++)
            {
                tree[i] = i;
            }
            Build(0, tree.Length, 0);
        }

        /// <summary>Orders tree[from..to) so that its middle element splits the rest along axis depth mod dim.</summary>
        private void Build(int from, int to, int depth)
        {
            if (to - from <= 1)
            {
                return;
            }
            // Axes cycle with depth; in 2 dimensions, for example, depth 3 splits on axis 1.
            int axis = depth % x[0].Length;
            Array.Sort(tree, from, to - from, Comparer<int>.Create((a, b) => x[a][axis].CompareTo(x[b][axis])));
            // The node is the upper middle: for the range 0..4 it is index 2, with the left
            // subtree 0..2 and the right one 3..4; Search computes mid the same way, so both see
            // the same layout.
            int mid = (from + to) / 2;
            Build(from, mid, depth + 1);
            Build(mid + 1, to, depth + 1);
        }

        public override double Predict(float[] q)
        {
            if (x.Length == 0)
            {
                return double.NaN;
            }
            // best holds (squared distance, row) pairs in ascending order, at most k of them.
            List<KeyValuePair<double, int>> best = new List<KeyValuePair<double, int>>(k + 1);
            Search(q, 0, tree.Length, 0, best);
            double sum = 0;
            foreach (KeyValuePair<double, int> b in best)
            {
                sum += y[b.Value];
            }
            return sum / best.Count;
        }

        private void Search(float[] q, int from, int to, int depth, List<KeyValuePair<double, int>> best)
        {
            if (to <= from)
            {
                return;
            }
            int mid = (from + to) / 2;
            int ind = tree[mid];
            double d = 0;
            for (int i = 0; i < q.Length; i++)
            {
                d += (q[i] - x[ind][i]) * (q[i] - x[ind][i]);
            }
            // A row enters while fewer than k are held, or when it beats the current worst; it is
            // inserted before the first larger key, so ties go after equal keys, and the entry
            // past k is then dropped.
            if (best.Count < k || d < best[best.Count - 1].Key)
            {
                int pos = best.FindIndex(b => b.Key > d);
                best.Insert(pos < 0 ? best.Count : pos, new KeyValuePair<double, int>(d, ind));
                if (best.Count > k)
                {
                    best.RemoveAt(k);
                }
            }
            int axis = depth % q.Length;
            double diff = q[axis] - x[ind][axis];
            // The half the query falls into along the split axis is searched first, so the worst
            // kept distance shrinks early.
            bool leftFirst = diff < 0;
            Search(q, leftFirst ? from : mid + 1, leftFirst ? mid : to, depth + 1, best);
            // The far half can hold a closer row only if the squared distance to the splitting
            // plane is below the worst kept squared distance.
            if (best.Count < k || diff * diff < best[best.Count - 1].Key)
            {
                Search(q, leftFirst ? mid + 1 : from, leftFirst ? to : mid, depth + 1, best);
            }
        }
    }
}
