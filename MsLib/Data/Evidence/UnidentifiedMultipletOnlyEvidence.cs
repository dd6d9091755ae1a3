/*
 * Extends the unidentified multiplet record with only a match time. Write emits tag 8 first,
 * because AbstractEvidence.Read consumes the tag to choose this class, and then the base fields
 * followed by MatchTime. The reading constructor reads MatchTime after base(reader), matching that
 * order exactly.
 */
using System.IO;

namespace MsLib.Data.Evidence
{
    /// <summary>
    /// A multiplet without identification, transferred at MatchTime, without MS/MS data. Its type tag is 8.
    /// </summary>
    public class UnidentifiedMultipletOnlyEvidence : UnidentifiedMultipletEvidence
    {
        public double MatchTime { get; private set; }

        public UnidentifiedMultipletOnlyEvidence(BinaryReader reader) : base(reader)
        {
            // Read last because Write appends it after base.Write.
            MatchTime = reader.ReadDouble();
        }

        public UnidentifiedMultipletOnlyEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, double matchTime, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
            MatchTime = matchTime;
        }

        public override void Write(BinaryWriter writer)
        {
            writer.Write(8);
            base.Write(writer);
            writer.Write(MatchTime);
        }

        public override string Type
        {
            get { return "MULTI-UNIDENTIFIED"; }
        }
    }
}
