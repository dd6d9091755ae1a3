/*
 * Holds isotope-cluster evidence for one file: a total intensity, a correction value, per-channel
 * intensities, and pairwise ratios, shifts and normalized ratios kept as flat arrays addressed
 * through ArrayUtils.TriangleToLinearIndex. State round-trips through the BinaryReader
 * constructors and Write, which must list fields in the same order, with each subclass appending
 * its fields after the base ones. UpdateIntensities rebuilds unusable channel intensities by
 * placing the whole Intensity in the channel named by the best-scoring hit. The dependent subclass
 * adds reporter values and a list of dependent hits, and picks its best hit by lowest Pep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Util;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public abstract class IsotopeEvidence : AbstractEvidence
    {
        public int IsotopeId { get; private set; }
        public float Intensity { get; private set; }

        /// <summary>
        /// Pairwise values indexed by TriangleToLinearIndex of a channel pair; an index past the
        /// end reads as NaN (ratios, normalized ratios) or 0 (shifts) rather than throwing.
        /// </summary>
        private readonly float[] ratios;
        private readonly int[] shifts;
        private readonly float[] normalizedRatios;
        /// <summary>
        /// Per-channel intensities; protected so the subclass override of UpdateIntensities can
        /// replace the array.
        /// </summary>
        protected float[] intensities;
        private readonly float intensityCorrection;

        protected IsotopeEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, int charge, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities) : base(fileIndex, retentionTime, retentionTimeMin, retentionTimeMax, calibRt, charge)
        {
            IsotopeId = isotopeId;
            Intensity = intensity;
            this.intensityCorrection = intensityCorrection;
            this.ratios = ratios;
            this.shifts = shifts;
            this.normalizedRatios = normalizedRatios;
            this.intensities = intensities;
        }

        /// <summary>
        /// Reads fields in exactly the order Write emits them after the base fields; note
        /// intensityCorrection precedes Intensity in the stream even though the other constructor
        /// takes them the other way round.
        /// </summary>
        protected IsotopeEvidence(System.IO.BinaryReader reader) : base(reader)
        {
            IsotopeId = reader.ReadInt32();
            ratios = FileUtils.ReadFloatArray(reader);
            shifts = FileUtils.ReadInt32Array(reader);
            normalizedRatios = FileUtils.ReadFloatArray(reader);
            intensities = FileUtils.ReadFloatArray(reader);
            intensityCorrection = reader.ReadSingle();
            Intensity = reader.ReadSingle();
        }

        public override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(IsotopeId);
            FileUtils.Write(ratios, writer);
            FileUtils.Write(shifts, writer);
            FileUtils.Write(normalizedRatios, writer);
            FileUtils.Write(intensities, writer);
            writer.Write(intensityCorrection);
            writer.Write(Intensity);
        }

        public double GetIntensitySum()
        {
            return ArrayUtils.Sum(intensities);
        }

        public float IntensityCorrection
        {
            get
            {
                return intensityCorrection;
            }
        }

        /// <summary>
        /// Any index at or beyond the array length yields NaN, so a pair with no stored ratio reads
        /// as missing instead of failing.
        /// </summary>
        private float GetRatio(int ind)
        {
            return ind >= ratios.Length ? float.NaN : ratios[ind];
        }

        private int GetShift(int ind)
        {
            // A pair beyond the stored shifts gets 0, meaning no shift, not a missing value.
            return ind >= shifts.Length ? 0 : shifts[ind];
        }

        private float GetNormalizedRatio(int ind)
        {
            return ind >= normalizedRatios.Length ? float.NaN : normalizedRatios[ind];
        }

        public float GetRatio(int ind1, int ind2)
        {
            return GetRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public int GetShift(int ind1, int ind2)
        {
            return GetShift(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public float GetNormalizedRatio(int ind1, int ind2)
        {
            return GetNormalizedRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        /// <summary>
        /// A channel index past the array end gives NaN, matching how missing ratios are reported.
        /// </summary>
        public float GetIntensity(int which)
        {
            return which >= intensities.Length ? float.NaN : intensities[which];
        }

        public bool IsRequantified
        {
            get
            {
                // True only when ratios exist, are non-empty and the first entry is a number; an
                // all-NaN array, or one starting with NaN, counts as not requantified.
                return ratios != null && ratios.Length > 0 && !double.IsNaN(ratios[0]);
            }
        }

        /// <summary>
        /// Multiplicity 1 needs no per-channel values; values other than 1, 2 or 3 leave
        /// intensities unchanged.
        /// </summary>
        public virtual void UpdateIntensities(byte multiplicity)
        {
            if (multiplicity == 1)
            {
                return;
            }
            if (multiplicity == 2)
            {
                // Any missing, NaN or zero channel makes the pair unusable, so it is rebuilt from
                // scratch rather than patched.
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || intensities[0] == 0 || intensities[1] == 0)
                {
                    intensities = new[] { 0f, 0f };
                    // The total goes to the channel given by the first multiplet index of the base
                    // best hit; for Intensity 500 and index 1 the result is {0, 500}, and any
                    // other index leaves both channels at 0.
                    int ind = GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (ind == 0) intensities[0] = Intensity;
                    if (ind == 1) intensities[1] = Intensity;
                }
            }
            if (multiplicity == 3)
            {
                // A triplet is rebuilt when any channel is NaN or any two channels sum to zero;
                // for {0, 0, 7} the first pair sums to 0, so it becomes all zeros with Intensity
                // placed in one channel.
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || float.IsNaN(intensities[2])
                    || intensities[0] + intensities[1] == 0 || intensities[0] + intensities[2] == 0 || intensities[1] + intensities[2] == 0)
                {
                    intensities = new[] { 0f, 0f, 0f };
                    int ind = GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (ind == 0) intensities[0] = Intensity;
                    if (ind == 1) intensities[1] = Intensity;
                    if (ind == 2) intensities[2] = Intensity;
                }
            }
        }
    }

    /// <summary>
    /// Adds reporter values and its own list of dependent hits, which replaces the base best hit
    /// when intensities are rebuilt.
    /// </summary>
    public class IsotopeDependentEvidence : IsotopeEvidence, IMsmsEvidence
    {
        public List<MsmsHitDependent> DependentMsmsHits { get; private set; }
        public float[] ReporterIntensities { get; set; }
        public float[] ReporterIntensitiesNoCorrection { get; set; }
        public float ReporterPif { get; set; }
        public float ReporterFraction { get; set; }

        public IsotopeDependentEvidence(System.IO.BinaryReader reader)
            : base(reader)
        {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // Reporter arrays are present in the stream only when ReporterPif is positive; a zero
            // or NaN value skips them, matching Write.
            if (ReporterPif > 0)
            {
                ReporterIntensities = FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = FileUtils.ReadFloatArray(reader);
            }
            DependentMsmsHits = new List<MsmsHitDependent>();
            int nhits = reader.ReadInt32();
            for (int i = 0; i < nhits; i++)
            {
                DependentMsmsHits.Add(new MsmsHitDependent(reader));
            }
        }

        public IsotopeDependentEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, int charge, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities) : base(isotopeId, fileIndex, intensity, intensityCorrection, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, charge, ratios, shifts, normalizedRatios, intensities)
        {
            DependentMsmsHits = new List<MsmsHitDependent>();
        }

        public override string Type
        {
            get { return "ISO-DEPENDENT"; }
        }

        public override void Write(System.IO.BinaryWriter writer)
        {
            // This leading 10 is not read back by the reading constructor, so whatever reads the
            // stream must consume it before calling that constructor.
            writer.Write(10);
            base.Write(writer);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            if (ReporterPif > 0)
            {
                FileUtils.Write(ReporterIntensities, writer);
                FileUtils.Write(ReporterIntensitiesNoCorrection, writer);
            }
            writer.Write(DependentMsmsHits.Count);
            foreach (var dependentMsmsHit in DependentMsmsHits)
            {
                dependentMsmsHit.Write(writer);
            }
        }

        public void AddMsmsHit(MsmsHitDependent msmsHit)
        {
            DependentMsmsHits.Add(msmsHit);
        }

        /// <summary>
        /// Linear scan for the lowest Pep; on ties the earliest hit wins because the comparison is
        /// strict.
        /// </summary>
        public MsmsHitDependent GetBestPepDependentMsmsHit()
        {
            int bestInd = -1;
            double pep = double.MaxValue;
            for (int i = 0; i < DependentMsmsHits.Count; i++)
            {
                double p = DependentMsmsHits[i].Pep;
                if (p < pep)
                {
                    pep = p;
                    bestInd = i;
                }
            }
            // If no Pep is below double.MaxValue (for example all NaN), falls back to the first
            // hit, or null when the list is empty.
            if (bestInd == -1) return DependentMsmsHits.Count > 0 ? DependentMsmsHits[0] : null;
            return DependentMsmsHits[bestInd];
        }

        /// <summary>
        /// Same rebuild rules as the base method, but the target channel comes from the single
        /// MultipletIndex of the lowest-Pep dependent hit.
        /// </summary>
        public override void UpdateIntensities(byte multiplicity)
        {
            if (multiplicity == 1)
            {
                return;
            }
            if (multiplicity == 2)
            {
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || intensities[0] == 0 || intensities[1] == 0)
                {
                    intensities = new[] { 0f, 0f };
                    int ind = GetBestPepDependentMsmsHit().MultipletIndex;
                    if (ind == 0) intensities[0] = Intensity;
                    if (ind == 1) intensities[1] = Intensity;
                }
            }
            if (multiplicity == 3)
            {
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || float.IsNaN(intensities[2])
                    || intensities[0] + intensities[1] == 0 || intensities[0] + intensities[2] == 0 || intensities[1] + intensities[2] == 0)
                {
                    intensities = new[] { 0f, 0f, 0f };
                    int ind = GetBestPepDependentMsmsHit().MultipletIndex;
                    if (ind == 0) intensities[0] = Intensity;
                    if (ind == 1) intensities[1] = Intensity;
                    if (ind == 2) intensities[2] = Intensity;
                }
            }
        }
    }
}
