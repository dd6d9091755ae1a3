/*
 * Evidence with no multiplet data that extends the common evidence fields with a reporter PIF, a
 * fraction and reporter arrays. Write emits tag 5, the base fields, then the reporter values, with
 * the arrays present only when the PIF is above zero. The reading constructor follows the same
 * order after the tag.
 */
using System.IO;

namespace MsLib.Data.Evidence
{
    public class PeakMsmsEvidence : AbstractEvidence, IMsmsEvidence
    {
        public float[] ReporterIntensities { get; set; }
        public float[] ReporterIntensitiesNoCorrection { get; set; }
        public float ReporterPif { get; set; }
        public float ReporterFraction { get; set; }

        public PeakMsmsEvidence(BinaryReader reader) : base(reader)
        {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            if (ReporterPif > 0)
            {
                ReporterIntensities = BaseLib.Util.FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            }
        }
        /// <summary>
        /// The retention window is fixed at half a unit on each side: a retentionTime of 20.0 gives
        /// a range of 19.5 to 20.5.
        /// </summary>
        public PeakMsmsEvidence(int fileIndex, int charge, float retentionTime, float calibratedRetentionTime)
            : base(fileIndex, retentionTime, retentionTime - 0.5f, retentionTime + 0.5f, calibratedRetentionTime, charge)
        {
        }

        public override void Write(BinaryWriter writer)
        {
            writer.Write(5);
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
            get { return "MSMS"; }
        }
    }
}
