using System;
using MsLib.Annot;

#pragma warning disable 1591

namespace MsLib.Search
{
	/// <summary>
	/// Info on the fragment masses of a peptide.
	/// The masses are calculated when requested (slow, or cached if previously calculated).
	/// The array is sorted by mass.
	/// </summary>
	public class MassListValue:IDisposable
	{
		internal PeakAnnotation[] PeakAnnotations { get; private set; }
		internal int[] Dependent { get; private set; }
		internal double[] Masses { get; private set; }
		/// <summary>
		/// One bin index per valid mass. Masses may have more slots than MassesLen, but only the
		/// first MassesLen are used.
		/// </summary>
		internal int[] BinInds { get; private set; }
		internal int MassesLen { get; private set; }

		internal MassListValue(double[] masses, int massesLen, PeakAnnotation[] peakAnnotations, int[] dependent, bool isPpm, double f)
		{
			Masses = masses;
			MassesLen = massesLen;
			PeakAnnotations = peakAnnotations;
			Dependent = dependent;
			BinInds = CalcBinInds(masses, massesLen, isPpm, f);
		}

		/// <summary>
		/// isPpm and f go unchanged to MassToInd for every mass, so bin indices only match lists
		/// built with the same settings.
		/// </summary>
		internal static int[] CalcBinInds(double[] masses, int massesLen, bool isPpm, double f)
		{
			var binInds = new int[massesLen];
			for (int i = 0; i < massesLen; i++)
				binInds[i] = AndromedaScorePositioning.MassToInd(isPpm, f, masses[i]);
			return binInds;
		}

		public void Dispose()
		{
			Dependent = null;
			Masses = null;
			PeakAnnotations = null;
			BinInds = null;
		}
	}
}
