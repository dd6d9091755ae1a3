/*
 * Enumerates every way to distribute labelled residues between two label states and caches, per
 * distribution, the atoms each side has beyond the other and their isotope distributions. The
 * constructor builds per-letter and terminal label compositions, finds letters whose labels differ
 * in mass, enumerates count vectors over those letters with AddPartitions, then runs CalcDiffs on
 * each vector. The getters only return these precomputed arrays, all indexed by partition number.
 */
using System;
using System.Collections.Generic;
using BaseLib.Mol;
using MsLib.Search;

namespace ObdaLio.Features
{
    /// <summary>
    /// The possible labelled amino-acid counts ("partitions", 1 to maxLabeledAa labelled residues,
    /// indexed like the amino-acid letters) between two label states, and for each the atoms that
    /// one side has more than the other. Terminal labels count once on their side.
    /// </summary>
    public class LabelCombinations
    {
        private readonly char[] letters;
        private readonly Molecule[] comp1;
        private readonly Molecule[] comp2;
        private readonly Molecule term1;
        private readonly Molecule term2;
        private readonly int[][] partitions;
        private readonly double[][][] distr1;
        private readonly double[][][] distr2;

        /// <summary>
        /// The first state is unlabelled.
        /// </summary>
        public LabelCombinations(string[] labels1, int maxLabeledAa, char[] letters)
            : this(new string[0], labels1, maxLabeledAa, letters)
        {
        }

        public LabelCombinations(string[] labels0, string[] labels1, int maxLabeledAa, char[] allAaLetters)
        {
            letters = allAaLetters;
            comp1 = new Molecule[letters.Length];
            comp2 = new Molecule[letters.Length];
            // comp1 and term1 come from labels0, comp2 and term2 from labels1, so Item1 of every
            // difference refers to the first label list.
            term1 = GetCompositions(labels0, comp1);
            term2 = GetCompositions(labels1, comp2);
            List<int> labelled = new List<int>();
            for (int i = 0; i < letters.Length; i++)
            {
                // A letter counts as labelled only if its two label compositions differ in
                // monoisotopic mass by more than 1e-6; letters whose labels weigh the same never
                // enter a partition.
                if (Math.Abs(comp1[i].MonoIsotopicMass - comp2[i].MonoIsotopicMass) > 1e-6)
                {
                    labelled.Add(i);
                }
            }
            bool termDiff = Math.Abs(term1.MonoIsotopicMass - term2.MonoIsotopicMass) > 1e-6;
            List<int[]> parts = new List<int[]>();
            // Yields every count vector over the labelled letters whose sum is at most
            // maxLabeledAa, all-zero included; e.g. two labelled letters and maxLabeledAa 2 give
            // (0,0),(0,1),(0,2),(1,0),(1,1),(2,0).
            AddPartitions(new int[letters.Length], labelled, 0, maxLabeledAa, parts);
            if (!termDiff)
            {
                // Without a terminal difference the all-zero vector makes both sides equal, so it
                // is dropped; with one, the terminal labels alone still tell the states apart and
                // it stays.
                parts.RemoveAll(p => Array.TrueForAll(p, c => c == 0));
            }
            partitions = parts.ToArray();
            distr1 = new double[partitions.Length][][];
            distr2 = new double[partitions.Length][][];
            for (int i = 0; i < partitions.Length; i++)
            {
                Tuple<Molecule, Molecule> diff = CalcDiffs(partitions[i]);
                distr1[i] = diff.Item1.GetIsotopeDistribution(0.2);
                distr2[i] = diff.Item2.GetIsotopeDistribution(0.2);
                // MaxMassDiff starts at 0 and ends as the largest absolute mass difference over
                // all kept partitions.
                MaxMassDiff = Math.Max(MaxMassDiff, Math.Abs(diff.Item1.MonoIsotopicMass - diff.Item2.MonoIsotopicMass));
            }
        }

        public int PartitionCount => partitions.Length;
        public double MaxMassDiff { get; }
        public int[] GetPartition(int i) => partitions[i];
        public double[][] GetIsotopeDistribution1(int i) => distr1[i];
        public double[][] GetIsotopeDistribution2(int i) => distr2[i];

        /// <summary>
        /// The atoms that the first state's labels add beyond the second's for these counts.
        /// </summary>
        public Molecule CalcDiff1(IList<int> counts) => CalcDiffs(counts).Item1;

        public Molecule CalcDiff2(IList<int> counts) => CalcDiffs(counts).Item2;

        private Tuple<Molecule, Molecule> CalcDiffs(IList<int> counts)
        {
            // Both sides start from their terminal label sums, so the terminal difference is in
            // every result once, whatever the counts.
            Molecule m1 = term1;
            Molecule m2 = term2;
            for (int i = 0; i < counts.Count; i++)
            {
                for (int k = 0; k < counts[i]; k++)
                {
                    m1 = Molecule.Sum(m1, comp1[i]);
                    m2 = Molecule.Sum(m2, comp2[i]);
                }
            }
            return Molecule.GetDifferences(m1, m2);
        }

        /// <summary>
        /// Fills the label composition of each letter and returns the sum of the terminal labels.
        /// </summary>
        private Molecule GetCompositions(IEnumerable<string> labels, Molecule[] comps)
        {
            Molecule empty = new Molecule("");
            Molecule term = empty;
            for (int i = 0; i < comps.Length; i++)
            {
                // Letters without a label keep the empty molecule, so they add nothing in
                // CalcDiffs.
                comps[i] = empty;
            }
            foreach (string label in labels)
            {
                Molecule m = new Molecule(Tables.Modifications[label].Composition);
                AminoAcid aa = LabelModification.GetAminoAcidFromLabel(label);
                // Labels whose amino acid is not among the letters are skipped; a second label for
                // the same letter replaces the first.
                int ind = aa == null ? -1 : Array.IndexOf(letters, aa.Letter);
                if (aa == null)
                {
                    // Labels without an amino acid are terminal and are summed.
                    term = Molecule.Sum(term, m);
                }
                else if (ind >= 0)
                {
                    comps[ind] = m;
                }
            }
            return term;
        }

        private static void AddPartitions(int[] counts, IList<int> labelled, int pos, int remaining, List<int[]> result)
        {
            if (pos == labelled.Count)
            {
                result.Add((int[])counts.Clone());
                return;
            }
            for (int c = 0; c <= remaining; c++)
            {
                // counts is shared across the whole recursion; each leaf stores a clone, and after
                // its loop this position is reset to 0 so the array is back to zeros when the
                // caller continues.
                counts[labelled[pos]] = c;
                AddPartitions(counts, labelled, pos + 1, remaining - c, result);
            }
            counts[labelled[pos]] = 0;
        }
    }
}
