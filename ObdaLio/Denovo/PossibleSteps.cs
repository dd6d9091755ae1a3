/*
 * Builds the candidate edges of a spectrum graph for one spectrum and one DenovoScore, with
 * fragment masses as nodes. An edge joins a node to the fragment closest to that node's mass plus
 * or minus one mean residue mass or residue-pair mass, and it is kept only when SpecInfo.MassMatch
 * accepts it. Internal edges score the average intensity score of both ends plus a fixed step
 * score. Terminal edges start from the b or y ion offset, or end at the full-length ion, and add
 * ds.termScore. The constructor fills every array set at once, and GetBestPath hands the object to
 * DenovoRecurrence.
 */
using System;
using System.Collections.Generic;
using BaseLib.Mol;
using BaseLib.Util;

namespace ObdaLio.Denovo
{
    class PossibleSteps
    {
        /// <summary>
        /// Forward single-residue edges per fragment. oneSteps[i] holds residue indices into
        /// ds.aamass, and oneStepTargets[i] and oneStepScores[i] are parallel arrays with the
        /// destination fragment and edge score.
        /// </summary>
        internal int[][] oneSteps;
        internal double[][] oneStepScores;
        internal int[][] oneStepTargets;
        /// <summary>
        /// The same parallel layout for residue pairs, with indices into ds.dimass.
        /// </summary>
        internal int[][] twoSteps;
        internal double[][] twoStepScores;
        internal int[][] twoStepTargets;
        /// <summary>
        /// The same parallel layout for edges that go down in mass by one residue.
        /// </summary>
        internal int[][] backOneSteps;
        internal double[][] backOneStepScores;
        internal int[][] backOneStepTargets;

        /// <summary>
        /// Start edges from a peptide terminus. A false Isy entry is a b-series start indexed into
        /// ds.aamassNterm; a true entry is a y-series start indexed into ds.aamassCterm.
        /// </summary>
        internal int[] firstOneSteps;
        internal double[] firstOneStepScores;
        internal int[] firstOneStepTargets;
        internal bool[] firstOneStepIsy;

        /// <summary>
        /// Two-residue start edges, indexed into ds.dimass for both series.
        /// </summary>
        internal int[] firstTwoSteps;
        internal double[] firstTwoStepScores;
        internal int[] firstTwoStepTargets;
        internal bool[] firstTwoStepIsy;

        /// <summary>
        /// End edges that reach the full-length ion. A false Isy entry indexes ds.aamassCterm (b
        /// series); a true entry indexes ds.aamassNterm (y series).
        /// </summary>
        internal int[] lastOneSteps;
        internal double[] lastOneStepScores;
        internal int[] lastOneStepTargets;
        internal bool[] lastOneStepIsy;

        /// <summary>
        /// Two-residue end edges, indexed into ds.dimass.
        /// </summary>
        internal int[] lastTwoSteps;
        internal double[] lastTwoStepScores;
        internal int[] lastTwoStepTargets;
        internal bool[] lastTwoStepIsy;

        /// <summary>
        /// Each of the three steps reads only si and ds plus the arrays it fills itself, so the
        /// order does not change the results.
        /// </summary>
        internal PossibleSteps(SpecInfo si, DenovoScore ds)
        {
            CalcPossibleInternalSteps(si, ds);
            CalcPossibleFirstSteps(si, ds);
            CalcPossibleLastSteps(si, ds);
        }

        /// <summary>
        /// Every slot is filled, with empty arrays where a node is blocked, so callers can iterate
        /// any fragment index without null checks.
        /// </summary>
        private void CalcPossibleInternalSteps(SpecInfo si, DenovoScore ds)
        {
            int n = si.fragmentMasses.Length;
            oneSteps = new int[n][];
            oneStepScores = new double[n][];
            oneStepTargets = new int[n][];
            twoSteps = new int[n][];
            twoStepScores = new double[n][];
            twoStepTargets = new int[n][];
            backOneSteps = new int[n][];
            backOneStepScores = new double[n][];
            backOneStepTargets = new int[n][];
            for (int i = 0; i < n; i++)
            {
                // No forward single step starts from a node within 50 of peptideMass.
                if (si.fragmentMasses[i] >= si.peptideMass - 50)
                {
                    oneSteps[i] = new int[0];
                    oneStepScores[i] = new double[0];
                    oneStepTargets[i] = new int[0];
                }
                else
                    oneSteps[i] = GetPossibleInternalOneSteps(si, ds, i, out oneStepScores[i], out oneStepTargets[i]);
                // Pair steps are blocked within 100 of peptideMass. Otherwise, they receive this
                // node's one-step residue list, which is ascending because it is built in residue
                // order, as Array.BinarySearch requires.
                if (si.fragmentMasses[i] >= si.peptideMass - 100)
                {
                    twoSteps[i] = new int[0];
                    twoStepScores[i] = new double[0];
                    twoStepTargets[i] = new int[0];
                }
                else
                    twoSteps[i] = GetPossibleTwoSteps(si, ds, oneSteps[i], i, out twoStepScores[i], out twoStepTargets[i]);
                // Nodes at or below 50 get no backward steps.
                if (si.fragmentMasses[i] <= 50)
                {
                    backOneSteps[i] = new int[0];
                    backOneStepScores[i] = new double[0];
                    backOneStepTargets[i] = new int[0];
                }
                else
                    backOneSteps[i] = GetPossibleBackOneSteps(si, ds, i, out backOneStepScores[i], out backOneStepTargets[i]);
            }
        }

