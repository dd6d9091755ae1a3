/*
 * Keeps a table of dependent peptide identifications as parallel arrays, one row per index, and
 * saves it to and loads it from a binary file at path. Several methods call Read when the arrays
 * they need are still null. Rows come from the full constructor, get cluster data through
 * SetClusterInfo or UpdateClusterInfo, get PEPs from CalcPep based on score and cluster size, and
 * can then be cut by FilterPep. CheckPeptideLengthChange explains a row's mass difference as
 * residues gained or lost, keyed by modified-scan number. ProcessPeptides rescores each row's
 * spectrum and attaches it as dependent evidence to the matching identified peptide.
 */
namespace ObdaLio.Dependent {
	internal partial class DependentIdentifications {
		private string path;

		/// <summary>
		/// All row arrays share one length n and are indexed by the same row number; Read, the full
		/// constructor and FilterPep rebuild them together so they stay aligned. A null decoy array
		/// means nothing is loaded yet, and Count, Write, CalcPep and FilterPep use that as their
		/// cue to call Read.
		/// </summary>
		private bool[] decoy;
		private double[] score;
		/// <summary>
		/// Zero-filled by the full constructor until CalcPep runs; FilterPep and
		/// GetRowBySilIsoIndex compare these values.
		/// </summary>
		private double[] pep;
		private ushort[][] fixedModifications;
		/// <summary>
		/// Per-row score profile over sequence positions; position[i] indexes into profile[i], and
		/// CheckPeptideLengthChange compares its two halves to pick a terminus.
		/// </summary>
		private double[][] profile;
		private int[] position;
		/// <summary>
		/// The sign picks the explanation in CheckPeptideLengthChange: positive means elongation,
		/// zero or negative means shortening.
		/// </summary>
		private double[] deltaMass;
		private double[] deltaTime;
		private MsLib.Search.AndromedaPeptide[] peptide;
		private int[] baseScanNumber;
		private int[] modScanNumber;
		/// <summary>
		/// GetRowBySilIsoIndex binary-searches this array, so it must be sorted ascending with
		/// equal values in one contiguous run.
		/// </summary>
		private int[] index;
		/// <summary>
		/// Values 0, 1 and 2 add that label's modifications to the fixed modifications in
		/// CheckPeptideLengthChange; other values add none.
		/// </summary>
		private int[] labelIndex;

		/// <summary>
		/// Cluster columns are zero until SetClusterInfo or UpdateClusterInfo fills them; forward
		/// plus reverse count is the cluster size CalcPep uses.
		/// </summary>
		private int[] clusterIndex;
		private double[] clusterMean;
		private double[] clusterErr;
		private int[] clusterForwardCount;
		private int[] clusterReverseCount;
		/// <summary>
		/// Never null after construction or SetClusterInfo, which store "" in place of null.
		/// </summary>
		private string[] clusterModName;

		/// <summary>
		/// Keyed by modified-scan number, not row, so entries survive FilterPep unchanged. Values
		/// hold the new peptide with one flanking residue split off by a dot, e.g. "K.APEPTIDE".
		/// </summary>
		private System.Collections.Generic.Dictionary<int, string> elongations;
		/// <summary>
		/// Same key and dot format as elongations, e.g. "P.EPTIDEK" after losing one N-terminal
		/// residue.
		/// </summary>
		private System.Collections.Generic.Dictionary<int, string> shortenings;
		/// <summary>
		/// Signed residue count change per scan: negative for shortenings, positive for
		/// elongations.
		/// </summary>
		private System.Collections.Generic.Dictionary<int, int> deltaLength;


		/// <summary>
		/// Lazy cache for GetRowByScanNumber: the sort permutation of modScanNumber and the sorted
		/// values. The cache is rebuilt whenever modScanNumberOrder is null.
		/// </summary>
		private int[] modScanNumberOrder;
		private int[] sortedModScanNumber;


		#region MEMBERS
		/// <summary>
		/// Leaves all arrays null, so the first method that calls Read loads them from path.
		/// </summary>
		internal DependentIdentifications(string path) {
			this.path = path;
		}

		/// <summary>
		/// Keeps the given arrays as passed and sizes the pep and cluster arrays from score.Length.
		/// score must therefore have the same length as the other arrays.
		/// </summary>
		internal DependentIdentifications(string path, bool[] decoy, double[] score, double[][] profile, int[] position,
			double[] deltaMass, double[] deltaTime, MsLib.Search.AndromedaPeptide[] peptide,
			ushort[][] fixedModifications, int[] baseScanNumber, int[] modScanNumber, int[] index, int[] labelIndex) {
				this.path = path;
			this.decoy = decoy;
			this.score = score;
			this.profile = profile;
			this.position = position;
			this.deltaMass = deltaMass;
			this.deltaTime = deltaTime;
			this.peptide = peptide;
			this.fixedModifications = fixedModifications;
			this.baseScanNumber = baseScanNumber;
			this.modScanNumber = modScanNumber;
			this.index = index;
			this.labelIndex = labelIndex;

			pep = new double[score.Length];
			clusterIndex = new int[score.Length];
			clusterMean = new double[score.Length];
			clusterErr = new double[score.Length];
			clusterForwardCount = new int[score.Length];
			clusterReverseCount = new int[score.Length];
			clusterModName = new string[score.Length];
			// Mod names start as "" so GetModName and Write never meet null for rows without
			// cluster data.
			for (int i = 0; i < score.Length; i++) {
				clusterModName[i] = "";
			}
			elongations = new System.Collections.Generic.Dictionary<int, string>();
			shortenings = new System.Collections.Generic.Dictionary<int, string>();
			deltaLength = new System.Collections.Generic.Dictionary<int, int>();
		}

		/// <summary>
		/// Tries one Read when nothing is loaded; if the file is missing, decoy stays null and the
		/// count is 0.
		/// </summary>
		internal int Count {
			get {
				if (decoy == null) Read();
				if (decoy == null) return 0;
				return decoy.Length;
			}
		}

