using System;
using BaseLib.Util;

namespace MsLib.Search
{
    /// <summary>
    /// A peak list: m/z values in ascending order and their intensities.
    /// </summary>
    public class Spectrum : IDisposable
    {
        public double[] masses;
        public float[] intensities;

        public Spectrum(double[] masses, float[] intensities)
        {
            this.masses = masses;
            this.intensities = intensities;
        }

        public int Count
        {
            get { return masses.Length; }
        }

        public double GetMass(int i)
        {
            return masses[i];
        }

        public float GetIntensity(int i)
        {
            return intensities[i];
        }

        /// <summary>
        /// Index of the peak nearest to mz; -1 for an empty spectrum, or when outsideInvalid and mz
        /// lies outside the m/z range.
        /// </summary>
        public int GetClosestIndex(double mz, bool outsideInvalid)
        {
            int n = masses.Length;
            if (n == 0 || outsideInvalid && (mz < masses[0] || mz > masses[n - 1]))
            {
                return -1;
            }
            return masses.ClosestIndex(mz);
        }

        public virtual void Dispose()
        {
            masses = null;
            intensities = null;
        }
    }
}
