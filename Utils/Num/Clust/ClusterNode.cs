namespace Utils.Num.Clust
{
    /// <summary>
    /// A merge of two clusters. A child value k &gt;= 0 is the item k, a negative value -k is the
    /// node k-1 of the tree.
    /// </summary>
    public class ClusterNode
    {
        public int left;
        public int right;
        public double distance;

        public ClusterNode(int left, int right, double distance)
        {
            this.left = left;
            this.right = right;
            this.distance = distance;
        }
    }
}
