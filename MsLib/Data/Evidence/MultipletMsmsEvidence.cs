/*
 * Multiplet evidence that adds a reporter PIF, a reporter fraction and two reporter intensity
 * arrays to the multiplet base. The data constructor sets only base values, so the reporter
 * properties are assigned afterwards through their setters. Reading and writing both handle the
 * PIF and fraction, then the arrays only when the PIF is above zero.
 */
using System.IO;

namespace MsLib.Data.Evidence
{
    public class MultipletMsmsEvidence : MultipletEvidence, IMsmsEvidence
    {
        public float[] ReporterIntensities { get; set; }
        public float[] ReporterIntensitiesNoCorrection { get; set; }
        public float ReporterPif { get; set; }
        public float ReporterFraction { get; set; }

        public MultipletMsmsEvidence(BinaryReader reader) : base(reader)
        {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // A PIF of zero, below zero or NaN means no arrays are in the stream, and both
            // reporter arrays remain null.
            if (ReporterPif > 0)
            {
                ReporterIntensities = BaseLib.Util.FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            }
        }

        public MultipletMsmsEvidence(int silacId, int rawFileIndex, int charge, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(silacId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
        }

        public override void Write(BinaryWriter writer)
        {
            // Tag 0 identifies this layout; the reading constructor begins after it.
            writer.Write(0);
            base.Write(writer);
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
            get { return "MULTI-MSMS"; }
        }
    }
}
