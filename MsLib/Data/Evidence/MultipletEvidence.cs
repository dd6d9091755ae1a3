/*
 * Abstract base for multiplet evidence that holds quantification arrays (ratios, shifts,
 * normalized ratios, intensities) along with mass and peak values on top of the common evidence
 * fields. Values come either from the full constructor or from a reader. Write emits them, after
 * the AbstractEvidence fields, in exactly the order the reading constructor consumes them. The
 * pairwise accessors turn an index pair into one position with ArrayUtils.TriangleToLinearIndex
 * and read the flat arrays, returning NaN or 0 when that position lies past the stored data.
 */
using System;
using System.IO;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public abstract class MultipletEvidence : AbstractEvidence
    {
        private readonly float[] ratios;
        private readonly int[] shifts;
        private readonly float[] normalizedRatios;
        private readonly float[] intensities;
        private readonly float intensityCorrection;
        public double CalibratedMass { get; private set; }
        public double UncalibratedMass { get; private set; }
        public int MultipletId { get; set; }
        public float Resolution { get; private set; }
        public double[] HighestPeakMzs { get; set; }

        /// <summary>
        /// Stored as a float but exposed widened to double.
        /// </summary>
        public double IntensityCorrection
        {
            get { return intensityCorrection; }
        }

        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }

        /// <summary>
        /// The base call reorders arguments: AbstractEvidence takes file index, the three retention
        /// times, calibrated time, then charge.
        /// </summary>
        protected MultipletEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans) : base(rawFileIndex, retentionTime, retentionTimeMin, retentionTimeMax, calibRt, charge)
        {
            MultipletId = multipletId;
            this.ratios = ratios;
            this.shifts = shifts;
            this.normalizedRatios = normalizedRatios;
            this.intensities = intensities;
            this.intensityCorrection = intensityCorrection;
            CalibratedMass = calibratedMass;
            UncalibratedMass = uncalibratedMass;
            Resolution = resolution;
            HighestPeakMzs = highestPeakMzs;
            Npoints = npoints;
            Niso = niso;
            Nscans = nscans;
        }

        /// <summary>
        /// Fields are read in the same sequence Write uses; adding a field means changing both
        /// methods together.
        /// </summary>
        protected MultipletEvidence(BinaryReader reader) : base(reader)
        {
            MultipletId = reader.ReadInt32();
            ratios = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            shifts = BaseLib.Util.FileUtils.ReadInt32Array(reader);
            normalizedRatios = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            intensities = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            intensityCorrection = reader.ReadSingle();
            CalibratedMass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            Resolution = reader.ReadSingle();
            HighestPeakMzs = BaseLib.Util.FileUtils.ReadDoubleArray(reader);
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
        }

        /// <summary>
        /// Positions at or past the end yield NaN, so a pair without a stored ratio reads as
        /// missing instead of throwing.
        /// </summary>
        private float GetRatio(int ind)
        {
            return ind >= ratios.Length ? (float)Double.NaN : ratios[ind];
        }

        private float GetNormalizedRatio(int ind)
        {
            return ind >= normalizedRatios.Length ? (float)Double.NaN : normalizedRatios[ind];
        }

        /// <summary>
        /// An out-of-range position gives a shift of 0, unlike ratios and intensities, which give
        /// NaN.
        /// </summary>
        private int GetShift(int ind)
        {
            return ind >= shifts.Length ? 0 : shifts[ind];
        }

        /// <summary>
        /// Both indices are folded into one position in the ratios array. For example, if that
        /// position is 5 and only 3 ratios are stored, the result is NaN.
        /// </summary>
        public float GetRatio(int ind1, int ind2)
        {
            return GetRatio(BaseLib.Util.ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public int GetShift(int ind1, int ind2)
        {
            return GetShift(BaseLib.Util.ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public float GetNormalizedRatio(int ind1, int ind2)
        {
            return GetNormalizedRatio(BaseLib.Util.ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        /// <summary>
        /// Sums all channel intensities and narrows the result to float.
        /// </summary>
        public float GetIntensitySum()
        {
            return (float)BaseLib.Util.ArrayUtils.Sum(intensities);
        }

        /// <summary>
        /// Same out-of-range rule as ratios: a channel index at or beyond the array length gives
        /// NaN.
        /// </summary>
        public float GetIntensity(int which)
        {
            return which >= intensities.Length ? (float)Double.NaN : intensities[which];
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(MultipletId);
            BaseLib.Util.FileUtils.Write(ratios, writer);
            BaseLib.Util.FileUtils.Write(shifts, writer);
            BaseLib.Util.FileUtils.Write(normalizedRatios, writer);
            BaseLib.Util.FileUtils.Write(intensities, writer);
            writer.Write(intensityCorrection);
            writer.Write(CalibratedMass);
            writer.Write(UncalibratedMass);
            writer.Write(Resolution);
            BaseLib.Util.FileUtils.Write(HighestPeakMzs, writer);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
        }
    }
}
