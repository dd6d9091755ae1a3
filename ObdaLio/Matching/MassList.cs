/*
 * Groups repeated observations into a mass list. Each list keeps an error-weighted average mass, a
 * running average time, the observed fraction range, and parallel lists of file indices and
 * multiplet ids. Entries added through AddFdr go into a separate pair of lists and do not move
 * these averages. MassListPeptideInfo attaches an identified peptide: it rescores the top
 * candidate and computes a delta score against the best candidate with a different sequence. Both
 * classes serialize through a BinaryWriter/BinaryReader pair whose field order must match exactly,
 * and MassList writes its peptide info inline behind a null flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using MsLib.Data.Peptide;
using MsLib.Annot;

namespace ObdaLio.Matching
{
	public class MassList : IDisposable
	{
		public double AvMass { get; private set; }
		public double AvTime { get; private set; }
		public double MassErr { get; private set; }
		private readonly byte charge;
		/// <summary>
		/// Zero means no sequence is known yet; Add adopts the first nonzero hash it sees and
		/// afterwards rejects any differing nonzero hash.
		/// </summary>
		internal int sequenceHash;
		/// <summary>
		/// Together with fractionMax this is the inclusive fraction range seen so far;
		/// short.MaxValue in both stands for "no fraction recorded".
		/// </summary>
		private short fractionMin;
		private short fractionMax;

		/// <summary>
		/// fileIndex[j] and multipletId[j] describe the same entry, so both lists always grow
		/// together; the Fdr pair below follows the same rule.
		/// </summary>
		private List<ushort> fileIndex = new List<ushort>();
		private List<int> multipletId = new List<int>();
		private List<ushort> fileIndexFdr = new List<ushort>();
		private List<int> multipletIdFdr = new List<int>();
		public MassListPeptideInfo PeptideInfo { get; set; }

		public MassList(double mass, double err, double time, int fileIndex,
			int multipletId, int sequenceHash, short fractionMin,
			short fractionMax, byte charge)
		{
			AvMass = mass;
			MassErr = err;
			AvTime = time;
			this.fileIndex.Add((ushort) fileIndex);
			this.multipletId.Add(multipletId);
			this.sequenceHash = sequenceHash;
			// A negative fraction is stored as the short.MaxValue sentinel, so a first Add with
			// hasFractions set replaces the range instead of widening it.
			this.fractionMin = fractionMin >= 0 ? fractionMin : short.MaxValue;
			this.fractionMax = fractionMax >= 0 ? fractionMax : short.MaxValue;
			this.charge = charge;
		}

		/// <summary>
		/// Reads the fields in exactly the order Write emits them: the peptide-info flag and body,
		/// then the four lists, then the scalars; any change to one side must be mirrored in the
		/// other.
		/// </summary>
		public MassList(BinaryReader reader)
		{
			var isNull = reader.ReadBoolean();
			if (!isNull)
				PeptideInfo = new MassListPeptideInfo(reader);
			int len = reader.ReadInt32();
			fileIndex = new List<ushort>();
			for (int i = 0; i < len; i++)
			{
				fileIndex.Add(reader.ReadUInt16());
			}
			len = reader.ReadInt32();
			fileIndexFdr = new List<ushort>();
			for (int i = 0; i < len; i++)
			{
				fileIndexFdr.Add(reader.ReadUInt16());
			}
			len = reader.ReadInt32();
			multipletId = new List<int>();
			for (int i = 0; i < len; i++)
			{
				multipletId.Add(reader.ReadInt32());
			}
			len = reader.ReadInt32();
			multipletIdFdr = new List<int>();
			for (int i = 0; i < len; i++)
			{
				multipletIdFdr.Add(reader.ReadInt32());
			}
			AvMass = reader.ReadDouble();
			MassErr = reader.ReadDouble();
			AvTime = reader.ReadDouble();
			charge = reader.ReadByte();
			sequenceHash = reader.ReadInt32();
			fractionMin = reader.ReadInt16();
			fractionMax = reader.ReadInt16();
		}

		public void Write(BinaryWriter writer)
		{
			// The flag is written first so the reading constructor knows whether a
			// MassListPeptideInfo body follows.
			bool isNull = PeptideInfo == null;
			writer.Write(isNull);
			if (!isNull)
				PeptideInfo.Write(writer);
			writer.Write(fileIndex.Count);
			foreach (var e in fileIndex)
			{
				var e1 = e;
				writer.Write(e1);
			}
			writer.Write(fileIndexFdr.Count);
			foreach (var e in fileIndexFdr)
			{
				var e1 = e;
				writer.Write(e1);
			}
			writer.Write(multipletId.Count);
			foreach (var e in multipletId)
			{
				var e1 = e;
				writer.Write(e1);
			}
			writer.Write(multipletIdFdr.Count);
			foreach (var e in multipletIdFdr)
			{
				var e1 = e;
				writer.Write(e1);
			}
			writer.Write(AvMass);
			writer.Write(MassErr);
			writer.Write(AvTime);
			writer.Write(charge);
			writer.Write(sequenceHash);
			writer.Write(fractionMin);
			writer.Write(fractionMax);
		}

    /// <summary>
    /// Counts only primary entries; Add uses this count as n in the running time average, so FDR
    /// entries carry no weight there.
    /// </summary>
    internal int Count => fileIndex.Count;

    internal int CountIncludeFdr => fileIndex.Count + fileIndexFdr.Count;

    /// <summary>
    /// The original list is unchanged
    /// </summary>
		internal void AddFdr(double mass, double err, double time, int fileIndex,
			int labelIndex, int sequenceHash, short fraction, bool hasFractions)
		{
			// Only the file and label index are kept; mass, error, time, hash and fraction are
			// ignored, so the averages, sequence hash and fraction range stay as they were.
			fileIndexFdr.Add((ushort) fileIndex);
			multipletIdFdr.Add(labelIndex);
		}

		internal bool Add(double mass, double err, double time, int fileIndex,
			int labelIndex, int sequenceHash, short fraction, bool hasFractions)
		{
			// A conflicting hash returns false before any field is touched, so a rejected entry
			// leaves the list unchanged.
			if (this.sequenceHash != 0 && sequenceHash != 0 &&
			    sequenceHash != this.sequenceHash)
				return false;
			if (this.sequenceHash == 0)
				this.sequenceHash = sequenceHash;
			// Inverse-variance weighted mean: each mass is weighted by the other's squared error.
			// With AvMass 100, MassErr 2, mass 103, err 1 this gives (4*103 + 1*100)/5 = 102.4.
			var massErrNew = MassErr*MassErr*mass + err*err*AvMass;
			massErrNew /= MassErr*MassErr + err*err;
			// Combined error of the two estimates; for errors 2 and 1 it is 2/sqrt(5), about
			// 0.894, always below both inputs.
			var err1 = MassErr*err/Math.Sqrt(MassErr*MassErr + err*err);
			var count = this.fileIndex.Count;
			// Running mean over the primary entries: with one entry at time 10 and a new time of
			// 12, this gives (1*10 + 12)/2 = 11.
			var timeNew = (count*AvTime + time)/(count + 1.0);
			AvTime = timeNew;
			AvMass = massErrNew;
			MassErr = err1;
			this.fileIndex.Add((ushort) fileIndex);
			multipletId.Add(labelIndex);
			// The else binds to the inner if. While the range is still the sentinel, the first
			// fraction sets both bounds. After that, a fraction equal to short.MaxValue is skipped
			// and any other fraction widens the range.
			if (hasFractions)
				if (fractionMin == short.MaxValue)
				{
					fractionMin = fraction;
					fractionMax = fraction;
				}
				else if (fraction != short.MaxValue)
				{
					if (fraction < fractionMin)
						fractionMin = fraction;
					if (fraction > fractionMax)
						fractionMax = fraction;
				}

			return true;
		}

		internal int GetFileIndex(int j)
		{
			return fileIndex[j];
		}

		public int GetMultipletIndex(int j)
		{
			return multipletId[j];
		}

		public int GetIndexFromFileIndex(int fileInd)
		{
			// List.BinarySearch assumes fileIndex is sorted ascending, and Add appends without
			// sorting, so results hold only if file indices were added in ascending order. A
			// negative search result is collapsed to -1.
			var i = fileIndex.BinarySearch((ushort) fileInd);
			if (i >= 0)
				return i;
			return -1;
		}

		internal int GetMultipletIndexFromFileIndexFdr(int fileInd)
		{
			// Primary entries are checked first, so a file present in both pairs of lists returns
			// its primary multiplet id.
			var i = GetIndexFromFileIndex(fileInd);
			if (i >= 0)
				return multipletId[i];
			var j = fileIndexFdr.BinarySearch((ushort) fileInd);
			if (j >= 0)
				return multipletIdFdr[j];
			return -1;
		}

		internal bool ContainsFileIndex(int fileInd)
		{
			return fileIndex.BinarySearch((ushort) fileInd) >= 0;
		}

		internal bool ContainsFileIndexFdr(int fileInd)
		{
			if (fileIndex.BinarySearch((ushort) fileInd) >= 0)
				return true;
			return fileIndexFdr.BinarySearch((ushort) fileInd) >= 0;
		}

		/// <summary>
		/// Every list is set to null, so any later call on this instance other than the PeptideInfo
		/// property throws.
		/// </summary>
		public void Dispose()
		{
			if (PeptideInfo != null)
				PeptideInfo.Dispose();
			fileIndex.Clear();
			fileIndex = null;
			multipletId.Clear();
			multipletId = null;
			fileIndexFdr.Clear();
			fileIndexFdr = null;
			multipletIdFdr.Clear();
			multipletIdFdr = null;
		}

		internal bool MatchesSliceClose(short slice)
		{
			// A sentinel slice matches any range; otherwise the slice must lie inside the stored
			// fraction bounds.
			if (slice == short.MaxValue)
				return true;
			return slice >= fractionMin && slice <= fractionMax;
		}

		public bool MatchesSlice(short slice)
		{
			if (slice == short.MaxValue)
				return true;
			// Allows one fraction of slack on each side: with bounds 3..5, slice 2 or 6 matches
			// here but not in MatchesSliceClose.
			return slice >= fractionMin - 1 && slice <= fractionMax + 1;
		}

		public int Charge => charge;

  }

  /// <summary>
  /// Holds the peptide identified for a mass list: sequence, modification state, PEP, recomputed
  /// score, delta score, per-modification probabilities, intensity, file index and calibrated time.
  /// </summary>
  public class MassListPeptideInfo : IDisposable
	{
		internal ushort[] FixedMods { get; set; }
		internal string Sequence { get; private set; }
		public double Pep { get; private set; }
		internal float Score { get; private set; }
		internal float DeltaScore { get; private set; }
		private Dictionary<ushort, float[]> modProbabilities;
		private PeptideModificationState modState;

		internal Dictionary<ushort, float[]> ModProbabilities
		{
			get { return modProbabilities; }
		}

		internal float Intensity { get; private set; }

		internal ushort FileIndex { get; private set; }

		internal double CalTime { get; private set; }

		public MassListPeptideInfo(IList<AndromedaPeptide> pep, float intens,
			double ms2Tol, bool inPpm, int topx, double topxWindow,
			string[] fixedModifications, double[] specMasses, float[] specIntensities, int[] specLabelState,
			int[] specWeights, string[] specAacounts, float[] specCorrelation,
			FragmentationType fragType,
			bool higherCharges, bool allIonFrag,
			Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
			Enzyme[] enzymes, EnzymeMode enzymeMode, ushort[] fixedMods1, int charge,
      double avMass, ushort fileIndex, double calTime)
		{
		  FixedMods = fixedMods1;
			// pep[0] is taken as the identified peptide, so the candidate list must contain at
			// least one element.
			Sequence = pep[0].Sequence;
			modState = pep[0].Modifications.GetTrueModifications();
			Pep = pep[0].Pep;
			Score = (float) CalcAndromedaScore(pep[0], ms2Tol, inPpm, topx, topxWindow, fixedModifications, specMasses, specIntensities, specLabelState, specWeights, specAacounts, specCorrelation,
				charge, out modProbabilities, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, avMass,
				enzymes, enzymeMode, FixedMods);
			// The delta score is measured from the score just computed for pep[0] to the first
			// later candidate with a different sequence.
			DeltaScore = CalcDeltaScore(pep, pep[0].Sequence, Score, ms2Tol, inPpm, topx, topxWindow, fixedModifications, specMasses, specIntensities, specLabelState, specWeights, specAacounts, specCorrelation,
				charge, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, avMass, enzymes, enzymeMode, FixedMods);
			// An empty probability map is collapsed to null, so Write records it as absent instead
			// of writing a zero count.
			if (modProbabilities != null && modProbabilities.Count == 0) modProbabilities = null;
			Intensity = intens;
			FileIndex = fileIndex;
			CalTime = calTime;
		}

		/// <summary>
		/// Field order here must mirror Write: sequence, PEP, intensity, modification state,
		/// probabilities, score, delta score, fixed mods, file index, calibrated time. Each
		/// nullable field is preceded by a boolean flag.
		/// </summary>
		public MassListPeptideInfo(BinaryReader reader)
		{
			var isNull = reader.ReadBoolean();
			if (!isNull)
				Sequence = reader.ReadString();
			Pep = reader.ReadDouble();
			Intensity = reader.ReadSingle();
			isNull = reader.ReadBoolean();
			if (!isNull)
				modState = PeptideModificationState.Read(reader);
			isNull = reader.ReadBoolean();
			if (!isNull)
			{
				var count = reader.ReadInt32();
				modProbabilities = new Dictionary<ushort, float[]>();
				for (int i = 0; i < count; i++)
				{
					var modId = reader.ReadUInt16();
					var num = reader.ReadInt32();
					var arr = new float[num];
					for (int m = 0; m < num; m++)
					{
						arr[m] = reader.ReadSingle();
					}
					modProbabilities.Add(modId, arr);
				}
			}
			Score = reader.ReadSingle();
			DeltaScore = reader.ReadSingle();
			isNull = reader.ReadBoolean();
			if (!isNull)
			{
				var count = reader.ReadInt32();
				FixedMods = new ushort[count];
				for (int i = 0; i < count; i++)
				{
					FixedMods[i] = reader.ReadUInt16();
				}
			}
			FileIndex = reader.ReadUInt16();
			CalTime = reader.ReadDouble();
		}

		public void Write(BinaryWriter writer)
		{
			var isNull = Sequence == null;
			writer.Write(isNull);
			if (!isNull)
				writer.Write(Sequence);
			writer.Write(Pep);
			writer.Write(Intensity);
			isNull = modState == null;
			writer.Write(isNull);
			if (!isNull)
				modState.Write(writer);
			isNull = modProbabilities == null;
			writer.Write(isNull);
			if (!isNull)
			{
				// Each key is written followed by its array length and values, matching the nested
				// loop in the reading constructor.
				var keys = modProbabilities.GetKeys();
				writer.Write(keys.Length);
				foreach (ushort modId in keys)
				{
					writer.Write(modId);
					var probs = modProbabilities[modId];
					writer.Write(probs.Length);
					foreach (float d in probs)
						writer.Write(d);
				}
			}
			writer.Write(Score);
			writer.Write(DeltaScore);
			isNull = FixedMods == null;
			writer.Write(isNull);
			if (!isNull)
			{
				writer.Write(FixedMods.Length);
				foreach (var d in FixedMods)
				{
					writer.Write(d);
				}
			}
			writer.Write(FileIndex);
			writer.Write(CalTime);
		}

		internal PeptideModificationCounts GetTrueModificationCounts()
		{
			return modState.ProjectToCounts();
		}

		internal PeptideModificationState GetTrueModifications()
		{
			return modState;
		}

		/// <summary>
		/// Scans candidates from index 1 and stops at the first sequence that
		/// AndromedaScore.EqualsIl does not equate with the top one. For example, a top score of 80
		/// and a runner-up score of 55 give 25.
		/// </summary>
		private static float CalcDeltaScore(IList<AndromedaPeptide> pep, string sequence, float score,
			double ms2Tol, bool inPpm, int topx, double topxWindow, string[] fixedModificatis, double[] specMasses, float[] specIntensities, int[] specLabelState, int[] specWeights, string[] specAacounts,
			float[] specCorrelation, int charge,
			FragmentationType fragType,
			bool higherCharges, bool allIonFrag,
			Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass,
			Enzyme[] enzymes, EnzymeMode enzymeMode, ushort[] fixedMods)
		{
			for (int i = 1; i < pep.Count; i++)
			{
				if (!AndromedaScore.EqualsIl(pep[i].Sequence, sequence)) //found another peptide
				{
					Dictionary<ushort, float[]> dummy;
					var score1 = (float) CalcAndromedaScore(pep[i], ms2Tol, inPpm, topx, topxWindow, fixedModificatis, specMasses,
						specIntensities, specLabelState, specWeights, specAacounts, specCorrelation, charge, out dummy, fragType, higherCharges, allIonFrag,
						lmodShifts, includeWater, includeAmmonia, dependentLosses, mass, enzymes, enzymeMode, fixedMods);
					return score - score1;
				}
			}
			// When no candidate with a different sequence exists, the full score is returned, as
			// if the runner-up had scored zero.
			return score;
		}

		internal static double CalcAndromedaScore(AndromedaPeptide pep,
			double ms2Tol, bool inPpm, int topx, double topxWindow, string[] fixedModificatis, double[] specMasses, float[] specIntensities, int[] specLabelState, int[] specWeights,
			string[] specAacounts, float[] specCorrelation,
			int charge, out Dictionary<ushort, float[]> modProb, FragmentationType fragType, bool higherCharges,
			bool allIonFrag,
			Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, Enzyme[] enzymes, EnzymeMode enzymeMode, ushort[] fixedMods)
		{
			bool consecutiveCleave = false;
			// The cleavage count is computed only in Normal enzyme mode; otherwise it is 0 and
			// consecutiveCleave stays false.
			var ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, pep.Sequence, out consecutiveCleave);
			// The expected modification names are the given fixed modifications plus the name of
			// every type among the peptide's label modifications.
			var mods = new List<string>();
			foreach (var mod in fixedModificatis)
				mods.Add(mod);
			var labelMods = pep.Modifications.GetLabelModifications(fixedMods, pep.Sequence);
			var expMods = labelMods.ProjectToCounts().ModificationTypes;
			foreach (var f in expMods)
				mods.Add(Tables.ModificationList[f].Name);
			// The conflicting-mass keys are sorted so that modApp and modShiftsDouble form
			// parallel arrays in key order.
			var modShifts = MolUtil.GetConflictingModMasses(mods.ToArray());
			var modApp = modShifts.GetKeys();
			Array.Sort(modApp);
			var modShiftsDouble = new double[modApp.Length];
			for (int i = 0; i < modShiftsDouble.Length; i++)
				modShiftsDouble[i] = modShifts[modApp[i]];
			var expModifs = Tables.ToModifications(mods.ToArray());
			Modification TermNMod, TermCMod;
			MolUtil.GetTerminalModifications(expModifs, out TermNMod, out TermCMod);
			// The peptide's true modifications become parallel arrays of names and counts for the
			// scorer.
			var trueMods = pep.Modifications.GetTrueModifications().ProjectToCounts();
			var modIds = trueMods.ModificationTypes;
			var modNames = new string[modIds.Length];
			var modNum = new int[modIds.Length];
			for (int i = 0; i < modIds.Length; i++)
			{
				modNames[i] = Tables.ModificationList[modIds[i]].Name;
				modNum[i] = trueMods.GetModificationCount(modIds[i]);
			}
			var matchModifs = Tables.ToModifications(modNames);
			// Of the many outputs, only the returned score and modProb are kept; the rest are
			// discarded.
			return AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow, pep.Sequence, expModifs, matchModifs,
				modNum, specMasses, specIntensities, specWeights, specLabelState, specAacounts, null, specCorrelation,
				charge, out var dummyBool1, out var dummyMTAndScan1, out var dummyInt1, out var dummyScore1, out var dummyMatches1,
				out var dummy2, out var dummy7, out var dummy8, out var dummy9,
				out modProb,
				out var dummy3, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, lmodShifts, allIonFrag,
						mass, ncleave, consecutiveCleave, out var dummy4,
						false,
						new Func<double, int, int, bool, double>(AndromedaScore.Correction), out _, out _,
			modShiftsDouble, modApp, TermNMod, TermCMod, out var dummy5);
		}


    /// <summary>
    /// Drops the references so this instance no longer holds them; the map is cleared first.
    /// </summary>
    public void Dispose()
		{
			FixedMods = null;
			modState = null;
			Sequence = null;
			if (modProbabilities != null)
				modProbabilities.Clear();
			modProbabilities = null;
		}
	}
}
