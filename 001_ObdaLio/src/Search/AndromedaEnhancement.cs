using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using MsLib.Search;
using MsLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;

namespace ObdaLio.Search
{
    /// <summary>
    /// The PSM-level FDR step. The best candidate of every identified MS/MS scan of all runs gets a
    /// posterior error probability (PEP) from the ratio of decoy to target hits of similar score and
    /// peptide length, scaled by the error rate of its modification and missed-cleavage class; the
    /// hits are then ranked by PEP and those with a target-decoy q-value above the PSM FDR are
    /// removed from the identification files.
    /// </summary>
    public static class AndromedaEnhancement
    {
        /// <summary>
        /// One best candidate of one identification row.
        /// </summary>
        private class Psm
        {
            internal int source;
            internal int row;
            internal AndromedaPeptide peptide;
            internal bool decoy;
            internal int nmods;
            internal int ncleave;
            internal bool consecutive;
            internal Tuple<ModificationKey, short, short> key;
        }

        public static void FdrThresholding(string mqparFile, int nThreads, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            QueryType[] types = {QueryType.Multiplet, QueryType.Isotope, QueryType.Peak};
            List<Run> runs = new List<Run>();
            List<Identifications> sources = new List<Identifications>();
            List<Psm> psms = new List<Psm>();
            for (int f = 0; f < mqpar.FilePaths.Length; f++)
            {
                Run run = new Run(mqpar.FilePaths[f]);
                runs.Add(run);
                Enzyme[] enzymes = GetEnzymes(mqpar, f);
                foreach (QueryType type in types)
                {
                    Identifications ids = run.GetPosLayer().GetIdentifications(type);
                    for (int i = 0; i < ids.Count; i++)
                    {
                        psms.Add(CreatePsm(sources.Count, i, ids.GetPeptidesAt(i)[0], !ids.IsHighestScoringCorrect(i), enzymes,
                            (short) type));
                    }
                    sources.Add(ids);
                }
            }
            bool[] keep = Threshold(psms, mqpar.peptideFdr);
            for (int s = 0; s < sources.Count; s++)
            {
                sources[s].Extract(KeptRows(psms, keep, s));
                sources[s].Write();
            }
            foreach (Run run in runs)
            {
                run.DeepDispose();
            }
        }

        /// <summary>
        /// The same for the second peptides of all runs.
        /// </summary>
        public static void FdrThresholdingSp(string combinedFolder, string mqparFile, int nThreads)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            List<Run> runs = new List<Run>();
            List<IdentificationsSp> sources = new List<IdentificationsSp>();
            List<Psm> psms = new List<Psm>();
            for (int f = 0; f < mqpar.FilePaths.Length; f++)
            {
                Run run = new Run(mqpar.FilePaths[f]);
                runs.Add(run);
                Enzyme[] enzymes = GetEnzymes(mqpar, f);
                IdentificationsSp ids = run.GetPosLayer().GetIdentificationsSp();
                for (int i = 0; i < ids.Count; i++)
                {
                    psms.Add(CreatePsm(sources.Count, i, ids.GetPeptidesAt(i)[0], !ids.IsHighestScoringCorrect(i), enzymes, 0));
                }
                sources.Add(ids);
            }
            bool[] keep = Threshold(psms, mqpar.peptideFdr);
            for (int s = 0; s < sources.Count; s++)
            {
                sources[s].Extract(KeptRows(psms, keep, s));
                sources[s].Write();
            }
            foreach (Run run in runs)
            {
                run.DeepDispose();
            }
        }

        private static Enzyme[] GetEnzymes(DorleRaParams mqpar, int fileIndex)
        {
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            return param.enzymeMode == EnzymeMode.Specific ? Tables.ToEnzymes(param.enzymes) : null;
        }

        private static Psm CreatePsm(int source, int row, AndromedaPeptide p, bool decoy, Enzyme[] enzymes, short type)
        {
            Psm psm = new Psm {source = source, row = row, peptide = p, decoy = decoy};
            psm.nmods = p.Modifications.GetTrueModifications().Count;
            psm.ncleave = enzymes == null ? 0 : DigestionUtil.GetNcleave(enzymes, p.Sequence, out psm.consecutive);
            psm.key = new Tuple<ModificationKey, short, short>(new ModificationKey(p.Modifications.CountNonlabels(p.Sequence)),
                (short) p.Charge, type);
            return psm;
        }

