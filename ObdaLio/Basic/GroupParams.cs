/*
 * Per-group processing settings that round-trip through XmlSerializer, together with the logic
 * that turns them into search engine and isobaric reporter parameters. Enum-typed settings are
 * marked XmlIgnore and stored through int properties, and label states are kept as ';'-joined
 * strings that Labels splits on demand. GetSearchEngineParams and GetAifSearchEngineParams combine
 * these fields with a DorleRaParams object, using lighter values for a first search when asked.
 * GetIsobaricLabels validates the isobaric label names, lays them out in a diagnostic-mass by
 * specificity grid, and passes that grid to CalcModificationBlocks and GetCorrection.
 * ReporterMultiplicity and GetLightestReporterMods rerun this whole check on every call.
 */
using ObdaLio.Common;
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using ObdaLio.Data;
using ObdaLio.Lfq;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using MsLib.Util;
using MsLib.Data;
using MsLib.Decoy;

namespace ObdaLio.Basic
{
    /// <summary>
    /// XmlSerializer writes public fields and read/write properties, so each enum field below is
    /// XmlIgnore'd and written through an int wrapper property instead; the XML holds the enum's
    /// numeric value.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "GroupParams", IsNullable = false)]
    public class GroupParams : BasicGroupParams
    {
        // Essential ones
        [XmlArray("labelMods")]
        public string[] labelMods;
        [XmlElement("useNormRatiosForHybridLfq")]
        public bool useNormRatiosForHybridLfq;
        [XmlElement("maxLabeledAa")]
        public int maxLabeledAa;
        [XmlElement("maxNmods")]
        public int maxNmods;
        [XmlElement("maxMissedCleavages")]
        public int maxMissedCleavages;
        [XmlElement("multiplicity")]
        public byte multiplicity;
        [XmlArray("enzymes")]
        public string[] enzymes;
        [XmlArray("enzymesFirstSearch")]
        public string[] enzymesFirstSearch;
        [XmlElement("useEnzymeFirstSearch")]
        public bool useEnzymeFirstSearch;
        [XmlElement("useVariableModificationsFirstSearch")]
        public bool useVariableModificationsFirstSearch;
        [XmlArray("variableModifications")]
        public string[] variableModifications;
        [XmlArray("isobaricLabels")]
        public string[] isobaricLabels;
        [XmlArray("variableModificationsFirstSearch")]
        public string[] variableModificationsFirstSearch;
        [XmlElement("hasAdditionalVariableModifications")]
        public bool hasAdditionalVariableModifications;
        [XmlArray("additionalVariableModifications")]
        public string[][] additionalVariableModifications;
        [XmlArray("additionalVariableModificationProteins")]
        public string[][] additionalVariableModificationProteins;

        /// <summary>
        /// The XML element name differs from the field name, so renaming either side breaks reading
        /// existing files.
        /// </summary>
        [XmlElement("matchLibraryFile")]
        public bool matchLibraryFromFile;
        [XmlElement("libraryFile")]
        public string libraryFile;

        [XmlElement("matchLibraryMassTolPpm")]
        public double matchLibraryMassTolPpm;
        [XmlElement("matchLibraryTimeTolMin")]
        public double matchLibraryTimeTolMin;

        [XmlElement("matchLabelTimeTolMin")]
        public double matchLabelTimeTolMin;

        // Depending on LCMS run type
        [XmlIgnore]
        public LcmsRunType lcmsRunType = LcmsRunType.Standard;
        /// <summary>
        /// Each labelMods entry holds one label state's modification names joined by ';'. The
        /// getter splits them and maps an empty string to an empty array rather than one empty
        /// name: "A;B" gives {"A","B"} and "" gives {}. The arrays are rebuilt on every read, so
        /// writing into them leaves labelMods unchanged; assign the whole property instead, which
        /// rebuilds labelMods through StringUtils.Concat with ';'.
        /// </summary>
        [XmlIgnore]
        public string[][] Labels
        {
            get
            {
                string[][] ary = new string[labelMods.Length][];
                for (int i = 0; i != ary.Length; i++)
                    ary[i] = labelMods[i].Length > 0 ? labelMods[i].Split(';') : new string[0];
                return ary;
            }
            set
            {
                labelMods = new string[value.Length];
                for (int i = 0; i != labelMods.Length; i++)
                    labelMods[i] = StringUtils.Concat(";", value[i]);
            }
        }

