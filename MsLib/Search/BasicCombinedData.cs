/*
 * Gives lazy access to a folder of binary result files: peptides, protein groups, sites, file info
 * and an index file. Each getter tests its backing field for null and reads the matching file on
 * first use. If the folder or file is absent, the reader returns quietly and the field stays null,
 * so the read is retried on the next call. Lookups are two-level: a flat evidence index maps
 * through evidenceToModpep and evidenceToModpepIevidence to a modified-peptide index. That index
 * then maps through modpepToPep and modpepToPepImodpep to a peptide and a position inside it.
 * WriteFileInfo must write fields in exactly the order ReadFileInfo reads them.
 */
using MsLib.Data.ModPep;
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;
using BaseLib.Data;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Peptide;
using MsLib.Data.Sites;
using BaseLib.Mol;

namespace MsLib.Search {
    public class BasicCombinedData {
        public string Folder { get; private set; }
        /// <summary>
        /// Only combines paths; the folder is neither checked nor created here.
        /// </summary>
        public string SerFolder { get { return Path.Combine(Folder, "ser"); } }
        protected ProteinGroup[] proteinGroups;
        protected Site[][] sites;
        protected DependentSite[][] dependentSites;

        public ModificationSpecificPeptide GetModifiedPeptideAt(int index) {
            IdentifiedPeptide peptide;
            return GetModifiedPeptideAt(index, out peptide);
        }

        /// <summary>
        /// Resolves the flat index in two steps. For example, if modpepToPep[5] = 2 and
        /// modpepToPepImodpep[5] = 1, the result is entry 1 of peptide 2's
        /// ModifcationSpecificPeptides, and peptide is set to peptide 2.
        /// </summary>
        public ModificationSpecificPeptide GetModifiedPeptideAt(int index, out IdentifiedPeptide peptide) {
            if (modpepToPep == null) ReadPeptideIndex();
            peptide = GetPeptideAt(modpepToPep[index]);
            return peptide.ModifcationSpecificPeptides[modpepToPepImodpep[index]];
        }

        /// <summary>
        /// Takes the peptide from the caller's map instead of the peptide list, keyed by peptide
        /// index; a missing key makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public ModificationSpecificPeptide GetModifiedPeptideAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap) {
            if (modpepToPep == null) ReadPeptideIndex();
            return peptideMap[modpepToPep[index]].ModifcationSpecificPeptides[modpepToPepImodpep[index]];
        }

