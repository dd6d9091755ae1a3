/*
 * Extends IsotopeEvidence with four reporter values: a PIF, a fraction and two float arrays. The
 * reading constructor and Write both handle the PIF and fraction first. They include the arrays
 * only when the PIF is above zero, so the two methods must keep the same condition and the same
 * order.
 */
using System.IO;

namespace MsLib.Data.Evidence
{
    public class IsotopeMsmsEvidence : IsotopeEvidence, IMsmsEvidence
    {
        public float[] ReporterIntensities { get; set; }
        public float[] ReporterIntensitiesNoCorrection { get; set; }
        public float ReporterPif { get; set; }
        public float ReporterFraction { get; set; }

        public IsotopeMsmsEvidence(BinaryReader reader)
            : base(reader)
        {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // When the PIF is zero, negative or NaN, the arrays are not in the stream and both
            // reporter arrays stay null.
            if (ReporterPif > 0)
            {
                ReporterIntensities = BaseLib.Util.FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            }
        }

        public IsotopeMsmsEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, int charge, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities)
            : base(isotopeId, fileIndex, intensity, intensityCorrection, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, charge, ratios, shifts, normalizedRatios, intensities)
        {

        }

        public override string Type
        {
            get { return "ISO-MSMS"; }
        }

        public override void Write(BinaryWriter writer)
        {
            // Tag 3 precedes the base fields; the reading constructor does not consume it.
            writer.Write(3);
            base.Write(writer);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            if (ReporterPif > 0)
            {
                BaseLib.Util.FileUtils.Write(ReporterIntensities, writer);
                BaseLib.Util.FileUtils.Write(ReporterIntensitiesNoCorrection, writer);
            }
        }
    }
}
