/*
 * Four matching directions: none, from, to, or both from and to.
 */
namespace ObdaLio.Common
{
	public enum MatchType
	{
		NoMatching,
		MatchFrom,
		MatchTo,
		MatchFromAndTo
	}
}
