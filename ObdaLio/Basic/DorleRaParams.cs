/*
 * Holds the settings for one analysis as public fields that XmlSerializer maps to XML elements,
 * arrays and root attributes, and Read loads a whole object back from a file. Some settings are
 * stored in one form and read in another: quantMode is written as an integer, decoyMode as a
 * string, and msmsParams goes through an array property. Files are linked to entries of groups
 * through ParamGroupIndices, one group index per file, and the LFQ counting, the file index lists
 * and the merging of variable modifications all follow that link. GetProteinSet joins the search
 * folder, the decoy strategy and the FASTA list in one PeptideListController call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ObdaLio.Common;
using MsLib.Analyzer;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Fragment;
using BaseLib.Util;
using System.IO;
using ObdaLio.Lfq;
using ObdaLio.Data;

namespace ObdaLio.Basic
{
    [Serializable]
    [XmlRoot(ElementName = "DorleRaParams"), XmlType(AnonymousType = true)]
    public class DorleRaParams : BasicParams
    {

        /// <summary>
        /// HasAif, HasLfq, LfqGroupCount, GetLfqFileInds and GetAllVarMods loop over this array
        /// directly, so it must be set before any of them is used.
        /// </summary>
        [XmlArray("parameterGroups"), XmlArrayItem("parameterGroup")]
        public GroupParams[] groups;

        /// <summary>
        /// Keyed by each settings object's Name. XmlSerializer skips this field, so the settings
        /// are saved and loaded only through MsmsParamsArray.
        /// </summary>
        [ XmlIgnore]
        public Dictionary<string, FragmentSpectrumSettings> msmsParams = new Dictionary<string, FragmentSpectrumSettings>();

        [XmlArray("fastaFiles")]
        public string[] fastaFiles = new string[0];

        /// <summary>
        /// An empty or null list here makes FastaFilesFirstSearch fall back to fastaFiles.
        /// </summary>
        [XmlArray("fastaFilesFirstSearch")]
        public string[] fastaFilesFirstSearch = new string[0];

        [XmlArray("fixedModifications")]
        public string[] fixedModifications;

        [XmlElement("multiModificationSearch")]
        public bool multiModificationSearch;

        [XmlElement("compositionPrediction")]
        public bool compositionPrediction;

        [XmlElement("fixedSearchFolder")]
        public string fixedSearchFolder;

        [XmlElement("advancedRatios")]
        public bool advancedRatios;

        [ XmlElement("rtShift")]
        public bool rtShift;

        [XmlElement("lfqStabilizeLargeRatios")]
        public bool lfqStabilizeLargeRatios;

        [XmlElement("reporterFraction")]
        public double reporterFraction;

        [XmlElement("reporterBasePeakRatio")]
        public double reporterBasePeakRatio;

        [XmlElement("minDeltaScoreUnmodifiedPeptides")]
        public double minDeltaScoreUnmodifiedPeptides;

        [XmlElement("minDeltaScoreModifiedPeptides")]
        public double minDeltaScoreModifiedPeptides;

        [XmlElement("minScoreUnmodifiedPeptides")]
        public double minScoreUnmodifiedPeptides;

        [XmlElement("minScoreModifiedPeptides")]
        public double minScoreModifiedPeptides;

         [ XmlElement("separateLfq")]
        public bool separateLfq = true;

         [ XmlElement("lfqRequireMsms")]
        public bool lfqRequireMsms = true;

        [XmlElement("filterAacounts")]
        public bool filterAacounts;

        [XmlElement("matchBetweenRuns")]
        public bool matchBetweenRuns;

        [XmlElement("matchUnidentifiedFeatures")]
        public bool matchUnidentifiedFeatures;

        [XmlElement("matchBetweenRunsFdr")]
        public bool matchBetweenRunsFdr;

        [XmlElement("reQuantify")]
        public bool reQuantify;

        [XmlElement("dependentPeptides")]
        public bool dependentPeptides;

        [XmlElement("dependentPeptideFdr")]
        public double dependentPeptideFdr;

        [XmlElement("dependentPeptideMassBin")]
        public double dependentPeptideMassBin;

        [XmlElement("msmsConnection")]
        public bool msmsConnection;

        [XmlElement("ibaq")]
        public bool ibaq;

        [XmlElement("useDeltaScore")]
        public bool useDeltaScore;

        [XmlElement("splitProteinGroupsByTaxonomy")]
        public bool splitProteinGroupsByTaxonomy;

        [XmlElement("avalon")]
        public bool avalon;

        [XmlElement("deNovoSequencing")]
        public bool deNovoSequencing;

        [XmlElement("deNovoVarMods")]
        public bool deNovoVarMods;

        [XmlElement("massDifferenceSearch")]
        public bool massDifferenceSearch;

        /// <summary>
        /// Read through the DecoyMode property, which accepts "revert", "randomize" or "reward" in
        /// any letter case and throws for any other value.
        /// </summary>
        [XmlElement("decoyMode")]
        public string decoyMode = "revert";

        /// <summary>
        /// Passed together with DecoyMode to ProteinSet.GetDecoyStrategy.
        /// </summary>
        [XmlElement("specialAas")]
        public string specialAas = "";

        /// <summary>
        /// The XML element name is spelled differently from the field, and saved files use the
        /// element name.
        /// </summary>
        [XmlElement("includeContaminants")]
        public bool includeContamiants = true;

        [XmlElement("equalIl")]
        public bool equalIl = true;

        [XmlElement("topxWindow")]
        public double topxWindow = 100;

        [XmlElement("maxPeptideMass")]
        public double maxPeptideMass = 5000;

        [XmlElement("reporterPif")]
        public double reporterPif = 0.75;

        [XmlElement("secondPeptide")]
        public bool secondPeptide = true;

        [XmlElement("peptideFdr")]
        public double peptideFdr;

        [XmlElement("proteinFdr")]
        public double proteinFdr;

        [XmlElement("siteFdr")]
        public double siteFdr;

        [XmlElement("useNormRatiosForOccupancy")]
        public bool useNormRatiosForOccupancy;

        [XmlElement("ibaqLogFit")]
        public bool ibaqLogFit = true;

        [XmlElement("razorProteinFdr")]
        public bool razorProteinFdr = true;

        [XmlElement("minPepLen")]
        public int minPepLen = 7;

        [XmlElement("minPeptides")]
        public int minPeptides = 0;

        [XmlElement("minRazorPeptides")]
        public int minRazorPeptides = 0;

        [XmlElement("minUniquePeptides")]
        public int minUniquePeptides = 0;

        [XmlElement("useCounterparts")]
        public bool useCounterparts = false;

        [XmlElement("minPeptideLengthForUnspecificSearch")]
        public int minPeptideLengthForUnspecificSearch = 8;

        [XmlElement("maxPeptideLengthForUnspecificSearch")]
        public int maxPeptideLengthForUnspecificSearch = 25;

        [XmlElement("numberOfCandidatesMultiplexedMsms")]
        public int numberOfCandidatesMultiplexedMsms = 25;

        [XmlElement("numberOfCandidatesMsms")]
        public int numberOfCandidatesMsms = 15;

        [ XmlElement("advancedSiteIntensities")]
        public bool advancedSiteIntensities = false;

        [ XmlElement("minRatioCount")]
        public int minRatioCount;

        [ XmlElement("restrictProteinQuantification")]
        public bool restrictProteinQuantification = false;

        /// <summary>
        /// IsLfqOccModification reads this only when restrictProteinQuantification is true, but
        /// GetAllInVivoVarMods reads it every time, so that method needs it to be non-null.
        /// </summary>
        [ XmlArray("restrictMods")]
        public string[] restrictMods;

        [XmlElement("matchingTimeWindow")]
        public double matchingTimeWindow;

        [XmlElement("alignmentTimeWindow")]
        public double alignmentTimeWindow;

        /// <summary>
        /// These aif settings and the write*Table flags are XML attributes, so they appear on the
        /// root element and not as child elements.
        /// </summary>
        [ XmlAttribute("aifSilWeight")]
        public int aifSilWeight;

        [ XmlAttribute("aifIsoWeight")]
        public int aifIsoWeight;

        [ XmlAttribute("aifTopx")]
        public int aifTopx;

        [ XmlAttribute("aifCorrelation")]
        public double aifCorrelation;

        [ XmlAttribute("aifCorrelationFirstPass")]
        public double aifCorrelationFirstPass;

        [ XmlAttribute("aifMinMass")]
        public double aifMinMass;

        [ XmlAttribute("aifMsmsTol")]
        public double aifMsmsTol;

        [ XmlAttribute("aifSecondPass")]
        public bool aifSecondPass;

        [ XmlAttribute("aifIterative")]
        public bool aifIterative;

        [ XmlAttribute("aifThresholdFdr")]
        public double aifThresholdFdr;

        [ XmlAttribute("writeMsScansTable")]
        public bool writeMsScansTable = true;

        [XmlAttribute("writeMsmsScansTable")]
        public bool writeMsmsScansTable = true;

        [XmlAttribute("writeMs3ScansTable")]
        public bool writeMs3ScansTable = true;

        [XmlAttribute("writeAllPeptidesTable")]
        public bool writeAllPeptidesTable = true;

        [XmlAttribute("writeMzRangeTable")]
        public bool writeMzRangeTable = true;

        /// <summary>
        /// With IsNullable set, a null array is written as an element marked nil instead of being
        /// left out.
        /// </summary>
        [ XmlArray("massDifferenceMods",IsNullable=true)]
        public string[] massDifferenceMods;

        [ XmlElement("crossLinkerSearch")]
        public bool crossLinkerSearch;

        [ XmlElement("crossLinker")]
        public string crossLinker;

        /// <summary>
        /// The getter copies the dictionary values into a new array in the dictionary's order. The
        /// setter adds each item under its Name on top of any entries already there, and
        /// Dictionary.Add throws if two settings share a name or a name is already present.
        /// </summary>
        [ XmlArrayItem("msmsParams"), XmlArray("msmsParamsArray", IsNullable = true)]
        public FragmentSpectrumSettings[] MsmsParamsArray
        {
            get
            {
                return new List<FragmentSpectrumSettings>(msmsParams.Values).ToArray();
            }
            set
            {
                foreach (FragmentSpectrumSettings f in value)
                {
                    msmsParams.Add(f.Name, f);
                }
            }
        }

        /// <summary>
        /// Skipped by XmlSerializer and saved through the integer QuantMode property.
        /// </summary>
        [XmlIgnore]
        public MsLib.Data.Protein.QuantMode quantMode;

        /// <summary>
        /// The value is cast both ways with no range check. For example, an element value of 2
        /// becomes whichever enum member has the underlying value 2, or an unnamed value if none
        /// has it.
        /// </summary>
        [XmlElement("quantMode")]
        public int QuantMode
        {
            get
            {
                return (int)quantMode;
            }
            set
            {
                quantMode = (MsLib.Data.Protein.QuantMode)value;
            }
        }

        /// <summary>
        /// True only when fixedSearchFolder is neither null nor empty, and in that case
        /// GetSearchFolder returns it unchanged.
        /// </summary>
        public bool UseFixedSearchFolder
        {
            get
            {
                return fixedSearchFolder != null && !string.IsNullOrEmpty(fixedSearchFolder);
            }
        }

        /// <summary>
        /// For example, if fastaFilesFirstSearch is an empty array, the first search uses the same
        /// files as fastaFiles.
        /// </summary>
        public string[] FastaFilesFirstSearch
        {
            get
            {
                if (fastaFilesFirstSearch != null && fastaFilesFirstSearch.Length > 0)
                {
                    return fastaFilesFirstSearch;
                }
                else
                {
                    return fastaFiles;
                }
            }
        }

        /// <summary>
        /// Parsed again from the string on every read, so a bad decoyMode value only fails when
        /// this property is used.
        /// </summary>
        [XmlIgnore]
        public DecoyMode DecoyMode
        {
            get
            {
                return StringToDecoyMode(decoyMode);
            }
        }

        /// <summary>
        /// s.ToLower() throws if decoyMode is null.
        /// </summary>
        DecoyMode StringToDecoyMode(string s)
        {
            switch (s.ToLower())
            {
                case "revert":
                    return DecoyMode.Revert;
                case "randomize":
                    return DecoyMode.Randomize;
                case "reward":
                    return DecoyMode.Reward;
            }
            // Reached for any unrecognized string, for example "shuffle".
            throw new System.Exception("Never get here.");
        }

        /// <summary>
        /// The reverse of StringToDecoyMode, mapping each of the three modes back to its lowercase
        /// name.
        /// </summary>
        string DecoyModeToString(DecoyMode mode)
        {
            switch (mode)
            {
                case DecoyMode.Revert:
                    return "revert";
                case DecoyMode.Randomize:
                    return "randomize";
                case DecoyMode.Reward:
                    return "reward";
            }
            throw new System.Exception("Never get here.");
        }

        /// <summary>
        /// Returns true as soon as any group has the run type AllIonFragmentation.
        /// </summary>
        [XmlIgnore]
        public bool HasAif
        {
            get
            {
                foreach (var group in groups)
                {
                    if (group.lcmsRunType == LcmsRunType.AllIonFragmentation)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        [XmlIgnore]
        public bool HasLfq
        {
            get
            {
                foreach (var group in groups)
                {
                    if (group.lfqMode != LfqMode.None)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// With separateLfq, each group whose lfqMode is not None counts on its own. For example,
        /// modes [None, A, B] give 2. Without separateLfq, all LFQ groups merge into one, so the
        /// result is 1 or 0.
        /// </summary>
        [XmlIgnore]
        public int LfqGroupCount
        {
            get
            {
                if(separateLfq)
                {
                    int count = 0;
                    foreach(var group in groups)
                    {
                        if (group.lfqMode != LfqMode.None)
                        {
                            count++;
                        }
                    }
                    return count;
                }
                else
                {
                    return HasLfq ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// lfqInd counts only the groups with LFQ turned on. For example, with modes [None, A, B],
        /// lfqInd 1 selects group index 2. An lfqInd outside 0 to LfqGroupCount-1 reaches the
        /// throw. In merged mode every file index from 0 to FilePaths.Length-1 is returned when any
        /// group uses LFQ.
        /// </summary>
        public int[] GetLfqFileInds(int lfqInd)
        {
            if (separateLfq)
            {
                int count = 0;
                for (int i = 0; i < groups.Length; i++)
                {
                    GroupParams group = groups[i];
                    if (group.lfqMode != LfqMode.None)
                    {
                        if (count == lfqInd)
                        {
                            return GetFileIndsForParamGroup(i);
                        }
                        count++;
                    }
                }
                throw new System.Exception("Never get here.");
            }
            else
            {
                return HasLfq ? ArrayUtils.ConsecutiveInts(FilePaths.Length) : new int[0];
            }
        }

        /// <summary>
        /// Scans every file and keeps the ones whose ParamGroupIndices entry equals groupIndex, so
        /// the indices come out in ascending order, and the result is empty if no file belongs to
        /// the group.
        /// </summary>
        int[] GetFileIndsForParamGroup(int groupIndex)
        {
            List<int> fileInds = new List<int>();
            for (int i = 0; i < FilePaths.Length; i++ )
            {
                if(ParamGroupIndices[i] == groupIndex)
                {
                    fileInds.Add(i);
                }
            }
            return fileInds.ToArray();
        }

        /// <summary>
        /// The cast assumes the file's root element is DorleRaParams, and msmsParams gets filled
        /// through the MsmsParamsArray setter during this call.
        /// </summary>
        public static DorleRaParams Read(string filename)
        {
            return (DorleRaParams)XmlSerialization.DeserializeObject(filename, typeof(DorleRaParams));
        }

        /// <summary>
        /// A fixed folder takes priority. Otherwise, with no files this returns null, and with
        /// files it returns the "search" subfolder of CombinedFolder.
        /// </summary>
        public string GetSearchFolder()
        {
            if (UseFixedSearchFolder)
            {
                return fixedSearchFolder;
            }
            else if (FilePaths.Length == 0)
            {
                return null;
            }
            else
            {
                return Path.Combine(CombinedFolder, "search");
            }
        }

        public DecoyStrategy GetDecoyStrategy()
        {
            return ProteinSet.GetDecoyStrategy(DecoyMode, specialAas);
        }

        /// <summary>
        /// Uses fastaFiles and not FastaFilesFirstSearch. The controller gets a null folder when
        /// there are no files and no fixed folder is set.
        /// </summary>
        public ProteinSet GetProteinSet()
        {
            PeptideListController controller = new PeptideListController(GetSearchFolder());
            return controller.GetProteinSet(fastaFiles, GetDecoyStrategy(), includeContamiants, equalIl);
        }

        public FragmentSpectrumSettings GetFragmentSpectrumSettings(string name1)
        {
            // A null name returns null, while a name not in the dictionary makes the indexer throw
            // KeyNotFoundException.
            return name1 == null ? null : msmsParams[name1];
        }

        public FragmentSpectrumSettings GetFragmentSpectrumSettings(MsmsMassAnalyzerEnum e)
        {
            // The key is the enum member's name in upper case, so for this overload the keys in
            // msmsParams must match that form.
            string s = e.ToString().ToUpper();
            return GetFragmentSpectrumSettings(s);
        }

        /// <summary>
        /// Returns true when the restriction is off. Otherwise it returns true only for a
        /// modification that is not listed in restrictMods.
        /// </summary>
        public bool IsLfqOccModification(string mod)
        {
            if (!restrictProteinQuantification)
            {
                return true;
            }
            return ArrayUtils.IndexOf(restrictMods, mod) < 0;
        }

        /// <summary>
        /// Removes every restrictMods entry from the merged variable modifications, whatever the
        /// value of restrictProteinQuantification.
        /// </summary>
        public string[] GetAllInVivoVarMods()
        {
            string[] mods = GetAllVarMods();
            List<string> varMods = new List<string>();
            foreach (string mod in mods)
            {
                if (!restrictMods.Contains(mod))
                {
                    varMods.Add(mod);
                }
            }
            return varMods.ToArray();
        }

        /// <summary>
        /// The HashSet removes duplicates across groups, so a modification used in several groups
        /// appears once. The order of the returned array is the set's enumeration order, not the
        /// order of the groups.
        /// </summary>
        public string[] GetAllVarMods()
        {
            HashSet<string> allSets = new HashSet<string>();
            foreach (GroupParams groupPar in groups)
            {
                foreach (string mod in groupPar.variableModifications)
                {
                    allSets.Add(mod);
                }
            }
            return allSets.ToArray();
        }

        /// <summary>
        /// ParamGroupIndices gives each file's group position, so fileIndex must be a valid file
        /// index and the stored value must be a valid index into groups.
        /// </summary>
        public GroupParams GetGroupParamsForFile(int fileIndex)
        {
            return groups[ParamGroupIndices[fileIndex]];
        }
    }
} 
