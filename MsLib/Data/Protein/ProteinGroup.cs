/*
 * Holds one protein group: per-protein arrays (ids, annotations, three peptide counts), a peptide
 * id list with a matching razor flag per peptide, site ids per modification slot, and group-level
 * flags and a q-value. The BinaryReader constructor reads fields in exactly the order Write emits
 * them, so a written group reads back field for field. Most queries first turn peptideIds into
 * peptide objects through a caller-supplied id-to-peptide map. They then filter by razor flag,
 * uniqueness, quantifiable modifications and raw file, and pass the gathered evidence to
 * ProteinRatiosAndSignificance for intensities, GetIbaq values, ratios and reporter intensities.
 * Name, header and decoy queries keep only proteins passing IncludeProtein, which compares each
 * protein's total peptide count with the first protein's.
 */
using System;
using System.Linq;

namespace MsLib.Data.Protein {
    /// <summary>
    /// Per-protein arrays (proteinIds, proteinAnnotations and the three count arrays) are indexed
    /// together and must share one length. The per-peptide arrays peptideIds and razorPeptide must
    /// share another. Write and the evidence queries index them in lockstep, so a shorter companion
    /// array throws IndexOutOfRangeException.
    /// </summary>
    public class ProteinGroup {
        /// <summary>
        /// Entry i annotates protein proteinIds[i]. The name and header properties skip null
        /// entries, while GetMarkup and Write expect a non-null annotation at the index they touch.
        /// </summary>
        private MsLib.Sequence.ProteinAnnotation[] proteinAnnotations;
        private string[] proteinIds;
        private int[] peptideCountsAll;    // number of all peptides without considering razors and uniqueness
        private int[] peptideCountsRazor;  // number of peptides distributed to protein
        private int[] peptideCountsUnique; // number of unique peptides assigned to protein
        /// <summary>
        /// Ids of every peptide in the group. They serve as keys into the caller's peptide map and
        /// into BasicCombinedData.GetPeptideAt, and razorPeptide[i] is the flag for peptideIds[i].
        /// </summary>
        private int[] peptideIds;
        /// <summary>
        /// The outer index is a modification slot, the same index as imod in SetSiteIds and j in
        /// GetSitePositions; each inner array lists the site ids for that slot. Write reads its
        /// Length without a null check, so it must be assigned before writing.
        /// </summary>
        public int[][] siteIds;
        /// <summary>
        /// Same layout as siteIds. It may be null, in which case Write swaps in an empty array
        /// before serializing.
        /// </summary>
        public int[][] dependentSiteIds;
        /// <summary>
        /// Stored and restored as a single block through FileUtils.Read2DInt32Array and
        /// FileUtils.Write, after all the other fields.
        /// </summary>
        private int[][] peptideIdsPerProtein;
        /// <summary>
        /// Serialized last, as one block through FileUtils.ReadBooleanArray and FileUtils.Write.
        /// </summary>
        private bool[] reverse;
        /// <summary>
        /// One flag per entry of peptideIds. EmptyRazors clears it and SetRazorPeptide sets it one
        /// peptide at a time. Every evidence query whose quantMode is not All reads it to drop
        /// non-razor peptides.
        /// </summary>
        private bool[] razorPeptide;
        /// <summary>
        /// Starts false for groups built with the parameterless constructor; the binary constructor
        /// overwrites it from the stream.
        /// </summary>
        private bool savedBySite = false;
        private bool isReverse;
        private bool isContaminant;
        /// <summary>
        /// Written and read as a 4-byte single, so it keeps float precision across a round trip.
        /// </summary>
        private float qValue;

        public MsLib.Sequence.ProteinAnnotation[] ProteinAnnotations {
            get { return proteinAnnotations; }
            set { proteinAnnotations = value; }
        }

        public string[] ProteinIds {
            get { return proteinIds; }
            set { proteinIds = value; }
        }

        public int[] PeptideCountsAll {
            get { return peptideCountsAll; }
            set { peptideCountsAll = value; }
        }

        public int[] PeptideCountsRazor {
            get { return peptideCountsRazor; }
            set { peptideCountsRazor = value; }
        }

        public int[] PeptideCountsUnique {
            get { return peptideCountsUnique; }
            set { peptideCountsUnique = value; }
        }

        public int[] PeptideIds {
            get { return peptideIds; }
            set { peptideIds = value; }
        }

        public int[][] PeptideIdsPerProtein {
            get { return peptideIdsPerProtein; }
            set { peptideIdsPerProtein = value; }
        }

        public bool[] Reverse {
            get { return reverse; }
            set { reverse = value; }
        }

        public bool[] RazorPeptide {
            get { return razorPeptide; }
            set { razorPeptide = value; }
        }

        public bool SavedBySite {
            get { return savedBySite; }
            set { savedBySite = value; }
        }

        public bool IsReverse {
            get { return isReverse; }
            set { isReverse = value; }
        }

        public bool IsContaminant {
            get { return isContaminant; }
            set { isContaminant = value; }
        }

        public float QValue {
            get { return qValue; }
            set { qValue = value; }
        }

