/*
 * Declares the contract for one run's detected features: peaks, isotope clusters and multiplets,
 * each fetched by an int index through a getter paired with Count, IsotopeClusterCount or
 * MultipletCount. Parallel arrays such as Intensities, CenterMz, MinTimes and MaxTimes are exposed
 * as settable properties, and the three Medians dictionaries map an int key to a
 * LinearInterpolator. Scan-number lookups map an MS/MS scan to peak, isotope or multiplet indices.
 * SetMsmsPeakMatches takes an IRawFileLayer, so a raw-file layer must exist before matches are
 * stored.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;
using ObdaLio.Features;

namespace ObdaLio.Data
{
	public interface IPeakListLayer
	{
		float[] Intensities { get; set; }
		float GetCalibratedRtFromRt(float t);

		LinearInterpolator IntensityCorrectionMz { get;  }
		LinearInterpolator IntensityCorrectionRt { get;  }
		Dictionary<int, LinearInterpolator> Medians10 { get; set; }
		Dictionary<int, LinearInterpolator> Medians20 { get; set; }
		Dictionary<int, LinearInterpolator> Medians21 { get; set; }

		int Count { get; }
		ObdaLio.Features.Peak GetPeak(int i);
		int IsotopeClusterCount { get; }
		float GetIsotopeClusterIntensity(int i);
		ObdaLio.Features.IsotopeCluster GetIsotopeCluster(int i);
		int[] IsotopeClusterIndices { get; set; }
		double[] CenterMz { get; set; }
		long[] FilePos { get; }
		ObdaLio.Features.IsotopeCluster[] IsotopeClusters { get; set; }
		int[][] IsoClusterIdsByCharge { get; set; }
		ObdaLio.Features.Multiplet[] Multiplets { get; set; }
		ObdaLio.Features.Multiplet GetMultiplet(int i);
		float[] MinTimes { get; set; }
		float[] MaxTimes { get; set; }
		int MultipletCount { get; }
		double GetMultipletIntensity(int i);
		void WriteQuartiles();
		double GetMz(int i, double intensity);
		/// <summary>
		/// The two overloads differ only by the extra mass argument.
		/// </summary>
		double GetMultipletMassError(int id);
		double GetMultipletMassError(int id, double mass);
		/// <summary>
		/// Returns the indices of peaks inside the x and y bounds; recalTimes is passed through to
		/// the implementation.
		/// </summary>
		int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes);
		int GetMostIntensePeakIndexOfIsotopeCluster(int isotopeClusterIndex);
		/// <summary>
		/// Returns one dictionary per element, each keyed by a pair of ints.
		/// </summary>
		Dictionary<Tuple<int, int>, double>[] Vectorize(ObdaLio.Features.IsotopeCluster c, double[][] d1, double[] masses, float[][] intens, int[][] indices, double[][] d2, double approxMass);
		int GetMultipletCharge(int index);
		/// <summary>
		/// The array form takes three parallel arrays; the other overload takes a single cluster
		/// index.
		/// </summary>
		double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts);
		double GetCalibratedMultipletMass(int i);
		/// <summary>
		/// The jagged arrays hold one inner array of matches and one of precursor bytes per entry.
		/// </summary>
		void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file);
		/// <summary>
		/// The three GetRatioNorm methods share one signature and return their result only through
		/// rnorm.
		/// </summary>
		void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa);
		void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa);
		void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa);
		double GetMassEstimate(int isoClusterIndices);
		Dictionary<int,int> GetMultiplet2ChargePair();
		int GetAifParentIndex(int i);
		int[] GetMultipletInfoForMsmsScanNumber(int scanNumber);
		int GetIsotopeIndexForMsmsScanNumber(int scanNumber);
		double GetMultipletMass(int id, int index);
		int GetPeakIndexForMsmsScanNumber(int scanNumber);
	}
}