		/// <summary>
		/// Loads first, so calling Write on an unloaded instance reads the file and writes it back
		/// again. The old file is deleted before writing, so with nothing loaded no file is left.
		/// The field order here must match Read exactly.
		/// </summary>
		internal void Write() {
			if (decoy == null) Read();
			if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
			if (decoy == null) return;

			System.IO.BinaryWriter writer = BaseLib.Util.FileUtils.GetBinaryWriter(path);
			int n = decoy.Length;
			writer.Write(n);
			for (int i = 0; i < n; i++) {
				writer.Write(decoy[i]);
				writer.Write(score[i]);
				writer.Write(pep[i]);
				// The profile length comes before its values because profiles vary in length and
				// Read sizes each one from this count.
				writer.Write(profile[i].Length);
				for (int j = 0; j < profile[i].Length; j++) {
					writer.Write(profile[i][j]);
				}
				writer.Write(position[i]);
				writer.Write(deltaMass[i]);
				writer.Write(deltaTime[i]);
				peptide[i].Write(writer);
				BaseLib.Util.FileUtils.Write(fixedModifications[i], writer);

				writer.Write(baseScanNumber[i]);
				writer.Write(modScanNumber[i]);
				writer.Write(index[i]);
				writer.Write(labelIndex[i]);

				writer.Write(clusterIndex[i]);
				writer.Write(clusterMean[i]);
				writer.Write(clusterErr[i]);
				writer.Write(clusterForwardCount[i]);
				writer.Write(clusterReverseCount[i]);
				writer.Write(clusterModName[i]);
			}

			// Each dictionary is written as its entry count followed by key/value pairs, in the
			// order Read expects.
			writer.Write(elongations.Count);
			foreach (System.Collections.Generic.KeyValuePair<int, string> item in elongations) {
				writer.Write(item.Key); writer.Write(item.Value);
			}
			writer.Write(shortenings.Count);
			foreach (System.Collections.Generic.KeyValuePair<int, string> item in shortenings) {
				writer.Write(item.Key); writer.Write(item.Value);
			}
			writer.Write(deltaLength.Count);
			foreach (System.Collections.Generic.KeyValuePair<int, int> item in deltaLength) {
				writer.Write(item.Key); writer.Write(item.Value);
			}

			writer.Close();
		}

		/// <summary>
		/// Returns with all fields untouched when the file is missing. Otherwise it replaces every
		/// row array and all three dictionaries with the file's contents.
		/// </summary>
		internal void Read() {
			if (!System.IO.File.Exists(path)) return;


			System.IO.BinaryReader reader = BaseLib.Util.FileUtils.GetBinaryReader(path);
			int n = reader.ReadInt32();
			decoy = new bool[n];
			score = new double[n];
			pep = new double[n];
			profile = new double[n][];
			position = new int[n];
			deltaMass = new double[n];
			deltaTime = new double[n];
			peptide = new MsLib.Search.AndromedaPeptide[n];
			fixedModifications = new ushort[n][];
			baseScanNumber = new int[n];
			modScanNumber = new int[n];
			index = new int[n];
			labelIndex = new int[n];
			clusterIndex = new int[n];
			clusterMean = new double[n];
			clusterErr = new double[n];
			clusterForwardCount = new int[n];
			clusterReverseCount = new int[n];
			clusterModName = new string[n];
			for (int i = 0; i < n; i++) {
				decoy[i] = reader.ReadBoolean();
				score[i] = reader.ReadDouble();
				pep[i] = reader.ReadDouble();
				int m = reader.ReadInt32();
				profile[i] = new double[m];
				for (int j = 0; j < m; j++) {
					profile[i][j] = reader.ReadDouble();
				}
				position[i] = reader.ReadInt32();
				deltaMass[i] = reader.ReadDouble();
				deltaTime[i] = reader.ReadDouble();
				peptide[i] = new MsLib.Search.AndromedaPeptide(reader);
				fixedModifications[i] = BaseLib.Util.FileUtils.ReadUshortArray(reader);

				baseScanNumber[i] = reader.ReadInt32();
				modScanNumber[i] = reader.ReadInt32();
				index[i] = reader.ReadInt32();
				labelIndex[i] = reader.ReadInt32();

				clusterIndex[i] = reader.ReadInt32();
				clusterMean[i] = reader.ReadDouble();
				clusterErr[i] = reader.ReadDouble();
				clusterForwardCount[i] = reader.ReadInt32();
				clusterReverseCount[i] = reader.ReadInt32();
				clusterModName[i] = reader.ReadString();
			}

			// n is reused as the entry count of each dictionary section in turn.
			n = reader.ReadInt32();
			elongations = new System.Collections.Generic.Dictionary<int, string>();
			for (int i = 0; i < n; i++) {
				int scanNumber = reader.ReadInt32();
				string val = reader.ReadString();
				elongations.Add(scanNumber, val);
			}
			n = reader.ReadInt32();
			shortenings = new System.Collections.Generic.Dictionary<int, string>();
			for (int i = 0; i < n; i++) {
				int scanNumber = reader.ReadInt32();
				string val = reader.ReadString();
				shortenings.Add(scanNumber, val);
			}
			n = reader.ReadInt32();
			deltaLength = new System.Collections.Generic.Dictionary<int, int>();
			for (int i = 0; i < n; i++) {
				int scanNumber = reader.ReadInt32();
				int val = reader.ReadInt32();
				deltaLength.Add(scanNumber, val);
			}

			reader.Close();
		}

		/// <summary>
		/// Each PEP is looked up from the 2D model at (score, ln(forward + reverse cluster size));
		/// with a null model every PEP becomes 1. Example: a cluster with 3 forward and 1 reverse
		/// hit gives ln 4 ≈ 1.386 as the second coordinate. A row with zero counts passes
		/// Math.Log(0), i.e. negative infinity.
		/// </summary>
		internal void CalcPep(Utils.Num.BayesianInversion2D biMod) {
			if (decoy == null) Read();
			int n = decoy.Length;
			for (int i = 0; i < n; i++) {
				pep[i] = biMod != null ? biMod.GetValue(score[i], System.Math.Log(GetTotalClusterSize(i))) : 1;
			}
		}

		/// <summary>
		/// Clears entries and then drops every reference. Because path becomes null, File.Exists
		/// returns false afterwards, so later Read calls load nothing and Count returns 0.
		/// </summary>
		internal void Dispose() {
			if (peptide != null) {
				for (int i = 0; i < peptide.Length; i++) {
					peptide[i] = null;
				}
			}
			if (profile != null) {
				for (int i = 0; i < profile.Length; i++) {
					profile[i] = null;
				}
			}
			fixedModifications = null;
			path = null;
			decoy = null;
			score = null;
			pep = null;
			profile = null;
			position = null;
			deltaMass = null;
			deltaTime = null;
			peptide = null;
			baseScanNumber = null;
			modScanNumber = null;
			index = null;
			labelIndex = null;
			clusterIndex = null;
			clusterMean = null;
			clusterErr = null;
			clusterForwardCount = null;
			clusterReverseCount = null;
			clusterModName = null;
			if (elongations != null) { elongations.Clear(); elongations = null; }
			if (shortenings != null) { shortenings.Clear(); shortenings = null; }
			if (deltaLength != null) { deltaLength.Clear(); deltaLength = null; }
		}

