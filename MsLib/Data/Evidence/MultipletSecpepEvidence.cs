/*
 * Multiplet evidence with no data beyond the multiplet base. Both constructors just forward their
 * arguments, and Write prefixes tag 6 before the base fields.
 */
using System.IO;

namespace MsLib.Data.Evidence
{
    public class MultipletSecpepEvidence : MultipletEvidence
    {
        /// <summary>
        /// The reader must already be positioned after tag 6, since only the base fields are read
        /// here.
        /// </summary>
        public MultipletSecpepEvidence(BinaryReader reader)
            : base(reader)
        {

        }

        public MultipletSecpepEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
        }

        public override void Write(BinaryWriter writer)
        {
            // Tag 6 is the only data written ahead of the shared multiplet layout.
            writer.Write(6);
            base.Write(writer);
        }

        public override string Type
        {
            get { return "MULTI-SECPEP"; }
        }
    }
}
