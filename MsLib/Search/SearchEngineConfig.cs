/*
 * Defines two kinds of search settings: an XML-serializable configuration of parse rules and
 * sequence databases, and the parameters for the Andromeda peptide search engine. AndromedaParams
 * is filled either from constructor arguments or by reading a text file of "key=value" lines. Its
 * Write method emits the same keys, so a written file reads back through GetSearchEngineParams.
 * Enzyme and decoy modes are kept as file strings and converted to and from their enums on demand.
 * Helper methods derive mass tolerances, label modification tables and per-residue mass shifts
 * from the stored values.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using BaseLib.Util;
using BaseLib.Mol;
using MsLib.Fragment;
using MsLib.Util;

namespace MsLib.Search
{
	#region SearchEngineConfig

	/// <summary>
	/// XML root element "configuration"; the parameterless constructor is what XmlSerializer uses
	/// to create the object before setting Rules and Databases.
	/// </summary>
	[Serializable]
	[DebuggerStepThrough()]
	[DesignerCategory("code")]
	[XmlRoot("configuration", IsNullable = false)]
	public class SearchEngineConfig
	{
		/// <summary>
		/// Stays null until the serializer or a caller sets Rules; an absent element leaves it
		/// null, not an empty array.
		/// </summary>
		private ParseRule[] rules;
		/// <summary>
		/// Like rules, null until assigned.
		/// </summary>
		private SequenceDatabase[] databases;

		public SearchEngineConfig() { }

		/// <summary>
		/// The wrapper element takes the property name, and each entry is written as "rule".
		/// </summary>
		[XmlArrayItem("rule", IsNullable = false)]
		public ParseRule[] Rules
		{
			get { return this.rules; }
			set { this.rules = value; }
		}

		/// <summary>
		/// Each database entry is written as a "db" element inside a wrapper element named after
		/// the property.
		/// </summary>
		[XmlArrayItem("db", IsNullable = false)]
		public SequenceDatabase[] Databases
		{
			get { return this.databases; }
			set { this.databases = value; }
		}
	}

	/// <summary>
	/// Serialized as a "rule" element whose index, regex and description are XML attributes rather
	/// than child elements.
	/// </summary>
	[Serializable]
	[DebuggerStepThrough()]
	[DesignerCategory("code")]
	[XmlType("rule")]
	public class ParseRule : ICloneable
	{
		/// <summary>
		/// Read and written only through the Index attribute; this class gives the value no further
		/// meaning.
		/// </summary>
		private int index;
		private string regex;
		/// <summary>
		/// Starts as an empty string, so a rule read without a description attribute has "" rather
		/// than null.
		/// </summary>
		private string description = "";

		public ParseRule() { }

		public ParseRule(int index, string regex)
		{
			this.index = index;
			this.regex = regex;
		}

		[XmlAttribute("index")]
		public int Index
		{
			get { return this.index; }
			set { this.index = value; }
		}
		
		[XmlAttribute("regex")]
		public string Regex
		{
			get { return this.regex; }
			set { this.regex = value; }
		}

		[XmlAttribute("description")]
		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		/// <summary>
		/// Copies only index and regex through the two-argument constructor, so the clone gets the
		/// default empty description.
		/// </summary>
		public object Clone()
		{
			return new ParseRule(index, regex);
		}
	}

	#endregion

	#region AndromedaParams

	/// <summary>
	/// Parameter set for one search run; GetSearchEngineParams parses exactly the keys that Write
	/// emits.
	/// </summary>
	public class AndromedaParams
	{
		/// <summary>
		/// Count of top peaks per window; the text reader defaults it to 6, while the argument
		/// constructors leave it 0 until SetFromFragmentationType or SetForAllIonFragmentation sets
		/// it.
		/// </summary>
		private int topx;
		/// <summary>
		/// Window width for the top-peaks filter; defaults to 100 when read from a file.
		/// </summary>
		private double topxWindow;
		private double fragmentIonTol;
		private string fragType;
		private string[] fixedModifications;
		private string[] variableModifications;
		/// <summary>
		/// One inner array per label group, each holding modification names; the file format
		/// separates groups with ';' and names with ','.
		/// </summary>
		private string[][] labelModifications;
		private int maxMissedCleavages;
		private string[] enzymes;
		/// <summary>
		/// Held in its file form ("specific", "semispecific_n", ...); EnzymeModeEnum turns it back
		/// into the enum.
		/// </summary>
		private string enzymeMode;
		private bool higherCharges;
		private string fragmentIonTolUnit;
		private bool allIonFragmentation;
		private double peptideMassTol;
		private string peptideMassTolUnit;
		private double maxPeptideMass;
		private string[] fastaFiles;
		/// <summary>
		/// Held as "none", "reverse", "random" or "reward"; DecoyModeEnum converts both ways.
		/// </summary>
		private string decoyMode;
		private bool includeContaminants;
		private bool equalIl;
		private string specialAas;
		private int maxCombinations;
		private bool includeWater;
		private bool includeAmmonia;
		private bool dependentLosses;
		private bool hasAdditionalVariableModifications;
		/// <summary>
		/// Groups of modification names; in the file, groups are separated by tabs and names by
		/// commas.
		/// </summary>
		private string[][] additionalVariableModifications;
		private string[][] additionalVariableModificationProteins;
		private int maxNmods;
		private bool empiricalCorrection;
		private int maxPepLenNoEnzyme;
		private int minPepLenNoEnzyme;
		private int numberOfCandidates;
		private int maxCharge;

        public int Topx { get => topx; set => topx = value; }
        /// <summary>
        /// Private setter: only a constructor or the file reader can change the window.
        /// </summary>
        public double TopxWindow { get => topxWindow; private set => topxWindow = value; }
        public double FragmentIonTol { get => fragmentIonTol; set => fragmentIonTol = value; }
        public string FragType { get => fragType; set => fragType = value; }
        public string[] FixedModifications { get => fixedModifications; set => fixedModifications = value; }
        public string[] VariableModifications { get => variableModifications; set => variableModifications = value; }
        public string[][] LabelModifications { get => labelModifications; set => labelModifications = value; }
        public int MaxMissedCleavages { get => maxMissedCleavages; set => maxMissedCleavages = value; }
        public string[] Enzymes { get => enzymes; set => enzymes = value; }
        public string EnzymeMode { get => enzymeMode; set => enzymeMode = value; }
        public bool HigherCharges { get => higherCharges; set => higherCharges = value; }
        public string FragmentIonTolUnit { get => fragmentIonTolUnit; set => fragmentIonTolUnit = value; }
        /// <summary>
        /// Private setter: fixed at construction or by the "fragment all" key; it decides which
        /// branch GetLabelModifications, GetLabelModifications2 and GetLmodShifts take.
        /// </summary>
        public bool AllIonFragmentation { get => allIonFragmentation; private set => allIonFragmentation = value; }
        public double PeptideMassTol { get => peptideMassTol; set => peptideMassTol = value; }
        public string PeptideMassTolUnit { get => peptideMassTolUnit; set => peptideMassTolUnit = value; }
        public double MaxPeptideMass { get => maxPeptideMass; set => maxPeptideMass = value; }
        public string[] FastaFiles { get => fastaFiles; set => fastaFiles = value; }
        public string DecoyMode { get => decoyMode; set => decoyMode = value; }
        public bool IncludeContaminants { get => includeContaminants; set => includeContaminants = value; }
        public bool EqualIl { get => equalIl; set => equalIl = value; }
        public string SpecialAas { get => specialAas; set => specialAas = value; }
        public int MaxCombinations { get => maxCombinations; set => maxCombinations = value; }
        public bool IncludeWater { get => includeWater; set => includeWater = value; }
        public bool IncludeAmmonia { get => includeAmmonia; set => includeAmmonia = value; }
        public bool DependentLosses { get => dependentLosses; set => dependentLosses = value; }
        public bool HasAdditionalVariableModifications { get => hasAdditionalVariableModifications; set => hasAdditionalVariableModifications = value; }
        public string[][] AdditionalVariableModifications { get => additionalVariableModifications; set => additionalVariableModifications = value; }
        public string[][] AdditionalVariableModificationProteins { get => additionalVariableModificationProteins; set => additionalVariableModificationProteins = value; }
        public int MaxNmods { get => maxNmods; set => maxNmods = value; }
        public bool EmpiricalCorrection { get => empiricalCorrection; set => empiricalCorrection = value; }
        public int MaxPepLenNoEnzyme { get => maxPepLenNoEnzyme; set => maxPepLenNoEnzyme = value; }
        public int MinPepLenNoEnzyme { get => minPepLenNoEnzyme; set => minPepLenNoEnzyme = value; }
        public int NumberOfCandidates { get => numberOfCandidates; set => numberOfCandidates = value; }
        public int MaxCharge { get => maxCharge; set => maxCharge = value; }

        /// <summary>
        /// Same as the full constructor with all-ion fragmentation off and no label modifications.
        /// </summary>
        public AndromedaParams(string[] enzymes, EnzymeMode enzymeMode,
			int maxMissedCleavages, string[] varMods, string[] fixedMods,
			string[] fastaFiles, MsLib.Decoy.DecoyMode decoyMode, bool includeContaminants,
			bool equalIl, string specialAas, double searchTol, bool searchTolInPpm,
			int maxCombinations, bool hasAddtlVarMods, string[][] addtlVarMods,
			string[][] addtlVarModProteins, double topxWindow, double maxPeptideMass, int maxNmods,
			bool empiricalCorrection, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
			int maxCharge)
            : this(enzymes, enzymeMode, maxMissedCleavages, varMods, fixedMods,
			false, new string[0][], fastaFiles, decoyMode, includeContaminants,
			equalIl, specialAas, searchTol, searchTolInPpm, maxCombinations,
			hasAddtlVarMods, addtlVarMods, addtlVarModProteins, topxWindow,
			maxPeptideMass, maxNmods, empiricalCorrection, minPepLenNoEnzyme,
			maxPepLenNoEnzyme, maxCharge) { }

        /// <summary>
        /// Fragment tolerance, unit, type and top peaks are not set here; callers finish the setup
        /// with SetFromFragmentationType or SetForAllIonFragmentation.
        /// </summary>
        public AndromedaParams(string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages,
			string[] varMods, string[] fixedMods, bool allIonFrag, string[][] labelMods,
			string[] fastaFiles, MsLib.Decoy.DecoyMode decoyMode, bool includeContaminants,
			bool equalIl, string specialAas, double searchTol, bool searchTolInPpm,
			int maxCombinations, bool hasAdditionalVarMods, string[][] addtlVarMods,
			string[][] addtlVarModProteins, double topxWindow, double maxPeptideMass, int maxNmods,
			bool empiricalCorrection, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
			int maxCharge)
        {
            // Defaults
            this.higherCharges = true;

			this.enzymes = enzymes;
			// Throws for any enum value outside the five handled by EnzymeModeToString.
			this.enzymeMode = EnzymeModeToString(enzymeMode);
			this.peptideMassTol = searchTol;
			this.maxPeptideMass = maxPeptideMass;
			this.maxCombinations = maxCombinations;
			// Only "ppm" and "Da" are produced, matching the two units GetSearchEngineParams
			// accepts.
			this.peptideMassTolUnit = searchTolInPpm ? "ppm" : "Da";
			this.maxMissedCleavages = maxMissedCleavages;
			this.topxWindow = topxWindow;
            // The modification arrays are copied, so later changes to the caller's arrays do not
            // reach this object; a null argument throws here.
            this.variableModifications = (string[]) varMods.Clone();
            this.fixedModifications = (string[]) fixedMods.Clone();
            this.allIonFragmentation = allIonFrag;
            // Unlike the modification lists, label mods, FASTA files and additional mods are
            // stored by reference and shared with the caller.
            this.labelModifications = labelMods;
            this.fastaFiles = fastaFiles;
            this.decoyMode = AndromedaParams.DecoyModeToString(decoyMode);
            this.includeWater = true;
            this.includeAmmonia = true;
            this.dependentLosses = true;
            this.includeContaminants = includeContaminants;
            this.equalIl = equalIl;
            this.specialAas = specialAas;
            this.hasAdditionalVariableModifications = hasAdditionalVarMods;
            this.additionalVariableModifications = addtlVarMods;
            this.additionalVariableModificationProteins = addtlVarModProteins;
            this.maxNmods = maxNmods;
            this.minPepLenNoEnzyme = minPepLenNoEnzyme;
            this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            this.empiricalCorrection = empiricalCorrection;
            // Fixed at 10 on this path; the file reader leaves it 0 unless the "number of
            // candidates" key is present.
            this.numberOfCandidates = 10;
            this.maxCharge = maxCharge;
        }

        /// <summary>
        /// Converts EnzymeMode to a string representation used by Andromeda parameter files.
        /// </summary>
        /// <param name="enzymeMode">The enzyme mode.</param>
        /// <returns>A string representing the enzyme mode.</returns>
        /// <exception cref="System.Exception">Thrown when the enzyme mode is not known.</exception>
        internal static string EnzymeModeToString(EnzymeMode enzymeMode)
        {
            // Returns one of five lowercase tokens that StringToEnzymeMode maps back exactly, so a
            // stored mode survives a round trip.
            switch (enzymeMode)
            {
                case BaseLib.Mol.EnzymeMode.Specific:
                    return "specific";
                case BaseLib.Mol.EnzymeMode.SemiSpecificNterm:
                    return "semispecific_n";
                case BaseLib.Mol.EnzymeMode.SemiSpecificCterm:
                    return "semispecific_c";
                case BaseLib.Mol.EnzymeMode.Semispecific:
                    return "semispecific";
                case BaseLib.Mol.EnzymeMode.Unspecific:
                    return "unspecific";
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Converts a string representation of an enzyme mode into an EnzymeMode enum value.
        /// </summary>
        /// <param name="s">The string representation of the enzyme mode.</param>
        /// <returns>The corresponding EnzymeMode enum value.</returns>
        /// <exception cref="System.Exception">Thrown when the input string doesn't match any known enzyme mode.</exception>
        internal static EnzymeMode StringToEnzymeMode(string s)
        {
            // Matching is case sensitive: "Specific" falls to the default and throws, whereas
            // StringToDecoyMode lowercases its input first.
            switch (s)
            {
                case "specific":
                    return BaseLib.Mol.EnzymeMode.Specific;
                case "semispecific_n":
                    return BaseLib.Mol.EnzymeMode.SemiSpecificNterm;
                case "semispecific_c":
                    return BaseLib.Mol.EnzymeMode.SemiSpecificCterm;
                case "semispecific":
                    return BaseLib.Mol.EnzymeMode.Semispecific;
                case "unspecific":
                    return BaseLib.Mol.EnzymeMode.Unspecific;
                default:
                    throw new Exception("Never get here.");
            }
        }

		/// <summary>
		/// Opens the file read-only and still lets other readers open it; all parsing happens in
		/// GetSearchEngineParams.
		/// </summary>
		public AndromedaParams(string filename)
		{
			Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			StreamReader reader = new StreamReader(stream);
			GetSearchEngineParams(reader);
			// Closing the StreamReader also closes the underlying FileStream.
			reader.Close();
		}

		public AndromedaParams(TextReader reader)
		{
			GetSearchEngineParams(reader);
		}

		/// <summary>
		/// Reads lines until end of input, skipping blank ones; keys are matched case-insensitively
		/// and each known key overwrites the default or any earlier value.
		/// </summary>
		private void GetSearchEngineParams(TextReader reader)
		{
			// Starts as an empty array so GetLabelModifications never returns null when the file
			// has no "label modifications" line.
			this.labelModifications = new string[0][];
            // Defaults  
			this.higherCharges = true;
			// These defaults are assigned before the loop so a key in the file overrides them.
			this.topx = 6;
			this.topxWindow = 100;
			this.dependentLosses = true;
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0) continue;
				// A nonblank line without '=' leaves splt with one element, and the next line
				// throws IndexOutOfRangeException.
				string[] splt = line.Split('=');
				string key = splt[0].Trim().ToLower();
				// The value is the trimmed text between the first and second '='.
				string value = splt[1].Trim();
				switch (key)
				{
					case "enzymes":
						// Empty entries are dropped but entries are not trimmed, so
						// "Trypsin,,LysC" gives two enzymes while "Trypsin, LysC" keeps a leading
						// space on the second.
						this.enzymes = value.Length > 0 ?
							value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries) :
							new string[] { };
						break;
					case "enzyme mode":
						this.enzymeMode = value;
						break;
					case "variable modifications":
						this.variableModifications = value.Length > 0 ?
							value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries) : 
							new string[] { };
						break;
					case "has additional variable modifications":
						// Boolean.Parse accepts "True" or "false" in any case, which covers the
						// "True"/"False" text Write produces; anything else throws
						// FormatException.
						this.hasAdditionalVariableModifications = Boolean.Parse(value);
						break;
					case "additional variable modifications":
						// Groups are tab-separated, so the value must keep its inner tabs; Trim
						// only removes tabs at the ends.
						this.additionalVariableModifications = SplitAddMods(value);
						break;
					case "additional variable modification proteins":
						this.additionalVariableModificationProteins = SplitAddMods(value);
						break;
					case "max number of modifications":
						this.maxNmods = Int32.Parse(value);
						break;
					case "max peptide length no enzyme":
						this.maxPepLenNoEnzyme = Int32.Parse(value);
						break;
					case "min peptide length no enzyme":
						this.minPepLenNoEnzyme = Int32.Parse(value);
						break;
					case "empirical correction":
						this.empiricalCorrection = Boolean.Parse(value);
						break;
					case "fixed modifications":
						this.fixedModifications = value.Length > 0 ?
							value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries) : 
							new string[] { };
						break;
					case "label modifications":
						// Unlike the comma lists, empty label groups are kept as empty arrays so
						// group positions are preserved.
						this.labelModifications = LabelModsFromString(value);
						break;
					case "peptide mass tolerance":
						// Double.Parse uses the current culture, the same culture Write uses for
						// formatting.
						this.peptideMassTol = Double.Parse(value);
						break;
					case "max peptide mass":
						this.maxPeptideMass = Double.Parse(value);
						break;
					case "max charge":
						this.maxCharge = Int32.Parse(value);
						break;
					case "max combinations":
						this.maxCombinations = Int32.Parse(value);
						break;
					case "peptide mass tolerance unit":
						this.peptideMassTolUnit = value;
						// The unit is kept in its original case but checked case-insensitively;
						// "PPM" passes, "mmu" throws.
						if (!(this.peptideMassTolUnit.ToLower().Equals("ppm") || this.peptideMassTolUnit.ToLower().Equals("da")))
							throw new Exception("Invalid TOLU: " + this.peptideMassTolUnit);
						break;
					case "fragment mass tolerance":
						this.fragmentIonTol = Double.Parse(value);
						break;
					case "top peaks":
						this.topx = Int32.Parse(value);
						break;
					case "top peaks window":
						this.topxWindow = Double.Parse(value);
						break;
					case "fragment mass tolerance unit":
						this.fragmentIonTolUnit = value;
						if (!(this.fragmentIonTolUnit.ToLower().Equals("ppm") ||
							this.fragmentIonTolUnit.ToLower().Equals("da")))
							throw new Exception("Invalid ITOLU: " + this.fragmentIonTolUnit);
						break;
					case "max missed cleavages":
						this.maxMissedCleavages = Int32.Parse(value);
						break;
					case "fasta file":
						// FASTA paths are split by StringUtils.SplitQuotedCsv, the counterpart of
						// the JoinQuotedCsv call in Write.
						this.fastaFiles = value.Length > 0 ? StringUtils.SplitQuotedCsv(value) : new string[0];
						break;
					case "decoy mode":
						this.decoyMode = value;
						break;
					case "include water":
						this.includeWater = Boolean.Parse(value);
						break;
					case "include ammonia":
						this.includeAmmonia = Boolean.Parse(value);
						break;
					case "dependent losses":
						this.dependentLosses = Boolean.Parse(value);
						break;
					case "include contaminants":
						this.includeContaminants = Boolean.Parse(value);
						break;
					case "equal il":
						this.equalIl = Boolean.Parse(value);
						break;
					case "special aas":
						this.specialAas = value;
						break;
					case "fragment all":
						this.allIonFragmentation = Boolean.Parse(value);
						break;
					case "higher charges":
						this.higherCharges = Boolean.Parse(value);
						break;
					case "fragmentation type":
						this.fragType = value;
						break;
					case "number of candidates":
						this.numberOfCandidates = Int32.Parse(value);
						break;
					default:
						// Any key not listed above aborts the whole read, so a file with an extra
						// key cannot be loaded.
						throw new Exception("Unknown key: " + key);
				}
			}
		}

		/// <summary>
		/// Comma split that drops empty entries; an empty string gives an empty array.
		/// </summary>
		private static string[] Split(string value)
		{
			return value.Length > 0 ?
				value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries) :
				new string[] { };
		}

		/// <summary>
		/// Two-level split: "A,B\tC" becomes [["A","B"],["C"]]; empty tab groups are dropped, and
		/// an empty value gives no groups.
		/// </summary>
		private static string[][] SplitAddMods(string value)
		{
			if (value.Length > 0)
			{
				// RemoveEmptyEntries means two adjacent tabs do not create an empty group.
				string[] split = value.Split(new[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
				string[][] addMods = new string[split.Length][];
				for (int i = 0; i < addMods.Length; i++)
				{
					addMods[i] = Split(split[i]);
				}
				return addMods;
			}
			return new string[][] { };
		}

		/// <summary>
		/// Two-level split on ';' then ','; "a,b;;c" becomes [["a","b"],[],["c"]], keeping the
		/// empty middle group.
		/// </summary>
		private static string[][] LabelModsFromString(string value)
		{
			value = value.Trim();
			if (value.Length == 0) return new string[0][];
			// No RemoveEmptyEntries here, so a trailing ';' adds an empty last group.
			string[] mods = value.Split(';');
			string[][] lmods = new string[mods.Length][];
			for (int j = 0; j < lmods.Length; j++)
				lmods[j] = mods[j].Length > 0 ? mods[j].Split(',') : new string[0];
			return lmods;
		}

		/// <summary>
		/// Modifies the search engine parameters based on the fragmentation type.
		/// </summary>
		/// <param name="ftd">The fragmentation spectrum settings.</param>
		/// <param name="ft">The fragmentation type.</param>
		public void SetFromFragmentationType(FragmentSpectrumSettings ftd, FragmentationType ft)
		{
			// Copies every fragment-related setting from the spectrum settings; TopxWindow and
			// AllIonFragmentation are left unchanged.
			this.fragmentIonTol = ftd.MatchTolerance;
			this.fragmentIonTolUnit = ftd.MatchToleranceInPpm ? "ppm" : "Da";
			this.fragType = ft.Name;
			this.higherCharges = ftd.HigherCharges;
			this.includeWater = ftd.IncludeWater;
			this.includeAmmonia = ftd.IncludeAmmonia;
			this.dependentLosses = ftd.DependentLosses;
			this.topx = ftd.Topx;
		}

		/// <summary>
		/// Sets fixed values for all-ion mode: type "HCD", no higher charges, no water or ammonia
		/// losses and dependent losses on; the unit string is taken as given without the ppm/Da
		/// check the reader applies.
		/// </summary>
		public void SetForAllIonFragmentation(double fragmentIonTol, string fragmentIonTolUnit, int topx)
		{
			this.fragmentIonTol = fragmentIonTol;
			this.fragmentIonTolUnit = fragmentIonTolUnit;
			this.fragType = "HCD";
			this.higherCharges = false;
			this.includeWater = false;
			this.includeAmmonia = false;
			this.dependentLosses = true;
			this.topx = topx;
		}

		/// <summary>
		/// Writes one "key=value" line per field in the form GetSearchEngineParams reads; the two
		/// "Unit" keys have a capital letter, which the reader's ToLower absorbs.
		/// </summary>
		public void Write(string parameterFile)
		{
			// File.CreateText overwrites any existing file at this path.
			StreamWriter sw = File.CreateText(parameterFile);
			sw.WriteLine("enzymes={0}", StringUtils.Concat(",", this.enzymes));
			sw.WriteLine("enzyme mode={0}", this.enzymeMode);
			sw.WriteLine("variable modifications={0}", StringUtils.Concat(",", this.variableModifications));
			sw.WriteLine("fixed modifications={0}", StringUtils.Concat(",", this.fixedModifications));
			sw.WriteLine("label modifications={0}", StringUtils.Concat(";", ",", this.labelModifications));
			sw.WriteLine("has additional variable modifications={0}", this.HasAdditionalVariableModifications);
			sw.WriteLine("additional variable modifications={0}", StringUtils.Concat("\t", ",", this.additionalVariableModifications));
			sw.WriteLine("additional variable modification proteins={0}", StringUtils.Concat("\t", ",", this.additionalVariableModificationProteins));
			sw.WriteLine("peptide mass tolerance={0}", this.peptideMassTol);
			sw.WriteLine("max peptide mass={0}", this.maxPeptideMass);
			sw.WriteLine("max combinations={0}", this.maxCombinations);
			sw.WriteLine("max charge={0}", this.maxCharge);
			// Bools and numbers below are written with default ToString formatting, for example
			// "True" and "0.5", which the Parse calls in the reader accept.
			sw.WriteLine("peptide mass tolerance Unit={0}", this.peptideMassTolUnit);
			sw.WriteLine("fragment mass tolerance={0}", this.fragmentIonTol);
			sw.WriteLine("fragment mass tolerance Unit={0}", this.fragmentIonTolUnit);
			sw.WriteLine("top peaks={0}", this.topx);
			sw.WriteLine("top peaks window={0}", this.topxWindow);
			sw.WriteLine("max missed cleavages={0}", this.maxMissedCleavages);
			sw.WriteLine("fasta file={0}", StringUtils.JoinQuotedCsv(this.fastaFiles));
			sw.WriteLine("decoy mode={0}", this.decoyMode);
			sw.WriteLine("include contaminants={0}", this.includeContaminants);
			sw.WriteLine("include water={0}", this.includeWater);
			sw.WriteLine("include ammonia={0}", this.includeAmmonia);
			sw.WriteLine("dependent losses={0}", this.dependentLosses);
			sw.WriteLine("special aas={0}", this.specialAas);
			sw.WriteLine("fragment all={0}", this.allIonFragmentation);
			sw.WriteLine("empirical correction={0}", this.empiricalCorrection);
			sw.WriteLine("higher charges={0}", this.higherCharges);
			sw.WriteLine("fragmentation type={0}", this.fragType);
			sw.WriteLine("max number of modifications={0}", this.maxNmods);
			sw.WriteLine("min peptide length no enzyme={0}", this.minPepLenNoEnzyme);
			sw.WriteLine("max peptide length no enzyme={0}", this.maxPepLenNoEnzyme);
			sw.WriteLine("equal il={0}", this.equalIl);
			sw.WriteLine("number of candidates={0}", this.numberOfCandidates);
			sw.Close();
			((IDisposable)sw).Dispose();
		}

		public void AddFixedModification(string s)
		{
			// Assigns the array ArrayUtils.Concat returns, so callers holding the old
			// FixedModifications array should read the property again.
			this.fixedModifications = ArrayUtils.Concat(this.fixedModifications, s);
		}

		public object Clone()
		{
			// MemberwiseClone is shallow: both objects share enzymes, label mods, FASTA files and
			// additional mods.
			AndromedaParams p = (AndromedaParams) MemberwiseClone();
			// Only the fixed and variable modification lists get their own copies; a null list
			// throws here.
			p.fixedModifications = (string[]) this.fixedModifications.Clone();
			p.variableModifications = (string[]) this.variableModifications.Clone();
			return p;
		}

		/// <summary>
		/// Returns the absolute mass window for a peptide of mass m at the given charge.
		/// </summary>
		public double GetPeptideDeltaM(double m, int charge)
		{
			// In Da the tolerance scales with charge (0.5 Da at charge 2 gives 1.0); otherwise it
			// is read as ppm of m (10 ppm at m = 2000 gives 0.02); any unit other than "da" takes
			// the ppm branch.
			return this.PeptideMassTolUnit.ToLower().Equals("da") ? this.peptideMassTol*charge : this.peptideMassTol*m/1000000;
		}

		public MsLib.Decoy.DecoyMode DecoyModeEnum
		{
			// Parses the stored string on each read; a null DecoyMode throws from ToLower inside
			// StringToDecoyMode.
			get { return StringToDecoyMode(this.DecoyMode); }
			set { this.DecoyMode = DecoyModeToString(value); }
		}

		/// <summary>
		/// Converts a string representation of a decoy mode to its corresponding enum value.
		/// </summary>
		/// <param name="s">The string representation of the decoy mode.</param>
		/// <returns>The corresponding DecoyMode enum value.</returns>
		/// <exception cref="System.Exception">Thrown when the input string does not match any known decoy mode.</exception>
		public static MsLib.Decoy.DecoyMode StringToDecoyMode(string s)
		{
			// Lowercasing makes the match case-insensitive; "reverse" and "random" map to the
			// Revert and Randomize members.
			switch (s.ToLower())
			{
				case "none":
					return MsLib.Decoy.DecoyMode.None;
				case "reverse":
					return MsLib.Decoy.DecoyMode.Revert;
				case "random":
					return MsLib.Decoy.DecoyMode.Randomize;
				case "reward":
					return MsLib.Decoy.DecoyMode.Reward;
				default:
					throw new Exception("Never get here.");
			}
		}

		public static string DecoyModeToString(MsLib.Decoy.DecoyMode decoyMode)
		{
			switch (decoyMode)
			{
				case MsLib.Decoy.DecoyMode.None: return "none";
				case MsLib.Decoy.DecoyMode.Revert: return "reverse";
				case MsLib.Decoy.DecoyMode.Randomize: return "random";
				case MsLib.Decoy.DecoyMode.Reward: return "reward";
				default: throw new Exception("Never get here.");
			}
		}

		public string[][] GetLabelModifications()
		{
			// Returns no label groups in all-ion mode; otherwise returns the stored array itself,
			// not a copy.
			return AllIonFragmentation ? new string[0][] : LabelModifications;
		}

		/// <summary>
		/// Returns label modifications as an array of arrays of Modification.
		/// </summary>
		/// <returns>The label modifications as Modification objects.</returns>
		public Modification[][] GetLabelModifications2()
		{
			// Only in all-ion mode are the names looked up; otherwise the result is an empty
			// array.
			string[][] lMods = AllIonFragmentation ? LabelModifications : null;
			Modification[][] lMods2 = lMods == null ? new Modification[0][] : new Modification[lMods.Length][];
			for (int i = 0; i < lMods2.Length; i++)
			{
				lMods2[i] = new Modification[lMods[i].Length];
				for (int j = 0; j < lMods2[i].Length; j++)
				{
					// Each name is looked up in Tables.Modifications; a name not in that table
					// makes the indexer fail.
					lMods2[i][j] = Tables.Modifications[lMods[i][j]];
				}
			}
			return lMods2;
		}

		public Dictionary<char, double>[] GetLmodShifts(Modification[][] lMods)
		{
			Dictionary<char, double>[] shifts = null;
			// Returns null unless all-ion mode is on and there are at least two label groups, so
			// callers must handle null.
			if (AllIonFragmentation && lMods.Length > 1)
			{
				shifts = new Dictionary<char, double>[lMods.Length];
				for (int j = 0; j < shifts.Length; j++)
				{
					shifts[j] = new Dictionary<char, double>();
					foreach (var lMod in lMods[j])
					{
						for (int k = 0; k < lMod.AaCount; k++)
						{
							// Dictionary.Add throws if a residue appears twice within one label
							// group, for example two modifications on K in the same group.
							shifts[j].Add(lMod.GetAaAt(k), lMod.DeltaMass);
						}
					}
				}
			}
			return shifts;
		}

		public Tolerance FragmentTolerance
		{
			get
			{
				// Rebuilds a Tolerance from the stored value and unit string on each access; the
				// setter splits it back into those two fields.
				return new Tolerance(FragmentIonTol, FragmentIonTolUnit);
			}
			set
			{
				FragmentIonTol = value.Value;
				FragmentIonTolUnit = value.Unit.ToString();
			}
		}

        /// <summary>
        /// Parses the stored string on each access; a file value other than the five known tokens
        /// makes this throw.
        /// </summary>
        public EnzymeMode EnzymeModeEnum => StringToEnzymeMode(EnzymeMode);
        #endregion

        public static string DecoyModeStringFromStrategy(MsLib.Decoy.DecoyStrategy decoyStrategy)
		{
			// A null strategy counts as no decoys and yields "none".
			MsLib.Decoy.DecoyMode dm = decoyStrategy == null ? MsLib.Decoy.DecoyMode.None : decoyStrategy.DecoyMode;
			return DecoyModeToString(dm);
		}
	}
}