		/// <summary>
		/// Returns the row whose modified-scan number equals scanNumber, or -1. On first use it
		/// builds an order permutation and the sorted copy, then binary-searches the copy and maps
		/// the hit back. Example: {30, 10, 20} gives the ascending order {1, 2, 0} and sorted {10,
		/// 20, 30}; searching 20 hits 1, giving row 2. With duplicate scan numbers, any one of them
		/// may be returned.
		/// </summary>
		internal int GetRowByScanNumber(int scanNumber) {
			if (index == null) Read();
			if (modScanNumberOrder == null) {
				modScanNumberOrder = BaseLib.Util.ArrayUtils.Order(modScanNumber);
				sortedModScanNumber = BaseLib.Util.ArrayUtils.SubArray(modScanNumber, modScanNumberOrder);
			}
			int row = System.Array.BinarySearch(sortedModScanNumber, scanNumber);
			if (row < 0) return -1;
			return modScanNumberOrder[row];
		}

		/// <summary>
		/// Returns the row with the smallest PEP among all rows whose index equals ind, or -1.
		/// BinarySearch may land anywhere in a run of equal values, so the loops widen to the whole
		/// run first. Example: index {2, 5, 5, 5, 9} with PEPs 0.3, 0.1, 0.2 at rows 1 to 3 and ind
		/// 5 gives lo 1, hi 3 and row 2. Ties keep the earlier row; if every PEP in the run is NaN,
		/// the result is -1.
		/// </summary>
		internal int GetRowBySilIsoIndex(int ind) {
			if (index == null) Read();
			if (index == null) return -1;
			int res = System.Array.BinarySearch(index, ind);
			if (res < 0) return -1;
			int lo = res; // inclusive
			for (int j = res - 1; j >= 0; j--) {
				if (index[j] == index[res]) lo = j;
				else break;
			}
			int hi = res; // inclusive
			for (int j = res + 1; j < index.Length; j++) {
				if (index[j] == index[res]) hi = j;
				else break;
			}
			double min = double.MaxValue;
			int mind = -1;
			for (int j = lo; j <= hi; j++) {
				if (pep[j] < min) {
					min = pep[j]; mind = j;
				}
			}
			return mind;
		}

		internal double GetMassDifference(int ind) {
			return deltaMass[ind];
		}

		internal double GetTimeDifference(int ind) {
			return deltaTime[ind];
		}

		internal double GetScore(int ind) {
			return score[ind];
		}

		internal string GetBaseSequence(int ind) {
			return peptide[ind].Sequence;
		}

		internal int GetPosition(int ind) {
			return position[ind];
		}

		/// <summary>
		/// Returns every position whose profile value is at least the value at the stored position
		/// minus 0.01, including higher ones. Example: profile {0.2, 0.995, 1.0} with position 2
		/// sets the bar at 0.99 and returns {1, 2}.
		/// </summary>
		internal int[] GetPositions(int ind) {
			double[] profile = this.profile[ind];
			double max = profile[position[ind]];
			System.Collections.Generic.List<int> positions = new System.Collections.Generic.List<int>();
			for (int i = 0; i < profile.Length; i++) {
				if (profile[i] >= max - 0.01) positions.Add(i);
			}
			return positions.ToArray();
		}

		internal bool GetDecoy(int ind) {
			return decoy[ind];
		}

		internal int GetBaseScanNumber(int ind) {
			return baseScanNumber[ind];
		}

		internal int GetModScanNumber(int ind) {
			return modScanNumber[ind];
		}

		internal double GetPep(int ind) {
			return pep[ind];
		}

		/// <summary>
		/// The data argument is not read; the ids come from the peptide and the protein set.
		/// </summary>
		internal string[] GetProteinIds(ObdaLio.Data.CombinedData data, int ind, MsLib.Data.Protein.ProteinSet proteinSet) {
			return peptide[ind].GetProteinIds(proteinSet);
		}

		/// <summary>
		/// Reports the ratio of the peptide's razor protein group between labels ind1 and ind2,
		/// narrowed to float. Both outputs are NaN when no razor group is found.
		/// </summary>
		internal void GetProteinRatio(ObdaLio.Data.CombinedData combinedData, out float ratio, out float normalizedRatio,
			int ind1, int ind2, int ind, MsLib.Data.Protein.ProteinSet proteinSet, ObdaLio.Basic.DorleRaParams mqpar) {
			int groupIndex = GetRazorProteinGroupId(combinedData, ind, peptide[ind].Sequence, proteinSet);
			if (groupIndex < 0) {
				ratio = float.NaN; normalizedRatio = float.NaN;
			} else {
				MsLib.Data.Protein.ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(groupIndex);
				System.Collections.Generic.IDictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap = proteinGroup.GetPeptideMap(combinedData.GetPeptides());
				double ratio_, normalizedRatio_; int count, isoCount; double totalRatioError;
				proteinGroup.GetRatio(
					ind1,
					ind2,
					(MsLib.Search.BasicCombinedData) combinedData,
					out ratio_,
					out normalizedRatio_,
					out count,
					out isoCount,
					out totalRatioError,
					mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, peptideMap
				);
				ratio = (float) ratio_;
				normalizedRatio = (float) normalizedRatio_;
			}
		}

		/// <summary>
		/// Picks the first of the peptide's protein groups that holds this sequence as a razor
		/// peptide. If none does, a single group is still returned; with zero or several groups the
		/// result is -1.
		/// </summary>
		private int GetRazorProteinGroupId(ObdaLio.Data.CombinedData data, int ind, string pepSequence, MsLib.Data.Protein.ProteinSet proteinSet) {
			int[] groupIndices = data.GetProteinGroupIds(GetProteinIds(data, ind, proteinSet));
			foreach (int groupIndex in groupIndices) {
				MsLib.Data.Protein.ProteinGroup proteinGroup = data.GetProteinGroupAt(groupIndex);
				if (proteinGroup.IsRazorPep(pepSequence, data)) return groupIndex;
			}
			if (groupIndices.Length == 1) return groupIndices[0];
			return -1;
		}

		/// <summary>
		/// Ids missing from the protein set are skipped and duplicate names merge through the
		/// HashSet, so the result can be shorter than the id list.
		/// </summary>
		internal string[] GetProteinNames(ObdaLio.Data.CombinedData data, int ind, MsLib.Data.Protein.ProteinSet proteinSet) {
			string[] protIds = GetProteinIds(data, ind, proteinSet);
			System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>();
			foreach (string protId in protIds) {
				MsLib.Data.Protein.Protein prot = proteinSet.Get(protId);
				if (prot == null) continue;
				MsLib.Sequence.ProteinAnnotation ann = new MsLib.Sequence.ProteinAnnotation(prot.Accession, prot.Description);
				names.Add(ann.ProteinName);
			}
			return BaseLib.Util.ArrayUtils.ToArray(names);
		}

