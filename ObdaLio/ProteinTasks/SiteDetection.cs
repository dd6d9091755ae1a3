/*
 * Builds modification sites from identified peptides and filters them by a target-decoy FDR. For
 * each internal modification and each of its amino acids, the peptides of every protein group are
 * placed on the group's first protein by redigesting it, and each matching residue becomes a Site
 * that collects the peptides and in-peptide positions covering it. Each site is then scored by
 * scanning the evidence of its modified peptides for the best localization probability, score,
 * delta score and PEP, once over all raw files and once per experiment. Sites with equal content
 * are merged, and FilterSites later keeps, per amino acid, the sites whose PEP-ranked
 * decoy-to-target ratio stays within the site FDR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using BaseLib.Util;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.ModPep;
using MsLib.Data.Psm;
using ObdaLio.Data;
using ObdaLio.Basic;
using MsLib;
using MsLib.Decoy;

namespace ObdaLio.ProteinTasks
{
    public static class SiteDetection
    {
        /// <summary>
        /// Sites are stored per modification through SetSites, with the modification's position and
        /// the total count; with no internal modifications, InitSites is called instead.
        /// </summary>
        public static void DetermineSites(CombinedData cdata, DorleRaParams mqpar, ProteinSet proteinSet)
        {
            var modifs = cdata.GetInternalModifications();

            for (var i = 0; i < modifs.Length; i++)
            {
                var m = modifs[i];
                // i is the modification's position in modifs and is reused as the site-list index
                // in SetSites, so the two orders must stay aligned.
                var sites = DetermineSites(cdata, Tables.Modifications[m], proteinSet, mqpar);
                cdata.SetSites(sites, i, modifs.Length);
            }

            if (modifs.Length == 0)
            {
                cdata.InitSites();
            }
        }

        /// <summary>
        /// Recomputes the overall and per-experiment best localization of every stored site from
        /// the current peptides, without re-deriving which sites exist; each site gets its own
        /// peptide map built from cdata.GetPeptides().
        /// </summary>
        public static void UpdateSites(CombinedData cdata, DorleRaParams mqpar)
        {
            var modifs = cdata.GetInternalModifications();
            int nModifs = modifs.Length;
            for (int i = 0; i < nModifs; i++)
            {
                var mod = Tables.Modifications[modifs[i]];
                for (int j = 0; j < cdata.GetSiteCount(i); j++)
                {
                    var s = cdata.GetSiteAt(j, i);
                    var peptideMap = s.GetPeptideMapSmall(cdata.GetPeptides());
                    CalcBestLocalization(s, mod.Index, peptideMap);
                    if (mqpar.HasExperiments)
                    {
                        foreach (var exp in mqpar.AllExperimentValues)
                        {
                            CalcBestLocalization(s, mod.Index, exp, mqpar.GetFileIndices(exp), peptideMap);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sites are built one amino acid of the modification at a time, so the returned array is
        /// grouped by amino acid and, within that, by protein group order. Only the first protein
        /// of each group supplies positions; a missing sequence, or a peptide absent from that
        /// protein's digest, throws.
        /// </summary>
        private static Site[] DetermineSites(CombinedData cdata, Modification mod, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            int noPg = cdata.ProteinGroupCount;

            var dataSet = new List<Site>();

            var peptideData = cdata.GetPeptides();
            int aaCount = mod.AaCount;
            for (int j = 0; j < aaCount; j++)
            {
                var sites = new List<Site>();

                for (int i = 0; i < noPg; i++)
                {
                    ProteinGroup pg = cdata.GetProteinGroupAt(i);
                    var peptideMap = pg.GetPeptideMap(peptideData);
                    var proteinId = pg.GetProteinId(0);
                    var protein = proteinSet.Get(proteinId);
                    if (protein == null)
                    {
                        throw new Exception("The fasta file does not contain a sequence for " + proteinId + ".");
                    }
                    // seq2ind maps each digested sequence to the index reported by the digestion,
                    // which serves below as the peptide's offset within the protein.
                    var seq2ind = GetPeptideToIndex(protein, mqpar);
                    var siteMap = new Dictionary<int, Site>();
                    // Several modified forms can share one peptide; each PeptideId is placed only
                    // once per group, so a site lists a peptide a single time.
                    var peptideIdAlreadyProcessed = new HashSet<int>();
                    foreach (var mpepId in pg.GetModifiedPeptideIds(peptideMap))
                    {
                        var pep = cdata.GetModifiedPeptideAt(mpepId, peptideMap);
                        var modCount = pep.Counts.GetModificationCount(mod.Index);
                        if (modCount == 0)
                        {
                            continue;
                        }
                        if (peptideIdAlreadyProcessed.Contains(pep.PeptideId))
                        {
                            continue;
                        }
                        peptideIdAlreadyProcessed.Add(pep.PeptideId);
                        var peptide = peptideMap[pep.PeptideId];
                        var seq = peptide.Sequence;
                        if (!seq2ind.ContainsKey(seq))
                        {
                            throw new Exception(protein.Accession + " does not contain " + seq);
                        }
                        var offset = seq2ind[seq];
                        // Every residue of the peptide matching this amino acid becomes a
                        // candidate, whether or not a hit places the modification there. Example:
                        // offset 10 and peptide ASTSK with S give in-peptide positions 1 and 3,
                        // hence protein positions 11 and 13.
                        foreach (var i2 in GetPositions(seq, mod.GetAaAt(j)))
                        {
                            var i3 = offset + i2;
                            // siteMap is keyed by protein position, so overlapping peptides
                            // covering the same residue add to one Site.
                            if (!siteMap.ContainsKey(i3))
                            {
                                siteMap.Add(i3, new Site(i, i3, mod.GetAaAt(j), mod.Index));
                            }
                            siteMap[i3].AddPeptide(pep.PeptideId, i2);
                        }
                    }
                    var siteValues = ArrayUtils.GetValues(siteMap);
                    foreach (var site in siteValues)
                    {
                        var pepmap = site.GetPeptideMapSmall(peptideData);
                        CalcBestLocalization(site, mod.Index, pepmap);
                        if (mqpar.HasExperiments)
                        {

                            foreach (var exp in mqpar.AllExperimentValues)
                            {
                                CalcBestLocalization(site, mod.Index, exp, mqpar.GetFileIndices(exp), pepmap);
                            }
                        }
                        // Only sites whose best score difference is non-negative within 1e-7 are
                        // kept; a NaN difference, left when no evidence qualified, fails this test
                        // and drops the site. This tolerance is tighter than the -0.0001 used
                        // while choosing evidence, so a best difference of -0.00005 is chosen
                        // there but rejected here.
                        if (site.BestLocScoreDiff >= -0.0000001)
                        {
                            sites.Add(site);
                        }
                    }
                }

                foreach (var s in sites)
                {
                    s.Sort2();
                }

                //remove equal clusters
                for (int i = 0; i < sites.Count; i++)
                {
                    if (sites[i] == null)
                    {
                        continue;
                    }
                    for (int k = i + 1; k < sites.Count; k++)
                    {
                        if (sites[k] == null)
                        {
                            continue;
                        }
                        // Pairwise pass over all groups for this amino acid: each later site that
                        // SameAs reports equal is merged into site i via Incorporate and set to
                        // null, so it is neither compared again nor returned.
                        if (sites[i].SameAs(sites[k]))
                        {
                            sites[i].Incorporate(sites[k]);
                            sites[k] = null;
                        }
                    }
                }
                foreach (var s in sites)
                {
                    if (s != null)
                    {
                        dataSet.Add(s);
                    }
                }
            }
            return dataSet.ToArray();
        }

        /// <summary>
        /// Redigests the protein once per parameter group with that group's enzymes, mode and
        /// missed cleavages; the length cap is 65535 for specific digestion and the
        /// unspecific-search maximum otherwise. The first index reported for a sequence is kept;
        /// later duplicates, including those from other groups, are ignored.
        /// </summary>
        internal static Dictionary<string, int> GetPeptideToIndex(Protein p, DorleRaParams mqpar)
        {
            var decoyStrategy = mqpar.GetDecoyStrategy();
            var allPeptides = new Dictionary<string, int>();
            Action<string, bool, bool, int> ask = delegate(string s, bool a1, bool a2, int ind)
            {
                // For a decoy protein with a decoy strategy, each sequence is converted with
                // ProcessPeptide before it is stored, so keys hold the processed form rather than
                // the raw digest output.
                if (p.Decoy && decoyStrategy != null)
                {
                    s = decoyStrategy.ProcessPeptide(s);
                }
                if (!allPeptides.ContainsKey(s))
                {
                    allPeptides.Add(s, ind);
                }
            };
            foreach (var group in mqpar.groups)
            {
                p.Digest(group.enzymeMode, mqpar.minPepLen, group.enzymeMode == EnzymeMode.Specific ? 65535 : mqpar.maxPeptideLengthForUnspecificSearch, group.maxMissedCleavages,
                    Tables.ToEnzymes(group.enzymes), ask);
            }
            return allPeptides;
        }

        /// <summary>
        /// Uses all raw files (null filter) and writes the results straight onto the site's
        /// best-localization properties.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double bestProb;
            double bestDist;
            int bestLocEvidenceIndex;
            int bestIdentificationEvidenceIndex;
            int delta;
            int bestPepEvidenceIndex;
            CalcBestLocalization(site, modIndex, null, out bestProb, out bestDist,
                                 out bestLocEvidenceIndex, out bestIdentificationEvidenceIndex, out delta, out bestPepEvidenceIndex, peptideMap);

            site.BestLocProb = bestProb;
            site.BestLocScoreDiff = bestDist;
            site.BestLocEvidenceIndex = bestLocEvidenceIndex;
            site.BestScoreEvidenceIndex = bestIdentificationEvidenceIndex;
            site.BestDeltaScoreEvidenceIndex = delta;
            site.BestPepEvidenceIndex = bestPepEvidenceIndex;
        }

        /// <summary>
        /// Limited to one experiment's raw files; the probability, score difference, localization
        /// evidence, best score evidence and best PEP evidence are recorded for it, while the
        /// delta-score evidence index is not.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, string exp, ICollection<int> rawFileIndices,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double bestProb;
            double bestDist;
            int bestLocEvidenceIndex;
            int bestIdentificationEvidenceIndex;
            int delta;
            int bestPepEvidenceIndex;
            CalcBestLocalization(site, modIndex, rawFileIndices, out bestProb, out bestDist, out bestLocEvidenceIndex, out bestIdentificationEvidenceIndex, out delta, out bestPepEvidenceIndex, peptideMap);
            site.AddLocalization(exp, bestProb, bestDist, bestLocEvidenceIndex);
            site.AddBestScore(exp, bestIdentificationEvidenceIndex, bestPepEvidenceIndex);
        }

        /// <summary>
        /// Passes nmod = 1, so any modified form carrying at least one copy of the modification
        /// counts.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, ICollection<int> rawFileIndices,
            out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, out int bestScoreEvidenceIndex,
            out int bestDeltaScoreEvidenceIndex, out int bestPepEvidenceIndex, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            CalcBestLocalizationGeN(site, modIndex, rawFileIndices, out bestProb, out bestScoreDiff,
                out bestLocEvidenceIndex, out bestScoreEvidenceIndex, out bestDeltaScoreEvidenceIndex, out bestPepEvidenceIndex, 1, peptideMap);
        }

        /// <summary>
        /// Keeps the evidence with the highest localization probability, highest score, highest
        /// delta score and lowest PEP, each tracked independently, so the four indices can name
        /// different evidence. When nothing qualifies the outputs stay at 0, NaN and -1.
        /// </summary>
        private static void CalcBestLocalizationGeN(Site site, ushort modIndex,
            ICollection<int> rawFileIndices,
            out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, out int bestScoreEvidenceIndex,
            out int bestDeltaScoreEvidenceIndex, out int bestPepEvidenceIndex, int nmod, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            bestProb = 0;
            bestScoreDiff = Double.NaN;
            bestLocEvidenceIndex = -1;
            bestScoreEvidenceIndex = -1;
            bestDeltaScoreEvidenceIndex = -1;
            bestPepEvidenceIndex = -1;
            // bestScore and bestDelta start at 0 and compare with >=, so negative values never
            // qualify, a value of 0 does, and on ties the later evidence wins.
            double bestScore = 0;
            double bestDelta = 0;
            double minPep = Double.MaxValue;
            var peptides = site.PepIds;
            var posInPep = site.PosWithinPep;
            for (int i = 0; i < peptides.Count; i++)
            {
                // PepIds and PosWithinPep are parallel lists: posInPep[i] is the site residue's
                // position inside peptide i.
                var modPep = peptideMap[peptides[i]];
                foreach (var mse in modPep.ModifcationSpecificPeptides)
                {
                    if (mse.Counts.GetModificationCount(modIndex) >= nmod)
                    {
                        foreach (var ev in mse.Evidence)
                        {
                            if (rawFileIndices != null && !rawFileIndices.Contains(ev.RawFileIndex))
                            {
                                continue;
                            }

                            if (ev.GetBestScoreMsmsHit() != null)
                            {
                                var hit = ev.GetBestScoreMsmsHit();
                                var hit2 = ev.GetBestDeltaScoreMsmsHit();
                                var hit3 = ev.GetBestPepMsmsHit();
                                var sc0 = hit.Score;
                                var sc2 = hit2.DeltaScore;
                                var pr = hit.GetPositionalProbability(modIndex, posInPep[i]);
                                var dist = hit.GetScoreDiff(modIndex, posInPep[i]);
                                // Every criterion is gated on this hit's score difference at the
                                // site position being at least -0.0001, so a hit whose difference
                                // is below that contributes nothing.
                                if (pr >= bestProb && dist >= -0.0001)
                                {
                                    bestProb = pr;
                                    bestLocEvidenceIndex = ev.Id;
                                    bestScoreDiff = dist;
                                }
                                if (sc0 >= bestScore && dist >= -0.0001)
                                {
                                    bestScore = sc0;
                                    bestScoreEvidenceIndex = ev.Id;
                                }
                                // Delta-score ranking compares the delta score of the
                                // best-delta-score hit.
                                if (sc2 >= bestDelta && dist >= -0.0001)
                                {
                                    bestDelta = sc2;
                                    bestDeltaScoreEvidenceIndex = ev.Id;
                                }
                                // The best-PEP hit may be absent; this evidence is then not
                                // considered for PEP.
                                if (hit3 != null)
                                {
                                    var pep = hit3.Pep;
                                    if (pep <= minPep && dist >= -0.0001)
                                    {
                                        minPep = pep;
                                        bestPepEvidenceIndex = ev.Id;
                                    }
                                }
                            }
                            else if (ev is IAifEvidence)
                            {
                                // Evidence without an MS/MS hit but with an AIF hit is ranked the
                                // same way, with every value taken from that single hit.
                                var aifHit = (ev as IAifEvidence).AifHit;
                                var sc0 = aifHit.Score;
                                var sc2 = aifHit.DeltaScore;
                                var pr = aifHit.GetPositionalProbability(modIndex, posInPep[i]);
                                var dist = aifHit.GetScoreDiff(modIndex, posInPep[i]);
                                if (pr >= bestProb && dist >= -0.0001)
                                {
                                    bestProb = pr;
                                    bestLocEvidenceIndex = ev.Id;
                                    bestScoreDiff = dist;
                                }
                                if (sc0 >= bestScore && dist >= -0.0001)
                                {
                                    bestScore = sc0;
                                    bestScoreEvidenceIndex = ev.Id;
                                }
                                if (sc2 >= bestDelta && dist >= -0.0001)
                                {
                                    bestDelta = sc2;
                                    bestDeltaScoreEvidenceIndex = ev.Id;
                                }
                                var pep = aifHit.Pep;
                                if (pep <= minPep && dist >= -0.0001)
                                {
                                    minPep = pep;
                                    bestPepEvidenceIndex = ev.Id;
                                }
                            }
                            else
                            {
                                // Evidence with neither kind of hit only fills a criterion that
                                // has nothing better yet, setting probability and score difference
                                // to 0; values already above 0 are never displaced. minPep stays
                                // at MaxValue, so later evidence keeps replacing this PEP index
                                // until a real PEP is seen.
                                if (bestProb <= 0)
                                {
                                    bestProb = 0;
                                    bestLocEvidenceIndex = ev.Id;
                                    bestScoreDiff = 0;
                                }
                                if (bestScore <= 0)
                                {
                                    bestScore = 0;
                                    bestScoreEvidenceIndex = ev.Id;
                                }
                                if (bestDelta <= 0)
                                {
                                    bestDelta = 0;
                                    bestDeltaScoreEvidenceIndex = ev.Id;
                                }
                                if (minPep == Double.MaxValue)
                                {
                                    bestPepEvidenceIndex = ev.Id;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every index where seq holds c, e.g. ASTSK with S gives 1 and 3; an empty result
        /// means the residue does not occur.
        /// </summary>
        private static IEnumerable<int> GetPositions(string seq, char c)
        {
            var indices = new List<int>();
            for (int i = 0; i < seq.Length; i++)
            {
                if (seq[i] == c)
                {
                    indices.Add(i);
                }
            }
            return indices.ToArray();
        }

        /// <summary>
        /// Loads the stored sites and, per modification, rates each site by the score and PEP of
        /// its best-PEP evidence, marks decoys through IsReverse, keeps those passing mqpar.siteFdr
        /// and hands ExtractSites both the kept old indices and the old-to-new index map.
        /// </summary>
        internal static void FilterSites(DorleRaParams mqpar, CombinedData cData)
        {
            cData.ReadSites();
            var modifs = cData.GetInternalModifications();
            int nModifs = modifs.Length;
            for (int i = 0; i < nModifs; i++)
            {
                var mod = Tables.Modifications[modifs[i]];
                // With separateAas true each amino acid gets its own class, so the FDR is
                // estimated separately per residue type.
                var aa2ind = GetAa2Ind(mod, true);
                int noSites = cData.GetSiteCount(i);
                var scores = new double[noSites];
                var peps = new double[noSites];
                var aa = new int[noSites];
                var reverse = new bool[noSites];
                for (int j = 0; j < noSites; j++)
                {
                    var site = cData.GetSiteAt(j, i);
                    var ev = cData.GetEvidenceAt(site.BestPepEvidenceIndex);
                    scores[j] = ev.GetScore();
                    peps[j] = ev.GetPep();
                    aa[j] = aa2ind[site.Aa];
                    reverse[j] = site.IsReverse(cData);
                }
                var valids = GetValidSites(mqpar.siteFdr, scores, peps, aa, reverse);
                var valindices = CreateInverse(valids);
                cData.ExtractSites(i, valids, valindices);
            }
        }

        /// <summary>
        /// Dictionary.Add throws if the modification lists an amino acid twice; with separateAas
        /// false every residue maps to class 0.
        /// </summary>
        private static Dictionary<char, int> GetAa2Ind(Modification m, bool separateAas)
        {
            var ret = new Dictionary<char, int>();
            for (int i = 0; i < m.AaCount; i++)
            {
                ret.Add(m.GetAaAt(i), separateAas ? i : 0);
            }
            return ret;
        }

        /// <summary>
        /// Maps each kept original index to its position in the kept list, e.g. 2, 5, 9 give 2 to
        /// 0, 5 to 1 and 9 to 2; a repeated index throws.
        /// </summary>
        internal static Dictionary<int, int> CreateInverse(IList<int> valids)
        {
            var dict = new Dictionary<int, int>();
            for (int i = 0; i < valids.Count; i++)
            {
                dict.Add(valids[i], i);
            }
            return dict;
        }

        /// <summary>
        /// Runs the FDR cut within each amino acid class and maps class-local results back to
        /// global indices: aa = [0, 1, 0, 0] gives class 0 the indices [0, 2, 3], and local
        /// survivors [0, 2] become 0 and 3. The combined list is sorted ascending.
        /// </summary>
        private static int[] GetValidSites(double fdr, IList<double> scores, IList<double> peps, IList<int> aa, IList<bool> reverse)
        {
            var validIndices = new List<int>();
            var specMap = ArrayUtils.UniqueValues(aa);
            foreach (var spec in specMap)
            {
                var indspec = ArrayUtils.IndicesOf(aa, spec);
                var validIndices2 = GetValidsScores(fdr,
                    ArrayUtils.SubArray(scores, indspec), ArrayUtils.SubArray(peps, indspec),
                    ArrayUtils.SubArray(reverse, indspec));
                validIndices.AddRange(ArrayUtils.SubArray(indspec, validIndices2));
            }
            validIndices.Sort();
            return validIndices.ToArray();
        }

        /// <summary>
        /// Walks the sites in the order ArrayUtils.Order gives for the PEPs and records at each
        /// rank the running decoy-to-target ratio; sites with a NaN score get NaN and are not
        /// counted.
        /// </summary>
        private static int[] GetValidsScores(double fdrThresh, IList<double> scores, IList<double> peps, IList<bool> reverse)
        {
            var sorti = ArrayUtils.Order(peps);
            var localFdr = new float[scores.Count];

            int numDecoys = 0;
            int numTargets = 0;
            for (int i = 0; i < sorti.Length; i++)
            {
                if (Double.IsNaN(scores[sorti[i]]))
                {
                    localFdr[i] = float.NaN;
                    continue;
                }
                if (reverse[sorti[i]])
                {
                    numDecoys++;
                }
                else
                {
                    numTargets++;
                }

                // Example: ranks target, target, decoy, target give 0, 0, 0.5 and 0.333. A decoy
                // ranked before any target yields infinity, because the division is in floating
                // point.
                localFdr[i] = (float)numDecoys / numTargets;
            }

            // Searches from the last rank backwards for the deepest rank whose ratio is within
            // fdrThresh and keeps every rank up to it, including decoys and earlier higher ratios;
            // NaN ratios never compare true. With threshold 0.4 in the example, rank 3 passes and
            // all four are kept, returned in rank order without NaN-score sites.
            for (int i = sorti.Length - 1; i >= 0; i--)
            {
                if (localFdr[i] <= fdrThresh)
                {
                    Array.Resize(ref sorti, i + 1);
                    var conf = new List<int>();
                    foreach (int ind in sorti)
                    {
                        if (!Double.IsNaN(scores[ind]))
                        {
                            conf.Add(ind);
                        }
                    }
                    return conf.ToArray();
                }
            }

            return new int[0];
        }
    }
}
