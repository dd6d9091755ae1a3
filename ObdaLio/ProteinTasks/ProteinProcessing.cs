/*
 * Builds, links and filters protein groups and their peptides. Candidate groups are kept by
 * minimum peptide, razor and unique counts. CreatePeptides turns the groups' sequences into
 * identified peptides and, by digesting the proteins, marks which enzyme sets can produce each
 * sequence. Link numbers every peptide, modification-specific peptide, evidence and MS/MS hit in
 * nesting order and hands parallel index arrays to CombinedData. FilterProteins scores each group
 * from its peptide PEP values, tunes a scaling factor to keep the most groups at 1% FDR, applies
 * the configured FDR and then adds back groups that carry a site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MsLib.Sequence;
using MsLib.Data;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.ModPep;
using MsLib.Data.Psm;
using BaseLib.Mol;
using BaseLib.Util;
using BaseLib.Data;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Data.Evidence;
using MsLib.Decoy;

namespace ObdaLio.ProteinTasks
{
    public static class ProteinProcessing
    {
        /// <summary>
        /// Returns sequences in list order; GetCounts binary-searches this array, so the list must
        /// already be in ascending sequence order.
        /// </summary>
        internal static string[] AllPeptideSequences(IdentifiedPeptideList peptides)
        {
            string[] seqs = new string[peptides.Count];
            for (int i = 0; i < seqs.Length; i++) seqs[i] = peptides.GetSequence(i);
            return seqs;

        }

        /// <summary>
        /// Returns indices of the groups that meet all three minimums (each inclusive), ordered by
        /// each group's first protein id rather than by input position. For example, kept groups 0,
        /// 2 and 5 with first ids "P3", "P1" and "P2" come back as [2, 5, 0].
        /// </summary>
        internal static int[] ExtractProteinGroups(DorleRaParams mqpar, TmpProteinGroup[] tmpProteinGroups, IdentifiedPeptideList peptides, ProteinSet proteinSet)
        {
            string[] seqs = AllPeptideSequences(peptides);
            List<int> keptInds = new List<int>();
            for (int i = 0; i < tmpProteinGroups.Length; i++)
            {
                int pepCount, razorCount, uniqueCount;
                GetCounts(out pepCount, out razorCount, out uniqueCount, peptides, seqs, tmpProteinGroups[i]);
                if (pepCount >= mqpar.minPeptides && razorCount >= mqpar.minRazorPeptides && uniqueCount >= mqpar.minUniquePeptides)
                    keptInds.Add(i);
            }
            string[] firstProtIds = new string[keptInds.Count];
            for (int i = 0; i < keptInds.Count; i++)
                firstProtIds[i] = tmpProteinGroups[keptInds[i]].ProteinIds[0];
            int[] order = ArrayUtils.Order(firstProtIds);
            return ArrayUtils.SubArray(keptInds, order);
        }

        /// <summary>
        /// The peptide count is the group's sequence count and the razor count comes from the
        /// group. The unique count tallies group sequences whose index in the sorted sequences
        /// array is flagged unique by the peptide list. Array.BinarySearch needs that array
        /// ascending and containing each group sequence; otherwise it returns a negative index.
        /// </summary>
        internal static void GetCounts(out int pepCount, out int razorPepCount, out int uniquePepCount, IdentifiedPeptideList peptides, string[] sequences, TmpProteinGroup pg)
        {
            pepCount = pg.PeptideSequences.Length;
            uniquePepCount = 0;
            razorPepCount = pg.CountRazors;
            foreach (string s in pg.PeptideSequences)
            {
                int ind = Array.BinarySearch(sequences, s);
                if (peptides.IsUniqueGroup(ind))
                    uniquePepCount++;
            }
        }

        /// <summary>
        /// Assigns consecutive ids depth-first over peptides, their modification-specific peptides,
        /// evidence and MS/MS hits. Each id equals the length of its list at the time it is
        /// assigned, so it is that item's index. The parallel arrays record the parent id and the
        /// position inside the parent. For example, the second hit of evidence 7 adds 7 to psmToEv
        /// and 1 to psmToModPepInds.
        /// </summary>
        internal static IdentifiedPeptideList Link(CombinedData cdata, ProteinGroup[] proteinGroups, IdentifiedPeptideList peptides, UnidentifiedPeptideList upeptides)
        { //peptide, psm (msms), protein link
            // and protein information
            List<int> psmToEv = new List<int>(), psmToModPepInds = new List<int>();
            List<int> evToModPep = new List<int>(), evToCluster = new List<int>();
            List<int> modPepToPep = new List<int>();
            List<int> modPepInds = new List<int>();
            List<int> aifHitToAif = new List<int>();

            string folder = cdata.Folder;
            IdentifiedPeptideList tmpPeps = new IdentifiedPeptideList(folder + "\\identifiedPeptidesTmp");

            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide peptide = peptides.Get(i);
                peptide.Id = i;
                // A peptide is reverse only if every group it belongs to is reverse, so a peptide
                // with no groups stays reverse; it is a contaminant if any group is.
                bool allReverse = true;
                bool existsCont = false;
                foreach (int pgId in peptide.ProteinGroupIds)
                {
                    ProteinGroup pg = proteinGroups[pgId];
                    if (!pg.IsReverse) allReverse = false;
                    if (pg.IsContaminant) existsCont = true;
                }
                peptide.Reverse = allReverse;
                peptide.Contaminant = existsCont;
                ModificationSpecificPeptide[] modpeptides = peptide.ModifcationSpecificPeptides;
                for (int j = 0; j < modpeptides.Length; j++)
                {
                    ModificationSpecificPeptide modPep = modpeptides[j];
                    modPep.Id = modPepToPep.Count;
                    modPep.PeptideId = i;
                    modPep.Reverse = allReverse;
                    List<AbstractEvidence> evidence = modPep.Evidence;
                    modPepToPep.Add(peptide.Id);
                    modPepInds.Add(j);
                    for (int k = 0; k < evidence.Count; k++)
                    {
                        AbstractEvidence evPep = evidence[k];
                        evPep.Id = evToModPep.Count;
                        // AIF hits get their own numbering; aifHitToAif maps each hit id back to
                        // its evidence id.
                        if (evPep is IAifEvidence)
                        {
                            ((IAifEvidence)evPep).AifHit.Id = aifHitToAif.Count;
                            aifHitToAif.Add(evPep.Id);
                        }
                        evPep.ModifiedPeptideId = modPep.Id;
                        List<MsmsHit> msmsHits = evPep.MsmsHits;
                        evToModPep.Add(modPep.Id);
                        // Stores k, the position of this evidence within its modification-specific
                        // peptide.
                        evToCluster.Add(k);
                        for (int ind = 0; ind < msmsHits.Count; ind++)
                        {
                            MsmsHit msms = msmsHits[ind];
                            msms.Id = psmToEv.Count;
                            msms.EvidenceId = evPep.Id;
                            psmToEv.Add(evPep.Id);
                            psmToModPepInds.Add(ind);
                        }
                    }

                }

                tmpPeps.Add(peptide);
            }
            // Filling must finish before the source list is deleted and the temporary list is
            // moved to the identifiedPeptides path; the moved list is the one returned.
            tmpPeps.FillingFinished();
            peptides.Delete();
            tmpPeps.Move(folder + "\\identifiedPeptides");
            // Each array is indexed by the ids assigned above.
            cdata.SetData(proteinGroups, tmpPeps, upeptides, modPepToPep.ToArray(), modPepInds.ToArray(), evToModPep.ToArray(), evToCluster.ToArray(), psmToEv.ToArray(), psmToModPepInds.ToArray(), aifHitToAif.ToArray());
            return tmpPeps;
        }

        internal static string[] GetAllPepSeqs(CombinedData data)
        {
            List<string> seqs = new List<string>();
            for (int i = 0; i < data.PeptideCount; i++)
            {
                IdentifiedPeptide ip = data.GetPeptideAt(i);
                seqs.Add(ip.Sequence);
            }
            return seqs.ToArray();
        }

        /// <summary>
        /// Makes one annotation per protein id across all groups; Dictionary.Add throws if an id
        /// occurs twice, whether in two groups or within one.
        /// </summary>
        internal static Dictionary<string, ProteinAnnotation> GetAnnotations(ProteinSet proteinSet, TmpProteinGroup[] tmpProteinGroups)
        {
            Dictionary<string, ProteinAnnotation> annotations = new Dictionary<string, ProteinAnnotation>();
            foreach (TmpProteinGroup tg in tmpProteinGroups)
            {
                string[] ids = tg.ProteinIds;
                foreach (string id in ids)
                {
                    Protein p = proteinSet.Get(id);
                    annotations.Add(id, new ProteinAnnotation(id, p.Description));
                }
            }
            return annotations;
        }

        internal static string[] AllPeptideSequences(IdentifiedPeptide[] peptides)
        {
            string[] seqs = new string[peptides.Length];
            for (int i = 0; i < seqs.Length; i++) seqs[i] = peptides[i].Sequence;
            return seqs;
        }

        public static IdentifiedPeptide[] CreatePeptides(TmpProteinGroup[] tmpProteinGroups, DorleRaParams mqpar, ProteinSet proteinSet, CombinedData cdata)
        {
            EquatableArray<string>[] enzymes = cdata.AllEnzymes;
            Modification[] mods = mqpar.fixedModifications.ToModifications();
            Dictionary<string, List<int>> pepDict = new Dictionary<string, List<int>>();
            // Groups are visited in index order, so each sequence's group list is ascending.
            for (int i = 0; i < tmpProteinGroups.Length; i++)
            {
                string[] seqs = tmpProteinGroups[i].PeptideSequences;
                foreach (string seq in seqs)
                {
                    if (!pepDict.ContainsKey(seq)) pepDict.Add(seq, new List<int>());
                    pepDict[seq].Add(i);
                }
            }
            string[] allPepSeqs = pepDict.GetKeys();
            // Sorting makes peptide indices independent of the dictionary's key order.
            Array.Sort(allPepSeqs);// determinism!
            IdentifiedPeptide[] all = new IdentifiedPeptide[allPepSeqs.Length];
            for (int i = 0; i < all.Length; i++)
            {
                string seq = allPepSeqs[i];
                int[] pgIds = pepDict[seq].ToArray();
                bool[] realEnzyme = new bool[enzymes.Length];
                // realEnzyme[j] is true when any protein of any containing group yields exactly
                // this sequence under enzyme set j. The search stops at the first protein that
                // does.
                for (int j = 0; j < realEnzyme.Length; j++)
                {
                    realEnzyme[j] = CheckIfCuts(seq, pgIds, tmpProteinGroups, enzymes[j].Array.ToEnzymes(), proteinSet, mqpar);
                }
                all[i] = new IdentifiedPeptide(seq, pgIds, mods, enzymes, realEnzyme);
            }
            return all;
        }

        private static bool CheckIfCuts(string pepSeq, IEnumerable<int> pgIds, IList<TmpProteinGroup> proteinGroups, IEnumerable enzyme, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            foreach (int pgId in pgIds)
            {
                if (CheckIfCuts(pepSeq, proteinGroups[pgId].ProteinIds, enzyme, proteinSet, mqpar))
                    return true;
            }
            return false;
        }

        private static bool CheckIfCuts(string pepSeq, IEnumerable<string> protIds, IEnumerable enzyme, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            foreach (string protId in protIds)
            {
                Protein p = proteinSet.Get(protId);
                if (CheckIfCuts(pepSeq, p, enzyme, mqpar))
                    return true;
            }
            return false;
        }

        private static bool CheckIfCuts(string pepSeq, Protein p, IEnumerable enzyme, DorleRaParams mqpar)
        {
            // A null enzyme set counts as cutting. Otherwise the protein is digested again on
            // every call, and the result is checked for the sequence.
            if (enzyme == null) return true;
            HashSet<string> allPeptides = GetAllPeptides(p, mqpar, (Enzyme[])enzyme);
            return allPeptides.Contains(pepSeq);
        }

        /// <summary>
        /// Returns the union of the protein's digestion products over all parameter groups.
        /// Supplied enzymes replace each group's own enzymes, while mode, missed cleavages and
        /// minimum length still come from the group. Specific mode allows lengths up to 65535;
        /// other modes use the unspecific-search maximum.
        /// </summary>
        public static HashSet<string> GetAllPeptides(Protein p, DorleRaParams mqpar, Enzyme[] enzymes = null)
        {
            DecoyStrategy decoyStrategy = mqpar.GetDecoyStrategy();
            HashSet<string> allPeptides = new HashSet<string>();
            Action<string, bool, bool, int> a = (s, a1, a2, ind) =>
            {
                // For a decoy protein with a decoy strategy, each product is passed through
                // ProcessPeptide before it is stored, so lookups compare against the processed
                // form.
                if (p.Decoy && decoyStrategy != null) s = decoyStrategy.ProcessPeptide(s);
                if (!allPeptides.Contains(s)) allPeptides.Add(s);
            };
            foreach (GroupParams gp in mqpar.groups)
                p.Digest(gp.enzymeMode, mqpar.minPepLen, gp.enzymeMode != EnzymeMode.Specific ? mqpar.maxPeptideLengthForUnspecificSearch : 65535, gp.maxMissedCleavages, enzymes ?? gp.enzymes.ToEnzymes(), a);

            return allPeptides;
        }

        /// <summary>
        /// Scores each group from razor or all peptide PEPs and keeps the groups that pass the FDR
        /// with their q-values. Failing groups with a site are then added back, and the ascending
        /// index list is passed to cData.
        /// </summary>
        internal static void FilterProteins(DorleRaParams mqpar, CombinedData cData)
        {
            int pgCount = cData.ProteinGroupCount;
            double[][] peptidePeps = new double[pgCount][];
            bool[] reverse = new bool[pgCount];
            bool[] hasSite = new bool[pgCount];
            for (int i = 0; i < pgCount; i++)
            {
                ProteinGroup pg = cData.GetProteinGroupAt(i);
                peptidePeps[i] = mqpar.razorProteinFdr ? pg.GetRazorPeptidePeps(cData) : pg.GetPeptidePeps(cData);
                reverse[i] = pg.IsReverse;
                hasSite[i] = pg.HasSite;
            }
            GC.Collect();
            float[] qvals;
            int[] valids = GetValids(mqpar.proteinFdr, peptidePeps, reverse, out qvals);
            // GetValids returns indices in score order, so they are sorted ascending, with qvals
            // carried along, for the BinarySearch below.
            int[] order = ArrayUtils.Order(valids);
            valids = ArrayUtils.SubArray(valids, order);
            qvals = ArrayUtils.SubArray(qvals, order);
            List<int> siteOnlyValids = new List<int>();
            for (int i = 0; i < pgCount; i++)
            {
                // A group that failed the FDR but has a site is kept with q-value 1.0 and flagged
                // SavedBySite.
                if (Array.BinarySearch(valids, i) < 0 && hasSite[i])
                {
                    siteOnlyValids.Add(i);
                    ProteinGroup pg = cData.GetProteinGroupAt(i);
                    pg.SavedBySite = true;
                }
            }
            valids = ArrayUtils.Concat(valids, siteOnlyValids.ToArray());
            qvals = ArrayUtils.Concat(qvals, ArrayUtils.FillArray(1.0f, siteOnlyValids.Count));
            // The appended indices break ascending order, so both arrays are sorted again.
            order = ArrayUtils.Order(valids);
            valids = ArrayUtils.SubArray(valids, order);
            qvals = ArrayUtils.SubArray(qvals, order);

            Dictionary<int, int> inv = SiteDetection.CreateInverse(valids);
            cData.ExtractProteinGroups(valids, inv, qvals);
        }

        private static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse, out float[] qvals)
        {
            double f = 1.0;
            int maxUnique = 0;
            // Tries factors from 0.0001 upward by ×1.003 while below 10000, about 6150 steps, each
            // counting the groups kept at a fixed 0.01 FDR. Because the comparison is strict, ties
            // keep the smaller factor. f stays 1.0 if no factor keeps any group. Only the final
            // call uses fdrThresh.
            for (double newF = 0.0001; newF < 10000; newF *= 1.003)
            {
                float[] qv;
                int val = GetValids(0.01, peptidePeps, reverse, newF, out qv).Length;
                if (val > maxUnique)
                {
                    maxUnique = val;
                    f = newF;
                }
            }
            return GetValids(fdrThresh, peptidePeps, reverse, f, out qvals);
        }
        private static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse, double f, out float[] qvals)
        {
            // A group's score is the product of PEP×f over its peptides, that is f^n times the
            // product of the PEPs, so f below 1 favours groups with more peptides. For example,
            // PEPs 0.1 and 0.2 with f 0.5 give 0.05×0.1 = 0.005. A group with no peptides scores
            // 1.0.
            double[] products = new double[peptidePeps.Count];
            for (int i = 0; i < products.Length; i++)
            {
                products[i] = 1.0;
                for (int j = 0; j < peptidePeps[i].Length; j++)
                    products[i] *= peptidePeps[i][j] * f;
            }
            return GetValids(fdrThresh, products, reverse, out qvals);
        }

        private static int[] GetValids(double fdrThresh, IList<double> peps, IList<bool> reverse, out float[] qvals)
        {

            // Lower scores rank first, and fdrs[i] is the running reverse/forward ratio at rank i.
            int[] order = peps.Order();
            float[] fdrs = new float[peps.Count];
            int falseCount = 0;
            int trueCount = 0;
            for (int i = 0; i < order.Length; i++)
            {
                if (reverse[order[i]]) falseCount++;
                else trueCount++;
                // This is float division, so a reverse group at the first rank gives infinity,
                // which fails any finite threshold.
                fdrs[i] = (float)falseCount / (float)trueCount;
            }

            // Keeps everything up to the last rank whose running FDR is within the threshold, even
            // if earlier ranks exceed it. For example, reverse flags F, F, T, F give 0, 0, 0.5 and
            // 0.333; with a threshold of 0.4, all four ranks are kept. The q-values are these raw
            // running ratios.
            for (int i = order.Length - 1; i >= 0; i--)
            {
                if (fdrs[i] <= fdrThresh)
                {
                    Array.Resize(ref order, i + 1);
                    Array.Resize(ref fdrs, i + 1);
                    qvals = fdrs;
                    return order;
                }
            }
            // When no rank passes, both outputs are empty.
            qvals = new float[] { };
            return new int[] { };
        }
    }
}
