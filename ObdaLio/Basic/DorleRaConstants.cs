/*
 * Fixed numeric settings held as constants: sigma multiples, correlation thresholds, centroid
 * point counts, ppm tolerances, and limits on charge, file size, search combinations, mass and
 * length.
 */
namespace ObdaLio.Basic
{
	/// <summary>
	/// C# inlines const values into every caller, so changing one needs those callers recompiled.
	/// </summary>
	public static class DorleRaConstants
	{
		public const double nsigmasMsms = 6;
		public const double nsigmasMatch = 3;
		public const double multipletIsotopeCorrelation = 0.55;
		public const double multipletTimeCorrelation = 0.55;
		public const int halfWidthCentroidMs = 2;
		public const int pointsForCentroidMsms = 3;
		public const double isotopeValleyFactor = 1.2;
		public const double matchPpm = 7.5;
		public const int minCharge = 1;
		public const int maxAplSizeMb = 50;
		public const int firstSearchMaxCombinations = 100;
		public const int mainSearchMaxCombinations = 250;
		/// <summary>
		/// The mass window runs from 600 to 2000; keep min below max.
		/// </summary>
		public const double ibaqMinMass = 600;
		public const double ibaqMaxMass = 2000;
		public const int ibaqMaxPepLen = 30;
		public const double simPpm = 2.0;
		/// <summary>
		/// Both flags are false, so branches tested on them are fixed at compile time.
		/// </summary>
		public const bool rescoringEmpiricalCorrection = false;
		public const bool searchEmpiricalCorrection = false;
	}
}
