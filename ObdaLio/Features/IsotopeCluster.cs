using System;
using System.Collections.Generic;
using System.IO;
using MsLib.Util;

namespace ObdaLio.Features
{
    /// <summary>
    /// Co-eluting peaks forming the isotope pattern of one charge. Members are peak indices in
    /// ascending m/z; member j sits at position j + IsotopePatternStart of the averagine pattern,
    /// 0 being the monoisotopic peak.
    /// </summary>
    public class IsotopeCluster : IDisposable
    {
        public IsotopeCluster(int[] members, int charge, int isotopePatternStart, float intensity, float retentionTime,
            float retentionTimeMin, float retentionTimeMax)
        {
            Members = members;
            Charge = charge;
            IsotopePatternStart = isotopePatternStart;
            Intensity = intensity;
            RetentionTime = retentionTime;
            RetentionTimeMin = retentionTimeMin;
            RetentionTimeMax = retentionTimeMax;
            MultipletIndex = -1;
            MassError = double.NaN;
        }

        public IsotopeCluster(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            Members = new int[n];
            for (int i = 0; i < n; i++)
            {
                Members[i] = reader.ReadInt32();
            }
            Charge = reader.ReadInt32();
            IsotopePatternStart = reader.ReadInt32();
            Intensity = reader.ReadSingle();
            MultipletIndex = reader.ReadInt32();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            MassError = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Members.Length);
            foreach (int m in Members)
            {
                writer.Write(m);
            }
            writer.Write(Charge);
            writer.Write(IsotopePatternStart);
            writer.Write(Intensity);
            writer.Write(MultipletIndex);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(MassError);
        }

        public int[] Members { get; private set; }
        public int Charge { get; }
        public int Count => Members.Length;
        public int IsotopePatternStart { get; set; }
        public float Intensity { get; set; }
        public int MultipletIndex { get; set; }
        public float RetentionTime { get; }
        public float RetentionTimeMin { get; }
        public float RetentionTimeMax { get; }
        public float RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;
        public double MassError { get; set; }

        /// <summary>
        /// The members that fall on the averagine pattern of the given mass, from the monoisotopic
        /// peak to the last isotope of the pattern.
        /// </summary>
        public int[] GetStandardMembers(double approxMass)
        {
            int len = MolUtil.GetAverageIsotopePattern(approxMass, true)[1].Length;
            List<int> result = new List<int>();
            for (int j = 0; j < Count; j++)
            {
                int pos = j + IsotopePatternStart;
                if (pos >= 0 && pos < len)
                {
                    result.Add(Members[j]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The mass error scaled by the run's normalization, which is read at the error in ppm of
        /// the given mass.
        /// </summary>
        public double GetMassError(AutocorrFitfunc norm, double mass)
        {
            return MassError * norm.Interpolate(MassError / mass * 1e6);
        }

        public void Dispose()
        {
            Members = null;
        }
    }
}
