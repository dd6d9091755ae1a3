/*
 * Builds the AIF MS/MS result table, with one row for each AIF evidence in CombinedData. An
 * AifMsmsTable instance does not store rows: it fetches each row from CombinedData when asked.
 * CreateColumns lays out the columns, including columns that depend on the data set, such as one
 * per modification or per enzyme. Fill walks the AIF evidences and writes each row into an
 * IDataTable by column name. Those names must match the ones CreateColumns builds, so the two
 * methods have to change together.
 */
using System;
using System.Collections.Generic;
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
using Utils.Num;

namespace ObdaLio.Table
{
	/// <summary>
	/// The row count is taken from AifEvidenceCount once, when the table is constructed, and each
	/// row is built on demand by GetRowData.
	/// </summary>
	public class AifMsmsTable : VirtualDataTable
	{
		// Fields
		private readonly CombinedData combinedData;


		// Constructors
		public AifMsmsTable(CombinedData combinedData) : base("FRF MS/MS", "", combinedData.AifEvidenceCount)
		{
			// Kept so GetRowData can delegate each row request to the same data object that
			// supplied the row count.
			this.combinedData = combinedData;
		}


		// Methods
		public override object[] GetRowData(int row) { return this.combinedData.GetAifMsmsTableRow(row); }


		// Static methods
		public static void CreateColumns(ITable table, CombinedData combinedData)
		{
			table.Description = "";

			// Get the modifications present in this data set
			string[] selectedNames = combinedData.GetInternalModifications();
			// Indices of every variable modification, used for the per-modification count columns;
			// selectedNames separately drives the "site IDs" columns.
			ushort[] selectedInds = Tables.FromStringsToInds(combinedData.AllVarMods);
			// The subset of those indices returned by MolUtil.GetInternalModifications, used only
			// for the "Probabilities" and "Score Diffs" columns.
			ushort[] selectedInternalInds = MolUtil.GetInternalModifications(selectedInds);

			// Fill the columns with their names and tooltips
			table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the AIF MS/MS table, which is used to cross-link the information in this file with the information stored in the other files.");
			table.AddColumn("Protein group IDs", 100, ColumnType.String, "The identifier of the protein group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id's can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.");
			table.AddColumn("Peptide ID", 45, ColumnType.Integer, "The identifier of the non-redundant peptide sequence.");
			table.AddColumn("Mod. peptide ID", 45, ColumnType.Integer, "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
			table.AddColumn("Evidence ID", 45, ColumnType.Integer, "Identifier for analyzed peptide evidence associated with the protein group referenced against the evidences table.");
			foreach (string name in selectedNames) table.AddColumn(name + " site IDs", 45, ColumnType.String);
			table.AddColumn("Raw file", 120, ColumnType.String, "Name of the RAW file the spectral data was extracted from, which led to the identification of this peptide.");
			table.AddColumn("Sequence", 200, ColumnType.String, "The identified AA sequence of the peptide.");
			table.AddColumn("Length", 80, ColumnType.Integer, "The length of the sequence stored in the column \"Sequence\".");
			// With more than one enzyme there is one missed-cleavage column per enzyme, named by
			// joining that enzyme's names with ';'. For example, enzymes {Trypsin} and {LysC,
			// AspN} give "Missed Cleavages (Trypsin)" and "Missed Cleavages (LysC;AspN)". Fill
			// rebuilds these names the same way.
			if (combinedData.AllEnzymes.Length > 1) {
				foreach (EquatableArray<string> enzyme in combinedData.AllEnzymes) {
					string name = StringUtils.Concat(";", enzyme.Array);
					table.AddColumn("Missed Cleavages (" + name + ")", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
				}
			} else {
				table.AddColumn("Missed Cleavages", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
			}
			table.AddColumn("Modifications", 120, ColumnType.String, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'. Note: This column only set when this MS/MS spectrum has been identified.");
			table.AddColumn("Modified Sequence", 200, ColumnType.String, "Sequence representation of the peptide including location(s) of modified AAs.\nNote: This column only set when this MS/MS spectrum has been identified.");
			// There are two separate loops so that all "Probabilities" columns come before all
			// "Score Diffs" columns.
			foreach (ushort index in selectedInternalInds) 	table.AddColumn(Tables.ModificationList[index].Name + " Probabilities", 200, ColumnType.String);
			foreach (ushort index in selectedInternalInds) 	table.AddColumn(Tables.ModificationList[index].Name + " Score Diffs", 200, ColumnType.String);
			// Each count column is named by the bare modification name, which Fill relies on when
			// writing counts.
			foreach (ushort index in selectedInds) 	table.AddColumn(Tables.ModificationList[index].Name, 45, ColumnType.Integer);
			table.AddColumn("Proteins", 100, ColumnType.String, "The IPI identifiers of the proteins the identified peptide is associated with.");
			table.AddColumn("Charge", 70, ColumnType.Integer, "The charge of the precursor ion.");
			table.AddColumn("m/z", 70, ColumnType.Double, "The mass-over-charge of the precursor ion.");
			table.AddColumn("Mass", 70, ColumnType.Double, "The charge corrected mass of the precursor ion.");
			table.AddColumn("Retention time", 70, ColumnType.Double, "The uncalibrated retention time in minutes in the elution profile of the precursor ion.");
			table.AddColumn("Precursor intensity", 70, ColumnType.Double, "The intensity of the precursor ion.");
			table.AddColumn("PEP", 70, ColumnType.Float, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
			table.AddColumn("Score", 70, ColumnType.Double, "Andromeda identification score for the MS/MS spectrum.");
			table.AddColumn("Delta score", 70, ColumnType.Double, "Score difference to the second best identified peptide.");
			table.AddColumn("Combinatorics", 70, ColumnType.Integer, "Number of possible distributions of the modifications over the peptide sequence.");
			table.AddColumn("Matches", 200, ColumnType.String);
			table.AddColumn("Intensities", 200, ColumnType.String, "The intensities of the peaks in the fragmentation spectrum after top-N filtering.");
			table.AddColumn("Mass Deviations", 200, ColumnType.String, "The search engine allowed mass deviations of the peaks in the fragmentation spectrum.");
			table.AddColumn("Masses", 200, ColumnType.String, "The masses-over-charge of the peaks in the fragmentation spectrum.");
			table.AddColumn("Charges", 200, ColumnType.String);
			table.AddColumn("Correlations", 200, ColumnType.String);
			table.AddColumn("Number of Matches", 70, ColumnType.Integer);
			table.AddColumn("Reverse", 50, ColumnType.String, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");

		}

		/// <summary>
		/// Scans the data twice to gather modification sets before it writes any row, because those
		/// sets decide which dynamic columns each row fills.
		/// </summary>
		public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar)
		{
			// Collect all modifications present in the modified peptides
			HashSet<ushort> allMods = new HashSet<ushort>();
			// Union of the modification types over all modification-specific peptides, which
			// chooses the count cells written in every row.
			for (int i = 0; i < combinedData.ModifiedPeptideCount; i++) {
				ModificationSpecificPeptide modPep = combinedData.GetModifiedPeptideAt(i);
				allMods.UnionWith(modPep.Counts.ModificationTypes);
			}
			// Collect all modifications present in the AIF evidences
			HashSet<ushort> selAllMods = new HashSet<ushort>();
			// Scans every evidence and skips those that are not AIF, so only modifications from
			// AIF hits select the probability and score-diff cells.
			for (int i = 0; i < combinedData.EvidenceCount; i++) {
				AbstractEvidence evidence = combinedData.GetEvidenceAt(i);
				if (!(evidence is IAifEvidence)) continue;
				MsmsHitAif hit = ((IAifEvidence)evidence).AifHit;
				ushort[] contaminantMods = hit.GetAllTrueInternalModifications();
				selAllMods.UnionWith(contaminantMods);
			}
			ushort[] allModsArr = ArrayUtils.ToArray(allMods);
			ushort[] selAllModsArr = ArrayUtils.ToArray(selAllMods);
			string[] internalMods = combinedData.GetInternalModifications();
			// Parallel to internalMods, so index j pairs a modification name with its id in the
			// site-ID loop below.
			ushort[] internalModInds = Tables.ToModificationIds(internalMods);

			// Fill the table
			for (int i = 0; i < combinedData.AifEvidenceCount; i++) {
				DataRow2 row = table.NewRow();
				// The casts require every AIF evidence to be a MultipletEvidence that also
				// implements IAifEvidence; any other type throws InvalidCastException.
				MultipletEvidence evidence = (MultipletEvidence)combinedData.GetAifEvidenceAt(i);
				MsmsHitAif hit = ((IAifEvidence)evidence).AifHit;
				// The lookup chain goes evidence, then modified peptide by ModifiedPeptideId, then
				// peptide by PeptideId, so these ids act as positions in CombinedData.
				ModificationSpecificPeptide modPep = combinedData.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
				IdentifiedPeptide pep = combinedData.GetPeptideAt(modPep.PeptideId);
				// Retrieve data
				int[] groupIds = pep.ProteinGroupIds;
				// Fill row
				row["id"] = i;
				row["Protein group IDs"] = StringUtils.Concat(";", groupIds);
				row["Peptide ID"] = pep.Id;
				row["Mod. peptide ID"] = evidence.ModifiedPeptideId;
				row["Evidence ID"] = evidence.Id;
				// Each cell holds the site ids of one internal modification, joined with ';'.
				for (int j = 0; j < internalMods.Length; j++) row[internalMods[j] + " site IDs"] = StringUtils.Concat(";", modPep.GetSiteIds(j, internalModInds[j], combinedData));
				row["Evidence ID"] = evidence.Id;
				row["Raw file"] = mqpar.GetFileNameWithoutExtension(evidence.RawFileIndex);
				row["Sequence"] = pep.Sequence;
				row["Length"] = pep.Sequence.Length;
				// Mirrors the column naming in CreateColumns. A negative missed-cleavage count
				// leaves that enzyme's cell unset, but in the single-enzyme branch the value is
				// written as returned.
				if (combinedData.AllEnzymes.Length > 1) {
					foreach (EquatableArray<string> enzyme in combinedData.AllEnzymes) {
						string name = StringUtils.Concat(";", enzyme.Array);
						int missedCleavages = pep.GetMissedCleavages(enzyme);
						if (missedCleavages >= 0) row["Missed Cleavages (" + name + ")"] = missedCleavages;
					}
				} else {
					row["Missed Cleavages"] = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
				}
				// "Modifications" comes from the modified peptide's counts, while "Modified
				// Sequence" below uses the AIF hit's TrueModifications.
				row["Modifications"] = modPep.Counts.ToString();
				row["Modified Sequence"] = MsUtil.GetModifiedSequence(pep.Sequence, hit.TrueModifications);
				// Writes a count for every modification seen in any modified peptide, including
				// zero counts for those absent from this peptide.
				foreach (ushort ind in allModsArr) row[Tables.ModificationList[ind].Name] = modPep.Counts.GetModificationCount(ind);
				foreach (ushort ind in selAllModsArr) {
					row[Tables.ModificationList[ind].Name + " Probabilities"] = TableUtils.GetProbabilitySequence(pep.Sequence, hit, ind);
					row[Tables.ModificationList[ind].Name + " Score Diffs"] = TableUtils.GetScoreDiffSequence(pep.Sequence, hit, ind);
				}
				row["Proteins"] = StringUtils.Concat(";", pep.GetProteinIds(combinedData));
				int charge = hit.Charge;
				row["Charge"] = charge;
				double massSingle = modPep.Mass;
				// The mass is rounded to 8 significant digits, so 1234.567891 becomes 1234.5679.
				row["Mass"] = NumUtils.RoundSignificantDigits(massSingle, 8);
				// Precursor m/z is the neutral mass divided by the charge, plus one proton mass
				// for each charge. For example, a mass of 1000.0 at charge 2 gives 500.0 + 1.00728
				// ≈ 501.00728.
				double massMulti = massSingle / charge + Molecule.massProton;
				row["m/z"] = NumUtils.RoundSignificantDigits(massMulti, 8);
				// Retention time and intensity are rounded to 5 significant digits; the intensity
				// is the sum returned by GetIntensitySum.
				row["Retention time"] = NumUtils.RoundSignificantDigits(evidence.RetentionTime, 5);
				row["Precursor intensity"] = NumUtils.RoundSignificantDigits(evidence.GetIntensitySum(), 5);
				row["PEP"] = NumUtils.RoundSignificantDigits(hit.Pep, 5);
				TableUtils.SetDouble(row, "Score", hit.Score, 5);
				TableUtils.SetDouble(row, "Delta score", hit.DeltaScore, 5);
				TableUtils.SetDouble(row, "Combinatorics", hit.Combinatorics, 5);
				// "Matches" and "Number of Matches" both come from annotationStr, so the count
				// equals the number of ';'-separated match entries.
				string[] annotationStr = PeakAnnotation.ToStrings(hit.Annotation);
				row["Matches"] = StringUtils.Concat(";", annotationStr);
				// The array is cloned so that rounding to one decimal does not change the hit's
				// stored intensities. For example, 1523.46 is written as 1523.5.
				float[] intensities = (float[])hit.Intensities.Clone();
				for (int j = 0; j < intensities.Length; j++) intensities[j] = (float)NumUtil.RoundDecimals(intensities[j], 1);
				row["Intensities"] = StringUtils.Concat(";", intensities);
				row["Mass Deviations"] = StringUtils.Concat(";", hit.MassDiffs);
				row["Masses"] = StringUtils.Concat(";", hit.Masses);
				// The charges are listed in annotation order, so each entry lines up with the same
				// position in "Matches".
				row["Charges"] = StringUtils.Concat(";", Array.ConvertAll(hit.Annotation, a => a.Charge));
				row["Correlations"] = StringUtils.Concat(";", hit.Correlations);
				row["Number of Matches"] = annotationStr.Length;
				// The cell is left empty for forward peptides and holds '+' only for reverse ones.
				if (pep.Reverse) row["Reverse"] = "+";
				table.AddRow(row);
			}
		}
	}
}
