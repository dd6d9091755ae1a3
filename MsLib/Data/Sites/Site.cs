/*
 * Represents one modification site, the residue Aa carrying the modification code umod, as seen in
 * several protein groups and peptides, and derives quantities for it from the evidence of those
 * peptides. Most queries walk the same path: each peptide id in PepIds is looked up in a
 * caller-supplied peptideMap, then its modification-specific forms, then their evidence. Evidence
 * is kept only when the positional probability of umod at PosWithinPep passes a threshold. The
 * surviving evidence feeds ProteinRatiosAndSignificance for ratios, intensities and reporter
 * values, or is used to build sequence and modification windows around the site. The parallel id
 * and position lists must stay aligned, and Sort2 must run before ContainsPeptide or SameAs. State
 * is persisted with Write and read back by the BinaryReader constructor in the same layout.
 */
using System.Collections.Generic;
using BaseLib.Util;
using MsLib.Sequence;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using System;
using IO = System.IO;
using System.Linq;
using System.Text;

namespace MsLib.Data.Sites {
    /// <summary>
    /// A modification site. Its identity is the residue, umod, and its positions in protein groups
    /// and peptides. The per-experiment dictionaries hold the best localization and best-score
    /// evidence found for each experiment name.
    /// </summary>
    public class Site {
        /// <summary>
        /// ProtGroupIds and PosWithinProt are parallel lists: PosWithinProt[i] is the site's
        /// position in group ProtGroupIds[i]. The constructors and Incorporate grow them together.
        /// Write, GetSequenceWindow, GetModsNotContainingSite and GetPosWithinProteinGroup all
        /// index both lists with the same i.
        /// </summary>
        public List<int> ProtGroupIds { get; set; }
        public List<int> PosWithinProt { get; set; }
        /// <summary>
        /// PepIds and PosWithinPep are parallel lists: PosWithinPep[i] is the site's position
        /// inside peptide PepIds[i], and it is the position passed to GetPositionalProbability.
        /// AddPeptide appends to both, and Sort2 permutes both with the same order.
        /// </summary>
        public List<int> PepIds { get; set; }
        public List<int> PosWithinPep { get; set; }
        /// <summary>
        /// When a site is built from a protein position, BestLocProb and BestLocScoreDiff start as
        /// NaN and the four evidence indices start at -1. After that they change only through the
        /// property setters or the reader constructor.
        /// </summary>
        public double BestLocProb { get; set; }
        public double BestLocScoreDiff { get; set; }
        public char Aa { get; set; }
        public int BestLocEvidenceIndex { get; set; }
        public int BestScoreEvidenceIndex { get; set; }
        public int BestDeltaScoreEvidenceIndex { get; set; }
        public int BestPepEvidenceIndex { get; set; }

        /// <summary>
        /// Per-experiment values, keyed by experiment name. AddLocalization always replaces the
        /// first three together, and AddBestScore replaces the last two. Reads differ on a missing
        /// key: GetBestP and GetBestScoreDiff return NaN, while GetBestScoreEvidenceIndex and
        /// GetBestPepEvidenceIndex throw.
        /// </summary>
        private readonly Dictionary<string, double> expBestLocProb = new Dictionary<string, double>();
        private readonly Dictionary<string, double> expBestLocScoreDiff = new Dictionary<string, double>();
        private readonly Dictionary<string, int> expBestLocEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestScoreEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestPepEvidenceIndex = new Dictionary<string, int>();
        /// <summary>
        /// umod is the modification code the site is about. It is compared with GetModCount,
        /// HasModification, GetPositionalProbability and the codes in PeptideModificationState. It
        /// is set only in the constructors and is serialized by Write.
        /// </summary>
        private readonly ushort umod;

        /// <summary>
        /// Starts the site in a single protein group at the given position, with no peptides yet;
        /// AddPeptide attaches them afterwards. Both position lists receive their first entry here,
        /// so they start aligned.
        /// </summary>
        public Site(int protGroupId, int position, char aa, ushort umod) {
            BestScoreEvidenceIndex = -1;
            BestDeltaScoreEvidenceIndex = -1;
            BestPepEvidenceIndex = -1;
            BestLocEvidenceIndex = -1;
            PosWithinProt = new List<int>();
            BestLocScoreDiff = double.NaN;
            BestLocProb = double.NaN;
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int> { protGroupId };
            PosWithinProt.Add(position);
            Aa = aa;
            this.umod = umod;
        }

        /// <summary>
        /// Reads fields in exactly the order Write emits them: protein-group pairs, peptide pairs,
        /// the two doubles, the four indices, Aa, umod, then the five dictionaries. A change to
        /// either method must be mirrored in the other. A repeated experiment name in the stream
        /// makes Dictionary.Add throw.
        /// </summary>
        internal Site(IO.BinaryReader reader) {
            PosWithinProt = new List<int>();
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int>();
            // The count is followed by that many pairs, each read as a group id and then a
            // position, which rebuilds the two parallel lists in step.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                ProtGroupIds.Add(reader.ReadInt32());
                PosWithinProt.Add(reader.ReadInt32());
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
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
            // Each of the five dictionaries is stored as a count followed by that many pairs of
            // experiment name and value. They appear in the same order as in Write.
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string exp = FileUtils.ReadString(reader);
                double loc = reader.ReadDouble();
                expBestLocProb.Add(exp, loc);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string exp = FileUtils.ReadString(reader);
                double d = reader.ReadDouble();
                expBestLocScoreDiff.Add(exp, d);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string exp = FileUtils.ReadString(reader);
                int ind = reader.ReadInt32();
                expBestLocEvidenceIndex.Add(exp, ind);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string exp = FileUtils.ReadString(reader);
                int ind = reader.ReadInt32();
                expBestScoreEvidenceIndex.Add(exp, ind);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string exp = FileUtils.ReadString(reader);
                int ind = reader.ReadInt32();
                expBestPepEvidenceIndex.Add(exp, ind);
            }
        }