        /// <summary>
        /// Setting this casts the integer straight to LcmsRunType, so an undefined number is stored
        /// as is rather than rejected.
        /// </summary>
        [XmlElement("lcmsRunType")]
        public int LcMsRunType
        {
            get { return (int)lcmsRunType; }
            set { lcmsRunType = (LcmsRunType)value; }
        }

        // Depending on LFQ mode
        [XmlElement("lfqMode")]
        public int LfqMode
        {
            get { return (int)lfqMode; }
            set { lfqMode = (LfqMode)value; }
        }
        /// <summary>
        /// Defaults to no LFQ; the XML reads and writes it only through the LfqMode int property.
        /// </summary>
        [XmlIgnore]
        public LfqMode lfqMode = ObdaLio.Lfq.LfqMode.None;
        // LFQ
        [XmlElement("lfqMinEdgesPerNode")]
        public int lfqMinEdgesPerNode = 3;
        [XmlElement("lfqAvEdgesPerNode")]
        public int lfqAvEdgesPerNode = 6;
        [XmlElement("fastLfq")]
        public bool fastLfq = true;
        [XmlElement("lfqMinRatioCount")]
        public int lfqMinRatioCount = 2;

        // Search
        [XmlElement("doMassFiltering")]
        public bool doMassFiltering = true;

        /// <summary>
        /// Precursor tolerances, in ppm when searchTolInPpm is true. GetSearchEngineParams picks
        /// firstSearchTol or mainSearchTol by its firstSearch flag, while GetAifSearchEngineParams
        /// uses mainSearchTol for both searches.
        /// </summary>
        [XmlElement("firstSearchTol")]
        public double firstSearchTol = 20.0;
        [XmlElement("mainSearchTol")]
        public double mainSearchTol = 4.5;
        [XmlElement("searchTolInPpm")]
        public bool searchTolInPpm = true;

        [XmlElement("isotopeMatchTol")]
        public double isotopeMatchTol = 2.0;
        [XmlElement("isotopeMatchTolInPpm")]
        public bool isotopeMatchTolInPpm = true;

        [XmlElement("isotopeTimeCorrelation")]
        public double isotopeTimeCorrelation = 0.6;

        [XmlElement("theorIsotopeCorrelation")]
        public double theorIsotopeCorrelation = 0.6;

        [XmlElement("recalibrationInPpm")]
        public bool recalibrationInPpm = true;
        [XmlElement("intensityDependentCalibration")]
        public bool intensityDependentCalibration = true;

        [XmlElement("minScoreForCalibration")]
        public double minScoreForCalibration = 70;
        /// <summary>
        /// EnzymeMode and EnzymeModeFirstSearch are the int views of the two XmlIgnore'd enzyme
        /// mode fields below; both default to Specific.
        /// </summary>
        [XmlElement("enzymeMode")]
        public int EnzymeMode
        {
            get { return (int)enzymeMode; }
            set { enzymeMode = (EnzymeMode)value; }
        }
        [XmlElement("enzymeModeFirstSearch")]
        public int EnzymeModeFirstSearch
        {
            get { return (int)enzymeModeFirstSearch; }
            set { enzymeModeFirstSearch = (EnzymeMode)value; }
        }

        [XmlIgnore]
        public EnzymeMode enzymeMode = BaseLib.Mol.EnzymeMode.Specific;
        [XmlIgnore]
        public EnzymeMode enzymeModeFirstSearch = BaseLib.Mol.EnzymeMode.Specific;

