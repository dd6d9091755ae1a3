/*
 * Turns an analysis run's combined results into output tables, each written twice, as a text file
 * under the text folder and as a serialized twin under the ser folder, and records the tables'
 * file positions through CombinedData. A caller runs PrepareTables first, then WriteTables once
 * per task index, then FinishTables. Whole tables are written by one task each, while the scan,
 * all-peptides and m/z range tables are written as one numbered part per raw file and later
 * concatenated, with their recorded positions shifted to match. When a main temp folder is
 * configured, each task writes into its own temp folders and then moves its output into the final
 * ones. Further helpers produce a PDF of column names and descriptions, format per-residue values
 * for sequences, and check label settings across files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using BaseLib.Forms.Table;

using MsLib.Data.Protein;
using MsLib.Data.Psm;
using ObdaLio.Basic;
using ObdaLio.Data;
using BaseLib.Num;
using BaseLib.Util;
using BaseLib.Mol;
using Utils.Num;
using ObdaLio.Lfq;

namespace ObdaLio.Table {
	/// <summary>
	/// Keeps no state: every method rebuilds its parameters from the parameter file with
	/// DorleRaParams.Read and its combined data from the folder path it is given, so tasks can run
	/// from nothing but paths and an index.
	/// </summary>
	public static class TableUtils {
		public const int ratioSigDigits = 5;
		public const int maxCellEntryLen = 255;

		public const int idColumnWidth = 45;

		// Column names
		public const string retentionTime = "Retention time";

		public const string proteinGroupIds = "Protein group IDs";
		public const string modPeptideIds = "Mod. peptide IDs";
		public const string modPeptideId = "Mod. peptide ID";
		/// <summary>
		/// Starts with a space, so it reads as a suffix: put after a modification name such as
		/// "Oxidation" it yields "Oxidation site IDs".
		/// </summary>
		public const string siteIds = " site IDs";
		public const string msmsIds = "MS/MS IDs";
		public const string rawFile = "Raw file";

		/// <summary>
		/// Ratio headers come in three label pairs, H/L, M/L and H/M, and each later group repeats
		/// that pattern with its own suffix.
		/// </summary>
		public const string ratioHl = "Ratio H/L";
		public const string ratioMl = "Ratio M/L";
		public const string ratioHm = "Ratio H/M";
		public const string ratioHlNormalized = "Ratio H/L normalized";
		public const string ratioMlNormalized = "Ratio M/L normalized";
		public const string ratioHmNormalized = "Ratio H/M normalized";

		public const string ratioHlShift = "Ratio H/L shift";
		public const string ratioMlShift = "Ratio M/L shift";
		public const string ratioHmShift = "Ratio H/M shift";

		public const string ratioHlVariability = "Ratio H/L variability [%]";
		public const string ratioMlVariability = "Ratio M/L variability [%]";
		public const string ratioHmVariability = "Ratio H/M variability [%]";
		public const string ratioHlUnmodPep = "Ratio H/L unmod. pep.";
		public const string ratioMlUnmodPep = "Ratio M/L unmod. pep.";
		public const string ratioHmUnmodPep = "Ratio H/M unmod. pep.";

		public const string ratioHlCount = "Ratio H/L count";
		public const string ratioMlCount = "Ratio M/L count";
		public const string ratioHmCount = "Ratio H/M count";

		public const string ratioHlIsoCount = "Ratio H/L iso-count";
		public const string ratioMlIsoCount = "Ratio M/L iso-count";
		public const string ratioHmIsoCount = "Ratio H/M iso-count";

		public const string ratioHlType = "Ratio H/L type";
		public const string ratioMlType = "Ratio M/L type";
		public const string ratioHmType = "Ratio H/M type";

		public const string ratioHlLocalized = "Ratio H/L localized";
		public const string ratioMlLocalized = "Ratio M/L localized";
		public const string ratioHmLocalized = "Ratio H/M localized";

		public const string ratioHlNmods = "Ratio H/L nmods";
		public const string ratioMlNmods = "Ratio M/L nmods";
		public const string ratioHmNmods = "Ratio H/M nmods";

		public const string ratioHlOutliers = "Ratio H/L outliers";
		public const string ratioMlOutliers = "Ratio M/L outliers";
		public const string ratioHmOutliers = "Ratio H/M outliers";

		public const string occupancyL = "Occupancy L";
		public const string occupancyM = "Occupancy M";
		public const string occupancyH = "Occupancy H";


		public const string contaminant = "Potential contaminant";
		public const string reverse = "Reverse";

		// Column descriptions
		public const string descIntensity = "Summed up eXtracted Ion Current (XIC) of all isotopic " +
			"clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity " +
			"of all the isotopic patterns in the label cluster.";
		public const string descIntensities = "The separate intensities of the peaks making up the " +
			"isotope cluster of the label partner.";
		public const string descIntensityL = "Summed up eXtracted Ion Current (XIC) of the isotopic " +
			"cluster linked to the light label partner.";
		public const string descIntensityM = "Summed up eXtracted Ion Current (XIC) of the isotopic " +
			"cluster linked to the medium label partner.";
		public const string descIntensityH = "Summed up eXtracted Ion Current (XIC) of the isotopic " +
			"cluster linked to the heavy label partner.";
		public const string descRatioHl = "The ratio between two heavy and light label partners.";
		public const string descRatioHlNormalized = "Normalized ratio between two heavy and light label " +
			"partners. The median of the total ratio population was shifted to 1.";
		public const string descRatioMl = "The ratio between two medium and light label partners.";
		public const string descRatioMlNormalized = "Normalized ratio between two medium and light label partners. " +
			"The median of the total ratio population was shifted to 1.";
		public const string descRatioHm = "The ratio between two heavy and medium label partners.";
		public const string descRatioHmNormalized = "Normalized ratio between two heavy and medium " +
			"label partners. The median of the total ratio population was shifted to 1.";
		public const string descRatioCount = "Number of redundant peptides (MS1 features) used for quantitation.";
		public const string descRatioIsoCount = "Number of redundant peptides (MS1 features) used for quantitation that " +
			"are quantified with the re-quantify method.";
		public const string descRatioVariability = "Coefficient of variability over all redundant quantifiable peptides. It is " +
			"calculated as the standard deviation of the naturally logarithmized ratios times 100.";
		
		public const string descPep = "Posterior Error Probability of the identification. " +
		  "This value essentially operates as a p-value, where smaller is more significant.";

		/// <summary>
		/// Readies output before any table task runs. It makes sure both final folders exist,
		/// because WriteTablesImpl writes straight into them when no temp folder is set. It then
		/// clears the stored position indices of the all-peptides, MS/MS scans, MS scans and m/z
		/// range tables, which FinishTables sets again after collapsing their parts.
		/// </summary>
		public static void PrepareTables(string parameterFile) {
			DorleRaParams mqpar = DorleRaParams.Read(parameterFile);

			if (!Directory.Exists(mqpar.TxtFolder))
				Directory.CreateDirectory(mqpar.TxtFolder);
			if (!Directory.Exists(mqpar.SerFolder))
				Directory.CreateDirectory(mqpar.SerFolder);

			// Uses the combined folder named in the parameters, whereas WriteTables and
			// FinishTables take the combined folder as an argument.
			CombinedData combinedData = new CombinedData(mqpar.CombinedFolder);
			combinedData.DeleteAllPeptidesTableIndices();
			combinedData.DeleteMsmsScansTableIndices();
			combinedData.DeleteMsScansTableIndices();
			combinedData.DeleteMzRangeTableIndices();
			// Blocks the caller for one second after the deletions before returning.
			Thread.Sleep(1000);
		}

		/// <summary>
		/// Runs one table task chosen by taskIndex through WriteTablesImpl. With no main temp
		/// folder it writes straight into the final folders. Otherwise it writes into temp folders
		/// derived from the task index, moves every produced file into the final folders and
		/// removes the temp folders, so tasks with different indices keep unfinished output apart.
		/// </summary>
		public static void WriteTables(string combinedFolder, string mqparFile, int taskIndex) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

			string finalTxtFolder = mqpar.TxtFolder;
			string finalSerFolder = mqpar.SerFolder;
			string mainTempFolder = mqpar.GetMainTempFolder();

			// A null main temp folder selects the direct path in the else branch.
			if (mainTempFolder != null) {

				// Both temp paths come from the parameters and depend on taskIndex.
				string serFolder = mqpar.TempSerFolder(taskIndex);
				string txtFolder = mqpar.TempTxtFolder(taskIndex);

				Directory.CreateDirectory(serFolder);
				// Polls every 50 ms until the new folder is visible before anything is written
				// into it; the same wait follows for the text folder.
				while (!Directory.Exists(serFolder))
					Thread.Sleep(50);
				Directory.CreateDirectory(txtFolder);
				while (!Directory.Exists(txtFolder))
					Thread.Sleep(50);

				// Per-file part files and their "Pos" position files are written here as well and
				// are moved along with whole tables, so FinishTables later finds them in the final
				// folders.
				WriteTablesImpl(combinedFolder, txtFolder, serFolder, mqparFile, taskIndex);

				// Move all files to the final folders

				foreach (var serFile in Directory.GetFiles(txtFolder)) {
					// The target path is joined with a backslash rather than Path.Combine; the
					// loop variable here walks the text folder.
					string finalFile = finalTxtFolder + "\\" + Path.GetFileName(serFile);
					// File.Move throws when the destination exists, so an older copy is deleted
					// first and the next loop polls until the deletion is visible.
					if (File.Exists(finalFile))
						File.Delete(finalFile);
					while (File.Exists(finalFile))
						Thread.Sleep(50);
					File.Move(serFile, finalFile);
				}

				foreach (var serFile in Directory.GetFiles(serFolder)) {
					// Same replace-then-move sequence for the serialized files.
					string finalFile = finalSerFolder + "\\" + Path.GetFileName(serFile);
					if (File.Exists(finalFile))
						File.Delete(finalFile);
					while (File.Exists(finalFile))
						Thread.Sleep(50);
					File.Move(serFile, finalFile);
				}

				// Delete temp folders

				while (Directory.GetFiles(serFolder).Length > 0)
					Thread.Sleep(50);

				while (Directory.GetFiles(txtFolder).Length > 0)
					Thread.Sleep(50);
				// Directory.Delete without the recursive flag throws on a non-empty folder, hence
				// the two emptiness waits just above.
				Directory.Delete(serFolder);
				Directory.Delete(txtFolder);
			} else {
				// Direct path: the same dispatcher targets the final folders, and nothing is moved
				// or deleted.
				WriteTablesImpl(combinedFolder, finalTxtFolder, finalSerFolder, mqparFile, taskIndex);
			}
		}

		/// <summary>
		/// Merges the per-file parts of each enabled table into one text and one ser file and hands
		/// the merged positions to CombinedData. It must run after every per-file task for the
		/// enabled tables has finished, since CollapseFiles needs parts 0 to nfiles-1 together with
		/// their position files. A table whose write flag is off is skipped here, just as
		/// WriteRemainingTables skips writing its parts.
		/// </summary>
		public static void FinishTables(string combinedFolder, string mqparFile) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

			string txtFolder = mqpar.TxtFolder;
			string serFolder = mqpar.SerFolder;

			CombinedData combinedData = new CombinedData(combinedFolder);
			// One part is written per raw file, so the raw file count is also the part count.
			int nfiles = mqpar.FilePaths.Length;

			List<long> allFilePos;
			// allFilePos is recreated before each table, so positions never carry over from one
			// table to the next.
			if (mqpar.writeMsmsScansTable) {
				allFilePos = new List<long>();
				CollapseFiles(allFilePos, txtFolder, serFolder, nfiles, "msmsScans.txt", "msmsScans.ser");
				// Positions arrive in part order: part 0 first, then each later part shifted by
				// the bytes before it.
				combinedData.SetMsmsScansTableFilePos(allFilePos.ToArray());
			}
			if (mqpar.writeMs3ScansTable) {
				allFilePos = new List<long>();
				CollapseFiles(allFilePos, txtFolder, serFolder, nfiles, "ms3Scans.txt", "ms3Scans.ser");
				combinedData.SetMs3ScansTableFilePos(allFilePos.ToArray());
			}
			if (mqpar.writeMsScansTable) {
				List<long> allFilePosMs = new List<long>();
				CollapseFiles(allFilePosMs, txtFolder, serFolder, nfiles, "msScans.txt", "msScans.ser");
				combinedData.SetMsScansTableFilePos(allFilePosMs.ToArray());
			}
			if (mqpar.writeAllPeptidesTable) {
				allFilePos = new List<long>();
				CollapseFiles(allFilePos, txtFolder, serFolder, nfiles, "allPeptides.txt", "allPeptides.ser");
				combinedData.SetAllPeptidesTableFilePos(allFilePos.ToArray());
			}
			if (mqpar.writeMzRangeTable) {
				allFilePos = new List<long>();
				CollapseFiles(allFilePos, txtFolder, serFolder, nfiles, "mzRange.txt", "mzRange.ser");
				combinedData.SetMzRangeTableFilePos(allFilePos.ToArray());
			}
		}

		/// <summary>
		/// Maps a task index to one job. Indices 0 to 12 each write one whole table or the PDF,
		/// except 2, which does nothing; 13 to 17 also do nothing. Every index from 18 on is passed
		/// to WriteRemainingTables as index minus 18, so with n raw files indices 18 to 18 + 5n - 1
		/// cover all five per-file tables; for 3 files that is 18 to 32.
		/// </summary>
		private static void WriteTablesImpl(string combinedFolder, string txtFolder, string serFolder, string mqparFile, int taskIndex) {
			switch (taskIndex) {
				case 0:
					WriteTablesProteinGroups(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 1:
					WriteTablesSites(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 2:
					break;
				case 3:
					WriteTablesSummary(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 4:
					WriteTablesParameters(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 5:
					WriteTablesPeptides(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 6:
					WriteTablesModSpecPeptides(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 7:
					WriteTablesEvidence(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 8:
					WriteTablesMsms(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 9:
					WriteTablesMatchedFeatures(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 10:
					WriteTablesAifMsms(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 11:
					WriteDocumentation(mqparFile, combinedFolder, txtFolder);
					break;
				case 12:
					WriteTablesLibraryMatch(mqparFile, combinedFolder, txtFolder, serFolder);
					break;
				case 13:
					break;
				case 14:
					break;
				case 15:
					break;
				case 16:
					break;
				case 17:
					break;
				default:
					// Index 18 becomes 0, the MS/MS scans part of the first raw file; 19 becomes
					// 1, the same table for the second file.
					WriteRemainingTables(taskIndex - 18, mqparFile, combinedFolder, txtFolder, serFolder);
					break;
			}
		}

		/// <summary>
		/// Each whole-table writer follows one order: define columns, fill rows, close the writer,
		/// then read its positions and persist them through CombinedData. This one builds protein
		/// groups and also needs the protein set from the parameters.
		/// </summary>
		internal static void WriteTablesProteinGroups(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			ProteinSet proteinSet = mqpar.GetProteinSet();
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\proteinGroups.txt",
				serFolder + "\\proteinGroups.ser", mqpar.verboseColumnHeaders);
			ProteinGroupTable.CreateColumns(table, combinedData, mqpar);
			ProteinGroupTable.Fill(table, combinedData, proteinSet, mqpar);
			// Positions are read only after Close.
			table.Close();
			// Stored on CombinedData first, then saved by the matching Write call.
			combinedData.ProteinTableFilePos = table.GetFilePos();
			combinedData.WriteProteinTableFilePos();
		}

		/// <summary>
		/// Writes one sites table per internal modification, naming both files from the
		/// modification name with characters replaced for file names plus "Sites". Each table's
		/// positions are stored under its index i together with the total count, and all of them
		/// are saved once after the loop.
		/// </summary>
		internal static void WriteTablesSites(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			ProteinSet proteinSet = mqpar.GetProteinSet();
			CombinedData combinedData = new CombinedData(combinedFolder);
			// With no internal modifications the loop is skipped and only WriteSiteTableFilePos
			// runs.
			string[] internalModifications = combinedData.GetInternalModifications();
			for (int i = 0; i < internalModifications.Length; i++) {
				DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\" + StringUtils.ReplaceCharactersForFilename(internalModifications[i]) + "Sites.txt",
					serFolder + "\\" + StringUtils.ReplaceCharactersForFilename(internalModifications[i]) + "Sites.ser", mqpar.verboseColumnHeaders);
				// CreateColumns and Fill receive the same LFQ-occupancy flag for this
				// modification.
				SiteTable.CreateColumns(table, combinedData, internalModifications[i], mqpar, mqpar.IsLfqOccModification(internalModifications[i]));
				SiteTable.Fill(table, combinedData, internalModifications[i], i, proteinSet, mqpar, mqpar.IsLfqOccModification(internalModifications[i]));
				table.Close();
				combinedData.SetSiteTableFilePos(table.GetFilePos(), i, internalModifications.Length);
			}
			combinedData.WriteSiteTableFilePos();
		}

		/// <summary>
		/// Writes the summary table; unlike the other fills, SummaryTable.Fill also gets the
		/// combined folder path.
		/// </summary>
		internal static void WriteTablesSummary(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\summary.txt",
				serFolder + "\\summary.ser", mqpar.verboseColumnHeaders);
			SummaryTable.CreateColumns(table, combinedData, mqpar);
			SummaryTable.Fill(table, combinedData, mqpar, combinedFolder);
			table.Close();
			combinedData.SummaryTableFilePos = table.GetFilePos();
			combinedData.WriteSummaryTableFilePos();
		}

		/// <summary>
		/// Writes the parameters table. Its columns are defined from the writer alone, and its rows
		/// come from the parameters and the internal modification list.
		/// </summary>
		internal static void WriteTablesParameters(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\parameters.txt",
				serFolder + "\\parameters.ser", mqpar.verboseColumnHeaders);
			ParameterTable.CreateColumns(table);
			ParameterTable.Fill(table, combinedData.GetInternalModifications(), mqpar);
			table.Close();
			combinedData.ParametersTableFilePos = table.GetFilePos();
			combinedData.WriteParametersTableFilePos();
		}

		/// <summary>
		/// Writes the peptides table, filled with the protein set as well as the combined data.
		/// </summary>
		internal static void WriteTablesPeptides(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			ProteinSet proteinSet = mqpar.GetProteinSet();
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\peptides.txt",
				serFolder + "\\peptides.ser", mqpar.verboseColumnHeaders);
			PeptideTable.CreateColumns(table, combinedData, mqpar);
			PeptideTable.Fill(table, combinedData, proteinSet, mqpar);
			table.Close();
			combinedData.PeptideTableFilePos = table.GetFilePos();
			combinedData.WritePeptideTableFilePos();
		}

		/// <summary>
		/// Writes the modification-specific peptides table from combined data and parameters.
		/// </summary>
		internal static void WriteTablesModSpecPeptides(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\modificationSpecificPeptides.txt",
				serFolder + "\\modificationSpecificPeptides.ser", mqpar.verboseColumnHeaders);
			ModificationSpecificPeptideTable.CreateColumns(table, combinedData, mqpar);
			ModificationSpecificPeptideTable.Fill(table, combinedData, mqpar);
			table.Close();
			combinedData.ModifiedPeptideTableFilePos = table.GetFilePos();
			combinedData.WriteModifiedPeptideTableFilePos();
		}

		/// <summary>
		/// Writes the evidence table.
		/// </summary>
		internal static void WriteTablesEvidence(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\evidence.txt",
				serFolder + "\\evidence.ser", mqpar.verboseColumnHeaders);
			EvidenceTable.CreateColumns(table, combinedData, mqpar);
			EvidenceTable.Fill(table, combinedData, mqpar);
			table.Close();
			combinedData.EvidenceTableFilePos = table.GetFilePos();
			combinedData.WriteEvidenceTableFilePos();
		}

		/// <summary>
		/// Writes the MS/MS table; its columns depend on the combined data only.
		/// </summary>
		internal static void WriteTablesMsms(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\msms.txt",
				serFolder + "\\msms.ser", mqpar.verboseColumnHeaders);
			MsmsTable.CreateColumns(table, combinedData);
			MsmsTable.Fill(table, combinedData, mqpar);
			table.Close();
			combinedData.MsmsTableFilePos = table.GetFilePos();
			combinedData.WriteMsmsTableFilePos();
		}

		/// <summary>
		/// Writes the matched features table, filled with the protein set.
		/// </summary>
		internal static void WriteTablesMatchedFeatures(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			ProteinSet proteinSet = mqpar.GetProteinSet();
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\matchedFeatures.txt",
				serFolder + "\\matchedFeatures.ser", mqpar.verboseColumnHeaders);
			MatchedFeatureTable.CreateColumns(table, combinedData, mqpar);
			MatchedFeatureTable.Fill(table, combinedData, proteinSet, mqpar);
			table.Close();
			combinedData.MatchedFeaturesTableFilePos = table.GetFilePos();
			combinedData.WriteMatchedFeaturesTableFilePos();
		}
		
		/// <summary>
		/// Writes the library match table; its columns depend on the combined data only.
		/// </summary>
		internal static void WriteTablesLibraryMatch(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\libraryMatch.txt",
				serFolder + "\\libraryMatch.ser", mqpar.verboseColumnHeaders);
			LibraryMatchTable.CreateColumns(table, combinedData);
			LibraryMatchTable.Fill(table, combinedData, mqpar);
			table.Close();
			combinedData.LibraryMatchTableFilePos = table.GetFilePos();
			combinedData.WriteLibraryMatchTableFilePos();
		}

		/// <summary>
		/// Writes the AIF MS/MS table, built the same way as the MS/MS table.
		/// </summary>
		internal static void WriteTablesAifMsms(string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer table = new DataTableWriterSerializer(txtFolder + "\\aifMsms.txt",
				serFolder + "\\aifMsms.ser", mqpar.verboseColumnHeaders);
			AifMsmsTable.CreateColumns(table, combinedData);
			AifMsmsTable.Fill(table, combinedData, mqpar);
			table.Close();
			combinedData.AifMsmsTableFilePos = table.GetFilePos();
			combinedData.WriteAifMsmsTableFilePos();
		}

		// Add the .pdf documentation of one table
		private static void WriteDocumentationTable(ITableModel table, iTextSharp.text.IElementListener document) {
			// Renders one table's section of the PDF. It adds a 20-point heading with the table
			// name, the table description at 10 points and justified, and a three-column grid
			// holding each column's name, a separator and its description. Both text blocks are
			// indented 36 points and each is followed by a spacer.
			iTextSharp.text.Paragraph paragraph = new iTextSharp.text.Paragraph(table.Name);
			paragraph.IndentationLeft = 36f;
			paragraph.Alignment = iTextSharp.text.Element.ALIGN_LEFT;
			paragraph.Font.Size = 20;
			document.Add(paragraph);
			// A paragraph holding a single space serves as vertical spacing.
			document.Add(new iTextSharp.text.Paragraph(" "));
			iTextSharp.text.Paragraph paragraph2 = new iTextSharp.text.Paragraph(table.Description);
			paragraph2.Alignment = iTextSharp.text.Element.ALIGN_JUSTIFIED;
			paragraph2.IndentationLeft = 36f;
			paragraph2.Font.Size = 10;
			document.Add(paragraph2);
			document.Add(new iTextSharp.text.Paragraph(" "));
			iTextSharp.text.Font f = new iTextSharp.text.Font(iTextSharp.text.Font.FontFamily.HELVETICA, 8);
			iTextSharp.text.Font bf = new iTextSharp.text.Font(iTextSharp.text.Font.FontFamily.HELVETICA, 8, iTextSharp.text.Font.BOLD);
			// The relative widths 1.75 : 0.75 : 3 give the description column about 55% of the
			// row, the name column about 32% and the separator column about 14%.
			iTextSharp.text.pdf.PdfPTable pdftable = new iTextSharp.text.pdf.PdfPTable(3);
			pdftable.TotalWidth = 250;
			pdftable.SetWidths(new float[] { 1.75f, 0.75f, 3 });
			// The header row uses the bold font; data rows use the plain 8-point font.
			pdftable.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("Name", bf)));
			pdftable.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("Separator", bf)));
			pdftable.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("Description", bf)));
			for (int i = 0; i < table.ColumnCount; i++) {
				pdftable.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(table.GetColumnName(i), f)));
				string description = table.GetColumnDescription(i);
				// The separator cell is always written empty.
				pdftable.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("", f)));
				pdftable.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(description, f)));
			}
			document.Add(pdftable);
		}
		/// <summary>
		/// Builds tables.pdf from column definitions alone. Each table gets a fresh DataTable2, its
		/// CreateColumns is called with the same inputs the writers use, no rows are filled, and
		/// every section ends with a page break. Site tables get one section per internal
		/// modification, titled like their file names.
		/// </summary>
		internal static void WriteDocumentation(string mqparFile, string combinedFolder, string txtFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			CombinedData combinedData = new CombinedData(combinedFolder);
			iTextSharp.text.Document document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4);
			document.AddAuthor("Example Research Institute, Department of Data Analysis");
			document.AddSubject("DorleRa table documentation.");
			// FileMode.Create replaces an existing tables.pdf, and the writer is attached before
			// Open so the content goes to that file.
			iTextSharp.text.pdf.PdfWriter.GetInstance(document, new FileStream(txtFolder + "\\tables.pdf", FileMode.Create));
			document.Open();

			DataTable2 table;
			table = new DataTable2("Summary", "");
			SummaryTable.CreateColumns(table, combinedData, mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("Evidence", "");
			EvidenceTable.CreateColumns(table, combinedData, mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("Peptides", "");
			PeptideTable.CreateColumns(table, combinedData, mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("Modification-specific peptides", "");
			ModificationSpecificPeptideTable.CreateColumns(table, combinedData, mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			string[] internalModifications = combinedData.GetInternalModifications();
			foreach (string internalModification in internalModifications) {
				table = new DataTable2(StringUtils.ReplaceCharactersForFilename(internalModification) + "Sites", "");
				SiteTable.CreateColumns(table, combinedData, internalModification, mqpar, mqpar.IsLfqOccModification(internalModification));
				WriteDocumentationTable(table, document);
				document.NewPage();
			}

			table = new DataTable2("Protein groups", "");
			ProteinGroupTable.CreateColumns(table, combinedData, mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("All peptides", "");
			// All-peptides columns also depend on the amino acids built from the combined data's
			// letters.
			AllPeptidesTable.CreateColumns(table, combinedData, AminoAcids.FromLetters(combinedData.AllAas), mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("MS scans", "");
			MsScansTable.CreateColumns(table, combinedData, mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("MZ range", "");
			MzRangeTable.CreateColumns(table, combinedData);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("MS/MS scans", "");
			MsmsScansTable.CreateColumns(table, combinedData, mqpar);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("MS/MS", "");
			MsmsTable.CreateColumns(table, combinedData);
			WriteDocumentationTable(table, document);
			document.NewPage();

			table = new DataTable2("AIF MS/MS", "");
			AifMsmsTable.CreateColumns(table, combinedData);
			WriteDocumentationTable(table, document);
			document.NewPage();

			// Closing the document completes the PDF.
			document.Close();
		}

		/// <summary>
		/// Runs one per-file part, where index encodes section * nfiles + file index; for 4 raw
		/// files, index 9 gives section 2 (MS scans) for file 1. Each section checks its write flag
		/// and does nothing when it is off. Otherwise it deletes leftover part files of the same
		/// name and writes new ones. Sections 0 to 4 are MS/MS scans, all peptides, MS scans, m/z
		/// range and MS3 scans.
		/// </summary>
		internal static void WriteRemainingTables(int index, string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			int nfiles = mqpar.FilePaths.Length;

			// A raw file count of zero makes both divisions throw a divide-by-zero exception.
			int i = index % nfiles;
			int section = index / nfiles;
			string txtFilename, serFilename;
			switch (section) {
				case 0:// msms scans table
					if (!mqpar.writeMsmsScansTable)
						break;
					// Part names append "_" and the file index after the extension, e.g.
					// msmsScans.txt_2, the pattern CollapseFiles reads back.
					txtFilename = txtFolder + "\\msmsScans.txt_" + i;
					if (File.Exists(txtFilename))
						File.Delete(txtFilename);
					serFilename = serFolder + "\\msmsScans.ser_" + i;
					if (File.Exists(serFilename))
						File.Delete(serFilename);

					// Writes the text part, the ser part and the position file named after the
					// text part plus "Pos".
					FillMsmsScansTable(txtFilename, serFilename, mqpar, i, combinedFolder);
					break;
				case 1:// all peptides table
					if (!mqpar.writeAllPeptidesTable)
						break;
					txtFilename = txtFolder + "\\allPeptides.txt_" + i;
					if (File.Exists(txtFilename))
						File.Delete(txtFilename);
					serFilename = serFolder + "\\allPeptides.ser_" + i;
					if (File.Exists(serFilename))
						File.Delete(serFilename);

					FillAllPeptidesTable(txtFilename, serFilename, i, combinedFolder, mqpar);
					break;
				case 2:// ms scans table
					if (!mqpar.writeMsScansTable)
						break;
					txtFilename = txtFolder + "\\msScans.txt_" + i;
					if (File.Exists(txtFilename))
						File.Delete(txtFilename);
					serFilename = serFolder + "\\msScans.ser_" + i;
					if (File.Exists(serFilename))
						File.Delete(serFilename);

					FillMsScansTable(txtFilename, serFilename, mqpar, i, combinedFolder);
					break;
				case 3:// mz range table
					if (!mqpar.writeMzRangeTable)
						break;
					txtFilename = txtFolder + "\\mzRange.txt_" + i;
					if (File.Exists(txtFilename))
						File.Delete(txtFilename);
					serFilename = serFolder + "\\mzRange.ser_" + i;
					if (File.Exists(serFilename))
						File.Delete(serFilename);

					FillMzRangeTable(txtFilename, serFilename, mqpar, i, combinedFolder);
					break;
				case 4:// ms3 scans table
					if (!mqpar.writeMs3ScansTable)
						break;
					txtFilename = txtFolder + "\\ms3Scans.txt_" + i;
					if (File.Exists(txtFilename))
						File.Delete(txtFilename);
					serFilename = serFolder + "\\ms3Scans.ser_" + i;
					if (File.Exists(serFilename))
						File.Delete(serFilename);

					FillMs3ScansTable(txtFilename, serFilename, mqpar, i, combinedFolder);
					break;
				default:
					// Reached when index is at or above 5 * nfiles.
					throw (new Exception("Never get here."));
			}
		}

		/// <summary>
		/// Saves a position list to a binary file; ReadFilePos reads it back through FileUtils and
		/// deletes it.
		/// </summary>
		private static void WriteFilePos(IList<long> filePos, string name) {
			BinaryWriter writer = FileUtils.GetBinaryWriter(name);
			FileUtils.Write(filePos, writer);
			writer.Close();
		}

		/// <summary>
		/// Writes the all-peptides part for one raw file, using that file's group parameters and
		/// the re-quantify setting.
		/// </summary>
		internal static void FillAllPeptidesTable(string filenameTxt, string filenameSer, int fileIndex,
			string combinedFolder, DorleRaParams mqpar) {

			CombinedData combinedData = new CombinedData(combinedFolder);
			ProteinSet proteinSet = mqpar.GetProteinSet();
			GroupParams groupPars = mqpar.GetGroupParamsForFile(fileIndex);

			// This flag is true for every file but index 0, whose part CollapseFiles moves into
			// place first, with the others appended after it.
			DataTableWriterSerializer allPeptidesTable = new DataTableWriterSerializer(filenameTxt, filenameSer,
				fileIndex > 0, true, mqpar.verboseColumnHeaders);
			AllPeptidesTable.CreateColumns(allPeptidesTable, combinedData, AminoAcids.FromLetters(combinedData.AllAas), mqpar);

			AllPeptidesTable.FillTable(allPeptidesTable, mqpar.FilePaths[fileIndex], mqpar.reQuantify, combinedData,
				proteinSet, mqpar, groupPars);
			// Write filePositions
			WriteFilePos(allPeptidesTable.GetFilePos(), filenameTxt + "Pos");
			// Positions are written to the text name plus "Pos" before the writer is closed.
			allPeptidesTable.Close();
		}

		// Create tables
		internal static void FillMsmsScansTable(string filenameTxt, string filenameSer, DorleRaParams mqpar,
				int index, string combinedFolder) {
			// MS/MS scans part, built like the all-peptides part: flag true after the first file,
			// then columns, fill, positions to "Pos" and close.
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer msmsScansTable = new DataTableWriterSerializer(
				filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders);
			ProteinSet proteinSet = mqpar.GetProteinSet();
			MsmsScansTable.CreateColumns(msmsScansTable, combinedData, mqpar);
			MsmsScansTable.FillTable(msmsScansTable, mqpar.FilePaths[index], index, combinedData, proteinSet, mqpar);
			WriteFilePos(msmsScansTable.GetFilePos(), filenameTxt + "Pos");
			msmsScansTable.Close();
		}

		internal static void FillMs3ScansTable(string filenameTxt, string filenameSer, DorleRaParams mqpar,
				int index, string combinedFolder) {
			// MS3 scans part, built the same way with Ms3ScansTable; the local variable keeps the
			// MS/MS variable name.
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer msmsScansTable = new DataTableWriterSerializer(
				filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders);
			ProteinSet proteinSet = mqpar.GetProteinSet();
			Ms3ScansTable.CreateColumns(msmsScansTable, combinedData, mqpar);
			Ms3ScansTable.FillTable(msmsScansTable, mqpar.FilePaths[index], index, combinedData, proteinSet, mqpar);
			WriteFilePos(msmsScansTable.GetFilePos(), filenameTxt + "Pos");
			msmsScansTable.Close();
		}

		/// <summary>
		/// MS scans part, filled with the file's group parameters; no protein set is used.
		/// </summary>
		internal static void FillMsScansTable(string filenameTxt, string filenameSer, DorleRaParams mqpar,
				int index, string combinedFolder) {
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer msScansTable = new DataTableWriterSerializer(
				filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders);
			MsScansTable.CreateColumns(msScansTable, combinedData, mqpar);
			MsScansTable.FillTable(msScansTable, mqpar.FilePaths[index], index, mqpar.GetGroupParamsForFile(index), mqpar, combinedData);
			WriteFilePos(msScansTable.GetFilePos(), filenameTxt + "Pos");
			msScansTable.Close();
		}

		/// <summary>
		/// m/z range part, filled with the file's group parameters.
		/// </summary>
		internal static void FillMzRangeTable(string filenameTxt, string filenameSer, DorleRaParams mqpar,
				int index, string combinedFolder) {
			CombinedData combinedData = new CombinedData(combinedFolder);
			DataTableWriterSerializer mzRangeTable = new DataTableWriterSerializer(
				filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders);
			MzRangeTable.CreateColumns(mzRangeTable, combinedData);
			MzRangeTable.FillTable(mzRangeTable, mqpar.FilePaths[index], index, combinedData,
				mqpar.GetGroupParamsForFile(index));
			WriteFilePos(mzRangeTable.GetFilePos(), filenameTxt + "Pos");
			mzRangeTable.Close();
		}

		/// <summary>
		/// Stores value under the named column after rounding it to the given number of significant
		/// digits.
		/// </summary>
		public static void SetDouble(DataRow2 row, string name, double value, int digits) {
			row[name] = NumUtils.RoundSignificantDigits(value, digits);
		}

		/// <summary>
		/// Builds the sequence annotated with positional probabilities. Each residue is copied, and
		/// its probability for mod, rounded to three decimals, follows in parentheses when it is
		/// above zero. E.g. "STK" with 0.7504, 0.2496 and 0.0003 gives "S(0.75)T(0.25)K", since the
		/// last rounds to 0 and is left out. The number is formatted by string concatenation, so
		/// the decimal separator follows the current culture.
		/// </summary>
		internal static string GetProbabilitySequence(string sequence, MsmsHit msmsHit, ushort mod) {
			// Put positional probabilities into brackets
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int nbr = 0;
			for (int i = 0; i < sequence.Length; i++) {
				sb.Append(sequence[i]);
				double prob = msmsHit.GetPositionalProbability(mod, i);
				// Rounding happens before the zero test, so tiny positive probabilities that round
				// to 0 are dropped like zeros.
				prob = Math.Round(prob * 1000) / 1000;
				if (prob <= 0)
					continue;
				sb.Append("(" + prob + ")");
				nbr++;
			}
			// Null when no position was annotated, which includes an empty sequence.
			return nbr == 0 ? null : sb.ToString();
		}

		/// <summary>
		/// Same annotation as the overload above, for AIF hits.
		/// </summary>
		internal static string GetProbabilitySequence(string sequence, MsmsHitAif msmsHit, ushort mod) {
			// Put positional probabilities into brackets
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int nbr = 0;
			for (int i = 0; i < sequence.Length; i++) {
				sb.Append(sequence[i]);
				double prob = msmsHit.GetPositionalProbability(mod, i);
				prob = Math.Round(prob * 1000) / 1000;
				if (prob <= 0)
					continue;
				sb.Append("(" + prob + ")");
				nbr++;
			}
			return nbr == 0 ? null : sb.ToString();
		}

		/// <summary>
		/// Annotates each residue with its score difference for mod, in parentheses and rounded by
		/// NumUtil.RoundDecimals to 2 decimals. Only NaN positions are skipped, so zero and
		/// negative differences do appear. Returns null when every position is NaN, including for
		/// an empty sequence.
		/// </summary>
		internal static string GetScoreDiffSequence(string sequence, MsmsHit msmsHit, ushort mod) {
			// Put score diffs into brackets
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int nbr = 0;
			for (int i = 0; i < sequence.Length; i++) {
				sb.Append(sequence[i]);
				double diff = msmsHit.GetScoreDiff(mod, i);
				if (double.IsNaN(diff))
					continue;
				diff = NumUtil.RoundDecimals(diff, 2);
				sb.Append("(" + diff + ")");
				nbr++;
			}
			return nbr == 0 ? null : sb.ToString();
		}

		/// <summary>
		/// Same score-difference annotation, for AIF hits.
		/// </summary>
		internal static string GetScoreDiffSequence(string sequence, MsmsHitAif msmsHit, ushort mod) {
			// Put score diffs into brackets
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int nbr = 0;
			for (int i = 0; i < sequence.Length; i++) {
				sb.Append(sequence[i]);
				double diff = msmsHit.GetScoreDiff(mod, i);
				if (double.IsNaN(diff))
					continue;
				diff = NumUtil.RoundDecimals(diff, 2);
				sb.Append("(" + diff + ")");
				nbr++;
			}
			return nbr == 0 ? null : sb.ToString();
		}

		/// <summary>
		/// Returns the reporter-ion multiplicity shared by the files of experiment exp, or by all
		/// files when exp is null. It returns -1 as soon as a considered file is not a reporter-ion
		/// run, or when its multiplicity differs from the first one seen, and also when no file is
		/// considered. E.g. multiplicities 6 and 6 give 6; 6 and 10 give -1.
		/// </summary>
		internal static int GetReporterMultiplicity(DorleRaParams mqpar, string exp) {
			HashSet<int> fileIndices = null;
			if (exp != null)
				fileIndices = mqpar.GetFileIndices(exp);
			// -1 marks both "not set yet" and every failure result.
			int nReporterMul = -1;
			for (int i = 0; i < mqpar.FileCount; i++) {
				if (fileIndices != null && !fileIndices.Contains(i))
					continue;
				GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
				if (groupParams.lcmsRunType != LcmsRunType.ReporterIon) {
					return -1;
				}
				if (nReporterMul == -1) {
					nReporterMul = groupParams.ReporterMultiplicity;
				} else {
					if (nReporterMul != groupParams.ReporterMultiplicity)
						return -1;
				}
			}
			return nReporterMul;
		}

		/// <summary>
		/// Returns the label multiplicity of the first file in exp, or of file 0 when exp is null;
		/// later files are not compared. Returns -1 when no file matches.
		/// </summary>
		internal static int GetMultiplicity(DorleRaParams mqpar, string exp) {
			HashSet<int> fileIndices = null;
			if (exp != null)
				fileIndices = mqpar.GetFileIndices(exp);
			for (int i = 0; i < mqpar.FileCount; i++) {
				if (fileIndices != null && !fileIndices.Contains(i))
					continue;
				GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
				return groupParams.multiplicity;
			}
			return -1;
		}

		/// <summary>
		/// Reports whether the first file in exp, or file 0 when exp is null, is in hybrid LFQ
		/// mode; later files are not checked, and false is returned when no file matches.
		/// </summary>
		internal static bool GetIsHybrid(DorleRaParams mqpar, string exp) {
			HashSet<int> fileIndices = null;
			if (exp != null)
				fileIndices = mqpar.GetFileIndices(exp);
			for (int i = 0; i < mqpar.FileCount; i++) {
				if (fileIndices != null && !fileIndices.Contains(i))
					continue;
				GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
				return groupParams.lfqMode == LfqMode.Hybrid;
			}
			return false;
		}

		/// <summary>
		/// Merges parts "_0" to "_{nfiles-1}" into one text and one ser file. Part 0 is moved into
		/// place and keeps its positions. Each later part's positions are shifted by the summed
		/// byte length of the ser parts before it, then its text and ser data are appended. E.g.
		/// ser parts of 1000 and 500 bytes: part 1's positions 0 and 40 become 1000 and 1040, and
		/// part 2's are shifted by 1500. Every part and position file must exist, and each is
		/// deleted once used.
		/// </summary>
		public static void CollapseFiles(List<long> allFilePos, string txtFolder, string serFolder, int nfiles,
				string txtFile, string serFile) {
			string txtFilePath = Path.Combine(txtFolder, txtFile);
			string bigFile = Path.Combine(serFolder, serFile);
			// Earlier merged files are deleted first, because File.Move cannot overwrite.
			if (File.Exists(txtFilePath))
				File.Delete(txtFilePath);
			if (File.Exists(bigFile))
				File.Delete(bigFile);

			File.Move(txtFilePath + "_0", txtFilePath);
			// The length of ser part 0 is read before the move, while the "_0" path still exists.
			FileInfo fileInfo = new FileInfo(bigFile + "_0");
			long minPos = fileInfo.Length;
			File.Move(bigFile + "_0", bigFile);

			// The position file name adds "Pos" to the part name, so the move above leaves it in
			// place.
			string smallFile = txtFilePath + "_0";
			long[] filePos = ReadFilePos(smallFile + "Pos");
			allFilePos.AddRange(filePos);

			// With nfiles of 1 the loop is skipped and the result is part 0 alone.
			for (int i = 1; i < nfiles; i++) {
				smallFile = txtFilePath + "_" + i;
				filePos = ReadFilePos(smallFile + "Pos");
				for (int j = 0; j < filePos.Length; j++)
					filePos[j] += minPos;
				allFilePos.AddRange(filePos);
				Append(txtFilePath, smallFile);
				// AppendBin returns the length of the part it appended, raising the offset applied
				// to the next part.
				minPos += AppendBin(bigFile, bigFile + "_" + i);
			}
		}

		/// <summary>
		/// Reads a position array written by WriteFilePos and then deletes the file, so each
		/// collapse uses up its position files.
		/// </summary>
		private static long[] ReadFilePos(string filename) {
			BinaryReader reader = FileUtils.GetBinaryReader(filename);
			long[] filePos = FileUtils.ReadInt64Array(reader);
			reader.Close();
			File.Delete(filename);
			return filePos;
		}

		/// <summary>
		/// Appends the small text file to the big one line by line, then deletes it. Every line is
		/// rewritten with WriteLine, so line endings become the writer's default and an
		/// unterminated last line gains a terminator.
		/// </summary>
		private static void Append(string bigFile, string smallFile) {
			StreamWriter writer = new StreamWriter(bigFile, true);
			StreamReader reader = new StreamReader(smallFile);
			string line;
			while ((line = reader.ReadLine()) != null)
				writer.WriteLine(line);
			reader.Close();
			writer.Close();
			File.Delete(smallFile);
		}

		/// <summary>
		/// Appends the small binary file to the big one in 32 KB blocks, deletes it and returns its
		/// length in bytes, which CollapseFiles adds to the offset for later parts.
		/// </summary>
		private static long AppendBin(string bigFile, string smallFile) {
			Stream writer = new FileStream(bigFile, FileMode.Append);
			Stream reader = new FileStream(smallFile, FileMode.Open, FileAccess.Read);
			// Length is taken before copying; the return value is this length, not a running count
			// of bytes read.
			long length = reader.Length;
			byte[] buffer = new byte[32768];
			int read;
			while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) {
				writer.Write(buffer, 0, read);
			}
			writer.Close();
			reader.Close();
			File.Delete(smallFile);
			return length;
		}
	}
}
