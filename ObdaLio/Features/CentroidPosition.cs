/*
 * Two centroid placement choices: gaussian and weightedMean.
 */
namespace ObdaLio.Features
{
	public enum CentroidPosition
	{
		gaussian,
		weightedMean
	}
}
