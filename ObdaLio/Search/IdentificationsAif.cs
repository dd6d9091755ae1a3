/*
 * Keeps, for each query index of an all-ion fragmentation search, a list of Andromeda peptide
 * candidates ranked by score, and saves it to or loads it from one binary file. The main
 * constructor orders queries by index, sorts each candidate list by descending score, drops
 * queries without candidates, flags whether each top hit is forward, and collapses repeated
 * indices. Most accessors call Read when their arrays are null, so an instance built from a path
 * alone fills itself on first use. Merge combines two sets under the same rules.
 * FillProteinToPepTable and ProcessPeptides rescore top hits against their MS/MS spectra to build
 * a protein-to-sequence table and to attach evidence to identified peptides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Util;
using MsLib.Search;

namespace ObdaLio.Search
{
	/// <summary>
	/// Three arrays run in parallel by position: indices, peptides and isHighestScoringCorrect;
	/// every operation that reorders or filters one applies the same positions to the other two.
	/// </summary>
	class IdentificationsAif
	{
		/// <summary>
		/// Location used by Read, Write and Exists; it can be changed later through the FilePath
		/// setter.
		/// </summary>
		string filePath;
		/// <summary>
		/// Candidates per query, best first; lookups take element [0] as the top hit, so each inner
		/// array must be non-empty.
		/// </summary>
		AndromedaPeptide[][] peptides;
		/// <summary>
		/// Query indices in ascending order; GetIndByIndex and Contains binary-search this array
		/// and depend on that order.
		/// </summary>
		int[] indices;
		/// <summary>
		/// Decides which feature ProcessPeptides looks up, and is stored as one byte at the end of
		/// the file.
		/// </summary>
		QueryType type;

		/// <summary>
		/// Whether the top candidate of each query maps to a forward protein, computed once in the
		/// constructor or read from the file.
		/// </summary>
		bool[] isHighestScoringCorrect;

		/// <summary>
		/// Leaves all arrays null, so the first accessor that checks for null loads the data from
		/// filePath.
		/// </summary>
		internal IdentificationsAif(string filePath)
		{
            this.filePath = filePath;
		}

		internal IdentificationsAif(IList<AndromedaQueryAif> queries, string filePath, QueryType type, ProteinSet proteinSet)
		{
			this.filePath = filePath;
			this.type = type;
			indices = new int[queries.Count];
			peptides = new AndromedaPeptide[queries.Count][];
			for (int i = 0; i < indices.Length; i++) indices[i] = queries[i].Index;
			// Sorting indices and queries with the same order keeps each query at the position of
			// its own index.
			int[] order = ArrayUtils.Order(indices);
			indices = ArrayUtils.SubArray(indices, order);
			queries = ArrayUtils.SubArray(queries, order);
			for (int i = 0; i < queries.Count; i++)
			{
				peptides[i] = queries[i].GetPeptides();
				double[] scores = new double[peptides[i].Length];
				// Scores are negated so the ascending Order yields descending scores; for example
				// 30, 50, 10 become -30, -50, -10 and the candidates come out as 50, 30, 10.
				for (int j = 0; j < scores.Length; j++) scores[j] = -peptides[i][j].Score;
				int[] ind = ArrayUtils.Order(scores);
				peptides[i] = ArrayUtils.SubArray(peptides[i], ind);
			}
			// Queries without candidates are removed here, because later code reads peptides[i][0]
			// without a length check.
			List<int> take = new List<int>();
			for (int i = 0; i < indices.Length; i++)
			{
				if (peptides[i].Length > 0) take.Add(i);
			}
			int[] takeInds = take.ToArray();
			indices = ArrayUtils.SubArray(indices, takeInds);
			peptides = ArrayUtils.SubArray(peptides, takeInds);
			isHighestScoringCorrect = new bool[indices.Length];
			for (int i = 0; i < isHighestScoringCorrect.Length; i++)
				isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
			// Reduce needs the ascending index order set up above so that repeated indices are
			// adjacent.
			Reduce(indices, peptides, isHighestScoringCorrect, out indices, out peptides, out isHighestScoringCorrect);
		}

		/// <summary>
		/// Counts the non-label modifications of the top candidate only; lower-ranked candidates
		/// are ignored.
		/// </summary>
		internal int GetNmods(int index)
		{
			if (this.peptides == null) Read();
			AndromedaPeptide peptide = this.peptides[index][0];
			return peptide.Modifications.CountNonlabel;
		}

		/// <summary>
		/// Builds the key from the per-type, per-residue counts that CountNonlabels gives for the
		/// top candidate's sequence.
		/// </summary>
		internal ModificationKey GetMods(int index)
		{
			if (this.peptides == null) Read();
			AndromedaPeptide peptide = this.peptides[index][0];
			Dictionary<Tuple<ushort, char>, int> modSeq = peptide.Modifications.CountNonlabels(peptide.Sequence);
			return new ModificationKey(modSeq);
		}

		internal int Count
		{
			get
			{
				if (this.indices == null) Read();
				return this.indices.Length;
			}
		}

		internal int[] Indices
		{
			get
			{
				if (this.indices == null) Read();
				return this.indices;
			}
		}

		internal AndromedaPeptide[][] Peptides
		{
			get
			{
				if (this.peptides == null) Read();
				return this.peptides;
			}
		}

		/// <summary>
		/// Write-only; it changes where later Read, Write and Exists calls look, without reloading
		/// anything.
		/// </summary>
		internal string FilePath
		{
			set { this.filePath = value; }
		}

		internal AndromedaPeptide[] GetPeptidesAt(int index)
		{
			if (this.peptides == null) Read();
			return this.peptides[index];
		}

		internal double GetHighestScore(int index)
		{
			if (this.peptides == null) Read();
			return this.peptides[index][0].Score;
		}

		/// <summary>
		/// Returns the top score minus the score of the first lower-ranked candidate with a
		/// different sequence; candidates 80 PEPTIDE, 75 PEPTIDE, 40 PEPTIDK give 80 - 40 = 40.
		/// </summary>
		internal double GetDeltaScore(int index)
		{
			if (this.peptides == null) Read();
			AndromedaPeptide[] p = this.peptides[index];
			double score = p[0].Score;
			string sequence = p[0].Sequence;
			// Stays 0 when every candidate shares the top sequence, so the result is then the top
			// score itself.
			double secondScore = 0;
			for (int i = 1; i < p.Length; i++)
			{
				// Plain string equality here, unlike the AndromedaScore.EqualsIl comparison used
				// by CalcAndromedaDeltaScoreAif.
				if (!p[i].Sequence.Equals(sequence))
				{
					secondScore = p[i].Score;
					break;
				}
			}
			return score - secondScore;
		}

		internal string GetBestSequence(int index)
		{
			if (this.peptides == null) Read();
			return this.peptides[index][0].Sequence;
		}

		/// <summary>
		/// Only the top candidate decides the flag, through its IsForward test against the protein
		/// set.
		/// </summary>
		bool IsHighestScoringCorrect(int index, ProteinSet proteinSet)
		{
			AndromedaPeptide[] peptides = GetPeptidesAt(index);
			AndromedaPeptide p = peptides[0];
			return p.IsForward(proteinSet);
		}

		/// <summary>
		/// Returns the stored flag without computing anything and without a lazy Read.
		/// </summary>
		internal bool IsHighestScoringCorrect(int index)
		{
			return isHighestScoringCorrect[index];
		}

		internal bool[] HighestScoringCorrect
		{
			get { return isHighestScoringCorrect; }
		}

		/// <summary>
		/// Takes a query index, not a position; returns null when that index is not stored.
		/// </summary>
		internal AndromedaPeptide GetTopPeptideByIndex(int index)
		{
			AndromedaPeptide[] peps = GetPeptidesByIndex(index);
			return peps == null ? null : peps[0];
		}

		internal AndromedaPeptide[] GetPeptidesByIndex(int index)
		{
			int i = GetIndByIndex(index);
			return i < 0 ? null : peptides[i];
		}

		/// <summary>
		/// Converts a query index to its position by binary search on the sorted indices, returning
		/// -1 when absent or when no data could be loaded.
		/// </summary>
		internal int GetIndByIndex(int scanNumber)
		{
			if (peptides == null) Read();
			if (indices == null) return -1;
			int ind = Array.BinarySearch(indices, scanNumber);
			if (ind < 0) return -1;
			return ind;
		}

		/// <summary>
		/// File layout: an int count, then per entry the int index, an int candidate count, each
		/// candidate as AndromedaPeptide reads it, and a bool flag; one type byte follows the last
		/// entry. When the file is missing the fields are left unchanged.
		/// </summary>
		internal void Read()
		{
			if (!File.Exists(filePath)) return;
			using (BinaryReader reader = FileUtils.GetBinaryReader(filePath))
			{
				int length = reader.ReadInt32();
				indices = new int[length];
				peptides = new AndromedaPeptide[length][];
				isHighestScoringCorrect = new bool[length];
				for (int i = 0; i < indices.Length; i++)
				{
					indices[i] = reader.ReadInt32();
					int len = reader.ReadInt32();
					peptides[i] = new AndromedaPeptide[len];
					for (int j = 0; j < peptides[i].Length; j++)
					{
						peptides[i][j] = new AndromedaPeptide(reader);
					}
					isHighestScoringCorrect[i] = reader.ReadBoolean();
				}
				byte b = reader.ReadByte();
				// A byte other than 0, 1 or 2 leaves type at its previous value.
				switch (b)
				{
					case 0:
						type = QueryType.Peak;
						break;
					case 1:
						type = QueryType.Isotope;
						break;
					case 2:
						type = QueryType.Multiplet;
						break;
				}
				reader.Close();
			}
		}

		/// <summary>
		/// Must write the exact layout Read expects; any existing file is deleted first, so the new
		/// content always replaces the old.
		/// </summary>
		internal void Write()
		{
			if (File.Exists(filePath)) File.Delete(filePath);
			using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath))
			{
				writer.Write(indices.Length);
				for (int i = 0; i < indices.Length; i++)
				{
					writer.Write(indices[i]);
					writer.Write(peptides[i].Length);
					for (int j = 0; j < peptides[i].Length; j++)
					{
						peptides[i][j].Write(writer);
					}
					writer.Write(isHighestScoringCorrect[i]);
				}
				switch (type)
				{
					case QueryType.Peak:
						writer.Write((byte)0);
						break;
					case QueryType.Isotope:
						writer.Write((byte)1);
						break;
					case QueryType.Multiplet:
						writer.Write((byte)2);
						break;
				}
				writer.Flush();
				writer.Close();
			}
		}

		/// <summary>
		/// Stores the given arrays by reference without sorting, so indicesIn must already be
		/// ascending for the lookups to work.
		/// </summary>
		internal void SetData(int[] indicesIn, AndromedaPeptide[][] peptidesIn, bool[] isHighestScoringCorrectIn)
		{
			indices = indicesIn;
			peptides = peptidesIn;
			isHighestScoringCorrect = isHighestScoringCorrectIn;
		}

		/// <summary>
		/// Keeps the entries at positions inds, in the order given, across all three parallel
		/// arrays.
		/// </summary>
		internal void Extract(int[] inds)
		{
			this.indices = ArrayUtils.SubArray(this.indices, inds);
			this.peptides = ArrayUtils.SubArray(this.peptides, inds);
			this.isHighestScoringCorrect = ArrayUtils.SubArray(this.isHighestScoringCorrect, inds);
		}

		/// <summary>
		/// For each query, rescores the top candidate and its delta against the query's spectrum,
		/// and when both pass the thresholds adds the sequence to the set of every protein it maps
		/// to.
		/// </summary>
		internal void FillProteinToPepTable(Dictionary<string, HashSet<string>> protIdToPepSeqs, ProteinSet proteinSet, DorleRaParams mqpar, MsmsDataAif msmsData, GroupParams param)
		{
			if (this.peptides == null) Read();
			for (int i = 0; i < peptides.Length; i++)
			{
				AndromedaPeptide[] peps = peptides[i];
				AndromedaPeptide pe = peps[0];
				int[] proteins = pe.ProteinIndex;
				if (!DigestionUtil.ValidPeptide(pe.Sequence)) continue;
				// The query index doubles as the spectrum index in msmsData.
				int scanNumber = indices[i];
				string sequence = pe.Sequence;
				if (!DigestionUtil.ValidPeptide(sequence)) continue;
				Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
				EnzymeMode enzymeMode = param.enzymeMode;
				double[] specMasses;
				float[] specIntensities;
				int[] specWeights, specSilInds;
				string[] specAaCounts;
				float[] specCorr;
				msmsData.GetSpectrumAt(scanNumber, out specMasses, out specIntensities, out specSilInds,
					out specWeights, out specAaCounts, out specCorr);
				PeptideModificationState state = pe.Modifications.GetTrueModifications();
				FragmentationType fragType = FragmentationType.hcd;
				bool consecutiveCleave = false;
				// Missed-cleavage counting applies only in specific enzyme mode; otherwise ncleave
				// stays 0 and consecutiveCleave false.
				int ncleave = enzymeMode == EnzymeMode.Specific ? DigestionUtil.GetNcleave(enzymes, sequence, out consecutiveCleave) : 0;
				double score = CalcAndromedaScoreAif(pe, mqpar.aifMsmsTol, true, mqpar.aifTopx, mqpar.topxWindow, mqpar.fixedModifications,
					specMasses, specIntensities, specWeights, specSilInds, specAaCounts, specCorr, fragType, param.Labels, true, ncleave, consecutiveCleave);
				double deltaScore = CalcAndromedaDeltaScoreAif(peps, sequence, score, mqpar.aifMsmsTol, true, mqpar.aifTopx, mqpar.topxWindow, mqpar.fixedModifications,
					specMasses, specIntensities, specWeights, specSilInds, specAaCounts, specCorr, fragType, param.Labels, true, ncleave, consecutiveCleave);
				// A peptide with no true modifications is held to the unmodified thresholds, any
				// other to the modified ones, for both score and delta score.
				if (score < (state.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides)) continue;
				if (deltaScore < (state.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides)) continue;
				foreach (string accession in proteins.Select(proteinSet.GetName))
				{
					// Creates the accession's set on first use; the HashSet then keeps each
					// sequence once per protein.
					if (!protIdToPepSeqs.ContainsKey(accession)) protIdToPepSeqs.Add(accession, new HashSet<string>());
					string tempSequence = pe.Sequence;
					if (!protIdToPepSeqs[accession].Contains(tempSequence)) protIdToPepSeqs[accession].Add(tempSequence);
				}
			}
		}

		/// <summary>
		/// Rescores only the first lower-ranked candidate whose sequence differs from the given one
		/// under EqualsIl, on the same spectrum and settings, and returns the given score minus it.
		/// </summary>
		static double CalcAndromedaDeltaScoreAif(IList<AndromedaPeptide> peps,
			string sequence, double score, double ms2Tol, bool inPpm, int topx,
			double topxWindow, string[] fixedModifications,
			double[] specMasses, float[] specIntensities, int[] specWeights, int[]
			specSilInds, string[] specAacounts, float[] specCorr, FragmentationType fragType,
			IList<string[]> labelMods, bool dependentLosses, int ncleave, bool consecutiveCleave)
		{
			for (int i = 1; i < peps.Count; i++)
			{
				if (!AndromedaScore.EqualsIl(peps[i].Sequence, sequence))
				{
					double nextScore = CalcAndromedaScoreAif(peps[i], ms2Tol, inPpm, topx,
						topxWindow, fixedModifications,
						specMasses, specIntensities, specWeights,
						specSilInds, specAacounts, specCorr, fragType,
						labelMods, dependentLosses, ncleave, consecutiveCleave);
					return score - nextScore;
				}
			}
			// When all candidates share the sequence, the delta equals the given score.
			return score; // no second score means second score is zero
		}

		/// <summary>
		/// Gathers fixed, terminal, label and variable modification inputs for one candidate, then
		/// runs the Andromeda positioning score on the spectrum and returns only the score; every
		/// other output is discarded.
		/// </summary>
		static double CalcAndromedaScoreAif(AndromedaPeptide p, double ms2Tol,
			bool inPpm, int topx, double topxWindow, string[] fixedModifications,
			double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts,
			float[] specCorr, FragmentationType fragType, IList<string[]> labelMods, bool dependentLosses,
			int ncleave, bool consecutiveCleave)
		{
			int charge = p.Charge;
			double mass = p.Mass;
			string sequence = p.Sequence;
			PeptideModificationState state = p.Modifications.GetTrueModifications();
			List<string> fixedModNames = new List<string>();
			foreach (string fm in fixedModifications)
			    fixedModNames.Add(fm);
			Dictionary<char, double> conflModMasses = MolUtil.GetConflictingModMasses(fixedModNames.ToArray());
			char[] specificAas = ArrayUtils.GetKeys(conflModMasses);
			// Sorting the residues and filling aaMods from the sorted keys keeps both arrays
			// aligned by position.
			Array.Sort(specificAas);
			double[] aaMods = new double[specificAas.Length];
			for (int i = 0; i < aaMods.Length; i++)
				aaMods[i] = conflModMasses[specificAas[i]];
			Modification NTermMod;
			Modification CTermMod;
			MolUtil.GetTerminalModifications(fixedModifications, out NTermMod, out CTermMod);
			// A null labelMods gives zero labelings; each label name is looked up in
			// Tables.Modifications.
			Modification[][] labelings = labelMods == null ? new Modification[0][] : new Modification[labelMods.Count][];
			for (int i = 0; i < labelings.Length; i++)
			{
				labelings[i] = new Modification[labelMods[i].Length];
				for (int j = 0; j < labelings[i].Length; j++) labelings[i][j] = Tables.Modifications[labelMods[i][j]];
			}
			Dictionary<char, double>[] labelingAaMods = null;
			// Per-label residue mass tables are built only when there are two or more labelings;
			// with zero or one labelingAaMods stays null.
			if (labelings.Length > 1)
			{
				labelingAaMods = new Dictionary<char, double>[labelings.Length];
				for (int i = 0; i < labelingAaMods.Length; i++)
				{
					labelingAaMods[i] = new Dictionary<char, double>();
					foreach (Modification label in labelings[i])
					{
						for (int j = 0; j < label.AaCount; j++)
						{
							// Dictionary.Add throws if one labeling lists the same residue twice.
							labelingAaMods[i].Add(label.GetAaAt(j), label.DeltaMass);
						}
					}
				}
			}
			// The candidate's true modifications become parallel name and count arrays for the
			// scoring call.
			PeptideModificationCounts modCounts = state.ProjectToCounts();
			ushort[] types = modCounts.ModificationTypes;
			string[] modNames = new string[types.Length];
			int[] counts = new int[types.Length];
			for (int i = 0; i < types.Length; i++)
			{
				modNames[i] = Tables.ModificationList[types[i]].Name;
				counts[i] = modCounts.GetModificationCount(types[i]);
			}
			bool scoreFinished;
			PeptideModificationState newState;
			int placementCount;
			float delta;
			PeakAnnotation[] annotations;
			float[] annotatedIntensities;
			float[] massDiffs;
			double[] annotatedMasses;
			float[] correlations;
			Dictionary<ushort, float[]> modProbs;
			Dictionary<ushort, float[]> modScoreDiffs;
			int nloss;
			float intensityCoverage;
			float peakCoverage;
			EtdSeriesType etdSeriesType;
			double score0 = AndromedaScorePositioning.CalcAndromedaScore(ms2Tol,
				inPpm, topx, topxWindow, sequence, Tables.ToModifications(fixedModNames.ToArray()),
				Tables.ToModifications(modNames), counts,
				specMasses, specIntensities, specWeights,
				specSilInds, specAacounts, null, specCorr,
				charge, out scoreFinished, out newState, out placementCount, out delta,
				out annotations, out annotatedIntensities, out massDiffs,
				out annotatedMasses, out correlations,
				out modProbs, out modScoreDiffs,
				fragType, false, false, false,
				dependentLosses, labelingAaMods, true, mass,
				ncleave, consecutiveCleave, out nloss, false,
				new Func<double, int, int, bool, double>(AndromedaScore.Correction), out intensityCoverage, out peakCoverage, aaMods,
				specificAas, NTermMod, CTermMod, out etdSeriesType);
			return score0;
		}

        internal bool Exists()
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// For each query, finds the feature and charge, looks up the top sequence in
        /// peptideSequences, collects its protein groups, rescores the hit on its spectrum and,
        /// when the match is valid, records it on the matching identified peptide.
        /// </summary>
        internal void ProcessPeptides(DorleRaParams mqpar, int fileIndex,
            Dictionary<string, int> proteinIdToGroupIndex, PeakListLayer peakList,
            MsmsDataAif msmsData,
            IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences,
            ReQuantResult reQuantitationResult,
            ProteinSet proteinSet)
        {
            if (peptides == null) Read();
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            EnzymeMode enzymeMode = param.enzymeMode;
            for (int i = 0; i < peptides.Length; i++)
            {
                AndromedaPeptide[] peps = peptides[i];
                int ind = indices[i];
                int multipletInd = -1, isotopeInd = -1;
                Multiplet multiplet = null;
                IsotopeCluster isotopeCluster = null;
                int charge = 0;
                // Only Multiplet and Isotope set the feature and the charge. For any other
                // type the charge stays 0 and no multiplet or cluster is looked up.
                switch (type)
                {
                    case QueryType.Multiplet:
                        multipletInd = ind;
                        multiplet = peakList.GetMultiplet(multipletInd);
                        charge = peakList.GetMultipletCharge(multipletInd);
                        break;
                    case QueryType.Isotope:
                        isotopeInd = ind;
                        isotopeCluster = peakList.GetIsotopeCluster(isotopeInd);
                        charge = isotopeCluster.Charge;
                        break;
                }
                // Array.BinarySearch needs peptideSequences sorted with the default string
                // comparer; queries whose top sequence is missing are skipped.
                int ipInd = Array.BinarySearch(peptideSequences, peps[0].Sequence);
                if (ipInd < 0) continue;
                HashSet<int> proteinGroups = new HashSet<int>();
                foreach (int proteinId in peps[0].ProteinIndex)
                {
					string protein = proteinSet.GetName(proteinId);
					// Proteins with no group in the map add nothing to proteinGroups.
					if (!proteinIdToGroupIndex.ContainsKey(protein)) continue;
                    int proteinGroupId = proteinIdToGroupIndex[protein];
                    if (!proteinGroups.Contains(proteinGroupId)) proteinGroups.Add(proteinGroupId);
                }
                double[] specMasses;
                float[] specIntensities;
                int[] specWeights, specSilInds;
                string[] specAaCounts;
                float[] specCorr;
                msmsData.GetSpectrumAt(ind, out specMasses, out specIntensities, out specSilInds,
                    out specWeights, out specAaCounts, out specCorr);
				// True when the top hit maps to exactly one protein, while uniqueGroup is true
				// when its proteins fall into exactly one group.
				bool uniqueProteinGroup = peps[0].ProteinIndex.Length == 1;
				bool uniqueGroup = proteinGroups.Count == 1;
                string scoringSequence = peps[0].Sequence;
				// For a Peak query no feature is looked up, so the hit is built with charge 0.
				MsmsHitAif hit = new MsmsHitAif(peps, fileIndex, type, charge);
                bool consecutiveCleave = false;
                int ncleave = enzymeMode == EnzymeMode.Specific ? DigestionUtil.GetNcleave(enzymes, scoringSequence, out consecutiveCleave) : 0;
                hit.CalcAndromedaScore(mqpar.aifMsmsTol, true, mqpar.aifTopx, mqpar.topxWindow,
					mqpar.fixedModifications, scoringSequence,
					specMasses, specIntensities, specWeights, specSilInds, specAaCounts, specCorr,
                    FragmentationType.hcd, param.Labels, true, ncleave, consecutiveCleave, false);
                // Hits that fail Identifications.ValidMatch under the run parameters are dropped
                // before any evidence is added.
                if (!Identifications.ValidMatch(hit, mqpar)) continue;
                AddAifPeptideHit(identifiedPeptides[ipInd], hit, peps, fileIndex,
                    type, multipletInd, isotopeInd, multiplet, isotopeCluster, peakList,
                    param.multiplicity, charge);
                // Each later hit with the same sequence overwrites these two flags, so the last
                // processed query sets them.
                identifiedPeptides[ipInd].UniqueProtein = uniqueProteinGroup;
                identifiedPeptides[ipInd].UniqueGroup = uniqueGroup;
            }
        }

        /// <summary>
        /// Groups the hit under a modification-specific peptide keyed by the true modifications
        /// projected to counts, creating that entry with the identified peptide's mass when it is
        /// new.
        /// </summary>
        static void AddAifPeptideHit(IdentifiedPeptide ip, MsmsHitAif msmsHit,
            IList<AndromedaPeptide> p,
            int fileIndex, QueryType type, int labelId, int isotopeId, Multiplet multiplet,
            IsotopeCluster isotopeCluster, PeakListLayer peakList, byte multiplicity, int charge)
        {
            MsmsHitAif hit = new MsmsHitAif(p, fileIndex, type, charge);
            PeptideModificationCounts modState = hit.TrueModifications.ProjectToCounts();
			if (!ip.modifiedPeptides.ContainsKey(modState))
			{
				ModificationSpecificPeptide msp = new ModificationSpecificPeptide(ip.Mass, modState);
				ip.modifiedPeptides.Add(modState, msp);
			}
			// Passes the top candidate's Pep and Score as the evidence values.
			AddAifPeptideHit(ip.modifiedPeptides[modState], msmsHit, fileIndex, type, labelId, isotopeId, multiplet, isotopeCluster, peakList, multiplicity,
				p[0].Pep, p[0].Score);
		}

		/// <summary>
		/// Adds one evidence record for Multiplet or Isotope queries; any other type adds nothing.
		/// </summary>
		static void AddAifPeptideHit(ModificationSpecificPeptide msp, MsmsHitAif msmsHit,
			int fileIndex, QueryType type, int multipletId, int isotopeId,
			Multiplet multiplet, IsotopeCluster isotopeCluster, PeakListLayer peakList,
			byte multiplicity, double pep, float score)
		{
			switch (type)
			{
				case QueryType.Multiplet:
					// Evidence stores the calibrated retention time together with the raw time,
					// minimum and maximum.
					float elutionTime = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
                    MultipletAifEvidence et = new MultipletAifEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId), elutionTime,
						pep, score, msmsHit, multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax,
						multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection,
						multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution,
						multiplet.HighestPeakMzs, multiplet.Npoints, multiplet.Niso, multiplet.Nscans);
					msp.Evidence.Add(et);
					break;
				case QueryType.Isotope:
					float intensity = isotopeCluster.Intensity;
					elutionTime = peakList.GetCalibratedRtFromRt(isotopeCluster.RetentionTime);
					// One ratio slot per label pair: multiplicity 3 gives 3 * 2 / 2 = 3 pairs,
					// multiplicity 1 gives 0.
					int pairCount = multiplicity * (multiplicity - 1) / 2;
					// An isotope cluster carries no measured ratios, so ratios are NaN and shifts
					// 0.
					float[] ratios = ArrayUtils.FillArray<float>(i => float.NaN, pairCount);
                    int[] shifts = ArrayUtils.FillArray<int>(i => 0, pairCount);
                    float[] normalizedRatios = ArrayUtils.FillArray<float>(i => float.NaN, pairCount);
					// A single-label run stores the cluster intensity; otherwise the array has one
					// zero entry per label.
					float[] intensities = multiplicity == 1 ? new float[]{intensity} : new float[multiplicity];
					IsotopeAifEvidence iet = new IsotopeAifEvidence(isotopeId, fileIndex, intensity, 1, elutionTime, pep, msmsHit,
						isotopeCluster.RetentionTime, isotopeCluster.RetentionTimeMin, isotopeCluster.RetentionTimeMax, isotopeCluster.Charge,
						ratios, shifts, normalizedRatios, intensities);
					msp.Evidence.Add(iet);
					break;
			}
		}

		/// <summary>
		/// Drops references without calling Dispose on the candidates; afterwards any accessor that
		/// checks for null loads the data from the file again.
		/// </summary>
		public void Dispose()
		{
			this.indices = null;
			if (this.peptides != null)
			{
				for (int i = 0; i < this.peptides.Length; i++)
				{
					for (int j = 0; j < this.peptides[i].Length; j++)
						this.peptides[i][j] = null;
					this.peptides[i] = null;
				}
			}
			this.peptides = null;
			this.isHighestScoringCorrect = null;
		}

		/// <summary>
		/// Like Dispose but also calls Dispose on each candidate, and tolerates null inner arrays
		/// and elements.
		/// </summary>
		internal void DeepDispose()
		{
			this.indices = null;
			if (this.peptides != null)
			{
				for (int i = 0; i < this.peptides.Length; i++)
				{
					if (this.peptides[i] != null)
					{
						for (int j = 0; j < this.peptides[i].Length; j++)
						{
							if (this.peptides[i][j] != null)
							{
								this.peptides[i][j].Dispose();
								this.peptides[i][j] = null;
							}
						}
					}
					this.peptides[i] = null;
				}
			}
			this.peptides = null;
			this.isHighestScoringCorrect = null;
		}

		/// <summary>
		/// Neither reloads nor re-sorts; the caller must supply a non-empty array ordered best
		/// first, since [0] is treated as the top hit.
		/// </summary>
		internal void SetPeptidesAt(int i, AndromedaPeptide[] peps)
		{
			this.peptides[i] = peps;
		}

		/// <summary>
		/// Reads the array directly with no lazy Read, so data must already be loaded.
		/// </summary>
		internal int GetIndexAt(int i)
		{
			return this.indices[i];
		}

		internal void Merge(IdentificationsAif other)
		{
			// Only sets of the same query type can be merged; anything else throws.
			if (this.type != other.type) throw new Exception("Different types.");
			if (this.indices == null)
			{
				this.indices = other.indices;
				this.peptides = other.peptides;
				this.isHighestScoringCorrect = other.isHighestScoringCorrect;
				int[] order = ArrayUtils.Order(this.indices);
				this.indices = ArrayUtils.SubArray(this.indices, order);
				this.peptides = ArrayUtils.SubArray(this.peptides, order);
				this.isHighestScoringCorrect = ArrayUtils.SubArray(this.isHighestScoringCorrect, order);
			}
			// The concatenated entries are reordered by index so that Reduce sees repeated indices
			// next to each other.
			this.indices = ArrayUtils.Concat(this.indices, other.indices);
			this.peptides = ArrayUtils.Concat(this.peptides, other.peptides);
			this.isHighestScoringCorrect = ArrayUtils.Concat(this.isHighestScoringCorrect, other.isHighestScoringCorrect);
			int[] order2 = ArrayUtils.Order(this.indices);
			this.indices = ArrayUtils.SubArray(this.indices, order2);
			this.peptides = ArrayUtils.SubArray(this.peptides, order2);
			this.isHighestScoringCorrect = ArrayUtils.SubArray(this.isHighestScoringCorrect, order2);
			Reduce(this.indices, this.peptides, this.isHighestScoringCorrect, out this.indices, out this.peptides, out this.isHighestScoringCorrect);
        }

		/// <summary>
		/// Expects input sorted by index; from each run of equal indices it keeps the entry with
		/// the highest top score, the earlier one on a tie. Indices 5, 5, 7 with top scores 40, 60,
		/// 30 give 5 with 60 and 7 with 30; empty input gives empty arrays.
		/// </summary>
		static void Reduce(IList<int> indices1, IList<AndromedaPeptide[]> peptides1, IList<bool> isHighestScoringCorrect1, out int[] indices2, out AndromedaPeptide[][] peptides2, out bool[] isHighestScoringCorrect2)
		{
			if (indices1.Count == 0)
			{
				indices2 = new int[0];
				peptides2 = new AndromedaPeptide[0][];
				isHighestScoringCorrect2 = new bool[0];
				return;
			}
			List<int> indices = new List<int>();
			List<AndromedaPeptide[]> pep = new List<AndromedaPeptide[]>();
			List<bool> highs = new List<bool>();
			indices.Add(indices1[0]);
			pep.Add(peptides1[0]);
            highs.Add(isHighestScoringCorrect1[0]);
			for (int i = 1; i < indices1.Count; i++)
			{
				if (indices1[i] == indices[indices.Count - 1])
				{
					// Strictly less, so an equal score keeps the entry already stored.
					if (pep[pep.Count - 1][0].Score < peptides1[i][0].Score)
					{
						pep[pep.Count - 1] = peptides1[i];
						indices[indices.Count - 1] = indices1[i];
						highs[highs.Count - 1] = isHighestScoringCorrect1[i];
					}
				}
				else
				{
					pep.Add(peptides1[i]);
					indices.Add(indices1[i]);
					highs.Add(isHighestScoringCorrect1[i]);
				}
			}
			indices2 = indices.ToArray();
			peptides2 = pep.ToArray();
			isHighestScoringCorrect2 = highs.ToArray();
		}

		/// <summary>
		/// Adds only each query's top sequence to the given set.
		/// </summary>
		internal void AddSequences(HashSet<string> x)
		{
			if (this.peptides == null) Read();
			foreach (AndromedaPeptide[] peps in this.peptides)
			{
				x.Add(peps[0].Sequence);
			}
		}

		/// <summary>
		/// Uses the Indices property, so it loads data first when needed, then binary-searches the
		/// sorted indices.
		/// </summary>
		internal bool Contains(int index)
		{
			return Array.BinarySearch(Indices, index) >= 0;
		}
	}
}