        private void CalcPossibleFirstSteps(SpecInfo si, DenovoScore ds)
        {
            // The first one-step residue list is passed on so the two-step search can reject pairs
            // it overlaps.
            firstOneSteps = GetPossibleFirstOneSteps(si, ds, out firstOneStepScores, out firstOneStepTargets, out firstOneStepIsy);
            firstTwoSteps = GetPossibleFirstTwoSteps(si, ds, firstOneSteps, out firstTwoStepScores, out firstTwoStepTargets, out firstTwoStepIsy);
        }

        private void CalcPossibleLastSteps(SpecInfo si, DenovoScore ds)
        {
            // Same pattern as the first steps, for path ends.
            lastOneSteps = GetPossibleLastOneSteps(si, ds, out lastOneStepScores, out lastOneStepTargets, out lastOneStepIsy);
            lastTwoSteps = GetPossibleLastTwoSteps(si, ds, lastOneSteps, out lastTwoStepScores, out lastTwoStepTargets, out lastTwoStepIsy);
        }

        /// <summary>
        /// Accepts a residue pair only if no residue in any decomposition listed in ds.diind[i] is
        /// already a valid one-step from this node. A pair edge therefore covers a gap that
        /// single-residue edges cannot bridge from here.
        /// </summary>
        private static int[] GetPossibleTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps, int index, out double[] linkScores, out int[] targets)
        {
            var isteps = new List<int>();
            var aatargets = new List<int>();
            var ascores = new List<double>();
            for (int i = 0; i < ds.dimass.Length; i++)
            {
                int[][] diind = ds.diind[i];
                bool isTotalMatch = true;
                foreach (int[] ind in diind)
                {
                    if (Array.BinarySearch(possibleOneSteps, ind[0]) >= 0)
                    {
                        isTotalMatch = false;
                        break;
                    }
                    if (Array.BinarySearch(possibleOneSteps, ind[1]) >= 0)
                    {
                        isTotalMatch = false;
                        break;
                    }
                }
                if (!isTotalMatch)
                    continue;
                // The pair mass is the mean of the entries in ds.dimass[i].
                double tot = si.fragmentMasses[index] + ArrayUtils.Mean(ds.dimass[i]);
                // The landing point must stay at least 50 below peptideMass, the same margin used
                // for single steps.
                if (tot > si.peptideMass - 50)
                    continue;
                int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                // Only the closest fragment is tried; if it fails the match, the pair is dropped.
                if (!si.MassMatch(si.fragmentMasses[target], tot, index, target))
                    continue;
                // For example, intensity scores 40 and 60 with twoStepScore 5 give 0.5 * (40 + 60)
                // + 5 = 55.
                double score = 0.5 * (si.intensityScores[index] + si.intensityScores[target]) + ds.twoStepScore;
                isteps.Add(i);
                aatargets.Add(target);
                ascores.Add(score);
            }
            linkScores = ascores.ToArray();
            targets = aatargets.ToArray();
            return isteps.ToArray();
        }

