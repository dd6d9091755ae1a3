/*
 * Extends IsotopeEvidence with a PEP value and an AIF hit, both stored in read-only fields and
 * carried through binary reading and writing. Write emits tag 4, the base fields, the PEP, then
 * the hit. The reading constructor consumes the same sequence without the tag, so the two orders
 * must stay in step.
 */
using System.IO;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public class IsotopeAifEvidence : IsotopeEvidence, IAifEvidence
    {
        private readonly double pep;
        private readonly MsmsHitAif aifHit;

        public IsotopeAifEvidence(BinaryReader reader)
            : base(reader)
        {
            // These two values are read straight after the base fields, matching where Write
            // places them.
            pep = reader.ReadDouble();
            aifHit = new MsmsHitAif(reader);
        }

        public IsotopeAifEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection, float calibRt, double pep, MsmsHitAif aifHit, float retentionTime, float retentionTimeMin, float retentionTimeMax, int charge, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities)
            : base(isotopeId, fileIndex, intensity, intensityCorrection, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, charge, ratios, shifts, normalizedRatios, intensities)
        {
            this.pep = pep;
            this.aifHit = aifHit;
        }

        public override string Type
        {
            get { return "ISO-AIF"; }
        }

        public override double GetPep()
        {
            return pep;
        }

        public override void Write(BinaryWriter writer)
        {
            // Tag 4 marks this layout; the reading constructor starts after it, so the tag has
            // already been consumed when it runs.
            writer.Write(4);
            base.Write(writer);
            writer.Write(pep);
            aifHit.Write(writer);
        }

        public MsmsHitAif AifHit
        {
            get { return aifHit; }
        }
    }
}
