/*
 * Serializable enums for a bound unit and a nitrogen rule.
 */
using ObdaLio.Data;


namespace ObdaLio.Forms
{
	[System.Serializable]
	public enum BoundUnit
	{
		amu,
		mmu,
		ppm
	}


	[System.Serializable()]
	public enum NitrogenRule
	{
		none,
		odd,
		even,
		both
	}

}
