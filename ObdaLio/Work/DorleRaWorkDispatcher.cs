/*
 * Serves as the base for the pipeline's work steps and as the registry that maps each step's
 * integer task type to a worker class. On the launching side, each subclass is built with a thread
 * count, a task count and an info folder, and supplies its Id, MessagePrefix, GetArguments and
 * Calculation. PerformTask takes a task type plus string arguments, GetWorker creates a fresh
 * instance through the parameterless constructor, and Calculation parses the strings by position.
 * A subclass's Id must therefore equal the constant that GetWorker maps back to that same class.
 */
using System;
using BaseLib.Util;

namespace ObdaLio.Work
{
    public abstract class DorleRaWorkDispatcher : GenericWorkDispatcher
    {

        /// <summary>
        /// Task type numbers shared by the Id overrides and GetWorker. Values must stay unique,
        /// because a repeated value gives two identical case labels in the switch and will not
        /// compile. The numbering has gaps, and GetWorker rejects any number without a case.
        /// </summary>
        internal const int taskFeatureDetection = 0;
        internal const int taskCompositionPrediction = 3;
        /// <summary>
        /// taskBetweenRunsMatch2 builds MatchBetweenRunsWorker, while taskBetweenRunsMatching
        /// builds BetweenRunsMatch.
        /// </summary>
        internal const int taskBetweenRunsMatch2 = 4;
        internal const int taskBetweenRunsMatching = 5;
        internal const int taskComplexityCalculation = 6;
        internal const int taskDeNovoSequencing = 7;
        internal const int taskDeNovoSequencing2 = 8;
        internal const int taskReporterIon = 9;
        internal const int taskDistributeResults = 10;
        internal const int taskDistributeResultsAif = 11;
        internal const int taskMsmsPreparation = 12;
        internal const int taskMassCalculation = 13;
        internal const int taskMassRecalibration = 14;
        internal const int taskRequantification = 15;
        internal const int taskWriteTablePrepare = 16;
        internal const int taskWriteTable = 17;
        internal const int taskWriteTableFinish = 18;
        internal const int taskAssembleSecpepMsms = 19;
        internal const int taskRtAlign = 20;
        internal const int taskDependentPep = 21;
        internal const int taskDependentExtendedPep = 22;
        internal const int taskDependentRequant = 23;
        internal const int taskDependentPepHistogram = 24;
        internal const int taskDependentPeptidePep = 25;
        internal const int taskDependentPeptideFdr = 26;
        internal const int taskResultReader = 27;
        internal const int taskResultReaderAif = 28;
        internal const int taskResultReaderSp = 29;
        internal const int taskBetweenRunsMatchFdr = 30;
        internal const int taskIdentificationFilter = 31;
        internal const int taskCombineFiles = 32;
        internal const int taskIdentificationFilterAif = 33;
        /// <summary>
        /// taskFinishDependentPep is the Id of DependentCalculator.
        /// </summary>
        internal const int taskFinishDependentPep = 34;
        internal const int taskIdentificationFilterSp = 35;
        internal const int taskSecpepCombineFiles = 36;
        internal const int taskProteinAssembly = 41;
        internal const int taskPrepareProteinAssembly = 43;
        internal const int taskFinishProteinAssembly = 44;
        internal const int taskPeakProperties = 45;
        internal const int taskIbaq = 46;
        internal const int taskAvalon = 47;
        internal const int taskConfigure = 48;
        internal const int taskFinishReadingResults = 49;
        internal const int taskLabelFreeCollect = 50;
        internal const int taskFinishReadingResultsAif = 51;
        internal const int taskLabelFreeNorm = 52;
        internal const int taskFinishReadingResultsSp = 53;
        internal const int taskLabelFreeQuant = 54;
        internal const int taskErrorCorrection = 55;
        internal const int taskFileTester = 56;
        internal const int taskConfigureCombinedFolder = 58;
        internal const int taskFdrFilter = 59;
        internal const int taskFdrFilterSp = 60;
        internal const int taskPrepareMultiModificationSearch = 61;
        internal const int taskCreateProteinFiles = 62;
        internal const int taskQuantOnly = 63;
        internal const int taskIdentifyMatches = 64;
        internal const int taskMassDifferenceSearch = 65;
        internal const int taskConnectMsms = 66;
        internal const int taskPrepareSearches = 67;
        internal const int taskUpdateIdentifications = 68;
        internal const int taskUPeptideAssembly = 69;
        internal const int taskCombinedSearcher = 70;
        internal const int taskSecpepSearch = 71;
        internal const int taskGridValues = 74;
        internal const int taskMassTraces = 75;
        internal const int taskLibraryFileMatch = 76;