        /// <summary>
        /// Runs the full isobaric label validation on every read and returns the count of distinct
        /// diagnostic masses, so it throws whenever GetIsobaricLabels rejects the isobaric label
        /// set.
        /// </summary>
        public int ReporterMultiplicity
        {
            get
            {
                double[] allMasses;
                string[] allSpecs;
                Modification[][] representativeMods;
                double[,] correction;
                GetIsobaricLabels(out allMasses, out allSpecs, out representativeMods, out correction);
                return allMasses.Length;
            }
        }

        /// <summary>
        /// Resolves the names of label state ind through Tables.Modifications, keeping their order.
        /// Labels is rebuilt on each access, so every loop step splits labelMods again.
        /// </summary>
        public Modification[] GetModificationsByLabels(int ind)
        {
            var mods = new Modification[Labels[ind].Length];
            for (int i = 0; i != Labels[ind].Length; i++)
                mods[i] = Tables.Modifications[Labels[ind][i]];
            return mods;
        }
        /// <summary>
        /// Builds the main-search settings, or lighter first-search settings when firstSearch is
        /// true. For a first search it uses the first-search FASTA files, at most two mods per
        /// peptide, firstSearchTol, a score threshold of 100 instead of 250, a peptide mass capped
        /// at 4000, no decoys, and empty additional-modification arrays. It uses the first-search
        /// variable mods and enzymes only when their use flags are set.
        /// </summary>
        public AndromedaParams GetSearchEngineParams(bool firstSearch, DorleRaParams mqpar)
        {
            string[] varMods1 = variableModifications;
            if (firstSearch && useVariableModificationsFirstSearch)
                varMods1 = variableModificationsFirstSearch;
            string[] enzymeNames1 = enzymes;
            EnzymeMode mode = enzymeMode;
            if (firstSearch && useEnzymeFirstSearch)
            {
                enzymeNames1 = enzymesFirstSearch;
                mode = enzymeModeFirstSearch;
            }
            string[] fastaMain1 = mqpar.fastaFiles;
            if (firstSearch)
                fastaMain1 = mqpar.FastaFilesFirstSearch;
            // Example: maxNmods 5 becomes 2 for the first search, while maxNmods 1 stays 1.
            int maxNModPerPeptide1 = maxNmods;
            if (firstSearch)
                maxNModPerPeptide1 = Math.Min(2, maxNModPerPeptide1);
            double maxDev1 = mainSearchTol;
            if (firstSearch)
                maxDev1 = firstSearchTol;
            int scoreThr1 = 250;
            if (firstSearch)
                scoreThr1 = 100;
            // Example: a maxPeptideMass of 4600 becomes 4000 for the first search, while 3000
            // stays 3000; the main search keeps the configured value.
            double maxPepMass1 = mqpar.maxPeptideMass;
            if (firstSearch)
                maxPepMass1 = Math.Min(4000, maxPepMass1);
            string[] fixModsMq = mqpar.fixedModifications;
            // For reporter-ion runs, the representative mods of the lightest block are added to
            // the fixed modifications in both searches. This runs GetIsobaricLabels, so an illegal
            // isobaric label set throws here too.
            if (lcmsRunType == LcmsRunType.ReporterIon)
            {
                var lightestReporterMods = Modification.ToStrings(GetLightestReporterMods());
                fixModsMq = ArrayUtils.Concat(fixModsMq, lightestReporterMods);
            }
            // Decoys are turned off only for the first search; the main search takes DecoyMode
            // from mqpar.
            DecoyMode firstDecy = mqpar.DecoyMode;
            if (firstSearch)
                firstDecy = DecoyMode.None;
            return new AndromedaParams(enzymeNames1, mode, maxMissedCleavages, varMods1, fixModsMq,
                fastaMain1, firstDecy, mqpar.includeContamiants, mqpar.equalIl, mqpar.specialAas, maxDev1, searchTolInPpm,
                scoreThr1, hasAdditionalVariableModifications && (!firstSearch), firstSearch ? new string[0][] : additionalVariableModifications, firstSearch ? new string[0][] : additionalVariableModificationProteins,
                mqpar.topxWindow, maxPepMass1, maxNModPerPeptide1, false, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, maxCharge);
        }

