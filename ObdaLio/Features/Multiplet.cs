/*
 * Groups isotope clusters, one per label state, with per-state arrays and pairwise values kept in
 * flat triangular arrays of n(n-1)/2 entries for n states. The public constructors build the
 * cluster index list from one cluster, one LabelPair, three pair slots or a triangular pair table.
 * All of them go through the private constructor, which sizes the arrays and marks unknown values
 * as NaN. Scalar results such as mass, times and resolution are set later through properties.
 * Write and the BinaryReader constructor mirror each other field by field, and Dispose drops the
 * array references.
 */
using System;
using System.IO;
using BaseLib.Util;

namespace ObdaLio.Features
{
    /// <summary>
    /// One isotope cluster per label state (singlet, doublet, triplet or N-plet); a missing
    /// partner has cluster index -1. Ratios and shifts between states i > j are stored as flat
    /// triangular arrays.
    /// </summary>
    public class Multiplet : IDisposable
    {
        /// <summary>
        /// A singlet of one isotope cluster.
        /// </summary>
        public Multiplet(int isoClusterIndex) : this(new[] {isoClusterIndex}, new int[0])
        {
        }

        /// <summary>
        /// Index1 becomes state 0 and Index2 state 1. AaCounts refers to the pair's own LabelCounts
        /// array.
        /// </summary>
        public Multiplet(LabelPair pair) : this(new[] {pair.Index1, pair.Index2}, pair.LabelCounts)
        {
        }

        /// <summary>
        /// A triplet from the pairs of states 0-1, 0-2 and 1-2, any of which may be null.
        /// </summary>
        public Multiplet(LabelPair p01, LabelPair p02, LabelPair p12) : this(new[] {new LabelPair[0], new[] {p01}, new[] {p02, p12}})
        {
        }

        /// <summary>
        /// An N-plet from the triangular pair array: pats[i][j] (j &lt; i) links state j (Index1) to
        /// state i (Index2), or is null.
        /// </summary>
        public Multiplet(LabelPair[][] pats) : this(CalcIndices(pats, out int[] counts), counts)
        {
        }

        /// <summary>
        /// Per-state arrays get length n and pairwise arrays n(n-1)/2. For a triplet (n=3) that
        /// gives three ratio slots, for a singlet none. Ratios stay NaN and shifts zero until set.
        /// Profiles stays null and HighestPeakMzs empty.
        /// </summary>
        private Multiplet(int[] isotopeClusterIndices, int[] aaCounts)
        {
            int n = isotopeClusterIndices.Length;
            IsotopeClusterIndices = isotopeClusterIndices;
            AaCounts = aaCounts;
            IsotopePatternStarts = new int[n];
            MassDiffs = new double[n];
            Intensities = new float[n];
            Ratios = ArrayUtils.FillArray(float.NaN, n * (n - 1) / 2);
            NormalizedRatios = ArrayUtils.FillArray(float.NaN, n * (n - 1) / 2);
            Shifts = new int[n * (n - 1) / 2];
            Mass = double.NaN;
            UncalibratedMass = double.NaN;
            MassError = double.NaN;
            HighestPeakMzs = new double[0];
        }

        /// <summary>
        /// Fields are read in exactly the order Write emits them, so a change to one method must be
        /// made in the other too.
        /// </summary>
        public Multiplet(BinaryReader reader)
        {
            IsotopeClusterIndices = reader.ReadInt32Array();
            AaCounts = reader.ReadInt32Array();
            IsotopePatternStarts = reader.ReadInt32Array();
            Shifts = reader.ReadInt32Array();
            MassDiffs = reader.ReadDoubleArray();
            HighestPeakMzs = reader.ReadDoubleArray();
            Intensities = reader.ReadFloatArray();
            Ratios = reader.ReadFloatArray();
            NormalizedRatios = reader.ReadFloatArray();
            // A negative count marks a multiplet written without profiles, so Profiles stays null.
            int np = reader.ReadInt32();
            if (np >= 0)
            {
                Profiles = new float[np][];
                for (int i = 0; i < np; i++)
                {
                    Profiles[i] = reader.ReadFloatArray();
                }
            }
            Mass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            MassError = reader.ReadDouble();
            Niso = reader.ReadInt32();
            Npoints = reader.ReadInt32();
            Nscans = reader.ReadInt32();
            Resolution = reader.ReadSingle();
            IntensityCorrection = reader.ReadSingle();
            TheorIsotopeCorr = reader.ReadSingle();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            RetentionTimeFwhm = reader.ReadSingle();
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(IsotopeClusterIndices, writer);
            FileUtils.Write(AaCounts, writer);
            FileUtils.Write(IsotopePatternStarts, writer);
            FileUtils.Write(Shifts, writer);
            FileUtils.Write(MassDiffs, writer);
            FileUtils.Write(HighestPeakMzs, writer);
            FileUtils.Write(Intensities, writer);
            FileUtils.Write(Ratios, writer);
            FileUtils.Write(NormalizedRatios, writer);
            // A null Profiles is written as -1 so the reader can restore it as null rather than as
            // an empty array.
            writer.Write(Profiles == null ? -1 : Profiles.Length);
            if (Profiles != null)
            {
                foreach (float[] p in Profiles)
                {
                    FileUtils.Write(p, writer);
                }
            }
            writer.Write(Mass);
            writer.Write(UncalibratedMass);
            writer.Write(MassError);
            writer.Write(Niso);
            writer.Write(Npoints);
            writer.Write(Nscans);
            writer.Write(Resolution);
            writer.Write(IntensityCorrection);
            writer.Write(TheorIsotopeCorr);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(RetentionTimeFwhm);
        }

