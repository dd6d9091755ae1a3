using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using MsLib.Search;

namespace MsLib.Util
{
    /// <summary>
    /// Mass and isotope helpers: averagine isotope patterns, modification mass tables.
    /// </summary>
    public static class MolUtil
    {
        /// <summary>Averagine: average elemental composition of a peptide residue, and its mass.</summary>
        private const double avgC = 4.9384, avgH = 7.7583, avgN = 1.3577, avgO = 1.4773, avgS = 0.0417, avgMass = 111.1254;
        private const double isotopeSpacing = 1.00286864;
        private static readonly ConcurrentDictionary<int, double[][]> patternCache = new ConcurrentDictionary<int, double[][]>();

        /// <summary>
        /// Isotope pattern ([0] masses, [1] abundances) of an averagine molecule of the given
        /// monoisotopic mass, shifted to start at that mass; with normalizeToMax the highest
        /// abundance is 1, else the abundances sum to 1.
        /// </summary>
        public static double[][] GetAverageIsotopePattern(double mass, bool normalizeToMax)
        {
            double[][] p = patternCache.GetOrAdd((int)Math.Round(Math.Max(mass, 0)), CreatePattern);
            double[] masses = p[0].Select(m => m - p[0][0] + mass).ToArray();
            double norm = normalizeToMax ? p[1].Max() : p[1].Sum();
            return new[] {masses, p[1].Select(a => a / norm).ToArray()};
        }

        private static double[][] CreatePattern(int mass)
        {
            double n = Math.Max(mass, 1) / avgMass;
            int c = (int)Math.Round(avgC * n), h = (int)Math.Round(avgH * n), nn = (int)Math.Round(avgN * n), o = (int)Math.Round(avgO * n);
            int s = (int)Math.Round(avgS * n);
            string formula = "C" + Math.Max(c, 1) + "H" + Math.Max(h, 1) + (nn > 0 ? "N" + nn : "") + (o > 0 ? "O" + o : "") + (s > 0 ? "S" + s : "");
            return new Molecule(formula).GetIsotopeDistribution(0.2);
        }

        /// <summary>Mass difference between isotope peak isotopeIndex and the monoisotopic peak.</summary>
        public static double GetAverageDifferenceToMonoisotope(double mass, int isotopeIndex)
        {
            double[][] p = patternCache.GetOrAdd((int)Math.Round(Math.Max(mass, 0)), CreatePattern);
            return isotopeIndex >= 0 && isotopeIndex < p[0].Length ? p[0][isotopeIndex] - p[0][0] : isotopeIndex * isotopeSpacing;
        }

        /// <summary>
        /// Monoisotopic m/z estimated from all peaks of an isotope cluster (peak j is isotope
        /// startInd + j): the intensity-weighted mean of the back-shifted m/z values.
        /// </summary>
        public static double GetFullIsotopePatternMzEstimate(Spectrum s, int[] cluster, int startInd, byte charge)
        {
            double mass = charge * (s.masses[cluster[0]] - Molecule.massProton);
            double sum = 0, weight = 0;
            for (int j = 0; j < cluster.Length; j++)
            {
                double w = s.intensities[cluster[j]];
                sum += w * (s.masses[cluster[j]] - GetAverageDifferenceToMonoisotope(mass, startInd + j) / charge);
                weight += w;
            }
            return weight > 0 ? sum / weight : s.masses[cluster[0]];
        }

        /// <summary>Mass shift per residue of the residue modifications (summed per residue).</summary>
        public static Dictionary<char, double> GetConflictingModMasses(Modification[] mods)
        {
            Dictionary<char, double> result = new Dictionary<char, double>();
            foreach (Modification mod in mods.Where(m => m.IsInternal))
            {
                for (int i = 0; i < mod.AaCount; i++)
                {
                    char aa = mod.GetAaAt(i);
                    result[aa] = (result.ContainsKey(aa) ? result[aa] : 0) + mod.DeltaMass;
                }
            }
            return result;
        }

        public static Dictionary<char, double> GetConflictingModMasses(string[] mods)
        {
            return GetConflictingModMasses(Tables.ToModifications(mods));
        }

        /// <summary>The residues that the named label modifications change.</summary>
        public static HashSet<char> GetConflictingAas(string[] labels)
        {
            return new HashSet<char>(Tables.ToModifications(labels).Where(m => m.IsInternal)
                .SelectMany(m => Enumerable.Range(0, m.AaCount).Select(m.GetAaAt)));
        }

        /// <summary>The first N-terminal and the first C-terminal modification, or null.</summary>
        public static void GetTerminalModifications(Modification[] mods, out Modification nterm, out Modification cterm)
        {
            nterm = mods.FirstOrDefault(m => !m.IsInternal && m.IsNterminal);
            cterm = mods.FirstOrDefault(m => !m.IsInternal && m.IsCterminal);
        }

        public static void GetTerminalModifications(string[] mods, out Modification nterm, out Modification cterm)
        {
            GetTerminalModifications(Tables.ToModifications(mods), out nterm, out cterm);
        }

        public static ushort[] GetInternalModifications(ushort[] mods)
        {
            return mods.Where(m => Tables.ModificationList[m].IsInternal).ToArray();
        }

        /// <summary>The distinct residues labelled in any of the label states.</summary>
        public static AminoAcid[] CalcAllAas(string[][] labels)
        {
            return labels.SelectMany(l => l).Select(LabelModification.GetAminoAcidFromLabel).Where(a => a != null).Distinct().ToArray();
        }

        public static int CountAas(this string sequence, char aa)
        {
            return sequence.Count(c => c == aa);
        }

        /// <summary>Mass minus its nearest integer.</summary>
        public static double GetMassDeficit(double mass)
        {
            return mass - Math.Round(mass);
        }

        public static bool MassMatch(double m1, double m2, double tolerance, bool inPpm)
        {
            return Math.Abs(m1 - m2) <= (inPpm ? tolerance * 1e-6 * Math.Abs(m1) : tolerance);
        }

        /// <summary>Mass shift of the label.</summary>
        public static double GetLabelingMassDiff(LabelModification label)
        {
            return label.Modification.DeltaMass;
        }
    }
}
