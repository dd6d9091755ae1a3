/*
 * Decides whether a candidate passes by looking up two correlation thresholds, in tables binned by
 * an intensity score and by a length score, and by capping a ratio value. It also builds an
 * RtPredictData object from map, count, qcc and rtTol, which other classes in the assembly can
 * reach.
 */
using System;
using System.Collections.Generic;
using Utils.Num.OldRegression;

namespace ObdaLio.Aif
{
    public class AifThresholds
    {
        private readonly double intensMin, intensStep;
        private readonly float[] intensThresholds;
        private readonly double lenMin, lenStep;
        private readonly float[] lenThresholds;
        private readonly double lratioThreshold;
        internal readonly RtPredictData rtPredictData;

        public AifThresholds(double intensMin, double intensStep, float[] intensThresholds, double lenMin, double lenStep, float[] lenThresholds,
            double lratioThreshold, AbstractRegressionModel qcc, double rtTol, Dictionary<char, Dictionary<ushort, int>> map, int count)
        {
            this.intensMin = intensMin;
            this.intensStep = intensStep;
            this.intensThresholds = intensThresholds;
            this.lenMin = lenMin;
            this.lenStep = lenStep;
            this.lenThresholds = lenThresholds;
            this.lratioThreshold = lratioThreshold;
            rtPredictData = new RtPredictData(map, count, qcc, rtTol);
        }

        /// <summary>
        /// corr must reach both binned thresholds, where equal passes, and lratio must not exceed
        /// lratioThreshold.
        /// </summary>
        internal bool IsValid(float intensScore, float lenScore, float corr, float lratio)
        {
            if (corr < GetIntensityThreshold(intensScore))
            {
                return false;
            }
            if (corr < GetLenThreshold(lenScore))
            {
                return false;
            }
            return lratio <= lratioThreshold; 
        }

        private float GetLenThreshold(float lenScore)
        {
            // The bin index is floor((score - min)/step) clamped to the table: with lenMin 0 and
            // lenStep 0.5, a score of 1.2 gives floor(2.4) = 2, a negative score uses bin 0, and
            // any score past the end uses the last bin.
            int ind = (int) Math.Floor((lenScore - lenMin)/lenStep);
            ind = Math.Max(ind, 0);
            ind = Math.Min(ind, lenThresholds.Length - 1);
            return lenThresholds[ind];
        }

        private float GetIntensityThreshold(float intensScore)
        {
            int ind = (int) Math.Floor((intensScore - intensMin)/intensStep);
            ind = Math.Max(ind, 0);
            ind = Math.Min(ind, intensThresholds.Length - 1);
            return intensThresholds[ind];
        }
    }
}
