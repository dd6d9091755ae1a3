/*
 * Provides the heat-map view of shotgun LC-MS runs. It keeps a list of runs, computes intensity
 * grids and chromatograms as background calculations that can be aborted, and paints detected
 * peaks, real-time peaks and MS/MS precursor symbols over the map. Runs are added through AddRun
 * and addressed by their position in that list, and each run's layer for the current polarity
 * supplies both raw scans and the peak list. Identification data comes from CombinedData, which is
 * set from outside, and from parameters that InitCombinedData loads from a "combined" folder
 * beside the first raw file. Painting draws peaks before MS/MS symbols, and the peak list layer
 * converts times between calibrated and raw retention times.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BaseLib.Data;
using BaseLib.Forms.Base;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Symbol;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using ObdaLio.Realtime;
using ObdaLio.Work;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Raw;
using MsLib.Search;

namespace ObdaLio.Viewer.Forms
{
    /// <summary>
    /// Heat-map data source for shotgun runs; the grid, chromatogram and painting overrides all
    /// resolve their data through the run list and the layer chosen by the base class's Positive
    /// flag.
    /// </summary>
    public class ShotgunHeatMapData : HeatMapData
    {
        private const bool isolationWindow = true;

        /// <summary>
        /// The chromatogram calculation currently in flight, kept so that the next request can
        /// abort it before starting a new one.
        /// </summary>
        private MassTraceValues massTraceValues;
        /// <summary>
        /// Parameters read by InitCombinedData; while null, HasParams is false, the raw-file table
        /// has only the Name column, and MS/MS scans cannot be marked as identified.
        /// </summary>
        private DorleRaParams dorleRaParams;
        public Ms2Selection Ms2Selection { get; set; }
        /// <summary>
        /// Source of evidence and MS/MS hits; it is assigned through the CombinedData property and
        /// is not filled by InitCombinedData.
        /// </summary>
        private CombinedData combinedData;
        private VisibleData visibleData;
        /// <summary>
        /// Backs ShowOnlySelectedMsms; when true, PaintMsms draws only the selected MS/MS scans.
        /// </summary>
        private bool showOnlySelectedMsms;
        /// <summary>
        /// Colouring and filtering rules used by PaintPeaks; with ShowPeakMode.None no peaks are
        /// painted at all.
        /// </summary>
        private PeakColorMode peakColorMode = PeakColorMode.ByMultiplet;
        private ShowPeakMode showPeakMode = ShowPeakMode.None;

        /// <summary>
        /// Grid calculations started by GetValues, keyed by the caller's calculation index, so a
        /// repeated request for the same index aborts the earlier one.
        /// </summary>
        private readonly ThreadSafeDictionary<int, GridValues> gridValues = new ThreadSafeDictionary<int, GridValues>();
        /// <summary>
        /// Grid calculations started by GetValuesAt, keyed by run index, so that several runs can
        /// be computed side by side while each run has at most one calculation in flight.
        /// </summary>
        private readonly ThreadSafeDictionary<int, GridValues> gridValuesMulti = new ThreadSafeDictionary<int, GridValues>();

        /// <summary>
        /// Run list whose positions are the file indices used by every index-based lookup in this
        /// class.
        /// </summary>
        public readonly List<Run> runs = new List<Run>();

        public ShotgunHeatMapData()
        {
            Ms2Selection = new Ms2Selection();
            // Set through the sealed property, so the assignment in the constructor cannot reach a
            // subclass override.
            ShowOnlySelectedMsms = true;
        }

        /// <summary>
        /// Builds an intensity grid for one run, blocking until the background calculation has
        /// finished; a failed or aborted calculation returns null instead of throwing.
        /// </summary>
        public override float[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, int blur, bool recalMasses, bool recalTimes,
            bool readCentroids, int runIndex)
        {
            // Any earlier calculation for this run is aborted and dropped first, so a newer zoom
            // request replaces the older one rather than running next to it.
            if (gridValuesMulti.ContainsKey(runIndex))
            {
                if (gridValuesMulti[runIndex] != null)
                {
                    gridValuesMulti[runIndex].Abort();
                }
                gridValuesMulti.Remove(runIndex);
            }
            
            // Rows follow the y axis and columns the x axis, and each cell spans the zoom range
            // divided by the pixel count; for example y from 400 to 1400 over 500 pixels gives 2
            // units per row.
            var gridValue = new GridValues(GetRunLayer(runIndex), zoomYMin, (zoomYMax - zoomYMin)/height, height,
                zoomXMin, (zoomXMax - zoomXMin)/width, width, blur, VisibleData, Positive, recalMasses,
                recalTimes, readCentroids, random);

            // The calculation is started before it is stored, and GetValues then waits for its
            // result.
            gridValue.Start();
            gridValuesMulti.Add(runIndex, gridValue);

            try
            {
                return gridValue.GetValues();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same grid calculation as GetValuesAt, but always for the selected file, keyed by
        /// calcInd, and exceptions from the calculation reach the caller.
        /// </summary>
        public override float[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur,
            bool recalMasses, bool recalTimes, bool readCentroids, int calcInd)
        {
            // An unfinished calculation under the same key is aborted so that only the latest
            // request remains.
            if (gridValues.ContainsKey(calcInd))
            {
                gridValues[calcInd].Abort();
                gridValues.Remove(calcInd);
            }

            var gridValue = new GridValues(GetRunLayer(selectedFileIndex), zoomYMin, (zoomYMax - zoomYMin) / height, height,
                    zoomXMin, (zoomXMax - zoomXMin) / width, width, blur, VisibleData, Positive, recalMasses,
                    recalTimes, readCentroids, random);

            gridValue.Start();
            gridValues.Add(calcInd, gridValue);

            return gridValue.GetValues();
        }

        /// <summary>
        /// Computes intensity traces over time for the base class's mass traces, using the selected
        /// file's raw path and one shared calculation slot.
        /// </summary>
        public override float[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, float minTime, float maxTime, int bins)
        {
            if (massTraceValues != null)
            {
                massTraceValues.Abort();
                massTraceValues = null;
            }
            // The bin width is the time range divided by the bin count; for example 0 to 60
            // minutes in 600 bins gives 0.1 minutes per bin.
            massTraceValues = new MassTraceValues(RawFilePath, minTime, (maxTime - minTime)/bins, bins,
                MassTraces.ToArray(), blur, VisibleData, Positive, recalTimes, readCentroids, random);
            massTraceValues.Start();
            return massTraceValues.GetValues();
        }

        /// <summary>
        /// Peaks are painted before MS/MS symbols, so the symbols end up on top of the peak
        /// outlines.
        /// </summary>
        public override void PaintSpecifics(UnsafeBitmap bitmap, int width, int height,
            double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses, Func<double, int, int> modelToViewX , Func<double, int, int> modelToViewY, int fileIndex, int lineWidth)
        {
            PaintPeaks(bitmap, width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes, recalMasses,
                modelToViewX, modelToViewY, fileIndex, lineWidth);
            PaintMsms(bitmap, width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes, modelToViewX, modelToViewY, fileIndex);
        }

        /// <summary>
        /// Selection always acts on the raw file layer of the selected file, whatever file the
        /// caller is showing.
        /// </summary>
        public bool Select(List<Tuple<int, byte>> indexPrecursorPairs, bool add, bool toggle)
        {
            return Ms2Selection.Select(indexPrecursorPairs, add, toggle, GetRawFileLayer(selectedFileIndex));
        }

        /// <summary>
        /// Rectangle selection in m/z and retention time, resolved against the selected file's raw
        /// layer.
        /// </summary>
        public override void Select(double minMass, double maxMass, float minRt, float maxRt, bool add, bool toggle)
        {
            Ms2Selection.SelectInRectangle(minMass, maxMass, minRt, maxRt, add, toggle, GetRawFileLayer(selectedFileIndex));
        }

        /// <summary>
        /// The optional columns added here must match the values that AddToRawFileList writes; both
        /// methods depend on the same HasFractions and HasExperiments flags.
        /// </summary>
        public override DataTable2 CreateRawFileTable()
        {
            DataTable2 rawFileTable = new DataTable2("SampleTable", "");
            rawFileTable.AddColumn("Name", 400, ColumnType.String);
            if (!HasParams)
            {
                return rawFileTable;
            }

            if (dorleRaParams.HasFractions)
            {
                rawFileTable.AddColumn("Slice", 50, ColumnType.Integer);
            }
            if (dorleRaParams.HasExperiments)
            {
                rawFileTable.AddColumn("Experiment", 80, ColumnType.String);
            }
            return rawFileTable;
        }

        /// <summary>
        /// Loads parameters at most once, from a "combined" folder beside the first file; for
        /// example "C:\x\a.raw" leads to "C:\x\combined".
        /// </summary>
        public override string InitCombinedData(IList<string> fileNames)
        {
            // Stays null when parameters were already loaded or no file names are given, so a null
            // result means that no folder was read.
            string combinedFolder = null;
            if (dorleRaParams == null)
            {
                if (fileNames.Any())
                {
                    string firstFileName = fileNames.First();
                    combinedFolder = firstFileName.Substring(0, firstFileName.LastIndexOf("\\", StringComparison.Ordinal)) + "\\combined";
                    // This CombinedData is used only to read the parameters and is not stored in
                    // the combinedData field.
                    CombinedData cdata = new CombinedData(combinedFolder);
                    dorleRaParams = cdata.GetMqParams();
                }
            }
            return combinedFolder;
        }

        public CombinedData CombinedData
        {
            get { return combinedData; }
            set { combinedData = value; }
        }

        public override VisibleData VisibleData
        {
            get { return visibleData; }
            set { visibleData = value; }
        }

        /// <summary>
        /// Path of the selected run; when no run has been added, GetRun returns null and this
        /// getter cannot return a path.
        /// </summary>
        public override string RawFilePath
        {
            get { return GetRun(selectedFileIndex).RawFilePath; }
        }

        public override bool IsInitialized()
        {
            // True once at least one run has been added.
            return GetRun(0) != null;
        }

        /// <summary>
        /// Appends the run, so its file index is the run count before the call.
        /// </summary>
        public override RawFile AddRun(string path)
        {
            Run run = new Run(path);
            runs.Add(run);

            return run.RawFile;
        }

        public override RawFile GetRawFile(string filename)
        {
            // Looks the run up by exact file name; GetRun returns null when no run has that name.
            return GetRun(filename).RawFile;
        }

        /// <summary>
        /// Returns null when there is no run or the run has no layer for the current polarity.
        /// </summary>
        public override RawFileLayer GetRawFileLayer(int fileIndex)
        {
            Run run = GetRun(fileIndex);
            RunLayer runLayer = run == null ? null : run.GetLayer(Positive);
            return runLayer != null ? runLayer.RawFileLayer : null;
        }

        /// <summary>
        /// Adds one row per raw file; Slice and Experiment are filled only when the parameters
        /// provide them, so they stay in step with CreateRawFileTable.
        /// </summary>
        public override void AddToRawFileList(string rawFilePath, DataTable2 rawFileTable)
        {
            if (rawFileTable != null)
            {
                string name = Path.GetFileNameWithoutExtension(rawFilePath);
                DataRow2 dataRow = rawFileTable.NewRow();
                dataRow["Name"] = name;
                if (HasParams)
                {
                    int rawInd;
                    int frac;
                    if (dorleRaParams.HasFractions)
                    {
                        // The parameters are looked up by the file name without its extension.
                        rawInd = dorleRaParams.GetRawFileIndex(name);
                        frac = dorleRaParams.Fractions[rawInd];
                        // int.MaxValue marks a file without a fraction, so its Slice cell is left
                        // empty.
                        if (frac != int.MaxValue)
                        {
                            dataRow["Slice"] = frac;
                        }
                    }
                    int rawFileIndex = dorleRaParams.GetRawFileIndex(name);
                    if (dorleRaParams.HasExperiments)
                    {
                        string expName = dorleRaParams.Experiments[rawFileIndex];
                        // A null experiment name likewise leaves the Experiment cell empty.
                        if (expName != null)
                        {
                            dataRow["Experiment"] = expName;
                        }
                    }
                }

                rawFileTable.AddRow(dataRow);
            }
        }

        /// <summary>
        /// Peak list of the run's layer for the current polarity, or null when either the run or
        /// the layer is missing.
        /// </summary>
        private PeakListLayer GetPeakListLayer(int fileIndex)
        {
            Run run = GetRun(fileIndex);
            RunLayer runLayer = run == null ? null : run.GetLayer(Positive);
            return runLayer != null ? runLayer.PeakListLayer : null;
        }

        /// <summary>
        /// Predicts the m/z values of the first two isotopes for peak evidence and, when labels are
        /// present, repeats that pair for each label state.
        /// </summary>
        private static IList<double> GetMzTracesPeak(IList<string[]> labels, AbstractEvidence evidence,
            BasicCombinedData cdata)
        {
            ModificationSpecificPeptide modifiedPeptide =
                cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            IdentifiedPeptide peptide = cdata.GetPeptideAt(modifiedPeptide.PeptideId);
            string seq = peptide.Sequence;
            int charge = evidence.Charge;
            // With a mass of 1000 and charge 2, mz1 is 500 plus the proton mass, and mz2 adds the
            // 13C-12C difference divided by 2.
            double mz1 = modifiedPeptide.Mass/charge + Molecule.massProton;
            double mz2 = mz1 + Molecule.c13C12Diff/charge;
            List<double> masses = new List<double> {mz1, mz2};
            MsmsHit msmsHit = evidence.GetBestPepMsmsHit();
            // The multiplet index is read from the best MS/MS hit and later decides whether every
            // label state is emitted.
            int multiplexIndex = msmsHit.MultipletIndexArray[0];
            int numLabels = labels.Count;
            // With fewer than two label states there is no label shift to add, so only the two
            // unshifted values are returned.
            if (numLabels < 2)
            {
                return masses;
            }

            double[] modDeltaMass = new double[numLabels];
            double[][] modMass = new double[numLabels][];
            // Labels that are not internal contribute their delta mass once per label state;
            // internal ones keep a per-residue delta, marked NaN for the non-internal case, that
            // is scaled by residue count below.
            for (int i = 0; i < numLabels; i++)
            {
                modDeltaMass[i] = 0;
                modMass[i] = new double[labels[i].Length];
                for (int j = 0; j < labels[i].Length; j++)
                {
                    Modification mod = Tables.Modifications[labels[i][j]];
                    if (mod.IsInternal)
                    {
                        modMass[i][j] = mod.DeltaMass;
                    }
                    else
                    {
                        modMass[i][j] = double.NaN;
                        modDeltaMass[i] += mod.DeltaMass;
                    }
                }
            }

            double[] deltaMass = new double[numLabels];
            // Each label state's shift is its fixed part plus each residue-bound delta multiplied
            // by how often that residue appears in the sequence; two residues with a delta of 4
            // give 8.
            for (int i = 0; i < numLabels; i++)
            {
                deltaMass[i] = modDeltaMass[i];
                for (int j = 0; j < labels[i].Length; j++)
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels[i][j]);
                    if (aa != null)
                    {
                        int n = ReQuantification.GetAaCount(aa.Letter, seq);
                        deltaMass[i] += modMass[i][j] * n;
                    }
                }
            }
            List<double> mzs = new List<double>();
            // The output is ordered by label state, then isotope; for shifts 0 and 8 at charge 2
            // it is mz1, mz2, mz1+4, mz2+4.
            foreach (double dm in deltaMass)
            {
                foreach (double mass in masses)
                {
                    mzs.Add(dm/charge + mass);
                }
                // A negative multiplet index ends the loop after the first label state, leaving
                // only its pair.
                if (multiplexIndex < 0)
                {
                    break;
                }
            }
            return mzs;
        }

        /// <summary>
        /// Traces for isotope evidence: the measured centroid m/z of every peak in the isotope
        /// cluster, shifted to each partner state of the multiplet when labels apply.
        /// </summary>
        private static IList<double> GetMzTracesIso(IsotopeEvidence evidence, BasicCombinedData cdata,
            PeakListLayer pll, IList<string[]> labels)
        {
            int iso = evidence.IsotopeId;
            int charge = evidence.Charge;
            IsotopeCluster cluster = pll.GetIsotopeCluster(iso);
            List<double> masses = new List<double>();
            foreach (int peak in cluster.Members)
            {
                double mz = pll.GetPeak(peak).MzCentroidAvg;
                masses.Add(mz);
            }
            MsmsHit msmsHit = evidence.GetBestPepMsmsHit();
            // Without an MS/MS hit, a multiplet index, or at least two label states, the measured
            // cluster m/z values are returned unshifted.
            if (msmsHit == null)
            {
                return masses;
            }
            int multiplexIndex = msmsHit.MultipletIndexArray[0];
            if (multiplexIndex < 0)
            {
                return masses;
            }

            int numLabels = labels.Count;
            if (numLabels < 2)
            {
                return masses;
            }

            // Per-label delta masses are built the same way as in GetMzTracesPeak: fixed deltas
            // once, residue-bound deltas times residue count.
            double[] modDeltaMass = new double[numLabels];
            double[][] modMass = new double[numLabels][];
            for (int i = 0; i < numLabels; i++)
            {
                modDeltaMass[i] = 0;
                modMass[i] = new double[labels[i].Length];
                for (int j = 0; j < labels[i].Length; j++)
                {
                    Modification mod = Tables.Modifications[labels[i][j]];
                    if (mod.IsInternal)
                    {
                        modMass[i][j] = mod.DeltaMass;
                    }
                    else
                    {
                        modMass[i][j] = double.NaN;
                        modDeltaMass[i] += mod.DeltaMass;
                    }
                }
            }

            ModificationSpecificPeptide modifiedPeptide = cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            IdentifiedPeptide peptide = cdata.GetPeptideAt(modifiedPeptide.PeptideId);
            string seq = peptide.Sequence;

            double[] deltaMass = new double[numLabels];
            for (int i = 0; i < numLabels; i++)
            {
                deltaMass[i] = modDeltaMass[i];
                for (int j = 0; j < labels[i].Length; j++)
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels[i][j]);
                    if (aa != null)
                    {
                        int n = ReQuantification.GetAaCount(aa.Letter, seq);
                        deltaMass[i] += modMass[i][j]*n;
                    }
                }
            }

            // ReQuantification derives the shifts to apply from the multiplet index and the
            // per-label deltas; each shift is divided by the charge and added to every cluster
            // peak.
            double[] calcDeltaMass = ReQuantification.CalcDeltasForNplets(multiplexIndex, deltaMass);
            
            List<double> mzs = new List<double>();
            foreach (double dm in calcDeltaMass)
            {
                foreach (double mass in masses)
                {
                    mzs.Add(dm/charge + mass);
                }
            }
            return mzs;
        }

        /// <summary>
        /// Traces for multiplet evidence: the measured centroid m/z of every peak, cluster by
        /// cluster in the multiplet's order, with no computed shifts.
        /// </summary>
        private static IList<double> GetMzTracesMulti(MultipletEvidence evidence, PeakListLayer pll)
        {
            int multiplet = evidence.MultipletId;
            Multiplet multi = pll.GetMultiplet(multiplet);
            var masses = new List<double>();
            foreach (var iso in multi.IsotopeClusterIndices)
            {
                IsotopeCluster cluster = pll.GetIsotopeCluster(iso);
                foreach (int peak in cluster.Members)
                {
                    double mz = pll.GetPeak(peak).MzCentroidAvg;
                    masses.Add(mz);
                }
            }
            return masses;
        }

        private bool HasParams
        {
            get { return dorleRaParams != null; }
        }

        /// <summary>
        /// Returns null only when the list is empty; otherwise the index is used directly.
        /// </summary>
        private Run GetRun(int index)
        {
            return runs.Count == 0 ? null : runs[index];
        }

        /// <summary>
        /// Matches with string.Equals, which is an ordinal, case-sensitive comparison, and returns
        /// the first run with that name or null.
        /// </summary>
        private Run GetRun(string filename)
        {
            return runs.FirstOrDefault(run => run.RawFileName.Equals(filename));
        }

        private void PaintPeaks(UnsafeBitmap b, int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY,
            int fileIndex, int lineWidth)
        {
            PaintPeaks(GetPeakListLayer(fileIndex), GetRawFileLayer(fileIndex), b, width, height,
                zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes, recalMasses, modelToViewX, modelToViewY, lineWidth);
        }

        /// <summary>
        /// Draws the peaks in the visible rectangle, filtered by ShowPeakMode and coloured by
        /// PeakColorMode.
        /// </summary>
        private void PaintPeaks(PeakListLayer pl, RawFileLayer rf, UnsafeBitmap b, int width, int height,
            double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY,
            int lineWidth)
        {
            if (showPeakMode == ShowPeakMode.None)
            {
                return;
            }
            if (pl == null)
            {
                return;
            }
            // The m/z calibration is read on first use so that PaintPeak can draw calibrated
            // positions.
            if (pl.mzDependentCalibration == null)
            {
                pl.ReadCalibration();
            }

            IPeakListLayer peakList;
            IRawFileLayer rawFile;
            // The visible data kind selects matching wrappers for the peak list and the raw file;
            // any other kind throws.
            switch (VisibleData)
            {
                case VisibleData.Ms:
                    peakList = new PeakListFullScan(pl);
                    rawFile = new RawFileFullScan(rf, 2);
                    break;
                case VisibleData.Msms:
                    peakList = new PeakListAif(pl);
                    rawFile = new RawFileAif(rf, 2);
                    break;
                case VisibleData.Sim:
                    peakList = new PeakListSim(pl);
                    rawFile = new RawFileSim(rf);
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            int[] toPaint = peakList.GetPeaksInRectangle(zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes);
            if (toPaint.Length == 0)
            {
                return;
            }

            // Maps a multiplet index to its charge-pair index; multiplets missing from the map
            // have no charge pair.
            Dictionary<int, int> multi2ChPair = peakList.GetMultiplet2ChargePair();

            foreach (int peakInd in toPaint)
            {
                Peak p = peakList.GetPeak(peakInd);
                // A peak's multiplet is found through its isotope cluster, so a peak without a
                // cluster (-1) has neither a multiplet nor a charge pair.
                int isoClusterIndex = peakList.IsotopeClusterIndices[peakInd];
                int multipletIndex = -1;
                int chargePairIndex = -1;
                if (isoClusterIndex != -1)
                {
                    IsotopeCluster isoCl = peakList.GetIsotopeCluster(isoClusterIndex);
                    multipletIndex = isoCl.MultipletIndex;
                }
                if (multipletIndex != -1)
                {
                    if (multi2ChPair.ContainsKey(multipletIndex))
                    {
                        chargePairIndex = multi2ChPair[multipletIndex];
                    }
                }

                // The filter modes skip peaks that lack the chosen grouping; for example, in
                // Multiplet mode a peak whose cluster has no multiplet is not drawn.
                if (showPeakMode == ShowPeakMode.Multiplet)
                {
                    if (multipletIndex == -1)
                    {
                        continue;
                    }
                }
                if (showPeakMode == ShowPeakMode.Isotope)
                {
                    if (isoClusterIndex == -1)
                    {
                        continue;
                    }
                }
                if (showPeakMode == ShowPeakMode.ChargePair)
                {
                    if (chargePairIndex == -1)
                    {
                        continue;
                    }
                }

                // Grouped colour modes use light grey for ungrouped peaks; ByPeak colours every
                // peak by its own index, and ByCharge by the cluster's charge value.
                Color color;
                switch (peakColorMode)
                {
                    case PeakColorMode.ByIsotopeCluster:
                        color = isoClusterIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(isoClusterIndex);
                        break;
                    case PeakColorMode.ByMultiplet:
                        color = multipletIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(multipletIndex);
                        break;
                    case PeakColorMode.ByPeak:
                        color = FormUtil.GetPredefinedColor(peakInd);
                        break;
                    case PeakColorMode.ByCharge:
                        color = isoClusterIndex == -1
                            ? Color.LightGray
                            : FormUtil.GetPredefinedColor(peakList.GetIsotopeCluster(isoClusterIndex).Charge);
                        break;
                    case PeakColorMode.ByChargePair:
                        color = chargePairIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(chargePairIndex);
                        break;
                    case PeakColorMode.ByAifParent:
                        int index = peakList.GetAifParentIndex(peakInd);
                        color = index == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(index);
                        break;
                    default:
                        throw new Exception("Unknown case.");
                }

                PaintPeak(b, p, color, peakList, rawFile, recalTimes, recalMasses, width, height, pl, modelToViewX, modelToViewY, zoomYMin, zoomYMax, lineWidth);
            }
        }

        /// <summary>
        /// Outlines one peak scan by scan: vertical lines at the centre, minimum and maximum m/z
        /// across each scan's time span, caps on the first and last scans, and links between
        /// consecutive drawn scans.
        /// </summary>
        private static void PaintPeak(UnsafeBitmap b, Peak peak, Color color, IPeakListLayer peakList, IRawFileLayer rawFile, bool calibratedRt, bool calibratedMz, int width, int height, PeakListLayer pl, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY, double zoomYMin, double zoomYMax, int peakLineWidth)
        {
            // -1 in valx2 means that no scan has been drawn yet, so the first visible scan has
            // nothing to link back to.
            int valy1 = -1;
            int valx2 = -1, valx1 = -1, valx3 = -1;
            for (int i = 0; i < peak.Count; i++)
            {
                double mz, minMz, maxMz;
                // Calibrated m/z is used only when asked for and when a calibration is loaded;
                // otherwise the peak's raw m/z values are used.
                if (calibratedMz && pl.mzDependentCalibration != null)
                {
                    mz = peak.GetCenterMzCalib(i, pl.mzDependentCalibration, pl.massRecalibrationInPpm);
                    minMz = peak.GetMinMzCalib(i, pl.mzDependentCalibration, pl.massRecalibrationInPpm);
                    maxMz = peak.GetMaxMzCalib(i, pl.mzDependentCalibration, pl.massRecalibrationInPpm);
                }
                else
                {
                    mz = peak.GetCenterMz(i);
                    minMz = peak.GetMinMz(i);
                    maxMz = peak.GetMaxMz(i);
                }
                var valx0 = modelToViewX.Invoke(mz, width);
                int valxMin = modelToViewX.Invoke(minMz, width);
                int valxMax = modelToViewX.Invoke(maxMz, width);
                int scanInd = peak.GetScanIndex(i);
                var rt = rawFile.GetTimeSpan(scanInd);
                float start = rt[0];
                float end = rt[1];
                // Time spans come from the raw scans and are moved into calibrated time when the
                // view shows calibrated retention times.
                if (calibratedRt)
                {
                    start = peakList.GetCalibratedRtFromRt(start);
                    end = peakList.GetCalibratedRtFromRt(end);
                }
                // Scans that are entirely outside the visible time range are skipped, and the next
                // visible scan links to the last scan that was drawn.
                if (end <= zoomYMin || start >= zoomYMax)
                {
                    continue;
                }
                int valy0 = modelToViewY.Invoke(start, height);
                int valy2 = modelToViewY.Invoke(end, height);
                // The horizontal caps are drawn only when the first or last scan itself is
                // visible.
                if (i == 0)
                {
                    b.DrawLine(color, valxMin, valy0, valxMax, valy0, false, peakLineWidth);
                }
                if (i == peak.Count - 1)
                {
                    b.DrawLine(color, valxMin, valy2, valxMax, valy2, false, peakLineWidth);
                }
                // Joins the previous scan's end to this scan's start for the centre, minimum and
                // maximum lines.
                if (valx2 != -1)
                {
                    b.DrawLine(color, valx2, valy1, valx0, valy0, true, peakLineWidth);
                    b.DrawLine(color, valx1, valy1, valxMin, valy0, false, peakLineWidth);
                    b.DrawLine(color, valx3, valy1, valxMax, valy0, false, peakLineWidth);
                }
                b.DrawLine(color, valx0, valy0, valx0, valy2, true, peakLineWidth);
                b.DrawLine(color, valxMin, valy0, valxMin, valy2, false, peakLineWidth);
                b.DrawLine(color, valxMax, valy0, valxMax, valy2, false, peakLineWidth);
                // The end y and x positions are kept so the next scan can connect to this one.
                valy1 = valy2;
                valx2 = valx0;
                valx1 = valxMin;
                valx3 = valxMax;
            }
        }

        /// <summary>
        /// Paints MS/MS precursor symbols, unselected ones first and then the selection, so that
        /// selected symbols are drawn on top.
        /// </summary>
        private void PaintMsms(UnsafeBitmap bitmap, int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY, int fileIndex)
        {
            RawFileLayer rfl = GetRawFileLayer(fileIndex);
            bool onlySelected = ShowOnlySelectedMsms;
            if (!IsProcessed1(fileIndex))
            {
                // Without a raw file layer there are no MS/MS scans to place.
                if (rfl == null)
                {
                    return;
                }
                if (!onlySelected)
                {
                    var ms2 = rfl.GetMs2InRectangle(zoomXMin, zoomXMax, (float)zoomYMin, (float)zoomYMax);
                    PaintMsms(ms2, bitmap, false, false, recalTimes, width, height, modelToViewX, modelToViewY, fileIndex);
                }
                var ms2Selected = Ms2Selection.GetSelectionInRectangle(zoomXMin, zoomXMax, (float)zoomYMin, (float)zoomYMax, rfl);
                PaintMsms(ms2Selected, bitmap, false, true, recalTimes, width, height, modelToViewX, modelToViewY, fileIndex);
            }
            else
            {
                // Goes false after the first failed hit lookup, and every later scan is then
                // treated as unidentified without another lookup.
                bool isMqDataValid = true;
                int[] ms2ScanNumbers = rfl.Ms2ScanNumbers;
                var identified = new List<Tuple<int, byte>>();
                var unidentified = new List<Tuple<int, byte>>();
                if (!onlySelected)
                {
                    float minT = (float) zoomYMin;
                    float maxT = (float) zoomYMax;
                    // The raw layer stores raw retention times, so a calibrated view window is
                    // converted back before it is queried.
                    if (recalTimes)
                    {
                        minT = GetDecalibratedRt(minT, fileIndex);
                        maxT = GetDecalibratedRt(maxT, fileIndex);
                    }
                    var ms2 = rfl.GetMs2InRectangle(zoomXMin, zoomXMax, minT, maxT);
                    foreach (Tuple<int, byte> precursor in ms2)
                    {
                        // Scans whose fragmentation type hides both identified and unidentified
                        // symbols are not classified at all.
                        FragmentationType fragType = FragmentationType.FromEnum(rfl.GetMs2FragmentationType(precursor.Item1));
                        bool paint = fragType.SymbolVisibleIdentified || fragType.SymbolVisibleUnidentified;
                        if (!paint)
                        {
                            continue;
                        }
                        bool isIdentified = false;
                        if (HasParams && isMqDataValid)
                        {
                            try
                            {
                                // A scan counts as identified when the combined data holds an
                                // MS/MS hit for this file index and the scan number of this MS2
                                // scan.
                                MsmsHit msmsHit = GetMsmsHit(fileIndex, ms2ScanNumbers[precursor.Item1]);
                                if (msmsHit != null)
                                {
                                    isIdentified = true;
                                }
                            }
                            catch (ArithmeticException)
                            {
                                isMqDataValid = false;
                            }
                        }
                        if (isIdentified)
                        {
                            identified.Add(precursor);
                        }
                        else
                        {
                            unidentified.Add(precursor);
                        }
                    }
                    PaintMsms(identified.ToArray(), bitmap, true, false, recalTimes, width, height, modelToViewX, modelToViewY, fileIndex);
                    PaintMsms(unidentified.ToArray(), bitmap, false, false, recalTimes, width, height, modelToViewX, modelToViewY, fileIndex);
                    // The lists are cleared so that the selected pass below can reuse them.
                    identified.Clear();
                    unidentified.Clear();
                }

                float minTScan = (float) zoomYMin;
                float maxTScan = (float) zoomYMax;
                if (recalTimes)
                {
                    minTScan = GetDecalibratedRt(minTScan, fileIndex);
                    maxTScan = GetDecalibratedRt(maxTScan, fileIndex);
                }
                var ms2Selected = Ms2Selection.GetSelectionInRectangle(zoomXMin, zoomXMax, minTScan, maxTScan, rfl);
                foreach (Tuple<int, byte> precursor in ms2Selected)
                {
                    FragmentationType fragType = FragmentationType.FromEnum(rfl.GetMs2FragmentationType(precursor.Item1));
                    bool paint = fragType.SymbolVisibleIdentified || fragType.SymbolVisibleUnidentified;
                    if (!paint)
                    {
                        continue;
                    }
                    bool isIdentified = false;
                    if (HasParams && isMqDataValid)
                    {
                        try
                        {
                            var msmsHit = GetMsmsHit(fileIndex, ms2ScanNumbers[precursor.Item1]);
                            if (msmsHit != null)
                            {
                                {
                                    isIdentified = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            isMqDataValid = false;
                        }
                    }
                    if (isIdentified)
                    {
                        identified.Add(precursor);
                    }
                    else
                    {
                        unidentified.Add(precursor);
                    }
                }
                PaintMsms(identified.ToArray(), bitmap, true, true, recalTimes, width, height, modelToViewX, modelToViewY, fileIndex);
                PaintMsms(unidentified.ToArray(), bitmap, false, true, recalTimes, width, height, modelToViewX, modelToViewY, fileIndex);
            }
        }

        /// <summary>
        /// Draws one symbol per precursor; Item1 is the MS2 index used for every raw-layer query,
        /// and the shape, size and colour come from the fragmentation type.
        /// </summary>
        private void PaintMsms(IEnumerable<Tuple<int, byte>> ind, UnsafeBitmap bitmap, bool identified, bool selected, bool recalTimes, int width, int height, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY, int fileIndex)
        {
            RawFileLayer rfl = GetRawFileLayer(fileIndex);
            foreach (Tuple<int, byte> precursor in ind)
            {
                FragmentationType fragType = FragmentationType.FromEnum(rfl.GetMs2FragmentationType(precursor.Item1));
                // Visibility is checked separately for the identified and the unidentified style,
                // so a type can show only one of them.
                bool paint = identified ? fragType.SymbolVisibleIdentified : fragType.SymbolVisibleUnidentified;
                if (!paint)
                {
                    continue;
                }
                float t = rfl.GetMs2Time(precursor.Item1);
                // The MS1 index is found from the raw time before the time is calibrated, because
                // the raw layer works in raw times.
                int ms1Index = rfl.GetMs1IndexFromRt(t);
                if (recalTimes)
                {
                    t = GetCalibratedRtFromRt(t, fileIndex);
                }
                int valy = modelToViewY.Invoke(t, height);
                double parentMz = rfl.GetMs2ParentMz(precursor.Item1);
                double range1 = rfl.GetMs2IsolationMin(precursor.Item1);
                double range2 = rfl.GetMs2IsolationMax(precursor.Item1);
                int valx = modelToViewX.Invoke(parentMz, width);
                SymbolType symbolType = identified ? fragType.SymbolTypeIdentified : fragType.SymbolTypeUnidentified;
                int symbolSize = identified ? fragType.SymbolSizeIdentified : fragType.SymbolSizeUnidentified;
                Color color = identified ? fragType.SymbolColorIdentified : fragType.SymbolColorUnidentified;
                // The enclosing MS1 scan's time span sets the symbol's height: it is placed at the
                // middle of the span, so a span from 10.0 to 10.2 puts it at 10.1.
                var spanFromMs1 = rfl.GetMs1TimeSpan(ms1Index);
                float spanStart = spanFromMs1[0];
                float spanEnd = spanFromMs1[1];
                if (recalTimes)
                {
                    spanStart = GetCalibratedRtFromRt(spanStart, fileIndex);
                    spanEnd = GetCalibratedRtFromRt(spanEnd, fileIndex);
                }
                // Selected symbols use the selection colour and, when the isolation window is
                // known, a rectangle from the isolation minimum to maximum m/z over the MS1 time
                // span.
                if (selected)
                {
                    color = selectedColor;
                    int[] x1;
                    int[] x2;
                    symbolType.GetPath(symbolSize, out x1, out x2);
                    bitmap.DrawPath(color, valx, modelToViewY.Invoke(Math.Min(spanStart, spanEnd) + Math.Abs(spanEnd - spanStart)/2, height), x1, x2);
                    // A NaN lower isolation bound means that no window is drawn.
                    if (!double.IsNaN(range1))
                    {
                        int valx2 = modelToViewX.Invoke(range1, width);
                        int valx3 = modelToViewX.Invoke(range2, width);
                        int valy3 = modelToViewY.Invoke(spanStart, height);
                        int valy2 = modelToViewY.Invoke(spanEnd, height);
                        int x2At = Math.Abs(valx3 - valx2);
                        int y2At = Math.Abs(valy3 - valy2);
                        bitmap.DrawRectangle(color, valx2, Math.Min(valy3, valy2), x2At, y2At);
                    }
                }
                else
                {
                    int[] x1;
                    int[] x2;
                    symbolType.GetPath(symbolSize, out x1, out x2);
                    // An unselected symbol moves to the middle of the MS1 span only when the span
                    // has two entries; otherwise it stays at the MS2 time.
                    if (spanFromMs1.Length == 2)
                    {
                        valy = modelToViewY.Invoke(Math.Min(spanStart, spanEnd) + Math.Abs(spanEnd - spanStart) / 2, height);
                    }
                    bitmap.DrawPath(color, valx, valy, x1, x2);
                }
            }
        }

        /// <summary>
        /// Sealed so that the assignment in the constructor cannot run a subclass override.
        /// </summary>
        public sealed override bool ShowOnlySelectedMsms
        {
            get { return showOnlySelectedMsms; }
            set { showOnlySelectedMsms = value; }
        }

        /// <summary>
        /// Returns null when no combined data has been assigned, so every scan then counts as
        /// unidentified.
        /// </summary>
        private MsmsHit GetMsmsHit(int rawFileIndex, int scanNumber)
        {
            return combinedData == null ? null : combinedData.GetMsmsHit(rawFileIndex, scanNumber);
        }

        /// <summary>
        /// Layer of the run for the current polarity; null also serves IsProcessed1 as the sign
        /// that the run has not been processed.
        /// </summary>
        internal RunLayer GetRunLayer(int index)
        {
            Run run = GetRun(index);
            return run != null ? run.GetLayer(Positive) : null;
        }

        public override PeakColorMode PeakColorMode
        {
            get { return peakColorMode; }
            set { peakColorMode = value; }
        }

        public override ShowPeakMode ShowPeakMode
        {
            get { return showPeakMode; }
            set { showPeakMode = value; }
        }

        /// <summary>
        /// Picks the m/z trace builder by the evidence type and returns null for any other type; it
        /// reads dorleRaParams for the file's label sets, so the parameters must already be loaded.
        /// </summary>
        public IList<double> GetMzTraces(int evidenceId, int fileIndex)
        {
            PeakListLayer pll = GetPeakListLayer(fileIndex);
            AbstractEvidence evidence = CombinedData.GetEvidenceAt(evidenceId);
            GroupParams groupParams = dorleRaParams.GetGroupParamsForFile(fileIndex);
            if (evidence is MultipletEvidence)
            {
                return GetMzTracesMulti((MultipletEvidence) evidence, pll);
            }
            if (evidence is IsotopeEvidence)
            {
                return GetMzTracesIso((IsotopeEvidence) evidence, CombinedData, pll, groupParams.Labels);
            }
            if (evidence is PeakMsmsEvidence)
            {
                return GetMzTracesPeak(groupParams.Labels, evidence, CombinedData);
            }
            return null;
        }

        /// <summary>
        /// Reads straight from CombinedData, which must have been assigned first.
        /// </summary>
        public AbstractEvidence GetEvidenceAt(int index)
        {
            return CombinedData.GetEvidenceAt(index);
        }

        /// <summary>
        /// Converts a raw retention time to calibrated time through the file's peak list layer,
        /// which must exist.
        /// </summary>
        public float GetCalibratedRtFromRt(float time, int fileIndex)
        {
            PeakListLayer pl = GetPeakListLayer(fileIndex);
            return pl.GetCalibratedRtFromRt(time);
        }

        /// <summary>
        /// Reverse of GetCalibratedRtFromRt; used to turn a calibrated view window back into raw
        /// times.
        /// </summary>
        public float GetDecalibratedRt(float time, int fileIndex)
        {
            PeakListLayer pl = GetPeakListLayer(fileIndex);
            return pl.GetDecalibratedRt(time);
        }

        /// <summary>
        /// A file counts as processed once its run has a layer for the current polarity.
        /// </summary>
        public override bool IsProcessed1(int fileIndex)
        {
            return GetRunLayer(fileIndex) != null;
        }

        /// <summary>
        /// Passes on the peak list layer's retention-time calibration curve for file i.
        /// </summary>
        public override void GetRtCalibrationFunction(int i, out float[] rt, out float[] deltaRt)
        {
            PeakListLayer pll = GetPeakListLayer(i);
            pll.GetRtCalibrationFunction(out rt, out deltaRt);
        }

        /// <summary>
        /// realTimeColoring 1 and 2 colour by isotope cluster and 3 and 4 by label index; 2 and 4
        /// skip peaks that lack that grouping, while 1 and 3 draw them in light grey.
        /// </summary>
        public override void PaintRealTimePeaks(UnsafeBitmap b,
            IEnumerable<RealTimePeak> realTimePeaks1, int realTimeColoring, int width, int height, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY,
            double zoomYMin, double zoomYMax)
        {
            foreach (RealTimePeak peak in realTimePeaks1)
            {
                // Magenta stays as the colour for any coloring value that the switch does not
                // handle.
                Color color = Color.Magenta;
                switch (realTimeColoring)
                {
                    case 1:
                    case 2:
                        int isoClusterIndex = peak.IsotopeClusterIndex;
                        if (isoClusterIndex < 0)
                        {
                            if (realTimeColoring == 2)
                            {
                                continue;
                            }
                            else
                            {
                                color = Color.LightGray;
                            }
                        }
                        else
                        {
                            color = FormUtil.GetPredefinedColor(isoClusterIndex);
                        }
                        break;
                    case 3:
                    case 4:
                        int multipletIndex = peak.LabelIndex;
                        if (multipletIndex < 0)
                        {
                            if (realTimeColoring == 4)
                            {
                                continue;
                            }
                            else
                            {
                                color = Color.LightGray;
                            }
                        }
                        else
                        {
                            color = FormUtil.GetPredefinedColor(multipletIndex);
                        }
                        break;
                }
                // Real-time peaks are always drawn against the selected file with the base class's
                // line width.
                PaintRealTimePeak(b, peak, color, width, height, modelToViewX, modelToViewY, zoomYMin, zoomYMax, selectedFileIndex, PeakLineWidth);
            }
        }

        /// <summary>
        /// Same scan-by-scan outline as PaintPeak, but with uncalibrated m/z and with times taken
        /// from the MS1 time span of each scan in the raw layer.
        /// </summary>
        private void PaintRealTimePeak(UnsafeBitmap b, RealTimePeak peak, Color color, int width, int height, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY, double zoomYMin, double zoomYMax, int fileIndex, int lineWidth)
        {
            int valy1 = -1;
            int valx2 = -1, valx1 = -1, valx3 = -1;
            for (int k = 0; k < peak.Count; k++)
            {
                var valx0 = modelToViewX.Invoke(peak.GetCenterMass(k), width);
                int valxMin = modelToViewX.Invoke(peak.GetMinMass(k), width);
                int valxMax = modelToViewX.Invoke(peak.GetMaxMass(k), width);
                int scanInd = peak.GetScanIndex(k);
                var rt = GetRawFileLayer(fileIndex).GetMs1TimeSpan(scanInd);
                // Scans outside the visible time range are skipped, as in PaintPeak.
                if (rt[1] <= zoomYMin || rt[0] >= zoomYMax)
                {
                    continue;
                }
                var valy0 = modelToViewY.Invoke(rt[0], height);
                var valy2 = modelToViewY.Invoke(rt[1], height);
                if (k == 0)
                {
                    b.DrawLine(color, valxMin, valy0, valxMax, valy0, false, lineWidth);
                }
                if (k == peak.Count - 1)
                {
                    b.DrawLine(color, valxMin, valy2, valxMax, valy2, false, lineWidth);
                }
                if (valx2 != -1)
                {
                    b.DrawLine(color, valx2, valy1, valx0, valy0, true, lineWidth);
                    b.DrawLine(color, valx1, valy1, valxMin, valy0, false, lineWidth);
                    b.DrawLine(color, valx3, valy1, valxMax, valy0, false, lineWidth);
                }
                b.DrawLine(color, valx0, valy0, valx0, valy2, true, lineWidth);
                b.DrawLine(color, valxMin, valy0, valxMin, valy2, false, lineWidth);
                b.DrawLine(color, valxMax, valy0, valxMax, valy2, false, lineWidth);
                valy1 = valy2;
                valx2 = valx0;
                valx1 = valxMin;
                valx3 = valxMax;
            }
        }

        /// <summary>
        /// Name of the run at this index; GetRun returns null when no run has been added.
        /// </summary>
        public override string GetRawFileName(int index)
        {
            return GetRun(index).RawFileName;
        }

        public override string GetRawFilePath(int index)
        {
            return GetRun(index).RawFilePath;
        }

        /// <summary>
        /// Empties the MS/MS selection, so the next paint shows no selected symbols.
        /// </summary>
        public void ClearMs2Selection()
        {
            Ms2Selection.ClearSelection();
        }
    }
}