        /// <summary>
        /// Reads the layout Write produces. The order is: protein count and per-protein records,
        /// peptide count and (id, razor) pairs, siteIds and dependentSiteIds as length-prefixed
        /// jagged arrays, four scalars, then the two FileUtils blocks. Any change to this order
        /// must be made in Write as well, or every later field is read from the wrong bytes.
        /// </summary>
        internal ProteinGroup(System.IO.BinaryReader reader) {
            // This one count sizes all five per-protein arrays, so they start out with equal
            // lengths.
            int n = reader.ReadInt32();
            this.ProteinIds = new string[n];
            this.ProteinAnnotations = new MsLib.Sequence.ProteinAnnotation[n];
            this.PeptideCountsAll = new int[n];
            this.PeptideCountsRazor = new int[n];
            this.PeptideCountsUnique = new int[n];
            for (int i = 0; i < n; i++) {
                this.ProteinIds[i] = BaseLib.Util.FileUtils.ReadString(reader);
                // The annotation reads its own bytes from the stream, between the id string and
                // the three counts, as in Write.
                this.ProteinAnnotations[i] = new MsLib.Sequence.ProteinAnnotation(reader);
                this.PeptideCountsAll[i] = reader.ReadInt32();
                this.PeptideCountsRazor[i] = reader.ReadInt32();
                this.PeptideCountsUnique[i] = reader.ReadInt32();
            }
            // n is reused for the peptide section, and PeptideIds and RazorPeptide get the same
            // length, so each id has a matching razor flag.
            n = reader.ReadInt32();
            this.PeptideIds = new int[n];
            this.RazorPeptide = new bool[n];
            for (int i = 0; i < n; i++) {
                this.PeptideIds[i] = reader.ReadInt32();
                this.RazorPeptide[i] = reader.ReadBoolean();
            }
            // Each modification slot carries its own length prefix, so slots can differ in size,
            // including zero.
            int num = reader.ReadInt32();
            this.siteIds = new int[num][];
            for (int imod = 0; imod < num; imod++) {
                int m = reader.ReadInt32();
                this.siteIds[imod] = new int[m];
                for (int j = 0; j < m; j++) {
                    this.siteIds[imod][j] = reader.ReadInt32();
                }
            }
            // A zero count here yields an empty, non-null dependentSiteIds, which is what Write
            // emits when the field was null.
            num = reader.ReadInt32();
            this.dependentSiteIds = new int[num][];
            for (int imod = 0; imod < num; imod++) {
                int m = reader.ReadInt32();
                this.dependentSiteIds[imod] = new int[m];
                for (int j = 0; j < m; j++) {
                    this.dependentSiteIds[imod][j] = reader.ReadInt32();
                }
            }
            // These four scalars are read in the order SavedBySite, IsReverse, IsContaminant,
            // QValue, matching Write.
            this.SavedBySite = reader.ReadBoolean();
            this.IsReverse = reader.ReadBoolean();
            this.IsContaminant = reader.ReadBoolean();
            // ReadSingle matches the float QValue that Write emits.
            this.QValue = reader.ReadSingle();
            this.PeptideIdsPerProtein = BaseLib.Util.FileUtils.Read2DInt32Array(reader);
            this.Reverse = BaseLib.Util.FileUtils.ReadBooleanArray(reader);
        }

        /// <summary>
        /// Serializes in the order the BinaryReader constructor expects. Loop bounds come from
        /// ProteinIds.Length and PeptideIds.Length, so ProteinAnnotations, the three count arrays
        /// and RazorPeptide must be at least that long.
        /// </summary>
        public void Write(System.IO.BinaryWriter writer) {
            writer.Write(this.ProteinIds.Length);
            for (int i = 0; i < ProteinIds.Length; i++) {
                // Per-protein record: id string, the annotation's own bytes, then the all, razor
                // and unique counts.
                BaseLib.Util.FileUtils.WriteString(this.ProteinIds[i], writer);
                this.ProteinAnnotations[i].Write(writer);
                writer.Write(this.PeptideCountsAll[i]);
                writer.Write(this.PeptideCountsRazor[i]);
                writer.Write(this.PeptideCountsUnique[i]);
            }
            writer.Write(this.PeptideIds.Length);
            // Each peptide is written as an Int32 id followed by its razor flag as one boolean.
            for (int i = 0; i < PeptideIds.Length; i++) {
                writer.Write(this.PeptideIds[i]);
                writer.Write(this.RazorPeptide[i]);
            }
            // siteIds goes out as slot count, then for each slot its length followed by its ids.
            writer.Write(this.siteIds.Length);
            foreach (var ids in this.siteIds) {
                writer.Write(ids.Length);
                foreach (var id in ids) {
                    writer.Write(id);
                }
            }
            // An empty array keeps the length prefix at 0, so the reader gets an empty array and
            // stays in step. This line also replaces the field on this object, so dependentSiteIds
            // is non-null after Write.
            if (this.dependentSiteIds == null) this.dependentSiteIds = new int[0][]; 
            writer.Write(this.dependentSiteIds.Length);
            foreach (var ids in this.dependentSiteIds) {
                writer.Write(ids.Length);
                foreach (var id in ids) {
                    writer.Write(id);
                }
            }
            writer.Write(this.SavedBySite);
            writer.Write(this.IsReverse);
            writer.Write(this.IsContaminant);
            writer.Write(this.QValue);
            // The two FileUtils blocks close the record, read back by Read2DInt32Array and
            // ReadBooleanArray in that order.
            BaseLib.Util.FileUtils.Write(this.PeptideIdsPerProtein, writer);
            BaseLib.Util.FileUtils.Write(this.Reverse, writer);
        }

        /// <summary>
        /// Leaves every array null. ProteinIds, ProteinAnnotations, the count arrays, PeptideIds,
        /// RazorPeptide and siteIds must all be assigned before Write or the query methods are
        /// used.
        /// </summary>
        public ProteinGroup() { }