        /// <summary>
        /// The parameterless form used for workers that GetWorker creates: zero threads, zero tasks
        /// and an empty info folder. Such an instance carries no scheduling settings, and
        /// PerformTask only calls Calculation on it.
        /// </summary>
        protected DorleRaWorkDispatcher()
            : this(0, 0, "")
        {
        }

        /// <summary>
        /// Both constructors end here with Utils.BuildType.externalCalculations, so every subclass
        /// gets the same build type from the generic base.
        /// </summary>
        protected DorleRaWorkDispatcher(int nThreads, int nTasks, string infoFolder)
            : base(nThreads, nTasks, infoFolder, Utils.BuildType.externalCalculations)
        {
        }

        /// <summary>
        /// Sealed, so every subclass names the same executable and none can point a step at another
        /// program.
        /// </summary>
        protected override sealed string Executable64Bit
        {
            get { return "DorleRaTask.exe"; }
        }

        /// <summary>
        /// Runs one step by number: builds a fresh worker for taskType and passes args to its
        /// Calculation unchanged. An unknown taskType throws ArgumentException from GetWorker
        /// before any work starts. A malformed argument throws from the Parse calls inside
        /// Calculation, for example FormatException from int.Parse.
        /// </summary>
        public static void PerformTask(int taskType, string[] args)
        {
            // A new instance is made on each call, so no instance state carries over between tasks
            // run through this method.
            GenericWorkDispatcher worker = GetWorker(taskType);
            // Each worker reads the positions it expects: CombinedSearcher needs seven entries and
            // GridValues fourteen.
            worker.Calculation(args);
        }