		/// <summary>
		/// Works like GetProteinNames, but collects gene names parsed from the same accession and
		/// description.
		/// </summary>
		internal string[] GetGeneNames(ObdaLio.Data.CombinedData data, int ind, MsLib.Data.Protein.ProteinSet proteinSet) {
			string[] protIds = GetProteinIds(data, ind, proteinSet);
			System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>();
			foreach (string protId in protIds) {
				MsLib.Data.Protein.Protein prot = proteinSet.Get(protId);
				if (prot == null) continue;
				MsLib.Sequence.ProteinAnnotation ann = new MsLib.Sequence.ProteinAnnotation(prot.Accession, prot.Description);
				names.Add(ann.GeneName);
			}
			return BaseLib.Util.ArrayUtils.ToArray(names);
		}

		internal double[] GetProfile(int ind) {
			return profile[ind];
		}

		/// <summary>
		/// Keeps rows with PEP at or below the threshold, in their original order, so index stays
		/// sorted. Rows with NaN PEP fail the comparison and are dropped. The dictionaries are
		/// keyed by scan number and are left as they are.
		/// </summary>
		internal void FilterPep(double threshold) {
			if (decoy == null) Read();
			System.Collections.Generic.List<int> inds = new System.Collections.Generic.List<int>();
			for (int i = 0; i < decoy.Length; i++) {
				if (pep[i] <= threshold) inds.Add(i);
			}
			int[] sortInd = inds.ToArray();
			this.decoy = BaseLib.Util.ArrayUtils.SubArray(decoy, sortInd);
			this.score = BaseLib.Util.ArrayUtils.SubArray(score, sortInd);
			this.pep = BaseLib.Util.ArrayUtils.SubArray(pep, sortInd);
			this.profile = BaseLib.Util.ArrayUtils.SubArray(profile, sortInd);
			this.position = BaseLib.Util.ArrayUtils.SubArray(position, sortInd);
			this.deltaMass = BaseLib.Util.ArrayUtils.SubArray(deltaMass, sortInd);
			this.deltaTime = BaseLib.Util.ArrayUtils.SubArray(deltaTime, sortInd);
			this.peptide = BaseLib.Util.ArrayUtils.SubArray(peptide, sortInd);
			this.fixedModifications = BaseLib.Util.ArrayUtils.SubArray(fixedModifications, sortInd);
			this.baseScanNumber = BaseLib.Util.ArrayUtils.SubArray(baseScanNumber, sortInd);
			this.modScanNumber = BaseLib.Util.ArrayUtils.SubArray(modScanNumber, sortInd);
			// Resetting the order marks the scan cache stale, so the next GetRowByScanNumber
			// rebuilds both cached arrays from the filtered column.
			this.modScanNumberOrder = null;
			this.index = BaseLib.Util.ArrayUtils.SubArray(index, sortInd);
			this.labelIndex = BaseLib.Util.ArrayUtils.SubArray(labelIndex, sortInd);

			this.clusterIndex = BaseLib.Util.ArrayUtils.SubArray(clusterIndex, sortInd);
			this.clusterMean = BaseLib.Util.ArrayUtils.SubArray(clusterMean, sortInd);
			this.clusterErr = BaseLib.Util.ArrayUtils.SubArray(clusterErr, sortInd);
			this.clusterForwardCount = BaseLib.Util.ArrayUtils.SubArray(clusterForwardCount, sortInd);
			this.clusterReverseCount = BaseLib.Util.ArrayUtils.SubArray(clusterReverseCount, sortInd);
			this.clusterModName = BaseLib.Util.ArrayUtils.SubArray(clusterModName, sortInd);
		}

		/// <summary>
		/// Loads first if needed, then overwrites all cluster columns of one row. A null modName is
		/// stored as "".
		/// </summary>
		internal void SetClusterInfo(int ind, int clusterInd, double mean, double err, int forwardCount, int reverseCount, string modName) {
			if (clusterIndex == null) Read();
			clusterIndex[ind] = clusterInd;
			clusterMean[ind] = mean;
			clusterErr[ind] = err;
			clusterForwardCount[ind] = forwardCount;
			clusterReverseCount[ind] = reverseCount;
			clusterModName[ind] = modName ?? "";
		}

		internal int GetClusterIndex(int ind) {
			return clusterIndex[ind];
		}

		/// <summary>
		/// This sum is the cluster size that CalcPep takes the logarithm of.
		/// </summary>
		internal int GetTotalClusterSize(int ind) {
			return clusterForwardCount[ind] + clusterReverseCount[ind];
		}

		internal int GetForwardClusterSize(int ind) {
			return clusterForwardCount[ind];
		}

		internal int GetReverseClusterSize(int ind) {
			return clusterReverseCount[ind];
		}

		/// <summary>
		/// A length change found by CheckPeptideLengthChange takes precedence over the cluster's
		/// modification name, and shortenings are checked before elongations; both get the
		/// "Peptide:" prefix.
		/// </summary>
		internal string GetModName(int ind) {
			int scanNumber = modScanNumber[ind];
			if (shortenings.ContainsKey(scanNumber)) return "Peptide:" + shortenings[scanNumber];
			else if (elongations.ContainsKey(scanNumber)) return "Peptide:" + elongations[scanNumber];
			else return clusterModName[ind];
		}

		/// <summary>
		/// Rows without a recorded length change report 0.
		/// </summary>
		internal int GetPepLengthDifference(int ind) {
			int scanNumber = modScanNumber[ind];
			return deltaLength.ContainsKey(scanNumber) ? deltaLength[scanNumber] : 0;
		}

		internal double GetClusterMass(int ind) {
			return clusterMean[ind];
		}

		internal double GetClusterMassError(int ind) {
			return clusterErr[ind];
		}