        /// <summary>
        /// True only when every protein that passes IncludeProtein is a decoy in proteinSet; the
        /// first included forward protein returns false at once. Excluded proteins are never looked
        /// up. For example, with counts 10 and 3 and protein 1 forward, protein 1 is excluded (6
        /// &lt; 10), so the result depends on protein 0 alone. With no proteins the loop does
        /// nothing and the result is true.
        /// </summary>
        public bool CalcDecoy(ProteinSet proteinSet) {
            for (int i = 0; i < proteinIds.Length; i++) {
                if (IncludeProtein(i)) {
                    if (!proteinSet.Get(proteinIds[i]).Decoy) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the id-to-peptide map that the evidence and count methods take, holding exactly
        /// this group's peptides. Dictionary.Add throws ArgumentException if PeptideIds contains
        /// the same id twice.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> GetPeptideMap(MsLib.Data.Peptide.IdentifiedPeptideList peptides) {
            System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap = new System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide>();
            foreach (var pepId in this.PeptideIds) {
                var pep = peptides.Get(pepId);
                peptideMap.Add(pepId, pep);
            }
            return peptideMap;
        }

        /// <summary>
        /// Returns "&gt;" plus the protein id, followed by ", " and the protein name when the
        /// annotation has one. So id A1 with name N gives "&gt;A1, N", and without a name just
        /// "&gt;A1".
        /// </summary>
        public string GetMarkup(int index) {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            str.Append(">" + proteinIds[index]);
            MsLib.Sequence.ProteinAnnotation pro = proteinAnnotations[index];
            if ((pro.HasProteinNames)) {
                str.Append(", " + pro.ProteinName);
            }
            return str.ToString();
        }

        /// <summary>
        /// Whether the protein passes the 50% criterion
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool IncludeProtein(int index) {
            // Doubling the count avoids integer division. With PeptideCountsAll[0] = 9, a protein
            // needs 2*c >= 9, so c >= 5, since 4 gives 8 < 9. The reference is always index 0, so
            // protein 0 passes against itself whenever its count is non-negative. CalcDecoy and
            // every majority, header and name property filter through this test.
            return (2 * this.PeptideCountsAll[index] >= this.PeptideCountsAll[0]);
        }

        /// <summary>
        /// Headers of included proteins with non-null annotations, in protein order. Duplicates are
        /// kept, unlike in ProteinNames and GeneNames.
        /// </summary>
        public string[] FastaHeaders {
            get {
                var list = new System.Collections.Generic.List<string>();
                for (int i = 0; i < this.ProteinAnnotations.Length; i++) {
                    if (IncludeProtein(i) && this.ProteinAnnotations[i] != null) {
                        list.Add(this.ProteinAnnotations[i].FastaHeader);
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Ids of proteins passing IncludeProtein, in stored order. Unlike the annotation
        /// properties, there is no null check here, because only the id array is read.
        /// </summary>
        public string[] MajorityProteinIds {
            get {
                var list = new System.Collections.Generic.List<string>();
                for (int i = 0; i < this.proteinIds.Length; i++) {
                    if (IncludeProtein(i)) {
                        list.Add(this.proteinIds[i]);
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// The HashSet remembers names already emitted while the List keeps first-seen order. Two
        /// included proteins sharing a name therefore give one entry, at the earlier protein's
        /// position.
        /// </summary>
        public string[] ProteinNames {
            get {
                var names = new System.Collections.Generic.HashSet<string>();
                var list = new System.Collections.Generic.List<string>();
                for (int i = 0; i < this.ProteinAnnotations.Length; i++) {
                    if (ProteinAnnotations[i] != null) {
                        if (IncludeProtein(i) && ProteinAnnotations[i].HasProteinNames) {
                            var name = ProteinAnnotations[i].ProteinName;
                            if (!names.Contains(name)) {
                                names.Add(name);
                                list.Add(name);
                            }
                        }
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Same de-duplication scheme as ProteinNames, applied to gene names of included proteins.
        /// </summary>
        public string[] GeneNames {
            get {
                var names = new System.Collections.Generic.HashSet<string>();
                var list = new System.Collections.Generic.List<string>();
                for (int i = 0; i < ProteinAnnotations.Length; i++) {
                    if (ProteinAnnotations[i] != null) {
                        if (IncludeProtein(i) && ProteinAnnotations[i].HasGeneNames) {
                            var name = ProteinAnnotations[i].GeneName;
                            if (!names.Contains(name)) {
                                names.Add(name);
                                list.Add(name);
                            }
                        }
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Returns the first name among included, non-null annotations that have one, in protein
        /// order. Returns the empty string, not null, when none qualifies.
        /// </summary>
        public string ProteinName {
            get {
                for (int i = 0; i < ProteinAnnotations.Length; i++) {
                    if (ProteinAnnotations[i] != null) {
                        if (IncludeProtein(i) && ProteinAnnotations[i].HasProteinNames) {
                            return ProteinAnnotations[i].ProteinName;
                        }
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Same scan as ProteinName but over gene names; the empty string when none qualifies.
        /// </summary>
        public string GeneName {
            get {
                for (int i = 0; i < ProteinAnnotations.Length; i++) {
                    if (ProteinAnnotations[i] != null) {
                        if (IncludeProtein(i) && ProteinAnnotations[i].HasGeneNames) {
                            return ProteinAnnotations[i].GeneName;
                        }
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Checks every non-null annotation without the IncludeProtein filter, so a protein below
        /// the 50% cut can still make this true.
        /// </summary>
        public bool HasKnownMods {
            get {
                foreach (var pro in this.ProteinAnnotations) {
                    if (pro != null) {
                        if (pro.HasKnownMods) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Unfiltered by IncludeProtein, so this can be true while ProteinName returns the empty
        /// string because only excluded proteins carry names.
        /// </summary>
        public bool HasProteinNames {
            get {
                foreach (var pro in this.ProteinAnnotations) {
                    if (pro != null) {
                        if (pro.HasProteinNames) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same unfiltered scan for gene names; can be true while GeneName is the empty string.
        /// </summary>
        public bool HasGeneNames {
            get {
                foreach (var pro in this.ProteinAnnotations) {
                    if (pro != null) {
                        if (pro.HasGeneNames) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Multiplies the GetPep values of every peptide in the group, looked up through cData.
        /// Peptides with 0.1 and 0.05 give 0.005, and a group with no peptides gives 1. Razor flags
        /// play no part here.
        /// </summary>
        public double GetPep(MsLib.Search.BasicCombinedData cData) {
            double pep = 1;
            foreach (var pepId in this.PeptideIds) {
                var ipep = cData.GetPeptideAt(pepId);
                pep *= ipep.GetPep();
            }
            return pep;
        }

        /// <summary>
        /// One value per entry of PeptideIds, in the same order, so peps[i] belongs to
        /// PeptideIds[i].
        /// </summary>
        public double[] GetPeptidePeps(MsLib.Search.BasicCombinedData cData) {
            double[] peps = new double[this.PeptideIds.Length];
            for (int i = 0; i < this.PeptideIds.Length; i++) {
                var ipep = cData.GetPeptideAt(this.PeptideIds[i]);
                peps[i] = ipep.GetPep();
            }
            return peps;
        }

        /// <summary>
        /// Only razor peptides, in PeptideIds order. The result is shorter than PeptideIds when
        /// some flags are false, and empty after EmptyRazors.
        /// </summary>
        public double[] GetRazorPeptidePeps(MsLib.Search.BasicCombinedData cData) {
            System.Collections.Generic.List<double> peps = new System.Collections.Generic.List<double>();
            for (int i = 0; i < this.PeptideIds.Length; i++) {
                if (this.RazorPeptide[i]) {
                    var ipep = cData.GetPeptideAt(this.PeptideIds[i]);
                    peps.Add(ipep.GetPep());
                }
            }
            return peps.ToArray();
        }

        /// <summary>
        /// Sum of peptide scores over all peptides, razor or not; 0 for a group without peptides.
        /// </summary>
        public double GetScore(MsLib.Search.BasicCombinedData combinedData) {
            double score = 0;
            foreach (var pepId in this.PeptideIds) {
                score += combinedData.GetPeptideAt(pepId).GetScore();
            }
            return score;
        }

        /// <summary>
        /// Walks the group's peptides in PeptideIds order and applies filters in turn. With a
        /// quantMode other than All, non-razor peptides are dropped; with Unique, peptides whose
        /// UniqueGroup is false are dropped as well. MultipletEvidence is then gathered from each
        /// remaining modification-specific form, from every raw file.
        /// </summary>
        public MsLib.Data.Evidence.MultipletEvidence[] GetMultipletEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var isoEvidence = new System.Collections.Generic.List<MsLib.Data.Evidence.MultipletEvidence>();
            // SubArray preserves PeptideIds order, so position i here lines up with
            // razorPeptide[i].
            var peptides = this.SubArray(peptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !razorPeptide[i]) {
                    continue;
                }
                var pep = peptides[i];
                // This test runs after the razor test, so Unique mode keeps only peptides that are
                // both razor and unique to the group.
                if (quantMode == QuantMode.Unique && !pep.UniqueGroup) {
                    continue;
                }
                // With counterparts off, a single form with non-quantifiable modifications removes
                // the whole peptide; with counterparts on, only that form is dropped, in the loop
                // below. For example, a peptide with an unmodified form and a form carrying a
                // non-quantifiable modification contributes nothing with useCounterparts false,
                // but contributes the unmodified form's evidence with useCounterparts true.
                if (!useCounterparts) {
                    bool skip = false;
                    foreach (var modpep in pep.ModifcationSpecificPeptides) {
                        // When restrictProteinQuantification is false this condition never holds,
                        // so the pre-check never skips anything.
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) {
                        continue;
                    }
                }
                // Per-form filter: drops just the forms whose modification types combinedData does
                // not accept as quantifiable.
                foreach (var modpep in pep.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                        continue;
                    }
                    foreach (var isoPep in modpep.MultipletEvidence) {
                        isoEvidence.Add(isoPep);
                    }
                }
            }
            return isoEvidence.ToArray();
        }

        /// <summary>
        /// Applies the same peptide and modification filtering as the multiplet query, collecting
        /// each form's MsmsEvidence instead. The reporter-intensity methods and GetMsmsCount build
        /// on the result.
        /// </summary>
        public MsLib.Data.Evidence.IMsmsEvidence[] GetMsmsEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var isoEvidence = new System.Collections.Generic.List<MsLib.Data.Evidence.IMsmsEvidence>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !razorPeptide[i]) {
                    continue;
                }
                var pep = peptides[i];
                if (quantMode == QuantMode.Unique && !pep.UniqueGroup) {
                    continue;
                }
                if (!useCounterparts) {
                    bool skip = false;
                    foreach (var modpep in pep.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) {
                        continue;
                    }
                }
                foreach (var modpep in pep.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                        continue;
                    }
                    foreach (var isoPep in modpep.MsmsEvidence) {
                        isoEvidence.Add(isoPep);
                    }
                }
            }
            return isoEvidence.ToArray();
        }

        /// <summary>
        /// Applies the same filtering a third time, collecting IsotopeMsmsEvidence from every raw
        /// file. GetQuantifiableIsotopeMsmsEvidenceRestricted narrows this result further.
        /// </summary>
        public MsLib.Data.Evidence.IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var isoEvidence = new System.Collections.Generic.List<MsLib.Data.Evidence.IsotopeMsmsEvidence>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !razorPeptide[i]) {
                    continue;
                }
                var pep = peptides[i];
                if (quantMode == QuantMode.Unique && !pep.UniqueGroup) {
                    continue;
                }
                if (!useCounterparts) {
                    bool skip = false;
                    foreach (var modpep in pep.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) {
                        continue;
                    }
                }
                foreach (var modpep in pep.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                        continue;
                    }
                    foreach (var isoPep in modpep.IsotopeMsmsEvidence) {
                        isoEvidence.Add(isoPep);
                    }
                }
            }
            return isoEvidence.ToArray();
        }

        /// <summary>
        /// Keeps only isotope evidence whose IsRequantified is true, in order, by collecting the
        /// matching indices and passing them to ArrayUtils.SubArray. The ratio methods use this
        /// narrowed set, while GetIntensity and GetIbaq take the full isotope set.
        /// </summary>
        private MsLib.Data.Evidence.IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var indices = new System.Collections.Generic.List<int>();
            var evidence = GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            for (int i = 0; i < evidence.Length; i++) {
                var sd = evidence[i];
                if (sd.IsRequantified) {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return BaseLib.Util.ArrayUtils.SubArray(evidence, inds);
        }


        /// <summary>
        /// File-restricted variant of the multiplet query. After the same filters, each evidence is
        /// kept only if its RawFileIndex is in fileIndices. A null fileIndices keeps evidence from
        /// every file, which makes it equivalent to the overload without a file set.
        /// </summary>
        public MsLib.Data.Evidence.MultipletEvidence[] GetMultipletEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var isoEvidence = new System.Collections.Generic.List<MsLib.Data.Evidence.MultipletEvidence>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !razorPeptide[i]) {
                    continue;
                }
                var pep = peptides[i];
                if (quantMode == QuantMode.Unique && !pep.UniqueGroup) {
                    continue;
                }
                if (!useCounterparts) {
                    bool skip = false;
                    foreach (var modpep in pep.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) {
                        continue;
                    }
                }
                foreach (var modpep in pep.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                        continue;
                    }
                    foreach (var isoPep in modpep.MultipletEvidence) {
                        var ind = isoPep.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(ind)) {
                            isoEvidence.Add(isoPep);
                        }
                    }
                }
            }
            return isoEvidence.ToArray();
        }

        /// <summary>
        /// File-restricted MS/MS query: the same filters, then RawFileIndex membership, where a
        /// null fileIndices admits all files.
        /// </summary>
        public MsLib.Data.Evidence.IMsmsEvidence[] GetMsmsEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var isoEvidence = new System.Collections.Generic.List<MsLib.Data.Evidence.IMsmsEvidence>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !razorPeptide[i]) {
                    continue;
                }
                var pep = peptides[i];
                if (quantMode == QuantMode.Unique && !pep.UniqueGroup) {
                    continue;
                }
                if (!useCounterparts) {
                    bool skip = false;
                    foreach (var modpep in pep.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) {
                        continue;
                    }
                }
                foreach (var modpep in pep.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                        continue;
                    }
                    foreach (var evidence in modpep.MsmsEvidence) {
                        var ind = evidence.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(ind)) {
                            isoEvidence.Add(evidence);
                        }
                    }
                }
            }
            return isoEvidence.ToArray();
        }

        /// <summary>
        /// Gathers MS/MS evidence and MultipletSecpepEvidence of the selected peptides for the
        /// given files, where null means all files. The razor and uniqueness filters apply, but
        /// there is no modification check. The foreach casts each MsmsEvidence item to
        /// AbstractEvidence, so an item of another type throws InvalidCastException.
        /// </summary>
        private MsLib.Data.Evidence.AbstractEvidence[] GetMsmsPlusSecpepEvidence(System.Collections.Generic.ICollection<int> fileIndices, QuantMode quantMode, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var isoEvidence = new System.Collections.Generic.List<MsLib.Data.Evidence.AbstractEvidence>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !razorPeptide[i]) {
                    continue;
                }
                var pep = peptides[i];
                if (quantMode == QuantMode.Unique && !pep.UniqueGroup) {
                    continue;
                }
                foreach (var modpep in pep.ModifcationSpecificPeptides) {
                    foreach (MsLib.Data.Evidence.AbstractEvidence evidence in modpep.MsmsEvidence) {
                        var ind = evidence.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(ind)) {
                            isoEvidence.Add(evidence);
                        }
                    }
                    foreach (var evidence in modpep.MultipletSecpepEvidence) {
                        var ind = evidence.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(ind)) {
                            isoEvidence.Add(evidence);
                        }
                    }
                }
            }
            return isoEvidence.ToArray();
        }

        /// <summary>
        /// Returns the distinct sequences of peptides that have at least one evidence in a file of
        /// fileIndices, with no razor or uniqueness filter. The query emits a peptide once per
        /// matching evidence, and the HashSet collapses the repeats. Contains is called on
        /// fileIndices directly, so it must be non-null.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> GetPeptideSequences(System.Collections.Generic.ICollection<int> fileIndices, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var set = new System.Collections.Generic.HashSet<string>();
            var peps = this.SubArray(peptideIds, peptideMap);
            var query = from p in peps
                        from mp in p.ModifcationSpecificPeptides
                        from se in mp.Evidence
                        let ind = se.RawFileIndex
                        where fileIndices.Contains(ind)
                        select p;
            foreach (var pp in query) {
                set.Add(pp.Sequence);
            }
            return set.ToArray();
        }

        /// <summary>
        /// File-restricted isotope query with the same filters as the others. Here
        /// fileIndices.Contains is reached without a null test, so callers pass a set rather than
        /// null.
        /// </summary>
        public MsLib.Data.Evidence.IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var isoEvidence = new System.Collections.Generic.List<MsLib.Data.Evidence.IsotopeMsmsEvidence>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !razorPeptide[i]) {
                    continue;
                }
                var pep = peptides[i];
                if (quantMode == QuantMode.Unique && !pep.UniqueGroup) {
                    continue;
                }
                if (!useCounterparts) {
                    bool skip = false;
                    foreach (var modpep in pep.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) {
                        continue;
                    }
                }
                foreach (var modpep in pep.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(modpep.Counts.ModificationTypes)) {
                        continue;
                    }
                    foreach (var isoPep in modpep.IsotopeMsmsEvidence) {
                        var ind = isoPep.RawFileIndex;
                        if (fileIndices.Contains(ind)) {
                            isoEvidence.Add(isoPep);
                        }
                    }
                }
            }
            return isoEvidence.ToArray();
        }

        /// <summary>
        /// File-restricted form of the IsRequantified narrowing, used by the GetRatio overloads
        /// that take raw file indices.
        /// </summary>
        private MsLib.Data.Evidence.IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var indices = new System.Collections.Generic.List<int>();
            var evidence = GetIsotopeMsmsEvidenceRestricted(combinedData, fileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            for (int i = 0; i < evidence.Length; i++) {
                var sd = evidence[i];
                if (sd.IsRequantified) {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return BaseLib.Util.ArrayUtils.SubArray(evidence, inds);
        }

        /// <summary>
        /// Every evidence of every peptide, in peptide order, with no razor, uniqueness,
        /// modification or file filter. Evidence shared by two peptides would appear twice.
        /// </summary>
        public MsLib.Data.Evidence.AbstractEvidence[] GetEvidence(System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var evidenceList = new System.Collections.Generic.List<MsLib.Data.Evidence.AbstractEvidence>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            foreach (var pep in peptides) {
                foreach (var e in pep.Evidence) {
                    evidenceList.Add(e);
                }
            }
            return evidenceList.ToArray();
        }

        /// <summary>
        /// Concatenates each peptide's ModifiedPeptideIds in peptide order without removing
        /// duplicates.
        /// </summary>
        public int[] GetModifiedPeptideIds(System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var list = new System.Collections.Generic.List<int>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            foreach (var pep in peptides) {
                foreach (var s in pep.ModifiedPeptideIds) {
                    list.Add(s);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Ids of each peptide's evidence, in the same order GetEvidence returns the evidence
        /// itself.
        /// </summary>
        public int[] GetEvidenceIds(System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var list = new System.Collections.Generic.List<int>();
            var peptides = SubArray(peptideIds, peptideMap);
            foreach (var pep in peptides) {
                foreach (var f in pep.Evidence) {
                    list.Add(f.Id);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Flattens MsmsHitIds across every evidence of every peptide, again without filters or
        /// de-duplication.
        /// </summary>
        public int[] GetMsmsIds(System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var list = new System.Collections.Generic.List<int>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            foreach (var pep in peptides) {
                foreach (var e in pep.Evidence) {
                    foreach (var s in e.MsmsHitIds) {
                        list.Add(s);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gives at most one id per peptide, the best hit's id. Peptides where GetBestPeptideHit
        /// returns null are skipped, so the result can be shorter than PeptideIds.
        /// </summary>
        public int[] GetBestMsmsIds(System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var list = new System.Collections.Generic.List<int>();
            var peptides = this.SubArray(peptideIds, peptideMap);
            foreach (var pep in peptides) {
                var hit = pep.GetBestPeptideHit();
                if (hit != null) {
                    list.Add(hit.Id);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Maps ids to peptide objects by position, so result[i] is the peptide for peptideIds[i].
        /// An id missing from peptideMap throws KeyNotFoundException. The parameter shares the
        /// field's name, and every call in this class passes the field.
        /// </summary>
        private MsLib.Data.Peptide.IdentifiedPeptide[] SubArray(System.Collections.Generic.IList<int> peptideIds, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var peps = new MsLib.Data.Peptide.IdentifiedPeptide[peptideIds.Count];
            for (int i = 0; i < peps.Length; i++) {
                peps[i] = peptideMap[peptideIds[i]];
            }
            return peps;
        }

        /// <summary>
        /// Total MS/MS hits over the filtered MS/MS evidence of the given files; a null set counts
        /// all files.
        /// </summary>
        public int GetMsmsCount(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> rawFileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            return GetMsmsCount(GetMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap));
        }

        /// <summary>
        /// Sums MsmsHits.Count over items that are AbstractEvidence; other IMsmsEvidence
        /// implementations add nothing. Two evidences with 3 and 2 hits give 5, and an empty
        /// sequence gives 0.
        /// </summary>
        internal static int GetMsmsCount(System.Collections.Generic.IEnumerable<MsLib.Data.Evidence.IMsmsEvidence> evidences) {
            int count = 0;
            foreach (var isoPep in evidences) {
                if (isoPep is MsLib.Data.Evidence.AbstractEvidence) {
                    count += ((MsLib.Data.Evidence.AbstractEvidence)isoPep).MsmsHits.Count;
                }
            }
            return count;
        }

        /// <summary>
        /// Gathers multiplet and isotope MS/MS evidence with identical filters and files, converts
        /// both to AbstractEvidence arrays with Cast, and lets
        /// ProteinRatiosAndSignificance.GetIntensity combine them for index which.
        /// </summary>
        public double GetIntensity(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> rawFileIndices, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            return ProteinRatiosAndSignificance.GetIntensity(this.GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap).Cast<MsLib.Data.Evidence.AbstractEvidence>().ToArray(), this.GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap).Cast<MsLib.Data.Evidence.AbstractEvidence>().ToArray(), which);
        }

        /// <summary>
        /// Passes both evidence sets, unnarrowed by IsRequantified, with pepCount, a, b, logFit and
        /// enhanced unchanged to ProteinRatiosAndSignificance.GetIbaq, which does the calculation.
        /// </summary>
        public double GetIbaq(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> rawFileIndices, int which, int pepCount, double a, double b, bool logFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap, bool enhanced = false) {
            return ProteinRatiosAndSignificance.GetIbaq(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap), GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap), which, pepCount, a, b, logFit, enhanced);
        }

        /// <summary>
        /// All-files form of GetIntensity: the same two evidence sets, taken from every raw file.
        /// </summary>
        public double GetIntensity(MsLib.Search.BasicCombinedData combinedData, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            MsLib.Data.Evidence.MultipletEvidence[] multipletEvidence = this.GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            MsLib.Data.Evidence.IsotopeMsmsEvidence[] isotopeMsmsEvidence = this.GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIntensity(multipletEvidence.Cast<MsLib.Data.Evidence.AbstractEvidence>().ToArray(), isotopeMsmsEvidence.Cast<MsLib.Data.Evidence.AbstractEvidence>().ToArray(), which);
        }

        /// <summary>
        /// All-files form of GetIbaq, forwarding the same parameters.
        /// </summary>
        public double GetIbaq(MsLib.Search.BasicCombinedData combinedData, int which, int pepCount, double a, double b, bool logFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap, bool enhanced = false) {
            MsLib.Data.Evidence.MultipletEvidence[] multipletEvidence = this.GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            MsLib.Data.Evidence.IsotopeMsmsEvidence[] isotopeMsmsEvidence = this.GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIbaq(multipletEvidence, isotopeMsmsEvidence, which, pepCount, a, b, logFit, enhanced);
        }

        /// <summary>
        /// True when GetMsmsPlusSecpepEvidence finds at least one item for these files under
        /// quantMode's razor and uniqueness rules.
        /// </summary>
        public bool IsIdentifiedByMsms(System.Collections.Generic.HashSet<int> rawFileIndices, MsLib.Search.BasicCombinedData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            return this.GetMsmsPlusSecpepEvidence(rawFileIndices, quantMode, peptideMap).Length > 0;
        }

        /// <summary>
        /// Convenience overload that runs the full file-restricted GetRatio and discards its
        /// RatioEstimation output.
        /// </summary>
        public void GetRatio(int ind1, int ind2, System.Collections.Generic.HashSet<int> rawFileIndices, MsLib.Search.BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            MsLib.Data.Protein.RatioEstimation ratioEstimation;
            GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, peptideMap, out ratioEstimation);
        }

        /// <summary>
        /// Ratio between indices ind1 and ind2, from multiplet evidence plus only the requantified
        /// isotope evidence in the given files. minRatioCount and advancedRatios go through to
        /// ProteinRatiosAndSignificance.GetRatio, which fills every out value.
        /// </summary>
        public void GetRatio(int ind1, int ind2, System.Collections.Generic.HashSet<int> rawFileIndices, MsLib.Search.BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap, out MsLib.Data.Protein.RatioEstimation ratioEstimation) {
            MsLib.Data.Evidence.MultipletEvidence[] evidence = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            MsLib.Data.Evidence.IsotopeMsmsEvidence[] ievidence = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence, ievidence, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// All-files convenience overload that discards the RatioEstimation output.
        /// </summary>
        public void GetRatio(int ind1, int ind2, MsLib.Search.BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            MsLib.Data.Protein.RatioEstimation ratioEstimation;
            GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, peptideMap, out ratioEstimation);
        }

        /// <summary>
        /// Same as the file-restricted GetRatio, but both evidence sets come from every raw file.
        /// </summary>
        public void GetRatio(int ind1, int ind2, MsLib.Search.BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap, out MsLib.Data.Protein.RatioEstimation ratioEstimation) {
            MsLib.Data.Evidence.MultipletEvidence[] evidence = GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            MsLib.Data.Evidence.IsotopeMsmsEvidence[] ievidence = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evidence, ievidence, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// Reporter intensities come from MS/MS evidence alone, filtered like the other queries and
        /// limited to the given files. reporterPif and mult are forwarded, and the three out arrays
        /// are filled by ProteinRatiosAndSignificance.
        /// </summary>
        public void GetReporterIntensities(int mult, System.Collections.Generic.HashSet<int> rawFileIndices, MsLib.Search.BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, double reporterPif, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var evidence = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, evidence, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// All-files form of GetReporterIntensities.
        /// </summary>
        public void GetReporterIntensities(int mult, MsLib.Search.BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, double reporterPif, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var evidence = GetMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(reporterPif, mult, evidence, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Returns the number of proteins in the group
        /// </summary>
        public int ProteinCount {
            // Equals the length of every per-protein array as long as they are kept parallel.
            get { return this.ProteinIds.Length; }
        }

        /// <summary>
        /// True if any modification slot holds at least one site id; dependentSiteIds is not
        /// consulted.
        /// </summary>
        public bool HasSite {
            get {
                foreach (var siteIds in this.siteIds) {
                    if (siteIds.Length > 0) {
                        return true;
                    }
                }
                
                return false;
            }
        }

        /// <summary>
        /// Counts all peptides, razor or not, over all files.
        /// </summary>
        public int GetPeptideCount() {
            return peptideIds.Length;
        }

        /// <summary>
        /// Counts peptides that OccursInFiles reports as present in rawFileIndices; each id must be
        /// in peptideMap.
        /// </summary>
        public int GetPeptideCount(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> rawFileIndices, System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            int count = 0;
            foreach (var pepId in peptideIds) {
                var pep = peptideMap[pepId];
                if (pep.OccursInFiles(rawFileIndices)) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts peptides whose UniqueGroup is true, over all files and regardless of razor flags.
        /// </summary>
        public int GetUniquePeptideCount(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            int count = 0;
            foreach (var pepId in peptideIds) {
                if (peptideMap[pepId].UniqueGroup) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts the razor flags set across peptideIds.Length positions; the result is 0 after
        /// EmptyRazors.
        /// </summary>
        public int GetQuantPeptideCount() {
            int count = 0;
            for (int i = 0; i < peptideIds.Length; i++) {
                if (razorPeptide[i]) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts peptides that are both unique to the group and present in the given files.
        /// </summary>
        public int GetUniquePeptideCount(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> rawFileIndices, System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            int count = 0;
            foreach (var pepId in peptideIds) {
                var pep = peptideMap[pepId];
                if (pep.UniqueGroup && pep.OccursInFiles(rawFileIndices)) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts razor peptides that also occur in the given files. The flag and the map entry are
        /// matched by the same position i.
        /// </summary>
        public int GetRazorPeptideCount(MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> rawFileIndices, System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            int count = 0;
            for (int i = 0; i < peptideIds.Length; i++) {
                var pep = peptideMap[peptideIds[i]];
                if (razorPeptide[i] && pep.OccursInFiles(rawFileIndices)) {
                    count++;
                }
            }
            return count;
        }

        public string GetProteinId(int i) {
            return proteinIds[i];
        }

        /// <summary>
        /// Returns the sequence of the first protein that is not a decoy, or null if there is none.
        /// </summary>
        /// <returns></returns>
        public string GetFirstForwardProteinSequence(ProteinSet set) {
            // Scans in stored protein order, so the first non-decoy protein wins even if it fails
            // IncludeProtein.
            foreach (var id in this.proteinIds) {
                var protein = set.Get(id);
                if (!protein.Decoy) {
                    return protein.Sequence;
                }
            }
            return null;
        }

        /// <summary>
        /// Coverage of the first forward protein's sequence by the razor peptides' sequences.
        /// Returns 0.0 when there is no forward protein or its sequence is empty, and that check
        /// also keeps CalcSequenceCoverage from dividing by a zero length.
        /// </summary>
        public double CalcRazorSequenceCoverage(ProteinSet set, MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            for (int i = 0; i < peptideIds.Length; i++) {
                if (razorPeptide[i]) {
                    var pep = peptideMap[peptideIds[i]];
                    list.Add(pep.Sequence);
                }
            }
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0.0 : CalcSequenceCoverage(sequence, list);
        }

        /// <summary>
        /// Same as the razor coverage but over peptides whose UniqueGroup is true.
        /// </summary>
        public double CalcUniqueSequenceCoverage(ProteinSet set, MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            foreach (var pepId in this.peptideIds) {
                var pep = peptideMap[pepId];
                if (pep.UniqueGroup) {
                    list.Add(pep.Sequence);
                }
            }
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0.0 : CalcSequenceCoverage(sequence, list);
        }

        /// <summary>
        /// Uses every peptide's sequence. Repeated sequences just mark the same residues again and
        /// do not change the result.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            string[] seqs = new string[this.peptideIds.Length];
            for (int i = 0; i < seqs.Length; i++) {
                var pep = peptideMap[this.peptideIds[i]];
                seqs[i] = pep.Sequence;
            }
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0.0 : CalcSequenceCoverage(sequence, seqs);
        }

        /// <summary>
        /// Sequences come from GetPeptideSequences, so only peptides with evidence in
        /// rawFileIndices count, and the set must be non-null.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, MsLib.Search.BasicCombinedData combinedData, System.Collections.Generic.HashSet<int> rawFileIndices, System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap) {
            var seqs = this.GetPeptideSequences(rawFileIndices, peptideMap);
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0.0 : CalcSequenceCoverage(sequence, seqs);
        }

        /// <summary>
        /// Looks up protein 0 only and divides its MolecularWeight by 1000, so 52340 becomes 52.34.
        /// </summary>
        public double CalcMolecularWeight(ProteinSet set) {
            var pro = set.Get(this.proteinIds[0]);
            return pro.MolecularWeight / 1000.0;
        }

        /// <summary>
        /// Returns the length of each protein in stored protein order, one lookup in set per
        /// protein.
        /// </summary>
        public int[] GetSequenceLengths(ProteinSet set) {
            int[] lengths = new int[proteinIds.Length];
            for (int i = 0; i < lengths.Length; i++) {
                lengths[i] = set.Get(proteinIds[i]).Length;
            }
            return lengths;
        }

        /// <summary>
        /// Marks each residue of sequence covered by any occurrence of any peptide, then returns
        /// the covered share as a percentage with one decimal. The sequence must be non-empty,
        /// which every caller in this class checks first.
        /// </summary>
        public static double CalcSequenceCoverage(string sequence, System.Collections.Generic.IEnumerable<string> seqs) {
            bool[] covered = new bool[sequence.Length];
            foreach (var current in seqs) {
                // Each start index returned marks current.Length residues. Overlapping peptides
                // mark a residue only once, so the result cannot exceed 100.
                int[] inds = BaseLib.Util.StringUtils.AllIndicesOf(sequence, current);
                foreach (var start in inds) {
                    for (int i = 0; i < current.Length; i++) {
                        covered[start + i] = true;
                    }
                }
            }
            double coveredCount = 0;
            foreach (var cov in covered) {
                if (cov) {
                    coveredCount++;
                }
            }
            // Worked examples: 37 covered of 200 gives 37*1000/200 = 185, rounded to 185 and
            // divided by 10, giving 18.5. 3 of 7 gives 428.57, rounded to 429, giving 42.9.
            // Math.Round rounds a .5 to even, so 1 of 16 gives 62.5, rounded to 62, giving 6.2.
            return System.Math.Round((coveredCount * 1000.0 / covered.Length)) / 10.0;
        }

        /// <summary>
        /// Replaces the site list for modification slot imod. siteIds must already have that slot,
        /// because this does not grow the array.
        /// </summary>
        public void SetSiteIds(int[] ids, int imod) {
            siteIds[imod] = ids;
        }

        /// <summary>
        /// Same as SetSiteIds for dependentSiteIds, which must be non-null and already have slot
        /// imod.
        /// </summary>
        public void SetDependentSiteIds(int[] ids, int imod) {
            dependentSiteIds[imod] = ids;
        }

        /// <summary>
        /// Returns the stored array itself, so changes through it show up in this group.
        /// </summary>
        public int[] GetSiteIds(int imod) {
            return siteIds[imod];
        }

        public MsLib.Sequence.ProteinAnnotation GetProteinAnnotation(int i) {
            return proteinAnnotations[i];
        }

        /// <summary>
        /// Flags the first position whose id equals pepId and throws when the id is not in the
        /// group. Together with EmptyRazors this lets razor flags be reassigned one peptide at a
        /// time.
        /// </summary>
        public void SetRazorPeptide(int pepId) {
            for (int i = 0; i < peptideIds.Length; i++) {
                if (peptideIds[i] == pepId) {
                    razorPeptide[i] = true;
                    return;
                }
            }
            throw new Exception("Peptide not found.");
        }

        /// <summary>
        /// ind is a position in PeptideIds, not a peptide id; IsRazor takes an id instead.
        /// </summary>
        public bool IsRazorPep(int ind) {
            return razorPeptide[ind];
        }

        /// <summary>
        /// Resolves each peptide through cdata and compares sequences with ordinal string equality.
        /// Returns the first match's razor flag and throws when no peptide has that sequence.
        /// </summary>
        public bool IsRazorPep(string pepSequence, MsLib.Search.BasicCombinedData cdata) {
            for (int i = 0; i < peptideIds.Length; i++) {
                string str = cdata.GetPeptideAt(peptideIds[i]).Sequence;
                if (str.Equals(pepSequence)) {
                    return razorPeptide[i];
                }
            }
            throw new Exception("Peptide not contained.");
        }

        /// <summary>
        /// Linear search by peptide id; returns the first match's flag and throws when the id is
        /// absent.
        /// </summary>
        public bool IsRazor(int peptideId) {
            for (int i = 0; i < peptideIds.Length; i++) {
                if (peptideIds[i] == peptideId) {
                    return razorPeptide[i];
                }
            }
            throw new Exception("Peptide not contained.");
        }

        /// <summary>
        /// For modification slot j, resolves each site id through combinedData and asks the site
        /// for its position relative to group id. The output order follows siteIds[j].
        /// </summary>
        public int[] GetSitePositions(int j, MsLib.Search.BasicCombinedData combinedData, int id) {
            int[] pos = new int[siteIds[j].Length];
            for (int i = 0; i < pos.Length; i++) {
                var site = combinedData.GetSiteAt(siteIds[j][i], j);
                pos[i] = site.GetPosWithinProteinGroup(id);
            }
            return pos;
        }

        /// <summary>
        /// Clears every razor flag without touching PeptideIds. GetRazorPeptidePeps,
        /// GetQuantPeptideCount and the evidence queries with a quantMode other than All then
        /// select no peptides until SetRazorPeptide marks some again.
        /// </summary>
        public void EmptyRazors() {
            for (int j = 0; j < razorPeptide.Length; j++) {
                razorPeptide[j] = false;
            }
        }
    }
}
