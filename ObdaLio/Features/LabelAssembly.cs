/*
 * Groups the isotope clusters of a peak list into labeled multiplets, then fills in their ratios,
 * intensities, retention times, mass errors and profiles. FindLabelPartners takes one of two
 * paths. It either wraps every cluster as a one-member multiplet, or it runs FindDoublets,
 * FindTriplets or FindNplets. Those build candidate pairs per charge with FindPairs (m/z and
 * retention-time boxes, elution-profile correlation, then an isotope-pattern match over label
 * partitions) and assemble them greedily, preferring ratios closest to one. Triplet and N-plet
 * assembly share a HashSet of consumed cluster indices and shrink the ref pair arrays, so a
 * cluster lands in at most one multiplet. Multiplets must be found while the peak list still holds
 * CenterMz, Intensities, MinTimes and MaxTimes; both paths then null these before computing mass
 * errors, normalized ratios, retention times and profiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Common;
using ObdaLio.Data;
using MsLib.Search;
using MsLib.Util;
using Utils.Num;

namespace ObdaLio.Features
{
	/// <summary>
	/// Holds no state of its own: every collection that is read or changed (peak list, pair arrays,
	/// consumed index sets) is passed in by the caller.
	/// </summary>
	public static class LabelAssembly
	{
		/// <summary>
		/// Only keys present in both dictionaries take part, in the enumeration order of v1's keys,
		/// so the two lists stay aligned position by position. With no shared key, two empty arrays
		/// go to ArrayUtils.Correlation.
		/// </summary>
		public static double Correlate(Dictionary<Tuple<int,int>, double> v1, IDictionary<Tuple<int,int>, double> v2)
		{
			List<double> values1 = new List<double>();
			List<double> values2 = new List<double>();
			foreach (var key in v1.Keys.Where(k => v2.ContainsKey(k)))
			{
				values1.Add(v1[key]);
				values2.Add(v2[key]);
			}
			return ArrayUtils.Correlation(values1.ToArray(), values2.ToArray());
		}

		/// <summary>
		/// Puts both weight lists on one integer mass grid that starts at the smaller first mass,
		/// so both arrays have the same length before fitting. The first and last entries are read
		/// as the lowest and highest mass, so masses must be ascending. Example: masses1 {1000.0,
		/// 1001.0} and masses2 {1004.0, 1005.0} give minMass 1000, maxMass 1005 and n 6; ws1 fills
		/// slots 0 and 1, ws2 slots 4 and 5, and every other slot stays zero.
		/// </summary>
		public static double CalcRatio(double[] masses1, double[] weights1, double[] masses2, double[] weights2)
		{
			double minMass = Math.Min(masses1[0], masses2[0]);
			double maxMass = Math.Max(masses1[masses1.Length - 1], masses2[masses2.Length - 1]);
			// Rounding to whole mass units means two masses that round to the same slot overwrite
			// each other, and the later one wins.
			int n = (int)Math.Round(maxMass - minMass) + 1;
			double[] ws1 = new double[n];
			double[] ws2 = new double[n];
			for (int i = 0; i < masses1.Length; i++)
			{
				int ind = (int)Math.Round(masses1[i] - minMass);
				ws1[ind] = weights1[i];
			}
			for (int i = 0; i < masses2.Length; i++)
			{
				int ind = (int)Math.Round(masses2[i] - minMass);
				ws2[ind] = weights2[i];
			}
			return FitOrigin(ws1, ws2);
		}

        /// <summary>
        /// Fits in both directions and takes the square root of the quotient of the two results,
        /// which makes the method antisymmetric: swapping w1 and w2 returns the reciprocal of the
        /// original value.
        /// </summary>
        private static double FitOrigin(double[] w1, double[] w2)
        {
            double result1 = FitOriginImpl(w1, w2);
            double result2 = FitOriginImpl(w2, w1);
            return Math.Sqrt(result1 / result2);
        }

        /// <summary>
        /// Keeps only the output named result from NumUtil.FitOrigin and discards the other three
        /// outputs; no third input array is given.
        /// </summary>
        private static double FitOriginImpl(double[] w1, double[] w2)
        {
            double dummy1, dummy2, dummy3, result;
            NumUtil.FitOrigin(w1, w2, null, out result, out dummy1, out dummy2, out dummy3);
            return result;
        }

		/// <summary>
		/// Decides whether two observed or convolved isotope patterns describe the same envelope.
		/// It rejects early on empty input, on mass ranges more than 0.1 apart, or when neither
		/// pattern's most intense peak matches a mass of the other. Otherwise it scores the aligned
		/// weight vectors with ArrayUtils.Cosine. Both mass arrays are changed in place, so callers
		/// see shifted masses afterwards.
		/// </summary>
		public static bool IsotopePatternsMatch(double[] masses1, double[] weights1, double[] masses2, double[] weights2,
			double correlationThreshold, out double isotopeCorrelation, Tolerance tolerance)
		{
			// Stays NaN on every early false return; only the full comparison writes a real score.
			isotopeCorrelation = double.NaN;
			// An empty pattern cannot be matched and would break the first and last element reads
			// below.
			if (masses1.Length == 0 || masses2.Length == 0)
				return false;
			double mass11 = masses1[0];
			double mass21 = masses2[0];
			double mass12 = masses1[masses1.Length - 1];
			double mass22 = masses2[masses2.Length - 1];
			// The two ranges must overlap with a slack of 0.1 mass units. For example, 1000 to
			// 1003 against 1003.05 to 1006 still passes, but 1003.2 to 1006 does not.
			if (mass11 > mass22 + 0.1)
				return false;
			if (mass21 > mass12 + 0.1)
				return false;
			// The most intense peak of at least one pattern must appear, within tolerance, among
			// the masses of the other; matching in either direction is enough.
			int heavyInd1 = ArrayUtils.MaxInd(weights1);
			int heavyInd2 = ArrayUtils.MaxInd(weights2);
			bool match1 = MassMatch(masses1[heavyInd1], masses2, tolerance);
			bool match2 = MassMatch(masses2[heavyInd2], masses1, tolerance);
			if (!match1 && !match2)
				return false;

			// Shifting both patterns by the common minimum makes the smallest mass zero, so
			// rounding gives small non-negative slot indices. The shift writes into the caller's
			// arrays.
			double minMass = Math.Min(mass11, mass21);

			for (int i = 0; i < masses1.Length; i++)
			{
				masses1[i] -= minMass;
			}
			for (int i = 0; i < masses2.Length; i++)
			{
				masses2[i] -= minMass;
			}

			int[] indices1 = new int[masses1.Length];
			for (int i = 0; i < masses1.Length; i++)
			{
				indices1[i] = (int)Math.Round(masses1[i]);
			}
			int[] indices2 = new int[masses2.Length];
			for (int i = 0; i < masses2.Length; i++)
			{
				indices2[i] = (int)Math.Round(masses2[i]);
			}

			// The last rounded index of each pattern is taken as its largest, which again needs
			// ascending masses. One extra slot is added at each end and every weight is written at
			// index + 1, so the vectors have a zero border. Example: masses {500.0, 501.0} and
			// {501.0, 502.0} shift to indices {0, 1} and {1, 2}; maxIndex is 3, both vectors have
			// length 5, ws1 fills slots 1 and 2, and ws2 fills slots 2 and 3.
			int maxIndex = Math.Max(indices1[indices1.Length - 1], indices2[indices2.Length - 1]) + 1;
			double[] ws1 = new double[maxIndex + 2];
			for (int i = 0; i < weights1.Length; i++)
			{
				ws1[indices1[i] + 1] = weights1[i];
			}
			double[] ws2 = new double[maxIndex + 2];
			for (int i = 0; i < weights2.Length; i++)
			{
				ws2[indices2[i] + 1] = weights2[i];
			}

			isotopeCorrelation = ArrayUtils.Cosine(ws1, ws2);
			// The threshold is inclusive: a score equal to correlationThreshold counts as a match.
			return isotopeCorrelation >= correlationThreshold;
		}

		/// <summary>
		/// Ensures that for every incremental interval of size 1,
		/// there is an index-value pair.
		/// </summary>
		/// <param name="indices">Indices must be increasing.</param>
		/// <param name="values"></param>
		public static void Interpolate(ref int[] indices, ref double[] values)
		{
			// Covers every integer from the first to the last index. Example: indices {3, 5} with
			// values {1, 3} give n 3, indices {3, 4, 5} and values {1, 2, 3}, the missing 4 taking
			// the straight-line value.
			int n = indices[indices.Length - 1] - indices[0] + 1;
			int[] indices1 = new int[n];
			double[] values1 = new double[n];
			for (int i = 0; i < n; i++)
			{
				indices1[i] = indices[0] + i;
			}
			for (int i = 0; i < indices.Length; i++)
			{
				int ind01 = indices[i] - indices[0];
				values1[ind01] = values[i];
				// The last point has no right neighbour to interpolate towards, so the loop stops
				// after storing it.
				if (i == indices.Length - 1)
				{
					break;
				}
				int ind02 = indices[i + 1] - indices[0];
				double val2 = values[i + 1];
				double val1 = values[i];
				// When two neighbouring indices are equal the slope divides by zero, but the inner
				// loop is then empty and the slope is never used; the later value simply
				// overwrites the slot.
				double slope = (val2 - val1) / (ind02 - ind01);
				for (int j = ind01 + 1; j < ind02; j++)
				{
					values1[j] = slope * (j - ind01) + val1;
				}
			}
			// Both ref arguments are replaced by new arrays; the caller's original arrays are not
			// written to.
			indices = indices1;
			values = values1;
		}

		/// <summary>
		/// Slides profile2 by every offset from -tol to tol and keeps the best elution-profile
		/// score. The offset that gave it is returned in scanIndexOffset, which FindPairs stores on
		/// the LabelPair. The comparison is strict, so among equal scores the most negative offset
		/// wins. Example: tol -2 is treated as 2 and tries five offsets, -2 through 2. With tol 0
		/// only the unshifted comparison is made.
		/// </summary>
		public static double Correlate(float[] profile1, int start1, float[] profile2, int start2, int tol, out int scanIndexOffset)
		{
			tol = Math.Abs(tol);
			scanIndexOffset = 0;
			// Starting from double.MinValue guarantees the first tried offset is always taken,
			// even if its score is negative.
			double max = double.MinValue;
			for (int d = -tol; d <= tol; d++)
			{
				int start21 = start2 + d;
				double corr = Correlate(profile1, start1, profile2, start21);
				if (corr > max)
				{
					max = corr;
					scanIndexOffset = d;
				}
			}
			return max;
		}

		/// <summary>
		/// Builds triplets that have only two of the three edges. The pair arrays hold edges
		/// between labels 0-1, 0-2 and 1-2, and each candidate stores the positions of its two
		/// edges with -1 for the missing one. Clusters already in isotopeIndices are skipped, so
		/// this must run after FindFullTriangles with the same set. On return the chosen clusters
		/// are added to the set, and the three ref arrays are shrunk to the pairs that touch none
		/// of them.
		/// </summary>
		public static LabelPair[,] FindTwoSidedTriangles(
			ref LabelPair[] pairs01, ref LabelPair[] pairs02, ref LabelPair[] pairs12, HashSet<int> isotopeIndices)
		{
			List<int[]> candidates = new List<int[]>();
			// First shape: a 0-1 and a 0-2 edge meet at the same label-0 cluster (Index1 of both),
			// and the 1-2 edge is missing.
			for (int i = 0; i < pairs01.Length; i++)
			{
				for (int j = 0; j < pairs02.Length; j++)
				{
					int index1 = pairs01[i].Index1;
					if (index1 != pairs02[j].Index1)
						continue;
					int index2 = pairs01[i].Index2;
					int index3 = pairs02[j].Index2;
					// Any cluster already consumed by an earlier multiplet disqualifies the whole
					// candidate.
					if (isotopeIndices.Contains(index1) || isotopeIndices.Contains(index2) || isotopeIndices.Contains(index3))
						continue;
					// Both edges must agree on the labeled amino-acid counts, otherwise they imply
					// different peptides.
					if (!pairs01[i].EqualLabeledAaCounts(pairs02[j]))
						continue;
					candidates.Add(new int[] { i, j, -1 });
				}
			}
			// Second shape: the 0-1 edge's second cluster is the first cluster of a 1-2 edge, and
			// the 0-2 edge is missing.
			for (int i = 0; i < pairs01.Length; i++)
			{
				for (int j = 0; j < pairs12.Length; j++)
				{
					int index2 = pairs01[i].Index2;
					if (index2 != pairs12[j].Index1)
						continue;
					int index1 = pairs01[i].Index1;
					int index3 = pairs12[j].Index2;
					if (isotopeIndices.Contains(index1) || isotopeIndices.Contains(index2) || isotopeIndices.Contains(index3))
						continue;
					if (!pairs01[i].EqualLabeledAaCounts(pairs12[j]))
						continue;
					candidates.Add(new int[] { i, -1, j });
				}
			}
			// Third shape: a 0-2 and a 1-2 edge end at the same label-2 cluster, and the 0-1 edge
			// is missing.
			for (int i = 0; i < pairs02.Length; i++)
			{
				for (int j = 0; j < pairs12.Length; j++)
				{
					int index3 = pairs02[i].Index2;
					if (index3 != pairs12[j].Index2)
						continue;
					int index1 = pairs02[i].Index1;
					int index2 = pairs12[j].Index1;
					if (isotopeIndices.Contains(index1) || isotopeIndices.Contains(index2) || isotopeIndices.Contains(index3))
						continue;
					if (!pairs02[i].EqualLabeledAaCounts(pairs12[j]))
						continue;
					candidates.Add(new int[] { -1, i, j });
				}
			}
			// Candidates can overlap, so MakeConsistent keeps a non-overlapping subset, taking
			// those with the smallest summed absolute log ratio first.
			candidates = MakeConsistent(candidates, pairs01, pairs02, pairs12);
			// Each of the three shapes has two edges that together name all three clusters, so i1,
			// i2 and i3 are all set here and none of them stays -1.
			foreach (int[] inds in candidates)
			{
				int i1 = -1;
				int i2 = -1;
				int i3 = -1;
				if (inds[0] >= 0)
				{
					i1 = pairs01[inds[0]].Index1;
					i2 = pairs01[inds[0]].Index2;
				}
				if (inds[1] >= 0)
				{
					i1 = pairs02[inds[1]].Index1;
					i3 = pairs02[inds[1]].Index2;
				}
				if (inds[2] >= 0)
				{
					i2 = pairs12[inds[2]].Index1;
					i3 = pairs12[inds[2]].Index2;
				}
				isotopeIndices.Add(i1);
				isotopeIndices.Add(i2);
				isotopeIndices.Add(i3);
			}

			// Row k holds the 0-1, 0-2 and 1-2 pairs of candidate k, with null in the column of
			// the missing edge.
			LabelPair[,] multiplets = new LabelPair[candidates.Count, 3];
			for (int i = 0; i < candidates.Count; i++)
			{
				int[] inds = candidates[i];
				if (inds[0] >= 0)
					multiplets[i, 0] = pairs01[inds[0]];
				if (inds[1] >= 0)
					multiplets[i, 1] = pairs02[inds[1]];
				if (inds[2] >= 0)
					multiplets[i, 2] = pairs12[inds[2]];
			}
			// Dropping every pair that touches a consumed cluster leaves the later passes only
			// with clusters that are still free.
			List<LabelPair> filteredPairs01 = new List<LabelPair>();
			foreach (var p in pairs01)
			{
				if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
					continue;
				filteredPairs01.Add(p);
			}
			pairs01 = filteredPairs01.ToArray();

			List<LabelPair> filteredPairs02 = new List<LabelPair>();
			foreach (var p in pairs02)
			{
				if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
					continue;
				filteredPairs02.Add(p);
			}
			pairs02 = filteredPairs02.ToArray();

			List<LabelPair> filteredPairs12 = new List<LabelPair>();
			foreach (var p in pairs12)
			{
				if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
					continue;
				filteredPairs12.Add(p);
			}
			pairs12 = filteredPairs12.ToArray();

			return multiplets;
		}

		/// <summary>
		/// Builds triplets in which all three edges exist: a 0-1 and a 0-2 edge share the label-0
		/// cluster, and a 1-2 edge joins their other ends. All three must have equal labeled
		/// amino-acid counts and three distinct clusters. It does not consult isotopeIndices while
		/// building candidates, so it is meant to run first, on an empty set. Afterwards it records
		/// the chosen clusters and shrinks the ref arrays just as FindTwoSidedTriangles does.
		/// </summary>
		public static LabelPair[,] FindFullTriangles(ref LabelPair[] pairs01, ref LabelPair[] pairs02, ref LabelPair[] pairs12, HashSet<int> isotopeIndices)
		{
			List<int[]> candidatesPre = new List<int[]>();
			// Pairs of 0-1 and 0-2 edges with a common first cluster are collected first, so that
			// the search over 1-2 edges only runs for these.
			for (int i = 0; i < pairs01.Length; i++)
			{
				for (int j = 0; j < pairs02.Length; j++)
				{
					if (pairs01[i].Index1 != pairs02[j].Index1)
						continue;
					if (!pairs01[i].EqualLabeledAaCounts(pairs02[j]))
						continue;
					candidatesPre.Add(new int[] { i, j });
				}
			}
			List<int[]> candidates = new List<int[]>();
			foreach (int[] c in candidatesPre)
			{
				for (int k = 0; k < pairs12.Length; k++)
				{
					// The 1-2 edge must start at the 0-1 edge's second cluster and end at the 0-2
					// edge's second cluster, closing the triangle.
					if (pairs01[c[0]].Index2 != pairs12[k].Index1)
						continue;
					if (!pairs01[c[0]].EqualLabeledAaCounts(pairs12[k]))
						continue;
					if (pairs02[c[1]].Index2 != pairs12[k].Index2)
						continue;
					if (!pairs02[c[1]].EqualLabeledAaCounts(pairs12[k]))
						continue;
					int i1 = pairs01[c[0]].Index1;
					int i2 = pairs01[c[0]].Index2;
					int i3 = pairs02[c[1]].Index2;
					// A cluster paired with itself through two edges would make a degenerate
					// triangle, so all three indices must differ.
					if (i1 == i2 || i1 == i3 || i2 == i3)
						continue;
					candidates.Add(new int[] { c[0], c[1], k });
				}
			}
			candidates = MakeConsistent(candidates, pairs01, pairs02, pairs12);
			// In a full triangle the 0-1 edge names the first two clusters and the 0-2 edge the
			// third, so these two edges are enough to record all three.
			foreach (int[] v in candidates)
			{
				isotopeIndices.Add(pairs01[v[0]].Index1);
				isotopeIndices.Add(pairs01[v[0]].Index2);
				isotopeIndices.Add(pairs02[v[1]].Index2);
			}

			LabelPair[,] multiplets = new LabelPair[candidates.Count, 3];
			for (int i = 0; i < candidates.Count; i++)
			{
				multiplets[i, 0] = pairs01[candidates[i][0]];
				multiplets[i, 1] = pairs02[candidates[i][1]];
				multiplets[i, 2] = pairs12[candidates[i][2]];
			}
			List<LabelPair> filteredPairs01 = new List<LabelPair>();
			foreach (var p in pairs01)
            {
                if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
                    continue;
                filteredPairs01.Add(p);
            }
			pairs01 = filteredPairs01.ToArray();

			List<LabelPair> filteredPairs02 = new List<LabelPair>();
			foreach (var p in pairs02)
			{
				if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
					continue;
				filteredPairs02.Add(p);
			}
			pairs02 = filteredPairs02.ToArray();

			List<LabelPair> filteredPairs12 = new List<LabelPair>();
			foreach (var p in pairs12)
			{
				if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
					continue;
				filteredPairs12.Add(p);
			}
			pairs12 = filteredPairs12.ToArray();

			return multiplets;
		}

		/// <summary>
		/// Convenience overload taking the cluster's members and charge.
		/// </summary>
		public static double[][] GetIsotopePattern(IsotopeCluster c, double[] centerMz, float[] intensities)
		{
			return GetIsotopePattern(c.Members, c.Charge, centerMz, intensities);
		}

		/// <summary>
		/// Row 0 gets the neutral mass of each member, charge × (m/z − proton mass); row 1 gets its
		/// intensity. Member order is kept, and callers read the first entry as the lowest mass.
		/// Example: charge 2 and m/z 500.5 give 2 × (500.5 − Molecule.massProton), just under 999.
		/// </summary>
		public static double[][] GetIsotopePattern(int[] members, int charge, double[] centerMz, float[] intensities)
		{
			double[][] result = new double[2][];
			result[0] = new double[members.Length];
			result[1] = new double[members.Length];
			for (int i = 0; i < members.Length; i++)
			{
				result[0][i] = charge * (centerMz[members[i]] - Molecule.massProton);
				result[1][i] = intensities[members[i]];
			}
			return result;
		}

		/// <summary>
		/// Adds several mass patterns onto one integer grid that runs from the lowest first mass to
		/// the highest last mass among the non-null entries. offsets[i] gets the slot of pattern
		/// i's first mass, and null patterns keep offset 0. Example: masses {1000, 1001} and {1004,
		/// 1005} give a grid of 6 slots and offsets {0, 4}. Masses that round to the same slot add
		/// their weights together.
		/// </summary>
		public static double[] SumWeights(double[][][] distr, out int[] offsets)
		{
			double minm = double.MaxValue;
			double maxm = double.MinValue;
			foreach (double[][] d in distr)
			{
				if (d != null && d[0][0] < minm)
				{
					minm = d[0][0];
				}
				if (d != null && d[0][d[0].Length - 1] > maxm)
				{
					maxm = d[0][d[0].Length - 1];
				}
			}
			int n = (int)Math.Round(maxm - minm) + 1;
			double[] weights = new double[n];
			offsets = new int[distr.Length];
			for (int i = 0; i < distr.Length; i++)
			{
				if (distr[i] == null)
					continue;
				for (int j = 0; j < distr[i][0].Length; j++)
				{
					int ind = (int)Math.Round(distr[i][0][j] - minm);
					if (j == 0)
						offsets[i] = ind;
					weights[ind] += distr[i][1][j];
				}
			}
			return weights;
		}

		/// <summary>
		/// Filter such that each element of the pairs are different.
		/// Pairs with the smallest absolute log ratio are kept first.
		/// </summary>
		/// <param name="pairs"></param>
		/// <returns></returns>
		public static LabelPair[] MakeConsistent(LabelPair[] pairs)
		{
			// A non-positive ratio, or NaN (which also fails r > 0), gets double.MaxValue, so such
			// pairs are considered last. Example: ratios 2 and 0.5 both score about 0.693, and a
			// ratio of exactly 1 scores 0.
			double[] absLogRatio = new double[pairs.Length];
			for (int i = 0; i < pairs.Length; i++)
			{
				double r = pairs[i].Ratio;
				absLogRatio[i] = r > 0 ? Math.Abs(Math.Log(r)) : double.MaxValue;
			}
			int[] ordered = ArrayUtils.Order(absLogRatio);
			HashSet<int> consumedIndices = new HashSet<int>();
			List<LabelPair> consistent = new List<LabelPair>();
			// Greedy pass: a pair is kept only if neither of its clusters belongs to a pair kept
			// before it, so each cluster index appears in at most one result.
			for (int i = 0; i < pairs.Length; i++)
			{
				LabelPair pair = pairs[ordered[i]];
				int index1 = pair.Index1;
				int index2 = pair.Index2;
				if (consumedIndices.Contains(index1) || consumedIndices.Contains(index2))
					continue;
				consistent.Add(pair);
				consumedIndices.Add(index1);
				consumedIndices.Add(index2);
			}
			return consistent.ToArray();
		}

		/// <summary>
		/// Compares squared differences, so the sign does not matter. The allowed window is never
		/// narrower than the square root of 9e-6, which is 0.003 mass units, however small
		/// tolerance.Delta(m1) is. The tolerance is evaluated at the first mass only.
		/// </summary>
		private static bool MassMatch(double m1, double m2, Tolerance tolerance)
		{
			double d = m1 - m2;
			double delta = tolerance.Delta(m1);
			return d * d <= Math.Max(delta * delta, 9e-6);
		}

		/// <summary>
		/// Returns on the first mass within tolerance; an empty sequence gives false.
		/// </summary>
		private static bool MassMatch(double mass, IEnumerable<double> masses, Tolerance tolerance)
		{
			foreach (double m in masses)
			{
				if (MassMatch(mass, m, tolerance))
				{
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// Tries every label partition of labelCombinations and keeps the one whose convolved
        /// patterns match best. Each observed pattern is convolved with the other side's label
        /// distribution, so both describe the same total composition. On success it returns the
        /// partition's counts, the cosine score and the ratio from CalcRatio. Otherwise counts is
        /// null and both numbers are NaN. On equal scores the first partition tried wins, because
        /// the comparison is strict.
        /// </summary>
        private static bool IsLabelPair(IList<double[]> pattern1, IList<double[]> pattern2, LabelCombinations labelCombinations, 
            double isotopeCorrelationThreshold,
            out int[] counts, out double isotopeCorrelation, out double ratio, Tolerance tolerance)
        {
            double bestCos = double.MinValue;
            int bestInd = -1;
            double[] bestW1 = null;
            double[] bestW2 = null;
            double[] bestW3 = null;
            double[] bestW4 = null;
            double[] m1 = null, w1 = null, m2 = null, w2 = null;
            for (int i = 0; i < labelCombinations.PartitionCount; i++)
            {
                double[][] dp1 = labelCombinations.GetIsotopeDistribution1(i);
                double[][] dp2 = labelCombinations.GetIsotopeDistribution2(i);
                // The observed peak counts are taken before convolution and used below to trim
                // each convolved pattern back to the same number of peaks.
                int n1 = pattern1[0].Length;
                int n2 = pattern2[0].Length;

                // pattern1 is convolved with the second side's distribution and pattern2 with the
                // first side's, crossing the labels.
                Molecule.ConvoluteWithoutErrors(pattern1[0], pattern1[1], dp2[0], dp2[1], 1, 1,
                    out m1, out w1);

                Molecule.ConvoluteWithoutErrors(pattern2[0], pattern2[1], dp1[0], dp1[1], 1, 1,
                    out m2, out w2);
                
                // Filter the mass1.
                int[] is1 = ArrayUtils.GetTopN(w1, n1);
                Array.Sort(is1);
                m1 = ArrayUtils.SubArray(m1, is1);
                w1 = ArrayUtils.SubArray(w1, is1);

                // Filter mass 2
                int[] is2 = ArrayUtils.GetTopN(w2, n2);
                Array.Sort(is2);
                m2 = ArrayUtils.SubArray(m2, is2);
                w2 = ArrayUtils.SubArray(w2, is2);

                double cos;
                // This call shifts m1 and m2 in place, so the arrays saved as the best pattern are
                // already shifted. CalcRatio only uses mass differences, so the shift does not
                // change the ratio.
                bool ok = IsotopePatternsMatch(m1, w1, m2, w2, isotopeCorrelationThreshold, out cos, tolerance);
                if (ok)
                {
                    if (cos >= isotopeCorrelationThreshold)
                    {
                        // If several partitions are valid, use the one with the larger correlation value.
                        if (cos > bestCos)
                        {
                            bestCos = cos;
                            bestInd = i;
                            bestW1 = m1;
                            bestW2 = w1;
                            bestW3 = m2;
                            bestW4 = w2;
                        }
                    }
                }
            }
            if (bestInd != -1)
            {
                counts = labelCombinations.GetPartition(bestInd);
                // bestW1..bestW4 hold masses1, weights1, masses2 and weights2 of the winning
                // partition, in the order CalcRatio expects.
                ratio = CalcRatio(bestW1, bestW2, bestW3, bestW4);
                isotopeCorrelation = bestCos;
                return true;
            }
            else
            {
                counts = null;
                isotopeCorrelation = double.NaN;
                ratio = double.NaN;
                return false;
            }
            
        }

		/// <summary>
		/// Derives the cluster's m/z range from its first and last member, so members are expected
		/// in m/z order. The retention-time range runs from the earliest start to the latest end
		/// over all members.
		/// </summary>
		private static void GetBoundingBox(IsotopeCluster c, IList<double> centerMz, IList<float> minTimes, IList<float> maxTimes, IList<float> intensities,
			out double minMz, out double maxMz, out double maxIntensMz, out float minRt, out float maxRt)
		{
			int[] inds = c.Members;
			minMz = centerMz[inds[0]];
			maxMz = centerMz[inds[inds.Length - 1]];
			int heavyIndMember = ArrayUtils.MaxInd(ArrayUtils.SubArray(intensities, inds));
			maxIntensMz = centerMz[heavyIndMember];
			// These start at the extremes of float so that the first member always replaces them.
			minRt = float.MaxValue;
			maxRt = float.MinValue;
			foreach (int ind in inds)
			{
				if (minTimes[ind] < minRt)
				{
					minRt = minTimes[ind];
				}
				if (maxTimes[ind] > maxRt)
				{
					maxRt = maxTimes[ind];
				}
			}
		}

		/// <summary>
		/// All cluster's members have the same charge. 
		/// </summary>
		/// <param name="cl"></param>
		/// <param name="minIndex"></param>
		/// <param name="peakList"></param>
		/// <param name="smooth"></param>
		/// <returns></returns>
		public static float[] CalcIsotopeClusterProfile(IsotopeCluster cl, out int minIndex, IPeakListLayer peakList, bool smooth)
		{
			// Sums the elution profiles of all members on a common scan-index axis. Each member is
			// first interpolated so that every scan between its first and last has a value. The
			// member count is stored in a variable named charge.
			int[] inds = cl.Members;
			int charge = inds.Length;
			Peak[] peaks = new Peak[charge];
			int[][] indics = new int[charge][];
			int[] ints0s = new int[charge];
			int[] ints1s = new int[charge];
			for (int i = 0; i < charge; i++)
			{
				peaks[i] = peakList.GetPeak(inds[i]);
				indics[i] = peaks[i].ScanIndex;
				ints0s[i] = indics[i][0];
				ints1s[i] = indics[i][indics[i].Length - 1];
			}
			minIndex = ints0s.Min();
			int maxIndex = ints1s.Max();
			int intlen = maxIndex - minIndex + 1;
			// Two extra slots give a zero at each end. Example: members covering scans 10..12 and
			// 11..14 give minIndex 10, maxIndex 14, intlen 5 and an array of 7, with scan s stored
			// in slot s − 10 + 1.
			float[] ints = new float[intlen + 2];
			for (int i = 0; i < charge; i++)
			{
				int[] inds1 = indics[i];
				double[] intens = new double[inds1.Length];
				for (int j = 0; j < intens.Length; j++)
				{
					// smooth chooses between the peak's smoothed and original intensity at each of
					// its own scan positions.
					intens[j] = smooth ? peaks[i].GetSmoothIntensity(j) : peaks[i].GetOriginalIntensity(j);
				}
				Interpolate(ref inds1, ref intens);
				for (int j = 0; j < inds1.Length; j++)
				{
					ints[inds1[j] - minIndex + 1] += (float)intens[j];
				}
			}
			// The reported start is moved back by one so that slot 0, the leading zero, maps to
			// scan minIndex. In the example above the returned minIndex is 9.
			minIndex = minIndex - 1;
			return ints;
		}

		/// <summary>
		/// Same profile layout as CalcIsotopeClusterProfile, for a single peak: one padded zero
		/// slot at each end, interpolation between its scans, and a returned start index one before
		/// its first scan.
		/// </summary>
		public static float[] CalcPeakProfile(Peak p, out int minIndex, bool smooth)
		{
			Peak[] peaks = new Peak[1];
			peaks[0] = p;
			int[][] indics = new int[1][];
			int[] ints0s = new int[1];
			int[] ints1s = new int[1];
			for (int i = 0; i < 1; i++)
			{
				indics[i] = peaks[i].ScanIndex;
				ints0s[i] = indics[i][0];
				ints1s[i] = indics[i][indics[i].Length - 1];
			}
			minIndex = ints0s.Min();
			int maxIndex = ints1s.Max();
			int intlen = maxIndex - minIndex + 1;
			float[] ints = new float[intlen + 2];
			for (int i = 0; i < 1; i++)
			{
				int[] inds1 = indics[i];
				double[] intens = new double[inds1.Length];
				for (int j = 0; j < intens.Length; j++)
				{
					intens[j] = smooth ? peaks[i].GetSmoothIntensity(j) : peaks[i].GetOriginalIntensity(j);
				}
				Interpolate(ref inds1, ref intens);
				for (int j = 0; j < inds1.Length; j++)
				{
					ints[inds1[j] - minIndex + 1] += (float)intens[j];
				}
			}
			minIndex = minIndex - 1;
			return ints;
		}

		/// <summary>
		/// Places both profiles on one axis from the earlier start to the later end, filling zeros
		/// where a profile has no data, and scores them with ArrayUtils.Cosine. Example: start1 10
		/// with length 4 and start2 12 with length 5 give an axis of 7 slots; profile1 fills slots
		/// 0..3 and profile2 slots 2..6.
		/// </summary>
		public static double Correlate(float[] profile1, int start1, float[] profile2, int start2)
		{

			int endInd1 = start1 + profile1.Length;
			int endInd2 = start2 + profile2.Length;
			// Profiles that lie wholly apart score 0 without building any arrays.
			if (start2 > endInd1 || start1 > endInd2)
			{
				// Correlation of non overlapping profiles
				return 0;
			}
			int minInd = Math.Min(start1, start2);
			int maxInd = Math.Max(endInd1, endInd2);
			int n = maxInd - minInd;
			double[] con1 = new double[n];
			double[] con2 = new double[n];
			int len1 = profile1.Length;
			int len2 = profile2.Length;
			// Both branches write each profile over its own full length at its own offset; they
			// differ only in which profile the shared first loop ends with.
			if (len2 > len1)
			{
				for (int i = 0; i < len1; i++)
				{
					con1[start1 - minInd + i] = profile1[i];
					con2[start2 - minInd + i] = profile2[i];
				}
				for (int i = len1; i < len2; i++)
				{
					con2[start2 - minInd + i] = profile2[i];
				}
			}
			else
			{
				for (int i = 0; i < len2; i++)
				{
					con1[start1 - minInd + i] = profile1[i];
					con2[start2 - minInd + i] = profile2[i];
				}
				for (int i = len2; i < len1; i++)
				{
					con1[start1 - minInd + i] = profile1[i];
				}
			}
			return ArrayUtils.Cosine(con1, con2);
		}

		/// <summary>
		/// Finds label pairs among the isotope clusters of one charge state. Isotope patterns, m/z
		/// and retention-time boxes and smoothed elution profiles are computed once per cluster.
		/// Then every ordered pair of distinct clusters is tested: m/z boxes must overlap within a
		/// mass allowance, retention-time boxes must overlap, the best shifted profile correlation
		/// must reach timeCorrelationThreshold, and IsLabelPair must succeed. Because pairs are
		/// ordered, a and b are tested both ways, first as Index1 and then as Index2.
		/// </summary>
		private static LabelPair[] FindPairs(int charge, int minCharge, 
            LabelCombinations labelCombinations, 
			double timeCorrelationThreshold,
            double isotopeCorrelationThreshold,
            int maxTolerance,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz,
			IList<int[]> isotopeClusterIdsByCharge, IList<float> minTimes, IList<float> maxTimes, float[] intensities,
            Tolerance tolerance
            )
		{
			// Clusters are grouped by charge, with list 0 holding charge minCharge.
			int[] clusterIds = isotopeClusterIdsByCharge[charge - minCharge];
			double[][][] isotopePatterns = new double[clusterIds.Length][][];
			for (int i = 0; i < clusterIds.Length; i++)
			{
				isotopePatterns[i] = GetIsotopePattern(isotopeClusters[clusterIds[i]], centerMz, intensities);
			}
			double[] minMzs = new double[clusterIds.Length];
			double[] maxMzs = new double[clusterIds.Length];
			double[] maxIntensityMzs = new double[clusterIds.Length];
			float[] minRts = new float[clusterIds.Length];
			float[] maxRts = new float[clusterIds.Length];
			for (int i = 0; i < clusterIds.Length; i++)
			{
				GetBoundingBox(isotopeClusters[clusterIds[i]], centerMz, minTimes, maxTimes, intensities,
					out minMzs[i], out maxMzs[i], out maxIntensityMzs[i], out minRts[i], out maxRts[i]);
			}

			float[][] profiles = new float[clusterIds.Length][];
			int[] mins = new int[clusterIds.Length];
			for (int i = 0; i < clusterIds.Length; i++)
			{
				IsotopeCluster cluster = isotopeClusters[clusterIds[i]];
				profiles[i] = CalcIsotopeClusterProfile(cluster, out mins[i], peakList, true);
			}
			// The label mass-difference allowance plus one is divided by charge, to compare it
			// with m/z values.
			double thresh = (labelCombinations.MaxMassDiff + 1) / charge;
			List<LabelPair> pairs = new List<LabelPair>();
			for (int i = 0; i < clusterIds.Length; i++)
			{
				// Bounding box test on m/z and retention time
				double minMz1 = minMzs[i];
				double maxMz1 = maxMzs[i];
				double minRt1 = minRts[i];
				double maxRt1 = maxRts[i];
				for (int j = 0; j < clusterIds.Length; j++)
				{
					if (i == j)
						continue;
					double minMz2 = minMzs[j];
					double maxMz2 = maxMzs[j];
					// Rejects the pair unless the m/z ranges, widened by thresh, overlap.
					if (minMz1 > maxMz2 + thresh)
						continue;
					if (minMz2 > maxMz1 + thresh)
						continue;
					double minRt2 = minRts[j];
					double maxRt2 = maxRts[j];
					// Retention-time ranges must overlap; touching at one end is enough.
					if (minRt1 > maxRt2)
						continue;
					if (minRt2 > maxRt1)
						continue;
					int tmp;
					// tmp receives the scan offset that gave the best elution correlation, and it
					// is stored on the pair for later ratio calculation.
					double rtCorr = Correlate(profiles[i], mins[i], profiles[j], mins[j], maxTolerance, out tmp);
					if (rtCorr < timeCorrelationThreshold)
						continue;
					if (IsLabelPair(isotopePatterns[i], isotopePatterns[j], labelCombinations, 
                        isotopeCorrelationThreshold,
                        out int[] counts, out double isotopeCorr, out double ratio, tolerance))
					{

						// The first cluster goes to Index1 and the second to Index2, matching the
						// first and second label sets of labelCombinations.
						pairs.Add(
							new LabelPair(
							clusterIds[i], clusterIds[j],
							counts, isotopeCorr, rtCorr, ratio, tmp));
					}
				}
			}
			return pairs.ToArray();
		}

		/// <summary>
		/// Chooses a non-overlapping subset of triplet candidates. Each candidate holds positions
		/// into pairs01, pairs02 and pairs12, with -1 for a missing edge. Candidates are ranked by
		/// the sum of the absolute log ratios of their present edges, so a missing edge adds 0, and
		/// are accepted greedily from the lowest sum. A candidate is dropped if any of its clusters
		/// was taken by an earlier accepted one.
		/// </summary>
		private static List<int[]> MakeConsistent(IList<int[]> candidates, IList<LabelPair> pairs01, IList<LabelPair> pairs02, IList<LabelPair> pairs12)
		{
			double[] absLogRatio = new double[candidates.Count];
			for (int i = 0; i < absLogRatio.Length; i++)
			{
				int[] ids = candidates[i];
				absLogRatio[i] =
					(ids[0] == -1 ? 0d : AbsLogRatio(pairs01[ids[0]])) +
					(ids[1] == -1 ? 0d : AbsLogRatio(pairs02[ids[1]])) +
					(ids[2] == -1 ? 0d : AbsLogRatio(pairs12[ids[2]]));
			}
			int[] ordered = ArrayUtils.Order(absLogRatio);
			HashSet<int> consumedIndices = new HashSet<int>();
            List<int[]> consistent = new List<int[]>();
			foreach (int j in ordered)
			{
				int[] ids = candidates[j];
				int id0 = -1;
				int id1 = -1;
				int id2 = -1;
				// The 0-1 edge gives clusters 0 and 1, the 0-2 edge clusters 0 and 2, and the 1-2
				// edge clusters 1 and 2. When two edges name the same slot they agree, because the
				// candidate was built that way.
				if (ids[0] >= 0)
				{
					id0 = pairs01[ids[0]].Index1;
					id1 = pairs01[ids[0]].Index2;
				}
				if (ids[1] >= 0)
				{
					id0 = pairs02[ids[1]].Index1;
					id2 = pairs02[ids[1]].Index2;
				}
				if (ids[2] >= 0)
				{
					id1 = pairs12[ids[2]].Index1;
					id2 = pairs12[ids[2]].Index2;
				}
				if (consumedIndices.Contains(id0) || consumedIndices.Contains(id1) || consumedIndices.Contains(id2))
					continue;
				consistent.Add(ids);
				// Only real cluster indices are recorded, so -1 is never in the set and a missing
				// slot can never block a later candidate.
				if (id0 >= 0)
					consumedIndices.Add(id0);
				if (id1 >= 0)
					consumedIndices.Add(id1);
				if (id2 >= 0)
					consumedIndices.Add(id2);
			}
			return consistent;
		}

		/// <summary>
		/// Symmetric in up- and down-regulation: ratio 2 and ratio 0.5 both give about 0.693. A
		/// non-positive ratio, or NaN, gives double.MaxValue, which pushes the pair to the end of
		/// any ranking.
		/// </summary>
		private static double AbsLogRatio(LabelPair pair)
		{
			double r = pair.Ratio;
			return r > 0 ? Math.Abs(Math.Log(r)) : double.MaxValue;
		}

		/// <summary>
		/// Estimates a cluster's intensity from one scan. It takes the member with the highest
		/// intensity, finds that member's apex scan, samples every member at that scan, and scales
		/// the sample up to a whole isotope pattern with CalcIntensity.
		/// </summary>
		public static float GetIsotopeClusterIntensity(IsotopeCluster ic, float[] intensities, IPeakListLayer layer)
		{
			float[] inten = ArrayUtils.SubArray(intensities, ic.Members);
			Peak p = layer.GetPeak(ic.Members[ArrayUtils.MaxInd(inten)]);
			int scanInd = p.GetMaxIntensityScanIndex();
			GetProfiles(ic.Members, layer, scanInd, ic.Charge, ic.IsotopePatternStart, out double[] massesx, out float[] intensx, out int[] patternInd);
			return CalcIntensity(massesx, intensx, patternInd);
		}

		/// <summary>
		/// Scales observed intensities by the share of the theoretical pattern they cover, taking
		/// that pattern from the lowest mass. Example: theoretical weights {0.5, 0.3, 0.2} and
		/// observed positions 0 and 1 with intensities 100 and 60 give s1 = 160 and s2 = 0.8, so
		/// the result is 1 / 0.8 × 160 = 200.
		/// </summary>
		public static float CalcIntensity(IList<double> masses, IList<float> intensities, IList<int> patternInd)
		{
            double[][] pattern = MsLib.Util.MolUtil.GetAverageIsotopePattern(masses[0], true);
            double[] weights = pattern[1];
			double s1 = 0, s2 = 0;
			for (int i = 0; i < patternInd.Count; i++)
			{
				int j = patternInd[i];
				// Positions outside the theoretical pattern are skipped. If none remain, s1 and s2
				// are both 0 and the result is NaN.
				if (j < 0 || j >= weights.Length)
				{
					continue;
				}
				s1 += intensities[i];
				s2 += weights[patternInd[i]];
			}
			return (float)(ArrayUtils.Sum(weights) / s2 * s1);
		}

		/// <summary>
		/// Samples each member peak at one scan index and returns neutral masses, intensities and
		/// isotope positions. Members with no intensity at that scan (NaN) are left out. The
		/// isotope position is the member's place in the cluster plus isoPaternStart, so member 0
		/// of a cluster starting at 1 gets position 1.
		/// </summary>
		public static void GetProfiles(IList<int> members, IPeakListLayer layer, int scanInd, int charge, int isoPaternStart,
			out double[] massesx, out float[] intensx, out int[] patternInd)
		{
			List<double> massesl = new List<double>();
			List<float> intensl = new List<float>();
			List<int> patternIndl = new List<int>();
            for (int j = 0; j < members.Count; j++)
            {
                int k = members[j];
                Peak p = layer.GetPeak(k);
                float intensity = p.GetIntensityAtScanIndex(scanInd, out double m);
                if (float.IsNaN(intensity))
                    continue;
                massesl.Add((m - Molecule.massProton) * charge);
                intensl.Add(intensity);
                patternIndl.Add(j + isoPaternStart);
            }
            massesx = massesl.ToArray();
            intensx = intensl.ToArray();
            // Only masses and intensities are reordered by mass; patternInd keeps the member
            // order.
            int[] inds = ArrayUtils.Order(massesx);
            massesx = ArrayUtils.SubArray(massesx, inds);
            intensx = ArrayUtils.SubArray(intensx, inds);
            patternInd = patternIndl.ToArray();
		}


		/// <summary>
		/// Configures and runs doublet detection. Each label of sets 0 and 1 is looked up in
		/// Tables.Modifications. Internal modifications keep their own mass delta per label, to be
		/// multiplied by the amino-acid count later. Other modifications get NaN in the per-label
		/// array and their delta is added once to a constant term. Charges 1 to maxCharge are
		/// processed one by one with fixed thresholds of 0.55 for elution and isotope correlation,
		/// and the results are concatenated.
		/// </summary>
		public static Multiplet[] FindDoublets(GroupParams param, int maxTolerance, IPeakListLayer peakList, Tolerance tolerance, bool rtShift, IRawFileLayer rawFile)
        {
			int max_charge = param.maxCharge;
			string[][] labels = param.Labels;
			int maxLabeledAa = param.maxLabeledAa;
			AminoAcid[] AAs = param.GetAllAas();

			string[] labels0_ = labels[0];
			string[] labels1_ = labels[1];

			IsotopeCluster[] isotopeClusters = peakList.IsotopeClusters;
			double[] centerMz = peakList.CenterMz;
			int[][] isotopeClusterIdsByCharge = peakList.IsoClusterIdsByCharge;
			float[] minTimes = peakList.MinTimes;
			float[] maxTimes = peakList.MaxTimes;
			float[] intensities = peakList.Intensities;

			double[] deltaMass0 = new double[labels0_.Length];
			double deltaMass00 = 0;
			for (int i = 0; i < labels0_.Length; i++)
			{
				Modification modification = Tables.Modifications[labels0_[i]];
				if (modification.IsInternal)
				{
					deltaMass0[i] = modification.DeltaMass;
				}
				else
				{
					deltaMass0[i] = double.NaN;
					deltaMass00 += modification.DeltaMass;
				}
			}

			double[] deltaMass1 = new double[labels1_.Length];
			double deltaMass01 = 0;
			for (int i = 0; i < labels1_.Length; i++)
			{
				Modification modification = Tables.Modifications[labels1_[i]];
				if (modification.IsInternal)
				{
					deltaMass1[i] = modification.DeltaMass;
				}
				else
				{
					deltaMass1[i] = double.NaN;
					deltaMass01 += modification.DeltaMass;
				}
				deltaMass1[i] = modification.DeltaMass;
			}

			// One entry per charge, from 1 to max_charge.
			int nCharge = max_charge - 1 + 1;

			Multiplet[][] multipletsArr = new Multiplet[nCharge][];
			char[] allAaLetts = AminoAcids.GetSingleLetters(AAs);
            // One LabelCombinations object for labels 0 against 1 serves every charge.
            LabelCombinations labelCombinations90 = new LabelCombinations(
				labels0_, labels1_, maxLabeledAa, allAaLetts);
			for (int i = 0; i < nCharge; i++)
			{
				multipletsArr[i] = CalcByCharge2(i, labelCombinations90, 0.55, 0.55, maxTolerance,
					peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance,
					deltaMass00, deltaMass01, labels0_, labels1_, deltaMass0, deltaMass1, allAaLetts, rtShift
					 );
			}
			Multiplet[] multiplets = ArrayUtils.Concat(multipletsArr);
			return multiplets;
		}

		/// <summary>
		/// Builds doublets for charge i + 1. The charge's label pairs are made one-to-one with
		/// MakeConsistent and wrapped as multiplets. For each multiplet it computes the two label
		/// mass differences, a fit against the averaged theoretical isotope pattern (giving
		/// TheorIsotopeCorr and each side's isotope pattern start), the ratio and time shift from
		/// RatioCalculation, and each side's intensity.
		/// </summary>
		private static Multiplet[] CalcByCharge2(int i, LabelCombinations labelCombinations1, double silacTimeCorrelationThreshold, double silacIsotopeCorrelationThreshold, int maxTolerance,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz, IList<int[]> isotopeClusterIdsByCharge,
			IList<float> minTimes, IList<float> maxTimes, float[] intensities, Tolerance tolerance,
			double deltaMass0Term, double deltaMass1Term, IList<string> labels0, IList<string> labels1, IList<double> deltaMass0, IList<double> deltaMass1, IList<char> allAaLetts, bool rtShift)
		{
			List<Multiplet> multiplets = new List<Multiplet>();
			LabelPair[] pairs = FindPairs(1 + i, 1, labelCombinations1,
				silacTimeCorrelationThreshold, silacIsotopeCorrelationThreshold,
				maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance);
			// After this call no cluster appears in two doublets; pairs with ratios nearest 1 win.
			pairs = MakeConsistent(pairs);
			foreach (LabelPair pair in pairs)
			{
				Multiplet mu = new Multiplet(pair);
				Molecule diff1 = labelCombinations1.CalcDiff1(mu.AaCounts);
				Molecule diff2 = labelCombinations1.CalcDiff2(mu.AaCounts);
				// The mass difference is the constant term plus, for each amino-acid label, its
				// delta times that amino acid's count in the pair's partition. Example: term 0,
				// one label with delta 4 and a count of 2 give 8.
				double massDiff0 = deltaMass0Term;
				for (int j = 0; j < labels0.Count; j++)
				{
					AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels0[j]);
					if (aa != null)
					{
						char single = aa.Letter;
						int count = GetCount(mu.AaCounts, single, allAaLetts);
						massDiff0 += deltaMass0[j] * count;
					}
				}
				double massDiff1 = deltaMass1Term;
				for (int j = 0; j < labels1.Count; j++)
				{
					AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels1[j]);
					if (aa != null)
					{
						char single = aa.Letter;
						int count = GetCount(mu.AaCounts, single, allAaLetts);
						massDiff1 += deltaMass1[j] * count;
					}
				}

				double[][] iPattern1 = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[0]], centerMz, intensities);
				double[][] iPattern2 = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[1]], centerMz, intensities);
				// The distributions are crossed, as in IsLabelPair: side 1 is convolved with the
				// diff2 distribution and side 2 with diff1, so both sides are brought to the same
				// total composition.
				double[][] isotopeDistribution1 = diff2.GetIsotopeDistribution(0.2);
				double[][] isotopeDistribution2 = diff1.GetIsotopeDistribution(0.2);

				// The first mass of side 1 is used as the monoisotopic mass when choosing the
				// averaged theoretical pattern.
				double massMono = iPattern1[0][0];

				double[][] pattern1 = Molecule.Convolute(iPattern1, isotopeDistribution1, 0.2);
				double[][] pattern2 = Molecule.Convolute(iPattern2, isotopeDistribution2, 0.2);

				double[][][] iPatterns = new double[2][][] { pattern1, pattern2 };
				// SumWeights adds both convolved patterns on one grid; iPatternsOffsets tells
				// where each side starts on that grid.
				double[] weights = SumWeights(iPatterns, out int[] iPatternsOffsets);

				double[][][] isotopeDistributions = new double[2][][] { isotopeDistribution1, isotopeDistribution2 };

				int[] clusterIds = mu.IsotopeClusterIndices;
				RatioCalculation.CalcRatiosDoublets(clusterIds, isotopeDistributions, pair.ScanIndexOffset,
					out double ratio, out int timeShift, peakList, isotopeClusters, centerMz, rtShift);
				double[][] pattern = MsLib.Util.MolUtil.GetAverageIsotopePattern(massMono, true);
				pattern = Molecule.Convolute(pattern, isotopeDistribution1, 0.2, 1e-6);

				// NumUtils.Fit returns an offset of the theoretical pattern against the summed
				// weights. Adding each side's grid offset turns it into that side's isotope
				// pattern start.
				int ind2 = NumUtils.Fit(pattern[1], weights, out double isotopePatternCorrelation);
				mu.TheorIsotopeCorr = (float)isotopePatternCorrelation;

				mu.IsotopePatternStarts[0] = ind2 + iPatternsOffsets[0];
				mu.IsotopePatternStarts[1] = ind2 + iPatternsOffsets[1];

				mu.SetRatio(1, 0, (float)ratio);
				mu.SetShift(1, 0, timeShift);

				mu.Intensities[0] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[0]], intensities, peakList);
				mu.Intensities[1] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[1]], intensities, peakList);

				mu.MassDiffs[0] = massDiff0;
				mu.MassDiffs[1] = massDiff1;
				multiplets.Add(mu);
			}
			return multiplets.ToArray();
		}

		/// <summary>
		/// AaCounts is indexed in the same order as allAaLetts, so the letter's position there
		/// selects its count. A letter not in allAaLetts throws.
		/// </summary>
		private static int GetCount(IList<int> counts, char aa, IList<char> allAaLetts)
		{
			for (int j = 0; j < allAaLetts.Count; j++)
			{
				if (aa == allAaLetts[j])
				{
					return counts[j];
				}
			}
			throw new Exception("Never get here.");
		}

		/// <summary>
		/// Triplet counterpart of FindDoublets. It builds one LabelCombinations each for labels
		/// 0-1, 0-2 and 1-2. Mass deltas are kept per label set, with non-internal modifications
		/// summed into that set's constant term. Charges 1 to maxCharge are run through
		/// CalcByCharge3.
		/// </summary>
		public static Multiplet[] FindTriplets(GroupParams param, int maxTolerance, IPeakListLayer peakList, Tolerance tolerance, bool rtShift, IRawFileLayer rawFile)
		{
			int max_charge = param.maxCharge;
			string[][] labels = param.Labels;
			int maxLabeledAa = param.maxLabeledAa;
			AminoAcid[] AAs = param.GetAllAas();
			
			IsotopeCluster[] isotopeClusters = peakList.IsotopeClusters;
			double[] centerMz = peakList.CenterMz;
			int[][] isotopeClusterIdsByCharge = peakList.IsoClusterIdsByCharge;
			float[] minTimes = peakList.MinTimes;
			float[] maxTimes = peakList.MaxTimes;
			float[] intensities = peakList.Intensities;

			int nCharge = max_charge - 1 + 1;
			char[] allAaLetts = AminoAcids.GetSingleLetters(AAs);
            LabelCombinations labelCombinations01 = new LabelCombinations(labels[0], labels[1], maxLabeledAa, allAaLetts);
            LabelCombinations labelCombinations02 = new LabelCombinations(labels[0], labels[2], maxLabeledAa, allAaLetts);
            LabelCombinations labelCombinations12 = new LabelCombinations(labels[1], labels[2], maxLabeledAa, allAaLetts);
			double[][] deltaMasses = new double[labels.Length][];
			double[] deltaMassesTerm = new double[labels.Length];
			for (int i = 0; i < labels.Length; i++)
			{
				deltaMasses[i] = new double[labels[i].Length];
				deltaMassesTerm[i] = 0;
				for (int j = 0; j < labels[i].Length; j++)
				{
					Modification modification = Tables.Modifications[labels[i][j]];
					if (modification.IsInternal)
					{
						deltaMasses[i][j] = modification.DeltaMass;
					}
					else
					{
						deltaMasses[i][j] = double.NaN;
						deltaMassesTerm[i] += modification.DeltaMass;
					}
				}
			}

			Multiplet[][] multipletsArr = new Multiplet[nCharge][];
			for (int i = 0; i < nCharge; i++)
			{
                multipletsArr[i] = CalcByCharge3(i, labels, 0.55, 0.55, maxTolerance,
                peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance,
					labelCombinations01, labelCombinations02, labelCombinations12, deltaMasses, deltaMassesTerm, allAaLetts, rtShift
					 );
			}
			Multiplet[] multiplets = ArrayUtils.Concat(multipletsArr);
			return multiplets;
		}

		/// <summary>
		/// Generalizes triplet detection to any number of label sets and sends each charge through
		/// CalcByChargeN. labelCombinations[i][j] exists only for j &lt; i and pairs labels[j] with
		/// labels[i], so row 0 is empty. Mass deltas are prepared as in FindTriplets.
		/// </summary>
		public static Multiplet[] FindNplets(GroupParams param, int maxTolerance, IPeakListLayer peakList, Tolerance tolerance, bool rtShift, IRawFileLayer rawFile)
		{
			int max_charge = param.maxCharge;
			string[][] labels = param.Labels;
			int maxLabeledAa = param.maxLabeledAa;
			AminoAcid[] AAs = param.GetAllAas();

			IsotopeCluster[] isotopeClusters = peakList.IsotopeClusters;
			double[] centerMz = peakList.CenterMz;
			int[][] isotopeClusterIdsByCharge = peakList.IsoClusterIdsByCharge;
			float[] minTimes = peakList.MinTimes;
			float[] maxTimes = peakList.MaxTimes;
			float[] intensities = peakList.Intensities;

			int nCharge = max_charge - 1 + 1;
			char[] allAaLetts = AminoAcids.GetSingleLetters(AAs);

            LabelCombinations[][] labelCombinations = new LabelCombinations[labels.Length][];

			for (int i = 0; i < labels.Length; i++)
			{
				labelCombinations[i] = new LabelCombinations[i];
				for (int j = 0; j < i; j++)
				{
					labelCombinations[i][j] = new LabelCombinations(labels[j], labels[i], maxLabeledAa, allAaLetts);
				}
			}

			double[][] deltaMasses = new double[labels.Length][];
			double[] deltaMassesTerm = new double[labels.Length];
			for (int i = 0; i < labels.Length; i++)
			{
				deltaMasses[i] = new double[labels[i].Length];
				deltaMassesTerm[i] = 0;
				for (int j = 0; j < labels[i].Length; j++)
				{
					Modification modification = Tables.Modifications[labels[i][j]];
					if (modification.IsInternal)
					{
						deltaMasses[i][j] = modification.DeltaMass;
					}
					else
					{
						deltaMasses[i][j] = double.NaN;
						deltaMassesTerm[i] += modification.DeltaMass;
					}
				}
			}

			Multiplet[][] multipletsArr = new Multiplet[nCharge][];
			for (int i = 0; i < nCharge; i++)
			{
				multipletsArr[i] = CalcByChargeN(i, labels, 0.55, 0.55, maxTolerance,
					peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance,
					labelCombinations, deltaMasses, deltaMassesTerm, allAaLetts, rtShift
					 );
			}
			Multiplet[] multiplets = ArrayUtils.Concat(multipletsArr);
			return multiplets;
		}

		/// <summary>
		/// Finds N-plets for charge i + 1. Pairs are searched for every combination of two label
		/// sets. Clusters of linked pairs are then accepted from the most connected downwards, from
		/// all n(n − 1)/2 edges down to n edges. The same isotopeIndices set is passed to every
		/// round, so a cluster taken in a denser round cannot reappear in a sparser one. Each
		/// accepted group becomes a Multiplet, which CalcNpletProperties then fills in.
		/// </summary>
		private static Multiplet[] CalcByChargeN(int i, IList<string[]> labels, double silacTimeCorrelationThreshold, double silacIsotopeCorrelationThreshold, int maxTolerance,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz, IList<int[]> isotopeClusterIdsByCharge,
			IList<float> minTimes, IList<float> maxTimes, float[] intensities, Tolerance tolerance,
			IList<LabelCombinations[]> labelCombinations, 
			IList<double[]> deltaMass, IList<double> deltaMassTerm,
			IList<char> allAaLetts, bool rtShift)
		{
			int n = labelCombinations.Count;
			// lcs1X[j] pairs label set 0 with label set j, the combinations CalcNpletProperties
			// uses; entry 0 stays null.
			LabelCombinations[] lcs1X = new LabelCombinations[n];
			for (int j = 1; j < n; j++)
			{
				lcs1X[j] = labelCombinations[j][0];
			}
			LabelPair[][][] pairs = new LabelPair[n][][];
			for (int j = 0; j < pairs.Length; j++)
			{
				pairs[j] = new LabelPair[labelCombinations[j].Length][];
				for (int k = 0; k < pairs[j].Length; k++)
				{
					pairs[j][k] = FindPairs(1 + i, 1, labelCombinations[j][k],
						silacTimeCorrelationThreshold, silacIsotopeCorrelationThreshold,
						maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance);
				}
			}

			// Example: n = 4 label sets give 6 possible edges, so the loop tries groups with at
			// least 6, then 5, then 4 edges.
			int nClusters = n * (n - 1) / 2;
			int minClusters = n;

			List<Multiplet> multiplets = new List<Multiplet>();
			HashSet<int> isotopeIndices = new HashSet<int>();
			for (int k = nClusters; k >= minClusters; k--)
			{
				IEnumerable<LabelPair[][]> multipletsOnWay = FindTriangles(pairs, isotopeIndices, k);
				foreach (LabelPair[][] pats in multipletsOnWay)
                {
                    Multiplet mu = new Multiplet(pats);
                    int[][] scanInds = new int[pats.Length][];
                    for (int i0 = 0; i0 < scanInds.Length; i0++)
                    {
                        // Row i0 has one entry per lower label set, the same triangular shape as
                        // the pair arrays.
                        scanInds[i0] = new int[i0];
                        for (int j0 = 0; j0 < scanInds[i0].Length; j0++)
                        {
							// A missing edge is marked with int.MaxValue instead of an offset.
							scanInds[i0][j0] = pats[i0][j0] != null ? pats[i0][j0].ScanIndexOffset : int.MaxValue; 
                        }
                    }
                    CalcNpletProperties(mu, lcs1X, isotopeClusters, centerMz, intensities, peakList, labels, allAaLetts, deltaMass, deltaMassTerm, scanInds, rtShift
                    );
					multiplets.Add(mu);
                }

            }
			return multiplets.ToArray();
		}

		/// <summary>
		/// Clusters the pairs that are still free, keeps clusters with at least nedge links that
		/// are connected, and accepts them in array order. The collision check is made as each
		/// cluster is reached, after the earlier ones have added their indices. So two clusters
		/// that share a cluster index cannot both be accepted in the same call.
		/// </summary>
		private static IEnumerable<LabelPair[][]> FindTriangles(IList<LabelPair[][]> pairs, HashSet<int> isotopeIndices, int nedge)
		{
			LabelCluster[] labelClusters = CalcClusters(pairs, isotopeIndices);
			labelClusters = FilterEdgeCount(labelClusters, nedge);
			labelClusters = FilterConnectivity(labelClusters);

			List<LabelPair[][]> multiplets = new List<LabelPair[][]>();

			foreach (LabelCluster lc in labelClusters.Where(c => !c.CollidesWith(isotopeIndices)))
			{
				foreach (int ii in lc.IsotopeIndices)
				{
					isotopeIndices.Add(ii);
				}
				multiplets.Add(lc.GetPairs());
			}
			// Every pair array is replaced by its filtered copy, which changes the caller's pairs
			// structure for the next round.
			for (int k = 0; k < pairs.Count; k++)
			{
				for (int i = 0; i < pairs[k].Length; i++)
				{
					pairs[k][i] = Filter(pairs[k][i], isotopeIndices);
				}
			}
			return multiplets.ToArray();
		}


		/// <summary>
		/// Keeps, in order, only the pairs whose two cluster indices are both absent from
		/// isotopeIndices.
		/// </summary>
		private static LabelPair[] Filter(IEnumerable<LabelPair> labelPairs, ICollection<int> isotopeIndices)
		{
			List<LabelPair> results = new List<LabelPair>();
			foreach (var p in labelPairs)
			{
				if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
					continue;
				results.Add(p);
			}
			return results.ToArray();
		}

		private static LabelCluster[] FilterConnectivity(IEnumerable<LabelCluster> lcs)
        {
            List<LabelCluster> results = new List<LabelCluster>();
            foreach (var c in lcs)
            {
                if (c.IsConnected)
                    results.Add(c);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Clusters with fewer than nedge links are dropped; LinkCount equal to nedge is kept.
        /// </summary>
        private static LabelCluster[] FilterEdgeCount(IEnumerable<LabelCluster> lcs, int nedge)
        {
            List<LabelCluster> results = new List<LabelCluster>();
            foreach (var c in lcs)
            {
                if (c.LinkCount < nedge)
                    continue;
                results.Add(c);
            }
            return results.ToArray();
        }

		/// <summary>
		/// Merges label pairs incrementally into clusters, ignoring pairs that touch consumed
		/// indices. indicesToClustersIds maps each isotope cluster index to the ids of the clusters
		/// it belongs to. Only clusters whose LabelCounts equal the pair's count as candidates. Ids
		/// come from a counter that only grows, so an id is never reused after removal.
		/// </summary>
		private static LabelCluster[] CalcClusters(IList<LabelPair[][]> pairs, ICollection<int> isotopeIndices)
		{
			Dictionary<int, HashSet<int>> indicesToClustersIds = new Dictionary<int, HashSet<int>>();
			Dictionary<int, LabelCluster> clusters = new Dictionary<int, LabelCluster>();
			int index = 0;
			for (int i = 0; i < pairs.Count; i++)
			{
				for (int j = 0; j < pairs[i].Length; j++)
				{
					for (int k = 0; k < pairs[i][j].Length; k++)
					{
						LabelPair lp = pairs[i][j][k];
						if (isotopeIndices.Contains(lp.Index1) || isotopeIndices.Contains(lp.Index2))
							continue;
						int[] clusterIds1 = indicesToClustersIds.ContainsKey(lp.Index1) ? indicesToClustersIds[lp.Index1].ToArray() : new int[0];
						int[] clusterIds2 = indicesToClustersIds.ContainsKey(lp.Index2) ? indicesToClustersIds[lp.Index2].ToArray() : new int[0];
						clusterIds1 = ReduceClusters(clusterIds1, lp, clusters);
						clusterIds2 = ReduceClusters(clusterIds2, lp, clusters);
						int clustersCount1 = clusterIds1.Length;
						int clustersCount2 = clusterIds2.Length;
						// Neither end belongs to a compatible cluster: the pair starts a cluster
						// of its own, and both ends are mapped to its new id.
						if (clustersCount1 == 0 && clustersCount2 == 0)
						{
							// Create new cluster
							LabelCluster cluster = new LabelCluster(lp, i, j, pairs.Count);
							clusters.Add(index, cluster);
							if (!indicesToClustersIds.ContainsKey(lp.Index1))
							{
								indicesToClustersIds.Add(lp.Index1, new HashSet<int>());
							}
							indicesToClustersIds[lp.Index1].Add(index);
							if (!indicesToClustersIds.ContainsKey(lp.Index2))
							{
								indicesToClustersIds.Add(lp.Index2, new HashSet<int>());
							}
							indicesToClustersIds[lp.Index2].Add(index);
							index += 1;
							continue;
						}
						// Only the first end is already clustered. The pair is offered to each of
						// that end's clusters, and only clusters that accept it get the new
						// mapping. One pair can thus extend several clusters, and if none accepts,
						// the pair is left out.
						if (clustersCount2 == 0)
						{ // 1 is hub
							foreach (int id1 in clusterIds1)
							{
								LabelCluster cluster = clusters[id1];
								bool accept = cluster.TryAdd(lp, i, j);
								if (accept)
								{
									if (!indicesToClustersIds.ContainsKey(lp.Index1))
									{
										indicesToClustersIds.Add(lp.Index1, new HashSet<int>());
									}
									indicesToClustersIds[lp.Index1].Add(id1);
									if (!indicesToClustersIds.ContainsKey(lp.Index2))
									{
										indicesToClustersIds.Add(lp.Index2, new HashSet<int>());
									}
									indicesToClustersIds[lp.Index2].Add(id1);
								}
							}
						}
						else if (clustersCount1 == 0)
						{ // 2 is hub
							foreach (int id2 in clusterIds2)
							{
								LabelCluster cluster = clusters[id2];
								bool accept = cluster.TryAdd(lp, i, j);
								if (accept)
								{
									if (!indicesToClustersIds.ContainsKey(lp.Index1))
									{
										indicesToClustersIds.Add(lp.Index1, new HashSet<int>());
									}
									indicesToClustersIds[lp.Index1].Add(id2);
									if (!indicesToClustersIds.ContainsKey(lp.Index2))
									{
										indicesToClustersIds.Add(lp.Index2, new HashSet<int>());
									}
									indicesToClustersIds[lp.Index2].Add(id2);

								}
							}
						}
						else
						{
							// Check combinations of clusters on both sides
							List<Tuple<int, int>> combinations = new List<Tuple<int, int>>();
							foreach (Tuple<int, int> combo in GetClusterIndexCombinations(clusterIds1, clusterIds2))
							{
								if (clusters[combo.Item1].CheckIfFits(clusters[combo.Item2], lp, i, j))
								{
									combinations.Add(combo);
								}
							}
							List<int> usedClusters = new List<int>();
							foreach (Tuple<int, int> combo in combinations)
							{
								usedClusters.Add(combo.Item1);
								usedClusters.Add(combo.Item2);
							}
							int[] uniqueUsedClusters = ArrayUtils.UniqueValues(usedClusters);

							Dictionary<int, LabelCluster> newClusters = new Dictionary<int, LabelCluster>();
							foreach (Tuple<int, int> combo in combinations)
							{
								LabelCluster cluster1 = clusters[combo.Item1];
								LabelCluster cluster2 = clusters[combo.Item2];
								// Join cluster
								LabelCluster newCluster = JoinClusters(cluster1, cluster2, lp, i, j, pairs.Count);
								newClusters.Add(index, newCluster);
								index += 1;
							}
							// The old ids are removed from the index map before the clusters
							// themselves, while their IsotopeIndices are still reachable.
							foreach (int ind in uniqueUsedClusters)
							{
								var c = clusters[ind];
								foreach (var ii in c.IsotopeIndices)
								{
									indicesToClustersIds[ii].Remove(ind);
								}
							}
							// Remove 
							foreach (int ind in uniqueUsedClusters)
							{
								clusters.Remove(ind);
							}
							// Add
							foreach (var c in newClusters)
							{
								clusters.Add(c.Key, c.Value);
								foreach (var ii in c.Value.IsotopeIndices)
								{
									indicesToClustersIds[ii].Add(c.Key);
								}
							}
						}
					}
				}
			}
			return ArrayUtils.GetValues(clusters);
		}

		private static LabelCluster JoinClusters(LabelCluster labelCluster, LabelCluster labelCluster1, LabelPair lp, int j, int k, int nlabels)
		{
			return new LabelCluster(labelCluster, labelCluster1, lp, j, k, nlabels);
		}

		/// <summary>
		/// All ordered combinations of one id from each list; for lists of 2 and 3 ids this gives 6
		/// tuples.
		/// </summary>
		private static IEnumerable<Tuple<int, int>> GetClusterIndexCombinations(IEnumerable<int> clusterIds1, IEnumerable<int> clusterIds2)
		{
			List<Tuple<int, int>> combinations = new List<Tuple<int, int>>();
			foreach (int c1 in clusterIds1)
			{
				foreach (int c2 in clusterIds2)
				{
					combinations.Add(new Tuple<int, int>(c1, c2));
				}
			}
			return combinations.ToArray();
		}

		/// <summary>
		/// Keeps the ids of clusters whose label counts equal the pair's, so clusters of different
		/// labelings never merge.
		/// </summary>
		private static int[] ReduceClusters(IEnumerable<int> clusterIds1,
			LabelPair lp, IDictionary<int, LabelCluster> clusters)
		{
			List<int> result = new List<int>();
			foreach (int clusterId in clusterIds1)
			{
				var cluster = clusters[clusterId];
				if (ArrayUtils.EqualArrays(lp.LabelCounts, cluster.LabelCounts))
					result.Add(clusterId);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Builds triplets for charge i + 1. It searches 0-1, 0-2 and 1-2 pairs, takes full
		/// triangles first and then two-sided triangles from what is left. Both steps share one
		/// isotopeIndices set and the same ref pair arrays, so a cluster taken by a full triangle
		/// is no longer available to a two-sided one.
		/// </summary>
		private static Multiplet[] CalcByCharge3(int i, IList<string[]> labels, double silacTimeCorrelationThreshold, 
            double silacIsotopeCorrelationThreshold, int maxTolerance,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz, IList<int[]> isotopeClusterIdsByCharge,
			IList<float> minTimes, IList<float> maxTimes, float[] intensities, Tolerance tolerance,
			LabelCombinations labelCombinations01, 
            LabelCombinations labelCombinations02,
			LabelCombinations labelCombinations12,
			IList<double[]> deltaMass,
            IList<double> deltaMassTerm,
			IList<char> allAaLetts, bool rtShift)
		{
            LabelPair[] pairs01 = FindPairs(1 + i, 1, labelCombinations01,
				silacTimeCorrelationThreshold, silacIsotopeCorrelationThreshold,
				maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance);
			LabelPair[] pairs02 = FindPairs(1 + i, 1, labelCombinations02,
				silacTimeCorrelationThreshold, silacIsotopeCorrelationThreshold,
				maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance);
			LabelPair[] pairs12 = FindPairs(1 + i, 1, labelCombinations12,
				silacTimeCorrelationThreshold, silacIsotopeCorrelationThreshold,
				maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance);

			List<Multiplet> multiplets = new List<Multiplet>();

			HashSet<int> isotopeIndices = new HashSet<int>();
			LabelPair[,] annotatedFullTriangles = FindFullTriangles(ref pairs01, ref pairs02, ref pairs12, isotopeIndices);
			for (int k = 0; k < annotatedFullTriangles.GetLength(0); k++)
			{
				Multiplet mu = new Multiplet(annotatedFullTriangles[k, 0], annotatedFullTriangles[k, 1], annotatedFullTriangles[k, 2]);
				int[] scanInds = new int[3];
				// Unlike the N-plet path, a missing edge gets offset 0 here.
				scanInds[0] = annotatedFullTriangles[k, 0] != null ? annotatedFullTriangles[k, 0].ScanIndexOffset : 0;
				scanInds[1] = annotatedFullTriangles[k, 1] != null ? annotatedFullTriangles[k, 1].ScanIndexOffset : 0;
				scanInds[2] = annotatedFullTriangles[k, 2] != null ? annotatedFullTriangles[k, 2].ScanIndexOffset : 0;
				CalcTripletProperties(mu, labelCombinations01, labelCombinations02, isotopeClusters, centerMz, intensities, peakList, 
                    labels, allAaLetts, deltaMass, deltaMassTerm, scanInds, rtShift
                    );
				multiplets.Add(mu);
			}

			LabelPair[,] annotatedTwoSidedTriangles = FindTwoSidedTriangles(ref pairs01, ref pairs02, ref pairs12, isotopeIndices);
			for (int k = 0; k < annotatedTwoSidedTriangles.GetLength(0); k++)
			{
				Multiplet mu = new Multiplet(annotatedTwoSidedTriangles[k, 0], annotatedTwoSidedTriangles[k, 1], annotatedTwoSidedTriangles[k, 2]);
				int[] scanInds = new int[3];
				scanInds[0] = annotatedTwoSidedTriangles[k, 0] != null ? annotatedTwoSidedTriangles[k, 0].ScanIndexOffset : 0;
				scanInds[1] = annotatedTwoSidedTriangles[k, 1] != null ? annotatedTwoSidedTriangles[k, 1].ScanIndexOffset : 0;
				scanInds[2] = annotatedTwoSidedTriangles[k, 2] != null ? annotatedTwoSidedTriangles[k, 2].ScanIndexOffset : 0;
				CalcTripletProperties(mu, labelCombinations01, labelCombinations02, isotopeClusters, centerMz, intensities, peakList, 
                    labels, allAaLetts, deltaMass, deltaMassTerm, scanInds, rtShift
                    );
				multiplets.Add(mu);
			}

			return multiplets.ToArray();
		}

		/// <summary>
		/// Fills an N-plet's mass differences, isotope-pattern fit, ratios, time shifts and
		/// intensities. The label-composition differences against label set 0 are brought to one
		/// common basis. Each present cluster's pattern is convolved with what its side lacks, so
		/// all sides describe the same composition before their weights are summed and fitted.
		/// Absent clusters have index -1 and get no pattern; their pattern start is int.MaxValue.
		/// </summary>
		private static void CalcNpletProperties(Multiplet c, IList<LabelCombinations>  labelCombinations0X, 
            IList<IsotopeCluster> isotopeClusters, double[] centerMz, float[] intensities, IPeakListLayer peakList, 
			IList<string[]> labels, IList<char> allAaLetts, IList<double[]> deltaMass, IList<double> deltaMassTerm,
			IList<int[]> offs,
			bool rtShift
            )
		{
		int n = labels.Count;
			// Same mass-difference rule as for doublets: the constant term plus delta times
			// amino-acid count for every amino-acid label of set j.
			for (int j = 0; j < n; j++)
			{
				double deltaMass0 = deltaMassTerm[j];
				for (int k = 0; k < labels[j].Length; k++)
				{
					AminoAcid aa = (LabelModification.GetAminoAcidFromLabel(labels[j][k]));
					if (aa != null)
					{
						char single = aa.Letter;
						int count = GetCount(c.AaCounts, single, allAaLetts);
						deltaMass0 += deltaMass[j][k] * count;
					}
				}
				c.MassDiffs[j] = deltaMass0;
			}

			Molecule[] molecule1X = new Molecule[n];
			Molecule[] molecule2X = new Molecule[n];
			// Index 0 is left null, because label set 0 is the reference every combination starts
			// from.
			for (int j = 1; j < n; j++)
			{
				Molecule diff1 = labelCombinations0X[j].CalcDiff1(c.AaCounts);
				Molecule diff2 = labelCombinations0X[j].CalcDiff2(c.AaCounts);
				molecule1X[j] = diff1;
				molecule2X[j] = diff2;
			}
			// Only the differences are needed so that they can be convoluted: in the end
			// all molecules have the same composition.
			Molecule diff_tmp1 = GetMax2(molecule1X);
			Molecule[] diff_tmp1X = new Molecule[n];
			for (int j = 1; j < n; j++)
			{
				// Item1 of GetDifferences is kept as what label set j lacks relative to the
				// combined first-side molecule.
				diff_tmp1X[j] = Molecule.GetDifferences(diff_tmp1, molecule1X[j]).Item1;
			}
			Molecule[] d_tmp2X = new Molecule[n];
			d_tmp2X[0] = diff_tmp1;
			for (int j = 1; j < n; j++)
			{
				d_tmp2X[j] = Molecule.Sum(molecule2X[j], diff_tmp1X[j]);
			}
			// Now, they are on the same basis
			Molecule diff_tmp2 = GetMax1(d_tmp2X);
			for (int j = 0; j < n; j++)
			{
				d_tmp2X[j] = Molecule.GetDifferences(diff_tmp2, d_tmp2X[j]).Item1;
			}
			double[][][] iPatternsX = new double[n][][];
			for (int j = 0; j < n; j++)
			{
				if (c.IsotopeClusterIndices[j] >= 0)
					iPatternsX[j] = GetIsotopePattern(isotopeClusters[c.IsotopeClusterIndices[j]], centerMz, intensities);
			}
			
			// Now, they can be turned into isotope distributions
			double[][][] isotopeDistributions = new double[n][][];
			for (int j = 0; j < n; j++)
			{
				isotopeDistributions[j] = d_tmp2X[j].GetIsotopeDistribution(0.2);
			}

			double[][][] patterns = new double[n][][];
			for (int j = 0; j < n; j++){
				if (iPatternsX[j] != null)
					patterns[j] = Molecule.Convolute(iPatternsX[j], isotopeDistributions[j], 0.2);
			}
			int[] patternsOffsets;
            double[] weights = SumWeights(patterns, out patternsOffsets);

			RatioCalculation.CalcRatiosNplets(c.IsotopeClusterIndices, isotopeDistributions, offs,
				out double[][] ratios, out int[][] shifts, peakList, isotopeClusters, centerMz, rtShift);
			// The loop overwrites massMono for each present cluster, so the last present cluster
			// supplies the monoisotopic mass, not the first.
			double massMono = double.NaN;
			for (int j = 0; j < n; j++){
				if (iPatternsX[j] != null){
					massMono = iPatternsX[j][0][0];
				}
			}
            double[][] pattern = MsLib.Util.MolUtil.GetAverageIsotopePattern(massMono, true);
            // The theoretical pattern is convolved with label set 0's distribution only, the same
            // choice CalcTripletProperties makes with its first distribution.
            pattern = Molecule.Convolute(pattern, isotopeDistributions[0], 0.2, 1e-6);

            int ind2 = NumUtils.Fit(pattern[1], weights, out double isotopePatternCorrelation);
            c.TheorIsotopeCorr = (float)isotopePatternCorrelation;
			for (int j = 0; j < n; j++){
				c.IsotopePatternStarts[j] = c.IsotopeClusterIndices[j] >= 0 ? ind2 + patternsOffsets[j] : int.MaxValue;
			}
			for (int j = 0; j < n; j++)
			{
				// Ratios and shifts are set only for j > k, the lower triangle.
				for (int k = 0; k < j; k++)
				{
					c.SetRatio(j, k, (float)ratios[j][k]);
					c.SetShift(j, k, shifts[j][k]);
				}
			}

            for (int j = 0; j < n; j++)
            {
                c.Intensities[j] = GetIsotopeClusterIntensity(isotopeClusters[c.IsotopeClusterIndices[j]], intensities, peakList);
            }
		}

		/// <summary>
		/// Combines the entries from index 1 on with Molecule.Max, skipping index 0; at least two
		/// entries are needed.
		/// </summary>
		private static Molecule GetMax2(IList<Molecule> m1)
		{
			Molecule max = m1[1];
			for (int j = 2; j < m1.Count; j++)
			{
				max = Molecule.Max(max, m1[j]);
			}
			return max;
		}
		/// <summary>
		/// Combines all entries from index 0 on with Molecule.Max.
		/// </summary>
		private static Molecule GetMax1(IList<Molecule> m1)
		{
			Molecule max = m1[0];
			for (int j = 1; j < m1.Count; j++)
			{
				max = Molecule.Max(max, m1[j]);
			}
			return max;
		}

		/// <summary>
		/// Triplet version of CalcNpletProperties with the three sides written out. Differences for
		/// labels 0-1 and 0-2 are put on a common basis twice. Each present cluster's pattern is
		/// convolved with its side's remaining difference, and the summed weights are fitted to the
		/// averaged theoretical pattern. The three ratios and shifts come from
		/// RatioCalculation.CalcRatiosTriplets.
		/// </summary>
		private static void CalcTripletProperties(Multiplet mu, LabelCombinations labelCombinations01, LabelCombinations labelCombinations02,
            IList<IsotopeCluster> isotopeClusters, double[] centerMz, float[] intensities, IPeakListLayer peakList, 
			IList<string[]> labels, IList<char> allAaLetts, IList<double[]> deltaMass, IList<double> deltaMassTerm,
			IList<int> scanIndexOffset,
			bool rtShift
			)
		{
			for (int j = 0; j < labels.Count; j++)
			{
				double deltaMass0 = deltaMassTerm[j];
				for (int k = 0; k < labels[j].Length; k++)
				{
					AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels[j][k]);
					if (aa != null)
					{
						char single = aa.Letter;
						int count = GetCount(mu.AaCounts, single, allAaLetts);
						deltaMass0 += deltaMass[j][k] * count;
					}
				}
				mu.MassDiffs[j] = deltaMass0;
			}

			Molecule diff1_1 = labelCombinations01.CalcDiff1(mu.AaCounts);
			Molecule diff2_1 = labelCombinations01.CalcDiff2(mu.AaCounts);
			Molecule diff1_2 = labelCombinations02.CalcDiff1(mu.AaCounts);
			Molecule diff2_2 = labelCombinations02.CalcDiff2(mu.AaCounts);
			// We just need the deltas: In the end all Molecules have the same composition
			Molecule diff_tmp1_1 = Molecule.Max(diff1_1, diff1_2);
			Molecule diff_tmp1_2 = Molecule.GetDifferences(diff_tmp1_1, diff1_1).Item1;
			Molecule diff_tmp1_3 = Molecule.GetDifferences(diff_tmp1_1, diff1_2).Item1;
			Molecule diff_tmp2_1 = diff_tmp1_1;
			Molecule diff_tmp2_2 = Molecule.Sum(diff2_1, diff_tmp1_2);
			Molecule diff_tmp2_3 = Molecule.Sum(diff2_2, diff_tmp1_3);
			// Now, they are on the same basis again
			Molecule diff_tmp2 = Molecule.Max(Molecule.Max(diff_tmp2_1, diff_tmp2_2), diff_tmp2_3);
			diff_tmp2_1 = Molecule.GetDifferences(diff_tmp2, diff_tmp2_1).Item1;
			diff_tmp2_2 = Molecule.GetDifferences(diff_tmp2, diff_tmp2_2).Item1;
			diff_tmp2_3 = Molecule.GetDifferences(diff_tmp2, diff_tmp2_3).Item1;
			double[][] iPattern1 = null;
            double[][] iPattern2 = null;
            double[][] iPattern3 = null;
			if (mu.IsotopeClusterIndices[0] >= 0)
			{
				iPattern1 = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[0]], centerMz, intensities);
			}
			if (mu.IsotopeClusterIndices[1] >= 0)
			{
				iPattern2 = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[1]], centerMz, intensities);
			}
			if (mu.IsotopeClusterIndices[2] >= 0)
			{
				iPattern3 = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[2]], centerMz, intensities);
			}
			// Now they can be turned into isotope distributions
			double[][] isotopeDistribution1 = diff_tmp2_1.GetIsotopeDistribution(0.2);
			double[][] isotopeDistribution2 = diff_tmp2_2.GetIsotopeDistribution(0.2);
			double[][] isotopeDistribution3 = diff_tmp2_3.GetIsotopeDistribution(0.2);

			double[][] iPattern1x = null, iPattern2x = null, iPattern3x = null;
			if (iPattern1 != null)
            {
            	iPattern1x = Molecule.Convolute(iPattern1, isotopeDistribution1, 0.2);
			}
			if (iPattern2 != null)
			{
				iPattern2x = Molecule.Convolute(iPattern2, isotopeDistribution2, 0.2);
			}
			if (iPattern3 != null)
			{
				iPattern3x = Molecule.Convolute(iPattern3, isotopeDistribution3, 0.2);
			}

			double[][][] iPatterns = new double[][][] { iPattern1x, iPattern2x, iPattern3x };
			int[] iPatternsOffsets;
            double[] weights = SumWeights(iPatterns, out iPatternsOffsets);

			double[][][] isotopeDistributions = new double[][][] { isotopeDistribution1, isotopeDistribution2, isotopeDistribution3 };

            int[] clusterIds = mu.IsotopeClusterIndices;
			RatioCalculation.CalcRatiosTriplets(clusterIds, isotopeDistributions, scanIndexOffset,
				out double ratio01, out double ratio02, out double ratio12,
				out int timeShift01, out int timeShift02, out int timeShift12,
				peakList, isotopeClusters, centerMz, rtShift);
			// The first present cluster, checked in the order 1, 2, 3, supplies the monoisotopic
			// mass.
			double massMono = double.NaN;
            if (iPattern1 != null)
            {
				massMono = iPattern1[0][0];
            }
            else if (iPattern2 != null)
            {
                massMono = iPattern2[0][0];
            }
            else if (iPattern3 != null)
            {
                massMono = iPattern3[0][0];
            }
            double[][] pattern = MsLib.Util.MolUtil.GetAverageIsotopePattern(massMono, true);
            pattern = Molecule.Convolute(pattern, isotopeDistribution1, 0.2, 1e-6);

            int ind2 = NumUtils.Fit(pattern[1], weights, out double theorIsotopeCorr);
            mu.TheorIsotopeCorr = (float)theorIsotopeCorr;

			// A missing side gets int.MaxValue as its pattern start, not an offset.
			mu.IsotopePatternStarts[0] = mu.IsotopeClusterIndices[0] >= 0 ? ind2 + iPatternsOffsets[0] : int.MaxValue;
			mu.IsotopePatternStarts[1] = mu.IsotopeClusterIndices[1] >= 0 ? ind2 + iPatternsOffsets[1] : int.MaxValue;
			mu.IsotopePatternStarts[2] = mu.IsotopeClusterIndices[2] >= 0 ? ind2 + iPatternsOffsets[2] : int.MaxValue;

			mu.SetRatio(1, 0, (float)ratio01);
			mu.SetRatio(2, 0, (float)ratio02);
			mu.SetRatio(2, 1, (float)ratio12);
			mu.SetShift(1, 0, timeShift01);
			mu.SetShift(2, 0, timeShift02);
			mu.SetShift(2, 1, timeShift12);

			mu.Intensities[0] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[0]], intensities, peakList);
			mu.Intensities[1] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[1]], intensities, peakList);
			mu.Intensities[2] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[2]], intensities, peakList);
		}

		/// <summary>
		/// Keeps the multiplets whose TheorIsotopeCorr is at least threshold, in their input order.
		/// </summary>
		public static Multiplet[] ExtractIsotopeCorrelation(IEnumerable<Multiplet> clusters, double threshold)
		{
			List<Multiplet> result = new List<Multiplet>();
			foreach (Multiplet r in clusters)
			{
				if (r.TheorIsotopeCorr >= threshold)
					result.Add(r);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Removes intensity-dependent bias from log ratios. Multiplets are grouped by their
		/// amino-acid counts encoded with CountsToIndex. Each group with at least 10 members gets
		/// its own median curve over the control values, and a global curve is stored under key -1.
		/// Each value minus the median of its group's curve, or of the global curve, at its control
		/// value becomes the normalized value. Non-negative counts always give a key of at least 0,
		/// so these never meet the reserved key -1.
		/// </summary>
		private static void Normalize(IList<double> values, IList<double> controlValues, IList<int[]> counts,
			out double[] normalizedValues, int nbins,
			out Dictionary<int, LinearInterpolator> medians,
			int naa, int nbase)
		{
			int n = values.Count;
			normalizedValues = new double[n];
			medians = new Dictionary<int, LinearInterpolator>();
			// With no values, the output array is empty and so is the median map; no global entry
			// is added.
			if (n == 0)
				return;

			// Calc independent distributions
			Dictionary<int, List<int>> dictByCount = new Dictionary<int, List<int>>();
			for (int i = 0; i < values.Count; i++)
			{
				int key = CountsToIndex(counts[i], nbase);
				if (!dictByCount.ContainsKey(key))
				{
					dictByCount.Add(key, new List<int>());
				}
				dictByCount[key].Add(i);
			}
			foreach (int key in dictByCount.Keys)
			{
				int[] inds = dictByCount[key].ToArray();
				// Groups with fewer than 10 members get no curve of their own and fall back to the
				// global one.
				if (inds.Length < 10)
					continue;
				LinearInterpolator interpolator = Normalize(ArrayUtils.SubArray(values, inds), ArrayUtils.SubArray(controlValues, inds), nbins, naa);
				medians.Add(key, interpolator);
			}
			// Calc global distribution
			LinearInterpolator globalInterpolator = Normalize(values, controlValues, nbins, naa);
			medians.Add(-1, globalInterpolator);

			// Use independent distributions where they are available, globally otherwise
			for (int i = 0; i < n; i++)
			{
				int[] c = counts[i];
				double controlValue = controlValues[i];

				int key = CountsToIndex(c, nbase);
				LinearInterpolator interpolator;
				if (medians.ContainsKey(key))
				{
					interpolator = medians[key];
				}
				else
				{
					interpolator = medians[-1];
				}

				double median = interpolator.Get(controlValue);
				normalizedValues[i] = values[i] - median;
			}
		}

		/// <summary>
		/// Sorts the points by control value, cuts them into equal-count bins, and takes each bin's
		/// median value (after Shrink) and median control value. The bin medians are smoothed and
		/// returned as an interpolator from control value to median. Empty input gives an
		/// interpolator over a single zero point.
		/// </summary>
		private static LinearInterpolator Normalize(IList<double> values, IList<double> controlValues, int nbins, int naa)
		{
			int n = values.Count;
			if (n == 0)
					return new LinearInterpolator(new double[1], new double[1]);

			// A negative nbins means automatic: n / (150 × naa), rounded and at least 1; for
			// example n 3000 and naa 2 give 10 bins. An explicit nbins is capped at 1 + n / 4.
			nbins = nbins < 0 ? Math.Max(1, (int)Math.Round((double)n / (150 * naa))) : Math.Min(nbins, 1 + n / 4);
			int[] bins = new int[nbins + 1];
			for (int i = 0; i < nbins + 1; i++)
			{
				// Bin edges are positions in the sorted order. Example: n 10 and nbins 3 give
				// edges {0, 3, 7, 10}, from round(3.33) and round(6.67).
				bins[i] = (int)Math.Round((double)i / nbins * n);
			}

			double[] controlValues1 = new double[nbins];

			int[] idx = ArrayUtils.Order(controlValues);
			int[][] ranges = new int[nbins][];
		    for (int i = 0; i < nbins; i++)
		    {
				ranges[i] = new int[bins[i + 1] - bins[i]];
				Array.Copy(idx, bins[i], ranges[i], 0, bins[i + 1] - bins[i]);
			}

			double[] medians = new double[nbins];
			for (int i = 0; i < nbins; i++)
			{
				double[] ratiosVal = ArrayUtils.SubArray(values, ranges[i]);
				ratiosVal = Shrink(ratiosVal);
				medians[i] = ArrayUtils.Median(ratiosVal);
				controlValues1[i] = ArrayUtils.Median(ArrayUtils.SubArray(controlValues, ranges[i]));
			}

			// A median smoothing with width 1 followed by a mean smoothing with width 1.
			medians = ArrayUtils.SmoothMedian(medians, 1);
			medians = ArrayUtils.SmoothMean(medians, 1);

			return new LinearInterpolator(controlValues1, medians);
		}

		/// <summary>
		/// Narrows a sample to its main histogram peak before a median is taken. It searches
		/// outward from the tallest bin for local minima below half its height and cuts the sorted
		/// values there. It then keeps the values of the original array that lie between two
		/// quantiles of what is left. Fewer than 3 values are returned unchanged, as is the input
		/// whenever a cut leaves nothing.
		/// </summary>
		private static double[] Shrink(double[] a)
		{
			if (a.Length < 3)
				return a;
			// Search the main peak
			ArrayUtils.Histogram(a, out double[] histX, out double[] histY, true, false);
			int maxInd = ArrayUtils.MaxInd(histY);

			int[] inds = ArrayUtils.Order(a);
			double[] sorted = ArrayUtils.SubArray(a, inds);

			if (sorted.Length == 0)
				return a;

			// Local minimum to the right of the main peak
			int min2 = maxInd+1;
			// The right cut is made at the first local minimum to the right that is lower than
			// half the peak; values from the closest sorted position onward are dropped.
			while (min2 < histY.Length - 1)
			{
				if (histY[min2] < histY[maxInd] / 2 &&
					histY[min2] <= histY[min2 - 1] && histY[min2] <= histY[min2 + 1])
				{
					double pos = NumUtil.CalcMaxPos(histX, histY, min2);
					int idx = ArrayUtils.ClosestIndex(sorted, pos);
					Array.Resize(ref sorted, idx);
					break;
				}
				min2 += 1;
			}
			if (sorted.Length == 0)
				return a;
			// Local minimum to the left of the main peak
			int min1 = maxInd-1;
			// The left cut works the same way on the other side and drops values before the
			// closest sorted position.
			while (min1 > 0)
			{
				if (histY[min1] < histY[maxInd] / 2 &&
					histY[min1] <= histY[min1 - 1] && histY[min1] <= histY[min1 + 1])
				{
					double pos = NumUtil.CalcMaxPos(histX, histY, min1);
					int idx = ArrayUtils.ClosestIndex(sorted, pos);
					sorted = ArrayUtils.SubArray(sorted, idx, sorted.Length); 
					break;
				}
				min1 -= 1;
			}

			if (sorted.Length == 0)
				return a;

			// Example: 11 remaining values give positions round(0.1587 × 10) = 2 and round(0.8413
			// × 10) = 8, so values between sorted[2] and sorted[8] inclusive are kept.
			double as1 = sorted[(int)Math.Round(0.1587 * (sorted.Length - 1))];
			double as2 = sorted[(int)Math.Round(0.8413 * (sorted.Length - 1))];

			List<double> resultList = new List<double>();
			foreach (double d in a)
			{
				if (d >= as1 && d <= as2)
				{
					resultList.Add(d);
				}
			}
			return resultList.ToArray();
		}

		#region Normalisation
		/// <summary>
		/// Reads counts as digits in base nbase, the first count being the most significant.
		/// Example: counts {1, 2} with nbase 4 give 1 × 4 + 2 = 6. Keys are distinct only while
		/// every count is below nbase; CalcMultipletProperties2 passes maxLabeledAa + 1 for this.
		/// </summary>
		public static int CountsToIndex(int[] counts, int nbase)
		{
			int sum = 0;
			foreach (int n in counts)
			{
				sum = nbase * sum + n;
			}
			return sum;
		}

		#endregion

		/// <summary>
		/// Entry point. Only a DorleRaParams with multiplicity other than 1 reaches multiplet
		/// detection. The tmpFile is the peak file that SetMassErrors reads.
		/// </summary>
		public static void FindLabelPartners(
			BasicParams mqpar,
			GroupParams param, int maxTolerance, IRawFileLayer rawFile,
			IPeakListLayer peakList, bool sim,
			string tmpFile
			)
        {
			if (mqpar is DorleRaParams mqparCast)
			{
				GroupParams par = param;
				// Multiplicity 1 wraps each isotope cluster as its own multiplet. A parameter
				// object that is not a DorleRaParams always takes this path.
				if (par.multiplicity == 1)
				{
					InitLabelPartnersSingle(mqpar, param, maxTolerance, rawFile,
						peakList, sim, tmpFile);
				}
				else
				{
					FindLabelPartnersMulti(mqparCast, par, maxTolerance, rawFile,
						peakList, sim, tmpFile);
				}
			}
			else
			{
				InitLabelPartnersSingle(mqpar, param, maxTolerance, rawFile,
					peakList, sim, tmpFile);
			}
		}

		/// <summary>
		/// Makes every isotope cluster its own one-member multiplet, fits its observed pattern to
		/// the averaged theoretical pattern at its first mass, and keeps those that reach
		/// param.theorIsotopeCorrelation. It then releases the peak list's per-peak arrays and runs
		/// mass errors, multiplet links, retention times and profiles.
		/// </summary>
		public static void InitLabelPartnersSingle(
			BasicParams mqpar,
            GroupParams param, int maxTolerance, IRawFileLayer rawFile,
            IPeakListLayer peakList, bool sim, 
			string tmpFile
			)
        {
            List<Multiplet> mus = new List<Multiplet>();
            for (int i = 0; i < peakList.IsotopeClusters.Length; i++)
            {
                // Multiplet i is created from cluster i, so before filtering the two indices are
                // the same.
                Multiplet mu = new Multiplet(i);
				double[][] intens1 = GetIsotopePattern(peakList.IsotopeClusters[mu.IsotopeClusterIndices[0]],
					peakList.CenterMz, peakList.Intensities);

                double[] weights = intens1[1];
                double massMono = intens1[0][0];
                double[][] weights4 = MsLib.Util.MolUtil.GetAverageIsotopePattern(massMono, true);
                int ind2 = NumUtils.Fit(weights4[1], weights, out double isotopePatternCorrelation);
                mu.TheorIsotopeCorr = (float)isotopePatternCorrelation;


                // ind2 is the fitted offset of the theoretical pattern, stored as the isotope
                // pattern start of the only side.
                mu.IsotopePatternStarts[0] = ind2;
                mu.Intensities[0] = peakList.IsotopeClusters[mu.IsotopeClusterIndices[0]].Intensity;
                mus.Add(mu);
            }

            peakList.Multiplets = mus.ToArray();
            peakList.Multiplets = ExtractIsotopeCorrelation(peakList.Multiplets, param.theorIsotopeCorrelation);
            // The per-peak arrays are released only after the fit, which still reads them through
            // GetIsotopePattern.
            peakList.CenterMz = null;
            peakList.Intensities = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();

			SetMassErrors(peakList, tmpFile);

			CalcMultipletProperties1(peakList);
			
            CalcMultipletRetentionTimes(peakList, mqpar.calcPeakProperties, rawFile);
            CalcMultipletSingleProfiles(1, peakList, true);

        }

		/// <summary>
		/// Finds multiplets of multiplicity 2, 3 or more with an isotope-match tolerance of 2 ppm
		/// when sim is set, or the instrument's default otherwise. It then releases the per-peak
		/// arrays and runs mass errors, ratio normalization, retention times and empty profiles, in
		/// that order.
		/// </summary>
		public static void FindLabelPartnersMulti(
			DorleRaParams mqpar,
			GroupParams param, int maxTolerance, IRawFileLayer rawFile,
            IPeakListLayer peakList, bool sim, string tmpFile
			)
		{
			Tolerance isoMatchTol = sim ? new Tolerance(2, Unit.Ppm) : new Tolerance((double)param.msInstrument.IsotopeMatchTolDefault, param.msInstrument.IsotopeMatchTolInPpmDefault ? Unit.Ppm : Unit.Dalton);

			switch (param.multiplicity)
			{
				case 2:
					peakList.Multiplets = FindDoublets(param, maxTolerance, peakList, isoMatchTol, mqpar.rtShift, rawFile);
					break;
				case 3:
					peakList.Multiplets = FindTriplets(param, maxTolerance, peakList, isoMatchTol, mqpar.rtShift, rawFile);
					break;
				// Every multiplicity other than 2 and 3 takes the general N-plet path.
				default:
					peakList.Multiplets = FindNplets(param, maxTolerance, peakList, isoMatchTol, mqpar.rtShift, rawFile);
					break;
			}
			// These arrays are needed by the finders above and are dropped only once the
			// multiplets exist.
			peakList.CenterMz = null;
			peakList.Intensities = null;
			peakList.MinTimes = null;
			peakList.MaxTimes = null;

			SetMassErrors(peakList, tmpFile);

			CalcMultipletProperties2(peakList, param);
            CalcMultipletRetentionTimes(peakList, mqpar.calcPeakProperties, rawFile);
            CalcMultipletSingleProfiles(param.multiplicity, peakList, false);
		}

		/// <summary>
		/// Sets mass errors for every multiplet while holding only a batch of peaks in memory. When
		/// the loop reaches cacheEnd, the cache is emptied and refilled with the peaks of the next
		/// run of multiplets, and cacheEnd moves past them. Multiplets must therefore be processed
		/// in index order.
		/// </summary>
		public static void SetMassErrors(IPeakListLayer peakList, string file)
		{
			var peakCache = new Dictionary<int, SlimPeak2>();
			int cacheEnd = 0;
			for (int i = 0; i < peakList.MultipletCount; i++)
			{
				if (i == cacheEnd)
				{
					peakCache.Clear();
					GC.Collect();
					int[] peakInds = GetNextPeakInds(ref cacheEnd, 1000000, peakList);
					ReadPeaks(peakCache, peakInds, peakList, file);
				}
				// Now cacheEnd points to the start of the next cache
				MassCalc.SetMassError(peakList.GetMultiplet(i), peakList, peakCache);
			}
		}

		/// <summary>
		/// Adds whole multiplets until at least maxPeaks peak indices are collected or the
		/// multiplets run out, so one batch can exceed maxPeaks. The result is sorted for the
		/// binary search in ReadPeaks.
		/// </summary>
		private static int[] GetNextPeakInds(ref int cacheEnd, int maxPeaks, IPeakListLayer peakList)
		{
			List<int> peakInds = new List<int>();
			while (peakInds.Count < maxPeaks && cacheEnd < peakList.MultipletCount)
			{
				var indis = GetPeakIndis(cacheEnd, peakList);
				foreach (var ind in indis)
				{
					peakInds.Add(ind);
				}
				cacheEnd += 1;
			}
			int[] result = peakInds.ToArray();
			Array.Sort(result);
			return result;
		}

		/// <summary>
		/// Collects the member peak indices of every cluster of the multiplet that
		/// GetIsotopeCluster returns as non-null.
		/// </summary>
		private static IEnumerable<int> GetPeakIndis(int ind, IPeakListLayer peakList)
		{
			List<int> peakInds = new List<int>();
			Multiplet multiplet = peakList.GetMultiplet(ind);
			foreach (IsotopeCluster cluster in
				multiplet.IsotopeClusterIndices.Select(peakList.GetIsotopeCluster).Where(c => c != null))
			{
				peakInds.AddRange(cluster.Members);
			}
			return peakInds.ToArray();
		}

		/// <summary>
		/// Reads the whole file from the start every time. Record i is read as peak i, and every
		/// record is built so that the reader advances, even when it is not kept. The file must
		/// hold at least peakList.Count records in peak order.
		/// </summary>
		private static void ReadPeaks(IDictionary<int, SlimPeak2> peakCache, int[] peakInds, IPeakListLayer peakList, string filename)
		{
			BinaryReader br = FileUtils.GetBinaryReader(filename);
			for (int i = 0; i < peakList.Count; i++)
			{
				SlimPeak2 slimPeak = new SlimPeak2(br);
				if (Array.BinarySearch(peakInds, i) < 0)
					continue;
				peakCache.Add(i, slimPeak);
			}
			br.Close();
		}

		/// <summary>
		/// Links the single cluster of each multiplet back to its multiplet index, sets empty
		/// ratio-median maps, and writes quartiles.
		/// </summary>
		public static void CalcMultipletProperties1(IPeakListLayer peakList)
		{
			for (int i = 0; i < peakList.Multiplets.Length; i++)
			{
				Multiplet mu = peakList.Multiplets[i];
				// Only slot 0 is visited, because multiplets from the single path have one
				// cluster.
				for (int j = 0; j < 1; j++)
				{
					int k = mu.IsotopeClusterIndices[j];
					if (k != -1)
					{
						peakList.IsotopeClusters[k].MultipletIndex = i;
					}
				}
			}

			peakList.Medians10 = new Dictionary<int, LinearInterpolator>();
			peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
			peakList.Medians21 = new Dictionary<int, LinearInterpolator>();

			peakList.WriteQuartiles();
		}

		/// <summary>
		/// Links each cluster of each multiplet, up to multiplicity, back to its multiplet index,
		/// skipping -1. It then normalizes ratios and writes quartiles.
		/// </summary>
		private static void CalcMultipletProperties2(IPeakListLayer peakList, GroupParams param)
		{
			for (int i = 0; i < peakList.Multiplets.Length; i++)
			{
				Multiplet mu = peakList.Multiplets[i];
				for (int j = 0; j < param.multiplicity; j++)
				{
					int k = mu.IsotopeClusterIndices[j];
					if (k != -1)
					{
						peakList.IsotopeClusters[k].MultipletIndex = i;
					}
				}
			}
			if (param.multiplicity != 1)
			{
				CalcNormalizedRatios(param, param.maxLabeledAa + 1, peakList);
				CalcRatioSignificance(param.multiplicity, peakList);
			}
			else
			{
				peakList.Medians10 = new Dictionary<int, LinearInterpolator>();
				peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
				peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
			}
			peakList.WriteQuartiles();
		}

		/// <summary>
		/// Sets each multiplet's retention time to the intensity-weighted mean of its clusters'
		/// retention times, with the range running from the earliest start to the latest end.
		/// Example: intensities 100 and 300 at times 10 and 12 give (1000 + 3600) / 400 = 11.5. If
		/// the summed intensity is 0 the mean is NaN.
		/// </summary>
		public static void CalcMultipletRetentionTimes(IPeakListLayer peakList, bool calcPeakProperties, IRawFileLayer rawFile)
		{
			for (int i = 0; i < peakList.MultipletCount; i++)
			{
				Multiplet multiplet = peakList.GetMultiplet(i);
				double average0 = 0;
				double sum = 0;
				double min = double.MaxValue;
				double max = double.MinValue;
				foreach (IsotopeCluster cluster in
					multiplet.IsotopeClusterIndices.Select(peakList.GetIsotopeCluster).Where(c => c != null))
				{
                    average0 += cluster.Intensity * cluster.RetentionTime;
                    sum += cluster.Intensity;
					if (cluster.RetentionTimeMin < min)
					{
						min = cluster.RetentionTimeMin;
					}
					if (cluster.RetentionTimeMax > max)
					{
						max = cluster.RetentionTimeMax;
					}
				}
				average0 /= sum;
				multiplet.RetentionTime = (float)average0;
				multiplet.RetentionTimeMax = (float)max;
				multiplet.RetentionTimeMin = (float)min;

				if (calcPeakProperties)
        		{
            		multiplet.RetentionTimeFwhm = CalcFwhm(multiplet, peakList.IsotopeClusters, peakList, rawFile);
        		}
			}
		}

        /// <summary>
        /// Builds the unsmoothed multiplet profile and converts each of its scan indices to an MS1
        /// time before measuring the width.
        /// </summary>
        private static float CalcFwhm(Multiplet cl, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList, IRawFileLayer rawFile)
        {
            float[] ints = ChargePairDetection.CalcMultipletProfileNoSmooth(cl, out int startIndex, isotopeClusters, peakList);
            float[] times = new float[ints.Length];
            for (int i = 0; i < times.Length; i++)
            {
                times[i] = rawFile.GetMs1Time(startIndex + i);
            }
            return CalcFwhm(times, ints);
        }

        /// <summary>
        /// Measures the width at half maximum by walking out from the apex to the first point below
        /// half the maximum on each side, or to the array end. The width is measured between those
        /// points. Example: intensities {0, 2, 6, 10, 7, 3, 0} at times 0..6 stop at index 1 and
        /// index 5, so the width is 4. With fewer than 2 points the width is 0; with exactly 2 it
        /// is their time span.
        /// </summary>
        public static float CalcFwhm(IList<float> times, IList<float> ints)
        {
            if (times.Count < 2)
            {
                return 0;
            }
            else if (times.Count == 2)
            {
                return times[1] - times[0];
            }
            else
            {
                int max = ArrayUtils.MaxInd(ints);
                float halfMax = ints[max] / 2;
                int min1 = max;
                while (min1 > 0 && ints[min1] >= halfMax)
                {
                    min1 -= 1;
                }
                int min2 = max;
                while (min2 < ints.Count - 1 && ints[min2] >= halfMax)
                {
                    min2 += 1;
                }
                return times[min2] - times[min1];
            }
        }

		/// <summary>
		/// With calcProfiles, each multiplet gets its separate profiles computed. Otherwise it gets
		/// 1, 2 or 3 empty arrays: multiplicity 1 gives 1, multiplicity 2 gives 2, and anything
		/// larger gives 3.
		/// </summary>
		public static void CalcMultipletSingleProfiles(byte multiplicity, IPeakListLayer peakList, bool calcProfiles)
		{
			for (int i = 0; i < peakList.MultipletCount; i++)
			{
				Multiplet multiplet = peakList.GetMultiplet(i);
				float[][] profiles;
				if (calcProfiles)
				{
					profiles = ChargePairDetection.CalcMultipletProfilesSeparate(multiplet, out int unused, multiplicity,
						peakList.IsotopeClusters, peakList, peakList.Intensities, false); 
                }
				else
				{
					int n;
					switch (multiplicity)
					{
						case 1:
							n = 1;
							break;
						case 2:
							n = 2;
							break;
						default:
							n = 3;
							break;
					}

					profiles = new float[n][];
					for (int j = 0; j < profiles.Length; j++)
					{
						profiles[j] = new float[0];
					}
				}
				multiplet.Profiles = profiles;
			}
		}
		/// <summary>
		/// When multiplicity is not 3, Medians20 and Medians21 are replaced by empty dictionaries.
		/// </summary>
		private static void CalcRatioSignificance(byte multiplicity, IPeakListLayer peakList)
		{
			List<double> ratios = new List<double>();
			List<double> intensities = new List<double>();
			List<int> indices = new List<int>();
			for (int i = 0; i < peakList.MultipletCount; i++)
			{
				Multiplet mu = peakList.GetMultiplet(i);
				if (mu.GetNormalizedRatio(1, 0) > 0 && !double.IsInfinity(mu.GetNormalizedRatio(1, 0)))
				{
					ratios.Add(Math.Log(mu.GetNormalizedRatio(1, 0)));
					intensities.Add(Math.Log(peakList.GetMultipletIntensity(i)));
					indices.Add(i);
				}
			}
			if (multiplicity == 3)
			{
				ratios = new List<double>();
				intensities = new List<double>();
				indices = new List<int>();
				for (int i = 0; i < peakList.MultipletCount; i++)
				{
					Multiplet mu = peakList.GetMultiplet(i);
					if (mu.GetNormalizedRatio(2, 0) > 0 && !double.IsInfinity(mu.GetNormalizedRatio(2, 0)))
					{
						ratios.Add(Math.Log(mu.GetNormalizedRatio(2, 0)));
						intensities.Add(Math.Log(peakList.GetMultipletIntensity(i)));
						indices.Add(i);
					}
				}

				ratios = new List<double>();
				intensities = new List<double>();
				indices = new List<int>();
				for (int i = 0; i < peakList.MultipletCount; i++)
				{
					Multiplet mu = peakList.GetMultiplet(i);
					if (mu.GetNormalizedRatio(2, 1) > 0 && !double.IsInfinity(mu.GetNormalizedRatio(2, 1)))
					{
						ratios.Add(Math.Log(mu.GetNormalizedRatio(2, 1)));
						intensities.Add(Math.Log(peakList.GetMultipletIntensity(i)));
						indices.Add(i);
					}
				}
			}
			else
			{
				peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
				peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
			}
		}

		/// <summary>
		/// Normalizes the 1/0 ratios and, for multiplicity 3, also the 2/0 and 2/1 ratios. Only
		/// multiplets with a positive, finite ratio take part. Their log ratio is normalized
		/// against log multiplet intensity, grouped by amino-acid counts. Every multiplet first
		/// gets its raw ratio copied as the normalized one, and the usable ones are then
		/// overwritten with exp of the normalized log ratio. The number of amino acids is read from
		/// the first multiplet, and 0 when there are none.
		/// </summary>
		private static void CalcNormalizedRatios(GroupParams param, int nbase, IPeakListLayer peakList)
		{
			bool labelsAndVarModsOverlap = param.LabelsAndVarModsOverlap();
			int naa = peakList.MultipletCount > 0 ? peakList.GetMultiplet(0).AaCounts.Length : 0;
			{
				List<double> ratios = new List<double>();
				List<double> intensities = new List<double>();
				List<int[]> counts = new List<int[]>();
				List<int> indices = new List<int>();
				for (int i = 0; i < peakList.MultipletCount; i++)
				{
					Multiplet mu = peakList.GetMultiplet(i);
					if (mu.GetRatio(1, 0) > 0 && !double.IsInfinity(mu.GetRatio(1, 0)))
					{
						ratios.Add(Math.Log(mu.GetRatio(1, 0)));
						intensities.Add(Math.Log(peakList.GetMultipletIntensity(i)));
						int[] aaCounts = mu.AaCounts;
						// When labels overlap variable modifications, every multiplet gets
						// all-zero counts, so all fall into one group instead of groups by
						// composition.
						counts.Add(labelsAndVarModsOverlap ? new int[aaCounts.Length] : aaCounts);
						indices.Add(i);
					}
				}
				// Apply normalisation
				double[] ratiosNorm;
				Dictionary<int, LinearInterpolator> medians10;
				// -1 asks Normalize to choose the bin count from the number of values.
				Normalize(ratios.ToArray(), intensities.ToArray(), counts.ToArray(), out ratiosNorm, -1,
					out medians10, naa, nbase);
				peakList.Medians10 = medians10;
				for (int i = 0; i < peakList.MultipletCount; i++)
				{
					// This copy gives multiplets with a non-positive or infinite ratio a
					// normalized value equal to their raw ratio.
					Multiplet mu = peakList.GetMultiplet(i);
					mu.SetNormalizedRatio(1, 0, mu.GetRatio(1, 0));
				}
				for (int i = 0; i < indices.Count; i++)
				{
					Multiplet mu = peakList.GetMultiplet(indices[i]);
					mu.SetNormalizedRatio(1, 0, (float)Math.Exp(ratiosNorm[i]));
				}
			}
			if (param.multiplicity == 3)
			{
				{
					List<double> ratios = new List<double>();
					List<double> intensities = new List<double>();
					List<int[]> counts = new List<int[]>();
					List<int> indices = new List<int>();
					for (int i = 0; i < peakList.MultipletCount; i++)
					{
						Multiplet mu = peakList.GetMultiplet(i);
						if (mu.GetRatio(2, 0) > 0 && !double.IsInfinity(mu.GetRatio(2, 0)))
						{
							ratios.Add(Math.Log(mu.GetRatio(2, 0)));
							intensities.Add(Math.Log(peakList.GetMultipletIntensity(i)));
							int[] aaCounts = mu.AaCounts;
							counts.Add(labelsAndVarModsOverlap ? new int[aaCounts.Length] : aaCounts);
							indices.Add(i);
						}
					}
					// Apply normalisation
					double[] ratiosNorm;
					Dictionary<int, LinearInterpolator> medians20;
					Normalize(ratios.ToArray(), intensities.ToArray(), counts.ToArray(), out ratiosNorm, -1,
						out medians20, naa, nbase);
					peakList.Medians20 = medians20;
					for (int i = 0; i < peakList.MultipletCount; i++)
					{
						Multiplet mu = peakList.GetMultiplet(i);
						mu.SetNormalizedRatio(2, 0, mu.GetRatio(2, 0));
					}
					for (int i = 0; i < indices.Count; i++)
					{
						Multiplet mu = peakList.GetMultiplet(indices[i]);
						mu.SetNormalizedRatio(2, 0, (float)Math.Exp(ratiosNorm[i]));
					}
				}
				{
					List<double> ratios = new List<double>();
					List<double> intensities = new List<double>();
					List<int[]> counts = new List<int[]>();
					List<int> indices = new List<int>();
					for (int i = 0; i < peakList.MultipletCount; i++)
					{
						Multiplet mu = peakList.GetMultiplet(i);
						if (mu.GetRatio(2, 1) > 0 && !double.IsInfinity(mu.GetRatio(2, 1)))
						{
							ratios.Add(Math.Log(mu.GetRatio(2, 1)));
							intensities.Add(Math.Log(peakList.GetMultipletIntensity(i)));
							int[] aaCounts = mu.AaCounts;
							counts.Add(labelsAndVarModsOverlap ? new int[aaCounts.Length] : aaCounts);
							indices.Add(i);
						}
					}
					// Apply normalisation
					double[] ratiosNorm;
					Dictionary<int, LinearInterpolator> medians21;
					Normalize(ratios.ToArray(), intensities.ToArray(), counts.ToArray(), out ratiosNorm, -1,
						out medians21, naa, nbase);
					peakList.Medians21 = medians21;
					for (int i = 0; i < peakList.MultipletCount; i++)
					{
						Multiplet mu = peakList.GetMultiplet(i);
						mu.SetNormalizedRatio(2, 1, mu.GetRatio(2, 1));
					}
					for (int i = 0; i < indices.Count; i++)
					{
						Multiplet mu = peakList.GetMultiplet(indices[i]);
						mu.SetNormalizedRatio(2, 1, (float)Math.Exp(ratiosNorm[i]));
					}
				}
			}
			else
			{
				peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
				peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
			}
		}
	}
}
