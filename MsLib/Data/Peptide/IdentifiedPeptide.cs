/*
 * Builds one peptide sequence's record and gathers its evidence through the modification-specific
 * peptides held in modifiedPeptides, which is keyed by modification counts. Quantities such as
 * MS/MS counts, intensities, ratios and reporter intensities come from walking those peptides'
 * evidence lists. The walk can be filtered by raw file index, and can skip modification states
 * that combinedData does not treat as quantifiable. Protein-level answers (ids, names, razor
 * group, sites) look up each entry of ProteinGroupIds in BasicCombinedData and keep only proteins
 * whose peptide list holds this peptide's Id. Write and the BinaryReader constructor must keep the
 * same field order, and Dispose leaves the instance unusable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Data.Sites;
using MsLib.Search;
using BaseLib.Mol;
using BaseLib.Util;
using BaseLib.Data;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// Mass holds the monoisotopic mass with fixed modifications only; variable modifications live
    /// in the keys and values of modifiedPeptides.
    /// </summary>
    public class IdentifiedPeptide
    {
        public string Sequence { get; private set; }
        public int[] ProteinGroupIds { get; set; }
        public double Mass { get; private set; }
        /// <summary>
        /// Missed-cleavage counts keyed by enzyme name array. Only the constructor and the reader
        /// fill it; GetMissedCleavages returns -1 for an enzyme set that is not stored here.
        /// </summary>
        private readonly Dictionary<EquatableArray<string>, int> missedCleavages = new Dictionary<EquatableArray<string>, int>();
        public bool UniqueProtein { get; set; }
        public bool UniqueGroup { get; set; }
        public int Id { get; set; }
        public bool Reverse { get; set; }
        public bool Contaminant { get; set; }
        /// <summary>
        /// Public and mutable. Keys must compare by value, since lookups and the Write/read round
        /// trip depend on them. Dispose sets it to null, after which nearly every member here
        /// throws.
        /// </summary>
        public Dictionary<PeptideModificationCounts, ModificationSpecificPeptide> modifiedPeptides = new Dictionary<PeptideModificationCounts, ModificationSpecificPeptide>();

        /// <summary>
        /// enzymes and enzymeCuts are read by the same index, so enzymeCuts needs at least
        /// enzymes.Count entries. The mass comes from a temporary Peptide that is given one protein
        /// entry and the fixed modifications before its monoisotopic mass is read.
        /// </summary>
        public IdentifiedPeptide(string sequence, int[] proteinGroupIds, Modification[] fixedModifications, IList<EquatableArray<string>> enzymes, IList<bool> enzymeCuts)
        {
            Sequence = sequence;
            Peptide dummypep = new Peptide(sequence);
            dummypep.AddProtein(1, false, false);
            dummypep.ApplyFixedModifications(fixedModifications);
            Mass = dummypep.MonoIsotopicMass;

            for (int i = 0; i < enzymes.Count; i++)
            {
                if (enzymeCuts[i] && enzymes[i] != null)
                {
                    // Digesting the bare sequence with cleavage allowed everywhere gives the
                    // number of pieces, and one less than that is the missed cleavages. For
                    // example, three fragments give 2. A repeated enzyme key makes Add throw.
                    var bla = DigestionUtil.Digest(sequence, 0, Tables.ToEnzymes(enzymes[i].Array), 0, false).Length - 1;
                    missedCleavages.Add(enzymes[i], bla);
                }
            }

            ProteinGroupIds = proteinGroupIds;
        }

        /// <summary>
        /// Reads fields in exactly the order Write emits them. Any change to one method must be
        /// mirrored in the other or later fields will be misread.
        /// </summary>
        public IdentifiedPeptide(BinaryReader reader)
        {
            Sequence = BaseLib.Util.FileUtils.ReadString(reader);
            Mass = reader.ReadDouble();
            missedCleavages = ReadMissedCleavages(reader);
            int num = reader.ReadInt32();
            ProteinGroupIds = new int[num];
            for (int i = 0; i < ProteinGroupIds.Length; i++)
            {
                ProteinGroupIds[i] = reader.ReadInt32();
            }
            UniqueProtein = reader.ReadBoolean();
            UniqueGroup = reader.ReadBoolean();
            num = reader.ReadInt32();
            for (int i = 0; i < num; i++)
            {
                var w = new PeptideModificationCounts(reader);
                var mp = new ModificationSpecificPeptide(reader);
                modifiedPeptides.Add(w, mp);
            }
            Id = reader.ReadInt32();
            Reverse = reader.ReadBoolean();
            Contaminant = reader.ReadBoolean();
        }

        /// <summary>
        /// Passing null for rawFileIndices counts evidence from all files, because
        /// GetMsmsEvidenceRestricted treats a null filter as no filter.
        /// </summary>
        public int GetMsmsCount(BasicCombinedData combinedData, HashSet<int> rawFileIndices, bool restrictProteinQuantification)
        {
            return ProteinGroup.GetMsmsCount(GetMsmsEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification));
        }

        /// <summary>
        /// Counts both MS/MS evidence and secondary-peptide multiplet evidence, with no
        /// quantifiability restriction. Null rawFileIndices means all files.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices)
        {
            return GetMsmsPlusSecpepEvidence(rawFileIndices).Length > 0;
        }

        private static Dictionary<EquatableArray<string>, int> ReadMissedCleavages(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            var mcl = new Dictionary<EquatableArray<string>, int>();
            for (int i = 0; i < count; i++)
            {
                var enz = new EquatableArray<string>(FileUtils.ReadStringArray(reader));
                var mc = reader.ReadInt32();
                mcl.Add(enz, mc);
            }
            return mcl;
        }

        /// <summary>
        /// Writes the entry count, then each key's string array followed by its integer value,
        /// matching ReadMissedCleavages.
        /// </summary>
        private static void WriteMissedCleavages(Dictionary<EquatableArray<string>, int> x, BinaryWriter writer)
        {
            writer.Write(x.Count);
            foreach (var key in x.Keys)
            {
                FileUtils.Write(key.Array, writer);
                writer.Write(x[key]);
            }
        }

        /// <summary>
        /// Returns the MS/MS hit with the lowest Pep over all evidence, or null when no evidence
        /// has a best hit. On equal Pep the first one found stays selected.
        /// </summary>
        public MsmsHit GetBestPeptideHit()
        {
            // Starting at MaxValue lets any real Pep below it replace the start value.
            double bestHit = double.MaxValue;
            MsmsHit selected = null;
            foreach (AbstractEvidence evi in Evidence)
            {
                var msms = evi.GetBestPepMsmsHit();
                if (msms != null && msms.Pep < bestHit)
                {
                    bestHit = msms.Pep;
                    selected = msms;
                }
            }
            return selected;
        }

        /// <summary>
        /// The field order here is the file format read by the BinaryReader constructor.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            FileUtils.WriteString(Sequence, writer);
            writer.Write(Mass);
            WriteMissedCleavages(missedCleavages, writer);
            writer.Write(ProteinGroupIds.Length);
            foreach (int num in ProteinGroupIds)
            {
                writer.Write(num);
            }
            writer.Write(UniqueProtein);
            writer.Write(UniqueGroup);
            // Each entry is written key first, then value, which is the pairing the reader
            // rebuilds.
            writer.Write(modifiedPeptides.Count);
            foreach (var mrc in modifiedPeptides.Keys)
            {
                mrc.Write(writer);
                modifiedPeptides[mrc].Write(writer);
            }
            writer.Write(Id);
            writer.Write(Reverse);
            writer.Write(Contaminant);
        }

        /// <summary>
        /// Built afresh on every access by concatenating each modification-specific peptide's
        /// evidence in dictionary order, so callers that loop should keep the result rather than
        /// read it again.
        /// </summary>
        public AbstractEvidence[] Evidence
        {
            get
            {
                List<AbstractEvidence> allEvidence = new List<AbstractEvidence>();
                foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
                {
                    foreach (AbstractEvidence ev in mqp.Evidence) allEvidence.Add(ev);
                }
                return allEvidence.ToArray();
            }
        }

        /// <summary>
        /// Evidence ids sorted ascending, so the order does not depend on dictionary order.
        /// </summary>
        public int[] EvidenceIDs
        {
            get
            {
                AbstractEvidence[] evi = Evidence;
                int[] eviarr = new int[evi.Length];
                for (int i = 0; i < eviarr.Length; i++)
                {
                    eviarr[i] = evi[i].Id;
                }
                Array.Sort(eviarr);
                return eviarr;
            }
        }

        internal MultipletEvidence[] GetMultipletEvidence()
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
            {
                foreach (var evi in mqp.MultipletEvidence)
                {
                    l.Add(evi);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// With restrictProteinQuantification set, whole modification-specific peptides whose
        /// modification types combinedData rejects are skipped. When the flag is false,
        /// combinedData is not consulted at all.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(BasicCombinedData combinedData, bool restrictProteinQuantification)
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mqp.Counts.ModificationTypes)) continue;
                foreach (var evi in mqp.MultipletEvidence)
                {
                    l.Add(evi);
                }
            }
            return l.ToArray();
        }

        internal IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(BasicCombinedData combinedData, bool restrictProteinQuantification)
        {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mqp.Counts.ModificationTypes)) continue;
                foreach (var evi in mqp.IsotopeMsmsEvidence)
                {
                    l.Add(evi);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Keeps only isotope evidence flagged IsRequantified, by collecting the indices of those
        /// entries and then taking that subarray.
        /// </summary>
        internal IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(BasicCombinedData combinedData, bool restrictProteinQuantification)
        {
            List<int> quantifiable = new List<int>();
            var evi = GetIsotopeMsmsEvidenceRestricted(combinedData, restrictProteinQuantification);
            for (int index = 0; index < evi.Length; index++)
            {
                IsotopeMsmsEvidence iso = evi[index];
                if (iso.IsRequantified)
                {
                    quantifiable.Add(index);
                }
            }
            int[] indices = quantifiable.ToArray();
            return ArrayUtils.SubArray(evi, indices);
        }

        /// <summary>
        /// Same as the overload above, but the isotope evidence is first limited to rawFileIndices;
        /// a null set means all files.
        /// </summary>
        internal IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(BasicCombinedData combinedData, HashSet<int> fileIndices, bool restrictProteinQuantification)
        {
            List<int> quantifiable = new List<int>();
            var evi = GetIsotopeMsmsEvidenceRestricted(combinedData, fileIndices, restrictProteinQuantification);
            for (int index = 0; index < evi.Length; index++)
            {
                IsotopeMsmsEvidence iso = evi[index];
                if (iso.IsRequantified)
                {
                    quantifiable.Add(index);
                }
            }
            int[] indices = quantifiable.ToArray();
            return ArrayUtils.SubArray(evi, indices);
        }

        /// <summary>
        /// Unlike the MS/MS and isotope helpers, this filter calls fileIndices.Contains without a
        /// null check, so callers pass a real collection.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(BasicCombinedData combinedData, ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mqp.Counts.ModificationTypes)) continue;
                foreach (var evi in mqp.MultipletEvidence)
                {
                    if (fileIndices.Contains(evi.RawFileIndex)) l.Add(evi);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// A null fileIndices keeps evidence from every file. This feeds both the MS/MS count and
        /// the reporter intensities.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(BasicCombinedData combinedData, ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            List<IMsmsEvidence> l = new List<IMsmsEvidence>();
            foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mqp.Counts.ModificationTypes)) continue;
                foreach (var evi in mqp.MsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(evi.RawFileIndex)) l.Add(evi);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Has no quantifiability restriction. It merges MS/MS evidence with secondary-peptide
        /// multiplet evidence, each under the same file filter.
        /// </summary>
        private AbstractEvidence[] GetMsmsPlusSecpepEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
            {
                foreach (AbstractEvidence evi in mqp.MsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(evi.RawFileIndex)) l.Add(evi);
                }
                foreach (var evi in mqp.MultipletSecpepEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(evi.RawFileIndex)) l.Add(evi);
                }
            }
            return l.ToArray();
        }

        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(BasicCombinedData combinedData, ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mqp.Counts.ModificationTypes)) continue;
                foreach (var evi in mqp.IsotopeMsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(evi.RawFileIndex)) l.Add(evi);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// A snapshot of the dictionary values. Evidence and ID listings follow the order of this
        /// array.
        /// </summary>
        public ModificationSpecificPeptide[] ModifcationSpecificPeptides
        {
            get
            {
                return modifiedPeptides.GetValues();
            }
        }

        /// <summary>
        /// Orders the group ids by decreasing peptide count. Counts are negated so that an
        /// ascending order puts larger groups first: counts 5, 12, 3 become -5, -12, -3, and the
        /// group with 12 comes first.
        /// </summary>
        public int[] GetProteinGroupIds(BasicCombinedData combinedData)
        {
            int[] protGrInds = ProteinGroupIds;
            int[] nmpeps = new int[protGrInds.Length];
            for (int index = 0; index < protGrInds.Length; index++)
            {
                ProteinGroup pg = combinedData.GetProteinGroupAt(protGrInds[index]);
                nmpeps[index] = -pg.PeptideIds.Length;
            }
            int[] sortedNmPepsIndices = ArrayUtils.Order(nmpeps);
            return ArrayUtils.SubArray(protGrInds, sortedNmPepsIndices);
        }

        /// <summary>
        /// Takes the first protein id of each group, in ProteinGroupIds order; no reverse or
        /// membership filter is applied here.
        /// </summary>
        public string[] GetLeadingProteinIds(BasicCombinedData combinedData)
        {
            var pgi = ProteinGroupIds;
            var lpid = new string[pgi.Length];
            for (int index = 0; index < pgi.Length; index++)
            {
                var pg = combinedData.GetProteinGroupAt(pgi[index]);
                lpid[index] = pg.ProteinIds[0];
            }
            return lpid;
        }

        /// <summary>
        /// Returns -1 when no count was stored for this enzyme set, either because the enzyme was
        /// not flagged as cutting or was null at construction.
        /// </summary>
        public int GetMissedCleavages(EquatableArray<string> enzymes)
        {
            if (missedCleavages.ContainsKey(enzymes)) return missedCleavages[enzymes];
            return -1;
        }

        public int[] ModifiedPeptideIds
        {
            get
            {
                ModificationSpecificPeptide[] peps = ModifcationSpecificPeptides;
                int[] ids = new int[peps.Length];
                for (int index = 0; index < ids.Length; index++)
                {
                    ids[index] = peps[index].Id;
                }
                return ids;
            }
        }

        /// <summary>
        /// Concatenates the MS/MS hit ids of all evidence and sorts them ascending; an id listed by
        /// two evidence entries appears twice.
        /// </summary>
        public int[] MsmsIDs
        {
            get
            {
                List<int> msmsIds = new List<int>();
                foreach (AbstractEvidence evi in ModifcationSpecificPeptides.SelectMany(w => w.Evidence))
                {
                    msmsIds.AddRange(evi.MsmsHitIds);
                }
                msmsIds.Sort();
                return msmsIds.ToArray();
            }
        }

        /* returns the set of all charges defined in this peptide */
        public int[] Charges
        {
            get
            {
                List<int> charges = new List<int>();
                foreach (ModificationSpecificPeptide mqp in ModifcationSpecificPeptides)
                {
                    charges.AddRange(mqp.Charges);
                }
                // Charges from all modification-specific peptides are pooled first, and
                // UniqueValues removes the repeats.
                return charges.ToArray().UniqueValues();
            }
        }

        /// <summary>
        /// Renumbers protein group ids through the map, keeping their order. Ids missing from the
        /// map are dropped, so the array can shrink, to empty at worst.
        /// </summary>
        public void ApplyProteinGroupIdMapping(Dictionary<int, int> order)
        {
            List<int> npgs = new List<int>();
            foreach (int pg in ProteinGroupIds)
            {
                if (order.ContainsKey(pg))
                    npgs.Add(order[pg]);
            }
            ProteinGroupIds = npgs.ToArray();
        }

        /// <summary>
        /// Lowest Pep across modification-specific peptides. It returns 1 when there are none, or
        /// when none reports a value below MaxValue.
        /// </summary>
        public double GetPep()
        {
            double best = double.MaxValue;
            foreach (ModificationSpecificPeptide msq in ModifcationSpecificPeptides)
            {
                double p = msq.GetPep();
                if (p < best)
                {
                    best = p;
                }
            }
            return best == double.MaxValue ? 1 : best;
        }

        /// <summary>
        /// Highest score across modification-specific peptides, or NaN when there are none. A NaN
        /// score from one peptide never wins, because the comparison with it is false.
        /// </summary>
        public double GetScore()
        {
            double best = double.MinValue;
            foreach (ModificationSpecificPeptide msq in ModifcationSpecificPeptides)
            {
                double p = msq.GetBestScore();
                if (p > best)
                {
                    best = p;
                }
            }
            return best == double.MinValue ? double.NaN : best;
        }

        /// <summary>
        /// Uses all files. which is passed through unchanged, and isotope evidence gets a null file
        /// filter.
        /// </summary>
        public double GetIntensity(BasicCombinedData combinedData, int which, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, restrictProteinQuantification), GetIsotopeMsmsEvidenceRestricted(combinedData, null, restrictProteinQuantification), which);
        }

        public double GetIntensity(BasicCombinedData combinedData, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, restrictProteinQuantification), GetIsotopeMsmsEvidenceRestricted(combinedData, null, restrictProteinQuantification));
        }

        /// <summary>
        /// Both evidence kinds are limited to rawFileIndices, which must not be null because the
        /// multiplet helper calls Contains on it.
        /// </summary>
        public double GetIntensity(BasicCombinedData combinedData, HashSet<int> rawFileIndices, int which, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification), GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification), which);
        }

        public double GetIntensity(BasicCombinedData combinedData, HashSet<int> rawFileIndices, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification), GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification));
        }

        /// <summary>
        /// Isotope evidence is limited to requantified entries before the ratio is computed. ind1,
        /// ind2 and the literal 1 are passed through unchanged to
        /// ProteinRatiosAndSignificance.GetRatio.
        /// </summary>
        public void GetRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, int ind1, int ind2, bool restrictProteinQuantification, bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] mi = GetMultipletEvidenceRestricted(combinedData, restrictProteinQuantification);
            IsotopeMsmsEvidence[] isoi = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mi, isoi, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// File-limited form of GetRatio; rawFileIndices must not be null because of the multiplet
        /// helper.
        /// </summary>
        public void GetRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, bool restrictProteinQuantification, bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] mi = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification);
            IsotopeMsmsEvidence[] isoi = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mi, isoi, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// True as soon as any evidence comes from one of the given files; it stops at the first
        /// match.
        /// </summary>
        internal bool OccursInFiles(HashSet<int> rawFileIndices)
        {
            foreach (var ev in Evidence)
            {
                if (rawFileIndices.Contains(ev.RawFileIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the sites of modification type imod from each protein group whose peptide list
        /// holds this Id. Repeats are removed because one site can be reached through several
        /// groups.
        /// </summary>
        public int[] GetSiteIds(int imod, BasicCombinedData combinedData)
        {
            var sites = new List<int>();
            foreach (int pgi in ProteinGroupIds)
            {
                var si = combinedData.GetProteinGroupAt(pgi).GetSiteIds(imod);
                foreach (int si2 in si)
                {
                    Site site = combinedData.GetSiteAt(si2, imod);
                    if (site.ContainsPeptide(Id))
                        sites.Add(si2);
                }
            }
            return sites.ToArray().UniqueValues();
        }

        /// <summary>
        /// Skips reverse proteins and proteins whose sorted peptide-id list lacks this Id.
        /// BinarySearch needs each PeptideIdsPerProtein entry in ascending order. Because a List is
        /// used, an id in two groups is returned twice.
        /// </summary>
        public string[] GetProteinIds(BasicCombinedData combinedData)
        {
            var protGrInds = ProteinGroupIds;
            var k = new List<string>();
            foreach (int pgi in protGrInds)
            {
                var pg = combinedData.GetProteinGroupAt(pgi);
                string[] ids = pg.ProteinIds;
                for (int i = 0; i < ids.Length; i++)
                {
                    string id = ids[i];
                    if (pg.Reverse[i]) continue;
                    if (Array.BinarySearch(pg.PeptideIdsPerProtein[i], Id) < 0) continue;
                    k.Add(id);
                }
            }
            return k.ToArray();
        }

        /// <summary>
        /// Uses the same reverse and membership filter as GetProteinIds, but drops null or empty
        /// names and removes repeats through a HashSet, so the result order is not defined.
        /// </summary>
        public string[] GetProteinNames(BasicCombinedData combinedData)
        {
            var protGrInds = ProteinGroupIds;
            var k = new HashSet<string>();
            foreach (int pgi in protGrInds)
            {
                var pg = combinedData.GetProteinGroupAt(pgi);
                string[] ids = pg.ProteinIds;
                for (int i = 0; i < ids.Length; i++)
                {
                    if (pg.Reverse[i]) continue;
                    if (Array.BinarySearch(pg.PeptideIdsPerProtein[i], Id) < 0) continue;
                    var an = pg.GetProteinAnnotation(i).ProteinName;
                    if (!String.IsNullOrEmpty(an))
                    {
                        k.Add(an);
                    }
                }
            }
            return k.ToArray();
        }

        /// <summary>
        /// Same filtering as GetProteinNames, applied to FASTA headers; empty headers are left out
        /// and repeats removed.
        /// </summary>
        public string[] GetFastaHeaders(BasicCombinedData combinedData)
        {
            var protGrInds = ProteinGroupIds;
            var k = new HashSet<string>();
            foreach (int pgi in protGrInds)
            {
                var pg = combinedData.GetProteinGroupAt(pgi);
                string[] ids = pg.ProteinIds;
                for (int i = 0; i < ids.Length; i++)
                {
                    if (pg.Reverse[i]) continue;
                    if (Array.BinarySearch(pg.PeptideIdsPerProtein[i], Id) < 0) continue;
                    var an = pg.GetProteinAnnotation(i).FastaHeader;
                    if (!String.IsNullOrEmpty(an))
                    {
                        k.Add(an);
                    }
                }
            }
            return k.ToArray();
        }

        /// <summary>
        /// Same filtering as GetProteinNames, applied to gene names; empty names are left out and
        /// repeats removed.
        /// </summary>
        public string[] GetGeneNames(BasicCombinedData combinedData)
        {
            var protGrInds = ProteinGroupIds;
            var k = new HashSet<string>();
            foreach (int pgi in protGrInds)
            {
                var pg = combinedData.GetProteinGroupAt(pgi);
                string[] ids = pg.ProteinIds;
                for (int i = 0; i < ids.Length; i++)
                {
                    if (pg.Reverse[i]) continue;
                    if (Array.BinarySearch(pg.PeptideIdsPerProtein[i], Id) < 0) continue;
                    var an = pg.GetProteinAnnotation(i).GeneName;
                    if (!String.IsNullOrEmpty(an))
                    {
                        k.Add(an);
                    }
                }
            }
            return k.ToArray();
        }

        /// <summary>
        /// Compares labelIndex with each multiplet's MultipletId in the given file, across all
        /// multiplet evidence with no restriction.
        /// </summary>
        internal bool ContainsMultipletEvidence(int fileIndex, int labelIndex)
        {
            foreach (var mult in GetMultipletEvidence())
            {
                if (mult.RawFileIndex == fileIndex && mult.MultipletId == labelIndex) return true;
            }
            return false;
        }

        /// <summary>
        /// Disposes every value and key, then clears the dictionary and drops it. Any later call
        /// that walks modifiedPeptides will throw.
        /// </summary>
        public void Dispose()
        {
            Sequence = null;
            ProteinGroupIds = null;
            if (modifiedPeptides != null)
            {
                foreach (var k in modifiedPeptides.Keys)
                {
                    modifiedPeptides[k].Dispose();
                    k.Dispose();
                }
                modifiedPeptides.Clear();
                modifiedPeptides = null;
            }
        }

        /// <summary>
        /// Returns the first id in ProteinGroupIds whose group treats this peptide as razor, or -1
        /// if none does. The query is lazy, so groups after the first match are not looked up.
        /// </summary>
        public int GetRazorProteinGroupId(BasicCombinedData combinedData)
        {
            return ProteinGroupIds.Select(w => new {t = w, pg = combinedData.GetProteinGroupAt(w)}).Where(a => a.pg.IsRazor(Id)).Select(a => a.t).DefaultIfEmpty(-1).First();
        }

        /// <summary>
        /// Returns null when no group holds the razor assignment; otherwise it returns the first
        /// protein id of the razor group.
        /// </summary>
        public string GetLeadingRazorProteinId(BasicCombinedData combinedData)
        {
            int rg = GetRazorProteinGroupId(combinedData);
            if (rg < 0) return null;
            var pg = combinedData.GetProteinGroupAt(rg);
            var ids = pg.ProteinIds;
            return ids[0];
        }
        
        /// <summary>
        /// Reporter intensities come only from MS/MS evidence under the file and quantifiability
        /// filters. mult and reporterPif are passed through unchanged.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, bool restrictProteinQuantification, double reporterPif)
        {
            var mspevi = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, mspevi, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// All-files form: it passes a null filter, which the MS/MS helper treats as no filter.
        /// </summary>
        public void GetReporterIntensities(int mult, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, bool restrictProteinQuantification, double reporterPif)
        {
            var mspevi = GetMsmsEvidenceRestricted(combinedData, null, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, mspevi, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// True when any modification type in any key is in mods; an empty set or an empty
        /// dictionary gives false.
        /// </summary>
        public bool HasAnyModification(HashSet<ushort> mods)
        {
            foreach (var mk in modifiedPeptides.Keys)
            {
                foreach (ushort modif in mk.ModificationTypes)
                {
                    if (mods.Contains(modif)) return true;
                }
            }
            return false;
        }
    }
}
