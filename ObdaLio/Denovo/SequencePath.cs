/*
 * Holds one candidate de novo peptide as a chain of fragment-peak indices joined by residue links,
 * plus optional start and end links that have no peak of their own, and scores it. Paths are built
 * by the constructors, Add and AddLast, and copied with Clone. CalcAdditionalScores must run
 * before TotalScore, GetSequence or the terminal-mass getters give results that match the path.
 * That call resolves two-residue gaps against complement peaks, decides whether the peaks read as
 * y or b ions, adds complement, enzyme and a2 bonuses, and checks the precursor mass. The per-step
 * lists stay parallel to each other and to Nodes, and ambiguous positions print as {X|Y}.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;

namespace ObdaLio.Denovo
{
    /// <summary>
    /// A path through the sequence graph that represents a denovo sequence
    /// </summary>
    class SequencePath : ICloneable
    {
        /// <summary>
        /// Added to the summed mass of the first two residues to give the a2 ion mass: one proton
        /// is added and one carbon and one oxygen (CO) are removed.
        /// </summary>
        private static readonly double a2Offset = Molecule.massProton - Molecule.massC - Molecule.massO;

        /// <summary>
        /// Direction of the path: true means its peaks are read as C-terminal ions. It starts true
        /// and is reset by CalcComplementScore, so GetSequence and the terminal getters depend on
        /// that call having run.
        /// </summary>
        private bool isY = true;
        
        /// <summary>
        /// If true, it is c-terminal fragment. Only valid if aaIndStart != -1
        /// </summary>
        internal bool IsYStart { get; private set; }
        /// <summary>
        /// Direction of the end link, set only by AddLast. When true the end residue comes from the
        /// N-terminal tables, the opposite pairing from IsYStart.
        /// </summary>
        private bool isYEnd;

        /// <summary>
        /// -1 means there is no start link. A start link is a residue step before Nodes[0] with no
        /// peak of its own, and only the single-step constructor sets it.
        /// </summary>
        private int aaIndStart = -1;
        private bool isTwoStepStart;
        private double linkScoreStart;
        /// <summary>
        /// Set by CloseStartTwoStep when the start link is a two-step and a complement peak decides
        /// its two residues; null otherwise.
        /// </summary>
        private ResolvedTwoStep resolvedTwoStepStart;

        /// <summary>
        /// -1 means there is no end link; AddLast sets a residue step after the last node.
        /// </summary>
        private int aaIndEnd = -1;
        private bool isTwoStepEnd;
        private double linkScoreEnd;
        private ResolvedTwoStep resolvedTwoStepEnd;

        /// <summary>
        /// Peaks that are explained by this sequence
        /// </summary>
        internal List<int> Nodes { get; private set; }
        /// <summary>
        /// Internal steps: entry i links Nodes[i] to Nodes[i + 1]. aaInds, isTwoStep and linkScores
        /// grow together in Add, so each has one entry fewer than Nodes.
        /// </summary>
        private List<int> aaInds = new List<int>();
        private List<bool> isTwoStep = new List<bool>();
        private List<double> linkScores = new List<double>();
        /// <summary>
        /// Rebuilt by CloseInternalTwoSteps with one entry per internal step, null for a one-step
        /// or an unresolved two-step, so it is indexed alongside aaInds.
        /// </summary>
        private List<ResolvedTwoStep> resolvedTwoSteps = new List<ResolvedTwoStep>();
        /// <summary>
        /// Total score of the paths without considering complement ions and enzyme predictions
        /// </summary>
        internal double SumScore { get; private set; }
        /// <summary>
        /// Bonus terms written by CalcAdditionalScores and added together in TotalScore.
        /// </summary>
        private double complementScore;
        private double proteaseScore;
        private double a2Score;
        internal int InternalTwoStepCount { get; private set; }
        /// <summary>
        /// Difference between the precursor mass and the nearest candidate full-sequence mass; NaN
        /// unless both terminal links exist.
        /// </summary>
        private double massError;
        /// <summary>
        /// When true, TotalScore returns 0 whatever the other terms are.
        /// </summary>
        private bool wrongMass;

        /// <summary>
        /// Used only by Clone, which sets the other fields through its initializer.
        /// </summary>
        private SequencePath()
        {
            Nodes = new List<int>();
        }

        /// <summary>
        /// Two-peak path with one internal one-step link from node to targetNode via residue
        /// linkWhich; its link score starts SumScore.
        /// </summary>
        internal SequencePath(int node, int linkWhich, double linkScore, int targetNode)
        {
            Nodes = new List<int> {node, targetNode};
            isTwoStep.Add(false);
            aaInds.Add(linkWhich);
            linkScores.Add(linkScore);
            SumScore = linkScore;
        }
        /// <summary>
        /// Special constructor that generates an y-path with a single step
        /// </summary>
        internal SequencePath(int linkWhich, double linkScore, int targetNode, bool isy, bool twoStep)
        {
            // The lone node is the link's target. The residue before it has no peak, so it is
            // stored as the start link and the internal step lists stay empty.
            Nodes = new List<int> { targetNode };
            aaIndStart = linkWhich;
            isTwoStepStart = twoStep;
            linkScoreStart = linkScore;
            IsYStart = isy;
            SumScore = linkScore;
        }

        /// <summary>
        /// 1 for each one-step and 2 for each two-step
        /// </summary>
        internal double StepCount
        {
            get
            {
                // Example: a start one-step, internal steps one, two and one, and an end two-step
                // give 1 + 4 + 2 = 7.
                int stepCount = 0;
                if (aaIndStart != -1)
                {
                    stepCount += isTwoStepStart ? 2 : 1;
                }
                if (aaIndEnd != -1)
                {
                    stepCount += isTwoStepEnd ? 2 : 1;
                }
                foreach (var t in isTwoStep)
                {
                    stepCount += t ? 2 : 1;
                }
                return stepCount;
            }
        }

        internal double TotalScore
        {
            get
            {
                if (wrongMass)
                {
                    return 0;
                }
                // Longer paths pay log10 of their step count. Example: summed terms of 6.0 over 10
                // steps give 6.0 - 1.0 = 5.0; the penalty grows slowly, so extra links still pay
                // if they score.
                return SumScore + complementScore + proteaseScore + a2Score - Math.Log10(StepCount);
            }
        }

        /// <summary>
        /// Score from last residue to next ion
        /// </summary>
        internal double LastScore
        {
            get
            {
                // The end link is the most recent step, then the last internal link. A path with
                // only a start link falls back to the start score.
                if (aaIndEnd != -1) return linkScoreEnd;
                return linkScores.Count > 0 ? linkScores[linkScores.Count - 1] : linkScoreStart;
            }
        }
        /// <summary>
        /// Number of two-step links in the path, including the completion ion links
        /// </summary>
        internal int TotalTwoStepCount
        {
            get
            {
                // Add keeps InternalTwoStepCount; the terminal links are set outside Add, so they
                // are counted here.
                int count = InternalTwoStepCount;
                if (aaIndStart != -1 && isTwoStepStart) count++;
                if (aaIndEnd != -1 && isTwoStepEnd) count++;
                return count;
            }
        }

        internal int LastNode
        {
            get
            {
                // The end link adds no node, so this is the last peak even when an end link
                // exists.
                return Nodes[Nodes.Count - 1];
            }
        }

        internal bool HasStart
        {
            get { return aaIndStart != -1; }
        }

        public object Clone()
        {
            // The lists are copied, so Add on the clone leaves the original unchanged. The
            // ResolvedTwoStep objects themselves are shared between both paths. massError is left
            // at its default until CheckProteinMass runs on the clone.
            var ret = new SequencePath
                          {
                              Nodes = new List<int>(Nodes),
                              isTwoStep = new List<bool>(isTwoStep),
                              aaInds = new List<int>(aaInds),
                              linkScores = new List<double>(linkScores),
                              resolvedTwoSteps = new List<ResolvedTwoStep>(resolvedTwoSteps),
                              SumScore = SumScore,
                              complementScore = complementScore,
                              proteaseScore = proteaseScore,
                              a2Score = a2Score,
                              isY = isY,
                              aaIndStart = aaIndStart,
                              isTwoStepStart = isTwoStepStart,
                              linkScoreStart = linkScoreStart,
                              IsYStart = IsYStart,
                              aaIndEnd = aaIndEnd,
                              isTwoStepEnd = isTwoStepEnd,
                              linkScoreEnd = linkScoreEnd,
                              isYEnd = isYEnd,
                              resolvedTwoStepStart = resolvedTwoStepStart,
                              resolvedTwoStepEnd = resolvedTwoStepEnd,
                              InternalTwoStepCount = InternalTwoStepCount,
                              wrongMass = wrongMass
                          };
            return ret;
        }

        internal void Add(int linkWhich1, double linkScore, int targetNode, bool twoStep1)
        {
            // Appends one internal step. The new link joins the previous last node to targetNode,
            // which becomes the new last node.
            aaInds.Add(linkWhich1);
            linkScores.Add(linkScore);
            Nodes.Add(targetNode);
            SumScore += linkScore;
            isTwoStep.Add(twoStep1);
            if (twoStep1)
            {
                // Kept as steps are added, so TotalTwoStepCount needs no scan.
                InternalTwoStepCount++;
            }
        }

        internal void CalcAdditionalScores(SpecInfo si, PossibleSteps ps, DenovoScore ds, Dictionary<Tuple<int, int>, int[][][]> indexCache, Enzyme[] enzymes, EnzymeMode enzymeMode, double probNorm)
        {
            // Order matters. The complement pass resets and refills the resolved two-steps and
            // sets isY, and the protease, a2 and mass checks then read both.
            CalcComplementScore(si, ds, indexCache);
            CalcProteaseScore(enzymes, enzymeMode, ds, probNorm);
            CalcA2Score(ds, si);
            CheckProteinMass(ds, si);
        }

        private void CheckProteinMass(DenovoScore ds, SpecInfo si)
        {
            massError = Double.NaN;
            // A full peptide mass is defined only when links cover both termini.
            if (aaIndEnd == -1 || aaIndStart == -1)
                return;

            // Candidate full masses start at one water. Each step combines every current candidate
            // with each of its residue-mass alternatives.
            double[] mass = new[] { Molecule.massWater };
            // The start link's terminal table follows its direction: the C-terminal table for a y
            // start, the N-terminal table otherwise.
            ProcessMasses(ref mass, ds, isTwoStepStart, resolvedTwoStepStart, aaIndStart, IsYStart?'c':'n');
            for(int i=0; i<isTwoStep.Count; i++)
            {
                ProcessMasses(ref mass, ds, isTwoStep[i], resolvedTwoSteps[i], aaInds[i], '0');
            }
            // The end link uses the opposite pairing: the N-terminal table for a y end.
            ProcessMasses(ref mass, ds, isTwoStepEnd, resolvedTwoStepEnd, aaIndEnd, isYEnd?'n':'c');

            // Only the candidate nearest the precursor counts. Example: precursor 1000.0 with
            // candidates 999.2 and 1000.3 gives massError -0.3.
            int closest = ArrayUtils.ClosestIndex(mass, si.peptideMass);
            massError = si.peptideMass - mass[closest];
            // The tolerance is six times the precursor mass error. With an error of 0.01, a gap of
            // 0.05 passes and 0.07 sets wrongMass. When the error is NaN the flag keeps its
            // earlier value.
            if(!Double.IsNaN(si.peptideMassError))
                wrongMass = Math.Abs(massError) > (6 * si.peptideMassError);
        }

        private static void ProcessMasses(ref double[] mass, DenovoScore ds, bool isTwoStep1, ResolvedTwoStep resolvedTwoStep1, int aaInd1, char nc0)
        {
            if (isTwoStep1)
            {
                // A resolved two-step adds its two single residues, each with its own mass
                // alternatives.
                if (resolvedTwoStep1 != null)
                {
                    mass = AddMasses(mass, ds.aamass[resolvedTwoStep1.aaind1]);
                    mass = AddMasses(mass, ds.aamass[resolvedTwoStep1.aaind2]);
                }
                else
                {
                    // An unresolved two-step adds the pair's combined masses from the dipeptide
                    // table.
                    mass = AddMasses(mass, ds.dimass[aaInd1]);
                }
            }
            else
            {
                double[] mass2;
                // 'n' and 'c' select terminal-modified residue masses, and '0' selects plain
                // masses for internal steps.
                switch (nc0)
                {
                    case 'n':
                        mass2 = ds.aamassNterm[aaInd1];
                        break;
                    case 'c':
                        mass2 = ds.aamassCterm[aaInd1];
                        break;
                    case '0':
                        mass2 = ds.aamass[aaInd1];
                        break;
                    // Callers pass only 'n', 'c' or '0'.
                    default: throw new Exception("Never get here.");
                }
                mass = AddMasses(mass, mass2);
            }
        }

        private static double[] AddMasses(IEnumerable<double> m1, IEnumerable<double> m2)
        {
            // Every mass in m1 is summed with every mass in m2, so there can be as many results as
            // the product of the two lengths before ArrayUtils.UniqueValues. Example: {18.0, 19.0}
            // with {71.0} gives {89.0, 90.0}.
            var ret = new List<double>();
            foreach (double d1 in m1)
            {
                foreach (double d2 in m2)
                {
                    ret.Add(d1 + d2);
                }
            }
            return ArrayUtils.UniqueValues(ret.ToArray());
        }

        private void CalcA2Score(DenovoScore ds, SpecInfo si)
        {
            // Reset first, so a value from an earlier scoring never carries over.
            a2Score = 0;
            double firstTwoMasses = GetFirstTwoMasses(ds);
            if (Double.IsNaN(firstTwoMasses))
            {
                return;
            }
            // Example: residues summing to 200.0 give about 200.0 + 1.007 - 27.995 = 173.012.
            double m = firstTwoMasses + a2Offset;
            int ind = ArrayUtils.ClosestIndex(si.fragmentMasses, m);
            // A peak already used as a path node earns no extra credit. List.BinarySearch needs
            // Nodes sorted in ascending order.
            if (Nodes.BinarySearch(ind) >= 0)
            {
                return;
            }
            // MassMatch decides the tolerance; the bonus is the matched peak's intensity score.
            if (ind >= 0 && si.MassMatch(si.fragmentMasses[ind], m, ind, ind))
            {
                double intens = si.intensityScores[ind];
                a2Score = intens;
            }
        }

        /// <summary>
        /// Returns the summed mass of the two N-terminal residues. It returns NaN when the
        /// N-terminal link is missing, no internal step borders it, or a bordering two-step is
        /// unresolved. Alternatives are collapsed with ArrayUtils.Mean, and unresolved dipeptides
        /// with ArrayUtils.Median.
        /// </summary>
        private double GetFirstTwoMasses(DenovoScore ds)
        {
            // For y paths the N-terminus is at the end link; for b paths it is at the start link.
            if (isY)
            {
                if (aaIndEnd == -1)
                {
                    return Double.NaN;
                }
                // A two-step end link holds both N-terminal residues by itself.
                if (isTwoStepEnd)
                {
                    return resolvedTwoStepEnd != null
                               ? ArrayUtils.Mean(ds.aamass[resolvedTwoStepEnd.aaind1]) +
                                 ArrayUtils.Mean(ds.aamass[resolvedTwoStepEnd.aaind2])
                               : ArrayUtils.Median(ds.dimass[aaIndEnd]);
                }
                if (isTwoStep.Count == 0)
                {
                    return Double.NaN;
                }
                if (isTwoStep[isTwoStep.Count - 1])
                {
                    var ts = resolvedTwoSteps[isTwoStep.Count - 1];
                    if (ts == null)
                    {
                        return Double.NaN;
                    }
                    // The second residue of the last internal pair sits next to the end residue.
                    return ArrayUtils.Mean(ds.aamass[ts.aaind2]) + ArrayUtils.Mean(ds.aamassNterm[aaIndEnd]);
                }
                return ArrayUtils.Mean(ds.aamass[aaInds[aaInds.Count - 1]]) + ArrayUtils.Mean(ds.aamassNterm[aaIndEnd]);
            }
            if (aaIndStart == -1)
            {
                return Double.NaN;
            }
            // A two-step start link likewise holds both N-terminal residues of a b path.
            if (isTwoStepStart)
            {
                return resolvedTwoStepStart != null
                               ? ArrayUtils.Mean(ds.aamass[resolvedTwoStepStart.aaind1]) +
                                 ArrayUtils.Mean(ds.aamass[resolvedTwoStepStart.aaind2])
                               : ArrayUtils.Median(ds.dimass[aaIndStart]);
            }
            if (isTwoStep.Count == 0)
            {
                return Double.NaN;
            }
            if (isTwoStep[0])
            {
                var ts = resolvedTwoSteps[0];
                if (ts == null)
                {
                    return Double.NaN;
                }
                // Here the first residue of the pair is the one next to the start residue.
                return ArrayUtils.Mean(ds.aamass[ts.aaind1]) + ArrayUtils.Mean(ds.aamassNterm[aaIndStart]);
            }
            return ArrayUtils.Mean(ds.aamass[aaInds[0]]) + ArrayUtils.Mean(ds.aamassNterm[aaIndStart]);
        }

        private void CalcComplementScore(SpecInfo si, DenovoScore ds, IDictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            // All derived state is reset, so scoring the same path or a clone again starts from
            // zero.
            complementScore = 0;
            resolvedTwoStepStart = null;
            resolvedTwoStepEnd = null;
            resolvedTwoSteps.Clear();
            double ionScore = 0;
            var complList = new List<int>();
            // ionScore sums the path's own peaks and complementScore the complement peaks found
            // for them. The two are compared below to choose the direction.
            foreach (int i in Nodes)
            {
                ionScore += si.intensityScores[i];
                int ind = GetComplementIndex(i, si);
                if (ind >= 0)
                {
                    complementScore += si.intensityScores[ind];
                    complList.Add(ind);
                }
            }
            complList.Sort();
            // The two-step closures add to the complement score and fill the resolved-step fields.
            complementScore += CloseInternalTwoSteps(ds, si, indexCache);
            complementScore += CloseStartTwoStep(ds, si);
            complementScore += CloseEndTwoStep(ds, si);
            // A terminal link decides the direction, and the start link takes precedence over the
            // end link.
            if (aaIndStart != -1)
            {
                isY = IsYStart;
            }
            else if (aaIndEnd != -1)
            {
                isY = isYEnd;
            }
            else
            {
                // With no terminal links, the stronger series wins. Example: own peaks 4.2 against
                // complements 3.1 read the path as y ions, and ties also go to y.
                isY = (ionScore) >= complementScore;
            }
        }

        private void CalcProteaseScore(IEnumerable<Enzyme> enzymes, EnzymeMode enzymeMode, DenovoScore ds, double probNorm)
        {
            proteaseScore = 0;
            // Only specific digestion earns a bonus.
            if (enzymeMode != EnzymeMode.Specific)
            {
                return;
            }
            foreach (Enzyme e in enzymes)
            {
                // Which end is C- or N-terminal depends on isY, so this runs after
                // CalcComplementScore. Each list is null when that terminus has no link.
                var ctermCleav = GetCtermAa(ds);
                var ntermCleav = GetNtermAa(ds);
                if ((ctermCleav != null && CleavesCterm(e, ctermCleav)) || (ntermCleav != null && CleavesNterm(e, ntermCleav)))
                {
                    // One matching enzyme is enough. Example: probNorm 1.0 gives log10(1.05),
                    // about 0.021.
                    proteaseScore = Math.Log10(1.05 * probNorm);
                    return;
                }
            }
        }

        private static bool CleavesCterm(Enzyme enzyme, IEnumerable<string> aas)
        {
            foreach(string s in aas)
            {
                // Only the first character of each alternative letter string is tested.
                if(enzyme.CleavesAnyCterm(s[0]))
                    return true;
            }
            return false;
        }

        private static bool CleavesNterm(Enzyme enzyme, IEnumerable<string> aas)
        {
            foreach (string s in aas)
            {
                // Any alternative whose first letter the enzyme cleaves on its N-terminal side
                // counts.
                if (enzyme.CleavesAnyNterm(s[0]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Cumulative score of links from the start ion to the remaining of the peptide
        /// </summary>
        private double CloseStartTwoStep(DenovoScore ds, SpecInfo si)
        {
            double tssCloseScore = 0;
            if (isTwoStepStart)
            {
                // The two-step lies before the first node. The complement of that node's mass is
                // the anchor, and each candidate residue mass is added to it.
                int j = Nodes[0];
                int k = aaIndStart;
                // the index of the ion combined with the index of the amino acid
                int[][] ind = ds.diind[k];
                // the mass of the ion to which the denovo path links to
                double massEnd = si.fragmentMasses[j];
                // which is the complement of the (not included) start ion:
                double complStart = GetComplementMass(massEnd, si.peptideMass);
                double max = 0;
                int maxInd = -1;
                int maxInd2 = -1;
                int maxInd3 = -1;
                // Each pair a in the dipeptide's table has two residues b, and each residue may
                // have several masses. A peak at the anchor plus one residue mass shows which
                // residue comes first.
                for (int a = 0; a < ind.Length; a++)
                {
                    for (int b = 0; b < 2; b++)
                    {
                        for (int cInd = 0; cInd < ds.aamass[ind[a][b]].Length; cInd++)
                        {
                            double c = ds.aamass[ind[a][b]][cInd];
                            double m = complStart + c;
                            int testInd = ArrayUtils.ClosestIndex(si.fragmentMasses, m);
                            // If the nearest peak is a path node the next-nearest is tried; if
                            // that is also a node, this mass is skipped.
                            if (Nodes.BinarySearch(testInd) >=0)
                            {
                                testInd = NextToClosestIndex(si.fragmentMasses, m, testInd);
                                if (Nodes.BinarySearch(testInd) >= 0)
                                {
                                    continue;
                                }
                            }
                            if (testInd >= 0 && si.MassMatch(si.fragmentMasses[testInd], m, testInd, testInd))
                            {
                                double intens = si.intensityScores[testInd];
                                if (intens > max)
                                {
                                    max = intens;
                                    maxInd = a;
                                    maxInd2 = b;
                                    maxInd3 = testInd;
                                }
                            }
                        }
                    }
                }
                // The penalty log10(2 × pairs) pays for the number of residues tried. With 3 pairs
                // it is log10(6), about 0.78, so a best intensity of 1.0 adds about 0.22 and 0.7
                // adds nothing.
                if (max - Math.Log10(2.0 * ind.Length) > 0)
                {
                    tssCloseScore += max - Math.Log10(2.0 * ind.Length);
                    // maxInd2 names the residue the peak matched; its partner in the pair is
                    // stored first, as aaind1.
                    resolvedTwoStepStart = new ResolvedTwoStep(ind[maxInd][1 - maxInd2], ind[maxInd][maxInd2], maxInd3);
                }
            }
            return tssCloseScore;
        }

        /// <summary>
        /// Cumulative score of links from the end ion to the remaining of the peptide
        /// </summary>
        private double CloseEndTwoStep(DenovoScore ds, SpecInfo si)
        {
            double tssCloseScore = 0;
            if (isTwoStepEnd)
            {
                int j = Nodes[Nodes.Count - 1];
                int k = aaIndEnd;
                // the index of the ion combined with the index of the amino acid
                int[][] ind = ds.diind[k];
                // the mass of the ion to which the denovo path links to
                double massEnd = si.fragmentMasses[j];
                // which is the complement of the (not included) start ion:
                double complStart = GetComplementMass(massEnd, si.peptideMass);
                double max = 0;
                int maxInd = -1;
                int maxInd2 = -1;
                int maxInd3 = -1;
                for (int a = 0; a < ind.Length; a++)
                {
                    for (int b = 0; b < 2; b++)
                    {
                        for (int cInd = 0; cInd < ds.aamass[ind[a][b]].Length; cInd++)
                        {
                            double c = ds.aamass[ind[a][b]][cInd];
                            // For the end link the residue mass is subtracted from the anchor.
                            double m = complStart - c;
                            int testInd = ArrayUtils.ClosestIndex(si.fragmentMasses, m);
                            if (Nodes.BinarySearch(testInd) >= 0)
                            {
                                testInd = NextToClosestIndex(si.fragmentMasses, m, testInd);
                                if (Nodes.BinarySearch(testInd) >= 0)
                                {
                                    continue;
                                }
                            }
                            if (testInd >= 0 && si.MassMatch(si.fragmentMasses[testInd], m, testInd, testInd))
                            {
                                double intens = si.intensityScores[testInd];
                                if (intens > max)
                                {
                                    max = intens;
                                    maxInd = a;
                                    maxInd2 = b;
                                    maxInd3 = testInd;
                                }
                            }
                        }
                    }
                }
                // A resolved end adds 2 × oneStepScore - twoStepScore plus the peak intensity,
                // with no count penalty. Example: 1.0, 1.5 and 0.8 give 2.0 - 1.5 + 0.8 = 1.3.
                if (max > 0)
                {
                    tssCloseScore += 2 * ds.oneStepScore - ds.twoStepScore + max;

                    // Here the matched residue is stored first and its partner second, the reverse
                    // of the start case.
                    resolvedTwoStepEnd = new ResolvedTwoStep(ind[maxInd][maxInd2], ind[maxInd][1-maxInd2], maxInd3);
                }
            }
            return tssCloseScore;
        }

        private double CloseInternalTwoSteps(DenovoScore ds, SpecInfo si, IDictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            double tssCloseScore = 0;

            for (int i = 0; i < aaInds.Count; i++)
            {
                if (isTwoStep[i])
                {
                    // Nodes[i] is the node the step leaves from, because Add keeps Nodes one entry
                    // longer than aaInds.
                    var j = Nodes[i];
                    int k = aaInds[i];

                    var pair = new Tuple<int, int>(j, k);

                    var ind = ds.diind[k];
                    double massEnd = si.fragmentMasses[j];
                    double complStart = GetComplementMass(massEnd, si.peptideMass);
                    double max = 0;
                    int maxInd = -1; int maxInd2 = -1; int maxInd3 = -1;

                    // Nearest-peak indices depend only on this node and the step's residue index,
                    // so they are cached per pair.
                    int[][][] indices = GetIndices(pair, ind, ds, complStart, si.fragmentMasses, indexCache);
                    for (int a = 0; a < indices.Length; a++)
                    {
                        for (int b = 0; b < 2; b++)
                        {
                            for (int cInd = 0; cInd < indices[a][b].Length; cInd++)
                            {
                                var testInd = indices[a][b][cInd];
                                // Path nodes are skipped outright; unlike the terminal closures,
                                // there is no next-nearest retry.
                                if (Nodes.BinarySearch(testInd) >= 0) continue;
                                // Recomputes the mass the cached index was chosen for, so
                                // MassMatch can test it.
                                double c = complStart - ds.aamass[ind[a][b]][cInd];
                                if (testInd >= 0 && si.MassMatch(si.fragmentMasses[testInd], c, testInd, testInd))
                                {
                                    double intens = si.intensityScores[testInd];
                                    if (intens > max)
                                    {
                                        max = intens;
                                        maxInd = a;
                                        maxInd2 = b;
                                        maxInd3 = testInd;
                                    }
                                }
                            }
                        }
                    }
                    if (max > 0)
                    {
                        // Same formula as for the end link, added once per resolved internal
                        // two-step.
                        tssCloseScore += 2 * ds.oneStepScore - ds.twoStepScore + max;
                        resolvedTwoSteps.Add(new ResolvedTwoStep(ind[maxInd][maxInd2], ind[maxInd][1 - maxInd2], maxInd3));
                    }
                    else
                    {
                        // A null keeps resolvedTwoSteps aligned with aaInds.
                        resolvedTwoSteps.Add(null);
                    }
                }
                else
                {
                    resolvedTwoSteps.Add(null);
                }
            }
            return tssCloseScore;
        }

        private static int[][][] GetIndices(Tuple<int, int> p, IList<int[]> aas, DenovoScore ds, double complStart, double[] masses, IDictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            // The key holds only the node and the residue index, not the masses. A dictionary
            // filled for one spectrum gives that spectrum's indices on every later lookup, so each
            // dictionary belongs with one spectrum.
            if (!indexCache.ContainsKey(p))
            {
                var inds = new int[aas.Count][][];
                for (int i = 0; i < inds.Length; i++)
                {
                    inds[i] = new int[2][];
                    for (int j = 0; j < 2; j++)
                    {
                        inds[i][j] = new int[ds.aamass[aas[i][j]].Length];
                        for (int k = 0; k < inds[i][j].Length; k++)
                        {
                            double c1 = complStart - ds.aamass[aas[i][j]][k];
                            // inds[i][j][k] is the peak nearest complStart minus mass k of residue
                            // j of pair i, with the same shape as ds.aamass.
                            inds[i][j][k] = ArrayUtils.ClosestIndex(masses, c1);
                        }
                    }
                }
                indexCache.Add(p, inds);
                return inds;
            }
            return indexCache[p];
        }

        /// <summary>
        /// Finds the index of the matching complement peak, if any
        /// </summary>
        private int GetComplementIndex(int node, SpecInfo si)
        {
            double complMass = GetComplementMass(si.fragmentMasses[node], si.peptideMass);
            int complInd = ArrayUtils.ClosestIndex(si.fragmentMasses, complMass);
            // A complement that lands on a path node falls back to the next-nearest peak, and
            // returns -1 if that is a node too.
            if (Nodes.BinarySearch(complInd) >= 0)
            {
                complInd = NextToClosestIndex(si.fragmentMasses, complMass, complInd);
                if (Nodes.BinarySearch(complInd) >= 0)
                {
                    return -1;
                }
            }
            // MassMatch decides whether the chosen peak is close enough.
            if (si.MassMatch(si.fragmentMasses[complInd], complMass, complInd, complInd))
            {
                return complInd;
            }
            return -1;
        }

        private static double GetComplementMass(double m, double peptideMass)
        {
            // Complementary singly protonated fragments sum to the peptide mass plus two protons.
            // Example: peptide 1000.0 and fragment 400.0 give 1000.0 - 400.0 + 2.0146, about
            // 602.015.
            return peptideMass - m + 2.0 * Molecule.massProton;
        }

        private static int NextToClosestIndex(IList<double> masses, double m, int index)
        {
            // At either edge the only neighbour is returned, and a one-element list returns the
            // same index.
            if (index == 0)
            {
                return masses.Count > 1 ? 1 : 0;
            }
            if (index == masses.Count - 1)
            {
                return masses.Count > 1 ? masses.Count - 2 : masses.Count - 1;
            }
            {
                // Example: masses 100, 200, 300, m 240, index 1: before 140, after 60, so 2 is
                // returned. Ties go to index - 1.
                double diffBef = Math.Abs(masses[index - 1] - m);
                double diffAft = Math.Abs(masses[index + 1] - m);
                
                return diffAft < diffBef ? index + 1 : index - 1;
            }
        }

        private string[] GetSequenceChars(DenovoScore ds)
        {
            // Order is start link, internal steps, end link. A resolved two-step gives two
            // positions and an unresolved one gives one dipeptide entry.
            var sequenceChars = new List<string>();
            if (aaIndStart != -1)
            {
                if (isTwoStepStart)
                {
                    if (resolvedTwoStepStart != null)
                    {
                        sequenceChars.Add(GetAalettString(ds.aalett[resolvedTwoStepStart.aaind1]));
                        sequenceChars.Add(GetAalettString(ds.aalett[resolvedTwoStepStart.aaind2]));
                    }
                    else
                        sequenceChars.Add(GetAalettString(ds.dilett[aaIndStart]));
                }
                else
                {
                    // The terminal table follows the link's stored direction, as in
                    // CheckProteinMass.
                    sequenceChars.Add(IsYStart
                                          ? GetAalettString(ds.aalettCterm[aaIndStart])
                                          : GetAalettString(ds.aalettNterm[aaIndStart]));
                }
            }
            for (int i = 0; i < aaInds.Count; i++)
            {
                if (isTwoStep[i])
                {
                    if (resolvedTwoSteps[i] != null)
                    {
                        sequenceChars.Add(GetAalettString(ds.aalett[resolvedTwoSteps[i].aaind1]));
                        sequenceChars.Add(GetAalettString(ds.aalett[resolvedTwoSteps[i].aaind2]));
                    }
                    else
                        sequenceChars.Add(GetAalettString(ds.dilett[aaInds[i]]));
                }
                else
                {
                    sequenceChars.Add(GetAalettString(ds.aalett[aaInds[i]]));
                }
            }
            if (aaIndEnd != -1)
            {
                if (isTwoStepEnd)
                {
                    if (resolvedTwoStepEnd != null)
                    {
                        sequenceChars.Add(GetAalettString(ds.aalett[resolvedTwoStepEnd.aaind1]));
                        sequenceChars.Add(GetAalettString(ds.aalett[resolvedTwoStepEnd.aaind2]));
                    }
                    else
                        sequenceChars.Add(GetAalettString(ds.dilett[aaIndEnd]));
                }
                else
                {
                    sequenceChars.Add(isYEnd
                                          ? GetAalettString(ds.aalettNterm[aaIndEnd])
                                          : GetAalettString(ds.aalettCterm[aaIndEnd]));
                }
            }
            return sequenceChars.ToArray();
        }

        private IEnumerable<string> GetCtermAa(DenovoScore ds)
        {
            // In a y path the start link is C-terminal and the end link N-terminal; in a b path it
            // is the other way round.
            return isY ? GetFirstAa(ds) : GetLastAa(ds);
        }

        private IEnumerable<string> GetNtermAa(DenovoScore ds)
        {
            return isY ? GetLastAa(ds) : GetFirstAa(ds);
        }

        private string[] GetLastAa(DenovoScore ds)
        {
            if (aaIndEnd == -1) return null;
            // For a two-step end the terminal residue is aaind2; if unresolved, the dipeptide
            // alternatives are returned whole.
            if (isTwoStepEnd)
                return resolvedTwoStepEnd != null ? ds.aalett[resolvedTwoStepEnd.aaind2] : ds.dilett[aaIndEnd];
            return isYEnd ? ds.aalettNterm[aaIndEnd] : ds.aalettCterm[aaIndEnd];
        }

        private string[] GetFirstAa(DenovoScore ds)
        {
            if (aaIndStart == -1) return null;
            // For a two-step start the terminal residue is aaind1.
            if (isTwoStepStart)
                return resolvedTwoStepStart != null ? ds.aalett[resolvedTwoStepStart.aaind1] : ds.dilett[aaIndStart];
            return IsYStart ? ds.aalettCterm[aaIndStart] : ds.aalettNterm[aaIndStart];
        }

        private static string GetAalettString(string[] x)
        {
            // Example: ["K"] gives K, [null] gives an empty string and ["I","L"] gives {I|L}.
            if (x.Length == 1)
                return x[0] ?? "";
            return "{" + StringUtils.Concat("|", x) + "}";
        }

        internal string GetSequence(DenovoScore ds)
        {
            string[] seqChars = GetSequenceChars(ds);
            // Steps are kept in path order, which for y ions runs from the C-terminus, so they are
            // reversed to give N- to C-terminal order.
            if (isY)
            {
                Array.Reverse(seqChars);
            }
            return StringUtils.Concat("", seqChars);
        }

        /// <summary>
        /// Returns 0 is an amino acid is considered to be C-terminal, in which case the 
        /// mass is less exact.
        /// </summary>
        internal double GetNTermMass(SpecInfo si)
        {
            if (isY)
            {
                // An N-terminal residue link already covers that end, so 0 is returned.
                if (aaIndEnd != -1) return 0;
                // Otherwise it is the mass beyond the last y node: peptide mass minus that
                // fragment plus one proton.
                return si.peptideMass - si.fragmentMasses[Nodes[Nodes.Count - 1]] + Molecule.massProton;
            }
            if (aaIndStart != -1) return 0;
            // For b paths the first node's fragment minus its proton is the mass before the path.
            return si.fragmentMasses[Nodes[0]] - Molecule.massProton;
        }

        /// <summary>
        /// Returns 0 is an amino acid is considered to be N-terminal, in which case the 
        /// mass is less exact.
        /// </summary>
        internal double GetCTermMass(SpecInfo si)
        {
            if (isY)
            {
                if (aaIndStart != -1) return 0;
                // The first y node's fragment minus two protons and two hydrogen masses.
                return si.fragmentMasses[Nodes[0]] - Molecule.massProton - 2.0 * Molecule.massH - Molecule.massProton;
            }
            if (aaIndEnd != -1) return 0;
            // The same subtraction applied to the complement of the last b node.
            return si.peptideMass - si.fragmentMasses[Nodes[Nodes.Count - 1]] + Molecule.massProton - 2.0 * Molecule.massH - Molecule.massProton;
        }

        internal void AddLast(int lastOneStep, double linkScore, int oneStepTarget, bool isy, bool twoStep)
        {
            // The end link has no target peak, so Nodes is unchanged and LastNode still names the
            // last peak. Each call adds linkScore to SumScore.
            aaIndEnd = lastOneStep;
            isTwoStepEnd = twoStep;
            linkScoreEnd = linkScore;
            isYEnd = isy;
            SumScore += linkScore;
        }
    }
}