        public int[] IsotopeClusterIndices { get; private set; }
        public int[] AaCounts { get; private set; }
        public int[] IsotopePatternStarts { get; private set; }
        public double[] MassDiffs { get; private set; }
        public float[] Intensities { get; private set; }
        public float[] Ratios { get; private set; }
        public float[] NormalizedRatios { get; private set; }
        public int[] Shifts { get; private set; }
        public double Mass { get; set; }
        public double MassUnchecked => Mass;
        public double UncalibratedMass { get; set; }
        public double MassError { get; set; }
        public int Niso { get; set; }
        public int Npoints { get; set; }
        public int Nscans { get; set; }
        public float Resolution { get; set; }
        public float IntensityCorrection { get; set; }
        public double[] HighestPeakMzs { get; set; }
        public float TheorIsotopeCorr { get; set; }
        public float[][] Profiles { get; set; }
        public float RetentionTime { get; set; }
        public float RetentionTimeMin { get; set; }
        public float RetentionTimeMax { get; set; }
        public float RetentionTimeFwhm { get; set; }
        /// <summary>
        /// Derived from the stored bounds, so it is NaN if either bound is NaN.
        /// </summary>
        public float RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;

        /// <summary>
        /// These accessors map a state pair (i, j) to its slot in the flat arrays through
        /// ArrayUtils.TriangleToLinearIndex. Shifts can only be written this way.
        /// </summary>
        public float GetRatio(int i, int j) => Ratios[ArrayUtils.TriangleToLinearIndex(i, j)];
        public void SetRatio(int i, int j, float r) => Ratios[ArrayUtils.TriangleToLinearIndex(i, j)] = r;
        public float GetNormalizedRatio(int i, int j) => NormalizedRatios[ArrayUtils.TriangleToLinearIndex(i, j)];
        public void SetNormalizedRatio(int i, int j, float r) => NormalizedRatios[ArrayUtils.TriangleToLinearIndex(i, j)] = r;
        public void SetShift(int i, int j, int s) => Shifts[ArrayUtils.TriangleToLinearIndex(i, j)] = s;

        /// <summary>
        /// The mass error scaled by the run's normalization, read at the error in ppm of the mass.
        /// </summary>
        public double GetMassError(AutocorrFitfunc norm, double mass)
        {
            // MassError / mass * 1e6 turns the error into ppm, and the normalization is read at
            // that point. For example, an error of 0.001 at mass 1000 is 1 ppm, giving 0.001 ×
            // norm(1). A NaN error or mass yields NaN.
            return MassError * norm.Interpolate(MassError / mass * 1e6);
        }

        public double GetMassError(AutocorrFitfunc norm)
        {
            // Mass is NaN until set, and then so is the result.
            return GetMassError(norm, Mass);
        }

        /// <summary>
        /// Starts every state at -1. Each non-null pats[i][j] then sets state j to its Index1 and
        /// state i to its Index2, so a later pair overwrites an earlier one for a shared state.
        /// Counts come from the first non-null pair in row order. Example: a triplet with only p02
        /// = (5, 9) gives [5, -1, 9].
        /// </summary>
        private static int[] CalcIndices(LabelPair[][] pats, out int[] counts)
        {
            int[] result = new int[pats.Length];
            counts = null;
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = -1;
            }
            for (int i = 0; i < pats.Length; i++)
            {
                for (int j = 0; j < pats[i].Length; j++)
                {
                    LabelPair p = pats[i][j];
                    if (p == null)
                    {
                        continue;
                    }
                    result[j] = p.Index1;
                    result[i] = p.Index2;
                    counts = counts ?? p.LabelCounts;
                }
            }
            // With no pair present the counts are an empty array rather than null.
            counts = counts ?? new int[0];
            return result;
        }

        /// <summary>
        /// Only the array references are cleared; scalar properties keep their values. Afterwards
        /// the pair accessors and Write fail on the null arrays.
        /// </summary>
        public void Dispose()
        {
            IsotopeClusterIndices = null;
            AaCounts = null;
            IsotopePatternStarts = null;
            MassDiffs = null;
            Intensities = null;
            Ratios = null;
            NormalizedRatios = null;
            Shifts = null;
            HighestPeakMzs = null;
            Profiles = null;
        }
    }
}
