/*
 * Groups label pairs into a cluster kept in a lower-triangular table, where cell [i][j] with j
 * below i holds the pairs linking label i to label j. A cluster starts from one pair, or from
 * merging two clusters through a joining pair. It grows through TryAdd only when the new pair
 * agrees with the isotope indices already in the same row and column. Fits and CheckIfFits test
 * whether a pair can join two clusters, and CollidesWith tests for shared isotope indices.
 * LinkCount, IsConnected and GetPairs summarise the filled table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio.Features
{
    public class LabelCluster
    {
        /// <summary>
        /// Taken from the founding pair, or from the joining pair in a merge; the merged clusters'
        /// counts are not combined.
        /// </summary>
        private readonly int[] labelCounts;

        /// <summary>
        /// Row i has exactly i lists, so only cells whose column is below the row exist. A pair's
        /// Index1 is compared with others in the same column, and its Index2 with others in the
        /// same row.
        /// </summary>
        private readonly List<LabelPair>[][] pairs;
        /// <summary>
        /// Every Index1 and Index2 of the pairs placed in this cluster or in the clusters it was
        /// merged from.
        /// </summary>
        private readonly HashSet<int> isotopeIndices = new HashSet<int>();

        /// <summary>
        /// labelInd2 must be less than labelInd1, and both must be below nlabels, because the pair
        /// goes into row labelInd1, column labelInd2; otherwise the indexing throws.
        /// </summary>
        public LabelCluster(LabelPair pair, int labelInd1, int labelInd2, int nlabels)
        {
            labelCounts = pair.LabelCounts;
            isotopeIndices.Add(pair.Index1);
            isotopeIndices.Add(pair.Index2);
            pairs = new List<LabelPair>[nlabels][];
            for (int i = 0; i < nlabels; i++)
            {
                pairs[i] = new List<LabelPair>[i];
                for (int j = 0; j < pairs[i].Length; j++)
                {
                    pairs[i][j] = new List<LabelPair>();
                }
            }
            pairs[labelInd1][labelInd2].Add(pair);
        }

        /// <summary>
        /// Copies every cell of both clusters into a new table, then adds lp at row labelInd1,
        /// column labelInd2. Rows are built only up to lc1's row count, and lc2 is read at the same
        /// cells, so lc2 must have at least that shape.
        /// </summary>
        public LabelCluster(LabelCluster lc1, LabelCluster lc2, LabelPair lp, int labelInd1, int labelInd2, int nlabels)
        {
            labelCounts = lp.LabelCounts;
            isotopeIndices.Add(lp.Index1);
            isotopeIndices.Add(lp.Index2);
            foreach (var ind in lc1.isotopeIndices)
            {
                isotopeIndices.Add(ind);
            }
            foreach (var ind in lc2.isotopeIndices)
            {
                isotopeIndices.Add(ind);
            }
            pairs = new List<LabelPair>[nlabels][];
            for (int i = 0; i < lc1.pairs.Length; i++)
            {
                pairs[i] = new List<LabelPair>[i];
                for (int j = 0; j < pairs[i].Length; j++)
                {
                    pairs[i][j] = new List<LabelPair>();
                    pairs[i][j].AddRange(lc1.pairs[i][j]);
                    pairs[i][j].AddRange(lc2.pairs[i][j]);
                }
            }
            pairs[labelInd1][labelInd2].Add(lp);
        }

        public IList<int> LabelCounts { get { return labelCounts; } }

        public IEnumerable<int> IsotopeIndices { get { return isotopeIndices; } }

        /// <summary>
        /// Counts filled cells, not pairs: two pairs in the same cell count once.
        /// </summary>
        public int LinkCount
        {
            get
            {
                int count = 0;
                foreach (var ppair in pairs)
                {
                    foreach (var pair in ppair)
                    {
                        if (pair.Count > 0)
                        {
                            count++;
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Depth-first search from label 0 over the connection matrix. With 3 labels and filled
        /// cells [1][0] and [2][1], edges 0-1 and 1-2 reach all three labels, so the result is
        /// true. With only [1][0] filled, label 2 is never reached and the result is false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool[,] mat = ConnectionMatrix;
                Stack<int> stack = new Stack<int>();
                HashSet<int> visited = new HashSet<int>();
                stack.Push(0);
                while (stack.Count > 0)
                {
                    int cur = stack.Pop();
                    // A label can be pushed more than once before it is popped; the set keeps the
                    // final count exact.
                    visited.Add(cur);
                    for (int i = 0; i < mat.GetLength(0); i++)
                    {
                        if (mat[i, cur])
                        {
                            if (!visited.Contains(i))
                            {
                                stack.Push(i);
                            }
                        }
                    }                    
                }
                return visited.Count == mat.GetLength(0);
            }
        }

        /// <summary>
        /// Symmetric nlabels-by-nlabels adjacency matrix, true wherever a triangular cell holds a
        /// pair. Mirroring each edge lets IsConnected find all neighbours by scanning a single
        /// column.
        /// </summary>
        bool[,] ConnectionMatrix
        {
            get
            {
                bool[,] mat = new bool[pairs.Length, pairs.Length];
                for (int i = 0; i < pairs.Length; i++)
                {
                    for (int j = 0; j < pairs[i].Length; j++)
                    {
                        if (pairs[i][j].Count > 0)
                        {
                            mat[i, j] = true;
                            mat[j, i] = true;
                        }
                    }
                }
                return mat;
            }
        }

        public bool CheckIfFits(LabelCluster other, LabelPair lp, int labelInd1, int labelInd2)
        {
            // Tries both orders, so either cluster may be the one that supplies the Index1 match
            // while the other supplies the Index2 match.
            return Fits(this, other, lp, labelInd1, labelInd2) || Fits(other, this, lp, labelInd1, labelInd2);
        }

        /// <summary>
        /// Four conditions must all hold: some pair in cluster1's column labelInd2 has lp.Index1,
        /// every pair in cluster2's column has it, some pair in cluster2's row labelInd1 has
        /// lp.Index2, and every pair in cluster1's row has it. An empty row or column passes an
        /// every-check but fails a some-check.
        /// </summary>
        public static bool Fits(LabelCluster cluster1, LabelCluster cluster2, LabelPair lp, int labelInd1, int labelInd2)
        {
            bool match = false;
            for (int i = labelInd2 + 1; i < cluster1.pairs.Length; i++)
            {
                List<LabelPair> labelPairs = cluster1.pairs[i][labelInd2];
                foreach (LabelPair pair in labelPairs)
                {
                    if (pair.Index1 == lp.Index1)
                    {
                        match = true;
                        // This exits only the inner loop; the outer loop continues, but match
                        // stays true.
                        break;
                    }
                }
            }
            bool match2 = true;
            for (int i = labelInd2 + 1; i < cluster2.pairs.Length; i++)
            {
                List<LabelPair> labelPairs = cluster2.pairs[i][labelInd2];
                foreach (LabelPair pair in labelPairs)
                {
                    if (pair.Index1 != lp.Index1)
                    {
                        match2 = false;
                        break;
                    }
                }
            }
            bool match3 = false;
            for (int i = 0; i < labelInd1; i++)
            {
                List<LabelPair> labelPairs = cluster2.pairs[labelInd1][i];
                foreach (LabelPair pair in labelPairs)
                {
                    if (pair.Index2 == lp.Index2)
                    {
                        match3 = true;
                        break;
                    }
                }
            }
            bool match4 = true;
            for (int i = 0; i < labelInd1; i++)
            {
                List<LabelPair> labelPairs = cluster1.pairs[labelInd1][i];
                foreach (LabelPair pair in labelPairs)
                {
                    if (pair.Index2 != lp.Index2)
                    {
                        match4 = false;
                        break;
                    }
                }
            }
            return match && match2 && match3 && match4;
        }


        /// <summary>
        /// The parameter order is swapped from the constructors: labelInd2 is the row and labelInd1
        /// the column of the cell that receives lp. The pair is added only if every pair in column
        /// labelInd1 has lp's Index1 and every pair in row labelInd2 has lp's Index2; an empty row
        /// or column always passes.
        /// </summary>
        public bool TryAdd(LabelPair lp, int labelInd2, int labelInd1)
        {
            bool match = true;
            for (int i = labelInd1 + 1; i < pairs.Length; i++)
            {
                List<LabelPair> labelPairs = pairs[i][labelInd1];
                foreach (LabelPair pair in labelPairs)
                {
                    if (pair.Index1 != lp.Index1)
                    {
                        match = false;
                        break;
                    }
                }
            }
            bool match2 = true;
            for (int i = 0; i < labelInd2; i++)
            {
                List<LabelPair> labelPairs = pairs[labelInd2][i];
                foreach (LabelPair pair in labelPairs)
                {
                    if (pair.Index2 != lp.Index2)
                    {
                        match2 = false;
                        break;
                    }
                }
            }

            bool fit = match && match2;

            if (!fit)
            {
                return false;
            }

            // Only the table and the isotope set grow here; LabelCounts keeps the value set by the
            // constructor.
            pairs[labelInd2][labelInd1].Add(lp);
            isotopeIndices.Add(lp.Index1);
            isotopeIndices.Add(lp.Index2);
            return true;
        }

        /// <summary>
        /// Returns true at the first isotope index of this cluster found in the given set, and
        /// false for an empty set.
        /// </summary>
        public bool CollidesWith(HashSet<int> isotopeClusters)
        {
            foreach (var ind in isotopeIndices)
            {
                if (isotopeClusters.Contains(ind))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same triangular shape as the table, but each cell keeps only the first pair from its
        /// list; empty cells stay null.
        /// </summary>
        public LabelPair[][] GetPairs()
        {
            LabelPair[][] lpPairsPairs = new LabelPair[pairs.Length][];
            for (int i = 0; i < pairs.Length; i++)
            {
                lpPairsPairs[i] = new LabelPair[i];
                for (int j = 0; j < lpPairsPairs[i].Length; j++)
                {
                    if (pairs[i][j].Count > 0)
                    {
                        lpPairsPairs[i][j] = pairs[i][j][0];
                    }
                }
            }
            return lpPairsPairs;
        }
    }

}
