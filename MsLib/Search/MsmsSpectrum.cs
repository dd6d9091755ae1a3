/*
 * Holds an MS/MS peak list as three parallel arrays (masses, intensities, charges) and filters or
 * reorders them. SortMasses and RemoveBelow replace this object's arrays through Select. TopX and
 * RemoveAt leave this object unchanged and build a new spectrum through SubSpectrum, which sorts
 * the kept peaks by mass. Write stores the peaks and the two names in binary form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsLib.Search
{
    /// <summary>
    /// MS/MS peak list with a charge per peak (0 = unknown) and the analyzer and fragmentation names.
    /// </summary>
    public class MsmsSpectrum : Spectrum
    {
        /// <summary>
        /// Same length and order as masses; the constructor that takes a Spectrum fills it with
        /// zeros.
        /// </summary>
        public int[] charges;
        public string massAnalyzer;
        public string fragType;

        public MsmsSpectrum(double[] masses, float[] intensities, int[] charges, string massAnalyzer, string fragType)
            : base(masses, intensities)
        {
            this.charges = charges;
            this.massAnalyzer = massAnalyzer;
            this.fragType = fragType;
        }

        /// <summary>
        /// Shares the mass and intensity arrays of the given spectrum rather than copying them, and
        /// leaves both names empty.
        /// </summary>
        public MsmsSpectrum(Spectrum spectrum)
            : this(spectrum.masses, spectrum.intensities, DefaultCharges(spectrum.Count), "", "")
        {
        }

        public static int[] DefaultCharges(int n)
        {
            return new int[n];
        }

        public void SortMasses()
        {
            // OrderBy is a stable sort, so peaks of equal mass keep their original order.
            int[] o = Enumerable.Range(0, Count).OrderBy(i => masses[i]).ToArray();
            Select(o);
        }

        private void Select(int[] inds)
        {
            // Each new array is built from its own old array, so replacing masses first does not
            // disturb the other two.
            masses = inds.Select(i => masses[i]).ToArray();
            intensities = inds.Select(i => intensities[i]).ToArray();
            charges = inds.Select(i => charges[i]).ToArray();
        }

        private MsmsSpectrum SubSpectrum(IEnumerable<int> inds)
        {
            int[] o = inds.OrderBy(i => masses[i]).ToArray();
            return new MsmsSpectrum(o.Select(i => masses[i]).ToArray(), o.Select(i => intensities[i]).ToArray(),
                o.Select(i => charges[i]).ToArray(), massAnalyzer, fragType);
        }

        /// <summary>Keeps the n most intense peaks in each m/z window of the given width.</summary>
        public MsmsSpectrum TopX(int n, int window)
        {
            // Example: with window 100 and n 2, peaks at 150, 160 and 170 with intensities 5, 9
            // and 7 all fall in bin 1, so the peaks at 160 and 170 are kept.
            return SubSpectrum(Enumerable.Range(0, Count).GroupBy(i => (int)Math.Floor(masses[i] / window))
                .SelectMany(g => g.OrderByDescending(i => intensities[i]).Take(n)));
        }

        public void RemoveBelow(int minIntensity)
        {
            Select(Enumerable.Range(0, Count).Where(i => intensities[i] >= minIntensity).ToArray());
        }

        public MsmsSpectrum RemoveAt(HashSet<int> inds)
        {
            return SubSpectrum(Enumerable.Range(0, Count).Where(i => !inds.Contains(i)));
        }

        /// <summary>Index of the most intense peak within tol of mz, or -1.</summary>
        public int GetMatchInd(double mz, double tol)
        {
            int best = -1;
            for (int i = 0; i < Count; i++)
            {
                // The strict comparison keeps the lowest index among equally intense peaks.
                if (Math.Abs(masses[i] - mz) <= tol && (best < 0 || intensities[i] > intensities[best]))
                {
                    best = i;
                }
            }
            return best;
        }

        public void Write(BinaryWriter writer)
        {
            // Layout: the count, then for each peak a double, a float and an int, then the two
            // names, with null written as empty.
            writer.Write(Count);
            for (int i = 0; i < Count; i++)
            {
                writer.Write(masses[i]);
                writer.Write(intensities[i]);
                writer.Write(charges[i]);
            }
            writer.Write(massAnalyzer ?? "");
            writer.Write(fragType ?? "");
        }
    }
}
