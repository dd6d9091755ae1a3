/*
 * Groups integer members under one mass difference. Merge appends another cluster's members and,
 * unless MassDiff is double.MaxValue, first replaces it with the count-weighted mean. For example,
 * 1.0 over 3 members merged with 2.0 over 1 gives 1.25; averaging after AddRange would use the
 * wrong counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio.Dependent {
    class MassCluster {
        internal double MassDiff { get; private set; }
        internal List<int> Members { get; private set; }
        
        internal MassCluster(double massDiff, int member) {
            this.Members = new List<int>();
            this.MassDiff = massDiff;
            this.Members.Add(member);
        }

        internal void Merge(MassCluster cluster)
        {
            if(this.MassDiff != double.MaxValue)
                this.MassDiff = (this.MassDiff * Members.Count + cluster.MassDiff * cluster.Members.Count) / (Members.Count + cluster.Members.Count);
            Members.AddRange(cluster.Members);
        }
    }
}
