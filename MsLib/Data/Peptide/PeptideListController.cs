/*
 * Builds or reuses on-disk caches of protein sets, digested peptide sets and modified-peptide
 * sets, each stored in a folder under the base folder whose name is a hash of the inputs that
 * decide its content. Each Get*Set method builds a key string with the matching Get*String method,
 * turns it into a folder path with Encode, and holds a LockFile on that path. It then tries to
 * open an existing set there and, if that throws, generates the set either directly in the folder
 * or in a temporary folder whose files are afterwards moved into it. GetData runs the three in
 * order: proteins, peptides, then modified peptides. Every generated protein set also rewrites a
 * version file in the base folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Data.ModPep;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Search;

namespace MsLib.Data.Peptide
{
	/// <summary>
	/// Instances keep only the base folder; all cached data lives on disk, and each Get*Set method
	/// releases its LockFile in a finally block whether it succeeds or throws.
	/// </summary>
	public class PeptideListController
	{
		public PeptideListController(string baseFolder)
		{
			this.baseFolder = baseFolder;
		}

		/// <summary>
		/// Passes no tmpFolder and a null infoFolder, so each of the three sets is opened from, or
		/// built directly in, its own cache folder.
		/// </summary>
		public void GetData(out ProteinSet proteinSet, out PeptideSet peptideSet, out ModifiedPeptideSet modPepSet, AndromedaParams sp, int nCores, string searchFolder, bool externalCalculations)
		{
			proteinSet = this.GetProteinSet(sp.FastaFiles, ProteinSet.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas), sp.IncludeContaminants, sp.EqualIl);
			peptideSet = this.GetPeptideSet(searchFolder, sp.FastaFiles, ProteinSet.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas), sp.IncludeContaminants, sp.EqualIl, sp.Enzymes, sp.EnzymeModeEnum, sp.MaxMissedCleavages, sp.FixedModifications, sp.MinPepLenNoEnzyme, sp.MaxPepLenNoEnzyme, nCores, null, externalCalculations);
			modPepSet = this.GetModPeptideSet(searchFolder, sp.FastaFiles, ProteinSet.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas), sp.IncludeContaminants, sp.EqualIl, sp.Enzymes, sp.EnzymeModeEnum, sp.MaxMissedCleavages, sp.FixedModifications, sp.VariableModifications, sp.GetLabelModifications(), sp.HasAdditionalVariableModifications, sp.AdditionalVariableModifications, sp.AdditionalVariableModificationProteins, sp.MaxPeptideMass, sp.MaxNmods, sp.MinPepLenNoEnzyme, sp.MaxPepLenNoEnzyme, nCores, null, externalCalculations);
		}

		/// <summary>
		/// Concatenates, with no separator and in array order, the value
		/// FileUtils.GetMd5HashFromFile returns for each file; an empty array yields an empty
		/// string.
		/// </summary>
		public static string EncodeFilenames(string[] filenames)
		{
			StringBuilder stringBuilder = new StringBuilder();
			string[] array = filenames;
			for (int i = 0; i < array.Length; i++)
			{
				string filename = array[i];
				stringBuilder.Append(PeptideListController.EncodeFilename(filename));
			}
			return stringBuilder.ToString();
		}

		public static string EncodeFilename(string filename)
		{
			return FileUtils.GetMd5HashFromFile(filename);
		}

		public ProteinSet GetProteinSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
		{
			return this.GetProteinSet(fastaFiles, decoyStrategy, includeContaminants, equalIl, null, false);
		}

		/// <summary>
		/// With tmpFolder null, an existing set at proteinPath is opened or else built there. With
		/// keepInTmpFolder true, the cached files are copied to tmpFolder and opened there, or else
		/// built and left there. With tmpFolder set and keepInTmpFolder false, the set is always
		/// rebuilt in tmpFolder and moved to proteinPath.
		/// </summary>
		public ProteinSet GetProteinSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string tmpFolder, bool keepInTmpFolder)
		{
			string[] parseRules = Tables.GetParseRules(fastaFiles);
			string[] taxonomyIds = Tables.GetTaxonomyIds(fastaFiles);
			string contaminantFilePath = FileUtils.GetContaminantFilePath();
			string contaminantParseRule = FileUtils.GetContaminantParseRule();
			string proteinPath = this.GetProteinPath(fastaFiles, decoyStrategy, includeContaminants, equalIl);
			LockFile lockFile = new LockFile(proteinPath);
			lockFile.Lock();
			try
			{
				try
				{
					if (tmpFolder == null)
					{
						// If the folder holds no usable set, the constructor's exception is caught
						// below and control falls through to generation in proteinPath.
						return new ProteinSet(proteinPath);
					}
					if (keepInTmpFolder)
					{
						// Files ending in ".lock" are skipped so that the lock held on proteinPath
						// is not copied into the working folder.
						foreach (string file in from @file in Directory.GetFiles(proteinPath)
						where !@file.EndsWith(".lock")
						select @file)
						{
							FileUtils.Copy(file, tmpFolder);
						}
						return new ProteinSet(tmpFolder);
					}
				}
				catch (Exception ex)
				{
					Debug.WriteLine(ex);
				}
				// Reached when opening failed, or when tmpFolder is set with keepInTmpFolder
				// false, since nothing is opened in that case.
				if (tmpFolder != null)
				{
					ProteinSet proteinSet = new ProteinSet(tmpFolder, fastaFiles, parseRules, taxonomyIds, contaminantFilePath, contaminantParseRule, decoyStrategy, includeContaminants, equalIl);
					proteinSet.WriteShortIndex();
					proteinSet.WriteStatistics();
					proteinSet.WriteDuplicates();
					this.WriteVersion();
					if (!keepInTmpFolder)
					{
						// The built set is disposed before its files are moved; the caller then
						// gets a new ProteinSet reading the moved files from proteinPath.
						proteinSet.Dispose();
						using (IEnumerator<string> enumerator = ((IEnumerable<string>)Directory.GetFiles(tmpFolder)).GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								string sourceFile = enumerator.Current;
								FileUtils.Move(sourceFile, proteinPath);
							}
						}
						FileUtils.Rmdir(tmpFolder);
						return new ProteinSet(proteinPath);
					}
					// With keepInTmpFolder true the freshly built set stays in tmpFolder and
					// nothing is written to proteinPath.
					return proteinSet;
				}
				else
				{
					ProteinSet proteinSet = new ProteinSet(proteinPath, fastaFiles, parseRules, taxonomyIds, contaminantFilePath, contaminantParseRule, decoyStrategy, includeContaminants, equalIl);
					proteinSet.WriteShortIndex();
					proteinSet.WriteStatistics();
					proteinSet.WriteDuplicates();
					this.WriteVersion();
					return proteinSet;
				}
			}
			catch (Exception ex2)
			{
				MessageBox.Show(ex2.Message + " - " + ex2.StackTrace);
				Debug.WriteLine(ex2);
			}
			finally
			{
				lockFile.Release();
			}
			throw new Exception("GetProteinSet ended unexpectedly.");
		}

		/// <summary>
		/// The key joins the file hashes of the FASTA and contaminant files, the decoy strategy's
		/// code, the parse rules joined with "x", the contaminant parse rule and both flags; bools
		/// appear as "True" or "False".
		/// </summary>
		public static string GetProteinString(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
		{
			return string.Concat(new object[]
			{
				PeptideListController.EncodeFilenames(fastaFiles),
				PeptideListController.EncodeFilename(FileUtils.GetContaminantFilePath()),
				PeptideListController.GetString(decoyStrategy),
				StringUtils.Concat<string>("x", Tables.GetParseRules(fastaFiles)),
				FileUtils.GetContaminantParseRule(),
				includeContaminants,
				equalIl
			});
		}

		/// <summary>
		/// A null strategy gives "null"; otherwise the strategy's hash code in invariant culture,
		/// so two strategies share a key exactly when their hash codes match.
		/// </summary>
		private static string GetString(DecoyStrategy decoyStrategy)
		{
			if (decoyStrategy == null)
			{
				return "null";
			}
			return decoyStrategy.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public string GetProteinPath(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
		{
			return this.Encode(PeptideListController.GetProteinString(fastaFiles, decoyStrategy, includeContaminants, equalIl));
		}

		/// <summary>
		/// Retries up to 100 times, each after a random 0–499 ms pause, swallowing any write error;
		/// for example, a file held by another writer is simply retried. The pause spreads out
		/// callers that build sets at the same moment.
		/// </summary>
		private void WriteVersion()
		{
			for (int i = 0; i < 100; i++)
			{
				Thread.Sleep(PeptideListController.randy.Next(500));
				try
				{
					StreamWriter streamWriter = new StreamWriter(Path.Combine(this.baseFolder, Filenames.Suffix.Ver));
					streamWriter.WriteLine(AndromedaAnalysis.andromedaVersion);
					streamWriter.Close();
					return;
				}
				catch (Exception)
				{
				}
			}
			// After 100 failed attempts, one last unguarded write lets its exception reach the
			// caller.
			StreamWriter streamWriter2 = new StreamWriter(Path.Combine(this.baseFolder, Filenames.Suffix.Ver));
			streamWriter2.WriteLine(AndromedaAnalysis.andromedaVersion);
			streamWriter2.Close();
		}

		public PeptideSet GetPeptideSet(string searchFolder, string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int nCores, string infoFolder, bool externalCalculations)
		{
			return this.GetPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, null, nCores, infoFolder, externalCalculations);
		}

		/// <summary>
		/// Unlike GetProteinSet, an existing set at peptidePath is tried first even when tmpFolder
		/// is given; only when that fails is a set digested.
		/// </summary>
		public PeptideSet GetPeptideSet(string searchFolder, string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, string tmpFolder, int nCores, string infoFolder, bool externalCalculations)
		{
			string peptidePath = this.GetPeptidePath(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme);
			LockFile lockFile = new LockFile(peptidePath);
			lockFile.Lock();
			try
			{
				try
				{
					PeptideSet peptideSet = new PeptideSet(peptidePath);
					peptideSet.Init();
					return peptideSet;
				}
				catch (Exception ex)
				{
					Debug.WriteLine(ex);
				}
				if (tmpFolder != null)
				{
					// In Specific enzyme mode, lengths are fixed to 6 through maxPepLen, and the
					// no-enzyme bounds are ignored; in other modes the given bounds are used.
					// GetPeptideString applies the same rule, so the folder and the content agree.
					PeptideSet peptideSet2 = ProteinSet.Digest(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, tmpFolder, (enzymeMode != EnzymeMode.Specific) ? minPepLenNoEnzyme : 6, (enzymeMode != EnzymeMode.Specific) ? maxPepLenNoEnzyme : PeptideListController.maxPepLen, fixedMods, nCores, searchFolder, infoFolder, externalCalculations);
					peptideSet2.Write();
					peptideSet2.WriteStatistics();
					// Disposed before its files move into peptidePath, then reopened from there
					// and initialised.
					peptideSet2.Dispose();
					using (IEnumerator<string> enumerator = ((IEnumerable<string>)Directory.GetFiles(tmpFolder)).GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							string sourceFile = enumerator.Current;
							FileUtils.Move(sourceFile, peptidePath);
						}
					}
					FileUtils.Rmdir(tmpFolder);
					PeptideSet peptideSet = new PeptideSet(peptidePath);
					peptideSet.Init();
					return peptideSet;
				}
				else
				{
					// Without a tmpFolder, the digested set is written into peptidePath and
					// returned as is, without being reopened.
					PeptideSet peptideSet2 = ProteinSet.Digest(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, peptidePath, (enzymeMode != EnzymeMode.Specific) ? minPepLenNoEnzyme : 6, (enzymeMode != EnzymeMode.Specific) ? maxPepLenNoEnzyme : PeptideListController.maxPepLen, fixedMods, nCores, searchFolder, infoFolder, externalCalculations);
					peptideSet2.Write();
					peptideSet2.WriteStatistics();
					return peptideSet2;
				}
			}
			catch (Exception ex2)
			{
				Debug.WriteLine(ex2);
				string text = "GetPeptideSet ended unexpectedly. \n" + ex2.Message + "\t" + ex2.StackTrace + "\t" + StringUtils.ToString(ex2.Data);
				Exception ex3 = ex2;
				if (ex3.InnerException != null)
				{
					text = string.Concat(new string[]
					{
						text,
						ex3.InnerException.Message,
						"\t",
						ex3.InnerException.StackTrace,
						"\t",
						StringUtils.ToString(ex3.InnerException.Data)
					});
				}
				throw new Exception(text, ex2);
			}
			finally
			{
				lockFile.Release();
			}
		}

		public static string GetPeptideString(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
		{
			string[] parseRules = Tables.GetParseRules(fastaFiles);
			string contaminantFilePath = FileUtils.GetContaminantFilePath();
			string contaminantParseRule = FileUtils.GetContaminantParseRule();
			// The parse rules enter as the hash code of their joined string, unlike the protein
			// and modified-peptide keys, which use the joined string itself. The length bounds
			// enter as effective values, so in Specific mode a request with minimum 7 and one with
			// minimum 8 both give 6 and 65535 and share a folder.
			string text = string.Concat(new object[]
			{
				PeptideListController.EncodeFilenames(fastaFiles),
				PeptideListController.EncodeFilename(contaminantFilePath),
				PeptideListController.GetString(decoyStrategy),
				StringUtils.Concat<string>("x", parseRules).GetHashCode(),
				contaminantParseRule,
				includeContaminants,
				equalIl,
				StringUtils.Concat<string>("x", enzymes),
				enzymeMode,
				maxMissedCleavages,
				StringUtils.Concat<string>("_", fixedMods),
				(enzymeMode != EnzymeMode.Specific) ? minPepLenNoEnzyme : 6,
				(enzymeMode != EnzymeMode.Specific) ? maxPepLenNoEnzyme : PeptideListController.maxPepLen
			});
			return text;
		}

		public string GetPeptidePath(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
		{
			return this.Encode(PeptideListController.GetPeptideString(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme));
		}

		public ModifiedPeptideSet GetModPeptideSet(string searchFolder, string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, string[] varMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int nCores, string infoFolder, bool externalCalculations)
		{
			return this.GetModPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, varMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, null, nCores, infoFolder, externalCalculations);
		}

		/// <summary>
		/// Only when tmpFolder is null is an existing set opened; with a tmpFolder, the set is
		/// always regenerated there and then moved into modPeptidePath.
		/// </summary>
		public ModifiedPeptideSet GetModPeptideSet(string searchFolder, string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, string[] varMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, string tmpFolder, int nCores, string infoFolder, bool externalCalculations)
		{
			// Null arrays become empty jagged arrays so the sort and key building below can run
			// without null checks.
			if (addtlVarMods == null)
			{
				addtlVarMods = new string[0][];
			}
			if (addtlVarModProteins == null)
			{
				addtlVarModProteins = new string[0][];
			}
			if (hasAddtlVarMods)
			{
				// Sorts the caller's arrays in place, moving each protein row together with its
				// modification row, so the same modifications given in any order give the same
				// key. For example, rows {"B"},{"A"} become {"A"},{"B"}.
				Array.Sort<string[], string[]>(addtlVarMods, addtlVarModProteins, Comparer<string[]>.Create(PeptideListController.CompareStringArrays));
			}
			// maxNmods, nCores and the folder arguments are not part of the key, so requests that
			// differ only in these share one cached folder.
			string modPeptidePath = this.GetModPeptidePath(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, varMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme);
			LockFile lockFile = new LockFile(modPeptidePath);
			lockFile.Lock();
			try
			{
				try
				{
					if (tmpFolder == null)
					{
						// "tmpModPeptides" is passed through unchanged to ModifiedPeptideSet; an
						// exception from opening or Init leads to regeneration below.
						ModifiedPeptideSet modifiedPeptideSet1 = new ModifiedPeptideSet(modPeptidePath, "tmpModPeptides");
						modifiedPeptideSet1.Init();
						return modifiedPeptideSet1;
					}
				}
				catch (Exception ex)
				{
					Debug.WriteLine(ex);
				}
				if (tmpFolder == null)
				{
					// Generates directly in modPeptidePath and returns the generated object
					// without reopening it.
					ModifiedPeptideSet modifiedPeptideSet2 = DigestionUtil.ApplyVariableModifications(varMods, labelMods, modPeptidePath, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme, externalCalculations);
					modifiedPeptideSet2.Write();
					modifiedPeptideSet2.WriteStatistics(varMods, labelMods, modPeptidePath, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme);
					return modifiedPeptideSet2;
				}
				ModifiedPeptideSet modifiedPeptideSet3 = DigestionUtil.ApplyVariableModifications(varMods, labelMods, tmpFolder, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme, externalCalculations);
				modifiedPeptideSet3.Write();
				// Statistics receive modPeptidePath, not tmpFolder, even though the set itself was
				// written to tmpFolder.
				modifiedPeptideSet3.WriteStatistics(varMods, labelMods, modPeptidePath, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme);
				modifiedPeptideSet3.Dispose();
				foreach (string sourceFile in Directory.GetFiles(tmpFolder))
				{
					FileUtils.Move(sourceFile, modPeptidePath);
				}
				FileUtils.Rmdir(tmpFolder);
				ModifiedPeptideSet modifiedPeptideSet = new ModifiedPeptideSet(modPeptidePath, "tmpModPeptides");
				modifiedPeptideSet.Init();
				return modifiedPeptideSet;
			}
			catch (Exception ex2)
			{
				Debug.WriteLine(ex2);
			}
			finally
			{
				lockFile.Release();
			}
			throw new Exception("GetModPeptideSet ended unexpectedly.");
		}

		public static string GetModPeptideString(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, string[] varMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
		{
			string[] parseRules = Tables.GetParseRules(fastaFiles);
			string contaminantFilePath = FileUtils.GetContaminantFilePath();
			string contaminantParseRule = FileUtils.GetContaminantParseRule();
			// maxPeptideMass is turned into text by the current culture's number format, so 4600.5
			// may appear as "4600.5" or "4600,5" depending on the machine. Label modifications are
			// joined with "_" both within and between groups.
			string text = string.Concat(new object[]
			{
				PeptideListController.EncodeFilenames(fastaFiles),
				PeptideListController.EncodeFilename(contaminantFilePath),
				PeptideListController.GetString(decoyStrategy),
				StringUtils.Concat<string>("x", parseRules),
				contaminantParseRule,
				includeContaminants,
				equalIl,
				StringUtils.Concat<string>("x", enzymes),
				enzymeMode,
				maxMissedCleavages,
				StringUtils.Concat<string>("_", fixedMods),
				StringUtils.Concat<string>("_", varMods),
				StringUtils.Concat<string>("_", "_", labelMods),
				hasAddtlVarMods,
				maxPeptideMass,
				(enzymeMode != EnzymeMode.Specific) ? minPepLenNoEnzyme : 6,
				(enzymeMode != EnzymeMode.Specific) ? maxPepLenNoEnzyme : PeptideListController.maxPepLen
			});
			// The additional modifications and their protein lists are part of the key only when
			// hasAddtlVarMods is true; otherwise they have no effect on the folder.
			if (hasAddtlVarMods)
			{
				text = text + StringUtils.Concat<string[]>("_", addtlVarMods) + StringUtils.Concat<string[]>("_", addtlVarModProteins);
			}
			return text;
		}

		public string GetModPeptidePath(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods, string[] varMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
		{
			return this.Encode(PeptideListController.GetModPeptideString(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedMods, varMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme));
		}

		/// <summary>
		/// The folder is the base folder plus "\a" and the key's hash code; for example, a key
		/// hashing to -12345 maps to baseFolder\a-12345, including the minus sign.
		/// </summary>
		private string Encode(string x)
		{
			return this.baseFolder + "\\a" + x.GetHashCode();
		}

		/// <summary>
		/// Orders string arrays for the sort in GetModPeptideSet: element by element with ordinal
		/// comparison, and on a shared prefix the shorter array first; for example, {"a"} sorts
		/// before {"a","b"}.
		/// </summary>
		private static int CompareStringArrays(string[] a, string[] b)
		{
			if (a == null || b == null)
			{
				// Both null gives 0, a null first argument gives -1 and a null second argument
				// gives 1, so null arrays sort first.
				return (a == null ? 0 : 1) - (b == null ? 0 : 1);
			}
			for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
			{
				int c = string.CompareOrdinal(a[i], b[i]);
				if (c != 0)
				{
					return c;
				}
			}
			return a.Length.CompareTo(b.Length);
		}

		private const int minPepLen = 6;

		/// <summary>
		/// The upper peptide length used in Specific enzyme mode, both for digestion and in the
		/// peptide keys.
		/// </summary>
		public const int maxPepLen = 65535;

		/// <summary>
		/// Shared source of the random pauses in WriteVersion.
		/// </summary>
		private static readonly Random randy = new Random();

		/// <summary>
		/// Root of every cache folder produced by Encode and of the version file.
		/// </summary>
		private readonly string baseFolder;
	}
}
