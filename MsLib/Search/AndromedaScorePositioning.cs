using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseLib.Mol;
using BaseLib.Util;
using BaseLib.Num;
using MsLib.Data.Peptide;
using MsLib.Annot;
using MsLib.Fragment;
using BaseLib.Data;
using MsLib.Util;

namespace MsLib.Search
{
	public static class AndromedaScorePositioning
	{
		public const double m0Const = 65.0;
		private const bool pvalue = true;
		internal const int minTopx = 4;
		private const int np = 500;

		private static readonly Random2 rand = new Random2();
		private static readonly double log10 = Math.Log(10);

		/// <summary>
		/// Findes best peptide modification combination.
		/// </summary>
		/// <param name="tolerance">Tolerance in Da or ppm.</param>
		/// <param name="inPpm"></param>
		/// <param name="topx">Number of peaks per 100 Da.</param>
		/// <param name="topXWindow"></param>
		/// <param name="specMasses"></param>
		/// <param name="specIntensities"></param>
		/// <param name="specWeights"></param>
		/// <param name="specSilInds"></param>
		/// <param name="specAacounts"></param>
		/// <param name="specCorrelation"></param>
		/// <param name="charge"></param>
		/// <param name="scoreFinished"></param>
		/// <param name="outMods"></param>
		/// <param name="counts"></param>
		/// <param name="delta"></param>
		/// <param name="annotation"></param>
		/// <param name="intensities"></param>
		/// <param name="massDiffs"></param>
		/// <param name="masses"></param>
		/// <param name="corr"></param>
		/// <param name="modProb1"></param>
		/// <param name="modScoreDiffs"></param>
		/// <param name="fragType"></param>
		/// <param name="higherCharges"></param>
		/// <param name="includeWater"></param>
		/// <param name="includeAmmonia"></param>
		/// <param name="dependentLosses"></param>
		/// <param name="lmodShifts">List of dictionaries of (aa, mass) containing label mass shifts.</param>
		/// <param name="allIonFrag"></param>
		/// <param name="mass"></param>
		/// <param name="ncleave"></param>
		/// <param name="consecutiveCleave"></param>
		/// <param name="nloss"></param>
		/// <param name="useCorrection"></param>
		/// <returns></returns>
		public static double CalcAndromedaScore(
			double tolerance,
			bool inPpm,
			int topx,
			double topXWindow,
			string sequence,
			Modification[] fixedMods,
			Modification[] variableMods,
			int[] modCount,
			double[] specMasses,
			float[] specIntensities,
			int[] specWeights,
			int[] specSilInds,
			string[] specAacounts,
			bool[] specIsSinglyCharged,
			float[] specCorrelation,
			int charge,
			out bool scoreFinished,
			out PeptideModificationState outMods,
			out int counts,
			out float delta,
			out PeakAnnotation[] annotation,
			out float[] intensities,
			out float[] massDiffs,
			out double[] masses,
			out float[] corr,
			out Dictionary<ushort, float[]> modProb1,
			out Dictionary<ushort, float[]> modScoreDiffs,
			FragmentationType fragType,
			bool higherCharges,
			bool includeWater,
			bool includeAmmonia,
			bool dependentLosses,
			Dictionary<char, double>[] lmodShifts,
			bool allIonFrag,
			double mass,
			int ncleave,
			bool consecutiveCleave,
			out int nloss,
			bool useCorrection,
			System.Func<double, int, int, bool, double> correction,
			out float intensityCoverage,
			out float peakCoverage,
			double[] fixedMasses,
			char[] fixedMassesAas,
			Modification fixedNtermMod,
			Modification fixedCtermMod,
			out EtdSeriesType type)
		{
			// An invalid sequence returns score 0 with every output reset. nloss = -1 marks that
			// nothing was scored.
			if (!AminoAcids.ValidSequence(sequence))
			{
				scoreFinished = false;
				outMods = null;
				counts = 0;
				delta = 0;
				annotation = null;
				intensities = null;
				massDiffs = null;
				masses = null;
				modProb1 = null;
				modScoreDiffs = null;
				nloss = -1;
				corr = null;
				intensityCoverage = 0;
				peakCoverage = 0;
				type = EtdSeriesType.Unknown;
				return 0.0;
			}
			// The top-x ranks are computed once per spectrum and shared by every placement scored
			// below.
			int[] specTopx = CalcSpecTopx(specMasses, specIntensities, topXWindow);
			double f;
			// Only f is used here. The returned bin array is discarded, and f is passed on for the
			// mass-list cache values.
			CalcBins(out f, specMasses, tolerance, inPpm);
			var fixedModifications = new PeptideModificationState(sequence.Length);
			fixedModifications.ApplyFixedModifications(fixedMods, sequence, false, false);
			// This enumerates every placement of the requested modification counts, capped at
			// 100000. If the cap is hit, a random subset is scored and scoreFinished is false.
			var timVarMods = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out bool incomplete, 100000);
			scoreFinished = !incomplete;
			bool hasNeutralLosses = HasNeutralLosses(variableMods, modCount);
			counts = timVarMods.Length;
			double high = double.MinValue;
			double high2 = double.MinValue;
			PeptideModificationState best = null;
			annotation = null;
			intensities = null;
			massDiffs = null;
			masses = null;
			corr = null;
			intensityCoverage = 0;
			peakCoverage = 0;
			double sum = 0;
			nloss = -1;
			type = EtdSeriesType.Unknown;
			var modProb = new Dictionary<ushort, double[]>();
			var modScoreA = new Dictionary<ushort, double[,]>();
			// The modification types are collected from the first placement only. Every placement
			// carries the same multiset of modifications, only at different sites, so the first
			// one shows them all.
			var firstMods = timVarMods[0].Modifications;
			var um = new HashSet<ushort>();
			// The Contains check is redundant with HashSet.Add, but it is harmless.
			// UInt16.MaxValue marks an unmodified site and is skipped.
			foreach (var m in firstMods.Where(x => x != UInt16.MaxValue && !um.Contains(x)))
			{
				um.Add(m);
			}
			var us = um.ToArray();
			foreach (var m in us.Where(m => !modProb.ContainsKey(m)))
			{
				modProb.Add(m, new double[firstMods.Length]);
				modScoreA.Add(m, new double[2,firstMods.Length]);
			}
			foreach (var peptide in timVarMods)
			{
				float intensityCoverage_;
				float peakCoverage_;
				double match = ScoreMain(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications,
					tolerance, inPpm, charge, topx, peptide, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out PeakAnnotation[] annotation_, out var intensities3, out var massDiffs3, out var masses3, out var corr3, hasNeutralLosses, null, mass,
					peptide.CountNonlabel, ncleave, consecutiveCleave, out int nloss_, useCorrection, correction, out intensityCoverage_, out peakCoverage_, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f, out var type_);
				var mods = peptide.Modifications;
				double p = Math.Exp((match - 100) * BaseLib.Num.NumUtils.log10 / 10);
				for (int i = 0; i < mods.Length; i++)
				{
					if (mods[i] != UInt16.MaxValue)
					{
						// Each placement adds its likelihood to every site it occupies. After
						// division by the total, modProb[m][i] is the share of likelihood in which
						// site i carries modification m.
						modProb[mods[i]][i] += p;
					}
					foreach (var mu in us)
					{
						var m = mu;
						if (mods[i] == m)
						{
							// Row 0 holds the best score among placements that put m at site i,
							// and row 1 holds the best score among placements that do not. Their
							// difference is the localization score gap reported per site.
							if (match > modScoreA[m][0, i])
							{
								modScoreA[m][0, i] = match;
							}
						}
						else if (match > modScoreA[m][1, i])
						{
							modScoreA[m][1, i] = match;
						}
					}
				}
				sum += p;
				// The runner-up is kept as well as the best, so the score gap to the next
				// placement can be reported.
				if (match > high)
				{
					high2 = high;
					high = match;
					best = peptide;
					annotation = annotation_;
					intensities = intensities3;
					massDiffs = massDiffs3;
					masses = masses3;
					nloss = nloss_;
					corr = corr3;
					intensityCoverage = intensityCoverage_;
					peakCoverage = peakCoverage_;
					type = type_;
				}
				else if (match > high2)
				{
					high2 = match;
				}
			}
			modScoreDiffs = new Dictionary<ushort, float[]>();
			foreach (var mu in us)
			{
				var m = mu;
				var mod = Tables.ModificationList[m];
				modScoreDiffs.Add(m, new float[firstMods.Length]);
				for (int i = 0; i < sequence.Length; i++)
				{
					char aa = sequence[i];
					if (mod.HasAa(aa))
					{
						// Both rows start at 0 rather than at double.MinValue. If one side never
						// occurred, the gap is measured against 0.
						modScoreDiffs[m][i] = (float)(modScoreA[m][0, i] - modScoreA[m][1, i]);
					}
					else
					{
						// NaN marks sites where the modification cannot sit, so a caller can tell
						// them apart from a true zero gap.
						modScoreDiffs[m][i] = float.NaN;
					}
				}
			}
			foreach (var x in modProb.Values)
			{
				for (int i = 0; i < x.Length; i++)
				{
					// This normalizes so that, for each site, the probabilities over all
					// modification types sum to at most 1.
					x[i] /= sum;
				}
			}
			// When only one placement was scored, there is no runner-up, and delta falls back to
			// the best score itself.
			if (high2 == double.MinValue)
			{
				delta = (float)high;
			}
			else
			{
				delta = (float)(high - high2);
			}
			outMods = best;
			modProb1 = new Dictionary<ushort, float[]>();
			foreach (var m in ArrayUtils.GetKeys(modProb))
			{
				modProb1.Add(m, ArrayUtils.ToFloats(modProb[m]));
			}
			return high;
		}