        /// <summary>
        /// Ends a path at the full-length ion by subtracting the pair mass from the b-series end
        /// (peptideMass minus water plus a proton) and the y-series end (peptideMass plus a
        /// proton). Both lists stay empty without a precursor mass.
        /// </summary>
        private static int[] GetPossibleLastTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps,
            out double[] linkScores, out int[] targets, out bool[] isY)
        {
            double massN = si.peptideMass - Molecule.massO - 2 * Molecule.massH + Molecule.massProton;
            double massC = si.peptideMass + Molecule.massProton;
            var isteps = new List<int>();
            var aatargets = new List<int>();
            var ascores = new List<double>();
            var isYs = new List<bool>();
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.dimass.Length; i++)
                {
                    int[][] diind = ds.diind[i];
                    bool isTotalMatch = true;
                    foreach (int[] ind in diind)
                    {
                        if (Array.BinarySearch(possibleOneSteps, ind[0]) >= 0)
                        {
                            isTotalMatch = false;
                            break;
                        }
                        if (Array.BinarySearch(possibleOneSteps, ind[1]) >= 0)
                        {
                            isTotalMatch = false;
                            break;
                        }
                    }
                    if (!isTotalMatch)
                        continue;
                    // Only one endpoint fragment exists, so it is passed as both MassMatch
                    // indices, and only its halved intensity score is added to termScore.
                    double tot = massN - ArrayUtils.Mean(ds.dimass[i]);
                    int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    // A negative index skips the rest of this iteration, including the y-series
                    // check for the same pair.
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.twoStepScore);
                        isYs.Add(false);
                    }
                    tot = massC - ArrayUtils.Mean(ds.dimass[i]);
                    target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.twoStepScore);
                        isYs.Add(true);
                    }
                }
            }
            linkScores = ascores.ToArray();
            targets = aatargets.ToArray();
            isY = isYs.ToArray();
            return isteps.ToArray();
        }

        /// <summary>
        /// Starts a path from the terminus: the b series at one proton plus the pair mass, and the
        /// y series at water plus a proton plus the pair mass. For example, a pair mean of 200
        /// targets about 201.007 for b and about 219.018 for y.
        /// </summary>
        private static int[] GetPossibleFirstTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps,
            out double[] linkScores, out int[] targets, out bool[] isY)
        {
            double massN = Molecule.massProton;
            double massC = Molecule.massO + 2 * Molecule.massH + Molecule.massProton;
            var isteps = new List<int>();
            var aatargets = new List<int>();
            var ascores = new List<double>();
            var isYs = new List<bool>();
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.dimass.Length; i++)
                {
                    int[][] diind = ds.diind[i];
                    bool isTotalMatch = true;
                    foreach (int[] ind in diind)
                    {
                        if (Array.BinarySearch(possibleOneSteps, ind[0]) >= 0)
                        {
                            isTotalMatch = false;
                            break;
                        }
                        if (Array.BinarySearch(possibleOneSteps, ind[1]) >= 0)
                        {
                            isTotalMatch = false;
                            break;
                        }
                    }
                    if (!isTotalMatch)
                        continue;
                    double tot = massN + ArrayUtils.Mean(ds.dimass[i]);
                    int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.twoStepScore);
                        isYs.Add(false);
                    }
                    tot = massC + ArrayUtils.Mean(ds.dimass[i]);
                    target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    // A negative y-series index only ends this pair's iteration; a b-series edge
                    // already added remains.
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.twoStepScore);
                        isYs.Add(true);
                    }
                }
            }
            linkScores = ascores.ToArray();
            targets = aatargets.ToArray();
            isY = isYs.ToArray();
            return isteps.ToArray();
        }

        /// <summary>
        /// Steps down by one mean residue mass. Landing points below 50 are skipped, in line with
        /// the cutoff that gives nodes at or below 50 no back steps.
        /// </summary>
        private static int[] GetPossibleBackOneSteps(SpecInfo si, DenovoScore ds, int index,
            out double[] linkScores, out int[] targets)
        {
            var isteps = new List<int>();
            var aatargets = new List<int>();
            var ascores = new List<double>();
            for (int i = 0; i < ds.aamass.Length; i++)
            {
                // The score has the same form as a forward step: half the sum of both ends'
                // intensity scores plus ds.oneStepScore.
                double tot = si.fragmentMasses[index] - ArrayUtils.Mean(ds.aamass[i]);
                if (tot < 50)
                    continue;
                int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                if (target < 0)
                    continue;
                if (si.MassMatch(si.fragmentMasses[target], tot, index, target))
                {
                    isteps.Add(i);
                    aatargets.Add(target);
                    ascores.Add(0.5 * (si.intensityScores[index] + si.intensityScores[target]) + ds.oneStepScore);
                }
            }
            linkScores = ascores.ToArray();
            targets = aatargets.ToArray();
            return isteps.ToArray();
        }

        /// <summary>
        /// Forward single-residue steps. The mean residue mass is added, landings above peptideMass
        /// minus 50 are skipped, and edges are scored as both ends' mean intensity score plus
        /// ds.oneStepScore.
        /// </summary>
        private static int[] GetPossibleInternalOneSteps(SpecInfo si, DenovoScore ds, int index,
            out double[] linkScores, out int[] targets)
        {
            var isteps = new List<int>();
            var aatargets = new List<int>();
            var ascores = new List<double>();
            for (int i = 0; i < ds.aamass.Length; i++)
            {
                double tot = si.fragmentMasses[index] + ArrayUtils.Mean(ds.aamass[i]);
                if (tot > si.peptideMass - 50)
                    continue;
                int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                if (target < 0)
                    continue;
                if (si.MassMatch(si.fragmentMasses[target], tot, index, target))
                {
                    isteps.Add(i);
                    aatargets.Add(target);
                    ascores.Add(0.5 * (si.intensityScores[index] + si.intensityScores[target]) + ds.oneStepScore);
                }
            }
            linkScores = ascores.ToArray();
            targets = aatargets.ToArray();
            return isteps.ToArray();
        }

        /// <summary>
        /// The b-series end subtracts a C-terminal residue and the y-series end subtracts an
        /// N-terminal residue, because the last residue reached in each direction sits at that
        /// terminus. Each uses the matching terminal step score.
        /// </summary>
        private static int[] GetPossibleLastOneSteps(SpecInfo si, DenovoScore ds, out double[] linkScores,
            out int[] targets, out bool[] isY)
        {
            var isteps = new List<int>();
            // For example, peptideMass 1000 gives massN of about 1000 - 18.011 + 1.007 = 982.997
            // and massC of about 1001.007.
            double massN = si.peptideMass - Molecule.massO - 2 * Molecule.massH + Molecule.massProton;
            double massC = si.peptideMass + Molecule.massProton;
            var aatargets = new List<int>();
            var ascores = new List<double>();
            var isYs = new List<bool>();
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.aamassCterm.Length; i++)
                {
                    // A b-series end fragment must lie near the full b ion minus the C-terminal
                    // residue.
                    double tot = massN - ArrayUtils.Mean(ds.aamassCterm[i]);
                    int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isYs.Add(false);
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreCterm);
                    }
                }
                for (int i = 0; i < ds.aamassNterm.Length; i++)
                {
                    // A y-series end fragment must lie near the full y ion minus the N-terminal
                    // residue.
                    double tot = massC - ArrayUtils.Mean(ds.aamassNterm[i]);
                    int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isYs.Add(true);
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreNterm);
                    }
                }
            }
            targets = aatargets.ToArray();
            linkScores = ascores.ToArray();
            isY = isYs.ToArray();
            return isteps.ToArray();
        }

        /// <summary>
        /// Mirrors the last steps. The b series adds an N-terminal residue to one proton, and the y
        /// series adds a C-terminal residue to water plus a proton. Both lists stay empty without a
        /// precursor mass.
        /// </summary>
        private static int[] GetPossibleFirstOneSteps(SpecInfo si, DenovoScore ds, out double[] linkScores,
            out int[] targets, out bool[] isY)
        {
            var isteps = new List<int>();
            double massN = Molecule.massProton;
            double massC = Molecule.massO + 2 * Molecule.massH + Molecule.massProton;
            var aatargets = new List<int>();
            var ascores = new List<double>();
            var isYs = new List<bool>();
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.aamassNterm.Length; i++)
                {
                    // For example, an N-terminal residue mean of 100 targets a fragment near
                    // 101.007.
                    double tot = massN + ArrayUtils.Mean(ds.aamassNterm[i]);
                    int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isYs.Add(false);
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreNterm);
                    }
                }
                for (int i = 0; i < ds.aamassCterm.Length; i++)
                {
                    // For example, a C-terminal residue mean of 100 targets a fragment near
                    // 119.018.
                    double tot = massC + ArrayUtils.Mean(ds.aamassCterm[i]);
                    int target = ArrayUtils.ClosestIndex(si.fragmentMasses, tot);
                    if (target < 0)
                        continue;
                    if (si.MassMatch(si.fragmentMasses[target], tot, target, target))
                    {
                        isYs.Add(true);
                        isteps.Add(i);
                        aatargets.Add(target);
                        ascores.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreCterm);
                    }
                }
            }
            targets = aatargets.ToArray();
            linkScores = ascores.ToArray();
            isY = isYs.ToArray();
            return isteps.ToArray();
        }
    }

    /// <summary>
    /// Holds a resolved residue pair as two residue indices and a complementary node index, all set
    /// once at construction.
    /// </summary>
    class ResolvedTwoStep
    {
        internal int aaind1;
        internal int aaind2;
        int complementaryNodeIndex;

        internal ResolvedTwoStep(int aaind1, int aaind2, int complementaryNodeIndex)
        {
            this.aaind1 = aaind1;
            this.aaind2 = aaind2;
            this.complementaryNodeIndex = complementaryNodeIndex;
        }
    }
}
