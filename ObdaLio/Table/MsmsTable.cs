/*
 * Builds the MS/MS table, with one row per MS/MS hit held in CombinedData. The class itself is a
 * virtual table that fetches each row from CombinedData on demand. Its static CreateColumns sets
 * the column layout, and Fill writes every hit into a concrete table by column name, so both
 * methods must build names the same way (for example the per-enzyme and per-modification names).
 * CreateColumns uses settings merged over all files, while Fill works out modifications, labels
 * and diagnostic peaks per hit from the parameter group of its raw file. The small helpers turn
 * label definitions into mass shifts and format per-peak values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Data;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Util;

namespace ObdaLio.Table
{

	/// <summary>
	/// Virtual table whose cells come from CombinedData rather than from stored rows.
	/// </summary>
	public class MsmsTable : VirtualDataTable
	{
		/// <summary>
		/// Source of the row count and of each row's values.
		/// </summary>
		readonly CombinedData combinedData;


		/// <summary>
		/// The row count is fixed here from MsmsHitCount, so hits added later are not counted.
		/// </summary>
		public MsmsTable(CombinedData combinedData) : base("MS/MS", "", combinedData.MsmsHitCount)
		{
			this.combinedData = combinedData;
		}


		/// <summary>
		/// Each call asks CombinedData for the full row, so nothing is cached here.
		/// </summary>
		public override object[] GetRowData(int row) => combinedData.GetMsmsTableRow(row);


		/// <summary>
		/// Column order and conditions here must match the names Fill writes. Optional columns are
		/// added only when the data carries them (gene names, protein names, several enzymes,
		/// multiplicity above one), and modification-dependent columns come from the variable
		/// modifications of all groups together.
		/// </summary>
		public static void CreateColumns(ITable table, CombinedData combinedData)
		{
			bool hasProteins = combinedData.HasProteinNames;
			bool hasGenes = combinedData.HasGeneNames;
			string[] isInternal = combinedData.GetInternalModifications();
			ushort[] varModInds = Tables.FromStringsToInds(combinedData.AllVarMods);
			char[] diagAa;
			ushort[] diagTypes = GetDiagTypes(varModInds, out diagAa);
			ushort[] internalInds = MolUtil.GetInternalModifications(varModInds);

			table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW file the mass spectral data was read from.");
			table.AddColumn("Scan number", 80, ColumnType.Integer, "The RAW-file derived scan number of the MS/MS spectrum.");
			table.AddColumn("Scan index", 80, ColumnType.Integer, "The consecutive index of the MS/MS spectrum.");
			table.AddColumn("Sequence", 200, ColumnType.String, "The identified AA sequence of the peptide.");
			table.AddColumn("Length", 80, ColumnType.Integer, "The length of the sequence stored in the column \"Sequence\".");
			// With more than one enzyme set, each set gets its own column named after its enzymes
			// joined by ';'. Otherwise one plain column is added, even when no enzyme is set.
			if (combinedData.AllEnzymes.Length > 1)
				foreach (EquatableArray<string> enzymes in combinedData.AllEnzymes) {
					string enzymesStr = StringUtils.Concat(";", enzymes.Array);
					table.AddColumn("Missed cleavages (" + enzymesStr + ")", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
				}
			else {
				table.AddColumn("Missed cleavages", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
			}
			table.AddColumn("Modifications", 120, ColumnType.String, "Post-translational modifications contained within the identified peptide sequence.");
			table.AddColumn("Modified sequence", 200, ColumnType.String, "Sequence representation including the post-translational modifications (abbreviation of the modification in brackets before the modified AA). The sequence is always surrounded by underscore characters ('_').");
			// One probability column and one score-diff column per internal modification, both
			// named from the modification list entry.
			foreach (string name in internalInds.Select(t => Tables.ModificationList[t].Name)) {
				string name2 = name;
				table.AddColumn(name2 + " Probabilities", 200, ColumnType.String, "Sequence representation of the peptide including PTM positioning probabilities ([0..1], where 1 is best match) for '" + name2 + "'.");
			}
			foreach (string name in internalInds.Select(t => Tables.ModificationList[t].Name)) {
				string name2 = name;
				table.AddColumn(name2 + " Score Diffs", 200, ColumnType.String, "");
			}
			// One count column per variable modification, named after the modification itself.
			foreach (ushort var in varModInds) {
				table.AddColumn(Tables.ModificationList[var].Name, 45, ColumnType.Integer, "");
			}
			table.AddColumn("Proteins", 100, ColumnType.String, "The identifiers of the proteins the identified peptide is associated with.");
			if (hasGenes)
				table.AddColumn("Gene Names", 80, ColumnType.String, "Names of genes the identified peptide is associated with.");
			if (hasProteins)
				table.AddColumn("Protein Names", 80, ColumnType.String, "Descriptions of the proteins the identified peptide is associated with.");
			table.AddColumn("Charge", 70, ColumnType.Integer, "The charge state of the precursor ion.");
			table.AddColumn("Fragmentation", 70, ColumnType.String, "The type of fragmentation used to create the MS/MS spectrum. CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\nETD – Electron Transfer Dissociation.");
			table.AddColumn("Mass analyzer", 70, ColumnType.String, "The mass analyzer used to record the MS/MS spectrum. ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight.");
			table.AddColumn("Type", 80, ColumnType.String, "The type of precursor ion as identified by DorleRa. ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster.");
			table.AddColumn("Scan event number", 80, ColumnType.Integer, "");
			table.AddColumn("Isotope index", 70, ColumnType.Integer, "");
			table.AddColumn("m/z", 70, ColumnType.Float, "The mass-over-charge of the precursor ion.");
			table.AddColumn("Mass", 70, ColumnType.Float, "The charge corrected mass of the precursor ion.");
			table.AddColumn("Mass Error [ppm]", 70, ColumnType.Float, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.");
			table.AddColumn("Simple Mass Error [ppm]", 70, ColumnType.Float, "");
			table.AddColumn("Retention time", 70, ColumnType.Float, "The uncalibrated retention time in minutes where the MS/MS spectrum has been acquired.");
			table.AddColumn("PEP", 70, ColumnType.Float, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is better.");
			table.AddColumn("Score", 70, ColumnType.Float, "Andromeda score for the best associated MS/MS spectrum.");
			table.AddColumn("Delta score", 70, ColumnType.Float, "Score difference to the second best identified peptide with a different amino acid sequence.");
			table.AddColumn("Score diff", 70, ColumnType.Float, "Score difference to the second best positioning of modifications identified peptide with the same amino acid sequence.");
			table.AddColumn("Localization prob", 70, ColumnType.Float, "");
			table.AddColumn("Combinatorics", 70, ColumnType.Integer, "Number of possible distributions of the modifications over the peptide sequence.");
			if (combinedData.MaxMultiplicity > 1)
				table.AddColumn("Labeling State", 70, ColumnType.String, "Labeling state of the precursor isotope pattern used to identify the peptide.");
			table.AddColumn("PIF", 70, ColumnType.Float, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
			table.AddColumn("Fraction of total spectrum", 70, ColumnType.Float, "The percentage the parent ion intensity makes up of the total intensity of the whole spectrum.");
			table.AddColumn("Base peak fraction", 70, ColumnType.Float, "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.");
			table.AddColumn("Precursor Full ScanNumber", 70, ColumnType.Integer, "The full scannumber where the precursor ion was selected for fragmentation.");
			table.AddColumn("Precursor Intensity", 70, ColumnType.Float, "The intensity of the precursor ion at the scannumber it was selected.");
			table.AddColumn("Precursor Apex Fraction", 70, ColumnType.Float, "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.");
			table.AddColumn("Precursor Apex Offset", 70, ColumnType.Integer, "How many full scans the precursor ion is offset from the peak (apex) position.");
			table.AddColumn("Precursor Apex Offset Time", 70, ColumnType.Float, "How much time the precursor ion is offset from the peak (apex) position.");
			// diagTypes and diagAa are parallel, so entry i yields one column per modification and
			// residue pair.
			for (int i = 0; i < diagTypes.Length; i++) {
				string name = Tables.ModificationList[diagTypes[i]].Name;
				table.AddColumn("Diagnostic peak " + name + " " + diagAa[i], 70, ColumnType.String, "");
			}
			table.AddColumn("Matches", 200, ColumnType.String, "The species of the peaks in the fragmentation spectrum after TopN filtering.");
			table.AddColumn("Intensities", 200, ColumnType.ByteArray, "The intensities of the peaks in the fragmentation spectrum after TopN filtering.");
			table.AddColumn("Mass Deviations [Da]", 200, ColumnType.FloatArray, "The mass deviation of each peak in the fragmentation spectrum in absolute mass units.");
			table.AddColumn("Mass Deviations [ppm]", 200, ColumnType.FloatArray, "The mass deviation of each peak in the fragmentation spectrum in parts per million.");
			table.AddColumn("Masses", 200, ColumnType.FloatArray, "The masses-over-charge of the peaks in the fragmentation spectrum.");
			table.AddColumn("Number of Matches", 70, ColumnType.Integer, "The number of peaks matching to the predicted fragmentation spectrum.");
			table.AddColumn("Intensity coverage", 70, ColumnType.Float, "The fraction of intensity in the MS/MS spectrum that is annotated.");
			table.AddColumn("Peak coverage", 70, ColumnType.Float, "The fraction of peaks in the MS/MS spectrum that are annotated.");
			table.AddColumn("Neutral loss level", 70, ColumnType.String, "How many neutral losses were applied to each fragment in the Andromeda scoring.");
			table.AddColumn("ETD identification type", 70, ColumnType.String, "For ETD spectra several different combinations of ion series are scored. Here the highest scoring combination is indicated");
			table.AddColumn("Reverse", 50, ColumnType.String, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
			table.AddColumn("All scores", 200, ColumnType.String, "");
			table.AddColumn("All sequences", 200, ColumnType.String, "");
			table.AddColumn("All modified sequences", 200, ColumnType.String, "");
			table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the msms table, which is used to cross-link the information in this file with the information stored in the other files.");
			table.AddColumn("Protein group IDs", 100, ColumnType.String, "The identifier of the protein-group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.");
			table.AddColumn("Peptide ID", 45, ColumnType.Integer, "The identifier of the non-redundant peptide sequence.");
			table.AddColumn("Mod. peptide ID", 45, ColumnType.Integer, "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
			table.AddColumn("Evidence ID", 45, ColumnType.Integer, "Identifier of the associated evidence stored in the file 'evidence.txt'.");
			// One site-ID column per internal modification name returned by CombinedData.
			foreach (string name in isInternal) {
				table.AddColumn(name + " site IDs", 45, ColumnType.String, "Identifier of the oxidation summary stored in the file '" + name + "Sites.txt'.");
			}
		}


		/// <summary>
		/// Lists each variable modification once for every site that has a diagnostic peak, with
		/// that site's residue at the same index in diagAa. A modification with two such sites
		/// gives two entries; one with none gives no entry.
		/// </summary>
		static ushort[] GetDiagTypes(IEnumerable<ushort> types, out char[] diagAa)
		{
			var inds = new List<ushort>();
			var diagAas = new List<char>();
			foreach (ushort type in types) {
				Modification mod = Tables.ModificationList[type];
				foreach (ModificationSite site in mod.Sites.Where(site => site.HasDiagnosticPeak)) {
					inds.Add(type);
					diagAas.Add(site.Aa);
				}
			}
			diagAa = diagAas.ToArray();
			return inds.ToArray();
		}


		/// <summary>
		/// Rebuilds the table from all MS/MS hits in order, giving each row the hit index as its
		/// id. Each hit loads its evidence, modification-specific peptide and peptide, then takes
		/// its modifications and labels from the parameter group of its raw file. Columns for
		/// modifications outside that group stay unset for the row.
		/// </summary>
		public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar)
		{
			// Clearing first makes a repeated fill replace the rows instead of adding to them.
			table.Clear();
			bool HasGene = combinedData.HasGeneNames;
			bool HasProt = combinedData.HasProteinNames;
			for (int i = 0; i < combinedData.MsmsHitCount; i++) {
				DataRow2 row = table.NewRow();
				AbstractEvidence evi;
				ModificationSpecificPeptide modPep;
				IdentifiedPeptide peptide;
				MsmsHit msms = combinedData.GetMsmsHitAt(i, out evi, out modPep, out peptide);
				// The group settings can differ per raw file, so the derived arrays below are
				// rebuilt for each hit.
				GroupParams paramGroup = mqpar.GetGroupParamsForFile(msms.RawFileIndex);

				ushort[] varModInds = Tables.FromStringsToInds(paramGroup.variableModifications);
				char[] diagAa;
				ushort[] diagTypes = GetDiagTypes(varModInds, out diagAa);
				ushort[] internalInds = MolUtil.GetInternalModifications(varModInds);
				// One residue-to-mass-shift map per labeling state, indexed by multiplet index.
				Dictionary<char, double>[] diffsPerMultiplet = PrecalcLabelMasses(paramGroup.Labels);

				Modification[] internalMods = paramGroup.GetInternalModifications();
				ushort[] internalModIds = Tables.ToModificationIds(internalMods);
				int[] proteinGroupIds = peptide.ProteinGroupIds;
				row["id"] = i;
				row["Protein group IDs"] = StringUtils.Concat(";", proteinGroupIds);
				row["Peptide ID"] = peptide.Id;
				row["Mod. peptide ID"] = evi.ModifiedPeptideId;
				// internalMods and internalModIds are parallel; j picks both the column and the
				// site-ID lookup.
				for (int j = 0; j < internalMods.Length; j++)
					row[internalMods[j] + " site IDs"] = StringUtils.Concat(";", modPep.GetSiteIds(j, internalModIds[j], combinedData));
				row["Evidence ID"] = msms.EvidenceId;
				row["Raw file"] = mqpar.GetFileNameWithoutExtension(evi.RawFileIndex);
				row["Scan number"] = msms.ScanNumber;
				row["Scan index"] = msms.ScanIndex;
				row["Sequence"] = peptide.Sequence;
				row["Length"] = peptide.Sequence.Length;
				// For several enzyme sets, a negative missed-cleavage count leaves that cell
				// empty. With exactly one set the plain column is filled, and with none it stays
				// empty.
				if (combinedData.AllEnzymes.Length > 1)
					foreach (EquatableArray<string> enzymes in combinedData.AllEnzymes) {
						string enzymesStr = StringUtils.Concat(";", enzymes.Array);
						int misCleav = peptide.GetMissedCleavages(enzymes);
						if (misCleav >= 0) {
							row["Missed cleavages (" + enzymesStr + ")"] = misCleav;
						}
					} else if (combinedData.AllEnzymes.Length > 0) {
						row["Missed cleavages"] = peptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
					}
				row["Modifications"] = modPep.Counts.ToString();
				row["Modified sequence"] = MsUtil.GetModifiedSequence(peptide.Sequence, msms.TrueModifications);
				// Counts come from the modified peptide's modification counts for each variable
				// modification of this group.
				foreach (ushort var in varModInds)
					row[Tables.ModificationList[var].Name] = modPep.Counts.GetModificationCount(var);
				foreach (ushort ind in internalInds) {
					row[Tables.ModificationList[ind].Name + " Probabilities"] = TableUtils.GetProbabilitySequence(peptide.Sequence, msms, ind);
					row[Tables.ModificationList[ind].Name + " Score Diffs"] = TableUtils.GetScoreDiffSequence(peptide.Sequence, msms, ind);
				}
				row["Proteins"] = StringUtils.Concat(";", peptide.GetProteinIds(combinedData));
				if (HasGene)
					row["Gene Names"] = StringUtils.Replace(StringUtils.Concat(";", peptide.GetGeneNames(combinedData)), StringUtils.invalidR);
				if (HasProt)
					row["Protein Names"] = StringUtils.Replace(StringUtils.Concat(";", peptide.GetProteinNames(combinedData)), StringUtils.invalidR);

				// MonoisotopicMz of zero is treated as unset, and the precursor Mz is used
				// instead.
				double mz = msms.MonoisotopicMz;
				if (mz == 0) mz = msms.Mz;
				double monoiMass = modPep.Mass;
				// Only the first multiplet index is used; a negative value means no label shift is
				// added to the peptide mass.
				int multiInd = msms.MultipletIndexArray[0];
				if (multiInd >= 0)
					monoiMass += CalcLabelDiff(diffsPerMultiplet[multiInd], peptide.Sequence);
				// Charge is the labeled mass divided by the precursor m/z, rounded. For example, a
				// mass of 1998.0 at m/z 1000.0 gives 1.998, which rounds to 2.
				int charge = (int)Math.Round(monoiMass / msms.Mz);
				row["Charge"] = charge;
				row["Fragmentation"] = msms.GetFragmentationType().Name;
				row["Mass analyzer"] = msms.GetMassAnalyzer().Name;
				// monoiMz uses the labeled mass, while theoMz uses the unlabeled peptide mass.
				// Only theoMz feeds the multiplet mass error below.
				double monoiMz = monoiMass / charge + Molecule.massProton;
				double theoMz = modPep.Mass / charge + Molecule.massProton;
				row["m/z"] = monoiMz.RoundSignificantDigits();
				row["Mass"] = monoiMass.RoundSignificantDigits();
				// isoIndex counts isotope steps of about 1 Da between the selected peak and the
				// monoisotopic mass. For example, m/z 1000.507 at charge 2 gives (1000.507 -
				// 1.007) * 2 = 1999.0, and 1999.0 - 1998.0 rounds to 1.
				double precursorMonoiMass = (msms.Mz - Molecule.massProton) * charge;
				double theoMonoi = (mz - Molecule.massProton) * charge;
				// Simple mass error in ppm of the mass from mz against monoiMass. A difference of
				// 0.002 Da on 2000 Da gives 1 ppm.
				double massError = (theoMonoi - monoiMass) / monoiMass * 1e6;
				int isoIndex = (int)Math.Round(precursorMonoiMass - monoiMass);
				row["Isotope index"] = isoIndex;
				row["Simple Mass Error [ppm]"] = massError.RoundSignificantDigits();
				// Multiplet evidence is checked first and compares its calibrated mass, converted
				// to m/z at this charge, with theoMz. Isotope evidence reports its own ppm error,
				// and any other evidence type gets NaN.
				if (evi is MultipletEvidence) {
					var multi = (MultipletEvidence)evi;
					double calMass = multi.CalibratedMass;
					double calcMz = calMass / charge + Molecule.massProton;
					row["Mass Error [ppm]"] = ((calcMz - theoMz) / theoMz * 1e6).RoundSignificantDigits(5);
				} else if (evi is IsotopeEvidence) {
					row["Mass Error [ppm]"] = evi.GetMassErrorPpm().RoundSignificantDigits(5);
				} else {
					row["Mass Error [ppm]"] = double.NaN;
				}
				row["Retention time"] = ((double) msms.RetentionTime).RoundSignificantDigits(5);
				row["Type"] = evi.Type;

				row["PEP"] = msms.Pep.RoundSignificantDigits(5);
				TableUtils.SetDouble(row, "Score", msms.Score, 5);
				TableUtils.SetDouble(row, "Delta score", msms.DeltaScore, 5);
				TableUtils.SetDouble(row, "Score diff", msms.ScoreDiff, 5);
				TableUtils.SetDouble(row, "Localization prob", msms.LocalizationProb, 5);

				TableUtils.SetDouble(row, "Combinatorics", msms.Combinatorics, 5);

				// Written under the same multiplicity condition that created the column, and
				// skipped when the state string is null.
				string lstate = msms.GetMultipletStateString();
				if (lstate != null && combinedData.MaxMultiplicity > 1)
					row["Labeling State"] = lstate;

				row["PIF"] = msms.IntensityFractionWindow;
				row["Fraction of total spectrum"] = msms.IntensityFractionTotal;
				row["Base peak fraction"] = msms.BasePeakFraction;
				row["Precursor Full ScanNumber"] = msms.PrecursorFullScanNumber;
				row["Precursor Intensity"] = msms.PrecursorIntensity;
				row["Precursor Apex Fraction"] = msms.PrecursorApexFraction;
				row["Precursor Apex Offset"] = msms.PrecursorApexOffset;
				row["Precursor Apex Offset Time"] = msms.PrecursorApexOffsetTime;

				// A diagnostic peak column gets "+" only when the peak was seen and is otherwise
				// left empty.
				for (int j = 0; j < diagTypes.Length; j++) {
					string name = Tables.ModificationList[diagTypes[j]].Name;
					if (msms.HasDiagnosticPeak(diagTypes[j], diagAa[j]))
						row["Diagnostic peak " + name + " " + diagAa[j]] = "+";
				}
				row["Scan event number"] = msms.ScanEventIndex;
				string[] matches = PeakAnnotation.ToStrings(msms.Annotation);
				row["Matches"] = StringUtils.Concat(";", matches);
				// Intensities are rounded to one decimal on a clone of the array, which leaves the
				// hit's own array unchanged.
				var intensities = (float[]) msms.Intensities.Clone();
				for (int j = 0; j < intensities.Length; j++)
					intensities[j] = (float)Utils.Num.NumUtil.RoundDecimals(intensities[j], 1);
				row["Intensities"] = StringUtils.Concat(";", intensities);
				row["Mass Deviations [Da]"] = StringUtils.Concat(";", msms.MassDiffs);
				// Converts each Da deviation to ppm against the peak mass at the same index.
				row["Mass Deviations [ppm]"] = StringUtils.Concat(";", MakePpm(msms.MassDiffs, msms.Masses));
				row["Masses"] = StringUtils.Concat(";", msms.Masses);
				row["Number of Matches"] = matches.Length;
				row["Intensity coverage"] = msms.IntensityCoverage;
				row["Peak coverage"] = msms.PeakCoverage;
				row["Neutral loss level"] = GetNeutralLossLevelString(msms.Nloss);
				row["ETD identification type"] = msms.EtdType + "";
				// "+" marks decoy peptides, and the cell is empty for others.
				if (peptide.Reverse)
					row["Reverse"] = "+";
				row["All scores"] = StringUtils.Concat(";", msms.scoresArray);
				row["All sequences"] = StringUtils.Concat(";", msms.sequencesArray);
				// Each candidate sequence is paired with the modification entry at the same index,
				// so TrueModificationArray must be at least as long as sequencesArray.
				string[] modified = new string[msms.sequencesArray.Length];
				for (int j = 0; j < modified.Length; j++)
					modified[j] = MsUtil.GetModifiedSequence(msms.sequencesArray[j], msms.TrueModificationArray[j]);
				row["All modified sequences"] = StringUtils.Concat(";", modified);
				table.AddRow(row);
			}
		}


		/// <summary>
		/// Per-peak ppm as deviation divided by mass times one million. For example, 0.005 Da at
		/// 500 gives 10 ppm. masses must have at least as many entries as massDiffs.
		/// </summary>
		static float[] MakePpm(IList<float> massDiffs, IList<double> masses)
		{
			var res = new float[massDiffs.Count];
			for (int i = 0; i < res.Length; i++)
				res[i] = (float)(massDiffs[i]/masses[i]*1e6);
			return res;
		}


		/// <summary>
		/// Maps the scoring level to text: 2 gives "Once", 3 gives "Twice", and any other value,
		/// including 0 and 1, gives "None".
		/// </summary>
		private static object GetNeutralLossLevelString(int nloss)
		{
			if (nloss == 2) return "Once";
			return nloss == 3 ? "Twice" : "None";
		}


		/// <summary>
		/// Adds a '-' entry once, whatever the sequence, then adds a residue's shift for every
		/// occurrence of that residue. With {K: 8.0} and a sequence holding two K, the sum is 16.0.
		/// An empty map gives 0.
		/// </summary>
		static double CalcLabelDiff(IDictionary<char, double> d, IEnumerable<char> sequence)
		{
			double sum = 0;
			if (d.ContainsKey('-'))
				sum += d['-'];
			foreach (char aa in sequence)
				if (d.ContainsKey(aa))
					sum += d[aa];
			return sum;
		}


		/// <summary>
		/// Builds one map per labeling state, in the same order as the label lists, so the
		/// multiplet index selects the state.
		/// </summary>
		static Dictionary<char, double>[] PrecalcLabelMasses(IList<string[]> lmods)
		{
			var d = new Dictionary<char, double>[lmods.Count];
			for (int i=0; i<d.Length; i++)
				d[i] = PrecalcLabelMasses(lmods[i]);
			return d;
		}

		/// <summary>
		/// Maps each site residue of each label to that label's delta mass. Dictionary.Add throws
		/// if two labels in one state share a residue, and a label name missing from
		/// Tables.Modifications makes the lookup fail.
		/// </summary>
		static Dictionary<char, double> PrecalcLabelMasses(IEnumerable<string> lmods)
		{
			var d = new Dictionary<char, double>();
			foreach (string lmod in lmods) {
				Modification lmod2 = Tables.Modifications[lmod];
				foreach (ModificationSite site in lmod2.Sites)
					d.Add(site.Aa, lmod2.DeltaMass);
			}
			return d;
		}

	}

}
