using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using MsLib.Search;
using MsLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using Utils.Num;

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
            // the all-ion-fragmentation identifications get their PEP and FDR among themselves
            List<IdentificationsAif> aifSources = new List<IdentificationsAif>();
            List<Psm> aifPsms = new List<Psm>();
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
                if (mqpar.GetGroupParamsForFile(f).lcmsRunType != LcmsRunType.AllIonFragmentation)
                {
                    continue;
                }
                foreach (QueryType type in new[] {QueryType.Multiplet, QueryType.Isotope})
                {
                    IdentificationsAif ids = run.GetPosLayer().GetIdentificationsAif(type);
                    for (int i = 0; i < ids.Count; i++)
                    {
                        aifPsms.Add(CreatePsm(aifSources.Count, i, ids.GetPeptidesAt(i)[0], !ids.IsHighestScoringCorrect(i), enzymes,
                            (short) type));
                    }
                    aifSources.Add(ids);
                }
            }
            bool[] keep = Threshold(psms, mqpar.peptideFdr);
            for (int s = 0; s < sources.Count; s++)
            {
                sources[s].Extract(KeptRows(psms, keep, s));
                sources[s].Write();
            }
            bool[] keepAif = Threshold(aifPsms, mqpar.peptideFdr);
            for (int s = 0; s < aifSources.Count; s++)
            {
                aifSources[s].Extract(KeptRows(aifPsms, keepAif, s));
                aifSources[s].Write();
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
        /// PEP of each hit from the decoy to target density of its score and length.
        /// </summary>
        public static double[] CalcPeps(double[] scores, int[] lengths, bool[] decoy)
        {
            BayesianInversion2D bi = new BayesianInversion2D(scores.ToList(), lengths.Select(l => (double) l).ToList(),
                decoy.Select(d => !d).ToList(), 1);
            return Enumerable.Range(0, scores.Length).Select(i => bi.GetValue(scores[i], lengths[i])).ToArray();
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
