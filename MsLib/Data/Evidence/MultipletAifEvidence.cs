/*
 * Multiplet evidence backed by an AIF hit, adding a PEP value and a score that override the base
 * GetPep and GetScore. All three values are set once, either from constructor arguments or from a
 * reader. They are serialized after tag 2 and the multiplet base fields, in the order PEP, score,
 * hit.
 */
using System.IO;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public class MultipletAifEvidence : MultipletEvidence, IAifEvidence
    {
        private readonly double pep;
        private readonly float score;
        private readonly MsmsHitAif aifHit;

        public MultipletAifEvidence(BinaryReader reader)
            : base(reader)
        {
            pep = reader.ReadDouble();
            score = reader.ReadSingle();
            aifHit = new MsmsHitAif(reader);
        }

        /// <summary>
        /// The argument order differs from the base call: pep, score and aifHit sit after calibRt
        /// here but are kept in this class. The remaining values are passed on in the base
        /// constructor's order.
        /// </summary>
        public MultipletAifEvidence(int silacId, int rawFileIndex, int charge, float calibRt, double pep, float score, MsmsHitAif aifHit, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(silacId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
            this.pep = pep;
            this.score = score;
            this.aifHit = aifHit;
        }

        public override void Write(BinaryWriter writer)
        {
            // Tag 2 is written before the base fields and is not read back by the reading
            // constructor.
            writer.Write(2);
            base.Write(writer);
            writer.Write(pep);
            writer.Write(score);
            aifHit.Write(writer);
        }

        public override float GetScore()
        {
            return score;
        }

        public override string Type
        {
            get { return "MULTI-AIF"; }
        }

        public override double GetPep()
        {
            return pep;
        }

        public MsmsHitAif AifHit
        {
            get { return aifHit; }
        }
    }
}
