/*
 * Runs a pair calculation over every row-column pair below the diagonal of an n×n matrix by
 * numbering the n(n-1)/2 pairs and handing those numbers to a ThreadDistributor.
 */
using System;
using BaseLib.Util;

namespace ObdaLio.Matching {
  public class ThreadDistributorTriangularMatrix {
    private readonly ThreadDistributor td;

    public ThreadDistributorTriangularMatrix(int nThreads, int n, Action<int, int> calculation) {
      int nItems = n*(n - 1)/2;
      int nThreads2 = Math.Min(nThreads, nItems);
      void Action0(int i) {
        GetIndices(i, out int i1, out int i2);
        calculation(i1, i2);
      }
      td = new ThreadDistributor(nThreads2, nItems, Action0);
    }

    /// <summary>
    /// Maps pair number i to row j and column k &lt; j in row order: 0→(1,0), 1→(2,0), 2→(2,1),
    /// 3→(3,0); adding 1e-6 keeps a square root just below an integer from rounding down.
    /// </summary>
    private static void GetIndices(int i, out int j, out int k) {
      j = (int) (0.5 + Math.Sqrt(0.25 + 2*i) + 1e-6);
      k = i - j*(j - 1)/2;
    }

    public void Abort() {
      td.Abort();
    }

    public void Start() {
      td.Start();
    }
  }
}
