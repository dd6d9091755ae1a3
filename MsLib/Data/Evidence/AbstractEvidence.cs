/*
 * Holds the fields that every evidence kind shares, together with their binary layout. Write and
 * the reading constructor must keep the same field order: raw file index, id, modified peptide id,
 * charge, four retention times, then the hit count and each hit. Read consumes the type tag that a
 * subclass writes first. It then hands the stream to that subclass's reading constructor, which
 * runs this base reader before reading its own fields. The best-hit helpers rank the hit list by
 * score, PEP or delta score, and the summary getters take their values from those hits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    /// <summary>
    /// One peptide feature in one raw file with its MS/MS hits. Subclasses write an int type tag,
    /// then these fields (Write), then their own; Read picks the subclass by the tag.
    /// </summary>
    public abstract class AbstractEvidence
    {
        protected AbstractEvidence(int rawFileIndex, float retentionTime, float retentionTimeMin, float retentionTimeMax,
            float calibratedRetentionTime, int charge)
        {
            RawFileIndex = rawFileIndex;
            RetentionTime = retentionTime;
            RetentionTimeMin = retentionTimeMin;
            RetentionTimeMax = retentionTimeMax;
            CalibratedRetentionTime = calibratedRetentionTime;
            Charge = charge;
            // A new evidence starts with no hits, so the getters return their no-hit defaults
            // until AddMsmsHit is called.
            MsmsHits = new List<MsmsHit>();
        }

        protected AbstractEvidence(BinaryReader reader)
        {
            RawFileIndex = reader.ReadInt32();
            Id = reader.ReadInt32();
            ModifiedPeptideId = reader.ReadInt32();
            Charge = reader.ReadInt32();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            CalibratedRetentionTime = reader.ReadSingle();
            // The hit count comes before the hits, matching Write, which writes MsmsHits.Count
            // before each hit.
            int n = reader.ReadInt32();
            MsmsHits = new List<MsmsHit>(n);
            for (int i = 0; i < n; i++)
            {
                MsmsHits.Add(new MsmsHit(reader));
            }
        }

        public virtual void Write(BinaryWriter writer)
        {
            writer.Write(RawFileIndex);
            writer.Write(Id);
            writer.Write(ModifiedPeptideId);
            writer.Write(Charge);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(CalibratedRetentionTime);
            writer.Write(MsmsHits.Count);
            foreach (MsmsHit hit in MsmsHits)
            {
                hit.Write(writer);
            }
        }

        /// <summary>
        /// The tag must be the next int at the reader's position. An unknown tag throws after the
        /// tag has already been consumed.
        /// </summary>
        public static AbstractEvidence Read(BinaryReader reader)
        {
            int tag = reader.ReadInt32();
            switch (tag)
            {
                case 0: return new MultipletMsmsEvidence(reader);
                case 1: return new MultipletMatchEvidence(reader);
                case 2: return new MultipletAifEvidence(reader);
                case 3: return new IsotopeMsmsEvidence(reader);
                case 4: return new IsotopeAifEvidence(reader);
                case 5: return new PeakMsmsEvidence(reader);
                case 6: return new MultipletSecpepEvidence(reader);
                case 7: return new UnidentifiedMultipletMsmsEvidence(reader);
                case 8: return new UnidentifiedMultipletOnlyEvidence(reader);
                case 9: return new MultipletDependentEvidence(reader);
                case 10: return new IsotopeDependentEvidence(reader);
                default: throw new Exception("Unknown evidence type " + tag);
            }
        }

        /// <summary>"MSMS", "MULTI-MSMS", ... as in the evidence table.</summary>
        public abstract string Type { get; }

        public int Id { get; set; }
        public int ModifiedPeptideId { get; set; }
        public int RawFileIndex { get; private set; }
        public int Charge { get; private set; }
        public float RetentionTime { get; private set; }
        public float RetentionTimeMin { get; private set; }
        public float RetentionTimeMax { get; private set; }
        public float CalibratedRetentionTime { get; private set; }
        public List<MsmsHit> MsmsHits { get; private set; }

        /// <summary>
        /// For example, a minimum of 30.2 and a maximum of 30.8 give 0.6. Nothing checks that the
        /// maximum is not below the minimum.
        /// </summary>
        public float RetentionTimeLength
        {
            get { return RetentionTimeMax - RetentionTimeMin; }
        }

        public IEnumerable<int> MsmsHitIds
        {
            get { return MsmsHits.Select(h => h.Id); }
        }

        public void AddMsmsHit(MsmsHit hit)
        {
            MsmsHits.Add(hit);
        }

        /// <summary>
        /// Returns null when there are no hits. OrderBy is stable, so among equal keys the hit
        /// added first wins, and negating a key makes the highest value come first. For example,
        /// scores 80, 95 and 95 become keys −80, −95 and −95, which picks the first hit with 95.
        /// </summary>
        private MsmsHit Best(Func<MsmsHit, double> key)
        {
            return MsmsHits.Count == 0 ? null : MsmsHits.OrderBy(key).First();
        }

        public MsmsHit GetBestScoreMsmsHit()
        {
            return Best(h => -h.Score);
        }

        public MsmsHit GetBestPepMsmsHit()
        {
            return Best(h => h.Pep);
        }

        public MsmsHit GetBestDeltaScoreMsmsHit()
        {
            return Best(h => -h.DeltaScore);
        }

        /// <summary>Score of the best-scoring hit; NaN without hits.</summary>
        public virtual float GetScore()
        {
            MsmsHit h = GetBestScoreMsmsHit();
            return h == null ? float.NaN : h.Score;
        }

        /// <summary>Lowest PEP of the hits; 1 without hits.</summary>
        public virtual double GetPep()
        {
            MsmsHit h = GetBestPepMsmsHit();
            return h == null ? 1 : h.Pep;
        }

        public double GetDeltaScore()
        {
            // The delta score is taken from the best-scoring hit, not from the hit that
            // GetBestDeltaScoreMsmsHit would pick.
            MsmsHit h = GetBestScoreMsmsHit();
            return h == null ? double.NaN : h.DeltaScore;
        }

        public double GetScoreCombinatorics()
        {
            MsmsHit h = GetBestScoreMsmsHit();
            return h == null ? double.NaN : h.Combinatorics;
        }

        public double GetMassErrorPpm()
        {
            MsmsHit h = GetBestScoreMsmsHit();
            // Only the first entry of the best-scoring hit's mass error array is used.
            return h == null ? double.NaN : h.MassErrorPpmArray[0];
        }

        /// <summary>Distinct label states of the hits.</summary>
        public int[] GetMultipletIndices()
        {
            // Takes the first multiplet index of each hit and keeps the first occurrence of each
            // value. For example, hits with indices 1, 0, 1 give [1, 0].
            return MsmsHits.Select(h => h.MultipletIndexArray[0]).Distinct().ToArray();
        }

        /// <summary>
        /// Disposes every hit and empties the list, so afterwards the getters return their no-hit
        /// defaults.
        /// </summary>
        public void Dispose()
        {
            foreach (MsmsHit h in MsmsHits)
            {
                h.Dispose();
            }
            MsmsHits.Clear();
        }
    }
}