        private static int[] KeptRows(List<Psm> psms, bool[] keep, int source)
        {
            List<int> rows = new List<int>();
            for (int i = 0; i < psms.Count; i++)
            {
                if (keep[i] && psms[i].source == source)
                {
                    rows.Add(psms[i].row);
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Sets the PEP of every hit and returns which hits are within the FDR.
        /// </summary>
        private static bool[] Threshold(List<Psm> psms, double fdr)
        {
            int n = psms.Count;
            if (n == 0)
            {
                return new bool[0];
            }
            double[] peps = CalcPeps(psms.Select(p => (double) p.peptide.Score).ToArray(),
                psms.Select(p => p.peptide.Sequence.Length).ToArray(), psms.Select(p => p.decoy).ToArray());
            PepCalculator classes = new PepCalculator();
            foreach (Psm p in psms)
            {
                classes.Add(!p.decoy, p.nmods, p.consecutive, p.ncleave);
            }
            classes.Finish();
            double[] classValues = psms.Select(p => classes.GetValue(p.nmods, p.consecutive, p.ncleave)).ToArray();
            double mean = classValues.Average();
            for (int i = 0; i < n; i++)
            {
                // A class without decoys gives no evidence for a lower error rate.
                if (mean > 0 && classValues[i] > 0)
                {
                    peps[i] = Math.Min(1, peps[i] * classValues[i] / mean);
                }
            }
            PepCorrectionCombined correction = new PepCorrectionCombined(peps, psms.Select(p => !p.decoy).ToArray(),
                psms.Select(p => p.key).ToArray());
            for (int i = 0; i < n; i++)
            {
                double c = correction.CorrectPep(peps[i], psms[i].key);
                if (!double.IsNaN(c) && !double.IsInfinity(c))
                {
                    peps[i] = Math.Min(1, c);
                }
                psms[i].peptide.Pep = peps[i];
            }
            double[] q = CalcQValues(peps, psms.Select(p => (double) p.peptide.Score).ToArray(), psms.Select(p => p.decoy).ToArray());
            return q.Select(x => x <= fdr).ToArray();
        }

        /// <summary>
        /// PEP of each hit as the fraction of decoys among the target hits of its score and length:
        /// the counts of decoy and target hits over score (bins of 1) and length are smoothed with a
        /// Gaussian kernel whose widths follow the covariance of score and length (Scott's rule),
        /// and the ratio is made non-increasing with the score at each length.
        /// </summary>
        public static double[] CalcPeps(double[] scores, int[] lengths, bool[] decoy)
        {
            int n = scores.Length;
            CovarianceCollector cov = new CovarianceCollector();
            for (int i = 0; i < n; i++)
            {
                cov.Add(scores[i], lengths[i]);
            }
            double[,] c = cov.GetCovariance();
            double scott = Math.Pow(Math.Max(n, 2), -1.0 / 6);
            double hs = c[0, 0] > 0 && c[0, 0] < 1e6 ? Math.Max(1, Math.Sqrt(c[0, 0]) * scott) : 1;
            double hl = c[1, 1] > 0 && c[1, 1] < 1e6 ? Math.Max(0.5, Math.Sqrt(c[1, 1]) * scott) : 0.5;
            int ns = (int) Math.Max(0, scores.Max()) + 2;
            int nl = lengths.Max() + 1;
            double[,] t = new double[ns, nl];
            double[,] d = new double[ns, nl];
            int[] sBin = scores.Select(s => Math.Min(ns - 1, Math.Max(0, (int) s))).ToArray();
            for (int i = 0; i < n; i++)
            {
                (decoy[i] ? d : t)[sBin[i], lengths[i]]++;
            }
            t = Smooth(t, hs, hl);
            d = Smooth(d, hs, hl);
            double[,] pep = new double[ns, nl];
            for (int l = 0; l < nl; l++)
            {
                double running = 0;
                for (int s = ns - 1; s >= 0; s--)
                {
                    double ratio = t[s, l] > 0 ? Math.Min(1, d[s, l] / t[s, l]) : d[s, l] > 0 ? 1 : 0;
                    running = Math.Max(running, ratio);
                    pep[s, l] = running;
                }
            }
            return Enumerable.Range(0, n).Select(i => pep[sBin[i], lengths[i]]).ToArray();
        }

        /// <summary>
        /// Separable Gaussian smoothing of a count matrix, with widths in bins, cut at four widths.
        /// </summary>
        private static double[,] Smooth(double[,] x, double h0, double h1)
        {
            return Smooth1(Smooth1(x, h0, 0), h1, 1);
        }

        private static double[,] Smooth1(double[,] x, double h, int dim)
        {
            int n0 = x.GetLength(0), n1 = x.GetLength(1);
            int w = (int) Math.Ceiling(4 * h);
            double[] k = Enumerable.Range(-w, 2 * w + 1).Select(j => Math.Exp(-0.5 * j * j / (h * h))).ToArray();
            double[,] y = new double[n0, n1];
            for (int i = 0; i < n0; i++)
            {
                for (int j = 0; j < n1; j++)
                {
                    if (x[i, j] == 0) continue;
                    for (int m = -w; m <= w; m++)
                    {
                        int a = dim == 0 ? i + m : i, b = dim == 0 ? j : j + m;
                        if (a >= 0 && a < n0 && b >= 0 && b < n1)
                        {
                            y[a, b] += x[i, j] * k[m + w];
                        }
                    }
                }
            }
            return y;
        }

        /// <summary>
        /// Target-decoy q-values: the hits are ranked by PEP (higher score first on ties); the FDR
        /// at a rank is the number of decoys over the number of targets up to it, and the q-value
        /// of a hit is the lowest FDR at its rank or below.
        /// </summary>
        public static double[] CalcQValues(double[] peps, double[] scores, bool[] decoy)
        {
            int n = peps.Length;
            int[] o = Enumerable.Range(0, n).OrderBy(i => peps[i]).ThenByDescending(i => scores[i]).ToArray();
            double[] fdrs = new double[n];
            int nd = 0, nt = 0;
            for (int r = 0; r < n; r++)
            {
                if (decoy[o[r]]) nd++;
                else nt++;
                fdrs[r] = nt == 0 ? 1 : (double) nd / nt;
            }
            double[] q = new double[n];
            double min = double.MaxValue;
            for (int r = n - 1; r >= 0; r--)
            {
                min = Math.Min(min, fdrs[r]);
                q[o[r]] = min;
            }
            return q;
        }
    }
}
