/*
 * Collects fragment statistics paired with correlation values, one sample at a time, and turns
 * them into score thresholds for a chosen false discovery rate. Add fills four parallel lists.
 * CalculateThresholds pools those lists into a correlation cutoff curve for intensity scores,
 * another for log fragment lengths, and a quantile cutoff on log intensity ratios. AddRtPrediction
 * trains a retention time model, and its tolerance, map and count are passed on with those
 * thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Param;
using BaseLib.Util;
using Utils.Num.OldRegression;

namespace ObdaLio.Aif {
    internal class AifInfo {
        /// <summary>
        /// Entry k of each of these four lists comes from the same Add call, so pooled values and
        /// correlations line up only while their arrays have matching lengths.
        /// </summary>
        private readonly List<float[]> intensityScores = new List<float[]>();
        private readonly List<float[]> logFragmentLengths = new List<float[]>();
        private readonly List<float[]> logRatios = new List<float[]>();
        private readonly List<float[]> corrs = new List<float[]>();
        private AbstractRegressionModel qcc;
        private double rtTol;
        private Dictionary<char, Dictionary<ushort, int>> map;
        private int count;

        internal void Add(float[] intensities, float[] corr, int[] fragLengths, float intensity) {
            var intScores = new float[intensities.Length];
            var logratios = new float[intensities.Length];
            var lengths = new float[intensities.Length];
            for (var i = 0; i < intScores.Length; i++) {
                intScores[i] = IterativeAif.IntensityScore(intensities[i], intensity);
                // Log base 2 of fragment over reference intensity, so 8 over 2 gives 2; fragment
                // lengths are transformed the same way, so length 4 becomes 2.
                logratios[i] = (float) Math.Log(intensities[i]/intensity, 2);
                lengths[i] = (float) Math.Log(fragLengths[i], 2);
            }
            intensityScores.Add(intScores);
            logRatios.Add(logratios);
            logFragmentLengths.Add(lengths);
            corrs.Add(corr);
        }

        internal AifThresholds CalculateThresholds(double fdr) {
            double xmin;
            double xStep;
            var intThreshold = CalculateThreshold(fdr, out xmin, out xStep, intensityScores);
            double fragmentXmin;
            double fragXstep;
            var flThreshold = CalculateThreshold(fdr, out fragmentXmin, out fragXstep, logFragmentLengths);

            var lratioThreshold = CalculateLratioThreshold(fdr);
            // If AddRtPrediction has not run before this, the model and map pass as null and the
            // tolerance and count as zero.
            return new AifThresholds(xmin, xStep, intThreshold, fragmentXmin, fragXstep, flThreshold, lratioThreshold, qcc, rtTol, map, count);
        }

        internal double CalculateLratioThreshold(double fdr) {
            var list = new List<float>();
            foreach (var array in logRatios) {
                list.AddRange(array);
            }
            // The cutoff is the (1 - fdr) quantile of all pooled log ratios, so fdr 0.01 takes the
            // 0.99 quantile.
            return ArrayUtils.Quantile(list, (float)(1 - fdr));
        }

        internal float[] CalculateThreshold(double fdr, out double xmin, out double xStep, List<float[]> x) {
            const int xDim = 600;
            const int yDim = 600;
            var allSx = new List<float>();
            var allSy = new List<float>();
            // Each x[i] must be as long as corrs[i], so that the pooled lists stay paired value by
            // value.
            for (var i = 0; i < x.Count; i++) {
                allSx.AddRange(x[i]);
                allSy.AddRange(corrs[i]);
            }
            double xmax;
            double ymin;
            double ymax;
            DensityEstimation.CalcRanges(allSx, allSy, out xmin, out xmax, out ymin, out ymax);
            xStep = (xmax - xmin)/xDim;
            var yStep = (ymax - ymin)/yDim;
            var values = DensityEstimation.GetValuesOnGrid(allSx, xmin, xStep, xDim, allSy, ymin, yStep, yDim);

            // For each first-index bin, the second-index densities are normalized to sum to 1. The
            // threshold is the centre of the first bin whose running mass exceeds fdr, or the last
            // bin if none does. For example, fdr 0.05 with masses 0.02 and 0.04 stops at bin 1,
            // giving ymin plus 1.5 steps.
            var thresholds = new float[values.GetLength(0)];
            for (var i = 0; i < values.GetLength(0); i++) {
                double sum = 0;
                for (var j = 0; j < values.GetLength(1); j++) {
                    sum += values[i, j];
                }
                for (var j = 0; j < values.GetLength(1); j++) {
                    values[i, j] = (float)(values[i, j] / sum);
                }
                var index = values.GetLength(1) - 1;
                sum = 0;
                for (var j = 0; j < values.GetLength(1); j++) {
                    sum += values[i, j];
                    if (sum > fdr) {
                        index = j;
                        break;
                    }
                }
                thresholds[i] = (float) (ymin + yStep*(index + 0.5));
            }
            MakeMonotone(thresholds);
            return thresholds;
        }

        /// <summary>
        /// Walks from the end and caps each value at the smallest value to its right, making the
        /// curve non-decreasing; [3, 1, 2] becomes [1, 1, 2].
        /// </summary>
        private static void MakeMonotone(IList<float> thresholds) {
            var prev = float.MaxValue;
            for (var i = thresholds.Count - 1; i >= 0; i--) {
                if (thresholds[i] > prev) {
                    thresholds[i] = prev;
                }
                prev = Math.Min(thresholds[i], prev);
            }
        }

        public void AddRtPrediction(RtPredictDataCollector dc) {
            var xTrain = dc.GetXData();
            var yTrain = dc.GetYData();

            // Uses the quadratic model only when there are at least twice as many rows as the
            // squared column count, so 3 columns need 18 rows.
            if (xTrain.GetLength(0) >= 2*xTrain.GetLength(1)*xTrain.GetLength(1)) {
                qcc = new QuadraticCanonicalCorrelation(1);
            } else {
                qcc = new CanonicalCorrelation(1);
            }
            qcc.Train(xTrain, yTrain);
            var predict = qcc.Test(xTrain);
            // These are residuals on the training data itself; the tolerance is twice their
            // interquartile range, so quartiles -1 and 1 give 4.
            for (var i = 0; i < predict.Length; i++) {
                predict[i] = yTrain[i] - predict[i];
            }
            var quantiles = ArrayUtils.Quantiles(predict, new[] {0.25, 0.75});
            rtTol = 2*(quantiles[1] - quantiles[0]);
            map = dc.map;
            count = dc.count;
        }
    }
}