		/// <summary>
		/// Findes best peptide modification combination.
		/// </summary>
		/// <param name="tolerance">Tolerance in Da or ppm.</param>
		/// <param name="inPpm"></param>
		/// <param name="topx">Number of peaks per 100 Da.</param>
		/// <param name="topXWindow"></param>
		/// <param name="specMasses"></param>
		/// <param name="specIntensities"></param>
		/// <param name="specWeights"></param>
		/// <param name="specSilInds"></param>
		/// <param name="specAacounts"></param>
		/// <param name="specCorrelation"></param>
		/// <param name="charge"></param>
		/// <param name="scoreFinished"></param>
		/// <param name="outMods"></param>
		/// <param name="annotation"></param>
		/// <param name="fragType"></param>
		/// <param name="higherCharges"></param>
		/// <param name="includeWater"></param>
		/// <param name="includeAmmonia"></param>
		/// <param name="dependentLosses"></param>
		/// <param name="lmodShifts">List of dictionaries of (aa, mass) containing label mass shifts.</param>
		/// <param name="allIonFrag"></param>
		/// <param name="mass"></param>
		/// <param name="ncleave"></param>
		/// <param name="consecutiveCleave"></param>
		/// <param name="useCorrection"></param>
		/// <returns></returns>
		public static double CalcAndromedaScoreFast(
			double tolerance,
			bool inPpm,
			int topx,
			double topXWindow,
			string sequence,
			Modification[] fixedMods,
			Modification[] variableMods,
			int[] modCount,
			double[] specMasses,
			float[] specIntensities,
			int[] specWeights,
			int[] specSilInds,
			string[] specAacounts,
			bool[] specIsSinglyCharged,
			float[] specCorrelation,
			int charge,
			out bool scoreFinished,
			out PeptideModificationState outMods,
			out int counts,
			out PeakAnnotation[] annotation,
			FragmentationType fragType,
			bool higherCharges,
			bool includeWater,
			bool includeAmmonia,
			bool dependentLosses,
			Dictionary<char, double>[] lmodShifts,
			bool allIonFrag,
			double mass,
			int ncleave,
			bool consecutiveCleave,
			bool useCorrection,
			Func<double, int, int, bool, double> correction,
			double[] fixedMasses,
			char[] fixedMassesAas,
			Modification fixedNtermMod,
			Modification fixedCtermMod,
			out EtdSeriesType type)
		{
			if (!AminoAcids.ValidSequence(sequence))
			{
				scoreFinished = false;
				outMods = null;
				counts = 0;
				annotation = null;
				type = EtdSeriesType.Unknown;
				return 0.0;
			}
			int[] specTopx = CalcSpecTopx(specMasses, specIntensities, topXWindow);
			double f;
			CalcBins(out f, specMasses, tolerance, inPpm);
			var fixedModifications = new PeptideModificationState(sequence.Length);
			fixedModifications.ApplyFixedModifications(fixedMods, sequence, false, false);
			var timVarMods = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out bool incomplete, 100000);
			scoreFinished = !incomplete;
			bool hasNeutralLosses = HasNeutralLosses(variableMods, modCount);
			counts = timVarMods.Length;
			double high = double.MinValue;
			double high2 = double.MinValue;
			PeptideModificationState best = null;
			annotation = null;
			type = EtdSeriesType.Unknown;
			var firstMods = timVarMods[0].Modifications;
			var um = new HashSet<ushort>();
			foreach (var m in firstMods.Where(x => x != UInt16.MaxValue && !um.Contains(x)))
			{
				um.Add(m);
			}
			foreach (var peptide in timVarMods)
			{
				MsLib.Fragment.EtdSeriesType type_;
				double match = ScoreMainFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications,
					tolerance, inPpm, charge, topx, peptide, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out PeakAnnotation[] annotation_, hasNeutralLosses, null, mass,
					peptide.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction,
					fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f, out type_);
				if (match > high)
				{
					high2 = high;
					high = match;
					best = peptide;
					annotation = annotation_;
					type = type_;
				}
				else if (match > high2)
				{
					high2 = match;
				}
			}
			outMods = best;
			return high;
		}

		public static double ScoreMainFast(
			double[] specMasses,
			float[] specIntensities,
			int[] specTopx,
			int[] specWeights, int[] specSilInds,
			string[] specAacounts,
			bool[] specIsSinglyCharged,
			float[] specCorrelation,
			string sequence,
			PeptideModificationState fixedModifications,
			double tolerance,
			bool isPpm,
			int charge,
			int topx,
			PeptideModificationState varMods,
			FragmentationType fragType,
			bool higherCharges,
			bool allIonFrag,
			Dictionary<char, double>[] lmodShifts,
			bool includeWater,
			bool includeAmmonia,
			bool dependentLosses,
			out PeakAnnotation[] annot,
			bool hasNeutralLosses,
			Cache<MassListKey, MassListValue> massListCache,
			double mass,
			int nmods,
			int ncleave,
			bool consecutiveCleave,
			bool useCorrection,
			System.Func<double, int, int, bool, double> correction,
			double[] fixedMasses,
			char[] fixedMassesAas,
			Modification fixedNtermMod,
			Modification fixedCtermMod,
			double f,
			out EtdSeriesType type)
		{
			// ETD-like fragmentations need a search over ETD ion-series types. Every other type
			// goes through the neutral-loss aware CID path.
			if (fragType is FragmentationTypeEtd || fragType is FragmentationTypeEthcd || fragType is FragmentationTypeEtcid)
			{
				return ScoreMainEtdFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications,
					tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, hasNeutralLosses, massListCache, mass,
					nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f, out type);
			}
			type = EtdSeriesType.Unknown;
			return ScoreMainCidFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications,
				tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, hasNeutralLosses, massListCache, mass,
				nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f);
		}

		public static double ScoreMain(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation,
			string sequence, PeptideModificationState fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
			FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
			out PeakAnnotation[] annot, out float[] intensities, out float[] massDiffs, out double[] matchedMasses, out float[] correlations,
			bool hasNeutralLosses, Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, out int nloss,
			bool useCorrection, System.Func<double, int, int, bool, double> correction, out float intensityCoverage, out float peakCoverage,
			double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, double f, out EtdSeriesType type)
		{
			if (fragType is FragmentationTypeEtd || fragType is FragmentationTypeEthcd || fragType is FragmentationTypeEtcid)
			{
				return ScoreMainEtd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications,
					tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, out intensities, out massDiffs, out matchedMasses,
					out correlations, hasNeutralLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, out nloss, useCorrection, correction, out intensityCoverage,
					out peakCoverage, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f, out type);
			}
			type = EtdSeriesType.Unknown;
			return ScoreMainCid(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications,
				tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, out intensities, out massDiffs, out matchedMasses,
				out correlations, hasNeutralLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, out nloss, useCorrection, correction, out intensityCoverage,
				out peakCoverage, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f);
		}

		public static double ScoreMainCid(double[] specMasses,
												float[] specIntensities,
												int[] specTopx,
												int[] specWeights, int[] specSilInds,
												string[] specAacounts,
												bool[] specIsSinglyCharged,
												float[] specCorrelation,
												string sequence,
												PeptideModificationState fixedModifications,
												double tolerance,
												bool isPpm,
												int charge,
												int topx,
												PeptideModificationState varMods,
												FragmentationType fragType,
												bool higherCharges,
												bool allIonFrag,
												Dictionary<char, double>[] lmodShifts,
												bool includeWater,
												bool includeAmmonia,
												bool dependentLosses,
												out PeakAnnotation[] annot,
												out float[] intensities,
												out float[] massDiffs,
												out double[] matchedMasses,
												out float[] correlations,
												bool hasNeutralLosses,
												Cache<MassListKey, MassListValue> massListCache,
												double mass,
												int nmods,
												int ncleave,
												bool consecutiveCleave,
												out int nloss,
												bool useCorrection, System.Func<double, int, int, bool, double> correction,
												out float intensityCoverage,
												out float peakCoverage,
												double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
												double f)
		{
			PeakAnnotation[] annotation;
			int[] dependent;
			double[] massesArray;
			if (massListCache != null)
			{
				var key = new MassListKeyCid(sequence, varMods, higherCharges, false, false, fixedMassesAas);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge,
						out annotation, out dependent,
						false, false, higherCharges, includeWater, includeAmmonia, dependentLosses,
						fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge,
					out annotation, out dependent,
					false, false, higherCharges, includeWater, includeAmmonia, dependentLosses,
					fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
			}

			double resultQ;
			float[] intensitiesQ, massDiffsQ, correlationsQ;
			PeakAnnotation[] annotQ;
			double[] matchedMassesQ;
			float intensityCoverageQ, peakCoverageQ;
			if (allIonFrag)
			{
				int[] silInd = null;
				// Labeled copies of each ion are added only when label shifts are given. silInd
				// stays null otherwise, and ScoreF receives it that way.
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				resultQ = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd,
					specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm,
					topx, sequence, out annotQ, out intensitiesQ, out massDiffsQ, out matchedMassesQ, out correlationsQ, mass, nmods, ncleave,
					consecutiveCleave, useCorrection, correction);
				intensityCoverageQ = 0;
				peakCoverageQ = 0;
			}
			else
			{
			 resultQ = ScoreQSafe(massesArray, annotation, dependent, specMasses,
					specIntensities, specTopx, specIsSinglyCharged, tolerance, isPpm, topx, out annotQ, out intensitiesQ, out massDiffsQ,
					out matchedMassesQ, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, out intensityCoverageQ,
					out peakCoverageQ);
				correlationsQ = null;
			}

			// Without any modification that has a neutral loss, only the plain ion list is scored.
			if (!hasNeutralLosses)
			{
				annot = annotQ;
				intensities = intensitiesQ;
				massDiffs = massDiffsQ;
				matchedMasses = matchedMassesQ;
				nloss = 1;
				correlations = correlationsQ;
				intensityCoverage = intensityCoverageQ;
				peakCoverage = peakCoverageQ;
				return resultQ;
			}

			// The (true, false) and (true, true) flag pairs request the ion lists with one and
			// with two neutral-loss variants. The cache key carries the same two flags, so the
			// three lists are cached apart.
			if (massListCache != null)
			{
				var key = new MassListKeyCid(sequence, varMods, higherCharges, true, false, fixedMassesAas);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge,
						out annotation, out dependent,
						true, false, higherCharges, includeWater, includeAmmonia, dependentLosses,
						fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge,
						out annotation, out dependent, true, false, higherCharges, includeWater, includeAmmonia,
						dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
			}
			double resultY;
			float[] intensitiesY, massDiffsY, correlationsY;
			PeakAnnotation[] annotY;
			double[] matchedMassesY;
			float intensityCoverageY, peakCoverageY;
			if (allIonFrag)
			{
				int[] silInd = null;
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				resultY = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd, specMasses,
					specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, sequence,
					out annotY, out intensitiesY, out massDiffsY, out matchedMassesY, out correlationsY, mass, nmods, ncleave, consecutiveCleave,
					useCorrection, correction);
				intensityCoverageY = 0;
				peakCoverageY = 0;
			}
			else
			{
				resultY = ScoreQSafe(massesArray, annotation, dependent, specMasses, specIntensities, specTopx,
						specIsSinglyCharged, tolerance, isPpm, topx, out annotY, out intensitiesY, out massDiffsY, out matchedMassesY, mass, nmods, ncleave,
						consecutiveCleave, useCorrection, correction, out intensityCoverageY, out peakCoverageY);
				correlationsY = null;
			}
			if (massListCache != null)
			{
				var key = new MassListKeyCid(sequence, varMods, higherCharges, true, true, fixedMassesAas);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = fragType.GetQueryMasses(sequence, fixedModifications,
						varMods, charge, out annotation, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses,
						fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods,
					charge, out annotation, out dependent, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses,
					fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
			}
			double resultXY;
			float[] intensitiesXY, massDiffsXY, correlationsXY;
			PeakAnnotation[] annotXY;
			double[] matchedMassesXY;
			float intensityCoverageXY, peakCoverageXY;
			if (allIonFrag)
			{
				int[] silInd = null;
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				resultXY = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd, specMasses, specIntensities, specTopx, specWeights,
					specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, sequence, out annotXY, out intensitiesXY, out massDiffsXY,
					out matchedMassesXY, out correlationsXY, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
				intensityCoverageXY = 0;
				peakCoverageXY = 0;
			}
			else
			{
				resultXY = ScoreQSafe(massesArray, annotation, dependent, specMasses, specIntensities,
						specTopx, specIsSinglyCharged, tolerance, isPpm, topx, out annotXY, out intensitiesXY, out massDiffsXY,
						out matchedMassesXY, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, out intensityCoverageXY, out peakCoverageXY);
				correlationsXY = null;
			}
			// Ties go to the variant with fewer losses. nloss reports 1, 2 or 3 for the plain,
			// single-loss and double-loss list.
			if (resultQ >= resultY && resultQ >= resultXY)
			{
				annot = annotQ;
				intensities = intensitiesQ;
				massDiffs = massDiffsQ;
				matchedMasses = matchedMassesQ;
				correlations = correlationsQ;
				nloss = 1;
				intensityCoverage = intensityCoverageQ;
				peakCoverage = peakCoverageQ;
				return resultQ;
			}
			if (resultY >= resultXY && resultY >= resultQ)
			{
				annot = annotY;
				intensities = intensitiesY;
				massDiffs = massDiffsY;
				matchedMasses = matchedMassesY;
				correlations = correlationsY;
				nloss = 2;
				intensityCoverage = intensityCoverageY;
				peakCoverage = peakCoverageY;
				return resultY;
			}
			annot = annotXY;
			intensities = intensitiesXY;
			massDiffs = massDiffsXY;
			matchedMasses = matchedMassesXY;
			nloss = 3;
			correlations = correlationsXY;
			intensityCoverage = intensityCoverageXY;
			peakCoverage = peakCoverageXY;
			return resultXY;
		}

		public static double ScoreMainCidFast(
			double[] specMasses,
			float[] specIntensities,
			int[] specTopx,
			int[] specWeights, int[] specSilInds,
			string[] specAacounts,
			bool[] specIsSinglyCharged,
			float[] specCorrelation,
			string sequence,
			PeptideModificationState fixedModifications,
			double tolerance,
			bool isPpm,
			int charge,
			int topx,
			PeptideModificationState varMods,
			FragmentationType fragType,
			bool higherCharges,
			bool allIonFrag,
			Dictionary<char, double>[] lmodShifts,
			bool includeWater,
			bool includeAmmonia,
			bool dependentLosses,
			out PeakAnnotation[] annot,
			bool hasNeutralLosses,
			Cache<MassListKey, MassListValue> massListCache,
			double mass,
			int nmods,
			int ncleave,
			bool consecutiveCleave,
			bool useCorrection,
			System.Func<double, int, int, bool, double> correction,
			double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
			double f)
		{
			PeakAnnotation[] annotation;
			int[] dependent;
			double[] massesArray;
			if (massListCache != null)
			{
				var key = new MassListKeyCid(sequence, varMods, higherCharges, false, false, fixedMassesAas);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge,
						out annotation, out dependent, false, false, higherCharges,
						includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge,
					out annotation, out dependent, false, false, higherCharges,
					includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
			}

			double resultQ;
			PeakAnnotation[] annotQ;
			if (allIonFrag)
			{
				int[] silInd = null;
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				resultQ = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd, specMasses,
					specIntensities, specTopx,
					specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, sequence,
					out annotQ, out float[] intensitiesQ, out float[] massDiffsQ, out double[] matchedMassesQ, out float[] correlationsQ,
					mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}
			else
			{
			 resultQ = ScoreQSafeFast(massesArray, annotation, dependent, specMasses,
					specIntensities, specTopx, specIsSinglyCharged, tolerance, isPpm, topx, out annotQ,
					mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}

			if (!hasNeutralLosses)
			{
				annot = annotQ;
				return resultQ;
			}

			if (massListCache != null)
			{
				var key = new MassListKeyCid(sequence, varMods, higherCharges, true, false, fixedMassesAas);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods, charge,
						out annotation, out dependent, true, false, higherCharges, includeWater,
						includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods,
						charge, out annotation, out dependent, true, false, higherCharges,
						includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
			}
			double resultY;
			PeakAnnotation[] annotY;
			if (allIonFrag)
			{
				int[] silInd = null;
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				resultY = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd, specMasses, specIntensities,
					specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, sequence,
					out annotY, out float[] intensitiesY, out float[] massDiffsY, out double[] matchedMassesY, out float[] correlationsY,
					mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}
			else
			{
				resultY = ScoreQSafeFast(massesArray, annotation, dependent, specMasses, specIntensities, specTopx,
						specIsSinglyCharged, tolerance, isPpm, topx, out annotY,
						mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}

			if (massListCache != null)
			{
				var key = new MassListKeyCid(sequence, varMods, higherCharges, true, true, fixedMassesAas);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods,
						charge, out annotation, out dependent, true, true, higherCharges, includeWater,
						includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = fragType.GetQueryMasses(sequence, fixedModifications, varMods,
					charge, out annotation, out dependent, true, true, higherCharges, includeWater,
					includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
			}
			double resultXY;
			PeakAnnotation[] annotXY;
			if (allIonFrag)
			{
				int[] silInd = null;
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				resultXY = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd, specMasses, specIntensities, specTopx, specWeights,
					specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, sequence,
					out annotXY, out float[] intensitiesXY, out float[] massDiffsXY, out double[] matchedMassesXY,
					out float[] correlationsXY, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}
			else
			{
				resultXY = ScoreQSafeFast(massesArray, annotation, dependent, specMasses, specIntensities,
						specTopx, specIsSinglyCharged, tolerance, isPpm, topx, out annotXY,
						mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}
			if (resultQ >= resultY && resultQ >= resultXY)
			{
				annot = annotQ;
				return resultQ;
			}
			if (resultY >= resultXY && resultY >= resultQ)
			{
				annot = annotY;
				return resultY;
			}
			annot = annotXY;
			return resultXY;
		}

		public static double ScoreMainEtd(double[] specMasses,
												float[] specIntensities,
												int[] specTopx,
												int[] specWeights, int[] specSilInds,
												string[] specAacounts,
												bool[] specIsSinglyCharged,
												float[] specCorrelation,
												string sequence,
												PeptideModificationState fixedModifications,
												double tolerance,
												bool isPpm,
												int charge,
												int topx,
												PeptideModificationState varMods,
												bool higherCharges,
												bool allIonFrag,
												Dictionary<char, double>[] lmodShifts,
												bool includeWater,
												bool includeAmmonia,
												bool dependentLosses,
												out PeakAnnotation[] annot,
												out float[] intensities,
												out float[] massDiffs,
												out double[] matchedMasses,
												out float[] correlations,
												bool hasNeutralLosses,
												Cache<MassListKey, MassListValue> massListCache,
												double mass,
												int nmods,
												int ncleave,
												bool consecutiveCleave,
												out int nloss,
												bool useCorrection,
												System.Func<double, int, int, bool, double> correction,
												out float intensityCoverage,
												out float peakCoverage,
												double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
												double f,
												out EtdSeriesType type)
		{
			// Each ETD series type is scored separately, and the outputs of the highest-scoring
			// type are returned with that type. MaxInd decides ties.
			int n = AndromedaScore.etdSeriesTypes.Length;
			var values = new double[n];
			var annots = new PeakAnnotation[n][];
			var intensitiess = new float[n][];
			var massDiff = new float[n][];
			var matchedMassess = new double[n][];
			var corr = new float[n][];
			var Nloss = new int[n];
			var intensityCoverages = new float[n];
			var peakCoverages = new float[n];
			for (int i = 0; i < n; i++)
			{
				values[i] = ScoreMainEtd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications, tolerance, isPpm,
					charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses,
					out annots[i], out intensitiess[i], out massDiff[i], out matchedMassess[i], out corr[i], hasNeutralLosses,
					massListCache, mass, nmods, ncleave, consecutiveCleave, out Nloss[i], useCorrection, correction,
					out intensityCoverages[i], out peakCoverages[i], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f, AndromedaScore.etdSeriesTypes[i]);
			}
			int j = ArrayUtils.MaxInd(values);
			annot = annots[j];
			intensities = intensitiess[j];
			massDiffs = massDiff[j];
			matchedMasses = matchedMassess[j];
			correlations = corr[j];
			nloss = Nloss[j];
			intensityCoverage = intensityCoverages[j];
			peakCoverage = peakCoverages[j];
			type = AndromedaScore.etdSeriesTypes[j];
			return values[j];
		}

		public static double ScoreMainEtdFast(double[] specMasses,
											float[] specIntensities,
											int[] specTopx,
											int[] specWeights, int[] specSilInds,
											string[] specAacounts,
											bool[] specIsSinglyCharged,
											float[] specCorrelation,
											string sequence,
											PeptideModificationState fixedModifications,
											double tolerance,
											bool isPpm,
											int charge,
											int topx,
											PeptideModificationState varMods,
											bool higherCharges,
											bool allIonFrag,
											Dictionary<char, double>[] lmodShifts,
											bool includeWater,
											bool includeAmmonia,
											bool dependentLosses,
											out PeakAnnotation[] annot,
											bool hasNeutralLosses,
											Cache<MassListKey, MassListValue> massListCache,
											double mass,
											int nmods,
											int ncleave,
											bool consecutiveCleave,
											bool useCorrection,
											System.Func<double, int, int, bool, double> correction,
											double[] fixedMasses,
											char[] fixedMassesAas,
											Modification fixedNtermMod,
											Modification fixedCtermMod,
											double f,
											out EtdSeriesType type)
		{
			int n = AndromedaScore.etdSeriesTypes.Length;
			var values = new double[n];
			var annots = new PeakAnnotation[n][];
			for (int i = 0; i < n; i++)
			{
				values[i] = ScoreMainEtdFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, fixedModifications, tolerance, isPpm,
					charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses,
					out annots[i], hasNeutralLosses,
					massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
					fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, f, AndromedaScore.etdSeriesTypes[i]);
			}
			int j = ArrayUtils.MaxInd(values);
			annot = annots[j];
			type = AndromedaScore.etdSeriesTypes[j];
			return values[j];
		}

		public static double ScoreMainEtdFast(double[] specMasses,
										float[] specIntensities,
										int[] specTopx,
										int[] specWeights, int[] specSilInds,
										string[] specAacounts,
										bool[] specIsSinglyCharged,
										float[] specCorrelation,
										string sequence,
									PeptideModificationState fixedModifications,
										double tolerance,
										bool isPpm,
										int charge,
										int topx,
										PeptideModificationState varMods,
										bool higherCharges,
										bool allIonFrag,
										Dictionary<char, double>[] lmodShifts,
										bool includeWater,
										bool includeAmmonia,
										bool dependentLosses,
										out PeakAnnotation[] annot,
										bool hasNeutralLosses,
										Cache<MassListKey, MassListValue> massListCache,
										double mass,
										int nmods,
										int ncleave,
										bool consecutiveCleave,
										bool useCorrection,
										System.Func<double, int, int, bool, double> correction,
										double[] fixedMasses,
										char[] fixedMassesAas,
										Modification fixedNtermMod,
										Modification fixedCtermMod,
										double f,
										EtdSeriesType type)
		{
			PeakAnnotation[] annotation;
			int[] dependent;
			double[] massesArray;
			if (massListCache != null && type == AndromedaScore.etdSeriesTypes[0])
			{
				var key = new MassListKeyEtd(sequence, varMods, higherCharges, false, false, fixedMassesAas, type);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = FragmentationTypeEtd.GetQueryMasses(sequence, fixedModifications, varMods,
						charge, out annotation, out dependent, false, false, higherCharges,
						includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = FragmentationTypeEtd.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annotation, out dependent,
					false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);
			}
			double result;
			if (allIonFrag)
			{
				int[] silInd = null;
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				result = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd, specMasses,
					specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
					tolerance, isPpm,
					topx, sequence, out annot, out float[] intensities, out float[] massDiffs, out double[] matchedMasses, out float[] correlations,
					mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}
			else
			{
				result = ScoreQSafeFast(massesArray, annotation, dependent, specMasses, specIntensities, specTopx,
					specIsSinglyCharged, tolerance, isPpm, topx, out annot, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
			}
			return result;
		}

		public static double ScoreMainEtd(double[] specMasses,
									float[] specIntensities,
									int[] specTopx,
									int[] specWeights, int[] specSilInds,
									string[] specAacounts,
									bool[] specIsSinglyCharged,
									float[] specCorrelation,
									string sequence,
									PeptideModificationState fixedModifications,
									double tolerance,
									bool isPpm,
									int charge,
									int topx,
									PeptideModificationState varMods,
									bool higherCharges,
									bool allIonFrag,
									Dictionary<char, double>[] lmodShifts,
									bool includeWater,
									bool includeAmmonia,
									bool dependentLosses,
									out PeakAnnotation[] annot,
									out float[] intensities,
									out float[] massDiffs,
									out double[] matchedMasses,
									out float[] correlations,
									bool hasNeutralLosses,
									Cache<MassListKey, MassListValue> massListCache,
									double mass,
									int nmods,
									int ncleave,
									bool consecutiveCleave,
									out int nloss,
									bool useCorrection,
									System.Func<double, int, int, bool, double> correction,
									out float intensityCoverage,
									out float peakCoverage,
									double[] fixedMasses,
									char[] fixedMassesAas,
									Modification fixedNtermMod,
									Modification fixedCtermMod,
									double f,
									EtdSeriesType type)
		{
			PeakAnnotation[] annotation;
			int[] dependent;
			double[] massesArray;
			if (massListCache != null && type == AndromedaScore.etdSeriesTypes[0])
			{
				var key = new MassListKeyEtd(sequence, varMods, higherCharges, false, false, fixedMassesAas, type);
				if (massListCache.ContainsKey(key))
				{
					var value = massListCache[key];
					annotation = value.PeakAnnotations;
					dependent = value.Dependent;
					massesArray = value.Masses;
				}
				else
				{
					massesArray = FragmentationTypeEtd.GetQueryMasses(sequence, fixedModifications, varMods,
						charge, out annotation, out dependent, false, false, higherCharges,
						includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);
					massListCache.Add(key, new MassListValue(massesArray, massesArray.Length, annotation, dependent, isPpm, f));
				}
			}
			else
			{
				massesArray = FragmentationTypeEtd.GetQueryMasses(sequence, fixedModifications, varMods, charge, out annotation, out dependent,
					false, false, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type);
			}
			double result;
			if (allIonFrag)
			{
				int[] silInd = null;
				if (lmodShifts != null) AddLabeledPeaks(ref massesArray, ref annotation, ref dependent, lmodShifts, out silInd, sequence);
				result = AndromedaScore.ScoreF(massesArray, annotation, dependent, silInd, specMasses, specIntensities, specTopx, specWeights, specSilInds,
					specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, sequence, out annot, out intensities, out massDiffs, out matchedMasses,
					out correlations, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
				intensityCoverage = 0;
				peakCoverage = 0;
			}
			else
			{
				result = ScoreQSafe(massesArray, annotation, dependent, specMasses, specIntensities, specTopx,
					specIsSinglyCharged, tolerance, isPpm, topx,
					out annot, out intensities, out massDiffs, out matchedMasses, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
					out intensityCoverage, out peakCoverage);
				correlations = null;
			}
			nloss = 1;
			return result;
		}

		private static double ScoreQSafe(double[] masses, PeakAnnotation[] annotations, int[] dependent, double[] specMasses,
			float[] specIntensities, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm, int topx, out PeakAnnotation[] annotOut,
			out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut, double mass, int nmods, int ncleave, bool consecutiveCleave,
			bool useCorrection, System.Func<double, int, int, bool, double> correction, out float intensityCoverage, out float peakCoverage)
		{
			int nSpec = specMasses.Length;
			int nAnn = masses.Length;
			// When array lengths disagree, the result is an empty match with score 0 instead of an
			// indexing failure.
			if (annotations.Length != nAnn || dependent.Length != nAnn || specIntensities.Length != nSpec || specTopx.Length != nSpec)
			{
				annotOut = new PeakAnnotation[0];
				intensitiesOut = new float[0];
				massDiffsOut = new float[0];
				matchedMassesOut = new double[0];
				intensityCoverage = 0;
				peakCoverage = 0;
				return 0;
			}
			var k = CountMatchesQSafe(nAnn, masses, annotations, dependent, nSpec, specMasses, specIntensities, specTopx, specIsSinglyCharged, tolerance, isPpm,
				out int n, out annotOut, out intensitiesOut, out massDiffsOut, out matchedMassesOut, topx, out intensityCoverage, out peakCoverage);
			return ScoreFunc(n, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
		}

		private static double ScoreQSafeFast(double[] masses, PeakAnnotation[] annotations, int[] dependent, double[] specMasses,
			float[] specIntensities, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm, int topx, out PeakAnnotation[] annotOut,
			double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, System.Func<double, int, int, bool, double> correction)
		{
			int nSpec = specMasses.Length;
			int nAnn = masses.Length;
			if (annotations.Length != nAnn || dependent.Length != nAnn || specIntensities.Length != nSpec || specTopx.Length != nSpec)
			{
				annotOut = new PeakAnnotation[0];
				return 0;
			}
			var k = CountMatchesQSafeFast(nAnn, masses, annotations, dependent, nSpec, specMasses, specTopx, specIsSinglyCharged, tolerance, isPpm,
				out int n, out annotOut, topx);
			return ScoreFunc(n, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
		}

		/// <summary/>
		/// <param name="n">n</param>
		/// <param name="k">k</param>
		/// <param name="topx">Number of peaks per 100 Da. Must be between 1 and 10.</param>
		/// <returns></returns>
		public static double ScoreFunc(int n, int k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection,
			System.Func<double, int, int, bool, double> correction)
		{
			// Only scores with n and k below np (500) are cached. Larger values are computed
			// directly on every call, because the cache is an np x np table.
			if (n >= np || k >= np)
			{
				return useCorrection ? ScoreFuncImpl(n, k, topx) + correction(mass, nmods, ncleave, consecutiveCleave) : ScoreFuncImpl(n, k, topx);
			}
			bool lockTaken = false;
			try
			{
				// The lazily built table is shared across threads, so filling it is serialized.
				// The read afterwards happens outside the lock and relies on the entry already
				// being filled.
				Monitor.Enter(locker, ref lockTaken);
				EnsureScoreFuncs(n, k, topx);
			}
			finally
			{
				if (lockTaken) Monitor.Exit(locker);
			}
			return useCorrection
				? scoreFuncValues[n, k][topx - 1] + correction(mass, nmods, ncleave, consecutiveCleave)
				: scoreFuncValues[n, k][topx - 1];
		}

		private static readonly object locker = new object();
		private static double[,][] scoreFuncValues;

		/// <param name="topx">Number of peaks per 100 Da. Must be between 1 and 10.</param>
		private static void EnsureScoreFuncs(int n, int k, int topx)
		{
			if (scoreFuncValues == null)
			{
				scoreFuncValues = new double[np, np][];
			}
			// Each entry holds scores for topx = 1..entry length. It is rebuilt whenever a larger
			// topx is requested, so topx is used as a 1-based index below.
			if (scoreFuncValues[n, k] == null || scoreFuncValues[n, k].Length < topx)
			{
				var result = new double[topx];
				for (int i = 0; i < topx; i++)
				{
					result[i] = ScoreFuncImpl(n, k, i + 1);
				}
				scoreFuncValues[n, k] = result;
			}
		}

		/// <summary>
		/// Log-gamma by the Lanczos series, used to build log binomial coefficients.
		/// </summary>
		private static double Gammln(double x)
		{
		//	Numerical Recipes 6.1

			double tmp = x + 5.5;
			tmp -= (x + 0.5) * Math.Log(tmp);
			double ser = 1.000000000190015;
			ser += 76.18009172947146 / (x + 1);
			ser += -86.50532032941678 / (x + 2);
			ser += 24.01409824083091 / (x + 3);
			ser += -1.231739572450155 / (x + 4);
			ser += 1.208650973866179e-3 / (x + 5);
			ser += -5.395239384953e-6 / (x + 6);

			return -tmp + Math.Log(2.5066282746310005 * ser / x);
		}

		/// <param name="topx">Number of peaks per 100 Da. Must be between 1 and 10.</param>
		private static double ScoreFuncImpl(int n, int k, int topx)
		{
			//	The probability of a random peak to match is topx/100, capped at 0.5.

			double q = Math.Min(topx / 100.0, 0.5);
			double ln_p = Math.Log(q);
			double ln_q = Math.Log(1 - q);
			double pTimes = 0;
			for (int i = k; i <= n; i++)
			{
				pTimes += Math.Exp(-LnProb(n, i, ln_p, ln_q));
			}
			pTimes = -Math.Log(pTimes);
			return 10 * pTimes / log10;
		}

		/// <summary>
		/// This is the negative log of C(n,k) * p^k * q^(n-k), so Exp(-LnProb) is the binomial
		/// probability mass.
		/// </summary>
		private static double LnProb(double n, double k, double lnp, double lnq)
		{
			//https://en.wikipedia.org/wiki/Binomial_coefficient#In_programming_languages
			return -k * lnp - (n - k) * lnq - Gammln(n + 1) + Gammln(k + 1) + Gammln(n - k + 1);
		}

		public static double ScoreFunc(int n, int[] k, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection,
			System.Func<double, int, int, bool, double> correction)
		{
			int K = k.Length;
			double maxScore = 0;
			// Tries each peak depth from k.Length down to 4 and keeps the best score. When k has
			// fewer than 4 entries, only the deepest is tried. maxScore starts at 0, so negative
			// scores are never returned.
			for (int i = k.Length - 1, j = Math.Min(3, K - 1); i >= j; i--)
			{
				// Index i of k counts matches among peaks ranked below i+1 in their window, so the
				// depth passed is i+1.
				double currentScore = ScoreFunc(n, k[i], i + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction);
				if (currentScore > maxScore)
				{
					maxScore = currentScore;
				}
			}
			return maxScore;
		}
		private static int[] CountMatchesQSafe(int nmasses,
			double[] massesArray, PeakAnnotation[] annotArray, int[] dependentArray,
			int nspec, double[] specMasses, float[] specIntensities, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm,
			out int n, out PeakAnnotation[] annotOut, out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut,
			int topx, out float intensityCoverage, out float peakCoverage)
		{
			if (specMasses == null || nspec == 0)
			{
				n = 0;
				annotOut = new PeakAnnotation[0];
				intensitiesOut = new float[0];
				massDiffsOut = new float[0];
				matchedMassesOut = new double[0];
				intensityCoverage = 0;
				peakCoverage = 0;
				return new int[topx];
			}
			int bufferLen = nmasses;
			double min = specMasses[0];
			double max = specMasses[nspec - 1];
			n = 0;
			var value = new int[topx];
			int resultInd = 0;
			annotOut = new PeakAnnotation[bufferLen];
			intensitiesOut = new float[bufferLen];
			massDiffsOut = new float[bufferLen];
			matchedMassesOut = new double[bufferLen];
			var visitedIonArray = new bool[nmasses];
			var visitedSpec = new bool[nspec];
			float intensitySum = 0;
			float intCounter = 0;
			for (int i = 0; i < nmasses; i++)
			{
				if (dependentArray != null)
				{
					// A dependent ion, such as a loss variant, is counted only when its parent ion
					// matched. Otherwise it is skipped and does not add to the trial count n.
					if (dependentArray[i] >= 0 && !visitedIonArray[dependentArray[i]])
					{
						continue;
					}
				}
				// n counts the theoretical ions actually tried, which is the number of binomial
				// trials.
				n++;
				double mass = massesArray[i];
				// A ppm tolerance scales with mass. For example, 20 ppm at 1000 Da is 0.02 Da.
				double tol = isPpm
					? tolerance * mass * 0.000001
					: tolerance;
				if (mass > min - tol && mass < max + tol)
				{
					int ind = ClosestIndexSafe(specMasses, nspec, mass);
					var annot = annotArray[i];
					// Multiply charged ions may not match a peak flagged as singly charged.
					if (specIsSinglyCharged != null && annot.Charge != 1 && specIsSinglyCharged[ind])
					{
						continue;
					}
					double diff = Math.Abs(mass - specMasses[ind]);
					if (diff < tol)
					{
						// Each spectrum peak adds to the match counts once, even when several ions
						// hit it. Annotations, however, record every hit.
						if (!visitedSpec[ind])
						{
							intensitySum += specIntensities[ind];
							intCounter++;
							// A peak of rank r within its window counts for every depth greater
							// than r. For example, rank 2 with topx 4 adds to value[2] and
							// value[3].
							for (int j = specTopx[ind]; j < topx; j++)
							{
								value[j]++;
							}
							visitedSpec[ind] = true;
						}
						annotOut[resultInd] = annot;
						intensitiesOut[resultInd] = specIntensities[ind];
						massDiffsOut[resultInd] = (float)(mass - specMasses[ind]);
						matchedMassesOut[resultInd] = specMasses[ind];
						resultInd++;
						visitedIonArray[i] = true;
					}
				}
			}
			Array.Resize(ref annotOut, resultInd);
			Array.Resize(ref intensitiesOut, resultInd);
			Array.Resize(ref massDiffsOut, resultInd);
			Array.Resize(ref matchedMassesOut, resultInd);
			// If all intensities are zero, this divides 0 by 0 and gives NaN.
			intensityCoverage = intensitySum / SumSafe(specIntensities);
			peakCoverage = intCounter / nspec;
			return value;
		}

		private static int[] CountMatchesQSafeFast(int nmasses,
			double[] massesArray, PeakAnnotation[] annotArray, int[] dependentArray,
			int nspec, double[] specMasses, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm,
			out int n, out PeakAnnotation[] annotOut, int topx)
		{
			if (specMasses == null || nspec == 0)
			{
				n = 0;
				annotOut = new PeakAnnotation[0];
				return new int[topx];
			}
			int bufferLen = nmasses;
			double min = specMasses[0];
			double max = specMasses[nspec - 1];
			n = 0;
			var value = new int[topx];
			int resultInd = 0;
			annotOut = new PeakAnnotation[bufferLen];
			var visitedIonArray = new bool[nmasses];
			var visitedSpec = new bool[nspec];
			for (int i = 0; i < nmasses; i++)
			{
				if (dependentArray != null)
				{
					if (dependentArray[i] >= 0 && !visitedIonArray[dependentArray[i]])
					{
						continue;
					}
				}
				n++;
				double mass = massesArray[i];
				double tol = isPpm
					? tolerance * mass * 0.000001
					: tolerance;
				if (mass > min - tol && mass < max + tol)
				{
					int ind = ClosestIndexSafe(specMasses, nspec, mass);
					var annot = annotArray[i];
					if (specIsSinglyCharged != null && annot.Charge != 1 && specIsSinglyCharged[ind])
					{
						continue;
					}
					double diff = Math.Abs(mass - specMasses[ind]);
					if (diff < tol)
					{
						if (!visitedSpec[ind])
						{
							for (int j = specTopx[ind]; j < topx; j++)
							{
								value[j]++;
							}
							visitedSpec[ind] = true;
						}
						annotOut[resultInd] = annot;
						resultInd++;
						visitedIonArray[i] = true;
					}
				}
			}
			Array.Resize(ref annotOut, resultInd);
			return value;
		}

		private static float SumSafe(float[] x)
		{
			float sum = 0;
			for (int i = 0; i < x.Length; i++)
			{
				sum += x[i];
			}
			return sum;
		}

		/// <summary>
		/// Binary search over an ascending array for the index nearest to value. On a tie between
		/// neighbours it returns the lower index.
		/// </summary>
		public static int ClosestIndexSafe(double[] array, int n, double value)
		{
			int start = 0;
			int end = n;
			while (start < end)
			{
				int mid = (start + end) / 2;
				if (value < array[mid])
				{
					end = mid;
				}
				else if (value > array[mid])
				{
					start = mid + 1;
				}
				else
				{
					return mid;
				}
			}
			if (start == 0)
			{
				return 0;
			}
			if (start == n)
			{
				return n - 1;
			}
			int start1 = start - 1;
			// Compares value with the midpoint of the two neighbours without dividing.
			bool before = array[start] + array[start1] < 2 * value;
			return before ? start : start1;
		}

		/// <summary>
		/// Expands each ion into one copy per label state, shifted by the summed label masses of
		/// the residues it covers, divided by its charge. When the first two states shift equally,
		/// a single unlabeled copy is kept with silInd -1. Dependent indices are remapped to the
		/// copy of the parent in the same label state, which requires the parent to come before its
		/// dependents.
		/// </summary>
		internal static void AddLabeledPeaks(ref double[] masses, ref PeakAnnotation[] annotations, ref int[] dependent, IList<Dictionary<char, double>> lmodShifts, out int[] silInds, string sequence)
		{
			var massesResult = new List<double>();
			var annotResult = new List<PeakAnnotation>();
			var silIndResult = new List<int>();
			var dependentResult = new List<int>();
			var dict = new Dictionary<int, List<int>>();
			for (int i = 0; i < masses.Length; i++)
			{
				var annotation = annotations[i];
				GetStartEnd(out int start, out int end, annotation, sequence);
				double[] totalMassShifts = new double[lmodShifts.Count];
				for (int j = start; j < end; j++)
				{
					char aa = sequence[j];
					for (int k = 0; k < totalMassShifts.Length; k++)
					{
						if (lmodShifts[k].ContainsKey(aa))
						{
							totalMassShifts[k] += lmodShifts[k][aa] / annotation.Charge;
						}
					}
				}
				// Only the first two label states are compared here, so at least two dictionaries
				// are needed.
				if (totalMassShifts[0] == totalMassShifts[1])
				{
					if (!dict.ContainsKey(i))
					{
						dict.Add(i, new List<int>());
					}
					dict[i].Add(massesResult.Count);
					massesResult.Add(masses[i] + totalMassShifts[0]);
					annotResult.Add(annotation);
					silIndResult.Add(-1);
					if (dependent[i] == -1)
					{
						dependentResult.Add(-1);
					}
					else
					{
						// A collapsed ion links to the first copy of its parent.
						dependentResult.Add(dict[dependent[i]][0]);
					}
				}
				else
				{
					for (int j = 0; j < totalMassShifts.Length; j++)
					{
						if (!dict.ContainsKey(i))
						{
							dict.Add(i, new List<int>());
						}
						dict[i].Add(massesResult.Count);
						massesResult.Add(masses[i] + totalMassShifts[j]);
						annotResult.Add(annotation);
						silIndResult.Add(j);
						if (dependent[i] == -1)
						{
							dependentResult.Add(-1);
						}
						else
						{
							// The parent must have been split too, or index j does not exist for
							// it.
							dependentResult.Add(dict[dependent[i]][j]);
						}
					}
				}
			}
			masses = massesResult.ToArray();
			annotations = annotResult.ToArray();
			silInds = silIndResult.ToArray();
			dependent = dependentResult.ToArray();
		}

		/// <summary>
		/// Gives the residue range [start, end) that an N- or C-terminal fragment of length Index
		/// covers.
		/// </summary>
		internal static void GetStartEnd(out int start, out int end, PeakAnnotation annotation, string sequence)
		{
			if (annotation.IsNTerminal)
			{
				start = 0;
				end = annotation.Index;
			}
			else
			{
				start = sequence.Length - annotation.Index;
				end = sequence.Length;
			}
		}

		public static PeptideModificationState[] ApplyVariableModificationsFixedNumbers(string sequence, Modification[] modifications, int[] counts, out bool incomplete, int limit)
		{
			incomplete = false;
			var peptides = new[] { new PeptideModificationState(sequence.Length) };
			for (int i = 0; i < modifications.Length; i++)
			{
				var peptidesNew = ApplyVariableModificationFixedNumber(sequence, peptides, modifications[i],
					counts[i], out bool incomplete1, Math.Max(limit, 5000));
				if (incomplete1) incomplete = true;
				peptides = peptidesNew;
			}
			if (peptides.Length > limit)
			{
				// A random subset is kept, so the result is not reproducible between runs once the
				// limit is exceeded.
				var permut = rand.NextPermutation(peptides.Length);
				var subPerm = ArrayUtils.SubArray(permut, limit);
				peptides = ArrayUtils.SubArray(peptides, subPerm);
				incomplete = true;
			}
			return peptides;
		}

		internal static PeptideModificationState[] ApplyVariableModificationFixedNumber(string sequence, IEnumerable<PeptideModificationState> mods, Modification mod, int n, out bool incomplete, int limit)
		{
			incomplete = false;
			var result = new List<PeptideModificationState>();
			foreach (var m in mods)
			{
				var x = ApplyVariableModificationFixedNumber(sequence, m, mod, n, out bool incomplete1);
				if (incomplete1) incomplete = true;
				result.AddRange(x);
				if (result.Count > limit)
				{
					incomplete = true;
					break;
				}
			}
			return result.ToArray();
		}

		/// <param name="n">Wanted count.</param>
		private static IEnumerable<PeptideModificationState> ApplyVariableModificationFixedNumber(string sequence, PeptideModificationState peptide, Modification mod, int n, out bool incomplete)
		{
			var position = mod.Position;
			incomplete = false;
			// A count of zero places nothing and leaves the peptide as it is.
			if (n == 0) return new[] { peptide };
			if (position == ModificationPosition.AnyNterm || position == ModificationPosition.ProteinNterm)
			{
				// A terminal modification can be placed at most once, and only on a free terminus.
				if (n == 1 && peptide.NTermModification == UInt16.MaxValue)
				{
					var result = peptide.Clone();
					result.NTermModification = mod.Index;
					return new[] { result };
				}
				return new PeptideModificationState[0];
			}
			if (position == ModificationPosition.AnyCterm || position == ModificationPosition.ProteinCterm)
			{
				if (n == 1 && peptide.CTermModification == UInt16.MaxValue)
				{
					var result = peptide.Clone();
					result.CTermModification = mod.Index;
					return new[] { result };
				}
				return new PeptideModificationState[0];
			}
			var validPositions = new HashSet<int>();
			for (int i = 0; i < sequence.Length; i++)
			{
				if ((position == ModificationPosition.NotNterm || position == ModificationPosition.NotTerm) && i == 0) continue;
				if ((position == ModificationPosition.NotCterm || position == ModificationPosition.NotTerm) && i == sequence.Length - 1) continue;
				for (int j = 0; j < mod.AaCount; j++)
				{
					// A site is valid only if its residue is one the modification allows and no
					// earlier modification occupies it.
					if (sequence[i] == mod.GetAaAt(j) && peptide.GetModificationAt(i) == UInt16.MaxValue)
					{
						validPositions.Add(i);
						break;
					}
				}
			}
			var validPositions1 = validPositions.ToArray();
			var result10 = new List<PeptideModificationState>();
			if (validPositions1.Length < n) return new PeptideModificationState[0];
			bool combsIncomplete = false;
			// The combinations are capped at 10000, and hitting that cap marks the result
			// incomplete.
			var combs = NumUtils.GetCombinations(validPositions1.Length, n, 10000, ref combsIncomplete);
			if (combsIncomplete) incomplete = true;
			foreach (var comb in combs)
			{
				var positions = ArrayUtils.SubArray(validPositions1, comb);
				var peptide1 = peptide.Clone();
				foreach (var position1 in positions)
				{
					peptide1.SetModificationAt(position1, mod.Index);
				}
				result10.Add(peptide1);
			}
			return result10.ToArray();
		}

		public static bool HasNeutralLosses(Modification[] modifications, int[] count)
		{
			for (int i = 0; i < modifications.Length; i++)
			{
				if (count[i] > 0)
				{
					if (modifications[i].HasNeutralLoss())
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Marks each bin holding a peak, and both neighbours, as occupied. f is the bin density
		/// per Da, or per log-mass unit for ppm. For example, 0.5 Da gives f = 2.
		/// </summary>
		public static bool[] CalcBins(out double f, double[] specMasses, double tolerance, bool isPpm)
		{
			if (specMasses.Length == 0)
			{
				f = double.NaN;
				return new bool[0];
			}
			// A zero or negative tolerance would make f infinite.
			if (tolerance <= 0) throw new Exception("Fragment tolerance cannot be 0");
			double specMax = specMasses[specMasses.Length - 1];
			f = CalcF(tolerance, isPpm);
			int n = MassToInd(isPpm, f, specMax);
			n = Math.Max(n, 0);
			var isolated = new bool[n + 2];
			foreach (double value in specMasses)
			{
				int ind = MassToInd(isPpm, f, value);
				// Peaks in bin 0 or below are not marked, which also keeps ind - 1 in range.
				if (ind > 0)
				{
					isolated[ind - 1] = true;
					isolated[ind] = true;
					isolated[ind + 1] = true;
				}
			}
			return isolated;
		}

		internal static double CalcF(double tolerance, bool isPpm)
		{
			// For ppm, bins are equal steps in log mass. At 20 ppm, f is about 50000 bins per unit
			// of ln(m).
			return isPpm
				? 1 / Math.Log(1 / (1 - tolerance * 0.000001))
				: 1 / tolerance;
		}

		internal static int MassToInd(bool isPpm, double f, double m)
		{
			// Log-spaced bins are measured from m0Const (65 Da), so masses below it give negative
			// indices.
			return isPpm
				? (int)(f * Math.Log(m / m0Const))
				: (int)(f * m);
		}

		/// <summary>
		/// Splits the ascending mass list into windows about window Da wide and ranks each peak by
		/// intensity within its window, where 0 is the most intense. The window is closed at the
		/// first peak at or beyond minimum + window, and that peak is included.
		/// </summary>
		public static int[] CalcSpecTopx(double[] masses, float[] intensities, double window)
		{
			if (masses.Length == 0) return new int[0];
			int[] result1 = new int[masses.Length];
			for (int iMass = 0, minInd = -1; ; iMass++)
			{
				if (minInd < 0)
				{
					minInd = iMass;
				}
				if (iMass == masses.Length - 1)
				{
					Calc(minInd, iMass, intensities, result1);
					break;
				}
				if (masses[iMass] >= masses[minInd] + window)
				{
					Calc(minInd, iMass, intensities, result1);
					minInd = -1;
				}
			}
			return result1;
		}

		private static void Calc(int min, int pos, float[] intensities, int[] result)
		{
			var currentIntensities = ArrayUtils.SubArray(intensities, min, pos + 1);
			var order = ArrayUtils.Order(currentIntensities);
			for (int i = 0; i < order.Length; i++)
			{
				// Order sorts ascending, so the last element gets rank 0.
				result[min + order[order.Length - 1 - i]] = i;
			}
		}

		public static double CalcAndromedaScoreAif(double ms2Tol, bool inPpm, int topx, double topxWindow, string[] fixedModifications, string sequence, double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, float[] specCorr, FragmentationType fragType, string[][] labelMods, bool dependentLosses, int ncleave, bool consecutiveCleave, PeptideModificationState trueModifications, int charge, double mass, bool empiricalCorrection)
		{
			var aas = new List<string>();
			foreach (var mod in fixedModifications)
			{
				aas.Add(mod);
			}

			var result = MolUtil.GetConflictingModMasses(aas.ToArray());
			char[] fixedMasseAas = ArrayUtils.GetKeys(result);
			Array.Sort(fixedMasseAas);
			var fixedMasses = new double[fixedMasseAas.Length];
			for (int i = 0; i < fixedMasses.Length; i++)
			{
				fixedMasses[i] = result[fixedMasseAas[i]];
			}

			MolUtil.GetTerminalModifications(fixedModifications, out var fixedNtermMod, out var fixedCtermMod);
			// Label shifts are built only when there are at least two label states.
			// AddLabeledPeaks compares states 0 and 1.
			var modifs = labelMods == null ? new Modification[0][] : new Modification[labelMods.Length][];
			for (int i = 0; i < modifs.Length; i++)
			{
				modifs[i] = new Modification[labelMods[i].Length];
				for (int j = 0; j < modifs[i].Length; j++)
				{
					modifs[i][j] = Tables.Modifications[labelMods[i][j]];
				}
			}
			Dictionary<char, double>[] lmodShifts = null;
			if (modifs.Length > 1)
			{
				lmodShifts = new Dictionary<char, double>[modifs.Length];
				for (int i = 0; i < lmodShifts.Length; i++)
				{
					lmodShifts[i] = new Dictionary<char, double>();
					foreach (var mod in modifs[i])
					{
						for (int j = 0; j < mod.AaCount; j++)
						{
							// Dictionary.Add throws if one state lists the same residue twice.
							lmodShifts[i].Add(mod.GetAaAt(j), mod.DeltaMass);
						}
					}
				}
			}
			// The supplied placement is reduced to per-type counts, and all placements with those
			// counts are rescored.
			var counts = trueModifications.ProjectToCounts();
			var trueModTypes = counts.ModificationTypes;
			var trueArray = new string[trueModTypes.Length];
			var trueArray1 = new int[trueModTypes.Length];
			for (int j = 0; j < trueModTypes.Length; j++)
			{
				trueArray[j] = Tables.ModificationList[trueModTypes[j]].Name;
				trueArray1[j] = counts.GetModificationCount(trueModTypes[j]);
			}
			double score = AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow, sequence,
				Tables.ToModifications(aas.ToArray()),
				Tables.ToModifications(trueArray), trueArray1, specMasses, specIntensities, specWeights, specSilInds, specAacounts, null, specCorr, charge,
				 out bool scoreFinished, out PeptideModificationState best, out int counts1,
				out float delta, out PeakAnnotation[] annotation, out float[] intensities, out float[] massDiffs, out double[] masses, out float[] corr, out Dictionary<ushort, float[]> modProb1, out Dictionary<ushort, float[]> modScoreDiffs, fragType, false, false, false, dependentLosses, lmodShifts, true, mass, ncleave, consecutiveCleave, out int nloss, empiricalCorrection, AndromedaScore.Correction,
				out float intensityCoverage, out float peakCoverage, fixedMasses, fixedMasseAas, fixedNtermMod, fixedCtermMod, out EtdSeriesType type);
			return score;
		}

		public static double CalcAndromedaScore(double ms2Tol, bool inPpm, int topx, double topxWindow,
			string[] fixedModifications, string sequence, double[] specMasses, float[] specIntensities, FragmentationType fragType, bool higherCharges,
			bool includeWater, bool includeAmmonia, bool dependentLosses,
			int ncleave, bool consecutiveCleave, PeptideModificationState labelModifications, PeptideModificationState trueModifications, int charge, double mz, bool empiricalCorrection)
		{
			var aas = new List<string>();
			foreach (var mod in fixedModifications)
			{
				aas.Add(mod);
			}

			// Label modifications are treated as fixed here, not as label states.
			foreach (UInt16 t in labelModifications.ProjectToCounts().ModificationTypes)
			{
				aas.Add(Tables.ModificationList[t].Name);
			}

			var result = MolUtil.GetConflictingModMasses(aas.ToArray());
			char[] fixedMasseAas = ArrayUtils.GetKeys(result);
			Array.Sort(fixedMasseAas);
			var fixedMasses = new double[fixedMasseAas.Length];
			for (int i = 0; i < fixedMasses.Length; i++)
			{
				fixedMasses[i] = result[fixedMasseAas[i]];
			}

			MolUtil.GetTerminalModifications(fixedModifications, out var fixedNtermMod, out var fixedCtermMod);

			var counts = trueModifications.ProjectToCounts();
			ushort[] trueModTypes = counts.ModificationTypes;
			var trueArray = new string[trueModTypes.Length];
			var trueArray1 = new int[trueModTypes.Length];
			for (int j = 0; j < trueModTypes.Length; j++)
			{
				trueArray[j] = Tables.ModificationList[trueModTypes[j]].Name;
				trueArray1[j] = counts.GetModificationCount(trueModTypes[j]);
			}
			double score = AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow, sequence,
				Tables.ToModifications(aas.ToArray()), Tables.ToModifications(trueArray), trueArray1,
				specMasses, specIntensities, null, null, null, null, null, charge, out bool scoreFinished, out PeptideModificationState best,
				out int counts1, out float delta, out PeakAnnotation[] annotation, out float[] intensities, out float[] massDiffs, out double[] masses, out float[] corr, out Dictionary<ushort, float[]> modProb1, out Dictionary<ushort, float[]> modScoreDiffs, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, null, false, (mz - Molecule.massProton) * charge, ncleave, consecutiveCleave,  out int nloss, empiricalCorrection, AndromedaScore.Correction,
				out float intensityCoverage, out float peakCoverage, fixedMasses, fixedMasseAas, fixedNtermMod, fixedCtermMod, out EtdSeriesType type);
			return score;
		}
	}
}