        /// <summary>
        /// Returns true when the given raw files hold at least one MS/MS evidence whose form
        /// carries at least one copy of umod and whose localization probability at the site is at
        /// least 0.4999.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            IMsmsEvidence[] evidence = GetMsmsEvidenceRestrictedGe(rawFileIndices, 1, peptideMap);
            return evidence.Length > 0;
        }

        public int GetPeptideSequencePositionInBestLocalized(BasicCombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap) {
            // Follows the chain from BestLocEvidenceIndex to its evidence, then to that evidence's
            // modified peptide, and reads the peptide id from it. That id is then searched for in
            // PepIds.
            int modifiedPeptideId = combinedData.GetModifiedPeptideAt(combinedData.GetEvidenceAt(BestLocEvidenceIndex, peptideMap).ModifiedPeptideId, peptideMap).PeptideId;
            int ind = -1;
            for (int i = 0; i < PepIds.Count; i++) {
                if (PepIds[i] == modifiedPeptideId) {
                    ind = i;
                    break;
                }
            }
            // Throws when the best-localized evidence belongs to a peptide that is not among this
            // site's PepIds. Otherwise the site's position within that peptide is returned.
            if (ind == -1)
                throw new Exception("Peptide id not found.");
            return PosWithinPep[ind];
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an experiment that never went
        /// through AddBestScore; it does not fall back to NaN or -1.
        /// </summary>
        public int GetBestScoreEvidenceIndex(string exp) {
            return expBestScoreEvidenceIndex[exp];
        }

        public int GetBestPepEvidenceIndex(string exp) {
            return expBestPepEvidenceIndex[exp];
        }

        /// <summary>
        /// Appends the pair without checking for duplicates or sorting. Call Sort2 afterwards
        /// before relying on ContainsPeptide or SameAs.
        /// </summary>
        public void AddPeptide(int pepId, int pos) {
            PepIds.Add(pepId);
            PosWithinPep.Add(pos);
        }

        /// <summary>
        /// Reorders PepIds and PosWithinPep with one permutation, computed by ArrayUtils.Order on
        /// the peptide ids, so every pair stays together. ContainsPeptide's binary search and
        /// SameAs's index-by-index comparison both depend on the lists being in this order.
        /// </summary>
        public void Sort2() {
            int[] order = ArrayUtils.Order(PepIds.ToArray());
            PepIds = ArrayUtils.SubList(PepIds, order);
            PosWithinPep = ArrayUtils.SubList(PosWithinPep, order);
        }

        /// <summary>
        /// Number of modification-count columns built by GetIntensityMultiple and
        /// GetSitePropertiesMultiple. With 3 columns, column 0 holds forms with exactly 1 copy of
        /// umod, column 1 exactly 2 copies, and the last column 3 or more.
        /// </summary>
        public const int nModColumns = 3;

        /// <summary>
        /// Localization thresholds, compared with &gt;=. The localized flag selects 0.75, otherwise
        /// 0.4999 applies; 0.4999 is also the fixed threshold behind GetEvidenceIds and GetMsmsIds.
        /// For example, a probability of 0.5 passes 0.4999 but fails 0.75.
        /// </summary>
        const double locThreshold = 0.75;
        const double intensityLocThres = 0.4999;

        /// <summary>
        /// Half-width of the windows. Windows span 2*15+1 = 31 positions, with the site at offset
        /// 15.
        /// </summary>
        const int windowLen = 15;

        /// <summary>
        /// List.BinarySearch only gives correct answers when PepIds is in ascending order, which is
        /// the order Sort2 establishes.
        /// </summary>
        internal bool ContainsPeptide(int pepId) {
            return PepIds.BinarySearch(pepId) >= 0;
        }

        /// <summary>
        /// Two sites are equal when they have the same peptide ids with the same in-peptide
        /// positions at the same indices. Protein groups, Aa and umod are not compared. Because the
        /// comparison is index-by-index, both sites must be sorted the same way by Sort2 for equal
        /// sets to compare equal.
        /// </summary>
        public bool SameAs(Site site) {
            if (PepIds.Count != site.PepIds.Count)
                return false;
            for (int i = 0; i < PepIds.Count; i++) {
                if (PepIds[i] != site.PepIds[i])
                    return false;
                if (PosWithinPep[i] != site.PosWithinPep[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Merges another site's protein-group pairs by appending to both parallel lists. Peptides
        /// and per-experiment values of the other site are not taken over, and repeated group ids
        /// are kept.
        /// </summary>
        public void Incorporate(Site site) {
            ProtGroupIds.AddRange(site.ProtGroupIds);
            PosWithinProt.AddRange(site.PosWithinProt);
        }

        /// <summary>
        /// Binary layout, which the reader constructor must match field by field. It writes the
        /// group count and (id, position) pairs, then the peptide count and (id, position) pairs.
        /// These are followed by the two doubles, four indices, Aa and umod, then five
        /// dictionaries, each as a count and (name, value) pairs.
        /// </summary>
        public void Write(IO.BinaryWriter writer) {
            writer.Write(ProtGroupIds.Count);

            for (int i = 0; i < ProtGroupIds.Count; i++) {
                writer.Write(ProtGroupIds[i]);
                writer.Write(PosWithinProt[i]);
            }
            writer.Write(PepIds.Count);
            for (int i = 0; i < PepIds.Count; i++) {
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
            writer.Write(expBestLocProb.Count);
            {
                foreach (string exp in expBestLocProb.Keys) {
                    FileUtils.WriteString(exp, writer);
                    writer.Write(expBestLocProb[exp]);
                }
            }
            writer.Write(expBestLocScoreDiff.Count);
            {
                foreach (string exp in expBestLocScoreDiff.Keys) {
                    FileUtils.WriteString(exp, writer);
                    writer.Write(expBestLocScoreDiff[exp]);
                }
            }
            writer.Write(expBestLocEvidenceIndex.Count);
            {
                foreach (string exp in expBestLocEvidenceIndex.Keys) {
                    FileUtils.WriteString(exp, writer);
                    writer.Write(expBestLocEvidenceIndex[exp]);
                }
            }
            writer.Write(expBestScoreEvidenceIndex.Count);
            {
                foreach (string exp in expBestScoreEvidenceIndex.Keys) {
                    FileUtils.WriteString(exp, writer);
                    writer.Write(expBestScoreEvidenceIndex[exp]);
                }
            }
            writer.Write(expBestPepEvidenceIndex.Count);
            {
                foreach (string exp in expBestPepEvidenceIndex.Keys) {
                    FileUtils.WriteString(exp, writer);
                    writer.Write(expBestPepEvidenceIndex[exp]);
                }
            }
        }

        /// <summary>
        /// Returns the ids of every modification-specific form of the site's peptides that carries
        /// umod anywhere. Where umod sits and its localization probability are not checked. A
        /// PepIds entry missing from peptideMap throws.
        /// </summary>
        public int[] GetModPepIds(Dictionary<int, IdentifiedPeptide> peptideMap) {
            List<int> ids = new List<int>();
            foreach (int pid in PepIds) {
                IdentifiedPeptide peptide = peptideMap[pid];
                foreach (ModificationSpecificPeptide msPeptide in peptide.ModifcationSpecificPeptides) {
                    if (msPeptide.HasModification(umod)) {
                        ids.Add(msPeptide.Id);
                    }
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Collects evidence from forms with exactly modCount copies of umod. Filters run in order:
        /// siteProp sequence, form counts, copy count, evidence type, charge, localization and raw
        /// file. A null fileIndices admits all files, and a null siteProp or type skips its filter.
        /// When modCount is 0, no localization test is made.
        /// </summary>
        private AbstractEvidence[] GetEvidence(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap, ICollection<int> fileIndices, Type type, SiteProperties siteProp) {
            double locThresh = localized ? locThreshold : intensityLocThres;
            List<AbstractEvidence> evidence = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++) {
                IdentifiedPeptide peptide = peptideMap[PepIds[i]];
                if (siteProp != null && !siteProp.Sequence.Equals(peptide.Sequence))
                    continue;
                foreach (ModificationSpecificPeptide p in peptide.ModifcationSpecificPeptides) {
                    if (siteProp != null && !siteProp.Counts.Equals(p.Counts))
                        continue;
                    if (p.GetModCount(umod) == modCount) {
                        foreach (AbstractEvidence e in p.Evidence) {
                            if (type != null && !type.IsInstanceOfType(e))
                                continue;
                            if (siteProp != null && siteProp.Charge != e.Charge)
                                continue;
                            // For modified forms, the probability comes from the best-scoring
                            // MsmsHit when there is one. Otherwise it comes from the evidence
                            // itself if that evidence is a MultipletMatchEvidence. Evidence with
                            // neither source is dropped.
                            if (modCount > 0) {
                                MsmsHit m = e.GetBestScoreMsmsHit();
                                if (m != null) {
                                    double pr = m.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (pr >= locThresh) {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                            evidence.Add(e);
                                        }
                                    }
                                } else if (e is MultipletMatchEvidence) {
                                    MultipletMatchEvidence em = (MultipletMatchEvidence)e;
                                    double pr = em.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (pr >= locThresh) {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                            evidence.Add(e);
                                        }
                                    }
                                }
                            } else {
                                // Unmodified forms (modCount 0) skip the localization test, so
                                // only the file filter decides.
                                if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                    evidence.Add(e);
                                }
                            }
                        }
                    }
                }
            }
            // With a siteProp, the result is cut down to one evidence per raw file, the most
            // intense one. Each file then contributes once for that combination of sequence,
            // charge and counts.
            if (siteProp != null) {
                evidence = FilterFileIndices(evidence);
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Groups the evidence by RawFileIndex and keeps, from each group, the element picked by
        /// GetMaxInd. For example, three evidences in file 2 and one in file 5 yield two results.
        /// </summary>
        private static List<AbstractEvidence> FilterFileIndices(IEnumerable<AbstractEvidence> e) {
            Dictionary<int, List<AbstractEvidence>> dict = new Dictionary<int, List<AbstractEvidence>>();
            foreach (AbstractEvidence ev in e) {
                if (!dict.ContainsKey(ev.RawFileIndex)) {
                    dict.Add(ev.RawFileIndex, new List<AbstractEvidence>());
                }
                dict[ev.RawFileIndex].Add(ev);
            }
            List<AbstractEvidence> list = new List<AbstractEvidence>();
            foreach (List<AbstractEvidence> x in dict.Values) {
                list.Add(x[GetMaxInd(x)]);
            }
            return list;
        }

        /// <summary>
        /// A single element is returned at once, without looking up its intensity. Otherwise the
        /// intensities are gathered and ArrayUtils.MaxInd chooses the index.
        /// </summary>
        private static int GetMaxInd(IList<AbstractEvidence> ev) {
            if (ev.Count == 1)
                return 0;
            double[] intensities = new double[ev.Count];
            for (int i = 0; i < intensities.Length; i++) {
                intensities[i] = GetIntensity(ev[i]);
            }
            return ArrayUtils.MaxInd(intensities);
        }

        /// <summary>
        /// MultipletEvidence and IsotopeMsmsEvidence report their summed intensity. Any other
        /// evidence type counts as 0 in the comparison.
        /// </summary>
        private static double GetIntensity(AbstractEvidence e) {
            if (e is MultipletEvidence) {
                return ((MultipletEvidence)e).GetIntensitySum();
            } else if (e is IsotopeMsmsEvidence) {
                return ((IsotopeMsmsEvidence)e).GetIntensitySum();
            } else return 0;
        }

        /// <summary>
        /// Like GetEvidence, but accepts forms with modCount or more copies and applies the
        /// localization test regardless of modCount. Evidence that has no best hit and is not a
        /// MultipletMatchEvidence is always dropped. A siteProp filters sequence, counts and
        /// charge, but the one-per-file reduction is not applied here. For example, modCount 3
        /// takes forms with 3, 4 or more copies.
        /// </summary>
        private AbstractEvidence[] GetEvidenceGe(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap, ICollection<int> fileIndices, Type type, SiteProperties siteProp) {
            double locThresh = localized ? locThreshold : intensityLocThres;
            List<AbstractEvidence> evidence = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++) {
                IdentifiedPeptide peptide = peptideMap[PepIds[i]];
                if (siteProp != null && !siteProp.Sequence.Equals(peptide.Sequence))
                    continue;
                foreach (ModificationSpecificPeptide p in peptide.ModifcationSpecificPeptides) {
                    if (siteProp != null && !siteProp.Counts.Equals(p.Counts))
                        continue;
                    if (p.GetModCount(umod) >= modCount) {
                        foreach (AbstractEvidence e in p.Evidence) {
                            if (siteProp != null && siteProp.Charge != e.Charge)
                                continue;
                            if (type != null && !type.IsInstanceOfType(e))
                                continue;
                            MsmsHit m = e.GetBestScoreMsmsHit();
                            if (m != null) {
                                double pr = m.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pr >= locThresh) {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                        evidence.Add(e);
                                    }
                                }
                            } else if (e is MultipletMatchEvidence) {
                                MultipletMatchEvidence em = (MultipletMatchEvidence)e;
                                double pr = em.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pr >= locThresh) {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                        evidence.Add(e);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Applies the same filters as GetEvidence without a siteProp, but records the (sequence,
        /// charge, counts) triple of each accepted evidence instead of the evidence itself. The
        /// HashSet merges triples as far as SiteProperties equality defines them. A triple can
        /// later be passed back as siteProp to narrow GetEvidence.
        /// </summary>
        private SiteProperties[] GetSiteProperties(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap, ICollection<int> fileIndices, Type type) {
            double locThresh = localized ? locThreshold : intensityLocThres;
            HashSet<SiteProperties> props = new HashSet<SiteProperties>();
            for (int i = 0; i < PepIds.Count; i++) {
                IdentifiedPeptide peptide = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide p in peptide.ModifcationSpecificPeptides) {
                    if (p.GetModCount(umod) == modCount) {
                        foreach (AbstractEvidence e in p.Evidence) {
                            if (type != null && !type.IsInstanceOfType(e))
                                continue;
                            if (modCount > 0) {
                                MsmsHit m = e.GetBestScoreMsmsHit();
                                if (m != null) {
                                    double pr = m.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (pr >= locThresh) {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                            props.Add(new SiteProperties(peptide.Sequence, e.Charge, p.Counts));
                                        }
                                    }
                                } else if (e is MultipletMatchEvidence) {
                                    MultipletMatchEvidence em = (MultipletMatchEvidence)e;
                                    double pr = em.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (pr >= locThresh) {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                            props.Add(new SiteProperties(peptide.Sequence, e.Charge, p.Counts));
                                        }
                                    }
                                }
                            } else {
                                if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                    props.Add(new SiteProperties(peptide.Sequence, e.Charge, p.Counts));
                                }
                            }
                        }
                    }
                }
            }
            return props.ToArray();
        }

        /// <summary>
        /// Counterpart of GetSiteProperties for modCount or more copies. As in GetEvidenceGe, every
        /// evidence must pass the localization test.
        /// </summary>
        private SiteProperties[] GetSitePropertiesGe(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap, ICollection<int> fileIndices, Type type) {
            double locThresh = localized ? locThreshold : intensityLocThres;
            HashSet<SiteProperties> props = new HashSet<SiteProperties>();
            for (int i = 0; i < PepIds.Count; i++) {
                IdentifiedPeptide peptide = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide p in peptide.ModifcationSpecificPeptides) {
                    if (p.GetModCount(umod) >= modCount) {
                        foreach (AbstractEvidence e in p.Evidence) {
                            if (type != null && !type.IsInstanceOfType(e))
                                continue;
                            MsmsHit m = e.GetBestScoreMsmsHit();
                            if (m != null) {
                                double pr = m.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pr >= locThresh) {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                        props.Add(new SiteProperties(peptide.Sequence, e.Charge, p.Counts));
                                    }
                                }
                            } else if (e is MultipletMatchEvidence) {
                                MultipletMatchEvidence em = (MultipletMatchEvidence)e;
                                double pr = em.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pr >= locThresh) {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex)) {
                                        props.Add(new SiteProperties(peptide.Sequence, e.Charge, p.Counts));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return props.ToArray();
        }

        /// <summary>
        /// Builds a map of the site's own peptides plus every peptide of each of its protein
        /// groups. The extra peptides are needed by GetModsNotContainingSite, which looks up each
        /// group's PeptideIds in this map. GetPeptideMapSmall alone covers only PepIds.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMap(BasicCombinedData combinedData) {
            Dictionary<int, IdentifiedPeptide> peptideMap = GetPeptideMapSmall(combinedData.GetPeptides());
            foreach (int pgid in this.ProtGroupIds) {
                ProteinGroup pg = combinedData.GetProteinGroupAt(pgid);
                foreach (int pepId in pg.PeptideIds) {
                    if (!peptideMap.ContainsKey(pepId)) {
                        IdentifiedPeptide pep = combinedData.GetPeptideAt(pepId);
                        peptideMap.Add(pepId, pep);
                    }
                }
            }
            return peptideMap;
        }

        /// <summary>
        /// Adds one entry per PepIds entry; Dictionary.Add throws if the same id appears twice.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMapSmall(IdentifiedPeptideList peptides) {
            Dictionary<int, IdentifiedPeptide> peptideMap = new Dictionary<int, IdentifiedPeptide>();
            foreach (int p in PepIds) {
                IdentifiedPeptide pep = peptides.Get(p);
                peptideMap.Add(p, pep);
            }
            return peptideMap;
        }

        /// <summary>
        /// Maps each group id to its group. Dictionary.Add throws if ProtGroupIds holds an id
        /// twice.
        /// </summary>
        public Dictionary<int, ProteinGroup> GetProteinGroupMap(BasicCombinedData combinedData) {
            Dictionary<int, ProteinGroup> proteinMap = new Dictionary<int, ProteinGroup>();
            foreach (int pgid in ProtGroupIds) {
                ProteinGroup pg = combinedData.GetProteinGroupAt(pgid);
                proteinMap.Add(pgid, pg);
            }
            return proteinMap;
        }

        /// <summary>
        /// Evidence of every form of the site's peptides that carries umod at least once, with a
        /// probability at the site of at least posThres. No file, type or copy-count filter is
        /// applied. GetEvidenceIds and GetMsmsIds build on this.
        /// </summary>
        private AbstractEvidence[] GetEvidence(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap) {
            List<AbstractEvidence> evidence = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++) {
                IdentifiedPeptide peptide = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide p in peptide.ModifcationSpecificPeptides) {
                    if (p.HasModification(umod)) {
                        foreach (AbstractEvidence e in p.Evidence) {
                            MsmsHit m = e.GetBestScoreMsmsHit();
                            if (m != null) {
                                double pr = m.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pr >= posThres) {
                                    evidence.Add(e);
                                }
                            } else if (e is MultipletMatchEvidence) {
                                MultipletMatchEvidence em = (MultipletMatchEvidence)e;
                                double pr = em.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pr >= posThres) {
                                    evidence.Add(e);
                                }
                            }
                        }
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Replaces each accepted evidence with its Id, keeping the order GetEvidence produced.
        /// </summary>
        private int[] GetEvidenceIds(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap) {
            AbstractEvidence[] evidence = GetEvidence(posThres, peptideMap);
            int[] evidenceIds = new int[evidence.Length];
            for (int i = 0; i < evidenceIds.Length; i++) {
                evidenceIds[i] = evidence[i].Id;
            }
            return evidenceIds;
        }

        /// <summary>
        /// Uses the lower threshold of 0.4999.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap) {
            return GetEvidenceIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// Concatenates the MsmsHitIds of every accepted evidence, in evidence order.
        /// </summary>
        private int[] GetMsmsIds(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap) {
            List<int> msmsIds = new List<int>();
            foreach (AbstractEvidence e in GetEvidence(posThres, peptideMap)) {
                msmsIds.AddRange(e.MsmsHitIds);
            }
            return msmsIds.ToArray();
        }

        public int[] GetMsmsIds(Dictionary<int, IdentifiedPeptide> peptideMap) {
            return GetMsmsIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// For each non-decoy protein of each group, finds the first site peptide, in PepIds order,
        /// whose sequence occurs in the protein. It records the protein id and the match index plus
        /// PosWithinPep. For example, a match at 0-based index 120 with the site at 4 gives 124.
        /// Proteins containing no site peptide are skipped, and a protein in several groups is
        /// listed once per group.
        /// </summary>
        public string[] GetProteinIds(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap, out int[] positionsWithinProteins) {
            int[] pgids = ProtGroupIds.ToArray();
            List<string> protIds = new List<string>();
            List<int> posWithinProt = new List<int>();
            foreach (int id in pgids) {
                ProteinGroup pg = proteinMap[id];
                string[] protIds2 = pg.ProteinIds;
                foreach (string protId in protIds2) {
                    MsLib.Data.Protein.Protein p = proteinSet.Get(protId);
                    if (p.Decoy)
                        continue;
                    string prot = p.Sequence;
                    for (int i = 0; i < PepIds.Count; i++) {
                        int pepId = PepIds[i];
                        string pept = peptideMap[pepId].Sequence;
                        // IndexOf returns only the first occurrence, so a peptide occurring twice
                        // in a protein is placed at the earlier one.
                        int index = prot.IndexOf(pept, StringComparison.InvariantCulture);
                        if (index < 0)
                            continue;
                        protIds.Add(protId);
                        posWithinProt.Add(index + PosWithinPep[i]);
                        break;
                    }
                }
            }
            positionsWithinProteins = posWithinProt.ToArray();
            return protIds.ToArray();
        }

        /// <summary>
        /// Returns the first protein id of each group, in ProtGroupIds order.
        /// </summary>
        public string[] GetLeadingProteinIds(BasicCombinedData combinedData, Dictionary<int, ProteinGroup> proteinMap) {
            int[] pgids = ProtGroupIds.ToArray();
            List<string> protIds = new List<string>();
            foreach (int id in pgids) {
                ProteinGroup pg = proteinMap[id];
                string[] protIds2 = pg.ProteinIds;
                protIds.Add(protIds2[0]);
            }
            return protIds.ToArray();
        }

        /// <summary>
        /// Negating the lengths makes the ascending order put the longest peptides first. For
        /// example, lengths 7, 12, 9 become -7, -12, -9, giving the order 1, 2, 0: the 12-, 9- and
        /// 7-residue peptides.
        /// </summary>
        private IEnumerable<int> GetLongestPeptideIdsFirst(IDictionary<int, IdentifiedPeptide> peptideMap) {
            int[] lengths = new int[PepIds.Count];
            for (int i = 0; i < PepIds.Count; i++) {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                lengths[i] = -pep.Sequence.Length;
            }
            int[] perm = ArrayUtils.Order(lengths);
            return ArrayUtils.SubArray(PepIds, perm);
        }

        /// <summary>
        /// Takes peptides from longest to shortest and, for each, checks groups in ProtGroupIds
        /// order. It returns the first group that IsRazor reports for that peptide. The query is
        /// lazy, so the loop returns on the first match without evaluating the rest. With no match,
        /// a sole group is still returned; otherwise the result is -1.
        /// </summary>
        private int GetRazorProteinGroupId(IDictionary<int, IdentifiedPeptide> peptideMap, IDictionary<int, ProteinGroup> proteinMap) {
            IEnumerable<int> x = GetLongestPeptideIdsFirst(peptideMap)
                .SelectMany(pepId => ProtGroupIds, (pepId, t) => new { pepId, t })
                .Select(a => new { a.pepId, a.t, pg = proteinMap[a.t] })
                .Where(a => a.pg.IsRazor(a.pepId))
                .Select(a => a.t);
            foreach (int p in x) {
                return p;
            }
            return ProtGroupIds.Count == 1 ? ProtGroupIds[0] : -1;
        }

        /// <summary>
        /// Runs the same search as GetRazorProteinGroupId but returns the index into ProtGroupIds,
        /// so PosWithinProt can be read at it. The two methods must keep the same search order to
        /// agree. The fallback is 0 for a single group and -1 otherwise.
        /// </summary>
        private int GetRazorProteinGroupIndex(IDictionary<int, IdentifiedPeptide> peptideMap, IDictionary<int, ProteinGroup> proteinMap) {
            IEnumerable<int> x = GetLongestPeptideIdsFirst(peptideMap);
            foreach (int pepId in x) {
                for (int i = 0; i < ProtGroupIds.Count; i++) {
                    ProteinGroup pg2 = proteinMap[ProtGroupIds[i]];
                    if (pg2.IsRazor(pepId)) {
                        return i;
                    }
                }
            }
            return ProtGroupIds.Count == 1 ? 0 : -1;
        }

        /// <summary>
        /// Returns null when no razor group is found, otherwise the first protein id of the razor
        /// group.
        /// </summary>
        public string GetRazorProteinId(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap) {
            int pgid = GetRazorProteinGroupId(peptideMap, proteinMap);
            return pgid == -1 ? null : proteinMap[pgid].ProteinIds[0];
        }

        /// <summary>
        /// Collects the distinct non-empty protein names of the given annotations. HashSet.ToArray
        /// does not promise any particular order.
        /// </summary>
        public string[] GetProteinNames(ProteinAnnotation[] protAnnot) {
            HashSet<string> names = new HashSet<string>();
            foreach (ProteinAnnotation an in protAnnot) {
                string p = an.ProteinName;
                if (!string.IsNullOrEmpty(p))
                    names.Add(p);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Same as GetProteinNames, but for gene names.
        /// </summary>
        public string[] GetGeneNames(ProteinAnnotation[] protAnnot) {
            HashSet<string> names = new HashSet<string>();
            foreach (ProteinAnnotation an in protAnnot) {
                string p = an.GeneName;
                if (!string.IsNullOrEmpty(p))
                    names.Add(p);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Unlike the name methods, this keeps duplicate headers and the input order, and only
        /// drops null or empty ones.
        /// </summary>
        public string[] GetProteinDescriptions(ProteinAnnotation[] protAnnot) {
            List<string> names = new List<string>();
            foreach (ProteinAnnotation an in protAnnot) {
                string p = an.FastaHeader;
                if (!string.IsNullOrEmpty(p))
                    names.Add(p);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Gets isotope MS/MS evidence with exactly nmods copies in the given files and keeps only
        /// the entries whose IsRequantified is true. The cast in ToIsotopeMsmsEvidence succeeds
        /// because GetEvidence was given that type as its filter. The Ge and all-file variants
        /// below follow the same pattern.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap) {
            List<int> it = new List<int>();
            IsotopeMsmsEvidence[] x = ToIsotopeMsmsEvidence(GetEvidence(localized, nmods, peptideMap, fileIndices, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < x.Length; i++) {
                IsotopeMsmsEvidence e = x[i];
                if (e.IsRequantified)
                    it.Add(i);
            }
            int[] ind = it.ToArray();
            return ArrayUtils.SubArray(x, ind);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap) {
            List<int> it = new List<int>();
            IsotopeMsmsEvidence[] x = ToIsotopeMsmsEvidence(GetEvidenceGe(localized, nmods, peptideMap, fileIndices, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < x.Length; i++) {
                IsotopeMsmsEvidence e = x[i];
                if (e.IsRequantified)
                    it.Add(i);
            }
            int[] ind = it.ToArray();
            return ArrayUtils.SubArray(x, ind);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap) {
            List<int> it = new List<int>();
            IsotopeMsmsEvidence[] x = ToIsotopeMsmsEvidence(GetEvidence(localized, nmods, peptideMap, null, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < x.Length; i++) {
                IsotopeMsmsEvidence e = x[i];
                if (e.IsRequantified)
                    it.Add(i);
            }
            int[] ind = it.ToArray();
            return ArrayUtils.SubArray(x, ind);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap) {
            List<int> it = new List<int>();
            IsotopeMsmsEvidence[] x = ToIsotopeMsmsEvidence(GetEvidenceGe(localized, nmods, peptideMap, null, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < x.Length; i++) {
                IsotopeMsmsEvidence e = x[i];
                if (e.IsRequantified)
                    it.Add(i);
            }
            int[] ind = it.ToArray();
            return ArrayUtils.SubArray(x, ind);
        }

        /// <summary>
        /// Ratio of the site's peptide forms that carry no umod (count 0), with no localization
        /// test, restricted to rawFileIndices. The count, isotope count and deviation returned by
        /// GetRatio are discarded.
        /// </summary>
        public void GetUnmodPeptideRatio(BasicCombinedData combinedData, HashSet<int> rawFileIndices, out double ratio, out double normalizedRatio, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios) {
            MultipletEvidence[] ev = ToMultipletEvidence(GetEvidence(false, 0, peptideMap, rawFileIndices, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] ev2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            int count;
            int isoCount;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios);
        }

        /// <summary>
        /// Same as the overload above, but over all raw files.
        /// </summary>
        public void GetUnmodPeptideRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios) {
            MultipletEvidence[] ev = ToMultipletEvidence(GetEvidence(false, 0, peptideMap, null, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] ev2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, 0, peptideMap);
            int count;
            int isoCount;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios);
        }

        /// <summary>
        /// Tries localized evidence first, with modCount or more copies at 0.75. If any multiplet
        /// or requantified isotope evidence is found, it computes the ratio from those and leaves
        /// localized true. Otherwise it retries at 0.4999 with localized false. If that also finds
        /// nothing, GetRatio runs on empty arrays, and the outputs are whatever it returns for no
        /// data.
        /// </summary>
        private void GetRatioNmodGe(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod, ICollection<int> fileIndices, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, out RatioEstimation ratioEstimation) {
            localized = true;
            MultipletEvidence[] ev = ToMultipletEvidence(GetEvidenceGe(true, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] ev2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            if (ev.Length + ev2.Length > 0) {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
            } else {
                localized = false;
                ev = ToMultipletEvidence(GetEvidenceGe(false, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
                ev2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                if (ev.Length + ev2.Length > 0) {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
                } else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[] { }, new IsotopeMsmsEvidence[] { }, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Same cascade as the overload above, over all raw files.
        /// </summary>
        private void GetRatioNmodGe(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, out RatioEstimation ratioEstimation) {
            localized = true;
            MultipletEvidence[] ev = ToMultipletEvidence(GetEvidenceGe(true, nmod, peptideMap, null, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] ev2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(true, nmod, peptideMap);
            if (ev.Length + ev2.Length > 0) {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
            } else {
                localized = false;
                ev = ToMultipletEvidence(GetEvidenceGe(false, nmod, peptideMap, null, typeof(MultipletEvidence), null));
                ev2 = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(false, nmod, peptideMap);
                if (ev.Length + ev2.Length > 0) {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
                } else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[] { }, new IsotopeMsmsEvidence[] { }, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Runs the same localized-then-relaxed cascade as GetRatioNmodGe, but for exactly nmod
        /// copies. This overload does not produce a ratioEstimation.
        /// </summary>
        private void GetRatioFixedNmod(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod, ICollection<int> fileIndices, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios) {
            localized = true;
            MultipletEvidence[] ev = ToMultipletEvidence(GetEvidence(true, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] ev2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            if (ev.Length + ev2.Length > 0) {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios);
            } else {
                localized = false;
                ev = ToMultipletEvidence(GetEvidence(false, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
                ev2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                if (ev.Length + ev2.Length > 0) {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios);
                } else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[] { }, new IsotopeMsmsEvidence[] { }, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios);
            }
        }

        /// <summary>
        /// Exact-count cascade over all raw files; this overload does return ratioEstimation.
        /// </summary>
        private void GetRatioFixedNmod(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, out RatioEstimation ratioEstimation) {
            localized = true;
            MultipletEvidence[] ev = ToMultipletEvidence(GetEvidence(true, nmod, peptideMap, null, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] ev2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, nmod, peptideMap);
            if (ev.Length + ev2.Length > 0) {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
            } else {
                localized = false;
                ev = ToMultipletEvidence(GetEvidence(false, nmod, peptideMap, null, typeof(MultipletEvidence), null));
                ev2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, nmod, peptideMap);
                if (ev.Length + ev2.Length > 0) {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, ev2, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
                } else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[] { }, new IsotopeMsmsEvidence[] { }, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Casts every element. It throws InvalidCastException if any element is of another type,
        /// which is why callers pass lists filtered by typeof(MultipletEvidence).
        /// </summary>
        private static MultipletEvidence[] ToMultipletEvidence(IList<AbstractEvidence> x) {
            MultipletEvidence[] res = new MultipletEvidence[x.Count];
            for (int i = 0; i < res.Length; i++) {
                res[i] = (MultipletEvidence)x[i];
            }
            return res;
        }
        
        private static IsotopeMsmsEvidence[] ToIsotopeMsmsEvidence(IList<AbstractEvidence> x) {
            IsotopeMsmsEvidence[] res = new IsotopeMsmsEvidence[x.Count];
            for (int i = 0; i < res.Length; i++) {
                res[i] = (IsotopeMsmsEvidence)x[i];
            }
            return res;
        }
        
        /// <summary>
        /// Interface cast; the inputs come from GetEvidenceGe filtered by typeof(IMsmsEvidence).
        /// Type.IsInstanceOfType also matches interface types.
        /// </summary>
        private static IMsmsEvidence[] ToIMsmsEvidence(IList<AbstractEvidence> x) {
            IMsmsEvidence[] res = new IMsmsEvidence[x.Count];
            for (int i = 0; i < res.Length; i++) {
                res[i] = (IMsmsEvidence)x[i];
            }
            return res;
        }

        /// <summary>
        /// Column i below nmod-1 holds the ratio for exactly i+1 copies, and the last column holds
        /// nmod or more. For example, nmod 3 gives columns for 1, 2 and at least 3 copies. nmod
        /// must be at least 1, or indexing nmod-1 throws. ratioEstimation comes from the last
        /// column only.
        /// </summary>
        public void GetRatioMultiple(BasicCombinedData combinedData, out double[] ratio, out double[] normalizedRatio, out int[] count, out int[] isoCount, out double[] dev, HashSet<int> fileIndices, out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2, bool advancedRatios, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation) {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++) {
                GetRatioFixedNmod(out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i], out dev[i], out localized[i], i + 1, fileIndices, ind1, ind2, peptideMap, advancedRatios);
            }
            GetRatioNmodGe(out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1], out localized[nmod - 1], nmod, fileIndices, ind1, ind2, peptideMap, advancedRatios, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        public void GetRatioMultiple(BasicCombinedData combinedData, out double[] ratio, out double[] normalizedRatio, out int[] count, out int[] isoCount, out double[] dev, out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2, bool advancedRatios, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation) {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++) {
                // Each loop call overwrites ratioEstimation, and the last-column call after the
                // loop overwrites it again. Only the last column's value is returned.
                GetRatioFixedNmod(out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i], out dev[i], out localized[i], i + 1, ind1, ind2, peptideMap, advancedRatios, out ratioEstimation);
            }
            GetRatioNmodGe(out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1], out localized[nmod - 1], nmod, ind1, ind2, peptideMap, advancedRatios, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// Returns the first column whose normalized ratio is finite and positive, or -1 if there
        /// is none. For example, {NaN, 0.8, 1.2} gives 1, and {0, infinity, NaN} gives -1.
        /// </summary>
        private static int GetBestIndex(IList<double> normalizedRatio, int nmod) {
            int bestIndex = -1;
            for (int x = 0; x < nmod; x++) {
                double ratio = normalizedRatio[x];
                if (!double.IsNaN(ratio) && !double.IsInfinity(ratio) && ratio > 0) {
                    bestIndex = x;
                    break;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Returns one intensity per nModColumns column, always at the 0.4999 threshold. When
        /// siteProp is given, it needs one entry per column, each narrowing that column's evidence.
        /// `which` is passed through to GetIntensity unchanged.
        /// </summary>
        public double[] GetIntensityMultiple(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap, SiteProperties[] siteProp) {
            double[] intens = new double[nModColumns];
            for (int i = 0; i < intens.Length - 1; i++) {
                intens[i] = ProteinRatiosAndSignificance.GetIntensity(GetEvidence(false, i + 1, peptideMap, rawFileIndices, typeof(MultipletEvidence), siteProp != null ? siteProp[i] : null), GetEvidence(false, i + 1, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), siteProp != null ? siteProp[i] : null), which);
            }
            // The last column uses GetEvidenceGe with intens.Length, so with 3 columns it sums
            // forms with 3 or more copies.
            intens[intens.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(GetEvidenceGe(false, intens.Length, peptideMap, rawFileIndices, typeof(MultipletEvidence), siteProp != null ? siteProp[intens.Length - 1] : null), GetEvidenceGe(false, intens.Length, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), siteProp != null ? siteProp[intens.Length - 1] : null), which);
            return intens;
        }

        /// <summary>
        /// Uses the same column layout as GetIntensityMultiple: exactly 1 and exactly 2 copies,
        /// then 3 or more, all at 0.4999.
        /// </summary>
        public SiteProperties[][] GetSitePropertiesMultiple(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap) {
            SiteProperties[][] intens = new SiteProperties[nModColumns][];
            for (int i = 0; i < intens.Length - 1; i++) {
                intens[i] = GetSiteProperties(false, i + 1, peptideMap, rawFileIndices, null);
            }
            intens[intens.Length - 1] = GetSitePropertiesGe(false, intens.Length, peptideMap, rawFileIndices, null);
            return intens;
        }

        public double[] GetIntensityMultiple(int which, Dictionary<int, IdentifiedPeptide> peptideMap) {
            double[] intens = new double[nModColumns];
            for (int i = 0; i < intens.Length - 1; i++) {
                intens[i] = ProteinRatiosAndSignificance.GetIntensity(GetEvidence(false, i + 1, peptideMap, null, typeof(MultipletEvidence), null), GetEvidence(false, i + 1, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
            }
            intens[intens.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(GetEvidenceGe(false, intens.Length, peptideMap, null, typeof(MultipletEvidence), null), GetEvidenceGe(false, intens.Length, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
            return intens;
        }

        /// <summary>
        /// A single intensity over all forms with at least one copy of umod, localized at 0.4999,
        /// restricted to rawFileIndices.
        /// </summary>
        public double GetIntensity(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap) {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidenceGe(false, 1, peptideMap, rawFileIndices, typeof(MultipletEvidence), null), GetEvidenceGe(false, 1, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), null), which);
        }

        /// <summary>
        /// Intensity of forms without umod; localization is not tested because the count is 0.
        /// </summary>
        public double GetIntensityUnmod(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap) {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidence(false, 0, peptideMap, rawFileIndices, typeof(MultipletEvidence), null), GetEvidence(false, 0, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), null), which);
        }

        public double GetIntensityUnmod(int which, Dictionary<int, IdentifiedPeptide> peptideMap) {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidence(false, 0, peptideMap, null, typeof(MultipletEvidence), null), GetEvidence(false, 0, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
        }

        /// <summary>
        /// Delegates to the razor group's GetRatio. Both outputs are NaN when no razor group is
        /// found. The group's extra outputs s1, s2 and s4 are discarded.
        /// </summary>
        public void GetProteinRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, HashSet<int> rawFileIndices, int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap) {
            int pgid = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (pgid < 0) {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                return;
            }
            ProteinGroup pg = proteinMap[pgid];
            int s1, s2;
            double s4;
            pg.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out s1, out s2, out s4, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, peptideMap);
        }

        /// <summary>
        /// Returns one ratio pair per protein group, in ProtGroupIds order, whether or not the
        /// group is the razor group.
        /// </summary>
        public void GetProteinRatios(BasicCombinedData combinedData, out double[] ratio, out double[] normalizedRatio, HashSet<int> rawFileIndices, int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap) {
            ratio = new double[ProtGroupIds.Count];
            normalizedRatio = new double[ProtGroupIds.Count];
            for (int i = 0; i < ProtGroupIds.Count; i++) {
                int pgid = ProtGroupIds[i];
                ProteinGroup pg = proteinMap[pgid];
                int s1, s2;
                double s4;
                pg.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio[i], out normalizedRatio[i], out s1, out s2, out s4, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, peptideMap);
            }
        }

        public void GetProteinRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap) {
            int pgid = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (pgid < 0) {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                return;
            }
            ProteinGroup pg = proteinMap[pgid];
            int s1, s2;
            double s4;
            pg.GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out s1, out s2, out s4, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, peptideMap);
        }

        public void GetProteinRatios(BasicCombinedData combinedData, out double[] ratios, out double[] normalizedRatios, int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap) {
            ratios = new double[ProtGroupIds.Count];
            normalizedRatios = new double[ProtGroupIds.Count];
            for (int i = 0; i < ratios.Length; i++) {
                int pgid = ProtGroupIds[i];
                ProteinGroup pg = proteinMap[pgid];
                int s1, s2;
                double s4;
                pg.GetRatio(ind1, ind2, combinedData, out ratios[i], out normalizedRatios[i], out s1, out s2, out s4, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, peptideMap);
            }
        }

        /// <summary>
        /// Returns one window per protein group, in ProtGroupIds order.
        /// </summary>
        private string[] GetSequenceWindows(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap) {
            string[] win = new string[ProtGroupIds.Count];
            for (int i = 0; i < win.Length; i++) {
                win[i] = GetSequenceWindow(i, len, proteinSet, proteinMap);
            }
            return win;
        }

        /// <summary>
        /// Centers the window on PosWithinProt for this group, within the group's first forward
        /// protein sequence. If the group has no such sequence, an empty string is returned instead
        /// of a padded window.
        /// </summary>
        private string GetSequenceWindow(int pgInd, int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap) {
            ProteinGroup pg = proteinMap[ProtGroupIds[pgInd]];
            string sequence = pg.GetFirstForwardProteinSequence(proteinSet);
            if (sequence == null)
                return "";
            int pos = PosWithinProt[pgInd];
            return GetSequenceWindow(sequence, pos, len);
        }

        public ushort[][] GetModificationWindow(ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace) {
            return GetModificationWindow(windowLen, proteinSet, proteinMap, peptideMap, out peptideTrace);
        }

        /// <summary>
        /// Starts from the modifications seen on peptides whose best hit localized umod on the
        /// site. It then merges in, offset by offset, the modifications of each group's other
        /// peptides that overlap the window. peptideTrace reflects only the site-containing
        /// peptides.
        /// </summary>
        private ushort[][] GetModificationWindow(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace) {
            ushort[][] mods = GetModsContainingSite(len, out peptideTrace, peptideMap);
            for (int i = 0; i < ProtGroupIds.Count; i++) {
                ushort[][] mods2 = GetModsNotContainingSite(i, len, proteinMap, peptideMap, proteinSet);
                AddMods(mods, mods2);
            }
            return mods;
        }

        /// <summary>
        /// For each offset, takes the union of the existing and the new codes through Concat and
        /// UniqueValues. When mods2 is null, because there is no forward sequence, the existing
        /// array still passes through UniqueValues. Both lists must have the same length of
        /// 2*len+1.
        /// </summary>
        private static void AddMods(IList<ushort[]> mods, IList<ushort[]> mods2) {
            for (int i = 0; i < mods.Count; i++) {
                ushort[] mods3 = mods2 != null ? ArrayUtils.Concat(mods[i], mods2[i]) : mods[i];
                mods[i] = ArrayUtils.UniqueValues(mods3);
            }
        }

        /// <summary>
        /// For one group, looks at the group's peptides that are not among the site's own. Each is
        /// placed in the group's first forward protein sequence. Peptides overlapping pos±len
        /// contribute modifications from the first modification state of each evidence's best hit,
        /// mapped to window offsets. Returns null when there is no forward sequence.
        /// </summary>
        private ushort[][] GetModsNotContainingSite(int pgInd, int len, IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, ProteinSet proteinSet) {
            ProteinGroup pg = proteinMap[ProtGroupIds[pgInd]];
            int pos = PosWithinProt[pgInd];
            string sequence = pg.GetFirstForwardProteinSequence(proteinSet);
            if (sequence == null) return null;
            // start and end are clamped to the protein only for the overlap test. Each residue's
            // offset is range-checked again below.
            int start = pos - len;
            if (start < 0)
                start = 0;
            int end = pos + len;
            if (end > sequence.Length - 1)
                end = sequence.Length - 1;
            HashSet<ushort>[] mods = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < mods.Length; i++) {
                mods[i] = new HashSet<ushort>();
            }
            // Peptides of the site itself are skipped here because GetModsContainingSite already
            // covers them.
            HashSet<int> pepIds = new HashSet<int>(PepIds);

            foreach (int pepId in pg.PeptideIds) {
                if (pepIds.Contains(pepId))
                    continue;
                IdentifiedPeptide pep = peptideMap[pepId];
                string peptideSequence = pep.Sequence;
                // Only the first occurrence in the protein is used to place the peptide.
                int peptideStart = sequence.IndexOf(peptideSequence, StringComparison.InvariantCulture);
                if (peptideStart < 0)
                    continue;
                // peptideEnd is the last protein index covered by the peptide, so the test
                // peptideEnd < start drops a peptide lying wholly before the window.
                int peptideEnd = peptideStart + peptideSequence.Length - 1;
                if (peptideStart > end)
                    continue;
                if (peptideEnd < start)
                    continue;
                foreach (ModificationSpecificPeptide p in pep.ModifcationSpecificPeptides) {
                    foreach (AbstractEvidence e in p.Evidence) {
                        MsmsHit m = e.GetBestScoreMsmsHit();
                        if (m == null) continue;
                        PeptideModificationState mods2 = m.TrueModificationArray[0];
                        if (mods2 == null) continue;
                        for (int i = 0; i < mods2.Length; i++) {
                            // Peptide position i lies at protein index peptideStart+i, and the
                            // window begins at pos-len. For example, with pos 20, len 15,
                            // peptideStart 10 and i 3, protein index 13 maps to offset 3-20+15+10
                            // = 8, which is 13-5.
                            int index = i - pos + len + peptideStart;
                            if (index >= 0 && index < 2 * len + 1) {
                                ushort mod = mods2.GetModificationAt(i);
                                // Positions holding ushort.MaxValue add no code, but the offset's
                                // set still exists and stays empty.
                                if (mod == ushort.MaxValue) continue;
                                mods[index].Add(mod);
                            }
                        }
                    }
                }
            }
            // Each offset's set becomes an array sorted ascending, so the codes come out in a
            // fixed order.
            ushort[][] x = new ushort[mods.Length][];
            for (int i = 0; i < x.Length; i++) {
                x[i] = mods[i].ToArray();
                Array.Sort(x[i]);
            }
            return x;
        }

        /// <summary>
        /// Aligns the window on the site. It uses only evidence whose best hit's first modification
        /// state has umod at PosWithinPep. Every position j of that state goes to offset j-pos+len,
        /// so the site lands at offset len. For example, with pos 3 and len 15, j 0 maps to 12 and
        /// j 3 maps to 15.
        /// </summary>
        private ushort[][] GetModsContainingSite(int len, out bool[] peptideTrace, IDictionary<int, IdentifiedPeptide> peptideMap) {
            HashSet<ushort>[] mods = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < mods.Length; i++) {
                mods[i] = new HashSet<ushort>();
            }
            peptideTrace = new bool[2 * len + 1];

            for (int i = 0; i < PepIds.Count; i++) {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                int pos = PosWithinPep[i];
                foreach (ModificationSpecificPeptide p in pep.ModifcationSpecificPeptides) {
                    foreach (AbstractEvidence e in p.Evidence) {
                        MsmsHit m = e.GetBestScoreMsmsHit();
                        if (m == null) continue;
                        PeptideModificationState mods2 = m.TrueModificationArray[0];
                        if (mods2 == null) continue;
                        // Evidence whose best hit puts a different code at the site position is
                        // skipped entirely. Neither its modifications nor its coverage are
                        // counted.
                        ushort modBest = mods2.GetModificationAt(pos);
                        if (modBest != umod)
                            continue;
                        for (int j = 0; j < mods2.Length; j++) {
                            int ind = j - pos + len;
                            if (ind >= 0 && ind < 2 * len + 1) {
                                // Coverage is marked before the ushort.MaxValue check, so
                                // unmodified positions still count as covered by a peptide.
                                peptideTrace[ind] = true;
                                ushort mod = mods2.GetModificationAt(j);
                                if (mod == ushort.MaxValue) continue;
                                mods[ind].Add(mod);
                            }
                        }
                    }
                }
            }
            ushort[][] x = new ushort[mods.Length][];
            for (int i = 0; i < x.Length; i++) {
                x[i] = mods[i].ToArray();
                Array.Sort(x[i]);
            }
            return x;
        }

        /// <summary>
        /// Returns 2*len+1 characters, padded with '_' where the window runs past either end of the
        /// protein. For example, with a length-10 sequence, pos 2 and len 15, from is -13, giving
        /// 13 underscores. to is 17, giving 8 underscores, with 10 residues in between, 31
        /// characters in total.
        /// </summary>
        private static string GetSequenceWindow(string sequence, int pos, int len) {
            int from = pos - len;
            int add1 = 0;
            if (from < 0) {
                add1 = -from;
                from = 0;
            }
            int to = pos + len;
            int add2 = 0;
            if (to > sequence.Length - 1) {
                add2 = to - sequence.Length + 1;
                to = sequence.Length - 1;
            }
            StringBuilder ss = new StringBuilder();
            for (int i = 0; i < add1; i++) {
                ss.Append("_");
            }
            // When pos lies so far outside the sequence that from or to are out of range,
            // Substring is not called and only padding is emitted.
            if (from >= 0 && from < sequence.Length && to < sequence.Length) {
                ss.Append(sequence.Substring(from, to - from + 1));
            }
            for (int i = 0; i < add2; i++) {
                ss.Append("_");
            }
            return ss.ToString();
        }

        /// <summary>
        /// Replaces the localization entries for exp in all three dictionaries together, so they
        /// always share the same keys. Removing first keeps Dictionary.Add from throwing on a
        /// repeated experiment.
        /// </summary>
        public void AddLocalization(string exp, double prob, double diff, int index) {
            if (expBestLocProb.ContainsKey(exp)) {
                expBestLocProb.Remove(exp);
            }
            if (expBestLocScoreDiff.ContainsKey(exp)) {
                expBestLocScoreDiff.Remove(exp);
            }
            if (expBestLocEvidenceIndex.ContainsKey(exp)) {
                expBestLocEvidenceIndex.Remove(exp);
            }
            expBestLocProb.Add(exp, prob);
            expBestLocScoreDiff.Add(exp, diff);
            expBestLocEvidenceIndex.Add(exp, index);
        }

        /// <summary>
        /// Replaces both best-score indices for exp; removing first keeps a repeated call from
        /// throwing.
        /// </summary>
        public void AddBestScore(string exp, int bestScoreIndex, int bestPepIndex) {
            if (expBestScoreEvidenceIndex.ContainsKey(exp)) {
                expBestScoreEvidenceIndex.Remove(exp);
            }
            expBestScoreEvidenceIndex.Add(exp, bestScoreIndex);
            if (expBestPepEvidenceIndex.ContainsKey(exp)) {
                expBestPepEvidenceIndex.Remove(exp);
            }
            expBestPepEvidenceIndex.Add(exp, bestPepIndex);
        }

        /// <summary>
        /// Returns NaN for an experiment without a localization entry.
        /// </summary>
        public double GetBestP(string exp) {
            return !expBestLocProb.ContainsKey(exp) ? double.NaN : expBestLocProb[exp];
        }

        public double GetBestScoreDiff(string exp) {
            return !expBestLocScoreDiff.ContainsKey(exp) ? double.NaN : expBestLocScoreDiff[exp];
        }

        /// <summary>
        /// Returns the position in the first matching group. It throws when the group is not among
        /// ProtGroupIds.
        /// </summary>
        internal int GetPosWithinProteinGroup(int proteinGroupId) {
            for (int i = 0; i < ProtGroupIds.Count; i++) {
                if (ProtGroupIds[i] == proteinGroupId) {
                    return PosWithinProt[i];
                }
            }
            throw new Exception("Protein group not contained.");
        }

        /// <summary>
        /// Collects the annotations of non-decoy proteins whose sequence contains at least one site
        /// peptide, taken at the protein's index in its group. The HashSet stops repeats, and the
        /// list keeps the first-seen order.
        /// </summary>
        public ProteinAnnotation[] GetProteinAnnotations(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap) {
            int[] pgids = ProtGroupIds.ToArray();
            List<ProteinAnnotation> protIds = new List<ProteinAnnotation>();
            HashSet<ProteinAnnotation> a = new HashSet<ProteinAnnotation>();
            foreach (int id in pgids) {
                ProteinGroup pg = proteinMap[id];
                string[] protIds2 = pg.ProteinIds;
                for (int ij = 0; ij < protIds2.Length; ij++) {
                    MsLib.Data.Protein.Protein p = proteinSet.Get(protIds2[ij]);
                    if (p.Decoy)
                        continue;
                    string prot = p.Sequence;
                    foreach (int pepId in PepIds) {
                        string pept = peptideMap[pepId].Sequence;
                        if (prot.IndexOf(pept, StringComparison.InvariantCulture) >= 0) {
                            ProteinAnnotation ann = pg.GetProteinAnnotation(ij);
                            if (!a.Contains(ann)) {
                                protIds.Add(ann);
                                a.Add(ann);
                            }
                        }
                    }
                }
            }
            return protIds.ToArray();
        }

        /// <summary>
        /// Returns true as soon as any of the site's peptides is marked Reverse.
        /// </summary>
        public bool IsReverse(Dictionary<int, IdentifiedPeptide> peptideMap) {
            foreach (int pepId in PepIds) {
                IdentifiedPeptide pep = peptideMap[pepId];
                if (pep.Reverse)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads peptides from combinedData and returns true only when every peptide is marked
        /// Reverse. It also returns true when PepIds is empty. The peptideMap overload instead
        /// answers whether any peptide is reverse.
        /// </summary>
        public bool IsReverse(BasicCombinedData combinedData) {
            foreach (int pepId in PepIds) {
                IdentifiedPeptide pep = combinedData.GetPeptideAt(pepId);
                if (!pep.Reverse)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as any of the site's peptides is marked as a contaminant.
        /// </summary>
        public bool IsContaminant(Dictionary<int, IdentifiedPeptide> peptideMap) {
            foreach (int pepId in PepIds) {
                IdentifiedPeptide pep = peptideMap[pepId];
                if (pep.Contaminant)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when no razor group is found. Otherwise it returns the site's position in the
        /// razor group found by GetRazorProteinGroupIndex.
        /// </summary>
        public int PosWithinRazorProt(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap) {
            int pgind = GetRazorProteinGroupIndex(peptideMap, proteinMap);
            if (pgind < 0) return -1;
            return PosWithinProt[pgind];
        }

        public string[] GetSequenceWindows(ProteinSet proteinSet, Dictionary<int, ProteinGroup> proteinMap) {
            return GetSequenceWindows(windowLen, proteinSet, proteinMap);
        }

        /// <summary>
        /// MS/MS evidence with nmods or more copies, localized at 0.4999, restricted to
        /// fileIndices.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap) {
            return ToIMsmsEvidence(GetEvidenceGe(false, nmods, peptideMap, fileIndices, typeof(IMsmsEvidence), null));
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(int nmods, IDictionary<int, IdentifiedPeptide> peptideMap) {
            return ToIMsmsEvidence(GetEvidenceGe(false, nmods, peptideMap, null, typeof(IMsmsEvidence), null));
        }

        /// <summary>
        /// Intensity of all forms with at least one copy, localized at 0.4999, over all raw files.
        /// </summary>
        public double GetIntensity(int which, Dictionary<int, IdentifiedPeptide> peptideMap) {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidenceGe(false, 1, peptideMap, null, typeof(MultipletEvidence), null), GetEvidenceGe(false, 1, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
        }

        /// <summary>
        /// Reporter intensities from MS/MS evidence with at least one copy localized at 0.4999 in
        /// the given files. reporterPif and mult are handed to ProteinRatiosAndSignificance
        /// unchanged.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, double reporterPif, IDictionary<int, IdentifiedPeptide> peptideMap) {
            IMsmsEvidence[] evidence = GetMsmsEvidenceRestrictedGe(rawFileIndices, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, evidence, out intens, out intensNotCorrected, out counts);
        }

        public void GetReporterIntensities(int mult, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, double reporterPif, IDictionary<int, IdentifiedPeptide> peptideMap) {
            IMsmsEvidence[] evidence = GetMsmsEvidenceRestrictedGe(1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, evidence, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Returns the distinct counts of modification `mod` in the best hits of the site's
        /// modified MS/MS evidence, sorted ascending. Evidence without a best hit adds nothing.
        /// </summary>
        public int[] GetModCounts(string mod, Dictionary<int, IdentifiedPeptide> peptideMap) {
            HashSet<int> modCounts = new HashSet<int>();
            AbstractEvidence[] ev = GetEvidenceGe(false, 1, peptideMap, null, typeof(IMsmsEvidence), null);
            foreach (AbstractEvidence e in ev) {
                MsmsHit m = e.GetBestScoreMsmsHit();
                if (m != null) {
                    modCounts.Add(m.GetModCount(mod));
                }
            }
            int[] counts = modCounts.ToArray();
            Array.Sort(counts);
            return counts;
        }
    }
}
