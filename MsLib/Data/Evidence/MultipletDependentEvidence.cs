/*
 * Multiplet evidence that carries reporter values plus a list of dependent hits. Serialization
 * writes tag 9, the multiplet base fields, and the reporter PIF and fraction. Next come the two
 * reporter arrays, only when the PIF is above zero, then a hit count followed by each hit. The
 * reading constructor mirrors this sequence after the tag. Hits added with AddMsmsHit after
 * construction are included in the next Write.
 */
using System.Collections.Generic;
using System.IO;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public class MultipletDependentEvidence : MultipletEvidence, IMsmsEvidence
    {
        /// <summary>
        /// The setter is private, but the list itself is mutable; AddMsmsHit appends to it.
        /// </summary>
        public List<MsmsHitDependent> DependentMsmsHits { get; private set; }
        public float[] ReporterIntensities { get; set; }
        public float[] ReporterIntensitiesNoCorrection { get; set; }
        public float ReporterPif { get; set; }
        public float ReporterFraction { get; set; }

        public MultipletDependentEvidence(BinaryReader reader)
            : base(reader)
        {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // A PIF of zero, below zero or NaN means the arrays were not written, and the reporter
            // arrays stay null.
            if (ReporterPif > 0)
            {
                ReporterIntensities = BaseLib.Util.FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = BaseLib.Util.FileUtils.ReadFloatArray(reader);
            }
            DependentMsmsHits = new List<MsmsHitDependent>();
            // The count prefix drives the loop; a count of zero leaves an empty list rather than
            // null.
            for (int n = reader.ReadInt32(), i = 0; i < n; i++)
            {
                DependentMsmsHits.Add(new MsmsHitDependent(reader));
            }
        }

        public MultipletDependentEvidence(int silacId, int rawFileIndex, int charge, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(silacId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
            // Starts empty so Write has a list to count even before any hit is added.
            DependentMsmsHits = new List<MsmsHitDependent>();
        }

        public override void Write(BinaryWriter writer)
        {
            writer.Write(9);
            base.Write(writer);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            if (ReporterPif > 0)
            {
                BaseLib.Util.FileUtils.Write(ReporterIntensities, writer);
                BaseLib.Util.FileUtils.Write(ReporterIntensitiesNoCorrection, writer);
            }
            // The count comes first so the reader knows how many hits to read back.
            writer.Write(DependentMsmsHits.Count);
            foreach (MsmsHitDependent msmsHit in DependentMsmsHits)
            {
                msmsHit.Write(writer);
            }
        }

        public override string Type
        {
            get { return "MULTI-DEPENDENT"; }
        }

        public void AddMsmsHit(MsmsHitDependent msmsHit)
        {
            DependentMsmsHits.Add(msmsHit);
        }
    }
}
