using System.Collections.Generic;

namespace BaseLib.Data
{
    /// <summary>
    /// An undirected graph over integer nodes, given by its edges, from which connected components
    /// are taken one at a time.
    /// </summary>
    public class NeighbourList
    {
        private readonly Dictionary<int, List<int>> neighbours = new Dictionary<int, List<int>>();

        /// <summary>
        /// Adds the edge between <paramref name="i"/> and <paramref name="j"/>.
        /// </summary>
        public void Add(int i, int j)
        {
            AddDirected(i, j);
            AddDirected(j, i);
        }

        private void AddDirected(int i, int j)
        {
            if (!neighbours.TryGetValue(i, out List<int> list))
            {
                list = new List<int>();
                neighbours.Add(i, list);
            }
            list.Add(j);
        }

        /// <summary>
        /// True if node <paramref name="i"/> has no edges (left).
        /// </summary>
        public bool IsEmptyAt(int i)
        {
            return !neighbours.ContainsKey(i);
        }

        /// <summary>
        /// The connected component containing node <paramref name="i"/>, in order of discovery; its
        /// nodes are removed from the graph.
        /// </summary>
        public int[] GetClusterAt(int i)
        {
            List<int> cluster = new List<int> {i};
            HashSet<int> seen = new HashSet<int> {i};
            for (int k = 0; k < cluster.Count; k++)
            {
                if (!neighbours.TryGetValue(cluster[k], out List<int> list))
                {
                    continue;
                }
                neighbours.Remove(cluster[k]);
                foreach (int j in list)
                {
                    if (seen.Add(j))
                    {
                        cluster.Add(j);
                    }
                }
            }
            return cluster.ToArray();
        }
    }
}
