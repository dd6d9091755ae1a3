/*
 * Computes protein-level quantities from peptide evidence: per-channel reporter intensity sums, a
 * ratio between two label channels, summed intensities and a per-peptide intensity passed through
 * a linear calibration. GetRatio keeps only evidence with positive finite ratios and takes natural
 * logs. It then hands them to EstimateLogRatio, which uses the median or, when log ratio rises
 * significantly with log intensity, a linear or plateau fit from FitLinear and FitPlateau. The
 * class holds no state beyond two constants, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;
using BaseLib.Num.Test;
using BaseLib.Util;
using MsLib.Data.Evidence;

namespace MsLib.Data.Protein {
    public static class ProteinRatiosAndSignificance {

        /// <summary>
        /// Once this many valid multiplet evidences exist, GetRatio drops all isotope evidence and
        /// turns off the advanced estimate.
        /// </summary>
        private const int requantifyThreshold = 3;
        /// <summary>
        /// Rank-correlation p-values at or above this make EstimateLogRatio fall back to the
        /// median.
        /// </summary>
        private const double pvalThres = 0.05;

        // =========== Ratios ===========

        public static void GetReporterIntensities(
            double reporterPif, int mult, IMsmsEvidence[] msmsEvidence,
            out double[] intens, out double[] intensNotCorrected, out int[] counts
        ) {
            // Sums, per channel, the nonzero reporter intensities of evidence whose ReporterPif is
            // at least reporterPif; evidence with null arrays adds nothing. Example: channel 0
            // values 5, 0 and 3 give intens 8 and count 2. The arrays are read at indexes 0 to
            // mult-1, so they must be at least mult long.
            List<double>[] intensList = new List<double>[mult];
            List<double>[] intensListNotCorrected = new List<double>[mult];

            for (int i = 0; i < mult; i++) {
                intensList[i] = new List<double>();
            }
            for (int i = 0; i < mult; i++) {
                intensListNotCorrected[i] = new List<double>();
            }

            foreach (IMsmsEvidence e in msmsEvidence) {
                if (e.ReporterPif >= reporterPif) {
                    if (e.ReporterIntensities != null) {
                        for (int i = 0; i < mult; i++) {
                            if (e.ReporterIntensities[i] == 0) {
                                continue;
                            }

                            intensList[i].Add(e.ReporterIntensities[i]);
                        }
                    }
                }
            }

            // A separate pass over the uncorrected arrays, so a channel can have uncorrected
            // values while its corrected list is empty; counts reflect only the corrected values.
            foreach (IMsmsEvidence e in msmsEvidence) {
                if (e.ReporterPif >= reporterPif) {
                    if (e.ReporterIntensitiesNoCorrection != null) {
                        for (int i = 0; i < mult; i++) {
                            if (e.ReporterIntensitiesNoCorrection[i] == 0) {
                                continue;
                            }

                            intensListNotCorrected[i].Add(e.ReporterIntensitiesNoCorrection[i]);
                        }
                    }
                }
            }

            intens = new double[mult];
            intensNotCorrected = new double[mult];
            counts = new int[mult];
            for (int i = 0; i < mult; i++) {
                counts[i] = intensList[i].Count;
                // A channel with no nonzero values reports zero intensity rather than NaN.
                if (counts[i] >= 1) {
                    intens[i] = ArrayUtils.Sum(intensList[i]);
                } else {
                    intens[i] = 0;
                }

                if (intensListNotCorrected[i].Count >= 1) {
                    intensNotCorrected[i] = ArrayUtils.Sum(intensListNotCorrected[i]);
                } else {
                    intensNotCorrected[i] = 0;
                }
            }
        }

        public static void GetRatio(
            int ind1, int ind2, MultipletEvidence[] multiEvidence,
            IsotopeMsmsEvidence[] isoEvidence, int minRatioCount, out double ratio, out double normalizedRatio,
            out int count, out int isoCount, out double dev, bool advancedRatio
        ) {
            // Discards which estimation method was chosen.
            RatioEstimation reNotUsed;
            GetRatio(
                ind1, ind2, multiEvidence, isoEvidence, minRatioCount, out ratio, out normalizedRatio,
                out count, out isoCount, out dev, advancedRatio, out reNotUsed
            );
        }

        public static void GetRatio(
            int ind1, int ind2, MultipletEvidence[] multiEvidence,
            IsotopeMsmsEvidence[] isoEvidence, int minRatioCount, out double ratio, out double normalizedRatio,
            out int count, out int isoCount, out double dev, bool advancedRatio, out RatioEstimation ratioEstimation
        ) {
            // Stays Normal unless EstimateLogRatio picks a fit; both estimate calls below may
            // overwrite it, so the normalized-ratio call decides the final value.
            ratioEstimation = RatioEstimation.Normal;

            // Filtering to positive finite ratios keeps the ratio logs below finite.
            multiEvidence = FilterValid(multiEvidence, ind1, ind2);
            isoEvidence = FilterValid(isoEvidence, ind1, ind2);
            // Example: three valid multiplet evidences are enough, so isotope evidence is ignored
            // and only the median is used.
            if (multiEvidence.Length >= requantifyThreshold) {
                isoEvidence = new IsotopeMsmsEvidence[0];
                advancedRatio = false;
            }

            double[] lr = new double[multiEvidence.Length];
            double[] lrNorm = new double[multiEvidence.Length];
            double[] lIntens = new double[multiEvidence.Length];
            for (int i = 0; i < lr.Length; i++) {
                MultipletEvidence me = multiEvidence[i];
                lr[i] = Math.Log(me.GetRatio(ind1, ind2));
                lrNorm[i] = Math.Log(me.GetNormalizedRatio(ind1, ind2));
                lIntens[i] = Math.Log(me.GetIntensitySum());
            }

            double[] lrIso = new double[isoEvidence.Length];
            double[] lrIsoNorm = new double[isoEvidence.Length];
            double[] lIntensIso = new double[isoEvidence.Length];

            for (int i = 0; i < lrIso.Length; i++) {
                IsotopeMsmsEvidence me = isoEvidence[i];
                lrIso[i] = Math.Log(me.GetRatio(ind1, ind2));
                lrIsoNorm[i] = Math.Log(me.GetNormalizedRatio(ind1, ind2));
                lIntensIso[i] = Math.Log(me.Intensity);
            }

            double[] allLr = ArrayUtils.Concat(lr, lrIso);
            double[] allLrNorm = ArrayUtils.Concat(lrNorm, lrIsoNorm);
            double[] allLIntens = ArrayUtils.Concat(lIntens, lIntensIso);

            // count includes isotope evidence; isoCount is the isotope part alone.
            count = allLr.Length;
            isoCount = lrIso.Length;

            // Too few ratios give NaN for ratio, normalized ratio and deviation alike.
            if (count < minRatioCount) {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                dev = double.NaN;
            } else {
                ratio = Math.Exp(EstimateLogRatio(allLr, allLIntens, advancedRatio, ref ratioEstimation));
                normalizedRatio = Math.Exp(EstimateLogRatio(allLrNorm, allLIntens, advancedRatio, ref ratioEstimation));
                // Standard deviation of the natural-log normalized ratios, times 100; with a
                // single ratio there is no spread, so NaN.
                dev = count > 1 ? 100 * Math.Sqrt(ArrayUtils.Variance(allLrNorm)) : double.NaN; //uncertainty in percent, normal variation
            }
        }

        /// <summary>
        /// Returns the median log ratio unless advancedRatio is set and ranks of log ratio and log
        /// intensity correlate positively with p below pvalThres. In that case it fits a line and a
        /// plateau of log ratio against log intensity and returns the better fit's value at the
        /// high-intensity end.
        /// </summary>
        private static double EstimateLogRatio(double[] lr, double[] lIntens, bool advancedRatio, ref RatioEstimation ratioEstimation) {
            if (!advancedRatio) {
                return ArrayUtils.Median(lr);
            }

            // Calc correlation
            double[] lrRank = ArrayUtils.Rank(lr);
            double[] lIntensRank = ArrayUtils.Rank(lIntens);
            double rho = ArrayUtils.Correlation(lrRank, lIntensRank);
            double t, pt, df;
            // A Pearson test on ranks, making rho a Spearman correlation; pt is its p-value.
            PearsonCorrelationTest.Test(rho, lrRank.Length, out t, out pt, out df);
            if (rho <= 0 || pt >= pvalThres) {
                // no correlation
                return ArrayUtils.Median(lr);
            }

            // x is log intensity, y log ratio, and every point gets weight 1.
            double[] x = lIntens;
            double[] y = lr;
            double[] sig = new double[x.Length];
            for (int i = 0; i < x.Length; i++) {
                sig[i] = 1;
            }

            // Fit LS
            double minIntens = ArrayUtils.Min(lIntens);
            double maxIntens = ArrayUtils.Max(lIntens);
            double[] coefLs;
            // The line starts from slope 1, intercept 0; the plateau starts from the fitted line
            // with its breakpoint mid-range.
            double sumLs = FitLinear(x, y, sig, 0.00005, out coefLs);
            double[] coefPla;
            double sumPla = FitPlateau(x, y, sig, minIntens, maxIntens, 0.00005, coefLs, out coefPla);
            // Normalises each residual sum by its point count minus a fixed offset, and the
            // plateau offset is one larger because it has a third parameter. With 3 points the
            // plateau divisor is zero, giving infinity (or NaN for a zero sum), and with fewer it
            // is negative.
            sumLs /= x.Length - 2;
            sumPla /= x.Length - 3;

            // Evaluate fit
            if (double.IsNaN(sumPla) || sumLs <= sumPla) {
                // linear is better
                ratioEstimation = RatioEstimation.Linear;
                // A reverse fit of intensity on ratio is made so the result averages two
                // regression directions.
                double[] coefReverse;
                FitLinear(y, x, sig, 0.00005, out coefReverse);
                // x1 is the forward line at maxIntens; x2 solves the reverse line x = c0*y + c1
                // for y at maxIntens. Example: forward slope 0.5, intercept -1, max 10 gives 4;
                // reverse c0 1.6, c1 4 gives 3.75; the result is 3.875.
                double x1 = maxIntens * coefLs[0] + coefLs[1];
                double x2 = (maxIntens / coefReverse[0]) - (coefReverse[1] / coefReverse[0]);
                return 0.5 * (x1 + x2);
            }
            if (!double.IsNaN(sumPla)) {
                // plateau is better
                ratioEstimation = RatioEstimation.Plateau;
                // Slope times breakpoint plus intercept is the level the plateau holds from the
                // breakpoint upward.
                return coefPla[0] * coefPla[2] + coefPla[1];
            }

            return double.NaN;
        }

        /// <summary>
        /// Returns the residual value from FitNonlin, with a1 filled with slope and intercept; any
        /// exception from the fit becomes NaN, which the caller treats as a failed fit.
        /// </summary>
        private static double FitLinear(double[] x, double[] y, double[] sig, double epsilon, out double[] a1) {
            Func<double, double[], double> func = (x1, aa) => aa[0] * x1 + aa[1];
            a1 = new double[] { 1, 0 };
            double res;
            try {
                NumUtils.FitNonlin(x, y, sig, a1, null, null, out res, func, epsilon, 1);
            } catch (Exception) {
                res = double.NaN;
            }
            return res;
        }

        private static double FitPlateau(double[] x, double[] y, double[] sig, double minIntens, double maxIntens, double epsilon, IList<double> a1, out double[] a2) {
            // Linear below the breakpoint aa[2] and flat at its value from there on.
            Func<double, double[], double> func = (x1, aa) => x1 >= aa[2] ? aa[0] * aa[2] + aa[1] : aa[0] * x1 + aa[1];
            a2 = new double[] { a1[0], a1[1], (minIntens + maxIntens) / 2 };
            // Only the breakpoint is bounded, to the observed log-intensity range.
            double[] lb = new double[] { double.MinValue, double.MinValue, minIntens };
            double[] ub = new double[] { double.MaxValue, double.MaxValue, maxIntens };
            double res;
            try {
                NumUtils.FitNonlin(x, y, sig, a2, lb, ub, out res, func, epsilon, 1);
            } catch (Exception) {
                res = double.NaN;
            }
            return res;
        }

        /// <summary>
        /// Keeps evidence whose ratio is positive, finite and not NaN; order is preserved.
        /// </summary>
        private static IsotopeMsmsEvidence[] FilterValid(IEnumerable<IsotopeMsmsEvidence> multiEvidence, int ind1, int ind2) {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            foreach (IsotopeMsmsEvidence me in multiEvidence) {
                double ratio = me.GetRatio(ind1, ind2);
                if (ratio > 0 && !double.IsInfinity(ratio) && !double.IsNaN(ratio)) {
                    l.Add(me);
                }
            }
            return l.ToArray();
        }

        private static MultipletEvidence[] FilterValid(IEnumerable<MultipletEvidence> multiEvidence, int ind1, int ind2) {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            foreach (MultipletEvidence me in multiEvidence) {
                double ratio = me.GetRatio(ind1, ind2);
                if (ratio > 0 && !double.IsInfinity(ratio) && !double.IsNaN(ratio)) {
                    l.Add(me);
                }
            }
            return l.ToArray();
        }

        // =========== Intensity ===========

        public static double GetIntensity(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences, int which) {
            // Adds each multiplet's intensity for channel which. Requantified isotope evidence
            // adds its own channel intensity; other isotope evidence adds its whole intensity only
            // when its best hit's first multiplet index is which. The foreach casts each element,
            // so an element of another evidence type throws InvalidCastException.
            double intens = 0;
            foreach (MultipletEvidence me in multiEvidences) {
                intens += me.GetIntensity(which);
            }
            foreach (IsotopeMsmsEvidence itoe in isoEvidences) {
                if (itoe.IsRequantified) {
                    intens += itoe.GetIntensity(which);
                } else {
                    if (itoe.GetBestPepMsmsHit().MultipletIndexArray[0] == which) {
                        intens += itoe.Intensity;
                    }
                }
            }
            return intens;
        }

        public static double GetIntensity(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences) {
            double intens = 0;
            foreach (MultipletEvidence me in multiEvidences) {
                intens += me.GetIntensitySum();
            }
            foreach (IsotopeMsmsEvidence itoe in isoEvidences) {
                double sum = itoe.GetIntensitySum();
                // A requantified evidence with a zero channel sum falls back to its plain
                // Intensity, as does any non-requantified one.
                if (sum > 0 && itoe.IsRequantified) {
                    intens += sum;
                } else {
                    intens += itoe.Intensity;
                }
            }
            return intens;
        }

        public static double GetIbaq(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences, int which, int pepCount,
            double a, double b, bool logFit, bool enhanced) {
            // With no peptides there is nothing to divide by, so NaN.
            if (pepCount <= 0) {
                return double.NaN;
            }
            double intens = 0;
            foreach (MultipletEvidence me in multiEvidences) {
                double v = me.GetIntensity(which);
                // When enhanced, each evidence's intensity is scaled by its IntensityCorrection
                // before summing.
                if (enhanced) {
                    v *= me.IntensityCorrection;
                }
                intens += v;
            }
            foreach (IsotopeMsmsEvidence itoe in isoEvidences) {
                double v = 0;
                if (itoe.IsRequantified) {
                    v = itoe.GetIntensity(which);
                } else {
                    if (itoe.GetBestPepMsmsHit().MultipletIndexArray[0] == which) {
                        v = itoe.Intensity;
                    }
                }
                if (enhanced) {
                    v *= itoe.IntensityCorrection;
                }
                intens += v;
            }
            // Collects channel intensities like GetIntensity(which), then averages them over
            // pepCount.
            intens = intens / pepCount;

            // Non-positive averages skip calibration and are returned unchanged, which also avoids
            // the log of zero.
            if (intens > 0) {
                if (logFit) {
                    intens = Math.Log(intens);
                }
                // With logFit this computes exp(a*ln(x)+b), that is e^b times x to the power a.
                // Example: average 50 with a = 2, b = 0 gives 2500, while without logFit the
                // result would be 100.
                intens = a * intens + b;
                if (logFit) {
                    intens = Math.Exp(intens);
                }
            }

            return intens;
        }
    }
}
