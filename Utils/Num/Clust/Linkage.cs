/*
 * Names the linkage rule passed to TreeCluster, which merges by size-weighted averages.
 */
namespace Utils.Num.Clust
{
    public enum Linkage
    {
        Average
    }
}
