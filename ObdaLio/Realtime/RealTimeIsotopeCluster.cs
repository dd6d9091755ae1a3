/*
 * Holds one isotope cluster found in real time. The member peak indices and the charge are fixed
 * when it is built. Callers set the rest later: a uid that starts at -1, the index of the owning
 * silac cluster (also -1 by default), a pattern start and a correlation.
 */
namespace ObdaLio.Realtime
{
    public class RealTimeIsotopeCluster
    {
        public RealTimeIsotopeCluster(int[] members, int charge)
        {
            this.members = members;
            this.charge = charge;
            Uid = -1;
        }

        private readonly int[] members;
        private readonly int charge;
        private int uid;
        private int silacClusterIndex = -1;
        private int isotopePatternStart;
        private float isotopeCorrelation;

        public int Uid
        {
            get { return uid; }
            set { uid = value; }
        }

        public int Count { get { return members.Length; } }
        /// <summary>
        /// Returns the member array itself, so changes made through it also change Count's source
        /// and the cluster.
        /// </summary>
        public int[] Members { get { return members; }}
        public int Charge { get { return charge; } }
        public int SilacClusterIndex
        {
            get { return silacClusterIndex; }
            set { silacClusterIndex = value; }
        } // The index of the silac cluster this isotope cluster belongs to, or -1, if none does.

        public int IsotopePatternStart
        {
            get { return isotopePatternStart; }
            set { isotopePatternStart = value; }
        }

        public double IsotopeCorrelation
        {
            get { return isotopeCorrelation; }
            // Stored as a float, so a double read back loses the precision beyond single.
            set { isotopeCorrelation = (float)value; }
        }
    }
}