        public AbstractEvidence GetEvidenceAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap) {
            // This check must happen here, because evidenceToModpep is read before
            // GetModifiedPeptideAt can load the index itself.
            if (modpepToPep == null) ReadPeptideIndex();
            return GetModifiedPeptideAt(evidenceToModpep[index], peptideMap).Evidence[evidenceToModpepIevidence[index]];
        }

        public AbstractEvidence GetEvidenceAt(int index) {
            if (modpepToPep == null) ReadPeptideIndex();
            return GetModifiedPeptideAt(evidenceToModpep[index]).Evidence[evidenceToModpepIevidence[index]];
        }

		/// <summary>
		/// Does the same lookup as GetEvidenceAt(int) and also hands back the intermediate modified
		/// peptide and peptide, so callers need not resolve them again.
		/// </summary>
		public AbstractEvidence GetEvidenceAt(int index, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide)
		{
            if (modpepToPep == null) ReadPeptideIndex();
            modPep = GetModifiedPeptideAt(evidenceToModpep[index], out peptide);
            return modPep.Evidence[evidenceToModpepIevidence[index]];
        }

        public IdentifiedPeptideList GetPeptides() {
            if (Peptides == null) ReadPeptides();
            return Peptides;
        }

        public ProteinGroup GetProteinGroupAt(int index) {
            if (proteinGroups == null) ReadProteinGroups();
            return proteinGroups[index];
        }
        /// <summary>
        /// Note the order: the outer array is chosen by imod (one per site file) and the inner one
        /// by index. The result is null when the sites file was absent.
        /// </summary>
        public Site GetSiteAt(int index, int imod) {
            if (sites == null) ReadSites();
            return sites == null ? null : sites[imod][index];
        }


        public IdentifiedPeptide GetPeptideAt(int index) {
			if(Peptides == null) ReadPeptides();
			return Peptides.Get(index);
		}

        /// <summary>
        /// Entries equal to ushort.MaxValue are skipped, and an empty array gives true.
        /// restrictQuantificationMods is set only by ReadFileInfo, which this method calls while it is null.
        /// </summary>
        public bool AreQuantifiableModifications(ushort[] types) {
            // The set is filled only when the file exists; a missing fileInfo leaves it null.
            if (restrictQuantificationMods == null) ReadFileInfo();
            foreach (var type in types) {
                if (type != ushort.MaxValue && !restrictQuantificationMods.Contains(type))
                    return false;
            }
            return true;
        }

        public IdentifiedPeptideList Peptides { get; protected set; }

        /// <summary>
        /// Unlike the other readers there is no folder check, but File.Exists is false for a path
        /// in a missing folder, so the outcome is the same: Peptides stays null.
        /// </summary>
        protected void ReadPeptides() {
			string file = Path.Combine(Folder, "identifiedPeptides");
			if (!File.Exists(file)) return;
			BinaryReader reader = FileUtils.GetBinaryReader(file);
			Peptides = new IdentifiedPeptideList(reader, file);
			reader.Close();
        }

        /// <summary>
        /// Keeps the order of AllVarMods and selects the modifications whose table entry has
        /// AaCount &gt; 0 and IsInternal set; reading AllVarMods may trigger ReadFileInfo.
        /// </summary>
        public string[] GetInternalModifications() {
            List<string> list = new List<string>();
            foreach (var mod in AllVarMods) {
                var md = Tables.Modifications[mod];
                if (md.AaCount > 0 && md.IsInternal) {
                    list.Add(mod);
                }
            }
            return list.ToArray();
        }

        protected char[] allAas;
        protected EquatableArray<string>[] allEnzymes;
        protected string[] allVarMods;
        public string[] AllVarMods {
            get {
                // The getter loads file info on demand. The setter replaces only allVarMods, so
                // the other file-info fields keep whatever state they had.
                if (allVarMods == null) ReadFileInfo();
                return allVarMods;
            }
            set { allVarMods = value; }
        }

        protected HashSet<ushort> restrictQuantificationMods;
        protected int maxMissedCleavages;
        protected byte[] allMultiplicities;
        public bool HasAif { get; set; }
        public int TotalMaxCharge { get; set; }
        public bool HasMsms { get; set; }
        public bool HasQuantificationOnly { get; set; }

        /// <summary>
        /// Fixed layout: an int count and that many ushorts, an int count and chars, an int count
        /// and string arrays (one per enzyme set), a string array of variable modifications, a byte
        /// array of multiplicities, max missed cleavages, HasAif, HasMsms, HasQuantificationOnly,
        /// then TotalMaxCharge.
        /// </summary>
        public void ReadFileInfo() {
			// Returning here leaves every file-info field at its prior value, so lazy checks that
			// look for null will call this again.
			if (!Directory.Exists(Folder)) return;
			string file = Path.Combine(Folder, "fileInfo");
			if (!File.Exists(file)) return;
			BinaryReader reader = FileUtils.GetBinaryReader(file);
			int num = reader.ReadInt32();
			restrictQuantificationMods = new HashSet<ushort>();
			for (int i = 0; i < num; i++) restrictQuantificationMods.Add(reader.ReadUInt16());
			num = reader.ReadInt32();
			allAas = new char[num];
			for (int i = 0; i < num; i++) allAas[i] = reader.ReadChar();
			num = reader.ReadInt32();
			allEnzymes = new EquatableArray<string>[num];
			for (int i = 0; i < num; i++) allEnzymes[i] = new EquatableArray<string>(FileUtils.ReadStringArray(reader));
			allVarMods = FileUtils.ReadStringArray(reader);
			allMultiplicities = FileUtils.ReadByteArray(reader);
			maxMissedCleavages = reader.ReadInt32();
			HasAif = reader.ReadBoolean();
			HasMsms = reader.ReadBoolean();
			HasQuantificationOnly = reader.ReadBoolean();
			TotalMaxCharge = reader.ReadInt32();
			reader.Close();
		}

		/// <summary>
		/// restrictQuantificationMods, allAas and allEnzymes are dereferenced directly, so they
		/// must be set before calling; the file is overwritten in the layout ReadFileInfo expects.
		/// </summary>
		public void WriteFileInfo() {
			if (!Directory.Exists(Folder)) {
				Directory.CreateDirectory(Folder);
			}
			BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "fileInfo"));
			writer.Write(restrictQuantificationMods.Count);
			// HashSet order is not defined, which does not matter because ReadFileInfo loads the
			// values back into a set.
			foreach (ushort type in ArrayUtils.ToArray(restrictQuantificationMods)) writer.Write(type);
			writer.Write(allAas.Length);
			foreach (var aa in allAas) writer.Write(aa);
			writer.Write(allEnzymes.Length);
			foreach (var list in allEnzymes) FileUtils.Write(list.Array, writer);
			FileUtils.Write(allVarMods, writer);
			FileUtils.Write(allMultiplicities, writer);
			writer.Write(maxMissedCleavages);
			writer.Write(HasAif);
			writer.Write(HasMsms);
			writer.Write(HasQuantificationOnly);
			writer.Write(TotalMaxCharge);
			writer.Close();
		}

		/// <summary>
		/// Each pair of arrays shares an index. The first array gives the parent's flat index and
		/// the second the position inside that parent's list.
		/// </summary>
		protected int[] modpepToPep;
        protected int[] modpepToPepImodpep;
        protected int[] msmsHitToEvidence;
        protected int[] msmsHitToEvidenceImsmsHit;
        protected int[] evidenceToModpep;
        protected int[] evidenceToModpepIevidence;
        /// <summary>
        /// The outer key is the raw file index. The inner key is a (scan, offset byte) pair that
        /// maps to the integer read as iseq.
        /// </summary>
        protected Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsHitLookup;
        protected Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsSecpepHitLookup;
        protected int[] aifEvidenceIndices;

        /// <summary>
        /// Sections come in a fixed order: msms-hit pairs, evidence pairs, modified-peptide pairs,
        /// the two hit lookups, then AIF evidence indices. Each pair section is an int32 count
        /// followed by that many pairs of int32.
        /// </summary>
        protected void ReadPeptideIndex() {
            if (!Directory.Exists(Folder))
                return;
            string file = Path.Combine(Folder, "identifiedPeptidesInd");
            if (!File.Exists(file))
                return;
            BinaryReader reader = FileUtils.GetBinaryReader(file);
            //msms
            int num = reader.ReadInt32();
            msmsHitToEvidence = new int[num];
            msmsHitToEvidenceImsmsHit = new int[num];
            for (int i = 0; i < num; i++) {
                msmsHitToEvidence[i] = reader.ReadInt32();
                msmsHitToEvidenceImsmsHit[i] = reader.ReadInt32();
            }
            //evidence
            num = reader.ReadInt32();
            evidenceToModpep = new int[num];
            evidenceToModpepIevidence = new int[num];
            for (int i = 0; i < num; i++) {
                evidenceToModpep[i] = reader.ReadInt32();
                evidenceToModpepIevidence[i] = reader.ReadInt32();
            }
            //modpep
            num = reader.ReadInt32();
            modpepToPep = new int[num];
            modpepToPepImodpep = new int[num];
            for (int i = 0; i < num; i++) {
                modpepToPep[i] = reader.ReadInt32();
                modpepToPepImodpep[i] = reader.ReadInt32();
            }
            //msmsHitLookup
            num = reader.ReadInt32();
            msmsHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
            // Each raw entry is iraw, a record count, then records of int scan, byte offset and
            // int iseq. A repeated (scan, offset) within one raw file, or a repeated iraw, makes
            // Dictionary.Add throw ArgumentException.
            for (int i = 0; i < num; i++) {
                int iraw = reader.ReadInt32();
                int subNum = reader.ReadInt32();
                var dic = new Dictionary<Tuple<int, byte>, int>();
                for (int j = 0; j < subNum; j++) {
                    int iscan = reader.ReadInt32();
                    byte offset = reader.ReadByte();
                    int iseq = reader.ReadInt32();
                    dic.Add(new Tuple<int, byte>(iscan, offset), iseq);
                }
                msmsHitLookup.Add(iraw, dic);
            }
            //msmsSecpepHitLookup
            num = reader.ReadInt32();
            msmsSecpepHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
            for (int i = 0; i < num; i++) {
                int iraw = reader.ReadInt32();
                int subNum = reader.ReadInt32();
                var dic = new Dictionary<Tuple<int, byte>, int>();
                for (int j = 0; j < subNum; j++) {
                    int iscan = reader.ReadInt32();
                    byte offset = reader.ReadByte();
                    int iseq = reader.ReadInt32();
                    dic.Add(new Tuple<int, byte>(iscan, offset), iseq);
                }
                msmsSecpepHitLookup.Add(iraw, dic);
            }
            //aifLookup
            num = reader.ReadInt32();
            aifEvidenceIndices = new int[num];
            for (int i = 0; i < num; i++) {
                aifEvidenceIndices[i] = reader.ReadInt32();
            }
            reader.Close();
        }

        /// <summary>
        /// Public so callers can preload; GetSiteAt also calls it on first use. The layout is a
        /// count of site files, then per file a site count and that many Site records.
        /// </summary>
        public void ReadSites() {
            if (!Directory.Exists(Folder))
                return;
            string file = Path.Combine(Folder, "sites");
            if (!File.Exists(file))
                return;
            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int numSiteFiles = reader.ReadInt32();
            sites = new Site[numSiteFiles][];
            for (int i = 0; i < numSiteFiles; i++) {
                int numSites = reader.ReadInt32();
                sites[i] = new Site[numSites];
                for (int j = 0; j < numSites; j++) {
                    sites[i][j] = new Site(reader);
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Layout is an int32 group count followed by that many ProteinGroup records, each built
        /// from the shared reader in sequence.
        /// </summary>
        protected void ReadProteinGroups() {
			if (!Directory.Exists(Folder))
				return;
			string file = Path.Combine(Folder, "identifiedProteinGroups");
			if (!File.Exists(file))
				return;
			BinaryReader reader = FileUtils.GetBinaryReader(file);
			int num = reader.ReadInt32();
			proteinGroups = new ProteinGroup[num];
			for (int i = 0; i < num; i++) {
				proteinGroups[i] = new ProteinGroup(reader);
            }
			reader.Close();
        }

        /// <summary>
        /// Only stores the folder; no file is read until a getter first needs it.
        /// </summary>
        protected BasicCombinedData(string folder) {
            Folder = folder;
        }
    }
}