        /// <summary>
        /// Uses the other AndromedaParams constructor, which also receives true and Labels and
        /// passes true where GetSearchEngineParams passes false. In contrast to
        /// GetSearchEngineParams, both searches use the main FASTA files, mainSearchTol and a score
        /// threshold of 250, and no reporter mods are added. First-search variable mods, enzymes,
        /// the two-mod cap, the 4000 mass cap, the missing decoys and the empty additional
        /// modifications still follow firstSearch1.
        /// </summary>
        public AndromedaParams GetAifSearchEngineParams(bool firstSearch1, DorleRaParams mqpar)
        {
            string[] varMods1 = variableModifications;
            if (firstSearch1 && useVariableModificationsFirstSearch)
                varMods1 = variableModificationsFirstSearch;
            string[] enzymeNames1 = enzymes;
            EnzymeMode mode = enzymeMode;
            if (firstSearch1 && useEnzymeFirstSearch)
            {
                enzymeNames1 = enzymesFirstSearch;
                mode = enzymeModeFirstSearch;
            }
            int maxNModPerPeptide1 = maxNmods;
            if (firstSearch1)
                maxNModPerPeptide1 = Math.Min(2, maxNModPerPeptide1);
            double maxPepMass1 = mqpar.maxPeptideMass;
            if (firstSearch1)
                maxPepMass1 = Math.Min(4000, maxPepMass1);

            return new AndromedaParams(enzymeNames1, mode, maxMissedCleavages, varMods1, mqpar.fixedModifications,
                true, Labels, mqpar.fastaFiles, firstSearch1 ? DecoyMode.None : mqpar.DecoyMode, mqpar.includeContamiants, mqpar.equalIl, mqpar.specialAas, mainSearchTol, searchTolInPpm,
                250, hasAdditionalVariableModifications && (!firstSearch1), firstSearch1 ? new string[0][] : additionalVariableModifications,
                firstSearch1 ? new string[0][] : additionalVariableModificationProteins, mqpar.topxWindow, maxPepMass1, maxNModPerPeptide1, true, mqpar.minPeptideLengthForUnspecificSearch,
                mqpar.maxPeptideLengthForUnspecificSearch, maxCharge);
        }

        /// <summary>
        /// Collects the Index of each modification used in the first multiplicity label states; a
        /// modification shared by several states appears once. labelMods must hold at least
        /// multiplicity entries, or Labels[ind] throws an index exception.
        /// </summary>
        public HashSet<ushort> GetLabelModificationInds()
        {
            var labelModInds = new HashSet<ushort>();
            for (int ind = 0; ind != multiplicity; ind++)
            {
                var labMods = GetModificationsByLabels(ind);
                foreach (var mod in labMods)
                    labelModInds.Add(mod.Index);
            }
            return labelModInds;
        }

        /// <summary>
        /// Keeps variable modifications whose table entry has at least one amino acid and is
        /// internal. GetInternalModificationStrings applies the same filter in the same order but
        /// returns the names, so the two results match index by index.
        /// </summary>
        public Modification[] GetInternalModifications()
        {
            var res = new List<Modification>();
            foreach (var varMod in variableModifications)
            {
                var varModFull = Tables.Modifications[varMod];
                if (varModFull.AaCount > 0 && varModFull.IsInternal)
                    res.Add(varModFull);
            }
            return res.ToArray();
        }

