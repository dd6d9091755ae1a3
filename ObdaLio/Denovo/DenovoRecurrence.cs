/*
 * Searches depth-first over every way of extending a SequencePath through the step tables in
 * PossibleSteps, and keeps the best-scoring complete path in BestPath. Recur scores the incoming
 * path if its LastScore is positive, then branches on one-steps, on two-steps when fewer than
 * three internal two-steps have been used, and on terminal steps. Terminal extensions are scored
 * but never extended further. Callers construct the object, call Recur on a starting path, and
 * then read BestPath, which stays null if no path ever scored above zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using BaseLib.Mol;

namespace ObdaLio.Denovo
{
    public class DenovoRecurrence
    {
        /// <summary>
        /// Caps how many internal two-step additions a single path may carry, which limits how much
        /// the search branches.
        /// </summary>
        private const int maxInternalTwoStepCount = 3;

        private readonly SpecInfo si;
        private readonly PossibleSteps ps;
        private readonly DenovoScore ds;
        private readonly Enzyme[] enzymes;
        private readonly EnzymeMode enzymeMode;
        private readonly double probNorm;
        /// <summary>
        /// Shared with the caller and passed into every CalcAdditionalScores call.
        /// </summary>
        private readonly Dictionary<Tuple<int, int>,int[][][]> indexCache;

        internal SequencePath BestPath { get; private set; }

        internal DenovoRecurrence(PossibleSteps ps, SpecInfo si, DenovoScore ds, Enzyme[] enzymes, EnzymeMode enzymeMode, double probNorm, Dictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            this.si = si;
            this.ps = ps;
            this.ds = ds;
            this.enzymes = enzymes;
            this.enzymeMode = enzymeMode;
            this.probNorm = probNorm;
            this.indexCache = indexCache;
        }

        internal void Recur(SequencePath path)
        {
            // Additional scores are computed only for paths whose last step scored positive. The
            // replacement test is strict, so on equal totals the first path found is kept.
            if (path.LastScore > 0)
            {
                path.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);
                if (BestPath == null || path.TotalScore > BestPath.TotalScore)
                {
                    BestPath = path;
                }
            }

            int nodei = path.LastNode;
            for (int i = 0; i < ps.oneSteps[nodei].Length; i++)
            {
                // Each branch works on its own Clone of the path rather than on the parent object,
                // so sibling branches start from the same state.
                SequencePath newPath = (SequencePath)path.Clone();
                newPath.Add(ps.oneSteps[nodei][i], ps.oneStepScores[nodei][i], ps.oneStepTargets[nodei][i], false);
                Recur(newPath);
            }
            if (path.InternalTwoStepCount < maxInternalTwoStepCount)
            {
                for (int i = 0; i < ps.twoSteps[nodei].Length; i++)
                {
                    SequencePath newPath = (SequencePath)path.Clone();
                    newPath.Add(ps.twoSteps[nodei][i], ps.twoStepScores[nodei][i], ps.twoStepTargets[nodei][i], true);
                    Recur(newPath);
                }
            }
            for (int i = 0; i < ps.lastOneSteps.Length; i++)
            {
                // A terminal step applies only where its target is the path's current last node.
                if (path.LastNode != ps.lastOneStepTargets[i])
                {
                    continue;
                }
                // Once a path has a start, a terminal step must agree with it on IsYStart.
                if (path.HasStart && path.IsYStart != ps.lastOneStepIsy[i])
                {
                    continue;
                }
                SequencePath newPath = (SequencePath)path.Clone();
                newPath.AddLast(ps.lastOneSteps[i], ps.lastOneStepScores[i], ps.lastOneStepTargets[i], ps.lastOneStepIsy[i], false);
                // Terminal extensions are not passed to Recur; they are only scored here, against
                // BestPath.
                if (newPath.LastScore > 0)
                {
                    newPath.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);
                    if (BestPath == null || newPath.TotalScore > BestPath.TotalScore)
                    {
                        BestPath = newPath;
                    }
                }
            }
            for (int i = 0; i < ps.lastTwoSteps.Length; i++)
            {
                if (path.LastNode != ps.lastTwoStepTargets[i])
                {
                    continue;
                }
                if (path.HasStart && path.IsYStart != ps.lastTwoStepIsy[i])
                {
                    continue;
                }
                SequencePath newPath = (SequencePath)path.Clone();
                newPath.AddLast(ps.lastTwoSteps[i], ps.lastTwoStepScores[i], ps.lastTwoStepTargets[i], ps.lastTwoStepIsy[i], true);
                if (newPath.LastScore > 0)
                {
                    newPath.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);
                    if (BestPath == null || newPath.TotalScore > BestPath.TotalScore)
                    {
                        BestPath = newPath;
                    }
                }
            }
        }
    }
}
