/*
 * Adds the match time and reporter-ion data to the unidentified multiplet record. Write emits tag
 * 7, the base fields, MatchTime, ReporterPif and ReporterFraction, and then the two reporter
 * arrays only when ReporterPif is positive. The reading constructor mirrors this after
 * base(reader). The ReporterPif test must stay the same on both sides, or every later record in
 * the stream is read out of step.
 */
using System.IO;

namespace MsLib.Data.Evidence
{
    /// <summary>
    /// A multiplet without identification, transferred at MatchTime, with reporter-ion values (written only when ReporterPif is positive). Its type tag is 7.
    /// </summary>
    public class UnidentifiedMultipletMsmsEvidence : UnidentifiedMultipletEvidence, IMsmsEvidence
    {
        public float[] ReporterIntensities { get; set; }
        public float[] ReporterIntensitiesNoCorrection { get; set; }
        public float ReporterPif { get; set; }
        public float ReporterFraction { get; set; }
        public double MatchTime { get; private set; }

        public UnidentifiedMultipletMsmsEvidence(BinaryReader reader) : base(reader)
        {
            MatchTime = reader.ReadDouble();
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // When ReporterPif is zero, negative or NaN, no arrays are read and both reporter
            // arrays stay null.
            if (ReporterPif > 0)
            {
                ReporterIntensities = BaseLib.Util.FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            }
        }

        /// <summary>
        /// This constructor leaves ReporterPif at 0, so Write skips the reporter arrays until
        /// ReporterPif is set above zero.
        /// </summary>
        public UnidentifiedMultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, double matchTime, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
            MatchTime = matchTime;
        }

        public override void Write(BinaryWriter writer)
        {
            // The tag goes first because AbstractEvidence.Read reads it before it chooses the
            // constructor.
            writer.Write(7);
            base.Write(writer);
            writer.Write(MatchTime);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            if (ReporterPif > 0)
            {
                BaseLib.Util.FileUtils.Write(ReporterIntensities, writer);
                BaseLib.Util.FileUtils.Write(ReporterIntensitiesNoCorrection, writer);
            }
        }

        public override string Type
        {
            get { return "MULTI-MSMS-UNIDENTIFIED"; }
        }
    }
}
