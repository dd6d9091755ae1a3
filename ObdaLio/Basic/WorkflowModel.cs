/*
 * Implements IWorkflowModel for peptide data. It builds the global and per-group parameter forms,
 * copies values between those forms and one shared DorleRaParams object (mqpar), and turns that
 * object into the ordered list of WorkDispatcher jobs to run. The forms are Parameters trees whose
 * entries are looked up again by their display names. So the form-to-model methods
 * (UpdateParameters, GetGroupParams) and the model-to-form methods (SetParametersInGui,
 * SetGroupParamsInGui) depend on those exact strings and on the index order of every choice list.
 * Many setters write a sub-parameter only when the parent toggle or choice already holds the right
 * value, so parents are assigned first and controls are refreshed at the end. The remaining
 * members expose build-dependent feature flags, raw-file checks, viewer panels and tool windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using BaseLib.Wpf;
using MsLib.Analyzer;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Sequence;
using MsLib.Util;
using ObdaLio.Common;
using ObdaLio.Data;
using ObdaLio.Forms;
using ObdaLio.Lfq;
using ObdaLio.Matching;
using ObdaLio.Viewer;
using ObdaLio.Viewer.Forms;
using ObdaLio.Viewer.Msms;
using ObdaLio.Work;
using Utils;

namespace ObdaLio.Basic
{
    /// <summary>
    /// Holds a single DorleRaParams instance (mqpar) that every parameter method reads or writes
    /// and from which GetAllJobs derives the job list. Static helpers look up Parameters entries by
    /// name, convert choice indices to enums and back, and select list items by name.
    /// </summary>
    public class WorkflowModel : IWorkflowModel
    {
        /// <summary>
        /// Used as the Visible flag of the "Match from file" group in GetGroupParameters. Because
        /// it is the constant false, that group is built but not shown. Its values still flow
        /// through GetGroupParams and SetGroupParamsInGui.
        /// </summary>
        const bool hasLibrary = false;

        //
        // Labels Help Text
        //
        const string
            labelsHelpText = "Specify here the MS1 labels used for each channel.";

        /// <summary>
        /// Shared model state. It starts as an empty instance, is replaced wholesale by
        /// ReadParameterFile, and is filled field by field by UpdateParameters and SetGroupParams.
        /// BasicParams hands out this same reference, so a holder of an older reference keeps the
        /// old object after ReadParameterFile replaces it.
        /// </summary>
        DorleRaParams mqpar = new DorleRaParams();

        #region Job stuff

        /// <summary>
        /// Returns the jobs in the order they must run. Later entries consume what earlier ones
        /// produce, such as the first search feeding mass recalibration and the main search feeding
        /// the FDR filters. Optional stages are included only when the matching mqpar flag is set.
        /// Every job shares one ExecutionParams, so they all use the same thread count, folders,
        /// parameter file and raw-file list.
        /// </summary>
        public List<WorkDispatcher> GetAllJobs(int nThreads, string mqparFile)
        {
            // get experiments
            if (mqpar.FilePaths == null)
            {
                // Loads the parameter file only when the in-memory model has no raw-file list. A
                // model that is already filled (for example by ReadParameterFile or
                // UpdateParameters with files set) is used as is, and mqparFile is then only
                // passed on to the jobs.
                mqpar = DorleRaParams.Read(mqparFile);
            }
            // Read once and handed to the search jobs for both passes and for the second-peptide
            // search, so all searches use one index folder.
            string folder = mqpar.GetSearchFolder();

            // get queues
            ExecutionParams executionParams = new ExecutionParams {
                Nthreads = nThreads, InfoFolder = mqpar.ProcessFolder, CombinedFolder = mqpar.CombinedFolder, ParameterFile = mqparFile, Filenames = mqpar.FilePaths };
            // The list order is the execution order. Inserting a job means placing it after every
            // job whose output it reads.
            List<WorkDispatcher> jobs = new List<WorkDispatcher>();

            // prepare
            jobs.Add(new InitializeWorkflow(executionParams));
            // After initialization, RawFileTester, FeatureDetection and CalcPeakProperties run per
            // raw file before anything is combined.
            jobs.Add(new RawFileTester(executionParams));
            jobs.Add(new FeatureDetection(executionParams));
            jobs.Add(new CalcPeakProperties(executionParams));
            // The firstSearch flag selects the first-pass variant of combining and searching. The
            // same two classes run again later with firstSearch: false for the main search.
            jobs.Add(new CombineFiles(executionParams, firstSearch: true));
            jobs.Add(new SearchPreparation(executionParams));
            // The first search result is read back by the recalibration readers that follow;
            // MassRecalibration depends on both of them.
            jobs.Add(new CombinedSearcher(executionParams, folder, firstSearch: true));
            // mass recalibration
            jobs.Add(new ResultReaderForRecalibration(executionParams));
            // The AIF reader is always queued here, unlike the later AIF result readers, which are
            // gated by mqpar.HasAif.
            jobs.Add(new ResultReaderForRecalibrationAif(executionParams));
            jobs.Add(new MassRecalibration(executionParams));
            // Quantification-only files get their own recalibration step, added only when
            // DorleRaTasks reports such files in the model.
            if (DorleRaTasks.CheckHasQuantificationOnlyFiles(mqpar))
            {
                // Placed after MassRecalibration so it runs once the regular recalibration has
                // finished.
                jobs.Add(new QuantOnlyRecalibration(executionParams));
            }

            //main search
            jobs.Add(new MsmsPreparationForMainSearch(executionParams));
            // MS/MS connection is optional and sits between main-search preparation and the second
            // CombineFiles.
            if (mqpar.msmsConnection)
            {
                // Runs only when the "Connect MS/MS" box was saved as true.
                jobs.Add(new MsmsConnector(executionParams));
            }
            // Second CombineFiles/CombinedSearcher pair: same classes as the first search, now
            // with firstSearch: false.
            jobs.Add(new CombineFiles(executionParams, firstSearch: false));
            // Uses the same search folder as the first search.
            jobs.Add(new CombinedSearcher(executionParams, folder, firstSearch: false));
            //post search
            jobs.Add(new ConfigureCombinedFolder(executionParams));
            // Post-search steps configure the combined folder and compute masses before error
            // correction and result reading.
            jobs.Add(new MassCalculator(executionParams));
            // error correction
            jobs.Add(new ErrorCorrection(executionParams));
            //write results main search
            jobs.Add(new ResultsReader(executionParams));
            // Each results reader is paired with a Finish job queued right after it. The AIF pair
            // below follows the same pattern.
            jobs.Add(new ResultsReaderFinish(executionParams));
            // AIF-specific readers and the AIF identification filter are queued only when the
            // model reports AIF data.
            if (mqpar.HasAif)
            {
                // AIF reading follows the regular reader pair, so the regular results already
                // exist when it runs.
                jobs.Add(new ResultsReaderAif(executionParams));
                // Closes the AIF reading step started by the previous job.
                jobs.Add(new ResultsReaderAifFinish(executionParams));
            }

            // fdr filter
            jobs.Add(new IdentificationFilter(executionParams));
            // Keeps AIF identification filtering ahead of FdrFilter, mirroring the regular
            // IdentificationFilter.
            if (mqpar.HasAif)
            {
                // Added only with AIF data, after the regular IdentificationFilter.
                jobs.Add(new IdentificationFilterAif(executionParams));
            }
            // The FDR filter runs after every identification filter, so each filtered set is
            // available to it.
            jobs.Add(new FdrFilter(executionParams));

            //second peptides
            if (mqpar.secondPeptide)
            {
                // The second-peptide branch repeats the generate, combine, search, read, filter
                // sequence of the main search. It is placed after FdrFilter, so it starts from the
                // filtered main-search results.
                jobs.Add(new SecPepMsmsGenerator(executionParams));
                // Combines the MS/MS spectra generated for the second-peptide search before it is
                // searched.
                jobs.Add(new SecpepCombineFiles(executionParams));
                // Reuses the search folder of the main search.
                jobs.Add(new SecpepSearcher(executionParams, folder));
                //write results second peptides
                jobs.Add(new ResultsReaderSp(executionParams));
                // Finish step for the second-peptide results reader, mirroring
                // ResultsReaderFinish.
                jobs.Add(new ResultsReaderSpFinish(executionParams));
                // Identification and FDR filtering for second peptides run in the same order as in
                // the main pass.
                jobs.Add(new IdentificationFilterSp(executionParams));
                // Last job of the second-peptide branch.
                jobs.Add(new FdrFilterSp(executionParams));
            }

            // re-quantify
            // re-quantification would change evidence so nothing must depend on evidence table before
            if (mqpar.reQuantify)
            {
                // Queued after all identification and FDR steps, as the existing note requires.
                // Any new job that reads the evidence table has to go after this point.
                jobs.Add(new ReQuantifier(executionParams));
            }

            // reporter ion
            jobs.Add(new ReporterIon(executionParams));

            //denovo sequencing
            if (mqpar.deNovoSequencing)
            {
                // De novo sequencing runs after reporter ions and before match between runs when
                // enabled.
                jobs.Add(new DenovoSequencer(executionParams));
            }

            //matching between runs
            if (mqpar.matchBetweenRuns)
            {
                // Retention-time alignment must come before matching, which transfers
                // identifications between runs using the aligned times.
                jobs.Add(new RtAlign(executionParams));
                // Performs the transfer of identifications between runs after alignment.
                jobs.Add(new MatchBetweenRunsWorker(executionParams));
                if (mqpar.matchBetweenRunsFdr)
                {
                    // The matching FDR step exists only inside the match-between-runs branch, so
                    // the FDR flag has no effect when matching is off.
                    jobs.Add(new MatchingBetweenRunsFdr(executionParams));
                }
            }
            //library
            jobs.Add(new LibraryFileMatch(executionParams));

            //protein assembly
            jobs.Add(new PrepareProteinAssembly(executionParams));
            // Protein assembly is bracketed by PrepareProteinAssembly and FinishProteinAssembly.
            // Unique-peptide assembly sits between them.
            jobs.Add(new ProteinAssembler(executionParams));

            // unique peptide assembly
            jobs.Add(new UPeptideAssembler(executionParams));

            // Finishing protein assembly precedes UpdateIdentifications, which runs
            // unconditionally.
            jobs.Add(new FinishProteinAssembly(executionParams));
            // Runs after protein assembly so identifications are updated with its output before
            // the optional feature jobs.
            jobs.Add(new UpdateIdentifications(executionParams));

            //multimodifications
            if (mqpar.multiModificationSearch)
            {
                // Only a preparation job is queued for multi-modification search in this list.
                jobs.Add(new PrepareMultiModificationSearch(executionParams));
            }

            // evidence keeper
            if (mqpar.compositionPrediction)
            {
                // Composition prediction runs after identifications are updated.
                jobs.Add(new CompositionPredictor(executionParams));
            }

            //dependent identifications
            if (mqpar.dependentPeptides)
            {
                // The six dependent-peptide jobs form a fixed chain. Insert new dependent steps at
                // the matching point in the chain, not at its end.
                jobs.Add(new DependentPeptide(executionParams));
                // Second step of the dependent-peptide chain, after DependentPeptide.
                jobs.Add(new DependentExtendedPeptide(executionParams));
                // The histogram step precedes the PEP and FDR steps that follow.
                jobs.Add(new DependentPeptideHistogram(executionParams));
                // Fourth step; runs before the FDR is applied.
                jobs.Add(new DependentPeptidePep(executionParams));
                // Applies the dependent-peptide FDR before DependentCalculator.
                jobs.Add(new DependentPeptideApplyFdr(executionParams));
                // Last fixed step of the chain; re-quantification may follow.
                jobs.Add(new DependentCalculator(executionParams));
                // Dependent re-quantification needs both dependent peptides and the global
                // re-quantify flag.
                if (mqpar.reQuantify)
                {
                    // Queued last in the dependent branch, after DependentCalculator.
                    jobs.Add(new DependentRequantification(executionParams));
                }
            }

            //mass differences
            if (mqpar.massDifferenceSearch)
            {
                // Mass-difference search runs after the dependent branch and before LFQ.
                jobs.Add(new MassDifferenceFinder(executionParams));
            }

            // LFQ jobs are queued per LFQ group.
            if (mqpar.HasLfq)
            {
                // Each group gets its own Norm, Quant and Collect triple, and groups are handled
                // in index order. For example, LfqGroupCount = 2 adds LfqNorm(0), LfqQuant(0),
                // LfqCollect(0), LfqNorm(1), LfqQuant(1), LfqCollect(1). A count of 0 adds
                // nothing.
                for (int ge = 0; ge < mqpar.LfqGroupCount; ge++)
                {
                    // The group index ge is passed to each of the three jobs so they work on the
                    // same group.
                    jobs.Add(new LfqNorm(executionParams, ge));
                    // Quantification for group ge follows its normalization.
                    jobs.Add(new LfqQuant(executionParams, ge));
                    // Collect closes the triple for group ge before the next group's jobs begin.
                    jobs.Add(new LfqCollect(executionParams, ge));
                }
            }

            //ibaq
            if (mqpar.ibaq)
            {
                // iBAQ runs after all LFQ groups are collected.
                jobs.Add(new IbaqWorker(executionParams));
            }
            // The AVALON worker follows iBAQ when its flag is set.
            if (mqpar.avalon)
            {
                // Queued only when the "AVALON" box was saved as true.
                jobs.Add(new AvalonWorker(executionParams));
            }
            //postwork
            jobs.Add(new ComplexityCalculator(executionParams));
            // Final table work is always queued: prepare, write, finish.
            jobs.Add(new PrepareTable(executionParams));
            // The second argument grows with the raw-file count: 18 plus 5 per file. For example,
            // 3 raw files give 18 + 15 = 33. FilePaths must be non-null here, which the reload at
            // the top of the method is there to ensure.
            jobs.Add(new WriteTable(executionParams, 18 + 5 * mqpar.FilePaths.Length));
            // Last job in every list, so the returned list always ends with FinishTable.
            jobs.Add(new FinishTable(executionParams));

            // A new list is built on every call, so callers may modify it freely.
            return jobs;
        }

        #endregion

        #region Parameter stuff
        #region Global

        /// <summary>
        /// Builds a fresh Parameters tree of global (whole-run) settings, grouped into named pages.
        /// UpdateParameters and SetParametersInGui look up each entry by the exact name given here,
        /// so renaming an entry means changing every string lookup of it. Default values set here
        /// are the form's initial state.
        /// </summary>
        public Parameters GetGlobalParameters()
        {
            //
            // Aminoacids and Modifications
            //
            string[] modifications = Tables.GetNonlabelModifications();

            // Default selections are chosen by name. The fixed-modification default takes the
            // modifications for which StringUtils.ContainsAll accepts both "Carbamidomethyl" and
            // "C". The shared "selected" set (see GetSelectedIndices) becomes the default for
            // quantification modifications below.
            int[]
                oxiMetIndices = GetSelectIndices(modifications, new[] { "Carbamidomethyl", "C" }), //modification name and corresponding single amino acid letter
                selected = GetSelectedIndices(modifications);

            //
            // Parameters
            //
            Parameters
                parameters = new Parameters();

            //General
            parameters.AddParameterGroup(new Parameter[] {
                new MultiFileParam("Fasta files") {  Filter = FileUtils.fastaFilter, Help = "Protein sequences that are digested in silico and that are then used in the andromeda search." },
                new MultiChoiceParam("Fixed modifications", oxiMetIndices) {  Values = modifications, Help = "Specify here the fixed modifications. They will always be attached to any occurence of the respective amino acid." },
                new BoolParam("Re-quantify", false) {  Help = "Check the 'Re-quantify' box if a ratio should be calculated for those isotopic patterns which were not assembled into labeling pairs or triplets. The peak shapes of the identified isotope pattern will be translated to the location in the m/z retention time plane, where its missing partner(s) are expected and intensities will be integrated over these regions. This is particularly helpful for quantifying proteins with very high ratios." },
                new BoolWithSubParams("Match between runs") { 
                    Help = "Identifications are transfered to non-sequenced or non-identified MS features in other LC-MS runs.",
                    SubParamsTrue = new Parameters(new Parameter[] {
                        new DoubleParam("Match time window [min]", 0.7) {  Help = "The time window that is used in 'Match between runs' for the transfer of identifications." },
                        new DoubleParam("Alignment time window [min]", 20) {  Help = "The time window that is used in retention time alignment to search for the best alignment function." },
                        new BoolParam("Match unidentified features") {  Help = "Also unidentified peptide features will be matched between runs. Their expression profiles over multiple samples are written into the table called 'matchedFeatures.txt'." },
                        new BoolParam("Match between runs FDR") {  Visible = BuildType.versionType != VersionType.LIMITED }
                    }),
                    ParamNameWidth = 145, TotalWidth=731 }
            }, "General", false);

            //Sequences
            parameters.AddParameterGroup(new Parameter[] {    
                    new SingleChoiceParam("Decoy mode", 0) {  Values= new string[]{"Revert","Randomize", "Reward" }, Help = "The decoy sequences can be generated by reversing or randomizing the original protein sequences. Reversing is recommended."},
                    new StringParam("Special AAs", "KR") {  Help = "Amino acid that have a special role when generating the decoy protein sequences. These usually correspond to the amino acids at which the enzyme(s) cleave." },
                    new BoolParam("Include contaminants", true) {  Help = "When checked protein sequences from a contaminant list are automatically added to the list of proteins for the in-silico digestion. The sequences of contaminant proteins can be found in the file conf/contaminants.fasta in the folder containing the DorleRa executables." },
                    new BoolParam("I = L") {  Help = "In case this box is checked all leucines (L) and isoleucines (I) will be treated as indistinguishable. In fact, all Ls will be replaced  by Is upon upload in every protein sequence." },
                    new MultiFileParam("Separate fasta file for first search") {  Filter = FileUtils.fastaFilter, Help = "In cases that an exceedingly large protein sequence database is used, one can specify here a smaller protein set that is solely used in the first search whose results are only used for mass recalibration." },
                    new FolderParam("Fixed folder") {  Help = "The index files for the Andromeda search are by default generated in a folder named 'search' within the 'combined' folder. If you specify a folder here then it will be used for storing these indices. This can be used to generate index files only once and share them between multiple projects.", Visible = BuildType.versionType != VersionType.LIMITED }
                }, "Sequences", true);

            //Identification
            parameters.AddParameterGroup(new Parameter[] {
                    new DoubleParam("PSM FDR", 0.01) {  Help = "Specify here the desired false discovery rate at the peptide spectrum match level. It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR." },
                    new DoubleParam("Protein FDR", 0.01) {  Help = "Specify here the desired false discovery rate at the protein level. It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR." },
                    new DoubleParam("Site decoy fraction", 0.01) {  Help = "A filtering for a specified fraction of decoy hits can also be applied on the level of modification site tables." },
                    new IntParam("Min. peptide length", 7) {  Help = "Set here the minimal peptide length. Peptides shorter than this value will not be reported nor be considered during protein identification and quantification. Short peptides are usually not unique in the protein database and therefore not statistically informative." },
                    new IntParam("Min. peptides", 1) {  Help = "The minimum number of total peptides a protein group should have to be considered as identified and reported in the final table." },
                    new IntParam("Min. razor + unique peptides", 1) {  Help = "The minimum number of razor + unique peptides a protein group should have to be considered as identified and reported in the final table." },
                    new IntParam("Min. unique peptides", 0) {  Help = "The minimum number of unique peptides a protein group should have to be considered as identified and reported in the final table." },
                    new DoubleParam("Min. score for unmodified peptides", 0) {  Help = "Minimum Andromeda score for accepting an MS/MS identification for ummodified peptides. The recommended value is 0, corresponding to no additional filtering in addition to imposing the desired FDR." },
                    new DoubleParam("Min. score for modified peptides", 40) {  Help = "Minimum Andromeda score for accepting an MS/MS identification for modified peptides. The default value is 40. This filtering is in addition to imposing the desired FDR on PSMs." },
                    new DoubleParam("Min. delta score for unmodified peptides", 0) {  Help = "Minimum Andromeda delta score for accepting an MS/MS identification for unmodified peptides. The recommended value is 0, corresponding to no additional filtering in addition to imposing the desired FDR." },
                    new DoubleParam("Min. delta score for modified peptides", 6) {  Help = "Minimum Andromeda delta score for accepting an MS/MS identification for modified peptides. The recommended value is 8. This filtering is in addition to imposing the desired FDR on PSMs." },
                    new BoolParam("Base FDR calculations on delta score", false) {  Help = "If checked, all FDR calculations will use the delta score as input. The delta score is the score difference between the highest scoring PSM and the next best scoring PSM with a different amino acid sequence." },
                    new BoolParam("Razor protein FDR", true) {  Help = "If true, every peptide will be used only once in the protein identification process, in a razor peptide fashion." },
                    new BoolParam("Split protein groups by taxonomy ID", false) {  Help = "If checked, protein groups are forced to contain each only proteins with the same taxonomy id. 'Invalid' taxonomy identifiers are treated as a separate ID. Taxonomy IDs are specified through the database configuration in the 'Andromeda configuration tab." },
                    new BoolParam("Filter labeled amino acids", true) {  Help = "MS/MS identifications of labeling pairs/triplets will be according to the number of labeled amino acids. This number can be obtained from the mass difference within a label pair. If this box is checked all candidate peptides having an inconsistent number of labeled amino acids will be discarded. This should only be disabled if two labels are used which have the same mass difference, e.g. labeling of Arg and Lys whti equal mass differences."},
                    new BoolParam("Second peptides", true) {  Help = "If checked DorleRa will try to identify co-fragmented peptides in all MS/MS spectra as described in the Andromeda paper."},
                    new BoolWithSubParams("Dependent peptides") {
                        Help = "Unbiased search for modified peptides that are derived from an already identified peptide.",
                        SubParamsTrue = new Parameters(new Parameter[] {
                            new DoubleParam("FDR", 0.01) {  Help = "False discovery rate for dependent peptides." },
                            new DoubleParam("Mass bin size [Da]", 0.0065) {  Help = "Mass tolerance which is used to combine two modifications as being equal." }
                        }),
                        ParamNameWidth = 100, TotalWidth=731 }
            }, "Identification", true);

            //Protein quantification
            parameters.AddParameterGroup(new Parameter[] {
                    new IntParam("Min. ratio count", 2) {  Help = "Select here the minimum ratio count for protein quantification. For a protein with a lower number of quantified labeled peptide pairs/triplets no ratio will be reported. In case an experimental design is used this criterion is applied to each experiment separately." },
                    new SingleChoiceParam("Peptides for quantification") { 
                        Values = new string[]{"All", "Unique + razor", "Unique"}, Value = 1, Help = "Specify how the protein ratios will be calculated. When 'Use all peptides' is selected, the quantification is done on all peptides. With 'Use unique peptides', only the peptides unique for that specific protein group are used for quantification. The 'use unique and razor peptides' mode calculates protein ratios from unique and razor peptides. Razor peptides are non-unique peptides assigned to the protein group with the most other peptides (Occam's razor principle)." },
                    new BoolWithSubParams("Use only unmodified peptides and...", true) { 
                        SubParamsTrue = new Parameters(new Parameter[] {
                            new MultiChoiceParam("Modifications used in protein quantification"){ Value = selected, Values = modifications, Help = "Peptides containing only these modifications will be used for the quantification of proteins in addition to unmodified peptides. This includes ratio and intensity calculations including iBAQ." },
                            new BoolParam("Discard unmodified counterpart peptides") {  Value = true, Help = "If selected, also unmodified peptides will be discarded for which a modified counterpart has been identified with a modification that is not specified in the field above."}
                        }),
                        Help = "Indicate here which kind of peptides should be used for protein quantification. If unchecked, all peptides are used irrespective of their modification state, If checked, all unmodified peptides are used plus those peptides that have only the modifications specified in the field below.", ParamNameWidth = 210, TotalWidth=731  }
                }, "Protein quantification", true);

            //Label free quantification
            parameters.AddParameterGroup(new Parameter[] {
                    new BoolParam( "Separate LFQ in parameter groups", false) {  Help = "The MaxLFQ algorithm will be applied independently to samples in different parameter groups." },
                    new BoolParam("Stabilize large LFQ ratios", true) {  Help = "Large protein ratios will get an admixture of the total protein intensity ratio as described in the MaxLFQ paper." },
                    new BoolParam("Require MS/MS for LFQ comparisons", true) {  Help = "If selected it is required for each pair-wise peptide intensity comparison that at least one of the two peptides has been identified by MS/MS." },
                    new BoolWithSubParams("iBAQ", false) { 
                        Help = "Simple method for calculating absolute protein abundances. These are normalized in order to be proportional to copy number and not to protein mass.",
                        SubParamsTrue = new Parameters(new Parameter[] { new BoolParam("Log fit", true) }),
                        ParamNameWidth = 100, TotalWidth=731 },
                    new BoolParam("Advanced site intensities", true),
                new BoolParam("AVALON") {  Visible = BuildType.versionType == VersionType.LEADING_EDGE }
            }, "Label free quantification", true);

            //Isobaric Label Quantification
            parameters.AddParameterGroup(new Parameter[] {
                    new DoubleParam("Min. reporter PIF", 0.75) {  Help = "MS/MS spectra with a lower value for the PIF (precursor intensity fraction) will be discarded for isobaric label quantification." },
                    new DoubleParam("Min. base peak ratio", 0) {  Help = "If the precursor intensity divided by the base peak intensity in the same MS spectrum is lower than the specified value, the MS/MS spectrum will be discarded." },
                    new DoubleParam("Min. reporter fraction", 0) {  Help = "If the intensity contribution of the reporter ions to the whole spectrum is less than this value the MS/MS spectrum is discarded for quantification." },
                }, "Isobaric label quantification", true);

            //Tables
            parameters.AddParameterGroup(new Parameter[] {
                    new BoolParam("Write msScans table", true)
                    {  Help = "" },
                    new BoolParam("Write msmsScans table", true)
                    {  Help = "" },
                    new BoolParam("Write ms3Scans table", true)
                    {  Help = "" },
                    new BoolParam("Write allPeptides table", true)
                    {  Help = "" },
                    new BoolParam("Write mzRange table", true)
                    {  Help = "" }
            }, "Tables", true);

            //
            //AIF
            //
            parameters.AddParameterGroup(new Parameter[] {
                new DoubleParam("Time correlation", 0.47) { Visible = BuildType.versionType != VersionType.LIMITED },
                new IntParam("Peaks per 100 Da", 20) { Visible = BuildType.versionType != VersionType.LIMITED },
                new IntParam("SIL weight", 4) { Visible = BuildType.versionType != VersionType.LIMITED },
                new IntParam("ISO weight", 2) { Visible = BuildType.versionType != VersionType.LIMITED },
                new DoubleParam("MS/MS tolerance [ppm]", 10) { Visible = BuildType.versionType != VersionType.LIMITED },
                new DoubleParam("Low mass cutoff", 0) { Visible = BuildType.versionType != VersionType.LIMITED },
                new BoolParam("Iterative", true) { Visible = BuildType.versionType != VersionType.LIMITED },
                new BoolParam("Second pass", true) { Visible = BuildType.versionType != VersionType.LIMITED },
                new DoubleParam("Threshold FDR", 0.01) { Visible = BuildType.versionType != VersionType.LIMITED },
                new DoubleParam("First pass time correlation", 0.8) { Visible = BuildType.versionType != VersionType.LIMITED }
            }, "AIF", true);

            //
            // Advanced
            //
            List<Parameter>
                deNovoParams = new List<Parameter>(new[] {
                    new BoolParam("Include variable modifications", true) { Visible = BuildType.versionType != VersionType.LIMITED }
                });
            // Adds one MS/MS page per analyzer, with every entry name prefixed by the analyzer
            // name. GetMsmsParams and SetMsmsParams rebuild the same prefixed names, so all three
            // places must stay in step.
            foreach (MsmsMassAnalyzer analyzer in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                // The unit choices here list "Da" before "ppm", so index 1 means ppm. This is the
                // reverse of the instrument pages, where index 0 is ppm; converters for the two
                // kinds must not be mixed.
                Parameter[]
                    msmsParameters = new Parameter[] {
                        new DoubleParam(analyzer.Name + " MS/MS match tolerance", analyzer.MatchToleranceDefault) {  Help = "Mass window that is used for matching peaks to theoretical ion series." },
                        new SingleChoiceParam(analyzer.Name + " MS/MS match tolerance unit", analyzer.MatchToleranceInPpmDefault ? 1 : 0) { Values = new string[] { "Da", "ppm" }, Help = "Mass unit associeted with the tolerance." },
                        new DoubleParam(analyzer.Name + " MS/MS de novo tolerance", analyzer.DeNovoToleranceDefault) {  Help = "Mass window that is used for matching succesive de novo peaks." },
                        new SingleChoiceParam(analyzer.Name + " MS/MS de novo tolerance unit", analyzer.DeNovoToleranceInPpmDefault ? 1 : 0) { Values = new string[] { "Da", "ppm" }, Help = "Mass unit associeted with the tolerance." },
                        new DoubleParam(analyzer.Name + " MS/MS deisotoping tolerance", analyzer.DeisotopeToleranceDefault) {  Help = "Mass window that is used for matching isotopic peaks." },
                        new SingleChoiceParam(analyzer.Name + " MS/MS deisotoping tolerance unit", analyzer.DeisotopeToleranceInPpmDefault ? 1 : 0) { Values = new string[] { "Da", "ppm" }, Help = "Mass unit associeted with the tolerance." },
                        new IntParam(analyzer.Name + " top peaks per 100 Da", analyzer.TopxDefault) {  Help = "Maximal number of peaks used for scoring per 100 Da m/z window. Smaller numbers will be checked as well automatically." },
                        new BoolParam(analyzer.Name + " de-isotoping", analyzer.DeisotopeDefault) {  Help = "Isotope patterns will be detected prior to scoring. Successfully detected isotope patterns will be removed from the MS/MS spectra and will be added as singly charged monoisotopes." },
                        new BoolParam(analyzer.Name + " higher charges", analyzer.HigherChargesDefault) {  Help = "Charge 2 fragments will be scored in addition to singly charged fragments." },
                        new BoolParam(analyzer.Name + " water loss", analyzer.WaterDefault) {  Help = "Check for water losses for fragments containing characteristc amino acids as described in the Andromeda paper." },
                        new BoolParam(analyzer.Name + " ammonia loss", analyzer.AmmoniaDefault) {  Help = "Check for ammonia losses for fragments containing characteristc amino acids as described in the Andromeda paper." },
                        new BoolParam(analyzer.Name + " dependent losses", analyzer.DependentLossesDefault) {  Help = "If true, losses will only be scored if their parent peak is found." },
                        new BoolParam(analyzer.Name + " recalibration", analyzer.RecalibrationDefault)
                        };
                // The page title is "MS/MS - " plus the analyzer name, so each analyzer gets its
                // own group.
                parameters.AddParameterGroup(msmsParameters, "MS/MS - " + analyzer.Name, true);
            }

            // The de novo toggle receives deNovoParams as its sub-parameters. That is why
            // GetDeNovoVarMods finds "Include variable modifications" under it.
            parameters.AddParameterGroup(new Parameter[] {
                    new FolderParam("Temporary folder") {  Help = "The purpose of the 'temporary folder' option is to speed up parts of the computational workflow that are limited by the read and write speed. Specify here a place on a fast disk where temporary files should be stored by DorleRa as they are needed for the calculations and automatically deleted again. This should ideally be either on a fast RAID or SSD." },
                    new FolderParam("Combined folder location") {  Help = "Ususally the 'combined' folder is created in of the folder in which the raw files are located. This default behaviourcan be overridden by specifying a combined folder location here." },
                    new SingleChoiceParam("Use for occupancies") {  Values = new string[] { "Normalized ratios", "Non-normalized ratios"}, Help = "Specify here whether the normalized or the unnormalized ratios should be used for the calculation of labeling based site occupancies." },
                    new BoolParam("Calculate peak properties") {  Help = "If checked, several quantities characterizing peaks and isotope patterns are calculated. This may lead to a substantial increase in computation time." },
                    new BoolWithSubParams("Mass difference search") {
                        SubParamsTrue = new Parameters(new Parameter[] {
                            new MultiChoiceParam("Modifications")  {  Values = modifications, Help = "Modifications to look for."}
                        }),
                        ParamNameWidth = 100, TotalWidth=731, Help = "Looks for unidentified MS1 features that could be modified pepides of an identified base peptide only based on the mass difference. There is no statistical significance or FDR involved in this procedure. Results will be shown in the 'allPeptides.txt' table.", Visible = BuildType.versionType != VersionType.LIMITED },
                    new BoolParam("Advanced ratio estimation", true),
                    new BoolWithSubParams("De-novo sequencing") { Visible = BuildType.versionType != VersionType.LIMITED, SubParamsTrue = new Parameters(deNovoParams) },
                    new BoolParam("RT shift") {  Visible = BuildType.versionType != VersionType.LIMITED },
                    new DoubleParam("Top x mass window [Da]", 100) {  Help = "Mass window size that is used for the counting of peaks per mass interval in MS/MS spectra as preparation for the Andromeda search." },
                    new DoubleParam("Max. peptide mass [Da]", 4600) {  Help = "Peptides that are heavier than this mass will be discarded in the Andromeda search." },
                    new IntParam("Min. peptide length for unspecific search", 8) {  Help = "During unspecific searches peptides that have fewer amino acids than this value will be discarded." },
                    new IntParam("Max. peptide length for unspecific search", 25) {  Help = "During unspecific searches peptides that have more amino acids than this value will be discarded." },
                    new BoolParam("Connect MS/MS") {  Visible = BuildType.versionType != VersionType.LIMITED },
                    new BoolParam("Verbose table column headers") {  Visible = BuildType.versionType != VersionType.LIMITED },
                    new BoolParam("Multi modification search") {  Visible = BuildType.versionType != VersionType.LIMITED },
                    new BoolParam("Composition prediction") {  Visible = BuildType.versionType != VersionType.LIMITED },
                    new BoolParam("Cross linker search") {  Visible = BuildType.versionType != VersionType.LIMITED },
                    new SingleChoiceParam("Cross linker") {  Visible = BuildType.versionType != VersionType.LIMITED },
                    new BoolParam("Show centroid mass differences"),
                    new BoolParam("Show isotope mass differences")
                }, "Advanced", true);

            // Returns a new tree on each call. Values from a model are applied afterwards by
            // SetParametersInGui.
            return parameters;
        }

        /// <summary>
        /// Copies every global form value into mqpar. Most entries are read directly by name.
        /// Entries that live under a toggle go through helpers that return fixed defaults (0,
        /// false, true or an empty array) when the toggle is off, so mqpar always gets a value.
        /// </summary>
        public void UpdateParameters(Parameters param)
        {
            // Fixed folder and the other folder entries are stored as the form returns them. No
            // path checking happens here.
            mqpar.fixedSearchFolder = param.GetFolderParam("Fixed folder").Value2;
            mqpar.fastaFiles = GetFastaFiles(param);
            mqpar.fastaFilesFirstSearch = param.GetMultiFileParam("Separate fasta file for first search").Value2;
            // Maps the choice index to the lowercase decoy keyword by position: 0 gives "revert",
            // 1 "randomize", 2 "reward". SetRandomize performs the reverse mapping, so this array
            // and the "Decoy mode" Values must keep the same order.
            mqpar.decoyMode = new string[]{"revert", "randomize", "reward"}[param.GetSingleChoiceParam("Decoy mode").Value2];
            mqpar.specialAas = param.GetStringParam("Special AAs").Value2;
            mqpar.includeContamiants = param.GetBoolParam("Include contaminants").Value2;
            mqpar.equalIl = param.GetBoolParam("I = L").Value2;
            mqpar.tempFolder = param.GetFolderParam("Temporary folder").Value2;
            mqpar.fixedCombinedFolder = param.GetFolderParam("Combined folder location").Value2;
            // Stores the names of the selected fixed modifications, not their indices, so the
            // saved file stays valid if the modification table is reordered.
            mqpar.fixedModifications = GetFixedModifications(param);
            // Builds one FragmentSpectrumSettings per analyzer, keyed by analyzer name.
            mqpar.msmsParams = GetMsmsParams(param);
            mqpar.filterAacounts = param.GetBoolParam("Filter labeled amino acids").Value2;
            mqpar.minScoreUnmodifiedPeptides = param.GetDoubleParam("Min. score for unmodified peptides").Value2;
            mqpar.minDeltaScoreUnmodifiedPeptides = param.GetDoubleParam("Min. delta score for unmodified peptides").Value2;
            mqpar.minScoreModifiedPeptides = param.GetDoubleParam("Min. score for modified peptides").Value2;
            mqpar.minDeltaScoreModifiedPeptides = param.GetDoubleParam("Min. delta score for modified peptides").Value2;
            mqpar.secondPeptide = param.GetBoolParam("Second peptides").Value2;
            // Only the toggle itself is read here. Its window and feature sub-values are read by
            // the helpers further down, which return defaults when it is off.
            mqpar.matchBetweenRuns = param.GetBoolWithSubParams("Match between runs").Value2;
            mqpar.reQuantify = param.GetBoolParam("Re-quantify").Value2;
            mqpar.useDeltaScore = param.GetBoolParam("Base FDR calculations on delta score").Value2;
            mqpar.splitProteinGroupsByTaxonomy = param.GetBoolParam("Split protein groups by taxonomy ID").Value2;
            mqpar.dependentPeptides = param.GetBoolWithSubParams("Dependent peptides").Value2;
            mqpar.separateLfq = param.GetBoolParam("Separate LFQ in parameter groups").Value2;
            mqpar.lfqStabilizeLargeRatios = param.GetBoolParam("Stabilize large LFQ ratios").Value2;
            mqpar.lfqRequireMsms = param.GetBoolParam("Require MS/MS for LFQ comparisons").Value2;
            mqpar.ibaq = param.GetBoolWithSubParams("iBAQ").Value2;
            mqpar.avalon = param.GetBoolParam("AVALON").Value2;
            // iBAQ log fit is read through GetIbaqLogFit, which checks whether the sub-parameter
            // exists rather than checking the iBAQ toggle.
            mqpar.ibaqLogFit = GetIbaqLogFit(param);
            // Both dependent-peptide sub-values fall back to 0 when "Dependent peptides" is off.
            mqpar.dependentPeptideFdr = GetDpiFdr(param);
            mqpar.dependentPeptideMassBin = GetDpiMassBin(param);
            mqpar.deNovoSequencing = param.GetBoolWithSubParams("De-novo sequencing").Value2;
            // Falls back to true when "De-novo sequencing" is off, which matches the
            // sub-parameter's default.
            mqpar.deNovoVarMods = GetDeNovoVarMods(param);
            mqpar.massDifferenceSearch = param.GetBoolWithSubParams("Mass difference search").Value2;
            mqpar.minPepLen = param.GetIntParam("Min. peptide length").Value2;
            mqpar.peptideFdr = param.GetDoubleParam("PSM FDR").Value2;
            mqpar.proteinFdr = param.GetDoubleParam("Protein FDR").Value2;
            mqpar.siteFdr = param.GetDoubleParam("Site decoy fraction").Value2;
            mqpar.reporterPif = param.GetDoubleParam("Min. reporter PIF").Value2;
            mqpar.reporterFraction = param.GetDoubleParam("Min. reporter fraction").Value2;
            mqpar.reporterBasePeakRatio = param.GetDoubleParam("Min. base peak ratio").Value2;
            // Index 0 of "Use for occupancies" is "Normalized ratios", so choice 0 stores true and
            // choice 1 stores false.
            mqpar.useNormRatiosForOccupancy = param.GetSingleChoiceParam("Use for occupancies").Value2 == 0;
            mqpar.minPeptides = param.GetIntParam("Min. peptides").Value2;
            mqpar.minUniquePeptides = param.GetIntParam("Min. unique peptides").Value2;
            mqpar.minRazorPeptides = param.GetIntParam("Min. razor + unique peptides").Value2;
            // The stored flag is the inverse of the "Discard unmodified counterpart peptides" box
            // (see GetUseCounterparts).
            mqpar.useCounterparts = GetUseCounterparts(param);
            mqpar.minRatioCount = param.GetIntParam("Min. ratio count").Value2;
            mqpar.restrictProteinQuantification = param.GetBoolWithSubParams("Use only unmodified peptides and...").Value2;
            // Empty when the quantification restriction toggle is off; otherwise the names of the
            // selected modifications.
            mqpar.restrictMods = GetRestrictMods(param);
            // These three match-between-runs values fall back to 0, false and 0 when matching is
            // off.
            mqpar.matchingTimeWindow = GetMatchingTimeWindow(param);
            mqpar.matchUnidentifiedFeatures = GetMatchUnidentifiedFeatures(param);
            mqpar.alignmentTimeWindow = GetAlignmentTimeWindow(param);
            // Converts the "Peptides for quantification" index to QuantMode. An index outside 0-2
            // throws.
            mqpar.quantMode = GetQuantMode(param);
            // Empty when mass difference search is off.
            mqpar.massDifferenceMods = GetMassDifferenceMods(param);
            mqpar.calcPeakProperties = param.GetBoolParam("Calculate peak properties").Value2;
            mqpar.advancedSiteIntensities = param.GetBoolParam("Advanced site intensities").Value2;

            mqpar.writeMsScansTable = param.GetBoolParam("Write msScans table").Value2;
            mqpar.writeMsmsScansTable = param.GetBoolParam("Write msmsScans table").Value2;
            mqpar.writeMs3ScansTable = param.GetBoolParam("Write ms3Scans table").Value2;
            mqpar.writeAllPeptidesTable = param.GetBoolParam("Write allPeptides table").Value2;
            mqpar.writeMzRangeTable = param.GetBoolParam("Write mzRange table").Value2;
            mqpar.advancedRatios = param.GetBoolParam("Advanced ratio estimation").Value2;
            mqpar.rtShift = param.GetBoolParam("RT shift").Value2;
            // False when "Match between runs" is off, whatever the sub-box shows.
            mqpar.matchBetweenRunsFdr = GetMatchBetweenRunsFdr(param);

            //aif
            mqpar.aifCorrelation = param.GetDoubleParam("Time correlation").Value2;
            // AIF values are read unconditionally, including in builds where their page is hidden.
            mqpar.aifMsmsTol = param.GetDoubleParam("MS/MS tolerance [ppm]").Value2;
            mqpar.aifMinMass = param.GetDoubleParam("Low mass cutoff").Value2;
            mqpar.aifThresholdFdr = param.GetDoubleParam("Threshold FDR").Value2;
            mqpar.aifCorrelationFirstPass = param.GetDoubleParam("First pass time correlation").Value2;
            mqpar.aifTopx = param.GetIntParam("Peaks per 100 Da").Value2;
            mqpar.aifSilWeight = param.GetIntParam("SIL weight").Value2;
            mqpar.aifIsoWeight = param.GetIntParam("ISO weight").Value2;
            mqpar.aifIterative = param.GetBoolParam("Iterative").Value2;
            mqpar.aifSecondPass = param.GetBoolParam("Second pass").Value2;
            
            // sort fasta files
            Array.Sort(mqpar.fastaFiles);
            // Both FASTA lists are sorted in place after being stored, so mqpar keeps them in
            // sorted order rather than the order they were picked in. Array.Sort throws
            // ArgumentNullException if either stored array is null.
            Array.Sort(mqpar.fastaFilesFirstSearch);
            // advanced
            mqpar.topxWindow = param.GetDoubleParam("Top x mass window [Da]").Value2;
            // The advanced page is read last. None of its entries depend on a toggle, except the
            // cross linker, which goes through GetCrossLinker.
            mqpar.maxPeptideMass = param.GetDoubleParam("Max. peptide mass [Da]").Value2;
            mqpar.minPeptideLengthForUnspecificSearch = param.GetIntParam("Min. peptide length for unspecific search").Value2;
            mqpar.maxPeptideLengthForUnspecificSearch = param.GetIntParam("Max. peptide length for unspecific search").Value2;
            mqpar.razorProteinFdr = param.GetBoolParam("Razor protein FDR").Value2;
            mqpar.msmsConnection = param.GetBoolParam("Connect MS/MS").Value2;
            mqpar.verboseColumnHeaders = param.GetBoolParam("Verbose table column headers").Value2;
            mqpar.multiModificationSearch = param.GetBoolParam("Multi modification search").Value2;
            mqpar.compositionPrediction = param.GetBoolParam("Composition prediction").Value2;
            mqpar.crossLinkerSearch = param.GetBoolParam("Cross linker search").Value2;
            // Stores the selected cross-linker value, not its index.
            mqpar.crossLinker = GetCrossLinker(param);
            mqpar.showCentroidMassDifferences = param.GetBoolParam("Show centroid mass differences").Value2;
            mqpar.showIsotopeMassDifferences = param.GetBoolParam("Show isotope mass differences").Value2;
        }

        /// <summary>
        /// Writes mqpar back into a form built by GetGlobalParameters, then refreshes the controls
        /// once at the end. Several helpers write a sub-parameter only when the parent toggle's
        /// Value is already true. For those, the parent is assigned first in this method, as with
        /// iBAQ before SetIbaqLogFit and "Match between runs" before the three match setters.
        /// </summary>
        public void SetParametersInGui(Parameters param)
        {
            // Assigned before SetMatchingTimeWindow, SetMatchUnidentifiedFeatures,
            // SetAlignmentTimeWindow and SetMatchBetweenRunsFdr, which all check this toggle.
            param.GetBoolWithSubParams("Match between runs").Value = mqpar.matchBetweenRuns;
            param.GetBoolParam("Re-quantify").Value = mqpar.reQuantify;
            param.GetBoolParam("Base FDR calculations on delta score").Value = mqpar.useDeltaScore;
            param.GetBoolParam("Split protein groups by taxonomy ID").Value = mqpar.splitProteinGroupsByTaxonomy;
            // Must precede SetDpiFdr and SetDpiMassBin, which write only when this toggle is true.
            param.GetBoolWithSubParams("Dependent peptides").Value = mqpar.dependentPeptides;
            param.GetBoolParam("Separate LFQ in parameter groups").Value = mqpar.separateLfq;
            param.GetBoolParam("Stabilize large LFQ ratios").Value = mqpar.lfqStabilizeLargeRatios;
            param.GetBoolParam("Require MS/MS for LFQ comparisons").Value = mqpar.lfqRequireMsms;
            // Must precede SetIbaqLogFit below, which writes "Log fit" only when iBAQ is on.
            param.GetBoolWithSubParams("iBAQ").Value = mqpar.ibaq;
            param.GetBoolParam("AVALON").Value = mqpar.avalon;
            // The next three setters write their sub-parameter only if the toggle assigned above
            // is on. Otherwise the stored value is dropped and the form keeps its default.
            SetIbaqLogFit(mqpar.ibaqLogFit, param);
            SetDpiFdr(mqpar.dependentPeptideFdr, param);
            SetDpiMassBin(mqpar.dependentPeptideMassBin, param);
            // Must precede SetDeNovoVarMods, which checks this toggle.
            param.GetBoolWithSubParams("De-novo sequencing").Value = mqpar.deNovoSequencing;
            SetDeNovoVarMods(mqpar.deNovoVarMods, param);
            // Must precede SetMassDifferenceMods, which checks this toggle.
            param.GetBoolWithSubParams("Mass difference search").Value = mqpar.massDifferenceSearch;
            SetMatchingTimeWindow(mqpar.matchingTimeWindow, param);
            SetMatchUnidentifiedFeatures(mqpar.matchUnidentifiedFeatures, param);
            SetAlignmentTimeWindow(mqpar.alignmentTimeWindow, param);
            SetMassDifferenceMods(mqpar.massDifferenceMods, param);
            SetMatchBetweenRunsFdr(mqpar.matchBetweenRunsFdr, param);
            param.GetFolderParam("Fixed folder").Value = mqpar.fixedSearchFolder;

            // FASTA arrays are assigned as stored, already sorted by UpdateParameters.
            param.GetMultiFileParam("Fasta files").Value = mqpar.fastaFiles;
            param.GetMultiFileParam("Separate fasta file for first search").Value = mqpar.fastaFilesFirstSearch;
            // SetRandomize maps the decoy keyword back to its index. A null keyword shows a
            // warning and leaves the choice unchanged; an unknown keyword throws.
            SetRandomize(mqpar.decoyMode, param);
            param.GetStringParam("Special AAs").Value = mqpar.specialAas;
            param.GetBoolParam("Include contaminants").Value = mqpar.includeContamiants;
            param.GetBoolParam("I = L").Value = mqpar.equalIl;
            param.GetBoolParam("Advanced site intensities").Value = mqpar.advancedSiteIntensities;

            param.GetBoolParam("Write msScans table").Value = mqpar.writeMsScansTable;
            param.GetBoolParam("Write msmsScans table").Value = mqpar.writeMsmsScansTable;
            param.GetBoolParam("Write ms3Scans table").Value = mqpar.writeMs3ScansTable;
            param.GetBoolParam("Write allPeptides table").Value = mqpar.writeAllPeptidesTable;
            param.GetBoolParam("Write mzRange table").Value = mqpar.writeMzRangeTable;

            param.GetFolderParam("Temporary folder").Value = mqpar.tempFolder;
            param.GetFolderParam("Combined folder location").Value = mqpar.fixedCombinedFolder;
            // Clears the selection and reselects the stored names. Names not found in the current
            // modification table are skipped.
            SetFixedModifications(mqpar.fixedModifications, param);

            param.GetBoolParam("Calculate peak properties").Value = mqpar.calcPeakProperties;
            param.GetBoolParam("Advanced ratio estimation").Value = mqpar.advancedRatios;
            param.GetBoolParam("RT shift").Value = mqpar.rtShift;

            param.GetDoubleParam("PSM FDR").Value = mqpar.peptideFdr;
            param.GetDoubleParam("Protein FDR").Value = mqpar.proteinFdr;
            param.GetDoubleParam("Site decoy fraction").Value = mqpar.siteFdr;

            param.GetDoubleParam("Min. reporter PIF").Value = mqpar.reporterPif;
            param.GetDoubleParam("Min. reporter fraction").Value = mqpar.reporterFraction;
            param.GetDoubleParam("Min. base peak ratio").Value = mqpar.reporterBasePeakRatio;
            param.GetBoolParam("Filter labeled amino acids").Value = mqpar.filterAacounts;
            param.GetDoubleParam("Min. score for unmodified peptides").Value = mqpar.minScoreUnmodifiedPeptides;
            param.GetDoubleParam("Min. delta score for unmodified peptides").Value = mqpar.minDeltaScoreUnmodifiedPeptides;
            param.GetDoubleParam("Min. delta score for modified peptides").Value = mqpar.minDeltaScoreModifiedPeptides;
            param.GetDoubleParam("Min. score for modified peptides").Value = mqpar.minScoreModifiedPeptides;
            param.GetBoolParam("Second peptides").Value = mqpar.secondPeptide;
            param.GetIntParam("Min. peptide length").Value = mqpar.minPepLen;
            param.GetIntParam("Min. peptides").Value = mqpar.minPeptides;
            param.GetIntParam("Min. unique peptides").Value = mqpar.minUniquePeptides;
            param.GetIntParam("Min. razor + unique peptides").Value = mqpar.minRazorPeptides;
            param.GetIntParam("Min. ratio count").Value = mqpar.minRatioCount;
            // Maps QuantMode back to its index; an unknown enum value throws.
            SetQuantMode(mqpar.quantMode, param);
            // true selects index 0 ("Normalized ratios"), false selects index 1.
            SetUseNormRatiosForOccupancy(mqpar.useNormRatiosForOccupancy, param);
            SetUseCounterparts(mqpar.useCounterparts, param);
            param.GetBoolWithSubParams("Use only unmodified peptides and...").Value = mqpar.restrictProteinQuantification;
            SetRestrictMods(mqpar.restrictMods, param);
            // Shows a warning and sets nothing if the stored dictionary is empty or its size
            // differs from the analyzer count.
            SetMsmsParams(mqpar.msmsParams, param);

            //aif
            param.GetDoubleParam("Time correlation").Value = mqpar.aifCorrelation;
            param.GetDoubleParam("MS/MS tolerance [ppm]").Value = mqpar.aifMsmsTol;
            param.GetDoubleParam("Low mass cutoff").Value = mqpar.aifMinMass;
            param.GetDoubleParam("Threshold FDR").Value = mqpar.aifThresholdFdr;
            param.GetDoubleParam("First pass time correlation").Value = mqpar.aifCorrelationFirstPass;
            param.GetIntParam("Peaks per 100 Da").Value = mqpar.aifTopx;
            param.GetIntParam("SIL weight").Value = mqpar.aifSilWeight;
            param.GetIntParam("ISO weight").Value = mqpar.aifIsoWeight;
            param.GetBoolParam("Iterative").Value = mqpar.aifIterative;
            param.GetBoolParam("Second pass").Value = mqpar.aifSecondPass;

            // advanced
            param.GetDoubleParam("Top x mass window [Da]").Value = mqpar.topxWindow;
            param.GetDoubleParam("Max. peptide mass [Da]").Value = mqpar.maxPeptideMass;
            param.GetIntParam("Min. peptide length for unspecific search").Value = mqpar.minPeptideLengthForUnspecificSearch;
            param.GetIntParam("Max. peptide length for unspecific search").Value = mqpar.maxPeptideLengthForUnspecificSearch;
            param.GetBoolParam("Razor protein FDR").Value = mqpar.razorProteinFdr;
            param.GetBoolParam("Connect MS/MS").Value = mqpar.msmsConnection;
            param.GetBoolParam("Verbose table column headers").Value = mqpar.verboseColumnHeaders;
            param.GetBoolParam("Multi modification search").Value = mqpar.multiModificationSearch;
            param.GetBoolParam("Composition prediction").Value = mqpar.compositionPrediction;
            param.GetBoolParam("Cross linker search").Value = mqpar.crossLinkerSearch;
            // Assigns the stored value as the selected cross linker.
            SetCrossLinkers(mqpar.crossLinker, param);
            param.GetBoolParam("Show centroid mass differences").Value = mqpar.showCentroidMassDifferences;
            param.GetBoolParam("Show isotope mass differences").Value = mqpar.showIsotopeMassDifferences;

            //update from value
            param.UpdateControlsFromValue();
        }
        #endregion

        #region GUI Getter

        /// <summary>
        /// Builds the per-group form: run type with its label pages, modifications, digestion, the
        /// instrument page, LFQ and advanced options. Every choice with sub-pages gets one
        /// Parameters object per choice index, in the same order as its Values. GetGroupParams and
        /// SetGroupParamsInGui rely on that order, and both reach entries by name through the
        /// chosen page.
        /// </summary>
        public Parameters GetGroupParameters()
        {
            // The same modification list backs "Variable modifications", the first-search
            // modifications and the additional modifications, so the same selected indices mean
            // the same names in each.
            string[] modifications = Tables.GetNonlabelModifications();
            int[] selected = GetSelectedIndices(modifications);

            // The LFQ choice list and lfqModeSubParams must stay index-aligned: 0 None, 1 LFQ, 2
            // Hybrid. Hybrid is offered only outside the LIMITED build.
            string[] lfqValues;
            if (BuildType.versionType != VersionType.LIMITED)
                lfqValues = new string[] { "None", "LFQ", "Hybrid" };
            else
                lfqValues = new string[] { "None", "LFQ" };

            // Index 0 ("None") gets an empty page, which is why the LFQ getters return fixed
            // defaults when the choice is 0 instead of looking for entries.
            List<Parameters> lfqModeSubParams = new List<Parameters> { new Parameters() };
            // The LFQ page holds "LFQ min. ratio count" and a Fast LFQ toggle. GetFastLfqParameter
            // builds a new instance for each page, so the LFQ and Hybrid pages do not share
            // parameter objects.
            lfqModeSubParams.Add(new Parameters(new Parameter[] {
                new IntParam("LFQ min. ratio count", 2) { Help = "This is the minimum number of peptides that has to be available in pair-wise comparisons between two samples for a protein. If less peptides are available, the ratio between these two samples for a protein is not used for the determination of the LFQ intensities. This does not necessarily mean that the LFQ intensities for these two samples are not calculated, since they might be infered from  other pair-wise sample comparisons." },
                GetFastLfqParameter() }));

            // The Hybrid page adds "Use normalized ratios", which exists only there. That is why
            // GetUseNormalizedRatios and SetGroupParamsInGui touch it only for choice 2.
            if (BuildType.versionType != VersionType.LIMITED)
            {
                // Hybrid page: the same two entries as the LFQ page plus the normalized-ratios
                // box, which defaults to true.
                lfqModeSubParams.Add(new Parameters(new Parameter[] {
                    new IntParam("LFQ min. ratio count", 2) { Help = "This is the minimum number of peptides that has to be available in pair-wise comparisons between two samples for a protein. If less peptides are available, the ratio between these two samples for a protein is not used for the determination of the LFQ intensities. This does not necessarily mean that the LFQ intensities for these two samples are not calculated, since they might be infered from  other pair-wise sample comparisons." },
                    GetFastLfqParameter(),
                    new BoolParam("Use normalized ratios") { Value = true } }));
            }

            //Isobaric Labels
            string[] enzymes = Tables.GetEnzymes();
            // Default enzyme index: the first enzyme whose lowercased name equals "trypsin/p", or
            // 0 if none does.
            int enzymeSelect = GetSelectedEnzyme(enzymes, "trypsin/p");
            // Label names are sorted so the list order does not depend on the table's key order.
            string[] isobaricLabelModifications = Tables.IsobaricLabelModifications.Keys.ToArray();
            Array.Sort(isobaricLabelModifications);
            // Starts with no label selected. Each AddDefaultSelector call below registers a named
            // preset with its list of label names on this selector.
            MultiChoiceParam isobaricLabelsParam = new MultiChoiceParam("Isobaric labels", new int[] { }) { Values = isobaricLabelModifications };
            // Preset names and label names are taken literally. A name absent from the sorted list
            // cannot be matched to an index.
            isobaricLabelsParam.AddDefaultSelector(
                "4plex iTRAQ", new[] {
                "iTRAQ4plex-Nter114",
                "iTRAQ4plex-Nter115",
                "iTRAQ4plex-Nter116",
                "iTRAQ4plex-Nter117",
                "iTRAQ4plex-Lys114",
                "iTRAQ4plex-Lys115",
                "iTRAQ4plex-Lys116",
                "iTRAQ4plex-Lys117" });
            // Each preset lists N-terminal and lysine variants separately, so a preset names twice
            // as many labels as its plex count.
            isobaricLabelsParam.AddDefaultSelector(
                "8plex iTRAQ", new[] {
                "iTRAQ8plex-Nter113",
                "iTRAQ8plex-Nter114",
                "iTRAQ8plex-Nter115",
                "iTRAQ8plex-Nter116",
                "iTRAQ8plex-Nter117",
                "iTRAQ8plex-Nter118",
                "iTRAQ8plex-Nter119",
                "iTRAQ8plex-Nter121",
                "iTRAQ8plex-Lys113",
                "iTRAQ8plex-Lys114",
                "iTRAQ8plex-Lys115",
                "iTRAQ8plex-Lys116",
                "iTRAQ8plex-Lys117",
                "iTRAQ8plex-Lys118",
                "iTRAQ8plex-Lys119",
                "iTRAQ8plex-Lys121" });
            // Small TMT preset: two N-terminal and two lysine entries.
            isobaricLabelsParam.AddDefaultSelector(
                "2plex TMT", new[] {
                "TMT2plex-Nter126",
                "TMT2plex-Nter127",
                "TMT2plex-Lys126",
                "TMT2plex-Lys127" });
            // Six N-terminal and six lysine entries.
            isobaricLabelsParam.AddDefaultSelector(
                "6plex TMT", new[] {
                "TMT6plex-Nter126",
                "TMT6plex-Nter127",
                "TMT6plex-Nter128",
                "TMT6plex-Nter129",
                "TMT6plex-Nter130",
                "TMT6plex-Nter131",
                "TMT6plex-Lys126",
                "TMT6plex-Lys127",
                "TMT6plex-Lys128",
                "TMT6plex-Lys129",
                "TMT6plex-Lys130",
                "TMT6plex-Lys131" });
            // Preset built from a mix of 6plex and 8plex label names, listed N-terminal first,
            // then lysine.
            isobaricLabelsParam.AddDefaultSelector(
                "8plex TMT", new[] {
                "TMT6plex-Nter126",
                "TMT6plex-Nter127",
                "TMT8plex-Nter127",
                "TMT6plex-Nter128",
                "TMT6plex-Nter129",
                "TMT8plex-Nter129",
                "TMT6plex-Nter130",
                "TMT6plex-Nter131",
                "TMT6plex-Lys126",
                "TMT6plex-Lys127",
                "TMT8plex-Lys127",
                "TMT6plex-Lys128",
                "TMT6plex-Lys129",
                "TMT8plex-Lys129",
                "TMT6plex-Lys130",
                "TMT6plex-Lys131" });
            // Ten N-terminal and ten lysine entries drawn from the 6plex, 8plex and 10plex name
            // sets.
            isobaricLabelsParam.AddDefaultSelector(
                "10plex TMT", new[] {
                "TMT6plex-Nter126",
                "TMT6plex-Nter127",
                "TMT8plex-Nter127",
                "TMT6plex-Nter128",
                "TMT10plex-Nter128",
                "TMT6plex-Nter129",
                "TMT8plex-Nter129",
                "TMT6plex-Nter130",
                "TMT10plex-Nter130",
                "TMT6plex-Nter131",
                "TMT6plex-Lys126",
                "TMT6plex-Lys127",
                "TMT8plex-Lys127",
                "TMT6plex-Lys128",
                "TMT10plex-Lys128",
                "TMT6plex-Lys129",
                "TMT8plex-Lys129",
                "TMT6plex-Lys130",
                "TMT10plex-Lys130",
                "TMT6plex-Lys131" });
            // Cysteine-only preset: six entries, no N-terminal or lysine variants.
            isobaricLabelsParam.AddDefaultSelector(
                "iodo6plex TMT", new[] {
                "iodoTMT6plex-Cys126",
                "iodoTMT6plex-Cys127",
                "iodoTMT6plex-Cys128",
                "iodoTMT6plex-Cys129",
                "iodoTMT6plex-Cys130",
                "iodoTMT6plex-Cys131" });

            //
            // Multiplicity
            //
            Parameters
                labelsParameters = new Parameters(new Parameter[] { CreateMultiplicityParam() }),
                multiplexValues = new Parameters(new Parameter[] { isobaricLabelsParam });
            // lcmsRunTypes and lcmsRunTypeSubParams are parallel lists. Entry i of one must be the
            // page for entry i of the other, and GetLcmsRunType maps the same indices to enum
            // values.
            List<string> lcmsRunTypes = new List<string>();
            List<Parameters> lcmsRunTypeSubParams = new List<Parameters>();

            // Index 0 is Standard and index 1 is Reporter ion. Their pages are the multiplicity
            // page and the isobaric-labels page.
            lcmsRunTypes.AddRange(new string[] { 
                    "Standard", 
                    "Reporter ion" 
                });

            // The Standard page holds the "Multiplicity" choice and the Reporter ion page holds
            // "Isobaric labels". Helpers reach each one only when the matching run type is
            // selected.
            lcmsRunTypeSubParams.AddRange(new Parameters[] { 
                    labelsParameters, 
                    multiplexValues
                });

            // AIF and quantification-only run types (indices 2 and 3) exist only outside the
            // LIMITED build.
            if (BuildType.versionType != VersionType.LIMITED)
            {
                // Appended after the two base types so indices 0 and 1 keep their meaning in every
                // build.
                lcmsRunTypes.Add("All ion fragmentation");
                lcmsRunTypes.Add("Quantification only");
                // Each run type gets its own multiplicity page from a separate
                // CreateMultiplicityParam call, so label settings are not shared between run
                // types.
                Parameters
                    aifParameters = new Parameters(new Parameter[] { CreateMultiplicityParam() }),
                    quantOnlyParameters = new Parameters(new Parameter[] { CreateMultiplicityParam() });
                // Added in the same order as the names above, so index 2 gets aifParameters and
                // index 3 gets quantOnlyParameters.
                lcmsRunTypeSubParams.Add(aifParameters);
                lcmsRunTypeSubParams.Add(quantOnlyParameters);
            }
            // The "General" page. Its two "Digestion mode" choices (here and under the
            // first-search toggle) share a name. Code tells them apart by where the lookup starts:
            // the top-level parameters or the toggle's sub-parameters.
            Parameters parameters = new Parameters(new Parameter[] {
                    new SingleChoiceWithSubParams("Type"){ Values = lcmsRunTypes, SubParams = lcmsRunTypeSubParams, Help = "The type of LC-MS run. Here you could specify if the respective runs are acquired with isobaric labeling.", ParamNameWidth = 80, TotalWidth=731 },
                        new MultiChoiceParam("Variable modifications", selected) {
                        Values = modifications, Help = "Specify here only truly variable modifications. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels."},
                    new SingleChoiceWithSubParams("Digestion mode") {
                        Values = new[] { "Specific", "Semispecific free N-terminus", "Semispecific free C-terminus", "Semispecific",  "Unspecific" },
                        SubParams = new Parameters[] {
                            CreateEnzymeParam(enzymes, enzymeSelect),
                            CreateEnzymeParam(enzymes, enzymeSelect),
                            CreateEnzymeParam(enzymes, enzymeSelect),
                            CreateEnzymeParam(enzymes, enzymeSelect),
                            new Parameters()
                        },
                        Help = "'Unspecific' means that no cleavage rule is applied but instead all peptides up to a maximal lengths are considered.", ParamNameWidth = 80, TotalWidth=731 },
                    new IntParam("Max. missed cleavages", 2) { Help = "The number of missed cleavages that are maximally tolerated in the in-silico digestion of the protein sequences." },
                new SingleChoiceParam("Match type") { Values = new string[] { "Match from and to", "Match from", "Match to", "No matching" } },
            }, "General");
            // The instrument choice's Values and sub-pages both follow MsInstrument.AllInstruments
            // order. Choice index i therefore means AllInstruments[i], which GetInstrumentType and
            // SetMsInstrument rely on.
            parameters.AddParameterGroup(new Parameter[]{
                new SingleChoiceWithSubParams("Instrument type"){Visible = true, Values = MsInstrument.AllInstrumentsString, SubParams = CreateInstrumentSubParams(), Help = "Type of instrument the data was generated on. Some internal parameters, e.g. in peak detection are set to optimal values based on the machine type. Currently Thermo Fisher Orbitrap and FT like instruments are supported,as well as ToF instruments like Bruker Impact HD and AB Sciex TripleTOF 5600. Usually there is no need for the user to adjust the sub-parameters.", ParamNameWidth = 173, TotalWidth=726 },
            }, "Instrument", false);
                
            // Single LFQ choice with the index-aligned pages built above.
            parameters.AddParameterGroup(new Parameter[]{
                new SingleChoiceWithSubParams("Label-free quantification") { Values = lfqValues, SubParams = lfqModeSubParams, Help = "Apply the algorithm for label free protein quantification. The use of an experimental design so specify which LC-MS runs or groups of LC-MS runs correspond to the different samples is obligatory here. The output of the label free algorithm can be found in the proteinGroups table in the columns starting with 'LFQ Intensity'.", ParamNameWidth = 173, TotalWidth=726 },
            }, "Label-free quantification", false);
            // Min. and Max. time start as NaN, which is passed to GroupParams unchanged when left
            // empty.
            parameters.AddParameterGroup(new Parameter[]{
                new IntParam("Max. number of modifications per peptide", 5) { Help = "The maximal number of variable modifications that are offered to each peptide during the Andromeda search." },
                new DoubleParam("Min. time", double.NaN) {  Help = "Spectra with a smaller retention time will be discarded. In units of minutes." },
                new DoubleParam("Max. time", double.NaN) {  Help = "Spectra with a larger retention time will be discarded. In units of minutes."},
                new BoolParam("Cut peaks", true) {  Help = "If true then 3D peaks will be cut into piceces if they have significant local intensity minima as a function of retention time."},
                new BoolWithSubParams("Additional var mods for special proteins") {
                    SubParamsTrue = new Parameters(new Parameter[] {
                        new MultiChoiceParam("Additional variable modifications") { Value = new int[]{} , Values = modifications },
                        new MultiStringParam("Special proteins") 
                    }),
                    ParamNameWidth = 165, TotalWidth = 731 },
                new BoolWithSubParams("Separate variable modifications for first search") {
                    SubParamsTrue = new Parameters(new Parameter[] {
                        new MultiChoiceParam("Variable modifications for first search", selected)  {  Values = modifications , Help = "Specify here only truly variable modifications to be used in the first search. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels."}
                    }),
                    Help = "In case that many variable modifications are selected for the main search which may slow it down, one can specify here if the first search should be done only with a subset of modifications.", ParamNameWidth = 192, TotalWidth= 731 },
                new BoolWithSubParams("Separate enzyme for first search") {
                    SubParamsTrue = new Parameters(new Parameter[] {
                        new SingleChoiceWithSubParams("Digestion mode") {
                            // Same five digestion modes as the main choice. The fifth,
                            // "Unspecific", has an empty page, so enzyme lookups are skipped for
                            // index 4.
                            Values = new[] { "Specific", "Semispecific free N-terminus", "Semispecific free C-terminus", "Semispecific",  "Unspecific" },
                            SubParams = new Parameters[] {
                                CreateEnzymeParam(enzymes, enzymeSelect),
                                CreateEnzymeParam(enzymes, enzymeSelect),
                                CreateEnzymeParam(enzymes, enzymeSelect),
                                CreateEnzymeParam(enzymes, enzymeSelect),
                                new Parameters()
                            },
                            Help = "'Unspecific' means that no cleavage rule is applied but instead all peptides to a maximal lengths are considered.", ParamNameWidth = 75, TotalWidth=615 }
                    }),
                    Help = "Check in case a different enzyme definition should be used during the first search which is only used for mass recalibration. It is recommended to use this option in case you are searching with unspecific cleavage rule. In that case it is usually good enough to do the first search with an appropriate protease, e.g. trypsin.", ParamNameWidth = 140, TotalWidth=731 },
                    new BoolWithSubParams("Match from file") {
                        SubParamsTrue = new Parameters(new Parameter[] {
                            new FileParam("Library file"),
                            new DoubleParam("Mass tolerance [ppm]", 20), 
                            new DoubleParam("Time tolerance [min]", 1),
                            new DoubleParam("Time tolerance for label [min]", 2)
                        }),
                        ParamNameWidth = 170, TotalWidth=731, Visible = hasLibrary}
            }, "Advanced", true);
            // A new tree per call. Group values are applied later by SetGroupParamsInGui.
            return parameters;
        }

        /// <summary>
        /// Builds a new Fast LFQ toggle each time it is called. Its neighbor defaults of 3 and 6
        /// are the same numbers the LFQ getters return when LFQ or fast mode is off.
        /// </summary>
        private static Parameter GetFastLfqParameter()
        {
            return new BoolWithSubParams("Fast LFQ", true)
            {
                Help = "If checked, the high-speed version of MaxLFQ is used as described in the paper. This is recommended when applying LFQ to a large number of samples (different names in the 'Experiment' column). If the number of samples is below 10 the original MaxLFQ normalization algorithm is used.",
                SubParamsTrue = new Parameters(new Parameter[] {
                    new IntParam("LFQ min. number of neighbors", 3) { Help = "This parameter is used in the fast LFQ mode to define the network to normalize the samples." },
                    new IntParam("LFQ average number of neighbors", 6) { Help = "This parameter is used in the fast LFQ mode to define the network to normalize the samples." }
                })
            };
        }

        /// <summary>
        /// One page per instrument in AllInstruments order, each seeded with that instrument's
        /// defaults. Switching instruments switches to another page with its own values rather than
        /// overwriting one shared set.
        /// </summary>
        private static Parameters[] CreateInstrumentSubParams()
        {
            // Sized to the instrument count so page index i matches AllInstruments[i].
            Parameters[] subParams = new Parameters[MsInstrument.AllInstruments.Length];
            for (int i = 0; i < subParams.Length; i++)
            {
                // The instrument for page i provides every default on that page, some of them
                // requested for MsDataType.Peptides.
                MsInstrument instrument = MsInstrument.AllInstruments[i];
                // Unit choices on this page list "ppm" before "Da", so index 0 means ppm. The
                // getters below compare Value2 with 0, and SetInstrumentSpecificParameters writes
                // 0 for ppm. The last entry, "Intensity determination", has four options whose
                // order must match both IntensityDetermination converters.
                subParams[i] = new Parameters(new Parameter[] {
                    new DoubleParam("First search peptide tolerance", instrument.PrecursorToleranceFirstSearchDefault) { Help = "This is the mass tolerance that is applied to the peptide masses during the first round Andromeda search which is used for the mass and time dependent recalibration of the peptide masses. For 'normal' orbitrap or velos data without any severe calibration problems 20 ppm are sufficient. In case of larger mass errors this value should be increased appropriately." },
                    new DoubleParam("Main search peptide tolerance", instrument.PrecursorToleranceMainSearchDefault) { Help = "The peptide mass tolerance used during the main search. This refers to mass devialtions after the time and mass dependent peptide mass calibration has been performed. 6 ppm are usually sufficient." },
                    new SingleChoiceParam("Peptide tolerance unit") { Values = new[] { "ppm", "Da" }, Value = instrument.PrecursorToleranceUnitPpmDefault ? 0 : 1 },
                    new BoolParam("Individual peptide mass tolerance", instrument.IndividualPeptideMassTolerancesDefault) { Help = "If checked peptides will be filtered according to individual peptide mass tolerances. These individual tolerances are calculated as described in the DorleRa paper Nat Biotechnol. 2008,26:1367-72." },
                    new DoubleParam("Isotope match tolerance", instrument.IsotopeMatchTolDefault) { Help = "" },
                    new SingleChoiceParam("Isotope match tolerance unit") { Values = new[] { "ppm", "Da" }, Value = instrument.IsotopeMatchTolInPpmDefault ? 0 : 1 },
                    new DoubleParam("Centroid match tolerance", instrument.GetCentroidMatchTolDefault(MsDataType.Peptides)) { Help = "" },
                    new SingleChoiceParam("Centroid match tolerance unit") { Values = new[] { "ppm", "Da" }, Value = instrument.CentroidMatchTolInPpmDefault ? 0 : 1 },
                    new DoubleParam("Time valley factor", instrument.GetValleyFactorDefault(MsDataType.Peptides)) { Help = "" },
                    new DoubleParam("Isotope time correlation", instrument.IsotopeTimeCorrelationDefault) { Help = "" },
                    new DoubleParam("Theoretical isotope correlation", instrument.TheorIsotopeCorrelationDefault) { Help = "" },
                    new SingleChoiceParam("Recalibration unit") { Values = new[] { "ppm", "Da" }, Value = instrument.RecalibrationInPpmDefault ? 0 : 1 },
                    new BoolParam("Use MS1 centroids", instrument.UseMs1CentroidsDefault) { Help = "" },
                    new BoolParam("Use MS2 centroids", instrument.UseMs2CentroidsDefault) { Help = "" },
                    new BoolParam("Intensity dependent calibration", instrument.IntensityDependentCalibrationDefault) { Help = "" },
                    new IntParam("Min. peak length", instrument.GetMinPeakLengthDefault(MsDataType.Peptides)) { Help = "Minimum number of MS1 scans for defining a 3D peak." },
                    new IntParam("Max. charge", instrument.MaxChargeDefault) { Help = "The maximum peptide charge of MS features. The deisotoping algorithm will try to detect MS feature isotope patterns up to this charge value. the minimal charge of MS features is 1." },
                    new DoubleParam("Min score for recalibration", instrument.MinScoreForCalibrationDefault) { Help = "" },
                    new BoolParam("Advanced peak splitting", instrument.AdvancedPeakSplittingDefault) { Help = "" },
                    new DoubleParam("Intensity threshold", instrument.IntensityThresholdDefault) { Help = "" },
                    new SingleChoiceParam("Intensity determination") { Values = new[] { "Value at maximum", "Total sum", "Sum FWHM", "Sum FWHM (smooth)" } }
                });
            }
            // Returned array order is the instrument order the choice list uses.
            return subParams;
        }

        /// <summary>
        /// Returns a new page with a single "Enzyme" multi-choice preselected at enzymeSelect.
        /// Calling it once per digestion mode gives each mode its own selection.
        /// </summary>
        private static Parameters CreateEnzymeParam(IList<string> enzymes, int enzymeSelect)
        {
            // The enzyme list is passed in, so all pages built from one call site show the same
            // list in the same order.
            return new Parameters(new Parameter[] {
                new MultiChoiceParam("Enzyme", new int[] { enzymeSelect }) {
                    // Values is the caller's list itself; CreateEnzymeParam makes no copy of it.
                    Values = enzymes,
                    Help = "The enzymes used for generating the in silico peptides for the Andromeda search. If you want to define your own cleavage rules you can do that with the program AndromedaConfig.exe." }
            });
        }

        /// <summary>
        /// Builds the "Multiplicity" choice. Choice index i stands for i+1 labeled states, and its
        /// page holds that many label lists.
        /// </summary>
        private static SingleChoiceWithSubParams CreateMultiplicityParam()
        {
            // The LIMITED build offers only multiplicities 1 to 3. The page array below is still
            // built for all six.
            string[] multiplicities = BuildType.versionType == VersionType.LIMITED
                ? new string[] { "1", "2", "3" }
                : new string[] { "1", "2", "3", "4", "5", "6" };
            string[] labelModifications = Tables.GetLabelModifications();
            // Always six pages, so a stored multiplicity of up to 6 can be shown even where only
            // three choices are offered.
            Parameters[] subParams = new Parameters[6];
            for (int i = 0; i < subParams.Length; i++)
            {
                // Page index i stands for multiplicity i+1. For example, index 2 gives
                // multiplicity 3 with three empty label lists.
                int multiplicity = i + 1;
                int[][] selectedLabels = new int[multiplicity][];
                for (int j = 0; j < multiplicity; j++)
                {
                    // Each state starts with an empty label list, so nothing is preselected.
                    selectedLabels[j] = new int[0];
                }
                // labelsHelpText is the one help text shared by every label page.
                Ms1LabelParam labelsParam = new Ms1LabelParam("Labels", selectedLabels) { Multiplicity = multiplicity, Values = labelModifications, Help = labelsHelpText };
                // Only multiplicities above 1 get "Max. labeled AAs", placed ahead of the labels.
                // Code that reads or writes that entry therefore first checks that the
                // multiplicity index is not 0.
                subParams[i] = multiplicity == 1
                    ? new Parameters(new Parameter[] { labelsParam })
                    : new Parameters(new Parameter[] { CreateMaxLabeledAasParam(), labelsParam });
            }
            // Value = 0 makes multiplicity 1 (no labeling) the initial choice.
            return new SingleChoiceWithSubParams("Multiplicity")
            {
                Help = "Specify here the number of MS1 labels that are quantified against each other. If no labeling is used set this value to 1. As an example, for the case of SILAC labeling with lys0/arg0 as light and lys8/arg10 as heavy proteins you have to select the value 2 here. Please specify in the boxes below the actual labeling that has been used.",
                ParamNameWidth = 90,
                TotalWidth = 635,
                Value = 0,
                Values = multiplicities,
                SubParams = subParams
            };
        }

        /// <summary>
        /// Default of 3 labeled amino acids per peptide, created anew for each multiplicity page.
        /// </summary>
        private static IntParam CreateMaxLabeledAasParam()
        {
            // Builds the integer entry with its default of 3 and its help text.
            return new IntParam("Max. labeled AAs", 3) { Help = "The maximal number of labeled amino acids that a peptide can have. If the peptide has more labeled amino acids than the number specified here, it will not be recognized as a pair or triplet." };
        }

        /// <summary>
        /// A standalone instrument choice without sub-pages, visible only in the LIMITED build. It
        /// is separate from the "Instrument type" page built in GetGroupParameters.
        /// </summary>
        public static SingleChoiceParam GetInstrumentTypeParam()
        {
            // Uses the same instrument name list and order as the full instrument page.
            return new SingleChoiceParam("Instrument type") { Values = MsInstrument.AllInstrumentsString, Visible = BuildType.versionType == VersionType.LIMITED };
        }

        #endregion

        #region GUI Setter

        /// <summary>
        /// Exposes mqpar through the BasicParams type.
        /// </summary>
        public BasicParams BasicParams
        {
            get
            {
                // Returns the current reference. After ReadParameterFile the property returns the
                // new object, and an earlier returned reference still points at the old one.
                return mqpar;
            }
        }

        /// <summary>
        /// Recreates a default model only when mqpar is null. An existing model is kept as is.
        /// </summary>
        public void InitParameters()
        {
            // mqpar is set at construction, so this branch matters only if mqpar was later set to
            // null.
            if (mqpar == null)
                mqpar = new DorleRaParams();
        }

        /// <summary>
        /// Replaces the model's group list with the given entries, in the same order and the same
        /// count.
        /// </summary>
        public void SetGroupParams(BasicGroupParams[] groupParams)
        {
            // An empty input gives an empty group array.
            GroupParams[] gpArray = new GroupParams[groupParams.Length];
            for (int i = 0; i < gpArray.Length; i++)
            {
                // Each element must be a GroupParams. Any other BasicGroupParams subtype fails the
                // cast with InvalidCastException.
                gpArray[i] = (GroupParams)groupParams[i];
            }
            // The new array replaces any earlier groups in the model.
            mqpar.groups = gpArray;
        }

        #region Parameter stuff
        /// <summary>
        /// Generate a new group parameters instance depending on the 
        /// values in the Parameters instance
        /// </summary>
        public BasicGroupParams GetGroupParams(Parameters parameters)
        {
            // Builds a GroupParams from a group form. Most values come from helpers that sync the
            // relevant control before reading it. Helpers return fixed defaults when the entry's
            // page is not active, for example 0 labeled amino acids for reporter-ion runs or no
            // enzymes for unspecific digestion.
            GroupParams gp = new GroupParams
            {
                multiplicity = GetMultiplicity(parameters),
                lcmsRunType = GetLcmsRunType(parameters),
                maxLabeledAa = GetMaxLabeledAas(parameters),
                maxNmods = parameters.GetIntParam("Max. number of modifications per peptide").Value2,
                maxCharge = GetMaxCharge(parameters),

                enzymeMode = GetEnzymeMode(parameters),
                enzymes = GetEnzymes(parameters),

                msInstrument = GetInstrumentType(parameters),

                useEnzymeFirstSearch = parameters.GetBoolWithSubParams("Separate enzyme for first search").Value2,
                enzymeModeFirstSearch = GetEnzymeModeFirstSearch(parameters),
                enzymesFirstSearch = GetEnzymesFirstSearch(parameters),

                maxMissedCleavages = parameters.GetIntParam("Max. missed cleavages").Value2,

                matchLibraryFromFile = parameters.GetBoolWithSubParams("Match from file").Value2,
                libraryFile = GetLibraryFile(parameters),
                matchLibraryMassTolPpm = GetMatchLibraryMassTolPpm(parameters),
                matchLibraryTimeTolMin = GetMatchLibraryTimeTolMin(parameters),
                matchLabelTimeTolMin = GetMatchLabelTimeTolMin(parameters),

                variableModifications = GetVariableModifications(parameters),
                lfqMode = GetLfqMode(parameters),
                useNormRatiosForHybridLfq = GetUseNormalizedRatios(parameters),
                isobaricLabels = GetIsobaricLabelModifications(parameters),

                variableModificationsFirstSearch = GetFirstSearchVariableModifications(parameters),
                useVariableModificationsFirstSearch = parameters.GetBoolWithSubParams("Separate variable modifications for first search").Value2,
                hasAdditionalVariableModifications = parameters.GetBoolWithSubParams("Additional var mods for special proteins").Value2,
                additionalVariableModifications = GetAdditionalVariableModifications(parameters),
                additionalVariableModificationProteins = GetAdditionalModificationsProteinList(parameters),

                doMassFiltering = GetIndividualPeptideMassTolerances(parameters),
                firstSearchTol = GetFirstSearchTol(parameters),
                mainSearchTol = GetMainSearchTol(parameters),
                searchTolInPpm = GetSearchTolInPpm(parameters),

                isotopeMatchTol = GetIsotopeMatchTol(parameters),
                isotopeMatchTolInPpm = GetIsotopeMatchTolInPpm(parameters),
                centroidMatchTol = GetCentroidMatchTol(parameters),
                centroidMatchTolInPpm = GetCentroidMatchTolInPpm(parameters),
                valleyFactor = GetValleyFactor(parameters),
                isotopeTimeCorrelation = GetIsotopeTimeCorrelation(parameters),
                theorIsotopeCorrelation = GetTheorIsotopeCorrelation(parameters),

                recalibrationInPpm = GetRecalibrationInPpm(parameters),
                advancedPeakSplitting = GetAdvancedPeakSplitting(parameters),
                minScoreForCalibration = GetMinScoreForCalibration(parameters),
                intensityThreshold = GetIntensityThreshold(parameters),

                lfqMinEdgesPerNode = GetLfqMinNumberOfRatios(parameters),
                lfqAvEdgesPerNode = GetLfqAverageNumberOfRatios(parameters),
                fastLfq = GetFastLfq(parameters),
                lfqMinRatioCount = GetLfqMinRatioCount(parameters),

                minPeakLen = GetMinPeakLength(parameters),
                intensityDependentCalibration = GetIntensityDependentCalibration(parameters),
                useMs1Centroids = GetuseMs1Centroids(parameters),
                useMs2Centroids = GetuseMs2Centroids(parameters),

                minTime = parameters.GetDoubleParam("Min. time").Value2,
                maxTime = parameters.GetDoubleParam("Max. time").Value2,

                slicePeaks = parameters.GetBoolParam("Cut peaks").Value2,
                intensityDetermination = GetIntensityDetermination(parameters)
            };


            // The match type is set through a method after construction. Its choice index is
            // converted by GetMatchType, which throws outside 0-3.
            gp.SetMatchType(GetMatchType(parameters.GetSingleChoiceParam("Match type").Value));
            // One label list per multiplicity state. For a reporter-ion or
            // quantification-only-without-calibration run, multiplicity is 1 and GetLabels returns
            // an empty array, giving a single empty list.
            string[][] labels = new string[gp.multiplicity][];
            for (int i = 0; i < gp.multiplicity; i++)
            {
                // State i's labels come from the Ms1LabelParam on the current multiplicity page.
                // For example, multiplicity 2 fills labels[0] and labels[1].
                labels[i] = GetLabels(i, parameters);
            }
            gp.Labels = labels;
            // The caller receives a new GroupParams each time. Nothing here is stored in mqpar;
            // SetGroupParams does that.
            return gp;
        }

        /// <summary>
        /// Reads the library time tolerance, or 0 when "Match from file" is off. The toggle is
        /// synced first so its current state decides which branch runs.
        /// </summary>
        private static double GetMatchLibraryTimeTolMin(Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            matchLibraryParam.SetValueFromControl();
            // A disabled toggle returns 0 without touching the sub-parameters.
            if (!matchLibraryParam.Value)
            {
                return 0;
            }
            // The entry is found through the toggle's own sub-parameters, not the top-level tree.
            DoubleParam timeTol = matchLibraryParam.GetSubParameters().GetDoubleParam("Time tolerance [min]");
            timeTol.SetValueFromControl();
            return timeTol.Value;
        }

        /// <summary>
        /// Same pattern for the label time tolerance: 0 when matching from file is off.
        /// </summary>
        private static double GetMatchLabelTimeTolMin(Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            matchLibraryParam.SetValueFromControl();
            if (!matchLibraryParam.Value)
            {
                return 0;
            }
            DoubleParam timeTol = matchLibraryParam.GetSubParameters().GetDoubleParam("Time tolerance for label [min]");
            timeTol.SetValueFromControl();
            return timeTol.Value;
        }

        /// <summary>
        /// Same pattern for the mass tolerance in ppm: 0 when matching from file is off.
        /// </summary>
        private static double GetMatchLibraryMassTolPpm(Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            matchLibraryParam.SetValueFromControl();
            if (!matchLibraryParam.Value)
            {
                return 0;
            }
            DoubleParam massTol = matchLibraryParam.GetSubParameters().GetDoubleParam("Mass tolerance [ppm]");
            massTol.SetValueFromControl();
            return massTol.Value;                
        }

        /// <summary>
        /// Returns the library file path, or "" when matching from file is off.
        /// </summary>
        private static string GetLibraryFile(Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            matchLibraryParam.SetValueFromControl();
            if (!matchLibraryParam.Value)
            {
                return "";
            }
            // The file entry is synced before reading, like the numeric entries above.
            FileParam matchLibraryFile = matchLibraryParam.GetSubParameters().GetFileParam("Library file");
            matchLibraryFile.SetValueFromControl();
            return matchLibraryFile.Value;                
        }

        /// <summary>
        /// Converts the "Match type" index to MatchType following that choice's Values order.
        /// ToIndex is its exact inverse.
        /// </summary>
        private static MatchType GetMatchType(int value)
        {
            switch (value)
            {
                case 0:
                    return MatchType.MatchFromAndTo;
                case 1:
                    return MatchType.MatchFrom;
                case 2:
                    return MatchType.MatchTo;
                case 3:
                    return MatchType.NoMatching;
                default:
                    {
                        // Any index other than 0-3 reaches this throw, so adding a match option
                        // means extending both converters.
                        throw new Exception("Never get here.");
                    }
            }
        }

        /// <summary>
        /// Inverse of GetMatchType. For example, MatchType.MatchTo gives 2, the index of "Match
        /// to".
        /// </summary>
        private static int ToIndex(MatchType mt)
        {
            switch (mt)
            {
                case MatchType.MatchFromAndTo:
                    return 0;
                case MatchType.MatchFrom:
                    return 1;
                case MatchType.MatchTo:
                    return 2;
                case MatchType.NoMatching:
                    return 3;
                default:
                    {
                        throw new Exception("Never get here.");
                    }
            }
        }

        /// <summary>
        /// The instrument getters below all sync the instrument choice first, take the page for the
        /// selected instrument, then sync and read one entry. The value therefore comes from the
        /// instrument chosen at the time of the call.
        /// </summary>
        private static int GetMaxCharge(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            // Entry names must match those in CreateInstrumentSubParams exactly.
            IntParam maxCharge = instrumentPage.GetSubParameters().GetIntParam("Max. charge");
            maxCharge.SetValueFromControl();
            return maxCharge.Value2;
        }

        /// <summary>
        /// Same instrument-page pattern for the intensity-dependent calibration flag.
        /// </summary>
        private static bool GetIntensityDependentCalibration(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            BoolParam param = instrumentPage.GetSubParameters().GetBoolParam("Intensity dependent calibration");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Reads the "Use MS1 centroids" flag from the selected instrument's page.
        /// </summary>
        private static bool GetuseMs1Centroids(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            BoolParam param = instrumentPage.GetSubParameters().GetBoolParam("Use MS1 centroids");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Reads the "Use MS2 centroids" flag from the selected instrument's page.
        /// </summary>
        private static bool GetuseMs2Centroids(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            BoolParam param = instrumentPage.GetSubParameters().GetBoolParam("Use MS2 centroids");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// "Recalibration unit" lists ppm first, so index 0 returns true (ppm) and index 1 returns
        /// false (Da).
        /// </summary>
        private static bool GetRecalibrationInPpm(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            SingleChoiceParam param = instrumentPage.GetSubParameters().GetSingleChoiceParam("Recalibration unit");
            param.SetValueFromControl();
            return param.Value2 == 0;
        }

        /// <summary>
        /// Reads the advanced peak splitting flag from the selected instrument's page.
        /// </summary>
        private static bool GetAdvancedPeakSplitting(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            BoolParam param = instrumentPage.GetSubParameters().GetBoolParam("Advanced peak splitting");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Reads the intensity threshold from the selected instrument's page.
        /// </summary>
        private static double GetIntensityThreshold(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Intensity threshold");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// The page entry is named "Min score for recalibration" and its value goes into
        /// minScoreForCalibration.
        /// </summary>
        private static double GetMinScoreForCalibration(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Min score for recalibration");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Reads the theoretical isotope correlation from the selected instrument's page.
        /// </summary>
        private static double GetTheorIsotopeCorrelation(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Theoretical isotope correlation");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Reads the isotope time correlation from the selected instrument's page.
        /// </summary>
        private static double GetIsotopeTimeCorrelation(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Isotope time correlation");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Reads the time valley factor from the selected instrument's page.
        /// </summary>
        private static double GetValleyFactor(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Time valley factor");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Index 0 of the centroid unit choice is ppm, so a result of true means ppm.
        /// </summary>
        private static bool GetCentroidMatchTolInPpm(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            SingleChoiceParam param = instrumentPage.GetSubParameters().GetSingleChoiceParam("Centroid match tolerance unit");
            param.SetValueFromControl();
            return param.Value2==0;
        }

        /// <summary>
        /// The tolerance number only; its unit comes from GetCentroidMatchTolInPpm.
        /// </summary>
        private static double GetCentroidMatchTol(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Centroid match tolerance");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Index 0 of the isotope unit choice is ppm, so a result of true means ppm.
        /// </summary>
        private static bool GetIsotopeMatchTolInPpm(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            SingleChoiceParam param = instrumentPage.GetSubParameters().GetSingleChoiceParam("Isotope match tolerance unit");
            param.SetValueFromControl();
            return param.Value2==0;
        }

        /// <summary>
        /// The tolerance number only; its unit comes from GetIsotopeMatchTolInPpm.
        /// </summary>
        private static double GetIsotopeMatchTol(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Isotope match tolerance");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// The "Individual peptide mass tolerance" box is stored as doMassFiltering.
        /// </summary>
        private static bool GetIndividualPeptideMassTolerances(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            BoolParam param = instrumentPage.GetSubParameters().GetBoolParam("Individual peptide mass tolerance");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Minimum peak length in MS1 scans for the selected instrument.
        /// </summary>
        private static int GetMinPeakLength(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            IntParam param = instrumentPage.GetSubParameters().GetIntParam("Min. peak length");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// First-search precursor tolerance. Its unit is given by "Peptide tolerance unit", read in
        /// GetSearchTolInPpm.
        /// </summary>
        private static double GetFirstSearchTol(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("First search peptide tolerance");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// Main-search tolerance. It shares the single unit choice with the first-search tolerance.
        /// </summary>
        private static double GetMainSearchTol(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            DoubleParam param = instrumentPage.GetSubParameters().GetDoubleParam("Main search peptide tolerance");
            param.SetValueFromControl();
            return param.Value2;
        }

        /// <summary>
        /// One unit choice covers both search tolerances: index 0 gives ppm (true), index 1 gives
        /// Da (false).
        /// </summary>
        private static bool GetSearchTolInPpm(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            SingleChoiceParam param = instrumentPage.GetSubParameters().GetSingleChoiceParam("Peptide tolerance unit");
            param.SetValueFromControl();
            return param.Value2 == 0;
        }

        /// <summary>
        /// Converts the four "Intensity determination" options in list order. The reverse
        /// conversion is the integer-returning GetIntensityDetermination overload below.
        /// </summary>
        private static IntensityDetermination GetIntensityDetermination(Parameters parameters)
        {
            var instrumentPage = parameters.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.SetValueFromControl();
            SingleChoiceParam param = instrumentPage.GetSubParameters().GetSingleChoiceParam("Intensity determination");
            param.SetValueFromControl();
            switch (param.Value2)
            {
                case 0:
                    return IntensityDetermination.Maximum;
                case 1:
                    return IntensityDetermination.SumTotal;
                case 2:
                    return IntensityDetermination.SumFwhm;
                case 3:
                    return IntensityDetermination.SumSmoothFwhm;
                default:
                    // Only reachable if the option list gains entries without this switch being
                    // extended.
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Write all properties stored in this class to the parameter file 
        /// </summary>
        public void WriteParameterFile(string mqparFile)
        {
            // Writes the whole model, including the group array set by SetGroupParams.
            mqpar.Write(mqparFile);            
        }

        public void ReadParameterFile(string mqparFile)
        {
            // Replaces mqpar with the object DorleRaParams.Read returns, dropping any unsaved
            // changes in the previous model.
            mqpar = DorleRaParams.Read(mqparFile);
        }

        /// <summary>
        /// Fills a group form from mqpar.groups[groupIndex]. The order matters: the run type, LFQ
        /// mode, digestion mode, toggles and instrument are set before the values that live on
        /// their pages, because those setters look up entries through the currently selected page
        /// or check the toggle's value.
        /// </summary>
        public void SetGroupParamsInGui(int groupIndex, Parameters parameters)
        {
            if (mqpar.groups == null)
            {
                // A model without groups gets a warning dialog and the form is left unchanged.
                MessageBox.Show("Could not set Parameter Groups properly.");
                return;
            }
            // An index past the end returns silently, leaving the form as it was.
            if (groupIndex >= mqpar.groups.Length)
            {
                return;
            }
            // Assumes the stored group is a GroupParams, as SetGroupParams guarantees for arrays
            // it builds.
            GroupParams gp = (GroupParams)mqpar.groups[groupIndex];
            // Setting the run type first selects its page, so the multiplicity and label setters
            // below reach the right page.
            SetLcmsRunType(gp.lcmsRunType, parameters);
            // Reporter-ion and no-calibration quantification runs have no labels to restore here.
            // Their multiplicity, max labeled amino acids and labels are skipped.
            if (gp.lcmsRunType != LcmsRunType.ReporterIon && gp.lcmsRunType != LcmsRunType.QuantificationOnlyNoCalib)
            {
                // Multiplicity comes before the next two setters, because both read the
                // multiplicity page it selects.
                SetMultiplicity(gp.multiplicity, parameters);
                SetMaxLabeledAas(gp.maxLabeledAa, parameters);
                SetLabels(gp.Labels, parameters);
            }
            // Clears the variable modifications and reselects them by name. Unknown names are
            // skipped.
            SetVariableModifications(gp.variableModifications, parameters);

            //Label-free quantification
            SetLfqMode(gp.lfqMode, parameters);
            // "Use normalized ratios" exists only on the Hybrid page, so it is written only when
            // the restored mode is Hybrid.
            if (gp.lfqMode == LfqMode.Hybrid)
            {
                SetUseNormalizedRatios(gp.useNormRatiosForHybridLfq, parameters);
            }
            // With LFQ off, the empty "None" page has none of these entries, so they are skipped.
            if (gp.lfqMode != LfqMode.None)
            {
                // Neighbor counts are written into the Fast LFQ sub-page of the currently selected
                // LFQ page.
                SetLfqAverageNumberOfNeighbors(gp.lfqAvEdgesPerNode, parameters); 
                SetLfqMinNumberOfNeighbors(gp.lfqMinEdgesPerNode, parameters);
                SetFastLfq(gp.fastLfq, parameters);
                SetLfqMinRatioCount(gp.lfqMinRatioCount, parameters);
            }

            //Isobaric labels multiplexing
            if (gp.isobaricLabels.Any())
            {
                // An empty label list leaves the isobaric label selection as built. A non-empty
                // list clears it and reselects by name.
                SetIsobaricLabelModifications(gp.isobaricLabels, parameters);
            }


            //Advanced
            parameters.GetBoolWithSubParams("Separate variable modifications for first search").Value = gp.useVariableModificationsFirstSearch;
            // Writes the first-search modifications only if the toggle assigned just above is on.
            SetFirstSearchVariableModifications(gp.variableModificationsFirstSearch, parameters);

            parameters.GetBoolWithSubParams("Additional var mods for special proteins").Value = gp.hasAdditionalVariableModifications;
            // The next two setters also depend on the toggle assigned on the previous line. Only
            // the first row of each stored list is used.
            SetAdditionalVariableModifications(gp.additionalVariableModifications, parameters);
            SetAdditionalModificationsProteinList(gp.additionalVariableModificationProteins, parameters);

            parameters.GetIntParam("Max. number of modifications per peptide").Value = gp.maxNmods;

            // Selects the digestion page before enzymes are written into it.
            SetEnzymeMode(gp.enzymeMode, parameters);
            // The Unspecific page has no enzyme entry, so enzymes are restored only for the other
            // modes.
            if (gp.enzymeMode != EnzymeMode.Unspecific)
            {
                SetEnzymes(gp.enzymes, parameters);
            }

            // The first-search toggle is assigned before its nested digestion mode and enzymes,
            // which are written only when it is on.
            parameters.GetBoolWithSubParams("Separate enzyme for first search").Value = gp.useEnzymeFirstSearch;
            if (gp.useEnzymeFirstSearch)
            {
                SetEnzymeModeFirstSearch(gp.enzymeModeFirstSearch, parameters);
                if (gp.enzymeModeFirstSearch != EnzymeMode.Unspecific)
                {
                    SetEnzymesFirstSearch(gp.enzymesFirstSearch, parameters);
                }
            }
            // The instrument is selected before its page is filled, so the stored values land on
            // the page of the stored instrument rather than the one shown before.
            SetMsInstrument(gp.msInstrument, parameters);
            // Copies every instrument-specific value, converting unit flags to indices with ppm at
            // 0.
            SetInstrumentSpecificParameters(gp, parameters);

            // The library toggle is assigned before the four library setters, which write only
            // when it is on.
            parameters.GetBoolWithSubParams("Match from file").Value = gp.matchLibraryFromFile;
            SetMatchLibraryTimeTolMin(gp.matchLibraryTimeTolMin, parameters);
            SetMatchLabelTimeTolMin(gp.matchLabelTimeTolMin, parameters);
            SetMatchLibraryMassTolPpm(gp.matchLibraryMassTolPpm, parameters);
            SetMatchLibraryFile(gp.libraryFile, parameters);

            parameters.GetIntParam("Max. missed cleavages").Value = gp.maxMissedCleavages;

            parameters.GetDoubleParam("Min. time").Value = gp.minTime;
            parameters.GetDoubleParam("Max. time").Value = gp.maxTime;
            parameters.GetBoolParam("Cut peaks").Value = gp.slicePeaks;
            // ToIndex converts the stored MatchType back to the choice index.
            parameters.GetSingleChoiceParam("Match type").Value = ToIndex(gp.GetMatchType());
            // Pushes every assigned value to the controls in one pass after all pages are
            // selected.
            parameters.UpdateControlsFromValue();
        }

        /// <summary>
        /// Writes the library path only when "Match from file" is already on; otherwise the value
        /// is not kept in the form.
        /// </summary>
        private static void SetMatchLibraryFile(string value, Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            if (matchLibraryParam.Value)
            {
                FileParam matchLibraryFile = matchLibraryParam.GetSubParameters().GetFileParam("Library file");
                matchLibraryFile.Value = value;
            }
        }

        /// <summary>
        /// Writes the mass tolerance only when the library toggle is on.
        /// </summary>
        private static void SetMatchLibraryMassTolPpm(double value, Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            if (matchLibraryParam.Value)
            {
                DoubleParam massTol = matchLibraryParam.GetSubParameters().GetDoubleParam("Mass tolerance [ppm]");
                massTol.Value = value;
            }
        }

        /// <summary>
        /// Writes the library time tolerance only when the library toggle is on.
        /// </summary>
        private static void SetMatchLibraryTimeTolMin(double value, Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            if (matchLibraryParam.Value)
            {
                DoubleParam timeTol = matchLibraryParam.GetSubParameters().GetDoubleParam("Time tolerance [min]");
                timeTol.Value = value;
            }
        }

        /// <summary>
        /// Writes the label time tolerance only when the library toggle is on.
        /// </summary>
        private static void SetMatchLabelTimeTolMin(double value, Parameters parameters)
        {
            BoolWithSubParams matchLibraryParam = parameters.GetBoolWithSubParams("Match from file");
            if (matchLibraryParam.Value)
            {
                DoubleParam timeTol = matchLibraryParam.GetSubParameters().GetDoubleParam("Time tolerance for label [min]");
                timeTol.Value = value;
            }
        }

        /// <summary>
        /// Selects the page by the instrument's Index. That index has to be its position in
        /// AllInstruments for the page to match.
        /// </summary>
        private static void SetMsInstrument(MsInstrument value, Parameters param)
        {
            var instrumentPage = param.GetSingleChoiceWithSubParams("Instrument type");
            instrumentPage.Value = value.Index;
            // Updating the control right away lets the page for this instrument be current before
            // SetInstrumentSpecificParameters writes into it.
            instrumentPage.UpdateControlFromValue();
        }

        /// <summary>
        /// Copies every instrument-page value from the group. Each true unit flag becomes index 0
        /// (ppm) and false becomes 1 (Da).
        /// </summary>
        private static void SetInstrumentSpecificParameters(GroupParams gp, Parameters param)
        {
            var instrumentPage = param.GetSingleChoiceWithSubParams("Instrument type");
            // The page is fetched once, so every assignment below goes to the same instrument's
            // page.
            Parameters instrumentSpecificParameters = instrumentPage.GetSubParameters();
            instrumentSpecificParameters.GetDoubleParam("First search peptide tolerance").Value = gp.firstSearchTol;
            instrumentSpecificParameters.GetDoubleParam("Main search peptide tolerance").Value = gp.mainSearchTol;
            // For example, searchTolInPpm = true selects index 0, "ppm".
            instrumentSpecificParameters.GetSingleChoiceParam("Peptide tolerance unit").Value = gp.searchTolInPpm ? 0 : 1;
            instrumentSpecificParameters.GetIntParam("Min. peak length").Value = gp.minPeakLen;
            instrumentSpecificParameters.GetBoolParam("Individual peptide mass tolerance").Value = gp.doMassFiltering;
            instrumentSpecificParameters.GetDoubleParam("Isotope match tolerance").Value = gp.isotopeMatchTol;
            instrumentSpecificParameters.GetDoubleParam("Centroid match tolerance").Value = gp.centroidMatchTol;
            instrumentSpecificParameters.GetDoubleParam("Time valley factor").Value = gp.valleyFactor;
            instrumentSpecificParameters.GetDoubleParam("Isotope time correlation").Value = gp.isotopeTimeCorrelation;
            instrumentSpecificParameters.GetDoubleParam("Theoretical isotope correlation").Value = gp.theorIsotopeCorrelation;
            instrumentSpecificParameters.GetSingleChoiceParam("Recalibration unit").Value = gp.recalibrationInPpm ? 0 : 1;

            instrumentSpecificParameters.GetDoubleParam("Min score for recalibration").Value = gp.minScoreForCalibration;
            instrumentSpecificParameters.GetBoolParam("Intensity dependent calibration").Value = gp.intensityDependentCalibration;
            instrumentSpecificParameters.GetBoolParam("Advanced peak splitting").Value = gp.advancedPeakSplitting;
            instrumentSpecificParameters.GetDoubleParam("Intensity threshold").Value = gp.intensityThreshold;
            instrumentSpecificParameters.GetBoolParam("Use MS1 centroids").Value = gp.useMs1Centroids;
            instrumentSpecificParameters.GetBoolParam("Use MS2 centroids").Value = gp.useMs2Centroids;
            instrumentSpecificParameters.GetSingleChoiceParam("Isotope match tolerance unit").Value = gp.isotopeMatchTolInPpm ? 0 : 1;
            instrumentSpecificParameters.GetSingleChoiceParam("Centroid match tolerance unit").Value = gp.centroidMatchTolInPpm ? 0 : 1;
            instrumentSpecificParameters.GetIntParam("Max. charge").Value = gp.maxCharge;

            // Converted by the enum-to-index overload so it matches the four-option list order.
            instrumentSpecificParameters.GetSingleChoiceParam("Intensity determination").Value = GetIntensityDetermination(gp.intensityDetermination);
        }

        /// <summary>
        /// Inverse of the option-to-enum switch above. For example, SumFwhm gives 2, "Sum FWHM".
        /// </summary>
        private static int GetIntensityDetermination(IntensityDetermination intensityDetermination)
        {
            switch (intensityDetermination)
            {
                case IntensityDetermination.Maximum:
                    return 0;
                case IntensityDetermination.SumTotal:
                    return 1;
                case IntensityDetermination.SumFwhm:
                    return 2;
                case IntensityDetermination.SumSmoothFwhm:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// check consistency of parameters
        /// </summary>
        public bool ValidateParams()
        {
            // Returns true for every model state.
            return true;
        }
        #endregion

        #endregion

        #endregion

        #region Optional Features Query

        /// <summary>
        /// Library browser is offered only in the LEADING_EDGE build.
        /// </summary>
        public bool HasLibraryBrowser
        {
            get { return BuildType.versionType == VersionType.LEADING_EDGE; }
        }
        /// <summary>
        /// These flags are constants in every build, except HasQc, which follows the build type.
        /// </summary>
        public bool HasAndromedaConfig
        {
            get { return true; }
        }
        /// <summary>
        /// QC is tied to the LEADING_EDGE build like the library browser.
        /// </summary>
        public bool HasQc
        {
            get { return BuildType.versionType == VersionType.LEADING_EDGE; }
        }
        public bool HasPeptideMasses
        {
            get { return true; }
        }
        /// <summary>
        /// Small-molecule masses are not offered by this model.
        /// </summary>
        public bool HasSmallMoleculeMasses
        {
            get { return false; }
        }
        public bool HasViewer
        {
            get { return true; }
        }

        #endregion

        #region Other Forms

        /// <summary>
        /// A new browser control is created on each call.
        /// </summary>
        public Control GetLibraryBrowser()
        {
            return new LibraryBrowser();
        }

        /// <summary>
        /// The file filter comes from RawFileUtil.
        /// </summary>
        public string GetFileDialogFilter()
        {
            return RawFileUtil.GetFileDialogFilter();
        }

        /// <summary>
        /// Returns null as the name extension.
        /// </summary>
        public string GetNameExtension()
        {
            return null;
        }

        /// <summary>
        /// Checks each suffix's raw-file reader. The first one not installed sets errMsg to its
        /// install message and stops the check. An empty sequence passes, leaving errMsg unchanged.
        /// </summary>
        public bool ValidSuffix(IEnumerable<string> suffixes, ref string errMsg)
        {
            foreach (string suffix in suffixes)
            {
                // Gets a reader instance for the suffix and asks whether it is installed.
                RawFile rawFile = RawFileUtil.GetInstanceFromSuffix(suffix);
                if (!rawFile.IsInstalled)
                {
                    errMsg = rawFile.InstallMessage;
                    return false;
                }
            }
            // Reached only when every suffix reported an installed reader.
            return true;
        }
        #endregion

        public BitmapSource GetIcon()
        {
            // Loads the icon from the assembly resources on each call.
            return WpfUtils.LoadBitmap(global::ObdaLio.Properties.Resources.mq64);
        }

        #region Private Methods

        #region Parameter Getter

        /// <summary>
        /// Returns selected names via SelectedValues2, without syncing from the control first.
        /// </summary>
        private static string[] GetFixedModifications(Parameters parameters)
        {
            return parameters.GetMultiChoiceParam("Fixed modifications").SelectedValues2;
        }

        /// <summary>
        /// Syncs the match-between-runs toggle, then reads its FDR sub-box only if it is on;
        /// otherwise false.
        /// </summary>
        private static bool GetMatchBetweenRunsFdr(Parameters parameters)
        {
            BoolWithSubParams matchBetweenRunsGroup = parameters.GetBoolWithSubParams("Match between runs");
            matchBetweenRunsGroup.SetValueFromControl();
            if (matchBetweenRunsGroup.Value)
            {
                BoolParam param = matchBetweenRunsGroup.GetSubParameters().GetBoolParam("Match between runs FDR");
                param.SetValueFromControl();
                return param.Value;
                
            }
            return false;
        }

        /// <summary>
        /// Returns the chosen FASTA paths unsorted. UpdateParameters sorts them after storing.
        /// </summary>
        private static string[] GetFastaFiles(Parameters parameters)
        {
            return parameters.GetMultiFileParam("Fasta files").Value2;
        }
        #endregion

        #region Param Setter

        /// <summary>
        /// Writes "Max. labeled AAs" only when the multiplicity index is not 0, because the
        /// multiplicity-1 page has no such entry. The run type and multiplicity must already be
        /// set.
        /// </summary>
        private static void SetMaxLabeledAas(int value, Parameters parameters)
        {
            var lab = parameters.GetSingleChoiceWithSubParams("Type");
            // Looks up "Multiplicity" on the page of the currently selected run type.
            SingleChoiceWithSubParams mul = lab.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            if (mul.Value != 0)
            {
                IntParam maxLabaac = mul.GetSubParameters().GetIntParam("Max. labeled AAs");
                maxLabaac.Value = value;
            }
        }

        /// <summary>
        /// Converts a multiplicity to its choice index. For example, 3 gives index 2. The control
        /// is updated right away so later setters see this page.
        /// </summary>
        private static void SetMultiplicity(byte value, Parameters parameters)
        {
            var lab = parameters.GetSingleChoiceWithSubParams("Type");
            SingleChoiceWithSubParams mul = lab.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            mul.Value = value - 1;
            mul.UpdateControlFromValue();
        }

        /// <summary>
        /// Set anything related to Labels
        /// </summary>
        private static void SetLabels(string[][] labels, Parameters parameters)
        {
            var lab = parameters.GetSingleChoiceWithSubParams("Type");
            SingleChoiceWithSubParams mul = lab.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            // The "Labels" entry is cast to Ms1LabelParam, the type built by
            // CreateMultiplicityParam.
            Ms1LabelParam labelsParam = (Ms1LabelParam)mul.GetSubParameters().GetParam("Labels");
            labelsParam.SetLabels(labels);
        }

        /// <summary>
        /// Maps the run type to its index in lcmsRunTypes and refreshes the control. Values not
        /// listed in the switch leave the index as it was.
        /// </summary>
        private static void SetLcmsRunType(LcmsRunType value, Parameters parameters)
        {
            var lab = parameters.GetSingleChoiceWithSubParams("Type");
            switch (value)
            {
                case LcmsRunType.Standard:
                    lab.Value = 0;
                    break;
                case LcmsRunType.ReporterIon:
                    lab.Value = 1;
                    break;

                case LcmsRunType.AllIonFragmentation:
                    lab.Value = 2;
                    break;
                case LcmsRunType.QuantificationOnly:
                    lab.Value = 3;
                    break;
                case LcmsRunType.QuantificationOnlyNoCalib:
                    // Index 4 is set for the no-calibration quantification type.
                    lab.Value = 4;
                    break;
            }
            lab.UpdateControlFromValue();
        }

        /// <summary>
        /// Assigns the stored value as the selected cross linker.
        /// </summary>
        private static void SetCrossLinkers(string value, Parameters parameters)
        {
            SingleChoiceParam crosslinker = parameters.GetSingleChoiceParam("Cross linker");
            crosslinker.SelectedValue = value;
        }

        /// <summary>
        /// Uses only the first row of the stored list, matching GetAdditionalVariableModifications,
        /// which returns at most one row. Writes only when the toggle is already on.
        /// </summary>
        private static void SetAdditionalVariableModifications(IList<string[]> value, Parameters parameters)
        {
            BoolWithSubParams varMods = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            if (varMods.Value)
            {
                MultiChoiceParam addVarModsSelector = varMods.GetSubParameters().GetMultiChoiceParam("Additional variable modifications");
                // An empty list selects nothing.
                if (value.Count > 0)
                {
                    foreach (string mod in value[0])
                    {
                        TrySelect(addVarModsSelector, mod);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the first-search digestion mode to its index on the nested choice. An unknown enum
        /// value throws.
        /// </summary>
        private static void SetEnzymeModeFirstSearch(EnzymeMode value, Parameters parameters)
        {
            BoolWithSubParams useFirstEnzymes = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            SingleChoiceWithSubParams mode = useFirstEnzymes.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            switch (value)
            {
                case EnzymeMode.Specific:
                    mode.Value = 0;
                    break;
                case EnzymeMode.SemiSpecificNterm:
                    mode.Value = 1;
                    break;
                case EnzymeMode.SemiSpecificCterm:
                    mode.Value = 2;
                    break;
                case EnzymeMode.Semispecific:
                    mode.Value = 3;
                    break;
                case EnzymeMode.Unspecific:
                    mode.Value = 4;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Selects stored first-search enzymes on the nested digestion page. Names not in the list
        /// are skipped, and a null list changes nothing.
        /// </summary>
        private static void SetEnzymesFirstSearch(IEnumerable<string> value, Parameters parameters)
        {
            BoolWithSubParams useFirstEnzymes = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            SingleChoiceWithSubParams mode = useFirstEnzymes.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            MultiChoiceParam enzymes = mode.GetSubParameters().GetMultiChoiceParam("Enzyme");
            if (value != null)
            {
                foreach (string enzyme in value)
                {
                    TrySelect(enzymes, enzyme);
                }
            }
        }

        /// <summary>
        /// Uses only the first row of stored protein names, the single row
        /// GetAdditionalModificationsProteinList produces.
        /// </summary>
        private static void SetAdditionalModificationsProteinList(IList<string[]> value, Parameters parameters)
        {
            BoolWithSubParams varMods = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            if (varMods.Value)
            {
                MultiStringParam modProteins = varMods.GetSubParameters().GetMultiStringParam("Special proteins");
                if (value.Count > 0)
                {
                    modProteins.Value = value[0];
                }
            }
        }

        /// <summary>
        /// Looks for the box on the current LFQ page. The caller invokes this only when that page
        /// is Hybrid.
        /// </summary>
        private static void SetUseNormalizedRatios(bool value, Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            BoolParam param = lfqMode.GetSubParameters().GetBoolParam("Use normalized ratios");
            param.Value = value;
        }

        /// <summary>
        /// Writes the ratio count on the current LFQ page; the mode must already be set.
        /// </summary>
        private static void SetLfqMinRatioCount(int value, Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            IntParam param = lfqMode.GetSubParameters().GetIntParam("LFQ min. ratio count");
            param.Value = value;
        }

        /// <summary>
        /// Sets the Fast LFQ toggle on the current LFQ page.
        /// </summary>
        private static void SetFastLfq(bool value, Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            BoolWithSubParams param = lfqMode.GetSubParameters().GetBoolWithSubParams("Fast LFQ");
            param.Value = value;
        }

        /// <summary>
        /// Writes into the Fast LFQ sub-page of the current LFQ page.
        /// </summary>
        private static void SetLfqMinNumberOfNeighbors(int value, Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            BoolWithSubParams fast = lfqMode.GetSubParameters().GetBoolWithSubParams("Fast LFQ");
            IntParam param = fast.GetSubParameters().GetIntParam("LFQ min. number of neighbors");
            param.Value = value;
        }

        /// <summary>
        /// Writes the average neighbor count next to the minimum, under Fast LFQ.
        /// </summary>
        private static void SetLfqAverageNumberOfNeighbors(int value, Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            BoolWithSubParams fast = lfqMode.GetSubParameters().GetBoolWithSubParams("Fast LFQ");
            IntParam param = fast.GetSubParameters().GetIntParam("LFQ average number of neighbors");
            param.Value = value;
        }

        /// <summary>
        /// Maps LfqMode to its index: None 0, Lfq 1, Hybrid 2. The control is updated so the
        /// matching page becomes current for later setters.
        /// </summary>
        private static void SetLfqMode(LfqMode value, Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            switch (value)
            {
                case LfqMode.None:
                    lfqMode.Value = 0;
                    break;
                case LfqMode.Lfq:
                    lfqMode.Value = 1;
                    break;
                case LfqMode.Hybrid:
                    lfqMode.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            lfqMode.UpdateControlFromValue();
        }

        /// <summary>
        /// Maps EnzymeMode to its index on the top-level digestion choice and refreshes the control
        /// so its enzyme page is current.
        /// </summary>
        private static void SetEnzymeMode(EnzymeMode value, Parameters parameters)
        {
            SingleChoiceWithSubParams mode = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            switch (value)
            {
                case EnzymeMode.Specific:
                    mode.Value = 0;
                    break;
                case EnzymeMode.SemiSpecificNterm:
                    mode.Value = 1;
                    break;
                case EnzymeMode.SemiSpecificCterm:
                    mode.Value = 2;
                    break;
                case EnzymeMode.Semispecific:
                    mode.Value = 3;
                    break;
                case EnzymeMode.Unspecific:
                    mode.Value = 4;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            mode.UpdateControlFromValue();
        }

        /// <summary>
        /// Clears the enzyme selection on the current digestion page, then reselects by name.
        /// Unknown names are skipped.
        /// </summary>
        private static void SetEnzymes(IEnumerable<string> value, Parameters parameters)
        {
            SingleChoiceWithSubParams mode = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            MultiChoiceParam enzymes = mode.GetSubParameters().GetMultiChoiceParam("Enzyme");
            enzymes.Clear();
            if (value != null)
            {
                foreach (string enzyme in value)
                {
                    TrySelect(enzymes, enzyme);
                }
            }
        }

        /// <summary>
        /// Clears, then reselects each stored modification by name. A null list leaves nothing
        /// selected.
        /// </summary>
        private static void SetVariableModifications(IEnumerable <string> value, Parameters parameters)
        {
            MultiChoiceParam varMods = parameters.GetMultiChoiceParam("Variable modifications");
            varMods.Clear();
            if (value != null)
            {
                foreach (string mod in value)
                {
                    TrySelect(varMods, mod);
                }
            }
        }

        /// <summary>
        /// Finds "Isobaric labels" on the current run type's page; the caller sets the run type
        /// first.
        /// </summary>
        private static void SetIsobaricLabelModifications(IEnumerable <string> value, Parameters parameters)
        {
            var lab = parameters.GetSingleChoiceWithSubParams("Type");

            MultiChoiceParam isobaricLabels = lab.GetSubParameters().GetMultiChoiceParam("Isobaric labels");
            isobaricLabels.Clear();
            if (value != null)
            {
                foreach (string mod in value)
                {
                    TrySelect(isobaricLabels, mod);
                }
            }
        }

        /// <summary>
        /// Writes the first-search selection only when its toggle is on. Clears it first, then
        /// reselects the stored names.
        /// </summary>
        private static void SetFirstSearchVariableModifications(IEnumerable <string> value, Parameters parameters)
        {
            BoolWithSubParams secondaryMods = parameters.GetBoolWithSubParams("Separate variable modifications for first search");
            if (secondaryMods.Value)
            {
                MultiChoiceParam firstSearchMods = secondaryMods.GetSubParameters().GetMultiChoiceParam("Variable modifications for first search");
                firstSearchMods.Clear();
                foreach (string s in value)
                {
                    TrySelect(firstSearchMods, s);
                }
            }
        }

        /// <summary>
        /// Writes the FDR box only when match between runs is on.
        /// </summary>
        private static void SetMatchBetweenRunsFdr(bool value, Parameters parameters)
        {
            BoolWithSubParams matchBetweenRunsGroup = parameters.GetBoolWithSubParams("Match between runs");
            if (matchBetweenRunsGroup.Value)
            {
                BoolParam param = matchBetweenRunsGroup.GetSubParameters().GetBoolParam("Match between runs FDR");
                param.Value = value;
            }
        }

        /// <summary>
        /// Returns the selected modification names when the restriction toggle is on, otherwise an
        /// empty array.
        /// </summary>
        private static string[] GetRestrictMods(Parameters parameters)
        {
            BoolWithSubParams restrictMods = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            restrictMods.SetValueFromControl();
            if (restrictMods.Value)
            {
                MultiChoiceParam mods = restrictMods.GetSubParameters().GetMultiChoiceParam("Modifications used in protein quantification");
                mods.SetValueFromControl();
                return mods.SelectedValues;
            }
            return new string[0];
        }

        /// <summary>
        /// Adds stored names to the quantification modification selection when the toggle is on.
        /// Unknown names are skipped.
        /// </summary>
        private static void SetRestrictMods(IEnumerable <string> value, Parameters parameters)
        {
            BoolWithSubParams restrictMods = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            if (restrictMods.Value)
            {
                MultiChoiceParam mods = restrictMods.GetSubParameters().GetMultiChoiceParam("Modifications used in protein quantification");
                if (value != null)
                {
                    foreach (string s in value)
                    {
                        TrySelect(mods, s);
                    }
                }
            }
        }

        /// <summary>
        /// true gives index 0, false gives index 1; the inverse of the comparison in
        /// UpdateParameters.
        /// </summary>
        private static void SetUseNormRatiosForOccupancy(bool value, Parameters parameters)
        {
            SingleChoiceParam useNormRatiosForOccupancy = parameters.GetSingleChoiceParam("Use for occupancies");
            useNormRatiosForOccupancy.Value = value ? 0 : 1;
        }

        /// <summary>
        /// Maps QuantMode to its list index: All 0, Razor 1, Unique 2.
        /// </summary>
        private static void SetQuantMode(QuantMode value, Parameters parameters)
        {
            SingleChoiceParam useBestPeptides = parameters.GetSingleChoiceParam("Peptides for quantification");
            switch (value)
            {
                case QuantMode.All:
                    useBestPeptides.Value = 0;
                    break;
                case QuantMode.Razor:
                    useBestPeptides.Value = 1;
                    break;
                case QuantMode.Unique:
                    useBestPeptides.Value = 2;
                    break;
                default:
                    throw new Exception("Impossible.");
            }
        }

        /// <summary>
        /// Restores per-analyzer MS/MS settings by building the same prefixed names
        /// GetGlobalParameters used. Unit flags become index 1 for ppm and 0 for Da on these pages.
        /// </summary>
        private static void SetMsmsParams(IDictionary<string, FragmentSpectrumSettings> msmsParams, Parameters parameters)
        {
            // The dictionary must hold exactly one entry per analyzer; otherwise a warning is
            // shown and nothing is set.
            if (msmsParams.Count == 0 || msmsParams.Count != MsmsMassAnalyzer.AllMassAnalyzers.Length)
            {
                MessageBox.Show(string.Format("Cannot set MS/MS properties for any analyzer."), "Warning");
                return;
            }
            foreach (MsmsMassAnalyzer analyzer in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                // An analyzer missing from an otherwise full dictionary gets its own warning and
                // is skipped; the others are still set.
                if (!msmsParams.ContainsKey(analyzer.Name))
                {
                    MessageBox.Show(string.Format("Can not set MS/MS properties for {0} analyzer.", analyzer.Name), "Warning");
                    continue;
                }
                FragmentSpectrumSettings fss = msmsParams[analyzer.Name];
                parameters.GetDoubleParam(analyzer.Name + " MS/MS match tolerance").Value = fss.MatchTolerance;
                parameters.GetDoubleParam(analyzer.Name + " MS/MS de novo tolerance").Value = fss.DeNovoTolerance;
                parameters.GetDoubleParam(analyzer.Name + " MS/MS deisotoping tolerance").Value = fss.DeisotopeTolerance;
                
                // These pages put "ppm" at index 1, the reverse of the instrument pages.
                parameters.GetSingleChoiceParam(analyzer.Name + " MS/MS match tolerance unit").Value = fss.MatchToleranceInPpm ? 1 : 0 ;
                parameters.GetSingleChoiceParam(analyzer.Name + " MS/MS de novo tolerance unit").Value = fss.DeNovoToleranceInPpm ? 1 : 0;
                parameters.GetSingleChoiceParam(analyzer.Name + " MS/MS deisotoping tolerance unit").Value = fss.DeisotopeToleranceInPpm ? 1 : 0;
                
                parameters.GetIntParam(analyzer.Name + " top peaks per 100 Da").Value = fss.Topx;
                parameters.GetBoolParam(analyzer.Name + " de-isotoping").Value = fss.Deisotope;
                parameters.GetBoolParam(analyzer.Name + " higher charges").Value = fss.HigherCharges;
                parameters.GetBoolParam(analyzer.Name + " water loss").Value = fss.IncludeWater;
                parameters.GetBoolParam(analyzer.Name + " ammonia loss").Value = fss.IncludeAmmonia;
                parameters.GetBoolParam(analyzer.Name + " dependent losses").Value = fss.DependentLosses;
                parameters.GetBoolParam(analyzer.Name + " recalibration").Value = fss.Recalibration;
            }
        }

        /// <summary>
        /// Maps the stored decoy keyword back to its index, comparing in lowercase. For example,
        /// "Randomize" gives 1.
        /// </summary>
        private static void SetRandomize(string value, Parameters parameters)
        {
            SingleChoiceParam randomize = parameters.GetSingleChoiceParam("Decoy mode");
            // A null keyword leaves the choice as built and shows a warning naming the parameter.
            if (value == null)
            {
                MessageBox.Show(string.Format("Parameter {0} was not set properly", randomize.Name), "Warning");
                return;
            }
            switch (value.ToLower())
            {
                case "revert":
                    randomize.Value = 0;
                    break;
                case "randomize":
                    randomize.Value = 1;
                    break;
                case "reward":
                    randomize.Value = 2;
                    break;
                default:
                    // Any keyword outside the three known ones throws.
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Clears, then reselects stored fixed modifications by name. A null list leaves nothing
        /// selected.
        /// </summary>
        private static void SetFixedModifications(IEnumerable <string> value, Parameters parameters)
        {
            MultiChoiceParam fixedModifications = parameters.GetMultiChoiceParam("Fixed modifications");
            fixedModifications.Clear();
            if (value != null)
            {
                foreach (string mod in value)
                {
                    TrySelect(fixedModifications, mod);
                }
            }
        }

        #endregion

        /// <summary>
        /// Adds stored names to the "Modifications" selection only when mass difference search is
        /// on.
        /// </summary>
        private static void SetMassDifferenceMods(IEnumerable<string> value, Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Mass difference search");
            if (res.Value)
            {
                MultiChoiceParam var = res.GetSubParameters().GetMultiChoiceParam("Modifications");
                foreach (string mod in value)
                {
                    TrySelect(var, mod);
                }
            }
        }
        #endregion

        /// <summary>
        /// Writes the de novo box only when de novo sequencing is on.
        /// </summary>
        private static void SetDeNovoVarMods(bool value, Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("De-novo sequencing");
            if (res.Value)
            {
                BoolParam var = res.GetSubParameters().GetBoolParam("Include variable modifications");
                var.Value = value;
            }
        }

        /// <summary>
        /// Writes the dependent-peptide FDR only when that toggle is on.
        /// </summary>
        private static void SetDpiFdr(double value, Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Dependent peptides");
            if (res.Value)
            {
                DoubleParam dp = res.GetSubParameters().GetDoubleParam("FDR");
                dp.Value = value;
            }
        }

        /// <summary>
        /// Writes the dependent-peptide mass bin only when that toggle is on.
        /// </summary>
        private static void SetDpiMassBin(double value, Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Dependent peptides");
            if (res.Value)
            {
                DoubleParam var = res.GetSubParameters().GetDoubleParam("Mass bin size [Da]");
                var.Value = value;
            }
        }

        /// <summary>
        /// Writes "Log fit" only when iBAQ is on.
        /// </summary>
        private static void SetIbaqLogFit(bool value, Parameters parameters)
        {
            BoolWithSubParams ibaq = parameters.GetBoolWithSubParams("iBAQ");
            if (ibaq.Value)
            {
                BoolParam fit = ibaq.GetSubParameters().GetBoolParam("Log fit");
                fit.Value = value;
            }
        }

        /// <summary>
        /// The three match-between-runs setters write their sub-values only when matching is on.
        /// </summary>
        private static void SetMatchingTimeWindow(double value, Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Match between runs");
            if (res.Value)
            {
                DoubleParam dp = res.GetSubParameters().GetDoubleParam("Match time window [min]");
                dp.Value = value;
            }
        }
        /// <summary>
        /// Writes the unidentified-feature box under the same condition.
        /// </summary>
        private static void SetMatchUnidentifiedFeatures(bool value, Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Match between runs");
            if (res.Value)
            {
                BoolParam bp = res.GetSubParameters().GetBoolParam("Match unidentified features");
                bp.Value = value;
            }
        }
        /// <summary>
        /// Writes the alignment window under the same condition.
        /// </summary>
        private static void SetAlignmentTimeWindow(double value, Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Match between runs");
            if (res.Value)
            {
                DoubleParam dp = res.GetSubParameters().GetDoubleParam("Alignment time window [min]");
                dp.Value = value;
            }
        }

        #region Selection helpers

        /// <summary>
        /// Returns the index of the first entry whose lowercased name equals the second argument,
        /// or 0 when none does. Only the list side is lowercased, so the argument must already be
        /// lowercase. For example, ["LysC", "Trypsin/P"] with "trypsin/p" gives 1.
        /// </summary>
        internal static int GetSelectedEnzyme(IList<string> enzymes, string trypsinP)
        {
            for (int i = 0; i < enzymes.Count; i++)
            {
                if (enzymes[i].ToLower().Equals(trypsinP))
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Default selection for modifications: indices accepted for {"Oxidation", "M"} plus those
        /// accepted for {"N", "Acetyl", "Protein"}, concatenated and passed through
        /// ArrayUtils.UniqueValues.
        /// </summary>
        public static int[] GetSelectedIndices(string[] mods)
        {
            int[] oxidationIndices = GetSelectIndices(mods, new[] { "Oxidation", "M" });
            int[] acetylIndices = GetSelectIndices(mods, new[] { "N", "Acetyl", "Protein" });
            return ArrayUtils.UniqueValues(ArrayUtils.Concat(oxidationIndices, acetylIndices));
        }

        /// <summary>
        /// Returns the positions of every item that StringUtils.ContainsAll accepts for the given
        /// strings, in list order. An empty set of strings returns an empty array before the scan.
        /// </summary>
        public static int[] GetSelectIndices(string[] list, IEnumerable<string> strings)
        {
            if (!strings.Any())
            {
                return new int[0];
            }
            List<int> indices = new List<int>();
            for (int i = 0; i < list.Length; i++)
            {
                string item = list[i];
                if (StringUtils.ContainsAll(item, strings))
                {
                    indices.Add(i);
                }
            }
            return indices.ToArray();
        }

        /// <summary>
        /// Selects the first value equal to str ignoring case. If nothing matches, the selector is
        /// left unchanged without an error. For example, "abc" selects a value "ABC". Selection is
        /// added through AddSelectedIndex, one index per call.
        /// </summary>
        public static void TrySelect(MultiChoiceParam selector, string str)
        {
            int index = -1;
            for (int i = 0; i < selector.Values.Count; i++)
            {
                string value = selector.Values[i];
                if (value.ToLower().Equals(str.ToLower()))
                {
                    index = i;
                    break;
                }
            }
            if (index != -1)
            {
                selector.AddSelectedIndex(index);
            }
        }

        #endregion

        #region Group parameter getter

        /// <summary>
        /// Writes the inverse of value into the discard box, and only when the restriction toggle
        /// is on. For example, value true leaves the box unchecked.
        /// </summary>
        private static void SetUseCounterparts(bool value, Parameters parameters)
        {
            BoolWithSubParams restrictMods = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            if (restrictMods.Value)
            {
                BoolParam discard = restrictMods.GetSubParameters().GetBoolParam("Discard unmodified counterpart peptides");
                discard.Value = !value;
            }
        }

        /// <summary>
        /// The model flag is the negation of the discard box: checked gives false. With the
        /// restriction toggle off the result is false.
        /// </summary>
        private static bool GetUseCounterparts(Parameters parameters)
        {
            BoolWithSubParams restrictMods = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            restrictMods.SetValueFromControl();
            if (restrictMods.Value)
            {
                BoolParam discard = restrictMods.GetSubParameters().GetBoolParam("Discard unmodified counterpart peptides");
                discard.SetValueFromControl();
                return !discard.Value;
            }
            return false;
        }

        /// <summary>
        /// Reporter-ion and no-calibration quantification runs count as multiplicity 1. Otherwise
        /// the multiplicity choice index is shifted by one, so index 1 gives 2.
        /// </summary>
        internal static byte GetMultiplicity(Parameters parameters)
        {
            LcmsRunType runType = GetLcmsRunType(parameters);
            if (runType == LcmsRunType.ReporterIon || runType == LcmsRunType.QuantificationOnlyNoCalib)
            {
                return 1;
            }
            // The run type and the multiplicity choice are synced in order so the page read
            // belongs to the current run type.
            SingleChoiceWithSubParams lab = parameters.GetSingleChoiceWithSubParams("Type");
            lab.SetValueFromControl();
            SingleChoiceWithSubParams mul = lab.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            mul.SetValueFromControl();
            return (byte)(mul.Value + 1);
        }

        /// <summary>
        /// Returns the label names for state ind on the current multiplicity page, or an empty
        /// array for run types without labels.
        /// </summary>
        internal static string[] GetLabels(int ind, Parameters parameters)
        {
            LcmsRunType runType = GetLcmsRunType(parameters);
            if (runType == LcmsRunType.ReporterIon || runType == LcmsRunType.QuantificationOnlyNoCalib)
            {
                return new string[0];
            }
            SingleChoiceWithSubParams lab = parameters.GetSingleChoiceWithSubParams("Type");
            lab.SetValueFromControl();
            SingleChoiceWithSubParams mul = lab.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            mul.SetValueFromControl();
            Ms1LabelParam labelsParam = (Ms1LabelParam)mul.GetSubParameters().GetParam("Labels");
            labelsParam.SetValueFromControl();
            // Ms1LabelParam provides the labels for one state by index; GetGroupParams calls this
            // for each state in turn.
            return labelsParam.GetLabels(ind);
        }

        /// <summary>
        /// Syncs the Type choice and maps its index to LcmsRunType (0 Standard, 1 ReporterIon, 2
        /// AllIonFragmentation, 3 QuantificationOnly, 4 QuantificationOnlyNoCalib). Other indices
        /// throw.
        /// </summary>
        private static LcmsRunType GetLcmsRunType(Parameters parameters)
        {
            SingleChoiceWithSubParams lab = parameters.GetSingleChoiceWithSubParams("Type");
            lab.SetValueFromControl();
            switch (lab.Value)
            {
                case 0:
                    return LcmsRunType.Standard;
                case 1:
                    return LcmsRunType.ReporterIon;
                case 2:
                    return LcmsRunType.AllIonFragmentation;
                case 3:
                    return LcmsRunType.QuantificationOnly;
                case 4:
                    return LcmsRunType.QuantificationOnlyNoCalib;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Returns 0 for run types without a multiplicity page and for multiplicity 1, whose page
        /// lacks the entry; otherwise the entry's value.
        /// </summary>
        private static int GetMaxLabeledAas(Parameters parameters)
        {
            LcmsRunType runType = GetLcmsRunType(parameters);
            if (runType == LcmsRunType.ReporterIon || runType == LcmsRunType.QuantificationOnlyNoCalib)
            {
                return 0;
            }
            SingleChoiceWithSubParams lab = parameters.GetSingleChoiceWithSubParams("Type");
            lab.SetValueFromControl();
            SingleChoiceWithSubParams mul = lab.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            mul.SetValueFromControl();
            if (mul.Value == 0)
            {
                return 0;
            }
            IntParam maxLabaac = mul.GetSubParameters().GetIntParam("Max. labeled AAs");
            return maxLabaac.Value2;
        }

        /// <summary>
        /// Indexes AllInstruments by the choice's Value2. The choice list and the instrument array
        /// share their order, so index i is instrument i.
        /// </summary>
        public static MsInstrument GetInstrumentType(Parameters parameters)
        {
            return MsInstrument.AllInstruments[parameters.GetSingleChoiceWithSubParams("Instrument type").Value2];
        }

        /// <summary>
        /// Syncs the cross-linker choice and returns the selected value rather than the index.
        /// </summary>
        private static string GetCrossLinker(Parameters parameters)
        {
            SingleChoiceParam crosslinker = parameters.GetSingleChoiceParam("Cross linker");
            crosslinker.SetValueFromControl();
            return crosslinker.SelectedValue;
        }

        /// <summary>
        /// Returns a one-row jagged array of selected names when the toggle is on, or a zero-row
        /// array when it is off. SetAdditionalVariableModifications reads only that first row back.
        /// </summary>
        private static string[][] GetAdditionalVariableModifications(Parameters parameters)
        {
            BoolWithSubParams varMods = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            varMods.SetValueFromControl();
            if (varMods.Value)
            {
                MultiChoiceParam addVarModsSelector = varMods.GetSubParameters().GetMultiChoiceParam("Additional variable modifications");
                addVarModsSelector.SetValueFromControl();
                return new string[][] { addVarModsSelector.SelectedValues };
            }
            return new string[0][];
        }

        /// <summary>
        /// Returns the first-search modification names when its toggle is on, otherwise an empty
        /// array.
        /// </summary>
        private static string[] GetFirstSearchVariableModifications(Parameters parameters)
        {
            BoolWithSubParams secondaryMods = parameters.GetBoolWithSubParams("Separate variable modifications for first search");
            secondaryMods.SetValueFromControl();
            if (secondaryMods.Value)
            {
                MultiChoiceParam firstSearchMods = secondaryMods.GetSubParameters().GetMultiChoiceParam("Variable modifications for first search");
                firstSearchMods.SetValueFromControl();
                return firstSearchMods.SelectedValues;
            }
            return new string[0];
        }

        /// <summary>
        /// Isobaric labels exist only on the Reporter ion page, so every other run type gets an
        /// empty array.
        /// </summary>
        private static string[] GetIsobaricLabelModifications(Parameters parameters)
        {
            if (GetLcmsRunType(parameters) != LcmsRunType.ReporterIon)
            {
                return new string[0];
            }
            SingleChoiceWithSubParams lab = parameters.GetSingleChoiceWithSubParams("Type");
            lab.SetValueFromControl();
            MultiChoiceParam isobaricLabels = lab.GetSubParameters().GetMultiChoiceParam("Isobaric labels");
            isobaricLabels.SetValueFromControl();
            return isobaricLabels.SelectedValues;
        }

        /// <summary>
        /// Syncs and returns the selected names of the main variable modifications.
        /// </summary>
        private static string[] GetVariableModifications(Parameters parameters)
        {
            MultiChoiceParam varMods = parameters.GetMultiChoiceParam("Variable modifications");
            varMods.SetValueFromControl();
            return varMods.SelectedValues;
        }

        /// <summary>
        /// Syncs the LFQ choice and maps index 0-2 to None, Lfq and Hybrid. Other indices throw.
        /// </summary>
        private static LfqMode GetLfqMode(Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            lfqMode.SetValueFromControl();
            switch (lfqMode.Value)
            {
                case 0:
                    return LfqMode.None;
                case 1:
                    return LfqMode.Lfq;
                case 2:
                    return LfqMode.Hybrid;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Only the Hybrid page (index 2) has the box; every other mode returns true, the box's own
        /// default.
        /// </summary>
        private static bool GetUseNormalizedRatios(Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            if (lfqMode.Value2 != 2)
            {
                return true;
            }
            BoolParam param = lfqMode.GetSubParameters().GetBoolParam("Use normalized ratios");
            return param.Value2;
        }

        /// <summary>
        /// Returns 3 when LFQ is off or Fast LFQ is off, the same as the entry's default; otherwise
        /// the entry's value.
        /// </summary>
        private static int GetLfqMinNumberOfRatios(Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            lfqMode.SetValueFromControl();
            if (lfqMode.Value == 0)
            {
                return 3;
            }
            BoolWithSubParams fast = lfqMode.GetSubParameters().GetBoolWithSubParams("Fast LFQ");
            fast.SetValueFromControl();
            if (!fast.Value)
            {
                return 3;
            }
            IntParam param = fast.GetSubParameters().GetIntParam("LFQ min. number of neighbors");
            return param.Value2;
        }

        /// <summary>
        /// Returns 6 when LFQ or Fast LFQ is off, the same as the entry's default.
        /// </summary>
        private static int GetLfqAverageNumberOfRatios(Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            lfqMode.SetValueFromControl();
            if (lfqMode.Value == 0)
            {
                return 6;
            }
            BoolWithSubParams fast = lfqMode.GetSubParameters().GetBoolWithSubParams("Fast LFQ");
            fast.SetValueFromControl();
            if (!fast.Value)
            {
                return 6;
            }
            IntParam param = fast.GetSubParameters().GetIntParam("LFQ average number of neighbors");
            return param.Value2;
        }

        /// <summary>
        /// Returns true when LFQ is off, the Fast LFQ default; otherwise the toggle's Value2.
        /// </summary>
        private static bool GetFastLfq(Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            lfqMode.SetValueFromControl();
            if (lfqMode.Value == 0)
            {
                return true;
            }
            BoolWithSubParams fast = lfqMode.GetSubParameters().GetBoolWithSubParams("Fast LFQ");
            return fast.Value2;
        }

        /// <summary>
        /// Returns 2 when LFQ is off, the entry's default; otherwise the value on the current LFQ
        /// page.
        /// </summary>
        private static int GetLfqMinRatioCount(Parameters parameters)
        {
            SingleChoiceWithSubParams lfqMode = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            lfqMode.SetValueFromControl();
            if (lfqMode.Value == 0)
            {
                return 2;
            }
            IntParam param = lfqMode.GetSubParameters().GetIntParam("LFQ min. ratio count");
            return param.Value2;
        }

        /// <summary>
        /// Specific when no separate first-search enzyme is used; otherwise the nested digestion
        /// choice mapped like GetEnzymeMode.
        /// </summary>
        private static EnzymeMode GetEnzymeModeFirstSearch(Parameters parameters)
        {
            BoolWithSubParams useFirstEnzymes = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            useFirstEnzymes.SetValueFromControl();
            if (!useFirstEnzymes.Value)
            {
                return EnzymeMode.Specific;
            }
            SingleChoiceWithSubParams mode = useFirstEnzymes.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            mode.SetValueFromControl();
            switch (mode.Value)
            {
                case 0:
                    return EnzymeMode.Specific;
                case 1:
                    return EnzymeMode.SemiSpecificNterm;
                case 2:
                    return EnzymeMode.SemiSpecificCterm;
                case 3:
                    return EnzymeMode.Semispecific;
                case 4:
                    return EnzymeMode.Unspecific;
                default:
                    throw new Exception("Never get here");
            }
        }

        /// <summary>
        /// Empty when the first-search toggle is off or its digestion mode is Unspecific (index 4),
        /// whose page has no enzyme entry.
        /// </summary>
        private static string[] GetEnzymesFirstSearch(Parameters parameters)
        {
            BoolWithSubParams useFirstEnzymes = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            useFirstEnzymes.SetValueFromControl();
            if (!useFirstEnzymes.Value)
            {
                return new string[0];
            }
            SingleChoiceWithSubParams mode = useFirstEnzymes.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            mode.SetValueFromControl();
            // Index 4 is "Unspecific". Checking for 4 or higher keeps the lookup away from that
            // empty page.
            if (mode.Value >= 4)
            {
                return new string[0];
            }
            MultiChoiceParam enzymes = mode.GetSubParameters().GetMultiChoiceParam("Enzyme");
            enzymes.SetValueFromControl();
            return enzymes.SelectedValues;
        }

        /// <summary>
        /// Same Unspecific check for the main digestion choice, then returns the selected enzyme
        /// names.
        /// </summary>
        private static string[] GetEnzymes(Parameters parameters)
        {
            SingleChoiceWithSubParams mode = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            mode.SetValueFromControl();
            if (mode.Value >= 4)
            {
                return new string[0];
            }
            MultiChoiceParam enzymes = mode.GetSubParameters().GetMultiChoiceParam("Enzyme");
            enzymes.SetValueFromControl();
            return enzymes.SelectedValues;
        }

        /// <summary>
        /// Maps the main digestion index 0-4 to EnzymeMode in the order of its Values. Other
        /// indices throw.
        /// </summary>
        private static EnzymeMode GetEnzymeMode(Parameters parameters)
        {
            SingleChoiceWithSubParams mode = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            mode.SetValueFromControl();
            switch (mode.Value)
            {
                case 0:
                    return EnzymeMode.Specific;
                case 1:
                    return EnzymeMode.SemiSpecificNterm;
                case 2:
                    return EnzymeMode.SemiSpecificCterm;
                case 3:
                    return EnzymeMode.Semispecific;
                case 4:
                    return EnzymeMode.Unspecific;
                default:
                    throw new Exception("Never get here");
            }
        }

        /// <summary>
        /// Returns a one-row array of protein names when the toggle is on, otherwise zero rows.
        /// </summary>
        private static string[][] GetAdditionalModificationsProteinList(Parameters parameters)
        {
            BoolWithSubParams varMods = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            varMods.SetValueFromControl();
            if (varMods.Value)
            {
                MultiStringParam modProteins = varMods.GetSubParameters().GetMultiStringParam("Special proteins");
                modProteins.SetValueFromControl();
                return new string[][] { modProteins.Value };
            }
            return new string[0][];
        }

        #endregion

        #region Global parameter getter

        /// <summary>
        /// Builds one settings object per analyzer from the prefixed names used in
        /// GetGlobalParameters. A unit index of 1 is read as ppm. Duplicate analyzer names would
        /// make Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, FragmentSpectrumSettings> GetMsmsParams(Parameters parameters)
        {
            Dictionary<string, FragmentSpectrumSettings> msmsParams = new Dictionary<string, FragmentSpectrumSettings>();
            foreach (MsmsMassAnalyzer analyzer in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                FragmentSpectrumSettings fss = new FragmentSpectrumSettings(analyzer.Name,
                    parameters.GetIntParam(analyzer.Name + " top peaks per 100 Da").Value2,
                    parameters.GetDoubleParam(analyzer.Name + " MS/MS match tolerance").Value2,
                    parameters.GetSingleChoiceParam(analyzer.Name + " MS/MS match tolerance unit").Value2 == 1,
                    parameters.GetDoubleParam(analyzer.Name + " MS/MS de novo tolerance").Value2,
                    parameters.GetSingleChoiceParam(analyzer.Name + " MS/MS de novo tolerance unit").Value2 == 1,
                    parameters.GetDoubleParam(analyzer.Name + " MS/MS deisotoping tolerance").Value2,
                    parameters.GetSingleChoiceParam(analyzer.Name + " MS/MS deisotoping tolerance unit").Value2 == 1,
                    parameters.GetBoolParam(analyzer.Name + " de-isotoping").Value2,
                    parameters.GetBoolParam(analyzer.Name + " higher charges").Value2,
                    parameters.GetBoolParam(analyzer.Name + " water loss").Value2,
                    parameters.GetBoolParam(analyzer.Name + " ammonia loss").Value2,
                    parameters.GetBoolParam(analyzer.Name + " dependent losses").Value2,
                    parameters.GetBoolParam(analyzer.Name + " recalibration").Value2);
                msmsParams.Add(analyzer.Name, fss);
            }
            return msmsParams;
        }

        /// <summary>
        /// Returns true when de novo sequencing is off, the same as the sub-box default.
        /// </summary>
        private static bool GetDeNovoVarMods(Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("De-novo sequencing");
            res.SetValueFromControl();
            if (res.Value)
            {
                BoolParam var = res.GetSubParameters().GetBoolParam("Include variable modifications");
                var.SetValueFromControl();
                return var.Value;
            }
            return true;
        }

        /// <summary>
        /// Returns 0 when dependent peptides are off, otherwise the FDR sub-value.
        /// </summary>
        private static double GetDpiFdr(Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Dependent peptides");
            res.SetValueFromControl();
            if (res.Value)
            {
                DoubleParam dp = res.GetSubParameters().GetDoubleParam("FDR");
                dp.SetValueFromControl();
                return dp.Value;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 when dependent peptides are off, otherwise the mass bin size.
        /// </summary>
        private static double GetDpiMassBin(Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Dependent peptides");
            res.SetValueFromControl();
            if (res.Value)
            {
                DoubleParam dp = res.GetSubParameters().GetDoubleParam("Mass bin size [Da]");
                dp.SetValueFromControl();
                return dp.Value;
            }
            return 0;
        }

        /// <summary>
        /// Reads the toggle through Value2 without a prior sync. Empty when the search is off.
        /// </summary>
        private static string[] GetMassDifferenceMods(Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Mass difference search");
            if (res.Value2)
            {
                MultiChoiceParam var = res.GetSubParameters().GetMultiChoiceParam("Modifications");
                return var.SelectedValues2;
            }
            return new string[0];
        }

        /// <summary>
        /// The three match getters use Value2 on the toggle and return 0, false or 0 when matching
        /// is off.
        /// </summary>
        private static double GetMatchingTimeWindow(Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Match between runs");
            if (res.Value2)
            {
                DoubleParam dp = res.GetSubParameters().GetDoubleParam("Match time window [min]");
                return dp.Value2;
            }
            return 0;
        }

        private static bool GetMatchUnidentifiedFeatures(Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Match between runs");
            if (res.Value2)
            {
                BoolParam bp = res.GetSubParameters().GetBoolParam("Match unidentified features");
                return bp.Value2;
            }
            return false;
        }

        private static double GetAlignmentTimeWindow(Parameters parameters)
        {
            BoolWithSubParams res = parameters.GetBoolWithSubParams("Match between runs");
            if (res.Value2)
            {
                DoubleParam dp = res.GetSubParameters().GetDoubleParam("Alignment time window [min]");
                return dp.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Maps the list index to QuantMode: 0 All, 1 Razor, 2 Unique. Any other index throws.
        /// </summary>
        private static QuantMode GetQuantMode(Parameters parameters)
        {
            SingleChoiceParam useBestPeptides = parameters.GetSingleChoiceParam("Peptides for quantification");
            switch (useBestPeptides.Value2)
            {
                case 0:
                    return QuantMode.All;
                case 1:
                    return QuantMode.Razor;
                case 2:
                    return QuantMode.Unique;
                default:
                    throw new Exception("Impossible.");
            }
        }

        /// <summary>
        /// The branch depends on whether "Log fit" can be found in iBAQ's sub-parameters, not on
        /// the iBAQ value. It returns false only when the entry is absent.
        /// </summary>
        private static bool GetIbaqLogFit(Parameters parameters)
        {
            BoolWithSubParams ibaq = parameters.GetBoolWithSubParams("iBAQ");
            ibaq.SetValueFromControl();
            if (ibaq.GetSubParameters().FindParameter("Log fit") != null)
            {
                BoolParam fit = ibaq.GetSubParameters().GetBoolParam("Log fit");
                return fit.Value2;
            }
            return false;
        }

        #endregion

        #region Viewer and tools

        /// <summary>
        /// Builds the result-table control with its sequence panel. The sequence panel is returned
        /// through lowerPanel inside a WindowsFormsHost for WPF layout. The two actions returned
        /// let the caller load a combined folder or clear the tables later.
        /// </summary>
        public System.Windows.UIElement CreateRightSide(ViewerControl viewerControl, out Action<string> loadCombinedFolder, out Action clearTables, out System.Windows.UIElement lowerPanel)
        {
            ShotgunTableControl tableControl = new ShotgunTableControl();
            SequenceControl sequenceControl = new SequenceControl();
            lowerPanel = new System.Windows.Forms.Integration.WindowsFormsHost { Child = sequenceControl };
            // The table control is wired to both panels before any folder is loaded.
            tableControl.SequenceWindow = sequenceControl;
            tableControl.ViewerMainPanel = viewerControl;
            // Each call reads the given combined folder anew, takes the parameters stored there,
            // and hands both to the table control.
            loadCombinedFolder = combinedFolder =>
            {
                CombinedData combinedData = new CombinedData(combinedFolder);
                DorleRaParams combinedParams = combinedData.GetMqParams();
                tableControl.SetResultTables(combinedData, combinedParams);
            };
            // Clearing delegates directly to the table control.
            clearTables = tableControl.Clear;
            return tableControl;
        }

        /// <summary>
        /// Creates the MS/MS spectrum viewer and returns its invalidate and export methods and its
        /// ribbon buttons through the out parameters.
        /// </summary>
        public System.Windows.UIElement CreateMs2Viewer(ViewerControl viewerControl, out Action invalidateMs2Data, out Action<string, bool> exportSpectrumImage, out object[] ms2ViewerButtons)
        {
            ShotgunMs2SpectrumViewer spectrumViewer = new ShotgunMs2SpectrumViewer { ViewerMainPanel = viewerControl };
            invalidateMs2Data = spectrumViewer.InvalidateData;
            ms2ViewerButtons = spectrumViewer.GetRibbonButtons();
            exportSpectrumImage = spectrumViewer.ExportSpectrumImage;
            return spectrumViewer;
        }

        /// <summary>
        /// Returns a new peptide-specific heat-map data object per call.
        /// </summary>
        public HeatMapData CreateHeatMapData()
        {
            return new ShotgunHeatMapData();
        }

        /// <summary>
        /// Header i names the tool started by action i of GetToolsActions, so both arrays must stay
        /// in the same order and length.
        /// </summary>
        public string[] GetToolsHeaders()
        {
            return new string[] { "Six-frame translation", "Elemental composition", "Amino acids", "UniProt sequence extraction", "UniProt info extraction" };
        }

        /// <summary>
        /// Each action opens a new modeless form every time it runs.
        /// </summary>
        public Action[] GetToolsActions()
        {
            return new Action[] {
                () => { Form form = new SixFrameTranslationForm(); form.Show(); },
                () => { Form form = new ElementalCompositionForm(); form.Show(); },
                () => { Form form = new AminoAcidsForm(); form.Show(); },
                () => { Form form = new UniprotSequenceExtractionForm(); form.Show(); },
                () => { Form form = new UniprotDorleRaAnnotationForm(); form.Show(); }
            };
        }

        /// <summary>
        /// This model works on peptide data.
        /// </summary>
        public MsDataType DataType
        {
            get { return MsDataType.Peptides; }
        }

        #endregion
    }
}
