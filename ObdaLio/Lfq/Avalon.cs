/*
 * Estimates an abundance for each protein group from peptide intensities and stores it in the
 * combined results as an AvalonResult. GetTrainingSet gathers, per protein group, the ln
 * intensities of unique, unmodified peptides. GetAaInds decides which terminal residues become
 * one-hot features, and CalcFeatures turns every peptide into a vector of residue counts, terminal
 * residues and length. QuantifySvm fits an epsilon-SVR that predicts how far a peptide's ln
 * intensity lies below its group's ln iBAQ. QuantifyLinReg fits coefficients that make corrected
 * peptide values agree within each group, and QuantifyEnhancedIbaq uses iBAQ alone. In every path
 * the per-group values are scaled to sum to 3e9 before WriteAquarel stores them.
 */
using BaseLib.Mol;
using BaseLib.Num.Vector;
using BaseLib.Param;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Search;
using NumPluginSvm.Svm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio.Lfq
{
    public static class Avalon
    {

        /// <summary>
        /// The public entry point runs the SVM-based path.
        /// </summary>
        public static void Quantify(string mqparFile, string combinedFolder)
        {
            QuantifySvm(mqparFile, combinedFolder);
        }

        /// <summary>
        /// Computes the iBAQ value of every protein group directly, with no peptide model. A group
        /// whose first forward protein sequence is null is skipped and keeps 0 in the result.
        /// </summary>
        public static void QuantifyEnhancedIbaq(string mqparFile, string combinedFolder)
        {
            var par = DorleRaParams.Read(mqparFile);
            var cd = new CombinedData(combinedFolder);
            var ir = cd.IbaqResult;
            var ps = par.GetProteinSet();
            var result = new double[cd.ProteinGroupCount];
            for (int i = 0; i < cd.ProteinGroupCount; i++)
            {
                var pg = cd.GetProteinGroupAt(i);
                var map = pg.GetPeptideMap(cd.GetPeptides());
                var seq = pg.GetFirstForwardProteinSequence(ps);
                if (seq == null) continue;
                var mwPepCounts = Ibaq.GetIbaqPeptideCount(seq, cd, par);
                // npep stays -1 when GetEnzyme gives null; otherwise it is that enzyme's entry in
                // the per-enzyme peptide counts and is passed on to GetIbaq.
                var npep = -1;
                var enzyme = Ibaq.GetEnzyme(par);
                if (enzyme != null)
                {
                    npep = mwPepCounts[enzyme];
                }
                var xv = (double)pg.GetIbaq(cd, 0, npep, ir.IbaqA, ir.IbaqB, par.ibaqLogFit, par.quantMode, par.useCounterparts,
                                            par.restrictProteinQuantification, map, true);
                result[i] = xv;
            }
            // Rescales so the values sum to 3e9; for example two groups with 1 and 3 become 7.5e8
            // and 2.25e9.
            var avg = ArrayUtils.Sum(result);
            for (int i = 0; i < result.Length; i++) result[i] *= 3e9 / avg;
            cd.AvalonResult = new AvalonResult(result);
            cd.WriteAquarel();
        }

        /// <summary>
        /// Learns a per-peptide correction from groups whose iBAQ is known, then re-estimates each
        /// group from its corrected peptides. vd, td and inds are aligned by position, so vd[i]
        /// belongs to protein group inds[i].
        /// </summary>
        public static void QuantifySvm(string mqparFile, string combinedFolder)
        {
            var par = DorleRaParams.Read(mqparFile);
            var cd = new CombinedData(combinedFolder);
            int[] inds;
            var td = GetTrainingSet(par, cd, out inds);
            var ir = cd.IbaqResult;
            int[][] fullAaInds, fixedAaInds;
            // The first out array gets kept residue indices for the first two N-terminal
            // positions, the second for the last three C-terminal positions; a residue needs at
            // least 10 occurrences at a position to get a feature column.
            GetAaInds(out fixedAaInds, out fullAaInds, td, 2, 3, 10);
            // With normalizedCounts true each vector holds 20 counts, 20 fractions, the kept
            // terminal one-hots and the length.
            var vd = CalcFeatures(td, fixedAaInds, fullAaInds, true);
            var ps = par.GetProteinSet();
            var allxvalues = new List<float>();
            var allbinds = new List<float[]>();
            for (int i = 0; i < vd.Length; i++)
            {
                var sam = vd[i];
                // Only groups with at least 5 peptides supply training samples.
                if (sam.Length < 5) continue;
                var pg = cd.GetProteinGroupAt(inds[i]);
                var map = pg.GetPeptideMap(cd.GetPeptides());
                var seq = pg.GetFirstForwardProteinSequence(ps);
                if (seq == null) continue;
                var mwPepCounts = Ibaq.GetIbaqPeptideCount(seq, cd, par);
                var npep = -1;
                var enzyme = Ibaq.GetEnzyme(par);
                if (enzyme != null)
                {
                    npep = mwPepCounts[enzyme];
                }
                var xv = (double)pg.GetIbaq(cd, 0, npep, ir.IbaqA, ir.IbaqB, par.ibaqLogFit, par.quantMode, par.useCounterparts,
                                            par.restrictProteinQuantification, map, true);
                // The logarithm needs a positive iBAQ, so groups with zero or negative values add
                // no samples.
                if (xv <= 0) continue;
                var lxv = Math.Log(xv);
                foreach (var t in sam)
                {
                    var bs = t.Item1;
                    var ity = t.Item2;
                    // Each target is ln(iBAQ) minus the peptide's ln intensity; for example an
                    // iBAQ of e^10 and a peptide intensity of e^7 give 3.
                    var lyv = (float)(lxv - ity);
                    allbinds.Add(bs);
                    if (double.IsNaN(lyv) || double.IsInfinity(lyv)) throw new Exception("Invalid y value:" + lyv);
                    allxvalues.Add(lyv);
                }
            }
            // Targets are centred on their mean ca, which is added back to every prediction below.
            var ca = ArrayUtils.Mean(allxvalues);
            for (int i = 0; i < allxvalues.Count; i++) allxvalues[i] -= (float)ca;
            var para = new Parameters(new DoubleParam("Sigma", 1));
            // Epsilon-SVR with a linear kernel and cost 100 regresses the centred targets on the
            // peptide features.
            var svmpar = new SvmParameter { svmType = SvmType.EPSILON_SVR, kernelFunction = new NumPluginBase.Kernel.LinearKernelFunction(), c = 100 };
            // Above 4000 samples a random permutation picks 4000 of them, and the same indices are
            // applied to features and targets so the pairs stay matched.
            if (allbinds.Count > 4000)
            {
                var rnd = new BaseLib.Num.Random2();
                var subinds = rnd.NextPermutation(allbinds.Count).SubArray(4000);
                allbinds = allbinds.SubList(subinds);
                allxvalues = allxvalues.SubList(subinds);
            }
            var model = SvmMain.SvmTrain(new SvmProblem(allbinds.ToArray(), allxvalues.ToArray()), svmpar);
            var biomatyv = new double[vd.Length];
            for (int i = 0; i < vd.Length; i++)
            {
                var sam = vd[i];
                // Groups with fewer than 3 peptides keep 0 in biomatyv.
                if (sam.Length < 3) continue;
                var allbinds1 = new List<float[]>();
                foreach (var t in sam)
                {
                    var bs = t.Item1;
                    allbinds1.Add(bs);
                }
                var predys = new double[allbinds1.Count];
                for (int j = 0; j < predys.Length; j++)
                {
                    var predy = SvmMain.SvmPredict(model, new FloatArrayVector(allbinds1[j]));
                    // Each peptide gives one estimate of the group's ln abundance: its ln
                    // intensity plus the predicted offset plus the mean removed before training.
                    predys[j] = vd[i][j].Item2 + predy + ca;
                }
                // The median over the peptides limits the pull of single outlying peptides before
                // the value leaves log space.
                biomatyv[i] = Math.Exp(ArrayUtils.Median(predys));
            }
            var sum = ArrayUtils.Sum(biomatyv);
            for (int i = 0; i < biomatyv.Length; i++) biomatyv[i] *= 3e9 / sum;
            var ai = new double[cd.ProteinGroupCount];
            // Values are placed back at their protein group positions; groups not in the training
            // set stay 0 in ai.
            for (int i = 0; i < biomatyv.Length; i++) ai[inds[i]] = biomatyv[i];
            cd.AvalonResult = new AvalonResult(ai);
            cd.WriteAquarel();
        }

        /// <summary>
        /// Fits a linear correction so that a peptide's ln intensity plus its features times the
        /// coefficients is as equal as possible among the peptides of one group, with no iBAQ
        /// target. Here the first out array covers one N-terminal position and the second two
        /// C-terminal positions, and the fractions are left out of the features.
        /// </summary>
        public static void QuantifyLinReg(string mqparFile, string combinedFolder)
        {
            var par = DorleRaParams.Read(mqparFile);
            var cd = new CombinedData(combinedFolder);
            int[] pgInds;
            var ts = GetTrainingSet(par, cd, out pgInds);
            int[][] validNtermAaInds, validCtermAaInds;
            GetAaInds(out validCtermAaInds, out validNtermAaInds, ts, 1, 2, 10);
            // nparam counts the count and one-hot columns but not the trailing length entry, so
            // the regression and the prediction below use only the first nparam features.
            var nparam = CalcNparam(validCtermAaInds, validNtermAaInds, false);
            var vd = CalcFeatures(ts, validCtermAaInds, validNtermAaInds, false);
            var xTx = new double[nparam, nparam];
            var xty = new double[nparam];
            // For a group of n peptides, every ordered pair adds its feature difference d and
            // intensity difference dy: xTx gains d d^T / n and xty loses dy d / n. Solving xTx prj
            // = xty minimises the summed squared differences of corrected values within each
            // group, weighting each group by 1/n; pairs with j equal to k add nothing.
            foreach (var sar in vd)
            {
                for (int j = 0; j < sar.Length; j++)
                {
                    var fv1 = sar[j].Item1;
                    var yv1 = sar[j].Item2;
                    for (int k = 0; k < sar.Length; k++)
                    {
                        var fv2 = sar[k].Item1;
                        var yv2 = sar[k].Item2;
                        for (int p = 0; p < nparam; p++)
                        {
                            xty[p] -= (yv1 - yv2) * (fv1[p] - fv2[p]) / sar.Length;
                            for (int q = 0; q < nparam; q++)
                            {
                                xTx[p, q] += (fv1[q] - fv2[q]) * (fv1[p] - fv2[p]) / sar.Length;
                            }
                        }
                    }
                }
            }
            var prj = Utils.Num.NumUtil.SolveLinearEquation(xTx, xty);
            var biomatyv = new double[vd.Length];

            for (int j = 0; j < biomatyv.Length; j++)
            {
                var sam = vd[j];
                // Each corrected value is the peptide's ln intensity plus its features dotted with
                // prj, and the group takes the exponential of their median.
                var yvs = new List<double>();
                for (int i = 0; i < sam.Length; i++)
                {
                    var fv = vd[j][i].Item1;
                    var yv = vd[j][i].Item2;
                    for (int k = 0; k < prj.Length; k++)
                    {
                        yv += fv[k] * prj[k];
                    }
                    yvs.Add(yv);
                }
                biomatyv[j] = Math.Exp(ArrayUtils.Median(yvs));
            }
            var sum = ArrayUtils.Sum(biomatyv);
            for (int j = 0; j < biomatyv.Length; j++) biomatyv[j] *= 3e9 / sum;
            var ai = new double[cd.ProteinGroupCount];
            for (int j = 0; j < biomatyv.Length; j++) ai[pgInds[j]] = biomatyv[j];
            cd.AvalonResult = new AvalonResult(ai);
            cd.WriteAquarel();
        }

        /// <summary>
        /// Returns the indices of the n pairs with the largest Item2, or every index when there are
        /// no more than n pairs.
        /// </summary>
        private static HashSet<int> GetTopInds(IList<Tuple<double[], double>> pairs, int n)
        {
            if (pairs.Count <= n)
                return new HashSet<int>(ArrayUtils.ConsecutiveInts(pairs.Count));
            var yvs = new double[pairs.Count];
            for (int i = 0; i < yvs.Length; i++) yvs[i] = pairs[i].Item2;
            return new HashSet<int>(ArrayUtils.GetTopN(yvs, n));
        }

        /// <summary>
        /// Replaces each sequence by its feature vector while keeping the group structure and the
        /// ln intensity beside each vector.
        /// </summary>
        private static Tuple<float[], double>[][] CalcFeatures(IList<Tuple<string, double>[]> td, IList<int[]> validNtermAaInds, IList<int[]> validCtermAaInds, bool normalizedCounts)
        {
            var loginv = new Tuple<float[], double>[td.Count][];
            for (int i = 0; i < td.Count; i++)
            {
                loginv[i] = new Tuple<float[], double>[td[i].Length];
                for (int j = 0; j < td[i].Length; j++)
                {
                    loginv[i][j] = new Tuple<float[], double>(SequenceToFeatures(td[i][j].Item1, validNtermAaInds, validCtermAaInds, normalizedCounts), td[i][j].Item2);
                }
            }
            return loginv;
        }

        /// <summary>
        /// Layout: 20 residue counts in aminoAcids order, optionally 20 counts divided by length,
        /// then for each N-terminal position j the one-hot of sequence[j] cut to its kept residues,
        /// then the same for C-terminal positions counted from the end, then the length. A
        /// character outside the 20 letters makes the indexOf lookup throw KeyNotFoundException,
        /// and a sequence with fewer residues than terminal positions throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static float[] SequenceToFeatures(string sequence, IList<int[]> validNtermAaInds, IList<int[]> validCtermAaInds, bool normalizedCounts)
        {
            var fv = new float[20];
            foreach (var c in sequence)
            {
                var i = indexOf[c];
                fv[i]++;
            }
            var l = new List<float>(fv);
            if (normalizedCounts)
            {
                var fv1 = new float[20];
                foreach (var c in sequence)
                {
                    var i = indexOf[c];
                    fv1[i]++;
                }
                for (int i = 0; i < 20; i++) fv1[i] /= sequence.Length;
                l.AddRange(fv1);
            }
            for (var j = 0; j < validNtermAaInds.Count; j++)
            {
                var tfv = GetFeatureVector(sequence[j], validNtermAaInds[j]);
                l.AddRange(tfv);
            }
            for (var j = 0; j < validCtermAaInds.Count; j++)
            {
                var tfv = GetFeatureVector(sequence[sequence.Length - 1 - j], validCtermAaInds[j]);
                l.AddRange(tfv);
            }
            l.Add(sequence.Length);
            return l.ToArray();
        }

        /// <summary>
        /// Example: for 'N' (index 2) and kept indices 0, 2 and 5 the result is 0, 1, 0.
        /// </summary>
        private static IEnumerable<float> GetFeatureVector(char c, IList<int> validNtermAaInd)
        {
            var fv = new float[20];
            fv[indexOf[c]] = 1;
            return fv.SubArray(validNtermAaInd);
        }

        /// <summary>
        /// Returns the number of feature columns before the length entry: 20, plus 20 with
        /// normalized counts, plus one per kept terminal residue; kept lists of sizes 12, 15 and 14
        /// without normalization give 61.
        /// </summary>
        private static int CalcNparam(IEnumerable<int[]> validNtermAaInds, IEnumerable<int[]> validCtermAaInds, bool normalizedCounts)
        {
            var l = 20;
            if (normalizedCounts) l += 20;
            foreach (var t in validNtermAaInds)
            {
                var validNtermAaInd = t;
                l += validNtermAaInd.Length;
            }
            foreach (var t in validCtermAaInds)
            {
                var validCtermAaInd = t;
                l += validCtermAaInd.Length;
            }
            return l;
        }

        /// <summary>
        /// Counts, over every peptide, which residue sits at each of the first nnterm and last
        /// ncterm positions, and keeps per position the residue indices seen at least minAaCount
        /// times, in ascending order. A position where no residue reaches the threshold gets an
        /// empty array and adds no features.
        /// </summary>
        private static void GetAaInds(out int[][] validNtermAaInds, out int[][] validCtermAaInds, IEnumerable<Tuple<string, double>[]> td, int nnterm, int ncterm, int minAaCount)
        {
            var aaCounts = new int[nnterm][];
            for (int i = 0; i < nnterm; i++)
            {
                aaCounts[i] = new int[20];
            }
            var aaCounts2 = new int[ncterm][];
            for (int i = 0; i < ncterm; i++)
            {
                aaCounts2[i] = new int[20];
            }
            foreach (var t in td)
            {
                foreach (var pair in t)
                {
                    var sequence = pair.Item1;
                    for (int j = 0; j < nnterm; j++)
                    {
                        var c = sequence[j];
                        aaCounts[j][indexOf[c]]++;
                    }
                }
            }
            foreach (var t in td)
            {
                foreach (var pair in t)
                {
                    var sequence = pair.Item1;
                    for (int j = 0; j < ncterm; j++)
                    {
                        var c = sequence[sequence.Length - 1 - j];
                        aaCounts2[j][indexOf[c]]++;
                    }
                }
            }
            validNtermAaInds = new int[nnterm][];
            for (int i = 0; i < nnterm; i++)
            {
                var l = new List<int>();
                for (int j = 0; j < 20; j++)
                {
                    if (aaCounts[i][j] >= minAaCount)
                    {
                        l.Add(j);
                    }
                }
                validNtermAaInds[i] = l.ToArray();
            }
            validCtermAaInds = new int[ncterm][];
            for (int i = 0; i < ncterm; i++)
            {
                var l = new List<int>();
                for (int j = 0; j < 20; j++)
                {
                    if (aaCounts2[i][j] >= minAaCount)
                    {
                        l.Add(j);
                    }
                }
                validCtermAaInds[i] = l.ToArray();
            }
        }

        /// <summary>
        /// The letter order fixes the column order of all count and one-hot features; indexOf maps
        /// 'A' to 0 through 'V' to 19, and CreateMap's Add would throw on a repeated letter.
        /// </summary>
        private const string aminoAcids = "ARNDCEQGHILKMFPSTWYV";
        private static readonly Dictionary<char, int> indexOf = CreateMap(aminoAcids);

        private static Dictionary<char, int> CreateMap(string aas)
        {
            var result = new Dictionary<char, int>();
            for (int i = 0; i < aas.Length; i++)
            {
                result.Add(aas[i], i);
            }
            return result;
        }

        /// <summary>
        /// For each protein group, collects (sequence, ln intensity) for peptides unique to the
        /// group, carrying none of the in-vivo variable modifications, with positive intensity.
        /// Groups with fewer than 2 such peptides are dropped; pgInds gives the protein group index
        /// of each returned entry.
        /// </summary>
        public static Tuple<string, double>[][] GetTrainingSet(DorleRaParams mqpar, CombinedData cdata, out int[] pgInds)
        {
            var invivovarmods = mqpar.GetAllInVivoVarMods();
            var invivovarmodids = new HashSet<ushort>();
            foreach (var invivovarmod in invivovarmods)
            {
                // Modifications are matched by their ushort table index, which HasAnyModification
                // checks below.
                invivovarmodids.Add(((StorableItem)Tables.Modifications[invivovarmod]).Index);
            }
            var l = new List<Tuple<string, double>[]>();
            var il = new List<int>();
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var pg = cdata.GetProteinGroupAt(i);
                var pairs = new List<Tuple<string, double>>();
                foreach (var j in pg.PeptideIds)
                {
                    var p = cdata.GetPeptideAt(j);
                    if (!p.UniqueGroup) continue;
                    if (p.HasAnyModification(invivovarmodids)) continue;

                    var intensity = p.GetIntensity(cdata, 0, mqpar.restrictProteinQuantification);
                    if (intensity <= 0) continue;
                    pairs.Add(new Tuple<string, double>(p.Sequence, Math.Log(intensity)));
                }
                if (pairs.Count < 2) continue;
                l.Add(pairs.ToArray());
                il.Add(i);
            }
            pgInds = il.ToArray();
            return l.ToArray();
        }
    }
}