		/// <summary>
		/// Tries to explain row j's mass difference as residues added to or removed from the
		/// peptide, and records a match in the dictionaries. The fixed modifications are the global
		/// ones plus, for labels 0 to 2, that label's modifications. Each residue may carry only
		/// one of them here, because Dictionary.Add throws on a repeated residue.
		/// </summary>
		internal void CheckPeptideLengthChange(int j, ObdaLio.Basic.GroupParams param, double massTol,
			MsLib.Data.Protein.ProteinSet proteinSet, ObdaLio.Basic.DorleRaParams mqpar) {

			if (deltaMass == null) Read();
			BaseLib.Mol.Modification[] fmodArray = BaseLib.Mol.Tables.ToModifications(mqpar.fixedModifications);
			switch (labelIndex[j]) {
				case 0:
					fmodArray = BaseLib.Util.ArrayUtils.Concat(fmodArray, param.GetModificationsByLabels(0));
					break;
				case 1:
					fmodArray = BaseLib.Util.ArrayUtils.Concat(fmodArray, param.GetModificationsByLabels(1));
					break;
				case 2:
					fmodArray = BaseLib.Util.ArrayUtils.Concat(fmodArray, param.GetModificationsByLabels(2));
					break;
			}
			System.Collections.Generic.Dictionary<char, BaseLib.Mol.Modification> fmods = new System.Collections.Generic.Dictionary<char, BaseLib.Mol.Modification>();
			foreach (BaseLib.Mol.Modification mod in fmodArray) {
				for (int i = 0; i < mod.AaCount; i++) {
					fmods.Add(mod.GetAaAt(i), mod);
				}
			}
			MsLib.Search.AndromedaPeptide p = peptide[j];
			string sequence = p.Sequence;
			MsLib.Data.Peptide.PeptideModificationState varMods = p.Modifications;
			// Label modifications are removed from the variable state, so label masses enter only
			// through fmods and are not counted twice.
			varMods = varMods.RemoveLabelModifications();
			double[] profile = this.profile[j];
			// The preferred terminus is the heavier half of the profile. For an even length the
			// halves split evenly; for an odd length the middle value is skipped. Example: with
			// length 5, indices 0 and 1 count as N-terminal and 3 and 4 as C-terminal. A tie
			// counts as C-terminal.
			double nTermScore = 0, cTermScore = 0;
			for (int i = 0; i < profile.Length; i++) {
				if (profile.Length % 2 == 0) {
					if (i < (profile.Length / 2)) nTermScore += profile[i];
					else cTermScore += profile[i];
				} else {
					if (i < (profile.Length / 2)) nTermScore += profile[i];
					else if (i > (profile.Length / 2)) cTermScore += profile[i];
				}
			}
			bool nterm = nTermScore > cTermScore;

			// Only a positive mass difference is searched as an elongation inside the peptide's
			// proteins; zero or negative differences are searched as shortenings.
			if (deltaMass[j] > 0) CheckPeptideElongation(j, sequence, fmods, varMods, nterm, massTol, p.GetProteinIds(proteinSet), proteinSet);
			else CheckPeptideShortening(j, sequence, fmods, varMods, nterm, massTol);
		}

		/// <summary>
		/// Tries the preferred terminus first and falls back to the other one only if the first
		/// search records nothing.
		/// </summary>
		private void CheckPeptideShortening(int ind, string sequence, System.Collections.Generic.IDictionary<char, BaseLib.Mol.Modification> fmods,
			MsLib.Data.Peptide.PeptideModificationState varMods, bool nterm, double massTol) {
			bool success;
			if (nterm) {
				success = CheckPeptideShorteningNterm(ind, sequence, fmods, varMods, massTol);
				if (!success) CheckPeptideShorteningCterm(ind, sequence, fmods, varMods, massTol);
			} else {
				success = CheckPeptideShorteningCterm(ind, sequence, fmods, varMods, massTol);
				if (!success) CheckPeptideShorteningNterm(ind, sequence, fmods, varMods, massTol);
			}
		}

		/// <summary>
		/// Removes residues from the C-terminus one at a time, starting with the C-terminal
		/// modification mass, until the removed mass matches minus the observed difference within
		/// massTol. Example: "PEPTIDEK" with a difference of about -128.09 matches at i = 7 after
		/// removing K, stores "PEPTIDE.K" and a length change of -1. If the scan already has a
		/// shortening, the match is not stored and the walk continues.
		/// </summary>
		private bool CheckPeptideShorteningCterm(int ind, string sequence, System.Collections.Generic.IDictionary<char, BaseLib.Mol.Modification> fmods,
			MsLib.Data.Peptide.PeptideModificationState varMods, double massTol) {
			double obsDeltaMass = deltaMass[ind];
			double seqDeltaMass = 0;
			ushort cTermMod = varMods.CTermModification;
			if (cTermMod != ushort.MaxValue) seqDeltaMass += BaseLib.Mol.Tables.ModificationList[cTermMod].DeltaMass;
			for (int i = sequence.Length - 1; i >= 0; i--) {
				seqDeltaMass += GetAaMass(sequence[i], fmods, varMods.GetModificationAt(i));
				if (System.Math.Abs(seqDeltaMass + obsDeltaMass) <= massTol) {
					if (!shortenings.ContainsKey(modScanNumber[ind])) {
						shortenings.Add(modScanNumber[ind], sequence.Substring(0, i) + "." + sequence[i]);
						deltaLength.Add(modScanNumber[ind], -sequence.Length + i);
						return true;
					}
				}
				// Residue masses are positive, so once the removed mass passes the target by 0.1
				// no longer cut can match.
				if (seqDeltaMass > (-obsDeltaMass + 0.1)) return false;
			}
			return false;
		}

		/// <summary>
		/// Mirrors the C-terminal search from the front, starting with the N-terminal modification
		/// mass. Removing i + 1 residues stores, e.g., "P.EPTIDEK" for i = 0 with a length change
		/// of -1.
		/// </summary>
		private bool CheckPeptideShorteningNterm(int ind, string sequence, System.Collections.Generic.IDictionary<char, BaseLib.Mol.Modification> fmods,
			MsLib.Data.Peptide.PeptideModificationState varMods, double massTol) {
			double obsDeltaMass = deltaMass[ind];
			double seqDeltaMass = 0;
			ushort nTermMod = varMods.NTermModification;
			if (nTermMod != ushort.MaxValue) seqDeltaMass += BaseLib.Mol.Tables.ModificationList[nTermMod].DeltaMass;
			for (int i = 0; i < sequence.Length; i++) {
				seqDeltaMass += GetAaMass(sequence[i], fmods, varMods.GetModificationAt(i));
				if (System.Math.Abs(seqDeltaMass + obsDeltaMass) <= massTol) {
					if (!shortenings.ContainsKey(modScanNumber[ind])) {
						shortenings.Add(modScanNumber[ind], sequence[i] + "." + sequence.Substring(i + 1));
						deltaLength.Add(modScanNumber[ind], -(i + 1));
						return true;
					}
				}
				if (seqDeltaMass > (-obsDeltaMass + 0.1)) return false;
			}
			return false;
		}

		/// <summary>
		/// Adds the residue's monoisotopic mass, any fixed modification on that residue, and the
		/// variable modification unless it equals ushort.MaxValue, the no-modification marker.
		/// </summary>
		private static double GetAaMass(char aa, System.Collections.Generic.IDictionary<char, BaseLib.Mol.Modification> fmods, ushort varMod) {
			double mass = BaseLib.Mol.AminoAcids.AaMonoMasses[aa];
			if (fmods.ContainsKey(aa)) mass += fmods[aa].DeltaMass;
			if (varMod != ushort.MaxValue) mass += BaseLib.Mol.Tables.ModificationList[varMod].DeltaMass;
			return mass;
		}