        /// <summary>
        /// Maps a task type to a new worker built with its parameterless constructor. Fields that
        /// the full constructors set, such as epar, stay unset on the returned instance.
        /// </summary>
        private static GenericWorkDispatcher GetWorker(int taskType)
        {
            // Every constant declared above has exactly one case here. When adding a step, add its
            // constant, add a case returning its worker, and make the worker's Id return that
            // constant. Otherwise PerformTask for that number reaches the default and throws.
            switch (taskType)
            {
                case taskFeatureDetection:
                    return new FeatureDetection();
                // Example: PerformTask(3, args) lands here, builds CompositionPredictor and calls
                // Predict with args[0], args[1] and int.Parse(args[2]).
                case taskCompositionPrediction:
                    return new CompositionPredictor();
                case taskBetweenRunsMatch2:
                    return new MatchBetweenRunsWorker();
                case taskBetweenRunsMatching:
                    return new BetweenRunsMatch();
                case taskComplexityCalculation:
                    return new ComplexityCalculator();
                // Cases need not follow numeric order: taskSecpepCombineFiles is 36 but sits among
                // the low numbers.
                case taskSecpepCombineFiles:
                    return new SecpepCombineFiles();
                case taskDeNovoSequencing:
                    return new DenovoSequencer();
                case taskDeNovoSequencing2:
                    return new DenovoSequencer2();
                case taskReporterIon:
                    return new ReporterIon();
                case taskDistributeResults:
                    return new ResultReaderForRecalibration();
                case taskDistributeResultsAif:
                    return new ResultReaderForRecalibrationAif();
                case taskMsmsPreparation:
                    return new MsmsPreparationForMainSearch();
                // taskMassRecalibration (14) comes before taskMassCalculation (13) here. Case
                // order has no effect on which worker is chosen.
                case taskMassRecalibration:
                    return new MassRecalibration();
                case taskMassCalculation:
                    return new MassCalculator();
                case taskRequantification:
                    return new ReQuantifier();
                case taskWriteTable:
                    return new WriteTable();
                case taskWriteTableFinish:
                    return new FinishTable();
                case taskWriteTablePrepare:
                    return new PrepareTable();
                case taskAssembleSecpepMsms:
                    return new SecPepMsmsGenerator();
                case taskRtAlign:
                    return new RtAlign();
                case taskLabelFreeNorm:
                    return new LfqNorm();
                case taskLabelFreeQuant:
                    return new LfqQuant();
                case taskDependentPep:
                    return new DependentPeptide();
                // taskFinishDependentPep (34) builds DependentCalculator, whose Id returns the
                // same constant.
                case taskFinishDependentPep:
                    return new DependentCalculator();
                case taskDependentExtendedPep:
                    return new DependentExtendedPeptide();
                case taskDependentRequant:
                    return new DependentRequantification();
                case taskDependentPepHistogram:
                    return new DependentPeptideHistogram();
                case taskDependentPeptidePep:
                    return new DependentPeptidePep();
                case taskDependentPeptideFdr:
                    return new DependentPeptideApplyFdr();
                case taskResultReader:
                    return new ResultsReader();
                case taskResultReaderAif:
                    return new ResultsReaderAif();
                case taskResultReaderSp:
                    return new ResultsReaderSp();
                case taskLabelFreeCollect:
                    return new LfqCollect();
                case taskIdentificationFilter:
                    return new IdentificationFilter();
                case taskIdentificationFilterAif:
                    return new IdentificationFilterAif();
                case taskIdentificationFilterSp:
                    return new IdentificationFilterSp();
                case taskPrepareProteinAssembly:
                    return new PrepareProteinAssembly();
                case taskFinishProteinAssembly:
                    return new FinishProteinAssembly();
                case taskPeakProperties:
                    return new CalcPeakProperties();
                case taskBetweenRunsMatchFdr:
                    return new MatchingBetweenRunsFdr();
                case taskIbaq:
                    return new IbaqWorker();
                case taskAvalon:
                    return new AvalonWorker();
                // taskConfigure builds InitializeWorkflow, while ConfigureCombinedFolder has its
                // own type, 58.
                case taskConfigure:
                    return new InitializeWorkflow();
                case taskFinishReadingResults:
                    return new ResultsReaderFinish();
                case taskFinishReadingResultsAif:
                    return new ResultsReaderAifFinish();
                case taskFinishReadingResultsSp:
                    return new ResultsReaderSpFinish();
                case taskErrorCorrection:
                    return new ErrorCorrection();
                case taskFileTester:
                    return new RawFileTester();
                case taskConfigureCombinedFolder:
                    return new ConfigureCombinedFolder();
                case taskCombineFiles:
                    return new CombineFiles();
                case taskFdrFilter:
                    return new FdrFilter();
                case taskFdrFilterSp:
                    return new FdrFilterSp();
                case taskPrepareMultiModificationSearch:
                    return new PrepareMultiModificationSearch();
                case taskUPeptideAssembly:
                    return new UPeptideAssembler();
                case taskProteinAssembly:
                    return new ProteinAssembler();
                case taskCreateProteinFiles:
                    return new ProteinFileCreator();
                case taskQuantOnly:
                    return new QuantOnlyRecalibration();
                case taskMassDifferenceSearch:
                    return new MassDifferenceFinder();
                case taskConnectMsms:
                    return new MsmsConnector();
                case taskPrepareSearches:
                    return new SearchPreparation();
                case taskUpdateIdentifications:
                    return new UpdateIdentifications();
                case taskCombinedSearcher:
                    return new CombinedSearcher();
                case taskGridValues:
                    return new GridValues();
                case taskMassTraces:
                    return new MassTraceValues();
                case taskSecpepSearch:
                    return new SecpepSearcher();
                case taskIdentifyMatches:
                    return new IdentifyMatches();
                case taskLibraryFileMatch:
                    return new LibraryFileMatch();
                // Any number without a case, such as 1, 2 or 57, ends here. The message carries
                // the rejected value, for example "Invalid task type: 57".
                default:
                    throw new ArgumentException("Invalid task type: " + taskType);
            }
        }

    }
}