        public string[] GetInternalModificationStrings()
        {
            var res = new List<string>();
            foreach (var varMod in variableModifications)
            {
                var varModFull = Tables.Modifications[varMod];
                if (varModFull.AaCount > 0 && varModFull.IsInternal)
                    res.Add(varMod);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Keeps variable modifications flagged as N-terminal steps, in configuration order;
        /// GetCtermStepModifications does the same with IsCterminalStep.
        /// </summary>
        public Modification[] GetNtermStepModifications()
        {
            var res = new List<Modification>();
            foreach (var varMod in variableModifications)
            {
                var varModFull = Tables.Modifications[varMod];
                if (varModFull.IsNterminalStep)
                    res.Add(varModFull);
            }
            return res.ToArray();
        }

        public Modification[] GetCtermStepModifications()
        {
            var res = new List<Modification>();
            foreach (var varMod in variableModifications)
            {
                var varModFull = Tables.Modifications[varMod];
                if (varModFull.IsCterminalStep)
                    res.Add(varModFull);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Maps each labeled amino acid to its one-letter code; the order follows GetLabeledAAs,
        /// not the label list.
        /// </summary>
        public char[] GetCharLabeledAAs()
        {
            var aas = GetLabeledAAs();
            var res = new char[aas.Length];
            for (int i = 0; i != aas.Length; i++)
                res[i] = aas[i].Letter;
            return res;
        }

        /// <summary>
        /// Gathers the amino acid of every label in the first multiplicity states through
        /// LabelModification.GetAminoAcidFromLabel. The set drops repeats, so an amino acid labeled
        /// in several states appears once, and the result order comes from the HashSet rather than
        /// from Labels.
        /// </summary>
        private AminoAcid[] GetLabeledAAs()
        {
            var res = new HashSet<AminoAcid>();
            for (int ind = 0; ind != multiplicity; ind++)
            {
                foreach (var mod in Labels[ind])
                {
                    var aa = LabelModification.GetAminoAcidFromLabel(mod);
                    if (!res.Contains(aa))
                        res.Add(aa);
                }
            }
            return res.ToArray();
        }
        public AminoAcid[] GetAllAas()
        {
            return MolUtil.CalcAllAas(Labels);
        }
        /// <summary>
        /// Returns the first block from CalcModificationBlocks, whose blocks are sorted by the
        /// delta mass in their first column, so this is the block with the smallest such mass. It
        /// revalidates all isobaric labels on each call.
        /// </summary>
        public Modification[] GetLightestReporterMods()
        {
            double[] allMasses;
            string[] allSpecs;
            Modification[][] representativeMods;
            double[,] correction;
            GetIsobaricLabels(out allMasses, out allSpecs, out representativeMods, out correction);
            return representativeMods[0];
        }
        /// <summary>
        /// Each label must sit at Anywhere, AnyNterm or AnyCterm, have one site with exactly one
        /// diagnostic entry, and have no neutral losses. The labels must fill a grid of distinct
        /// diagnostic masses by specificity: 6 labels over 3 masses on K and -N give 3×2 = 6, but
        /// dropping one -N label leaves 5 ≠ 6 and throws. The returned grid has masses as rows and
        /// specificities as columns; allMasses comes back with a proton mass added.
        /// </summary>
        public Modification[,] GetIsobaricLabels(out double[] allMasses, out string[] allSpecs, out Modification[][] representativeMods, out double[,] correction)
        {
            var mods = Tables.ToModifications(isobaricLabels);
            var specs = new string[mods.Length];
            var masses = new double[mods.Length];
            for (int i = 0; i != mods.Length; i++)
            {
                var mod = mods[i];
                switch (mod.Position)
                {
                    case ModificationPosition.Anywhere:
                    case ModificationPosition.AnyNterm:
                    case ModificationPosition.AnyCterm:
                        break;
                    default:
                        throw new Exception("Illegal isobaric label: " + mod.Name);
                }
                if (mod.Sites.Length != 1)
                    throw new Exception("Illegal isobaric label: " + mod.Name);
                var mos = mod.Sites[0];
                if (mos.diagnostic_collection.Length != 1)
                    throw new Exception("Illegal isobaric label: " + mod.Name);
                specs[i] = GetSpec(mod);
                if (mos.neutralloss_collection != null && mos.neutralloss_collection.Length > 0)
                    throw new Exception("Illegal isobaric label: " + mod.Name);
                masses[i] = GetMass(mod);
            }
            // Array.BinarySearch below gives correct indices only if these unique arrays are
            // sorted ascending.
            allSpecs = ArrayUtils.UniqueValues(specs);
            allMasses = ArrayUtils.UniqueValues(masses);
            if (allSpecs.Length * allMasses.Length != mods.Length)
                throw new Exception("Illegal isobaric labels.");

            var modArray = new Modification[allMasses.Length, allSpecs.Length];
            // Two labels falling into the same cell overwrite one another. With the count check
            // above, that leaves some other cell null, which the next loop rejects.
            foreach (var mod in mods)
            {
                var specie = GetSpec(mod);
                var mass = GetMass(mod);
                var massIndex = Array.BinarySearch(allMasses, mass);
                var specIndex = Array.BinarySearch(allSpecs, specie);
                modArray[massIndex, specIndex] = mod;
            }
            for (int b1 = 0; b1 < modArray.GetLength(1); b1++)
            {
                for (int b2 = 0; b2 < modArray.GetLength(0); b2++)
                {
                    if (modArray[b2, b1] == null)
                        throw new Exception("Illegal isobaric labels.");
                    // Within a specificity column, every label's delta mass must lie within 0.1 of
                    // row 0's delta mass, so rows differ in reporter mass but not in total added
                    // mass.
                    if (b2 > 0)
                        if (Math.Abs(modArray[b2, b1].DeltaMass - modArray[0, b1].DeltaMass) > 0.1)
                            throw new Exception("Illegal isobaric labels.");
                }
            }
            // The proton mass is added before truncation to whole numbers, which cuts off the
            // decimals rather than rounding: 130.7 becomes 130, not 131. The resulting nominal
            // masses keep the ascending order that GetCorrection's BinarySearch calls rely on.
            for (int i = 0; i != allMasses.Length; i++)
                allMasses[i] += Molecule.massProton;
            var masses1 = new int[allMasses.Length];
            for (int i = 0; i != masses1.Length; i++)
                masses1[i] = (int)allMasses[i];
            representativeMods = CalcModificationBlocks(modArray);
            correction = GetCorrection(modArray, masses1);
            return modArray;
        }

        /// <summary>
        /// Builds an n×n matrix in which column i holds channel i's percentage corrections, divided
        /// by 100, placed in the rows of channels whose nominal mass is 2 or 1 below or 1 or 2
        /// above channel i's. The diagonal gets 1 minus all four, even those with no matching
        /// channel. Only the first specificity column's labels supply the percentages. Example: M-1
        /// of 2 and P1 of 3 at 127, with channels at 126 and 128, give 0.02 and 0.03 off the
        /// diagonal and 0.95 on it.
        /// </summary>
        private double[,] GetCorrection(Modification[,] mods, int[] nominalMasses)
        {
            int n = mods.GetLength(0);
            var cor = new double[n, n];
            for (int i = 0; i != n; i++)
            {
                var mod = mods[i, 0];
                double cm2 = mod.ReporterCorrectionM2 / 100;
                double cm1 = mod.ReporterCorrectionM1 / 100;
                double cp1 = mod.ReporterCorrectionP1 / 100;
                double cp2 = mod.ReporterCorrectionP2 / 100;
                double c0 = 1 - cm2 - cm1 - cp1 - cp2;
                var index = Array.BinarySearch(nominalMasses, nominalMasses[i] - 2);
                if (index >= 0)
                    cor[index, i] = cm2;

                index = Array.BinarySearch(nominalMasses, nominalMasses[i] - 1);
                if (index >= 0)
                    cor[index, i] = cm1;

                index = Array.BinarySearch(nominalMasses, nominalMasses[i] + 1);
                if (index >= 0)
                    cor[index, i] = cp1;

                index = Array.BinarySearch(nominalMasses, nominalMasses[i] + 2);
                if (index >= 0)
                    cor[index, i] = cp2;
                cor[i, i] = c0;
            }
            return cor;
        }
        /// <summary>
        /// Ranks each row's delta mass among the unique delta masses of each column and combines
        /// the ranks into one key per row, rank times 10^column, summed. Rows sharing a key form a
        /// block, and only the first row of each block is kept. Blocks are sorted by their
        /// first-column delta mass, and each returned entry holds that row's mods across all
        /// columns. Example with one column and delta masses 10, 10, 20: ranks 0, 0, 1 keep rows 0
        /// and 2.
        /// </summary>
        private Modification[][] CalcModificationBlocks(Modification[,] mods)
        {
            var modInds = new int[mods.GetLength(0), mods.GetLength(1)];
            for (int i = 0; i != mods.GetLength(1); i++)
            {
                var deltaMasses = new double[mods.GetLength(0)];
                for (int j = 0; j != mods.GetLength(0); j++)
                    deltaMasses[j] = mods[j, i].DeltaMass;
                var uniqueMasses = ArrayUtils.UniqueValues(deltaMasses);
                for (int j = 0; j != mods.GetLength(0); j++)
                    modInds[j, i] = Array.BinarySearch(uniqueMasses, deltaMasses[j]);
            }
            var listInds = new int[mods.GetLength(0)];
            for (int i = 0; i != mods.GetLength(0); i++)
            {
                for (int j = 0; j != mods.GetLength(1); j++)
                    listInds[i] += (int)Math.Pow(10, j) * modInds[i, j];
            }
            var uniqueInds = ArrayUtils.UniqueValues(listInds);
            var modBlockPos1 = new int[mods.GetLength(0)];
            for (int i = 0; i != modBlockPos1.Length; i++)
                modBlockPos1[i] = Array.BinarySearch(uniqueInds, listInds[i]);
            var poss = new HashSet<int>();
            var modBlockPos = new List<int>();
            for (int i = 0; i != modBlockPos1.Length; i++)
            {
                if (!poss.Contains(modBlockPos1[i]))
                {
                    poss.Add(modBlockPos1[i]);
                    modBlockPos.Add(i);
                }
            }
            var firsts = new double[modBlockPos.Count];
            for (int i = 0; i != firsts.Length; i++)
                firsts[i] = mods[modBlockPos[i], 0].DeltaMass;
            var order = ArrayUtils.Order(firsts);
            modBlockPos = ArrayUtils.SubList(modBlockPos, order);
            var res = new Modification[modBlockPos.Count][];
            for (int i = 0; i != modBlockPos.Count; i++)
            {
                res[i] = new Modification[mods.GetLength(1)];
                for (int j = 0; j != mods.GetLength(1); j++)
                    res[i][j] = mods[modBlockPos[i], j];
            }
            return res;
        }

        /// <summary>
        /// Reads the first site's first diagnostic mass; GetIsobaricLabels only calls this after
        /// checking that there is exactly one site and one diagnostic.
        /// </summary>
        private static double GetMass(Modification label)
        {
            var ms = label.Sites[0];
            return ms.diagnostic_collection[0].Mass;
        }

        /// <summary>
        /// Terminal labels map to "-N" or "-C"; any other position maps to its site's amino acid as
        /// a one-character string, so these strings identify the specificity columns.
        /// </summary>
        private static string GetSpec(Modification label)
        {
            switch (label.Position)
            {
                case ModificationPosition.AnyNterm:
                    return "-N";
                case ModificationPosition.AnyCterm:
                    return "-C";
                default:
                    var ms = label.Sites[0];
                    return "" + ms.Aa;
            }
        }

        /// <summary>
        /// Gathers the amino acids of every label in every Labels entry, not only the first
        /// multiplicity states. Returns true at the first variable modification that targets one of
        /// them, and false when there is no overlap or variableModifications is empty.
        /// </summary>
        public bool LabelsAndVarModsOverlap()
        {
            var labelAaSet = new HashSet<char>();
            foreach (var labm1 in Labels.SelectMany(s => s.Select(s1 => Tables.Modifications[s1])))
                for (int i = 0; i != labm1.AaCount; i++)
                    labelAaSet.Add(labm1.GetAaAt(i));
            foreach (var varmod in variableModifications.Select(vm => Tables.Modifications[vm]))
                for (int i = 0; i != varmod.AaCount; i++)
                    if (labelAaSet.Contains(varmod.GetAaAt(i)))
                        return true;
            return false;
        }
    }
}
