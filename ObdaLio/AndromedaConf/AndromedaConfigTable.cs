/*
 * Enum of the four configuration tables: modifications, proteases, databases, crosslinks.
 */
using ObdaLio.Masses;

namespace ObdaLio.AndromedaConf
{
	public enum AndromedaConfigTable
	{
		Modifications,
		Proteases,
		Databases,
		Crosslinks
	}
}
