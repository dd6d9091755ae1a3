/*
 * Multiplet evidence from a match, storing time and mass differences to the match, a matched score
 * and a q-value. It also holds optional per-modification position probabilities and an optional
 * modification state. The data constructor derives each difference as the calibrated value minus
 * the matched value. The reading constructor and Write share one layout after tag 1: the four
 * floats, a probability block whose count of zero means none, then a presence flag before the
 * modification state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Util;
using MsLib.Data.Peptide;

namespace MsLib.Data.Evidence
{
    public class MultipletMatchEvidence : MultipletEvidence
    {
        private readonly Dictionary<ushort, float[]> modProbabilities;
        private readonly PeptideModificationState varMods;
        public float MatchTimeDifference { get; private set; }
        public float MatchMassDifference { get; private set; }
        public float Qvalue { get; private set; }
        public float MatchedScore { get; private set; }

        public MultipletMatchEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, Dictionary<ushort, float[]> modProbabilities, double matchMass, double matchTime, PeptideModificationState varMods, float matchedScore, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans, double qvalue)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
            this.modProbabilities = modProbabilities;
            this.varMods = varMods;
            // Each difference is calibrated minus matched; for example, calibRt 30.5 and matchTime
            // 30.2 give 0.3, narrowed to float.
            MatchTimeDifference = (float)(calibRt - matchTime);
            MatchMassDifference = (float)(calibratedMass - matchMass);
            MatchedScore = matchedScore;
            Qvalue = (float)qvalue;
        }

        public MultipletMatchEvidence(BinaryReader reader) : base(reader)
        {
            MatchTimeDifference = reader.ReadSingle();
            MatchMassDifference = reader.ReadSingle();
            MatchedScore = reader.ReadSingle();
            Qvalue = reader.ReadSingle();
            // A count of 0 leaves modProbabilities null, so an empty dictionary written out comes
            // back as null. GetPositionalProbability returns 0 in both cases.
            int num = reader.ReadInt32();
            if (num > 0)
            {
                modProbabilities = new Dictionary<ushort, float[]>();
                // All keys come first as one block, then each key's values follow as a
                // length-prefixed float array, in the same key order.
                ushort[] keys = new ushort[num];
                for (int i = 0; i < keys.Length; i++)
                {
                    keys[i] = reader.ReadUInt16();
                }
                foreach (ushort key in keys)
                {
                    num = reader.ReadInt32();
                    float[] values = new float[num];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = reader.ReadSingle();
                    }
                    modProbabilities.Add(key, values);
                }
            }
            // The flag says whether a modification state follows; without it, varMods stays null.
            bool isVarMods = reader.ReadBoolean();
            if (isVarMods)
            {
                varMods = PeptideModificationState.Read(reader);
            }
        }

        public PeptideModificationState VarMods
        {
            get { return varMods; }
        }

        /// <summary>
        /// Returns 0 when no probabilities exist or the modification has none. Otherwise pos
        /// indexes that modification's array directly, so it must lie within that array's length.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos)
        {
            if (modProbabilities == null)
            {
                return 0.0;
            }
            return !modProbabilities.ContainsKey(mod) ? 0 : modProbabilities[mod][pos];
        }

        public override void Write(BinaryWriter writer)
        {
            writer.Write(1);
            base.Write(writer);
            writer.Write(MatchTimeDifference);
            writer.Write(MatchMassDifference);
            writer.Write(MatchedScore);
            writer.Write(Qvalue);
            if (modProbabilities == null)
            {
                writer.Write(0);
            }
            else
            {
                // Values are written by looking up the same key array, which keeps their order
                // aligned with the keys just written.
                ushort[] keys = modProbabilities.GetKeys();
                writer.Write(keys.Length);
                foreach (ushort key in keys)
                {
                    writer.Write(key);
                }
                foreach (float[] values in keys.Select(key => modProbabilities[key]))
                {
                    writer.Write(values.Length);
                    foreach (float value in values)
                    {
                        writer.Write(value);
                    }
                }
            }
            // A presence flag is written so that a null state round-trips as absent.
            bool isVarMods = varMods != null;
            writer.Write(isVarMods);
            if (isVarMods)
            {
                varMods.Write(writer);
            }
        }

        public override string Type
        {
            get { return "MULTI-MATCH"; }
        }
    }
}
