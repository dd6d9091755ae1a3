using System;
using System.Threading.Tasks;

namespace Utils.Num.Clust
{
    public class HierarchicalClustering
    {
        /// <summary>
        /// Agglomerative clustering of n items from the lower triangle (i &gt; j) of the distance
        /// matrix (the upper triangle when upperTriangle is set; larger values mean closer items
        /// when similarity is set). Returns the n-1 merges in the order they happen, so a node's
        /// children always come before it.
        /// </summary>
        public ClusterNode[] TreeCluster(float[,] distMatrix, Linkage linkage, bool similarity, bool upperTriangle,
            int nthreads)
        {
            int n = distMatrix.GetLength(0);
            double[,] d = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    double v = upperTriangle ? distMatrix[j, i] : distMatrix[i, j];
                    d[i, j] = d[j, i] = similarity ? -v : v;
                }
            }
            int[] id = new int[n];
            int[] size = new int[n];
            bool[] active = new bool[n];
            for (int i = 0; i < n; i++)
            {
                id[i] = i;
                size[i] = 1;
                active[i] = true;
            }
            ClusterNode[] nodes = new ClusterNode[Math.Max(n - 1, 0)];
            int[] rowBest = new int[n];
            for (int k = 0; k < n - 1; k++)
            {
                Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, nthreads) }, i =>
                {
                    rowBest[i] = -1;
                    if (!active[i])
                    {
                        return;
                    }
                    for (int j = 0; j < i; j++)
                    {
                        if (active[j] && (rowBest[i] < 0 || d[i, j] < d[i, rowBest[i]]))
                        {
                            rowBest[i] = j;
                        }
                    }
                });
                int bi = -1;
                for (int i = 0; i < n; i++)
                {
                    if (rowBest[i] >= 0 && (bi < 0 || d[i, rowBest[i]] < d[bi, rowBest[bi]]))
                    {
                        bi = i;
                    }
                }
                int bj = rowBest[bi];
                nodes[k] = new ClusterNode(id[bj], id[bi], similarity ? -d[bi, bj] : d[bi, bj]);
                // Average linkage: the merged cluster's distance is the size-weighted mean.
                for (int j = 0; j < n; j++)
                {
                    if (active[j] && j != bi && j != bj)
                    {
                        d[bj, j] = d[j, bj] = (d[bi, j] * size[bi] + d[bj, j] * size[bj]) / (size[bi] + size[bj]);
                    }
                }
                size[bj] += size[bi];
                active[bi] = false;
                id[bj] = -(k + 1);
            }
            return nodes;
        }
    }
}
