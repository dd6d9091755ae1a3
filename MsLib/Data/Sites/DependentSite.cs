/*
 * Models one site of the modification held in umod as two pairs of parallel lists: protein-group
 * ids with the site's position in each group, and peptide ids with the site's position in each
 * peptide. It also keeps the best localization and score evidence indices, both overall and per
 * experiment name. Most queries start from the peptide lists, walk each peptide's
 * modification-specific peptides and their evidence, and keep evidence whose best MS/MS hit or
 * multiplet match gives the site a positional probability at or above a threshold. That evidence
 * is then filtered by type and raw file and passed to ProteinRatiosAndSignificance for ratios and
 * intensities. Callers supply peptide and protein-group maps, which GetPeptideMap and
 * GetProteinGroupMap can build. Write and the BinaryReader constructor serialize all state in one
 * fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLib.Util;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Sequence;

namespace MsLib.Data.Sites
{
    // Every protein site in a dependent peptide.
    public class DependentSite
    {
        /// <summary>
        /// Parallel with PosWithinProt: PosWithinProt[k] is the site's residue position in protein
        /// group ProtGroupIds[k]. Both lists grow together in the constructors and in Incorporate,
        /// and Write emits them as pairs, so they must always have equal length.
        /// </summary>
        public List<int> ProtGroupIds { get; set; }
        public List<int> PosWithinProt { get; set; }
        /// <summary>
        /// Parallel with PosWithinPep: PosWithinPep[i] is the site's index within the sequence of
        /// peptide PepIds[i]. That index is passed to GetPositionalProbability and
        /// GetModificationAt, so every evidence filter depends on the two lists staying aligned.
        /// </summary>
        public List<int> PepIds { get; set; }
        public List<int> PosWithinPep { get; set; }

        /// <summary>
        /// Start as NaN in the plain constructor and are only read and written as stored values
        /// here. The per-experiment counterparts live in the dictionaries below.
        /// </summary>
        public double BestLocProb { get; set; }
        public double BestLocScoreDiff { get; set; }
        public char Aa { get; set; }

        /// <summary>
        /// Start at -1 in the plain constructor. GetPeptideSequencePositionInBestLocalized hands
        /// BestLocEvidenceIndex straight to combinedData.GetEvidenceAt, so it must hold a real
        /// evidence index before that call.
        /// </summary>
        public int BestLocEvidenceIndex { get; set; }
        public int BestScoreEvidenceIndex { get; set; }
        public int BestDeltaScoreEvidenceIndex { get; set; }
        public int BestPepEvidenceIndex { get; set; }

        /// <summary>
        /// Per-experiment values keyed by experiment name. AddLocalization fills the first three
        /// together and AddBestScore fills the last two, each replacing any entry already present
        /// for that name.
        /// </summary>
        private readonly Dictionary<string, double> expBestLocProb = new Dictionary<string, double>();
        private readonly Dictionary<string, double> expBestLocScoreDiff = new Dictionary<string, double>();
        private readonly Dictionary<string, int> expBestLocEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestScoreEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestPepEvidenceIndex = new Dictionary<string, int>();

        public const int nModColumns = 3;
        /// <summary>
        /// Positional-probability cutoff used when a selector is called with localized = true;
        /// otherwise the looser intensityLocThres applies. The comparison is p &gt;= threshold, so
        /// a probability of exactly 0.75 passes.
        /// </summary>
        public const double locThreshold = 0.75;
        /// <summary>
        /// Upper bound of the modification counts 1..7 that GetMinNmods tries in each of its two
        /// passes.
        /// </summary>
        public const int maxMods = 7;
        /// <summary>
        /// Half-width of sequence and modification windows: each window spans 2 * 15 + 1 = 31
        /// positions, with the site at index 15.
        /// </summary>
        public const int windowLen = 15;
        /// <summary>
        /// Looser cutoff for non-localized selection, also the default for GetEvidenceIds,
        /// GetMsmsIds and GetModCounts. Because the test is p &gt;= 0.4999, a probability of 0.5
        /// passes.
        /// </summary>
        private const double intensityLocThres = 0.4999;
        /// <summary>
        /// Modification code of this site. It is compared through HasModification, GetModCount and
        /// GetPositionalProbability, and against the values returned by
        /// PeptideModificationState.GetModificationAt.
        /// </summary>
        private readonly ushort umod;

        /// <summary>
        /// Creates a site with exactly one protein-group entry and no peptides; peptides are added
        /// afterwards through AddPeptide. Evidence indices start at -1 and localization values at
        /// NaN.
        /// </summary>
        public DependentSite(int protGroupId, int position, char aa, ushort umod)
        {
            BestScoreEvidenceIndex = -1;
            BestDeltaScoreEvidenceIndex = -1;
            BestPepEvidenceIndex = -1;
            BestLocEvidenceIndex = -1;
            PosWithinProt = new List<int>();
            BestLocScoreDiff = Double.NaN;
            BestLocProb = Double.NaN;
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int>();
            ProtGroupIds.Add(protGroupId);
            PosWithinProt.Add(position);
            Aa = aa;
            this.umod = umod;
        }

        /// <summary>
        /// Reads fields in exactly the order Write writes them: protein pairs, peptide pairs, the
        /// six scalars, Aa, umod, then five count-prefixed dictionaries. Any change to either
        /// method must be mirrored in the other, or every field after the change is misread.
        /// </summary>
        public DependentSite(BinaryReader reader)
        {
            PosWithinProt = new List<int>();
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int>();
            // Each list section is a count followed by interleaved (id, position) pairs, which
            // rebuilds both parallel lists with equal length.
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                ProtGroupIds.Add(reader.ReadInt32());
                PosWithinProt.Add(reader.ReadInt32());
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                PepIds.Add(reader.ReadInt32());
                PosWithinPep.Add(reader.ReadInt32());
            }
            BestLocProb = reader.ReadDouble();
            BestLocScoreDiff = reader.ReadDouble();
            BestLocEvidenceIndex = reader.ReadInt32();
            BestScoreEvidenceIndex = reader.ReadInt32();
            BestDeltaScoreEvidenceIndex = reader.ReadInt32();
            BestPepEvidenceIndex = reader.ReadInt32();
            Aa = reader.ReadChar();
            umod = reader.ReadUInt16();
            // Dictionary sections follow in the same order Write uses. Each key is added with Add,
            // which throws on a repeated name, but Write emits each key once.
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string name = FileUtils.ReadString(reader);
                double v = reader.ReadDouble();
                expBestLocProb.Add(name, v);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string name = FileUtils.ReadString(reader);
                double v = reader.ReadDouble();
                expBestLocScoreDiff.Add(name, v);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string name = FileUtils.ReadString(reader);
                int v = reader.ReadInt32();
                expBestLocEvidenceIndex.Add(name, v);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string name = FileUtils.ReadString(reader);
                int v = reader.ReadInt32();
                expBestScoreEvidenceIndex.Add(name, v);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string name = FileUtils.ReadString(reader);
                int v = reader.ReadInt32();
                expBestPepEvidenceIndex.Add(name, v);
            }
        }

        /// <summary>
        /// Follows BestLocEvidenceIndex to its evidence, then to the modified peptide, then to that
        /// peptide's PeptideId. It then does a linear search of PepIds and returns the matching
        /// PosWithinPep. For example, with PepIds {5, 9}, PosWithinPep {2, 7} and a resolved
        /// peptide id of 9, it returns 7.
        /// </summary>
        public int GetPeptideSequencePositionInBestLocalized(BasicCombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int modifiedPeptideId = combinedData.GetModifiedPeptideAt(combinedData.GetEvidenceAt(BestLocEvidenceIndex, peptideMap).ModifiedPeptideId, peptideMap).PeptideId;

            int ind = -1;
            for (int i = 0; i < PepIds.Count; i++)
            {
                if (PepIds[i] == modifiedPeptideId)
                {
                    ind = i;
                    break;
                }
            }
            // Throws when the best-localized evidence belongs to a peptide this site does not
            // list.
            if (ind == -1) throw new Exception("Peptide id not found.");
            return PosWithinPep[ind];
        }

        /// <summary>
        /// Per-experiment variant: it uses the evidence index stored by AddLocalization for
        /// expName. The dictionary indexer throws KeyNotFoundException when none was stored.
        /// </summary>
        public int GetPeptideSequencePositionInBestLocalized(BasicCombinedData combinedData, string expName)
        {
            int modifiedPeptideId = combinedData.GetModifiedPeptideAt(combinedData.GetEvidenceAt(expBestLocEvidenceIndex[expName]).ModifiedPeptideId).PeptideId;

            int ind = -1;
            for (int i = 0; i < PepIds.Count; i++)
            {
                if (PepIds[i] == modifiedPeptideId)
                {
                    ind = i;
                    break;
                }
            }
            if (ind == -1) throw new Exception("Peptide id not found.");
            return PosWithinPep[ind];
        }

        /// <summary>
        /// Unlike GetBestP, there is no fallback here: the indexer throws KeyNotFoundException if
        /// AddBestScore was never called for exp. GetBestPepEvidenceIndex behaves the same way.
        /// </summary>
        public int GetBestScoreEvidenceIndex(string exp)
        {
            return expBestScoreEvidenceIndex[exp];
        }

        public int GetBestPepEvidenceIndex(string exp)
        {
            return expBestPepEvidenceIndex[exp];
        }

        /// <summary>
        /// Adds an additional peptide to the modification.
        /// </summary>
        /// <param name="pepId">Id of the additional modified peptide.</param>
        /// <param name="pos">Position of the modified site within the additional peptide's sequence.</param>
        public void AddPeptide(int pepId, int pos)
        {
            // Appends without checking for duplicates and without keeping order, so
            // ContainsPeptide needs Sort2 to run again after this.
            PepIds.Add(pepId);
            PosWithinPep.Add(pos);
        }

        /// <summary>
        /// Computes one permutation from PepIds and applies it to both PepIds and PosWithinPep, so
        /// each id keeps its position. ContainsPeptide and SameAs depend on this ordering.
        /// </summary>
        public void Sort2()
        {
            int[] ord = ArrayUtils.Order(PepIds.ToArray());
            PepIds = ArrayUtils.SubList(PepIds, ord);
            PosWithinPep = ArrayUtils.SubList(PosWithinPep, ord);
        }

        public bool ContainsPeptide(int pepId)
        {
            // List.BinarySearch gives a correct answer only when PepIds is in ascending order,
            // which means Sort2 must have been run since the last AddPeptide.
            return PepIds.BinarySearch(pepId) >= 0;
        }

        /// <summary>
        /// Compares only the peptide side, pair by pair in stored order; protein groups are
        /// ignored. Two sites holding the same pairs in different orders compare unequal unless
        /// both were reordered by Sort2.
        /// </summary>
        public bool SameAs(DependentSite site)
        {
            if (PepIds.Count != site.PepIds.Count) return false;
            for (int i = 0; i < PepIds.Count; i++)
            {
                if (PepIds[i] != site.PepIds[i]) return false;
                if (PosWithinPep[i] != site.PosWithinPep[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Appends the other site's protein-group pairs, keeping the parallel lists aligned. The
        /// peptide lists, localization values and evidence indices are left untouched, and repeated
        /// group ids are not filtered.
        /// </summary>
        public void Incorporate(DependentSite site)
        {
            ProtGroupIds.AddRange(site.ProtGroupIds);
            PosWithinProt.AddRange(site.PosWithinProt);
        }

        public int PeptideCount
        {
            get { return PepIds.Count; }
        }

        /// <summary>
        /// Serialization order read back by the BinaryReader constructor: list counts come first,
        /// so the reader knows how many pairs follow.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(ProtGroupIds.Count);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                writer.Write(ProtGroupIds[i]);
                writer.Write(PosWithinProt[i]);
            }
            writer.Write(PepIds.Count);
            for (int i = 0; i < PepIds.Count; i++)
            {
                writer.Write(PepIds[i]);
                writer.Write(PosWithinPep[i]);
            }
            writer.Write(BestLocProb);
            writer.Write(BestLocScoreDiff);
            writer.Write(BestLocEvidenceIndex);
            writer.Write(BestScoreEvidenceIndex);
            writer.Write(BestDeltaScoreEvidenceIndex);
            writer.Write(BestPepEvidenceIndex);
            writer.Write(Aa);
            writer.Write(umod);
            // Each dictionary is written as its count followed by name and value pairs in
            // enumeration order; names are written with FileUtils.WriteString, matching
            // FileUtils.ReadString in the reader.
            writer.Write(expBestLocProb.Count);
            foreach (string name in expBestLocProb.Keys)
            {
                FileUtils.WriteString(name, writer);
                writer.Write(expBestLocProb[name]);
            }
            writer.Write(expBestLocScoreDiff.Count);
            foreach (string name in expBestLocScoreDiff.Keys)
            {
                FileUtils.WriteString(name, writer);
                writer.Write(expBestLocScoreDiff[name]);
            }
            writer.Write(expBestLocEvidenceIndex.Count);
            foreach (string name in expBestLocEvidenceIndex.Keys)
            {
                FileUtils.WriteString(name, writer);
                writer.Write(expBestLocEvidenceIndex[name]);
            }
            writer.Write(expBestScoreEvidenceIndex.Count);
            foreach (string name in expBestScoreEvidenceIndex.Keys)
            {
                FileUtils.WriteString(name, writer);
                writer.Write(expBestScoreEvidenceIndex[name]);
            }
            writer.Write(expBestPepEvidenceIndex.Count);
            foreach (string name in expBestPepEvidenceIndex.Keys)
            {
                FileUtils.WriteString(name, writer);
                writer.Write(expBestPepEvidenceIndex[name]);
            }
        }

        /// <summary>
        /// Collects the ids of modification-specific peptides that carry umod at all, with no
        /// positional-probability check. One peptide can contribute several ids, one for each such
        /// form.
        /// </summary>
        public int[] GetModPepIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> evidenceIds = new List<int>();
            foreach (int id in PepIds)
            {
                var pep = peptideMap[id];
                foreach (ModificationSpecificPeptide msp in pep.ModifcationSpecificPeptides)
                {
                    if (msp.HasModification(umod)) evidenceIds.Add(msp.Id);
                }
            }
            return evidenceIds.ToArray();
        }

        /// <summary>
        /// Keeps evidence from forms that carry exactly modCount copies of umod. When modCount &gt;
        /// 0, each evidence must also localize umod at the site with probability &gt;= posThres.
        /// When modCount is 0, all evidence of unmodified forms is kept unchecked.
        /// </summary>
        public AbstractEvidence[] GetEvidence(double posThres, int modCount, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> evidenceList = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide msp in pep.ModifcationSpecificPeptides)
                {
                    if (msp.GetModCount(umod) == modCount)
                    {
                        foreach (AbstractEvidence eve in msp.Evidence)
                        {
                            if (modCount > 0)
                            {
                                // The best-scoring MS/MS hit supplies the probability. Evidence
                                // with no hit falls back to the multiplet-match probability, and
                                // evidence with neither is dropped when modCount > 0.
                                var msmsHit = eve.GetBestScoreMsmsHit();
                                if (msmsHit != null)
                                {
                                    double p = msmsHit.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (p >= posThres) evidenceList.Add(eve);
                                }
                                else if (eve is MultipletMatchEvidence)
                                {
                                    var me = (MultipletMatchEvidence) eve;
                                    double p = me.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (p >= posThres) evidenceList.Add(eve);
                                }
                            }
                            else evidenceList.Add(eve);
                        }
                    }
                }
            }
            return evidenceList.ToArray();
        }

        /// <summary>
        /// Same selection as the exact-count GetEvidence, but it keeps only IMsmsEvidence and has
        /// no multiplet-match fallback. Evidence without a best hit is therefore dropped whenever
        /// modCount &gt; 0.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidence(double posThres, int modCount,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> evidenceList = new List<IMsmsEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide msp in pep.ModifcationSpecificPeptides)
                {
                    if (msp.GetModCount(umod) != modCount) continue;
                    foreach (AbstractEvidence eve in msp.Evidence)
                    {
                        if (!(eve is IMsmsEvidence)) continue;
                        if (modCount > 0)
                        {
                            var msmsHit = eve.GetBestScoreMsmsHit();
                            if (msmsHit != null)
                            {
                                double p = msmsHit.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (p >= posThres) evidenceList.Add((IMsmsEvidence) eve);
                            }
                        }
                        else evidenceList.Add((IMsmsEvidence) eve);
                    }
                }
            }
            return evidenceList.ToArray();
        }

        /// <summary>
        /// Starts from this site's own peptides and then adds every peptide of each of its protein
        /// groups. ContainsKey stops a peptide shared by several groups from being added twice.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMap(BasicCombinedData combinedData)
        {
            var map = GetPeptideMapSmall(combinedData.GetPeptides());
            foreach (int proteinGroupId in ProtGroupIds)
            {
                var pg = combinedData.GetProteinGroupAt(proteinGroupId);
                foreach (int pepId in pg.PeptideIds)
                {
                    if (!map.ContainsKey(pepId))
                    {
                        var pep = combinedData.GetPeptideAt(pepId);
                        map.Add(pepId, pep);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Uses Dictionary.Add, so PepIds must hold distinct ids or this throws ArgumentException.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMapSmall(IdentifiedPeptideList peptides)
        {
            var map = new Dictionary<int, IdentifiedPeptide>();
            foreach (int id in PepIds)
            {
                var pep = peptides.Get(id);
                map.Add(id, pep);
            }
            return map;
        }

        /// <summary>
        /// Uses Dictionary.Add keyed by group id, so ProtGroupIds must hold distinct ids at this
        /// point.
        /// </summary>
        public Dictionary<int, ProteinGroup> GetProteinGroupMap(BasicCombinedData combinedData)
        {
            var map = new Dictionary<int, ProteinGroup>();
            foreach (int id in ProtGroupIds)
            {
                var pg = combinedData.GetProteinGroupAt(id);
                map.Add(id, pg);
            }
            return map;
        }

        /// <summary>
        /// Differs from the exact-count GetEvidence in two ways: it accepts forms with at least
        /// modCount copies of umod, and it applies the positional-probability check even when
        /// modCount is 0.
        /// </summary>
        public AbstractEvidence[] GetEvidenceGe(double posThres, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> evidenceList = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide msp in pep.ModifcationSpecificPeptides)
                {
                    if (msp.GetModCount(umod) < modCount) continue;

                    foreach (AbstractEvidence eve in msp.Evidence)
                    {
                        var msmsHit = eve.GetBestScoreMsmsHit();
                        if (msmsHit != null)
                        {
                            double p = msmsHit.GetPositionalProbability(umod, PosWithinPep[i]);
                            if (p >= posThres) evidenceList.Add(eve);
                        }
                        else if (eve is MultipletMatchEvidence)
                        {
                            var me = (MultipletMatchEvidence) eve;
                            double p = me.GetPositionalProbability(umod, PosWithinPep[i]);
                            if (p >= posThres) evidenceList.Add(eve);
                        }
                    }
                }
            }
            return evidenceList.ToArray();
        }


        /// <summary>
        /// Takes evidence from every form carrying umod, whatever the count, and keeps it when the
        /// site's positional probability from the best hit, or from the multiplet match, reaches
        /// posThres.
        /// </summary>
        public AbstractEvidence[] GetEvidence(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> evidenceList = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide msp in pep.ModifcationSpecificPeptides)
                {
                    if (!msp.HasModification(umod)) continue;
                    foreach (AbstractEvidence eve in msp.Evidence)
                    {
                        var msmsHit = eve.GetBestScoreMsmsHit();
                        if (msmsHit != null)
                        {
                            double p = msmsHit.GetPositionalProbability(umod, PosWithinPep[i]);
                            if (p >= posThres) evidenceList.Add(eve);
                        }
                        else if (eve is MultipletMatchEvidence)
                        {
                            var me = (MultipletMatchEvidence) eve;
                            double p = me.GetPositionalProbability(umod, PosWithinPep[i]);
                            if (p >= posThres) evidenceList.Add(eve);
                        }
                    }
                }
            }
            return evidenceList.ToArray();
        }

        /// <summary>
        /// Maps the evidence chosen by GetEvidence(posThres, peptideMap) to their Id values, one
        /// per evidence and in the same order.
        /// </summary>
        public int[] GetEvidenceIds(double posThres, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var e = GetEvidence(posThres, peptideMap);
            var ids = new int[e.Length];
            for (var i = 0; i < ids.Length; i++)
                ids[i] = e[i].Id;
            return ids;
        }

        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetEvidenceIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// Concatenates MsmsHitIds across the selected evidence without removing duplicates.
        /// </summary>
        public int[] GetMsmsIds(double posThres, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> msmsEvidenceIds = new List<int>();
            AbstractEvidence[] eve = GetEvidence(posThres, peptideMap);
            foreach (AbstractEvidence e in eve)
            {
                msmsEvidenceIds.AddRange(e.MsmsHitIds);
            }
            return msmsEvidenceIds.ToArray();
        }

        public int[] GetMsmsIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetMsmsIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// For each non-decoy protein of each group, finds the first peptide in PepIds order whose
        /// sequence occurs in that protein. It records the protein id and the site's protein
        /// position, so the two outputs stay parallel. Proteins with no matching peptide are left
        /// out.
        /// </summary>
        public string[] GetProteinIds(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap, out int[] positionsWithinProteins)
        {
            int[] ids = ProtGroupIds.ToArray();
            List<string> idList = new List<string>();
            List<int> posList = new List<int>();
            foreach (int id in ids)
            {
                ProteinGroup proteinGroup = proteinMap[id];
                string[] strings = proteinGroup.ProteinIds;
                foreach (string s in strings)
                {
                    MsLib.Data.Protein.Protein protein = proteinSet.Get(s);
                    if (protein.Decoy) continue;
                    string fastaProtein = protein.Sequence;
                    for (int j = 0; j < PepIds.Count; j++)
                    {
                        int stringId = PepIds[j];
                        string peptide = peptideMap[stringId].Sequence;
                        // IndexOf returns only the first occurrence, so a peptide that appears
                        // more than once in a protein is placed at its earliest match.
                        int pos = fastaProtein.IndexOf(peptide, StringComparison.InvariantCulture);
                        if (pos >= 0)
                        {
                            idList.Add(s);
                            // Protein position is the peptide offset plus the site's offset within
                            // it; for example, a peptide at 120 with the site at 4 gives 124. The
                            // break stops each protein being listed twice.
                            posList.Add(pos + PosWithinPep[j]);
                            break;
                        }
                    }
                }
            }
            positionsWithinProteins = posList.ToArray();
            return idList.ToArray();
        }

        /// <summary>
        /// Returns the first protein id of every group in ProtGroupIds order, one entry per group.
        /// </summary>
        public string[] GetLeadingProteinIds(BasicCombinedData combinedData, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] ids = ProtGroupIds.ToArray();
            List<string> idList = new List<string>();
            foreach (int id in ids)
            {
                ProteinGroup proteinGroup = proteinMap[id];
                string[] strings = proteinGroup.ProteinIds;
                idList.Add(strings[0]);
            }
            return idList.ToArray();
        }

        /// <summary>
        /// Returns the id of the peptide with the longest sequence. Because the test is a strict
        /// &gt;, the earliest peptide in PepIds wins a tie.
        /// </summary>
        public int GetLongestPeptideId(BasicCombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int maxLen = 0;
            int ind = -1;
            for (int i = 0; i < PepIds.Count; i++)
            {
                var pep = peptideMap[PepIds[i]];
                int seqLen = pep.Sequence.Length;
                if (seqLen > maxLen)
                {
                    maxLen = seqLen;
                    ind = i;
                }
            }
            return PepIds[ind];
        }

        /// <summary>
        /// Returns PepIds reordered by descending sequence length. This gives the razor-group
        /// search its priority order.
        /// </summary>
        public int[] GetLongestPeptideIdsFirst(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var seqLen = new int[PepIds.Count];
            for (int i = 0; i < PepIds.Count; i++)
            {
                var pep = peptideMap[PepIds[i]];
                // Lengths are negated so that ArrayUtils.Order, applied here as an ascending sort,
                // puts the longest peptide first; for example, lengths 8, 12 and 10 become -8, -12
                // and -10, giving the order 12, 10, 8.
                seqLen[i] = -pep.Sequence.Length;
            }
            var ord = ArrayUtils.Order(seqLen);
            return ArrayUtils.SubArray(PepIds, ord);
        }

        /// <summary>
        /// Returns the protein group id of the protein group to which the site most likely belongs.
        /// </summary>
        public int GetRazorProteinGroupId(Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            // Tries peptides longest first, and for each one tries the groups in ProtGroupIds
            // order. The first group for which IsRazor(pepId) is true is returned, so a longer
            // peptide's razor assignment takes priority over a shorter one's.
            int[] descPeps = GetLongestPeptideIdsFirst(peptideMap);
            foreach (var t in from pepId in descPeps
                from t in ProtGroupIds
                let pg = proteinMap[t]
                where pg.IsRazor(pepId)
                select t)
            {
                return t;
            }
            // When no group claims razor status, a site with a single group still gets that group;
            // with several groups the result is -1.
            return ProtGroupIds.Count == 1 ? ProtGroupIds[0] : -1;
        }

        /// <summary>
        /// Same search as GetRazorProteinGroupId, but it returns the position within ProtGroupIds
        /// instead of the group id. That position is what PosWithinProt needs for indexing.
        /// </summary>
        public int GetRazorProteinGroupIndex(Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] descPeps = GetLongestPeptideIdsFirst(peptideMap);
            foreach (var pepId in descPeps)
            {
                for (int t = 0; t < ProtGroupIds.Count; t++)
                {
                    var pg = proteinMap[ProtGroupIds[t]];
                    if (pg.IsRazor(pepId)) return t;
                }
            }
            return ProtGroupIds.Count == 1 ? 0 : -1;
        }

        /// <summary>
        /// Returns the first protein id of the razor group, or null when no razor group can be
        /// chosen.
        /// </summary>
        public string GetRazorProteinId(Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int pgInd = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (pgInd == -1) return null;
            return proteinMap[pgInd].ProteinIds[0];
        }

        /// <summary>
        /// Collects non-empty protein names in annotation order without removing duplicates.
        /// GetGeneNames and GetProteinDescriptions follow the same pattern with other annotation
        /// fields.
        /// </summary>
        public string[] GetProteinNames(ProteinAnnotation[] protAnnot)
        {
            var names = new List<string>();
            foreach (var a in protAnnot)
            {
                string n = a.ProteinName;
                if (!string.IsNullOrEmpty(n))
                    names.Add(n);
            }
            return names.ToArray();
        }

        public string[] GetGeneNames(ProteinAnnotation[] protAnnot)
        {
            var names = new List<string>();
            foreach (var a in protAnnot)
            {
                string n = a.GeneName;
                if (!string.IsNullOrEmpty(n))
                    names.Add(n);
            }
            return names.ToArray();
        }

        public string[] GetProteinDescriptions(ProteinAnnotation[] protAnnot)
        {
            var desc = new List<string>();
            foreach (var a in protAnnot)
            {
                string d = a.FastaHeader;
                if (!string.IsNullOrEmpty(d))
                    desc.Add(d);
            }
            return desc.ToArray();
        }


        /// <summary>
        /// Runs the isotope MS/MS selector and then keeps only the evidence flagged IsRequantified.
        /// The three variants below apply the same filter to the other selectors.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices,
            bool localized, int nmods,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> indexList = new List<int>();
            IsotopeMsmsEvidence[] evidence = GetIsotopeMsmsEvidenceRestricted(fileIndices, localized, nmods,
                peptideMap);
            for (int i = 0; i < evidence.Length; i++)
            {
                IsotopeMsmsEvidence eve = evidence[i];
                if (eve.IsRequantified) indexList.Add(i);
            }
            int[] filteredIndices = indexList.ToArray();
            return ArrayUtils.SubArray(evidence, filteredIndices);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices,
            bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> indexList = new List<int>();
            IsotopeMsmsEvidence[] evidence = GetIsotopeMsmsEvidenceRestrictedGe(fileIndices, localized, nmods, peptideMap);
            for (int i = 0; i < evidence.Length; i++)
            {
                IsotopeMsmsEvidence eve = evidence[i];
                if (eve.IsRequantified) indexList.Add(i);
            }
            int[] filteredIndices = indexList.ToArray();
            return ArrayUtils.SubArray(evidence, filteredIndices);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(bool localized, int nmods,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> indexList = new List<int>();
            IsotopeMsmsEvidence[] evidence = GetIsotopeMsmsEvidenceRestricted(localized, nmods,
                peptideMap);
            for (int i = 0; i < evidence.Length; i++)
            {
                IsotopeMsmsEvidence eve = evidence[i];
                if (eve.IsRequantified) indexList.Add(i);
            }
            int[] filteredIndices = indexList.ToArray();
            return ArrayUtils.SubArray(evidence, filteredIndices);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> indexList = new List<int>();
            IsotopeMsmsEvidence[] evidence = GetIsotopeMsmsEvidenceRestrictedGe(localized, nmods, peptideMap);
            for (int i = 0; i < evidence.Length; i++)
            {
                IsotopeMsmsEvidence eve = evidence[i];
                if (eve.IsRequantified) indexList.Add(i);
            }
            int[] filteredIndices = indexList.ToArray();
            return ArrayUtils.SubArray(evidence, filteredIndices);
        }

        /// <summary>
        /// Computes the ratio between groups ind1 and ind2 from unmodified forms of this site's
        /// peptides, restricted to the given raw files. Because modCount is 0, these forms are
        /// taken without a localization check. The count, isotope count and deviation outputs of
        /// GetRatio are discarded.
        /// </summary>
        public void GetUnmodPeptideRatio(BasicCombinedData combinedData, HashSet<int> rawFileIndices,
            out double ratio,
            out double normalizedRatio, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios)
        {
            MultipletEvidence[] evidence1 = GetMultipletEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            int count, isoCount;
            double deviations;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio, out normalizedRatio,
                out count,
                out isoCount, out deviations, advancedRatios);
        }

        /// <summary>
        /// Same as the overload above, but uses evidence from all raw files.
        /// </summary>
        public void GetUnmodPeptideRatio(BasicCombinedData combinedData, out double ratio,
            out double normalizedRatio, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios)
        {
            MultipletEvidence[] evidence1 = GetMultipletEvidenceRestricted(false, 0, peptideMap);
            IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, 0, peptideMap);
            int count, isoCount;
            double deviations;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio, out normalizedRatio,
                out count,
                out isoCount, out deviations, advancedRatios);
        }

        /// <summary>
        /// Calculates ratios for number of modifications >= nmod.
        /// </summary>
        public void GetRatioNmodGe(BasicCombinedData combinedData, out double ratio,
            out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod,
            HashSet<int> fileIndices, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            // localized starts true and becomes false only if no evidence passes the 0.75 cutoff
            // and the method falls back to the 0.4999 cutoff.
            localized = true;
            MultipletEvidence[] evidence1 = GetMultipletEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            // Multiplet and requantified isotope evidence are counted together; either kind alone
            // is enough to stay at the stricter level.
            if (evidence1.Length + evidence2.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                    out normalizedRatio, out count,
                    out isoCount, out dev, advancedRatios, out ratioEstimation);
            else
            {
                localized = false;
                evidence1 = GetMultipletEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                // When even the looser cutoff yields nothing, GetRatio is still called, with empty
                // arrays, so that every out parameter is assigned by that method.
                if (evidence1.Length + evidence2.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios, out ratioEstimation);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Calculates ratios for number of modifications >= nmod.
        /// </summary>
        public void GetRatioNmodGe(BasicCombinedData combinedData, out double ratio,
            out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod,
            int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            // Same two-level fallback as the overload above, but without restricting evidence to
            // raw files.
            localized = true;
            MultipletEvidence[] evidence1 = GetMultipletEvidenceRestrictedGe(true, nmod, peptideMap);
            IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(true, nmod, peptideMap);
            if (evidence1.Length + evidence2.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                    out normalizedRatio, out count,
                    out isoCount, out dev, advancedRatios, out ratioEstimation);
            else
            {
                localized = false;
                evidence1 = GetMultipletEvidenceRestrictedGe(false, nmod, peptideMap);
                evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(false, nmod, peptideMap);
                if (evidence1.Length + evidence2.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios, out ratioEstimation);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[] {}, new IsotopeMsmsEvidence[] {}, 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Calculates ratios for a fixed number of modifications.
        /// </summary>
        public void GetRatioFixedNmod(BasicCombinedData combinedData, out double ratio,
            out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod,
            HashSet<int> fileIndices, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios)
        {
            // Same two-level fallback as GetRatioNmodGe, but it requires exactly nmod copies of
            // umod. This overload calls the GetRatio form without a RatioEstimation output.
            localized = true;
            MultipletEvidence[] evidence1 = GetMultipletEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            if (evidence1.Length + evidence2.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                    out normalizedRatio, out count,
                    out isoCount, out dev, advancedRatios);
            else
            {
                localized = false;
                evidence1 = GetMultipletEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                if (evidence1.Length + evidence2.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios);
            }
        }

        /// <summary>
        /// Calculates ratios for a fixed number of modifications.
        /// </summary>
        public void GetRatioFixedNmod(BasicCombinedData combinedData, out double ratio,
            out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod,
            int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            // All-files variant with exact count; unlike the file-restricted variant, it also
            // reports ratioEstimation.
            localized = true;
            MultipletEvidence[] evidence1 = GetMultipletEvidenceRestricted(true, nmod, peptideMap);
            IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, nmod, peptideMap);
            if (evidence1.Length + evidence2.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                    out normalizedRatio, out count,
                    out isoCount, out dev, advancedRatios, out ratioEstimation);
            else
            {
                localized = false;
                evidence1 = GetMultipletEvidenceRestricted(false, nmod, peptideMap);
                evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, nmod, peptideMap);
                if (evidence1.Length + evidence2.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence1, evidence2, 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios, out ratioEstimation);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio,
                        out normalizedRatio, out count,
                        out isoCount, out dev, advancedRatios, out ratioEstimation);
            }
        }


        /// <summary> Obtains the ratio estimation. </summary>
        /// <param name="combinedData">Encloses the data of the current experiment</param>
        /// <param name="ratio">out Returns the non-normalized ratio.</param>
        /// <param name="normalizedRatio">out Returns the normalized ratio.</param>
        /// <param name="count">out Number of evidences.</param>
        /// <param name="isoCount">out Number of isotope evidences.</param>
        /// <param name="fileIndices">Indices of the raw files to use.</param>
        /// <param name="ind1">Index of experimental group in numerator.</param>
        /// <param name="ind2">Index of experimental group in denominator.</param>
        /// <param name="advancedRatios">If true, use advanced ratios in protein ratio estimation.</param> 
        public void GetRatioMultiple(BasicCombinedData combinedData, out double[] ratio,
            out double[] normalizedRatio, out int[] count, out int[] isoCount, out double[] dev,
            HashSet<int> fileIndices, out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2,
            bool advancedRatios, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            // Fills nmod slots: slots 0 to nmod-2 hold exact counts 1 to nmod-1, and the last slot
            // holds nmod or more. For example, nmod = 3 gives exactly 1, exactly 2 and 3 or more.
            // nmod must be at least 1, since the last slot is index nmod-1.
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];

            for (int i = 0; i < nmod - 1; i++)
                GetRatioFixedNmod(combinedData, out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i],
                    out dev[i],
                    out localized[i], i + 1, fileIndices, ind1, ind2, peptideMap, advancedRatios);
            // ratioEstimation comes only from this last-slot call; the exact-count calls in this
            // overload do not produce one.
            GetRatioNmodGe(combinedData, out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1],
                out isoCount[nmod - 1], out dev[nmod - 1], out localized[nmod - 1], nmod, fileIndices, ind1, ind2, 
                peptideMap, advancedRatios, out ratioEstimation);
            // bestIndex is the lowest modification-count slot with a usable normalized ratio, or
            // -1 if there is none.
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary> Obtains the ratio estimation. </summary>
        /// <param name="combinedData">Encloses the data of the current experiment</param>
        /// <param name="ratio">out Returns the non-normalized ratio.</param>
        /// <param name="normalizedRatio">out Returns the normalized ratio.</param>
        /// <param name="count">out Number of evidences.</param>
        /// <param name="isoCount">out Number of isotope evidences.</param>
        /// <param name="peptideMap">Map of all peptides.</param>
        /// <param name="ind1">Index of experimental group in numerator.</param>
        /// <param name="ind2">Index of experimental group in denominator.</param>
        /// <param name="advancedRatios">If true, use advanced ratios in protein ratio estimation.</param> 
        public void GetRatioMultiple(BasicCombinedData combinedData, out double[] ratio,
            out double[] normalizedRatio, out int[] count, out int[] isoCount, out double[] dev,
            out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2,
            bool advancedRatios, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            // All-files variant with the same slot layout as the overload above.
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];

            // Each exact-count call writes ratioEstimation, but the last-slot call overwrites it,
            // so the caller always receives the value for nmod or more.
            for (int i = 0; i < nmod - 1; i++)
                GetRatioFixedNmod(combinedData, out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i],
                    out dev[i],
                    out localized[i], i + 1, ind1, ind2, peptideMap, advancedRatios, out ratioEstimation);
            GetRatioNmodGe(combinedData, out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1],
                out isoCount[nmod - 1], out dev[nmod - 1], out localized[nmod - 1], nmod, ind1, ind2,
                peptideMap, advancedRatios, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// Scans slots in ascending order and returns the first normalized ratio that is finite and
        /// strictly positive. For example, {NaN, 0, 1.3} gives 2, and a result of -1 means no slot
        /// qualifies.
        /// </summary>
        public int GetBestIndex(double[] normalizedRatio, int nmod)
        {
            int ind = -1;
            for (int i = 0; i < nmod; i++)
            {
                var r = normalizedRatio[i];
                if (!(double.IsNaN(r)) && !(double.IsInfinity(r)) && r > 0)
                {
                    ind = i;
                    break;
                }
            }
            return ind;
        }

        /// <summary>
        /// Returns three intensities for the given raw files: exactly 1 copy of umod, exactly 2,
        /// and 3 or more, all at the non-localized cutoff. Isotope evidence is not filtered by
        /// IsRequantified here.
        /// </summary>
        public double[] GetIntensityMultiple(HashSet<int> rawFileIndices, int which,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intensity = new double[3];
            for (int i = 0; i < intensity.Length - 1; i++)
            {
                intensity[i] = ProteinRatiosAndSignificance.GetIntensity(
                    GetMultipletEvidenceRestricted(rawFileIndices, false, i + 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(rawFileIndices, false, i + 1, peptideMap), which);
            }
            // The last slot uses intensity.Length, which is 3, as the minimum count, so this slot
            // covers every form with 3 or more copies.
            intensity[intensity.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(
                GetMultipletEvidenceRestrictedGe(rawFileIndices, false, intensity.Length, peptideMap),
                GetIsotopeMsmsEvidenceRestrictedGe(rawFileIndices, false, intensity.Length, peptideMap), which);
            return intensity;
        }

        /// <summary>
        /// All-files version of the same three-slot split.
        /// </summary>
        public double[] GetIntensityMultiple(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intensity = new double[3];
            for (int i = 0; i < intensity.Length - 1; i++)
            {
                intensity[i] = ProteinRatiosAndSignificance.GetIntensity(
                    GetMultipletEvidenceRestricted(false, i + 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(false, i + 1, peptideMap), which);
            }
            intensity[intensity.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(
                GetMultipletEvidenceRestrictedGe(false, intensity.Length, peptideMap),
                GetIsotopeMsmsEvidenceRestrictedGe(false, intensity.Length, peptideMap), which);
            return intensity;
        }

        /// <summary>
        /// Intensity over all forms with at least one copy of umod that pass the 0.4999 positional
        /// check, in the given raw files.
        /// </summary>
        public double GetIntensity(HashSet<int> rawFileIndices, int which,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                GetMultipletEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap),
                GetIsotopeMsmsEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap), which);
        }

        /// <summary>
        /// Intensity of unmodified forms only; with modCount 0, GetEvidence applies no positional
        /// check.
        /// </summary>
        public double GetIntensityUnmod(HashSet<int> rawFileIndices, int which,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                GetMultipletEvidenceRestricted(rawFileIndices, false, 0, peptideMap),
                GetIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap), which);
        }

        public double GetIntensityUnmod(int which,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                GetMultipletEvidenceRestricted(false, 0, peptideMap),
                GetIsotopeMsmsEvidenceRestricted(false, 0, peptideMap), which);
        }

        /// <summary> Selects all multiplet evidences of sufficient localization probability.
        /// With the specified number of modifications and in accepted raw files. </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestricted(ICollection<int> fileIndices,
            bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multList = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidence(locThreshold, nmods, peptideMap)
                : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (!(eve is MultipletEvidence)) continue;
                // Evidence from raw files outside fileIndices is dropped after the probability
                // filter; the other file-restricted selectors filter the same way.
                int fileIndex = eve.RawFileIndex;
                if (fileIndices.Contains(fileIndex)) multList.Add((MultipletEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary> Selects all multiplet evidences of sufficient localization probability.
        /// With at least the specified number of modifications and in accepted raw files. </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestrictedGe(ICollection<int> fileIndices,
            bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multList = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidenceGe(locThreshold, nmods, peptideMap)
                : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (!(eve is MultipletEvidence)) continue;
                int fileIndex = eve.RawFileIndex;
                if (fileIndices.Contains(fileIndex)) multList.Add((MultipletEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary> Selects all multiplet evidences of sufficient localization probability.
        /// With the specified number of modifications. </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestricted(bool localized, int nmods,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multList = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidence(locThreshold, nmods, peptideMap)
                : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is MultipletEvidence) multList.Add((MultipletEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary> Selects all multiplet evidences of sufficient localization probability.
        /// With at least the specified number of modifications.</summary>
        private MultipletEvidence[] GetMultipletEvidenceRestrictedGe(bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multList = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidenceGe(locThreshold, nmods, peptideMap)
                : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is MultipletEvidence) multList.Add((MultipletEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary> Selects all isotope MS/MS evidences of sufficient localization probability.
        /// With at least the specified number of modifications and in accepted raw files. </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices,
            bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> multList = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidenceGe(locThreshold, nmods, peptideMap)
                : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (!(eve is IsotopeMsmsEvidence)) continue;
                int fileIndex = eve.RawFileIndex;
                if (fileIndices.Contains(fileIndex)) multList.Add((IsotopeMsmsEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary> Selects all isotope MS/MS evidences of sufficient localization probability.
        /// With the specified number of modifications and in accepted raw files. </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices,
            bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> multList = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidence(locThreshold, nmods, peptideMap)
                : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (!(eve is IsotopeMsmsEvidence)) continue;
                int fileIndex = eve.RawFileIndex;
                if (fileIndices.Contains(fileIndex)) multList.Add((IsotopeMsmsEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary> Selects all isotope MS/MS evidences of sufficient localization probability.
        /// With the specified number of modifications. </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(bool localized, int nmods,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> multList = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidence(locThreshold, nmods, peptideMap)
                : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IsotopeMsmsEvidence) multList.Add((IsotopeMsmsEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary> Selects all isotope MS/MS evidences of sufficient localization probability.
        /// With at least the specified number of modifications.</summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> multList = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidenceGe(locThreshold, nmods, peptideMap)
                : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IsotopeMsmsEvidence) multList.Add((IsotopeMsmsEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary>
        /// Returns the ratio of this site's razor protein group, or NaN for both outputs when
        /// GetRazorProteinGroupId finds none. The peptide and unique counts and the variance sum
        /// from ProteinGroup.GetRatio are discarded.
        /// </summary>
        public void GetProteinRatio(BasicCombinedData combinedData,
            out double ratio, out double normalizedRatio, HashSet<int> rawFileIndices, int ind1, int ind2,
            QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int rpInd = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (rpInd < 0)
            {
                ratio = Double.NaN;
                normalizedRatio = Double.NaN;
            }
            else
            {
                ProteinGroup rpInfo = proteinMap[rpInd];
                int pepCount, uniqueCount;
                double normVarSum;
                rpInfo.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio,
                    out pepCount,
                    out uniqueCount, out normVarSum, quantMode, useCounterparts, restrictProteinQuantification,
                    minRatioCount, advancedRatios, peptideMap);
            }
        }

        /// <summary>
        /// Computes one protein ratio for each entry of ProtGroupIds, in the same order, with no
        /// razor selection. Every group id must be present in proteinMap.
        /// </summary>
        public void GetProteinRatios(BasicCombinedData combinedData,
            out double[] ratio, out double[] normalizedRatio, HashSet<int> rawFileIndices, int ind1, int ind2,
            QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios,
            Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratio = new double[ProtGroupIds.Count];
            normalizedRatio = new double[ProtGroupIds.Count];

            for (int j = 0; j < ProtGroupIds.Count; j++)
            {
                int k = ProtGroupIds[j];
                ProteinGroup rpInfo = proteinMap[k];
                int pepCount, uniqueCount;
                double normVarSum;
                rpInfo.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio[j], out normalizedRatio[j],
                    out pepCount,
                    out uniqueCount, out normVarSum, quantMode, useCounterparts, restrictProteinQuantification,
                    minRatioCount, advancedRatios, peptideMap);
            }
        }

        /// <summary>
        /// All-files variant of the razor-group ratio, with the same NaN result when no razor group
        /// exists.
        /// </summary>
        public void GetProteinRatio(BasicCombinedData combinedData, out double ratio,
            out double normalizedRatio, int ind1, int ind2, QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios,
            Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int rpInd = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (rpInd < 0)
            {
                ratio = Double.NaN;
                normalizedRatio = Double.NaN;
            }
            else
            {
                ProteinGroup rpInfo = proteinMap[rpInd];
                int pepCount, uniqueCount;
                double normVarSum;
                rpInfo.GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out pepCount,
                    out uniqueCount, out normVarSum, quantMode, useCounterparts, restrictProteinQuantification,
                    minRatioCount, advancedRatios, peptideMap);
            }
        }

        /// <summary>
        /// All-files variant returning one ratio for each protein group, parallel to ProtGroupIds.
        /// </summary>
        public void GetProteinRatios(BasicCombinedData combinedData, out double[] ratios,
            out double[] normalizedRatios, int ind1, int ind2, QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios,
            Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratios = new double[ProtGroupIds.Count];
            normalizedRatios = new double[ProtGroupIds.Count];
            for (int j = 0; j < ratios.Length; j++)
            {
                int k = ProtGroupIds[j];
                ProteinGroup rpInfo = proteinMap[k];
                int pepCount, uniqueCount;
                double normVarSum;
                rpInfo.GetRatio(ind1, ind2, combinedData, out ratios[j], out normalizedRatios[j], out pepCount,
                    out uniqueCount, out normVarSum, quantMode, useCounterparts, restrictProteinQuantification,
                    minRatioCount, advancedRatios, peptideMap);
            }
        }

        /// <summary>
        /// One window for each protein-group entry, in ProtGroupIds order.
        /// </summary>
        private string[] GetSequenceWindows(int len, ProteinSet proteinSet,
            IDictionary<int, ProteinGroup> proteinMap)
        {
            string[] sequenceWindow = new string[ProtGroupIds.Count];
            for (int i = 0; i < sequenceWindow.Length; i++)
                sequenceWindow[i] = GetSequenceWindow(i, len, proteinSet, proteinMap);
            return sequenceWindow;
        }

        private string GetSequenceWindow(int pgInd, int len, ProteinSet proteinSet,
            IDictionary<int, ProteinGroup> proteinMap)
        {
            // Uses the group's first forward protein sequence and the site position stored for
            // this same entry in PosWithinProt.
            ProteinGroup proteinGroup = proteinMap[ProtGroupIds[pgInd]];
            string prot = proteinGroup.GetFirstForwardProteinSequence(proteinSet);
            // A group without a forward sequence gives an empty string instead of a 31-character
            // window.
            if (prot == null) return "";
            int pos = PosWithinProt[pgInd];
            return GetSequenceWindow(prot, pos, len);
        }

        /// <summary>
        /// Builds the per-position modification window at the default half-width windowLen;
        /// peptideTrace reports which window positions this site's own peptides cover.
        /// </summary>
        public ushort[][] GetModificationWindow(ProteinSet proteinSet,
            IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap,
            out bool[] peptideTrace)
        {
            return GetModificationWindow(windowLen, proteinSet, proteinMap, peptideMap, out peptideTrace);
        }

        private ushort[][] GetModificationWindow(int len, ProteinSet proteinSet,
            IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap,
            out bool[] peptideTrace)
        {
            // Modifications from this site's own peptides come first, then those of the other
            // peptides in each protein group are merged position by position.
            ushort[][] mods = GetModsContainingSite(len, out peptideTrace, peptideMap);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                ushort[][] mods2 = GetModsNotContainingSite(i, len, proteinMap, peptideMap, proteinSet);
                AddMods(mods, mods2);
            }
            return mods;
        }

        /// <summary>
        /// Merges mods2 into mods one position at a time and removes duplicates. When mods2 is
        /// null, because a group had no forward sequence, each entry of mods is only made unique.
        /// </summary>
        private static void AddMods(IList<ushort[]> mods, IList<ushort[]> mods2)
        {
            for (int j = 0; j < mods.Count; j++)
            {
                ushort[] all = mods2 != null
                    ? ArrayUtils.Concat(mods[j], mods2[j])
                    : mods[j];
                mods[j] = ArrayUtils.UniqueValues(all);
            }
        }

        /// <summary>
        /// Collects modifications seen on the group's other peptides, those not in PepIds, that
        /// overlap the protein region around the site. Each one is placed at its offset from the
        /// site in a 2 * len + 1 slot window.
        /// </summary>
        private ushort[][] GetModsNotContainingSite(int pgInd, int len, IDictionary<int, ProteinGroup> proteinMap,
            IDictionary<int, IdentifiedPeptide> peptideMap,
            ProteinSet proteinSet)
        {
            ProteinGroup proteinGroup = proteinMap[ProtGroupIds[pgInd]];
            int pos = PosWithinProt[pgInd];
            string prot = proteinGroup.GetFirstForwardProteinSequence(proteinSet);
            if (prot == null) return null;
            // The window is clipped to the protein bounds; for example, a site at 5 with len 15 in
            // a 100-residue protein gives start 0 and end 20.
            int start = pos - len;
            if (start < 0) start = 0;
            int end = pos + len;
            if (end > prot.Length - 1) end = prot.Length - 1;
            // Sets are sized for the full window even when it is clipped, so slot len always stays
            // the site.
            HashSet<ushort>[] sets = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < sets.Length; i++) sets[i] = new HashSet<ushort>();
            // The site's own peptides are skipped here because GetModsContainingSite already
            // handles them with its stricter requirement that umod sit at the site.
            HashSet<int> set = new HashSet<int>(PepIds);

            foreach (int pepId in proteinGroup.PeptideIds)
            {
                if (set.Contains(pepId)) continue;
                IdentifiedPeptide pep = peptideMap[pepId];
                string peptide = pep.Sequence;
                int pepStart = prot.IndexOf(peptide, StringComparison.InvariantCulture);
                // Peptides not found in the forward sequence, or lying wholly outside the clipped
                // window, add nothing.
                if (pepStart < 0) continue;
                int pepEnd = pepStart + peptide.Length - 1;
                if (pepStart > end) continue;
                if (pepEnd < start) continue;
                foreach (ModificationSpecificPeptide msp in pep.ModifcationSpecificPeptides)
                {
                    foreach (AbstractEvidence eve in msp.Evidence)
                    {
                        var msmsHit = eve.GetBestScoreMsmsHit();
                        if (msmsHit == null) continue;
                        // Only the first entry of TrueModificationArray from the best-scoring hit
                        // is examined; evidence without a hit or state is skipped.
                        PeptideModificationState state = msmsHit.TrueModificationArray[0];
                        if (state == null) continue;
                        for (int i = 0; i < state.Length; i++)
                        {
                            // Maps peptide index i to protein position pepStart + i, then shifts
                            // it so the site lands at slot len. For example, pos 40, len 15,
                            // pepStart 30 and i 2 give slot 7, which is residue 32.
                            int index = i - pos + len + pepStart;
                            if (index >= 0 && index < 2 * len + 1)
                            {
                                ushort modInd = state.GetModificationAt(i);
                                // Entries equal to ushort.MaxValue are not recorded as
                                // modifications.
                                if (modInd == ushort.MaxValue) continue;
                                sets[index].Add(modInd);
                            }
                        }
                    }
                }
            }
            ushort[][] mods = new ushort[sets.Length][];
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i] = ArrayUtils.ToArray(sets[i]);
                // Each slot is returned as a sorted array so the results are deterministic.
                Array.Sort(mods[i]);
            }
            return mods;
        }

        /// <summary>
        /// For each of this site's peptides, uses evidence whose best hit's first modification
        /// state has umod exactly at the site. It records every modification in that state at its
        /// offset from the site, and marks which window slots the peptide covers.
        /// </summary>
        private ushort[][] GetModsContainingSite(int len, out bool[] peptideTrace,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<ushort>[] sets = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < sets.Length; i++) sets[i] = new HashSet<ushort>();

            peptideTrace = new bool[2 * len + 1];
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                int pos = PosWithinPep[i];
                foreach (ModificationSpecificPeptide msp in pep.ModifcationSpecificPeptides)
                {
                    foreach (AbstractEvidence eve in msp.Evidence)
                    {
                        var msmsHit = eve.GetBestScoreMsmsHit();
                        if (msmsHit == null) continue;
                        PeptideModificationState state = msmsHit.TrueModificationArray[0];
                        if (state == null) continue;
                        ushort mod = state.GetModificationAt(pos);
                        // Evidence in which the site carries some other modification, or none,
                        // contributes nothing, not even to peptideTrace.
                        if (mod != umod) continue;
                        for (int j = 0; j < state.Length; j++)
                        {
                            // The site maps to slot len; for example, pos 3 and len 15 put peptide
                            // index 0 at slot 12.
                            int index = j - pos + len;
                            if (index >= 0 && index < 2*len + 1)
                            {
                                // The trace is set before the ushort.MaxValue skip, so slots
                                // covered by the peptide count as traced even where no
                                // modification is recorded.
                                peptideTrace[index] = true;
                                ushort modInd = state.GetModificationAt(j);
                                if (modInd == ushort.MaxValue) continue;
                                sets[index].Add(modInd);
                            }
                        }
                    }
                }
            }
            ushort[][] mods = new ushort[sets.Length][];
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i] = ArrayUtils.ToArray(sets[i]);
                Array.Sort(mods[i]);
            }
            return mods;
        }

        /// <summary>
        /// Returns the 2 * len + 1 characters centred on pos, padding each side with underscores
        /// where the window runs past the sequence ends. The result therefore always has length 2 *
        /// len + 1 when pos lies inside the sequence.
        /// </summary>
        private static string GetSequenceWindow(string sequence, int pos, int len)
        {
            // (start, end) window.
            int start = pos - len;
            int preL = 0;
            if (start < 0)
            {
                // For example, sequence length 20, pos 3 and len 15 give start -12, so there are
                // 12 leading underscores and the substring begins at 0.
                preL = -start;
                start = 0;
            }
            int end = pos + len;
            int lenL = 0;
            if (end > sequence.Length - 1)
            {
                // For example, sequence length 20, pos 18 and len 15 give end 33, so lenL is 33 -
                // 20 + 1 = 14 trailing underscores and end is clipped to 19.
                lenL = end - sequence.Length + 1;
                end = sequence.Length - 1;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < preL; i++) sb.Append("_");
            // Guards the Substring call against positions that leave start outside the sequence.
            if (start >= 0 && start < sequence.Length && end < sequence.Length)
                sb.Append(sequence.Substring(start, end - start + 1));
            for (int i = 0; i < lenL; i++) sb.Append("_");
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the probability, score difference and evidence index stored for exp as one
        /// unit, so the three dictionaries always hold the same experiment names.
        /// </summary>
        public void AddLocalization(string exp, double prob, double diff, int index)
        {
            if (expBestLocProb.ContainsKey(exp)) expBestLocProb.Remove(exp);
            if (expBestLocScoreDiff.ContainsKey(exp)) expBestLocScoreDiff.Remove(exp);
            if (expBestLocEvidenceIndex.ContainsKey(exp)) expBestLocEvidenceIndex.Remove(exp);
            expBestLocProb.Add(exp, prob);
            expBestLocScoreDiff.Add(exp, diff);
            expBestLocEvidenceIndex.Add(exp, index);
        }


        /// <summary>
        /// Replaces both per-experiment evidence indices for exp together; existing entries are
        /// removed first because Dictionary.Add throws on an existing key.
        /// </summary>
        public void AddBestScore(string exp, int bestScoreIndex, int bestPepIndex)
        {
            if (expBestScoreEvidenceIndex.ContainsKey(exp)) expBestScoreEvidenceIndex.Remove(exp);
            expBestScoreEvidenceIndex.Add(exp, bestScoreIndex);
            if (expBestPepEvidenceIndex.ContainsKey(exp)) expBestPepEvidenceIndex.Remove(exp);
            expBestPepEvidenceIndex.Add(exp, bestPepIndex);
        }

        /// <summary>
        /// Returns NaN when no localization was stored for exp, instead of throwing as the
        /// evidence-index getters do. GetBestScoreDiff behaves the same way.
        /// </summary>
        public double GetBestP(string exp)
        {
            return !expBestLocProb.ContainsKey(exp) ? Double.NaN : expBestLocProb[exp];
        }

        public double GetBestScoreDiff(string exp)
        {
            return !expBestLocScoreDiff.ContainsKey(exp) ? Double.NaN : expBestLocScoreDiff[exp];
        }

        /// <summary> Gets the position of the site within the given protein group. </summary>
        public int GetPosWithinProteinGroup(int proteinGroupId)
        {
            // Returns the position stored for the first occurrence of the group id, and throws
            // when the site does not list that group.
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                if (ProtGroupIds[i] == proteinGroupId) return PosWithinProt[i];
            }

            throw new Exception("Protein group not contained.");
        }

        /// <summary> Retrieves protein annotations from all proteins in this complete dependent site. </summary>
        public ProteinAnnotation[] GetProteinAnnotations(ProteinSet proteinSet,
            Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            // Walks non-decoy proteins of every group and adds the annotation of each protein that
            // contains at least one of the site's peptide sequences. The HashSet keeps each
            // annotation once, even when several peptides or groups match.
            int[] ids = ProtGroupIds.ToArray();
            List<ProteinAnnotation> annots = new List<ProteinAnnotation>();
            HashSet<ProteinAnnotation> added = new HashSet<ProteinAnnotation>();
            foreach (int id in ids)
            {
                ProteinGroup proteinGroup = proteinMap[id];
                string[] strings = proteinGroup.ProteinIds;
                for (int i = 0; i < strings.Length; i++)
                {
                    MsLib.Data.Protein.Protein protein = proteinSet.Get(strings[i]);
                    if (protein.Decoy) continue;
                    string fastaProtein = protein.Sequence;
                    for (int j = 0; j < PepIds.Count; j++)
                    {
                        int stringId = PepIds[j];
                        string peptide = peptideMap[stringId].Sequence;
                        if (fastaProtein.IndexOf(peptide, StringComparison.InvariantCulture) >= 0)
                        {
                            // Annotations are fetched by the protein's index within its group, so
                            // i must line up with the group's ProteinIds order.
                            ProteinAnnotation pa = proteinGroup.GetProteinAnnotation(i);
                            if (!added.Contains(pa))
                            {
                                annots.Add(pa);
                                added.Add(pa);
                            }
                        }
                    }
                }
            }
            return annots.ToArray();
        }

        /// <summary> True if this site belongs to a reverse peptide.</summary>
        public bool IsReverse(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            // True as soon as any peptide is reverse; for an empty PepIds it returns false.
            foreach (int pepId in PepIds)
            {
                var pep = peptideMap[pepId];
                if (pep.Reverse) return true;
            }
            return false;
        }

        /// <summary> True if this site belongs exclusively to reverse peptides.</summary>
        public bool IsReverse(BasicCombinedData combinedData)
        {
            // True only when every peptide is reverse, the opposite rule from the overload above;
            // for an empty PepIds it returns true.
            foreach (int pepId in PepIds)
            {
                var pep = combinedData.GetPeptideAt(pepId);
                if (!pep.Reverse) return false;
            }
            return true;
        }

        /// <summary> True if this site belongs to a contaminant peptide.</summary>
        public bool IsContaminant(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            // True as soon as any peptide is a contaminant.
            foreach (int pepId in PepIds)
            {
                var pep = peptideMap[pepId];
                if (pep.Contaminant) return true;
            }
            return false;
        }

        /// <summary> Number of modifications that we can use for quantitation of this site. </summary>
        public int GetMinNmods(BasicCombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            // First pass: returns the smallest count from 1 to maxMods with any multiplet or
            // requantified isotope evidence at the 0.75 cutoff.
            for (int i = 1; i <= maxMods; i++)
            {
                MultipletEvidence[] evidence1 = GetMultipletEvidenceRestricted(true, i, peptideMap);
                IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, i, peptideMap);
                if (evidence1.Length + evidence2.Length > 0) return i;
            }
            // Second pass repeats the search at the 0.4999 cutoff; 0 means no count from 1 to 7
            // has usable evidence at either cutoff.
            for (int i = 1; i <= maxMods; i++)
            {
                MultipletEvidence[] evidence1 = GetMultipletEvidenceRestricted(false, i, peptideMap);
                IsotopeMsmsEvidence[] evidence2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, i, peptideMap);
                if (evidence1.Length + evidence2.Length > 0) return i;
            }
            return 0;
        }

        /// <summary>
        /// Returns the site position in the razor protein group, or -1 when no razor group can be
        /// chosen.
        /// </summary>
        public int PosWithinRazorProt(Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int rpInd = GetRazorProteinGroupIndex(peptideMap, proteinMap);
            if (rpInd < 0) return -1;

            return PosWithinProt[rpInd];
        }

        public string[] GetSequenceWindows(ProteinSet proteinSet, Dictionary<int, ProteinGroup> proteinMap)
        {
            return GetSequenceWindows(windowLen, proteinSet, proteinMap);
        }

        /// <summary>
        /// MS/MS evidence, multiplet or otherwise, with at least nmods copies of umod at the chosen
        /// cutoff, in the given raw files.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(ICollection<int> fileIndices,
            bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> multList = new List<IMsmsEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidenceGe(locThreshold, nmods, peptideMap)
                : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (!(eve is IMsmsEvidence)) continue;
                int fileIndex = eve.RawFileIndex;
                if (fileIndices.Contains(fileIndex)) multList.Add((IMsmsEvidence)eve);
            }
            return multList.ToArray();
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> multList = new List<IMsmsEvidence>();
            AbstractEvidence[] evidence = localized
                ? GetEvidenceGe(locThreshold, nmods, peptideMap)
                : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IMsmsEvidence) multList.Add((IMsmsEvidence)eve);
            }
            return multList.ToArray();
        }

        /// <summary>
        /// All-files intensity over forms with at least one copy of umod passing the 0.4999 check.
        /// </summary>
        public double GetIntensity(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                GetMultipletEvidenceRestrictedGe(false, 1, peptideMap),
                GetIsotopeMsmsEvidenceRestrictedGe(false, 1, peptideMap), which);
        }

        /// <summary>
        /// Reporter intensities from MS/MS evidence with at least one copy of umod at the 0.4999
        /// cutoff, restricted to rawFileIndices.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData,
            out double[] intens, out double[] intensNotCorrected, out int[] counts, double reporterPif,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] evidence = GetMsmsEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, evidence, out intens, out intensNotCorrected,
                out counts);
        }

        /// <summary>
        /// All-files variant of the reporter-intensity computation.
        /// </summary>
        public void GetReporterIntensities(int mult, BasicCombinedData combinedData,
            out double[] intens, out double[] intensNotCorrected, out int[] counts, double reporterPif,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] evidence = GetMsmsEvidenceRestrictedGe(false, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, evidence, out intens, out intensNotCorrected,
                out counts);
        }

        /// <summary>
        /// Returns the distinct counts of the named modification found in the best hits of evidence
        /// carrying umod at the site at the 0.4999 cutoff, sorted ascending. Evidence without a hit
        /// is ignored.
        /// </summary>
        public int[] GetModCounts(string mod, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var set = new HashSet<int>();
            var evidence = GetEvidenceGe(intensityLocThres, 1, peptideMap);
            foreach (var eve in evidence)
            {
                var hit = eve.GetBestScoreMsmsHit();
                if (hit != null)
                {
                    set.Add(hit.GetModCount(mod));
                }
            }
            var modCounts = set.ToArray();
            Array.Sort(modCounts);
            return modCounts;
        }
    }
}