		/// <summary>
		/// Checks only target proteins, in the given order, and stops at the first protein that
		/// yields an elongation.
		/// </summary>
		private void CheckPeptideElongation(int ind, string sequence, System.Collections.Generic.IDictionary<char, BaseLib.Mol.Modification> fmods,
			MsLib.Data.Peptide.PeptideModificationState varMods, bool nterm, double massTol, System.Collections.Generic.IEnumerable<string> proteinIds,
			MsLib.Data.Protein.ProteinSet proteinSet) {
			foreach (string proteinId in proteinIds) {
				MsLib.Data.Protein.Protein prot = proteinSet.Get(proteinId);
				if (prot.Decoy) continue;
				bool success = CheckPeptideElongation(ind, sequence, fmods, varMods, nterm, massTol, prot.Sequence);
				if (success) return;
			}
		}

		/// <summary>
		/// Looks for the peptide at every place it occurs in the protein and extends it toward the
		/// preferred terminus only. The terminal modification's mass is subtracted first, since
		/// extension moves that terminus. Example: protein "MKAPEPTIDE", peptide "PEPTIDE",
		/// N-terminal: the match is at 3, and adding A at i = 2 stores "K.APEPTIDE" with a length
		/// change of 1. A non-amino-acid character or an overshoot ends the search in this protein
		/// without trying later matches.
		/// </summary>
		private bool CheckPeptideElongation(int ind, string pepSequence, System.Collections.Generic.IDictionary<char, BaseLib.Mol.Modification> fmods,
			MsLib.Data.Peptide.PeptideModificationState varMods, bool nterm, double massTol, string protSequence) {
			double obsDeltaMass = deltaMass[ind];
			double seqDeltaMass = 0;
			int[] matches = BaseLib.Util.StringUtils.AllIndicesOf(protSequence, pepSequence);
			foreach (int match in matches) {
				seqDeltaMass = 0;
				if (nterm) {
					ushort nTermMod = varMods.NTermModification;
					if (nTermMod != ushort.MaxValue) seqDeltaMass -= BaseLib.Mol.Tables.ModificationList[nTermMod].DeltaMass;
					for (int i = match - 1; i >= 0; i--) {
						char aa = protSequence[i];
						if (BaseLib.Mol.AminoAcids.SingleLetterAas.IndexOf(aa) < 0) return false;
						seqDeltaMass += GetAaMass(aa, fmods, ushort.MaxValue);
						if (System.Math.Abs(seqDeltaMass - obsDeltaMass) <= massTol) {
							// The stored value is the extended peptide with the residue before it
							// split off by a dot. At the protein start there is no such residue,
							// so the value starts with the dot.
							string val = "." + protSequence.Substring(i, match - i + pepSequence.Length);
							if ((i - 1) >= 0) val = protSequence[i - 1] + val;
							elongations.Add(modScanNumber[ind], val);
							deltaLength.Add(modScanNumber[ind], match - i);
							return true;
						}
						if (seqDeltaMass > (obsDeltaMass + 0.1)) return false;
					}
				} else {
					ushort cTermMod = varMods.CTermModification;
					if (cTermMod != ushort.MaxValue) seqDeltaMass -= BaseLib.Mol.Tables.ModificationList[cTermMod].DeltaMass;
					for (int i = match + pepSequence.Length; i < protSequence.Length; i++) {
						char aa = protSequence[i];
						if (BaseLib.Mol.AminoAcids.SingleLetterAas.IndexOf(aa) < 0) return false;
						seqDeltaMass += GetAaMass(aa, fmods, ushort.MaxValue);
						if (System.Math.Abs(seqDeltaMass - obsDeltaMass) <= massTol) {
							// For C-terminal growth the peptide runs from match to i; the length
							// change is i - match - pepSequence.Length + 1, e.g. 1 when exactly
							// one residue is added.
							string val = protSequence.Substring(match, i - match + 1) + ".";
							if ((i + 1) < protSequence.Length) val += protSequence[i + 1];
							elongations.Add(modScanNumber[ind], val);
							deltaLength.Add(modScanNumber[ind], i - match - pepSequence.Length + 1);
							return true;
						}
						if (seqDeltaMass > (obsDeltaMass + 0.1)) return false;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// True when CheckPeptideLengthChange recorded an elongation or shortening for this row's
		/// scan.
		/// </summary>
		internal bool IsPeptide(int j) {
			int scanNumber = modScanNumber[j];
			return elongations.ContainsKey(scanNumber) || shortenings.ContainsKey(scanNumber);
		}

		/// <summary>
		/// Unlike SetClusterInfo, this does not load the file first and leaves the modification
		/// name as it is.
		/// </summary>
		internal void UpdateClusterInfo(int ind, int clusterInd, double m, double dm, int forwardCount, int decoyCount) {
			clusterIndex[ind] = clusterInd;
			clusterMean[ind] = m;
			clusterErr[ind] = dm;
			clusterForwardCount[ind] = forwardCount;
			clusterReverseCount[ind] = decoyCount;
		}

		/// <summary>
		/// Returns the residue count of the recorded peptide, leaving out the flanking residue. A
		/// dot at position 0 or 1 means the flank is in front ("K.APEPTIDE" gives 8); otherwise the
		/// peptide is before the dot ("PEPTIDE.K" gives 7). Throws for rows without a recorded
		/// length change.
		/// </summary>
		internal double GetPeptideLength(int j) {
			int scanNumber = modScanNumber[j];
			string sequence;
			if (elongations.ContainsKey(scanNumber)) sequence = elongations[scanNumber];
			else if (shortenings.ContainsKey(scanNumber)) sequence = shortenings[scanNumber];
			else throw new System.Exception("Item is not a peptide.");
			int ind = sequence.IndexOf('.');
			sequence = ind < 2 ? sequence.Substring(ind + 1) : sequence.Substring(0, ind);
			return sequence.Length;
		}

		internal MsLib.Search.AndromedaPeptide GetPeptide(int ind) {
			return peptide[ind];
		}

		internal int GetLabelIndex(int ind) {
			return labelIndex[ind];
		}

		/// <summary>
		/// Caps every PEP at 1; NaN values stay NaN because Math.Min returns NaN for them.
		/// </summary>
		internal void LimitPep() {
			for (int i = 0; i < pep.Length; i++) {
				pep[i] = System.Math.Min(pep[i], 1);
			}
		}

		/// <summary>
		/// Rescores every row's MS/MS spectrum and adds it as a dependent hit to its identified
		/// peptide. Reporter-ion runs first load reporter data from basePath plus ".repQuant". Scan
		/// metadata keeps NaN or -1 defaults when the scan has no MS2 index.
		/// </summary>
		internal void ProcessPeptides(ObdaLio.Basic.DorleRaParams mqpar, int fileIndex, System.Collections.Generic.Dictionary<string, int> proteinIdToGroupIndex,
			ObdaLio.Data.PeakListLayer peakList, MsLib.Raw.RawFileLayer rf, ObdaLio.Search.MsmsData msmsData,
			MsLib.Data.Peptide.IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, ObdaLio.Features.ReQuantResult reQuantResult,
			MsLib.Data.Protein.ProteinSet proteinSet, string basePath, MsLib.Util.QueryType type) {

			if (index == null) Read();
			ObdaLio.Basic.GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
			ObdaLio.Reporter.ReporterQuantResult reporterQuantResult = null;
			if (param.lcmsRunType == ObdaLio.Data.LcmsRunType.ReporterIon) {
				reporterQuantResult = new ObdaLio.Reporter.ReporterQuantResult(basePath + ".repQuant");
				reporterQuantResult.Read();
			}
			BaseLib.Mol.Enzyme[] enzymes = BaseLib.Mol.Tables.ToEnzymes(param.enzymes);
			BaseLib.Mol.EnzymeMode enzymeMode = param.enzymeMode;

			for (int j = 0; j < index.Length; j++) {
				MsLib.Search.AndromedaPeptide p = peptide[j];
				int scanNumber = modScanNumber[j];
				int ms2Ind = rf.GetMs2IndexFromScanNumber(scanNumber);
				float[] repQuant = null, repQuantNc = null;
				float repPif = float.NaN, repFrac = float.NaN;
				if (param.lcmsRunType == ObdaLio.Data.LcmsRunType.ReporterIon) {
					repQuant = reporterQuantResult.GetIntensitiesFromScanNumber(scanNumber);
					repQuantNc = reporterQuantResult.GetIntensitiesNotCorrectedFromScanNumber(scanNumber);
					if (ms2Ind >= 0) repPif = peakList.IntensityFractionWindow[ms2Ind];
					repFrac = reporterQuantResult.GetReporterFractionFromScanNumber(scanNumber);
				}
				int scanEventNumber = -1;
				double mz = double.NaN, selectedMonoMz = double.NaN;
				float rt = float.NaN, pif = float.NaN, tif = float.NaN, bpf = float.NaN;
				float intensity = float.NaN, selectedIntensity = float.NaN, apexFraction = float.NaN;
				int preScanNumber = -1, selectedCharge = -1, apexOffset = -1;
				float apexOffsetTime = float.NaN;
				if (ms2Ind >= 0) {
					scanEventNumber = rf.GetScanEventNumberForMs2Ind(ms2Ind);
					mz = rf.GetMs2ParentMz(ms2Ind);
					selectedMonoMz = rf.Ms2MonoisotopicMz[ms2Ind];
					rt = rf.Ms2Rt[ms2Ind];
					pif = peakList.GetMs2ParentIntensityFractionWindow(ms2Ind);
					tif = peakList.GetMs2ParentIntensityFractionTotal(ms2Ind);
					bpf = peakList.GetMs2ParentBasePeakFraction(ms2Ind);
					peakList.GetMs2PrecursorData(ms2Ind, out preScanNumber, out intensity, out apexFraction, out apexOffset, out apexOffsetTime);
				}
				int multipletId = -1;
				int isotopeId = -1;
				int multipletState = -1;
				ObdaLio.Features.Multiplet multiplet = null;
				ObdaLio.Features.IsotopeCluster isotopeCluster = null;
				// The query type decides which feature the hit is grouped under; other types leave
				// multiplet and isotope ids at -1.
				switch (type) {
					case MsLib.Util.QueryType.Multiplet:
						int[] multMult = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
						multipletId = multMult[0];
						multipletState = multMult[1];
						multiplet = peakList.GetMultiplet(multipletId);
						break;
					case MsLib.Util.QueryType.Isotope:
						isotopeId = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
						isotopeCluster = peakList.GetIsotopeCluster(isotopeId);
						break;
				}
				MsLib.Search.MsmsSpectrum s = msmsData.GetSpectrumFromScanNumber(scanNumber);
				string fragType = s.fragType;
				string massAnalyzer = s.massAnalyzer;
				double[] masses = s.masses;
				float[] intensities = s.intensities;
				// Rows whose spectrum has no fragmentation type are skipped before scoring.
				if (fragType == null) continue;
				MsLib.Fragment.FragmentSpectrumSettings settings = mqpar.msmsParams[massAnalyzer];
				MsLib.Fragment.FragmentationType fragmentationType = MsLib.Fragment.FragmentationType.FromName(fragType);
				MsLib.Analyzer.MsmsMassAnalyzer msmsMassAnalyzer = MsLib.Analyzer.MsmsMassAnalyzer.FromName(massAnalyzer);
				MsLib.Data.Psm.MsmsHitDependent msmsHit = new MsLib.Data.Psm.MsmsHitDependent(
					p,
					scanNumber, scanEventNumber, fileIndex, type,
					multipletState,
					rt, mz, selectedMonoMz, fixedModifications[j], param.multiplicity, param.Labels,
					fragmentationType.Index, msmsMassAnalyzer.Index,
					pif, tif, bpf, preScanNumber, intensity, apexFraction, apexOffset, apexOffsetTime, ms2Ind,
					pep[j]
				);
				msmsHit.CalcAndromedaScore(settings.MatchTolerance, settings.MatchToleranceInPpm, settings.Topx, mqpar.topxWindow, mqpar.fixedModifications,
					masses, intensities, fragmentationType, settings.HigherCharges, settings.IncludeWater, settings.IncludeAmmonia, settings.DependentLosses,
					enzymes, enzymeMode, 3, false);

				// peptideSequences must be sorted ascending and aligned with identifiedPeptides,
				// because BinarySearch needs that order and its index picks the peptide.
				int tmpPepInd = System.Array.BinarySearch(peptideSequences, p.Sequence);
				if (tmpPepInd < 0) continue; // Only MS2 scans with an identified unmodified peptide matching at least one scan are considered.

				// Maps the peptide's proteins to known group indices. The last Where reads
				// tmpGroupInds lazily, so groups added earlier in the same foreach are skipped as
				// duplicates.
				System.Collections.Generic.HashSet<int> tmpGroupInds = new System.Collections.Generic.HashSet<int>();
				System.Collections.Generic.IEnumerable<int> newGroupInds = System.Linq.Enumerable.Where(
					System.Linq.Enumerable.Select(
						System.Linq.Enumerable.Where(
							System.Linq.Enumerable.Select<int, string>(p.ProteinIndex, proteinSet.GetName),
							proteinIdToGroupIndex.ContainsKey),
						protId => proteinIdToGroupIndex[protId]),
					groupInd => !tmpGroupInds.Contains(groupInd));
				foreach (int newGroupInd in newGroupInds) {
					tmpGroupInds.Add(newGroupInd);
				}
				
				// Each row gets its own full-scan wrapper around the shared peak list.
				AddDependentHit(
					identifiedPeptides[tmpPepInd],
					msmsHit,
					mqpar,
					param,
					p,
					fileIndex,
					type,
					multipletId,
					isotopeId,
					multiplet,
					isotopeCluster,
					new ObdaLio.Data.PeakListFullScan(peakList),
					mz,
					reQuantResult,
					repQuant,
					repQuantNc,
					repPif,
					repFrac
				);
			}
		}

		/// <summary>
		/// Groups the hit under the modification-specific peptide keyed by the count projection of
		/// its true modifications. That entry is created with the peptide's mass on first use.
		/// </summary>
		private static void AddDependentHit(MsLib.Data.Peptide.IdentifiedPeptide ip, MsLib.Data.Psm.MsmsHitDependent msmsHit,
			ObdaLio.Basic.DorleRaParams mqpar, ObdaLio.Basic.GroupParams param,
			MsLib.Search.AndromedaPeptide p, int fileIndex, MsLib.Util.QueryType type, int multipletId, int isotopeId,
			ObdaLio.Features.Multiplet multiplet, ObdaLio.Features.IsotopeCluster isotopeCluster,
			ObdaLio.Data.IPeakListLayer peakList, double mz,
			ObdaLio.Features.ReQuantResult reQuantificationResult,
			float[] repQuant, float[] repQuantNc, float repPif, float repFrac) {

			MsLib.Data.Peptide.PeptideModificationCounts modifications = p.Modifications.GetTrueModifications().ProjectToCounts();
			if (!ip.modifiedPeptides.ContainsKey(modifications))
				ip.modifiedPeptides.Add(
					modifications,
					new MsLib.Data.ModPep.ModificationSpecificPeptide(ip.Mass, modifications)
				);

			AddDependentHit(
				ip.modifiedPeptides[modifications],
				msmsHit,
				mqpar,
				param,
				fileIndex,
				type,
				multipletId,
				isotopeId,
				multiplet,
				isotopeCluster,
				peakList,
				mz,
				reQuantificationResult,
				repQuant,
				repQuantNc,
				repPif,
				repFrac
			);
		}

		/// <summary>
		/// Adds the hit to the dependent evidence of its multiplet or isotope cluster in this raw
		/// file, created at the first hit. The reporter intensities of the scan with the highest
		/// precursor intensity fraction are kept.
		/// </summary>
		private static void AddDependentHit(MsLib.Data.ModPep.ModificationSpecificPeptide msp, MsLib.Data.Psm.MsmsHitDependent msmsHit,
			ObdaLio.Basic.DorleRaParams mqpar, ObdaLio.Basic.GroupParams param, int fileIndex, MsLib.Util.QueryType type, int multipletId,
			int isotopeId, ObdaLio.Features.Multiplet multiplet, ObdaLio.Features.IsotopeCluster isotopeCluster,
			ObdaLio.Data.IPeakListLayer peakList, double mz, ObdaLio.Features.ReQuantResult reQuantificationResult,
			float[] repQuant, float[] repQuantNc, float repPif, float repFrac) {
			MsLib.Data.Evidence.IMsmsEvidence ev = null;
			if (type == MsLib.Util.QueryType.Multiplet) {
				MsLib.Data.Evidence.MultipletDependentEvidence mev = null;
				// The scan keeps the last evidence that matches both raw file and multiplet id;
				// there should be at most one.
				foreach (MsLib.Data.Evidence.MultipletDependentEvidence e in msp.MultipletDependentEvidence) {
					if (e.RawFileIndex == fileIndex && e.MultipletId == multipletId) mev = e;
				}
				if (mev == null) {
					// New multiplet evidence copies the multiplet's feature values and its
					// peak-list charge and calibrated retention time.
					mev = new MsLib.Data.Evidence.MultipletDependentEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
						peakList.GetCalibratedRtFromRt(multiplet.RetentionTime), multiplet.RetentionTime, multiplet.RetentionTimeMin,
						multiplet.RetentionTimeMax, multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities,
						multiplet.IntensityCorrection, multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs,
						multiplet.Npoints, multiplet.Niso, multiplet.Nscans);
					msp.Evidence.Add(mev);
				}
				mev.DependentMsmsHits.Add(msmsHit);
				ev = mev;
			} else if (type == MsLib.Util.QueryType.Isotope) {
				MsLib.Data.Evidence.IsotopeDependentEvidence iev = null;
				foreach (MsLib.Data.Evidence.IsotopeDependentEvidence e in msp.IsotopeDependentEvidence) {
					if (e.RawFileIndex == fileIndex && e.IsotopeId == isotopeId) iev = e;
				}
				if (iev == null) {
					// Ratio pairs = m(m-1)/2, e.g. 3 for multiplicity 3. Without requantification,
					// ratios are NaN and shifts are zero; intensities are the cluster intensity
					// when m is 1 and zeros per label otherwise.
					int pairs = param.multiplicity * (param.multiplicity - 1) / 2;
					bool requant = reQuantificationResult != null && reQuantificationResult.ContainsIsotopeIndex(isotopeId);
					iev = new MsLib.Data.Evidence.IsotopeDependentEvidence(isotopeId, fileIndex, isotopeCluster.Intensity, 1,
						peakList.GetCalibratedRtFromRt(isotopeCluster.RetentionTime), isotopeCluster.RetentionTime,
						isotopeCluster.RetentionTimeMin, isotopeCluster.RetentionTimeMax, isotopeCluster.Charge,
						requant ? reQuantificationResult.GetRatios(isotopeId) : BaseLib.Util.ArrayUtils.FillArray(i => float.NaN, pairs),
						requant ? reQuantificationResult.GetShifts(isotopeId) : new int[pairs],
						requant ? reQuantificationResult.GetNormalizedRatios(isotopeId) : BaseLib.Util.ArrayUtils.FillArray(i => float.NaN, pairs),
						requant ? reQuantificationResult.GetIntensities(isotopeId)
							: param.multiplicity == 1 ? new[] {isotopeCluster.Intensity} : new float[param.multiplicity]);
					msp.Evidence.Add(iev);
				}
				iev.DependentMsmsHits.Add(msmsHit);
				ev = iev;
			}
			// Reporter values are kept only if present and at or above the reporter-fraction
			// threshold. They replace earlier values only when this scan's precursor fraction is
			// strictly higher, so a NaN repPif never replaces existing values.
			if (ev != null && repQuant != null && repFrac >= mqpar.reporterFraction && (ev.ReporterIntensities == null || repPif > ev.ReporterPif)) {
				ev.ReporterIntensities = repQuant;
				ev.ReporterIntensitiesNoCorrection = repQuantNc;
				ev.ReporterPif = repPif;
				ev.ReporterFraction = repFrac;
			}
		}
		#endregion
	}
}
