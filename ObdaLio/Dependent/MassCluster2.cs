/*
 * Accumulates mass differences for a cluster, keeping target values but only a count of decoys. A
 * decoy's value is discarded, so Count and GetMasses cover targets only, and merging another
 * cluster sums both its values and its decoy count.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio.Dependent {
    class MassCluster2 {
        readonly List<double> masses = new List<double>();
        internal int Count { get { return masses.Count; } }
        internal int DecoyCount { get; private set; }

        internal void Add(double dm, bool decoy) {
            if (!decoy) {
                masses.Add(dm);
            } else {
                DecoyCount++;
            }
        }

        internal double[] GetMasses() {
            return masses.ToArray();
        }

        public void Add(MassCluster2 mc) {
            masses.AddRange(mc.masses);
            this.DecoyCount += mc.DecoyCount;
        }
    }
}
