/*
 * Exposes quality statistics for each full (MS1) scan as a table, in two ways: as a virtual table
 * whose rows are fetched on demand from the combined data, and through static helpers that declare
 * the columns and then fill one row per MS1 scan of a raw file. CreateColumns must run on a table
 * before FillTable, because FillTable writes each cell by a column name declared there. The
 * fraction and experiment cells are written under the same parameter flags that added their
 * columns. FillTable opens a run and reads per-scan arrays and complexity histograms, looking each
 * histogram up at the scan's retention time. It disposes the run after the last row.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BaseLib.Forms.Table;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Raw;

namespace ObdaLio.Table
{
    /// <summary>
    /// Virtual table over the msScans rows held by the combined data. The row count is fixed at
    /// construction from GetMsScansTableCount, and a row's contents are produced only when
    /// GetRowData asks for that row.
    /// </summary>
    public class MsScansTable : VirtualDataTable
    {
        /// <summary>
        /// Supplies both the row count given to the base class and the contents of each row, so
        /// rows can be fetched lazily.
        /// </summary>
        private readonly CombinedData combinedData;
        public MsScansTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetMsScansTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Passes the row index straight to the combined data, so indices follow its msScans table
        /// ordering.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetMsScansTableRow(row);
        }

        /// <summary>
        /// Declares the msScans columns in display order. Optional columns are added only when the
        /// parameters report fractions or experiments, or when the combined data reports AIF or
        /// MS/MS data, so the number of columns varies between data sets.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData data, DorleRaParams mqpar)
        {
            table.Description =
                "The msScans table contains information about the full scans, which can be used to verify " +
                "data quality and generated useful statistics about the interaction between the samples and LC.";
            table.AddColumn("Raw file", 120, ColumnType.String,
                "The name of the RAW-file the mass spectral data originates from.", Visibility.Visible);
            table.AddColumn("Scan number", 70, ColumnType.Integer,
                "The scan number (defined in the raw-file) at which the full scan was made.", Visibility.Visible);
            table.AddColumn("Scan index", 70, ColumnType.Integer,
                "The consecutive index of this full scan.", Visibility.Visible);
            table.AddColumn("Retention time", 70, ColumnType.Float,
                "The retention time at which the full scan was made.", Visibility.Visible);
            table.AddColumn("Cycle time", 70, ColumnType.Float,
                "The total time (full scan including the tandem MS scans) this full scan has taken up.",
                Visibility.Visible);
            table.AddColumn("Ion injection time", 70, ColumnType.Float,
                "The total injection time that was required to capture the specified amount of ions. " +
                "This value is limited by a maximum, which can be used to determine whether the time has " +
                "maxed out (indicative of a bad acquisition).",
                Visibility.Visible);
            table.AddColumn("Base peak intensity", 70, ColumnType.Float,
                "The intensity of the most intense ion in the spectrum.", Visibility.Visible);
            table.AddColumn("Total ion current", 70, ColumnType.Float,
                "The total intensity acquired in the full scan.", Visibility.Visible);
            table.AddColumn("MS/MS count", 70, ColumnType.Integer,
                "The number of tandem MS scans that were made based on this full scan " +
                "(e.g. a top 10 method selects the top 10 most intense ions in the scan and fragments those).",
                Visibility.Visible);
            table.AddColumn("Mass calibration", 70, ColumnType.Float,
                "The applied mass correction in Th to the full scan.",
                Visibility.Visible);
            // The Fraction column exists only for fractionated parameter sets; FillTable fills it
            // only when the same flag has replaced its no-fraction marker.
            if (mqpar.HasFractions)
                table.AddColumn("Fraction", 60, ColumnType.Integer,
                    "The fraction measured with this full scan.", Visibility.Visible);

            // Looping over a one-name or empty array adds the Experiment column only when
            // experiments are defined; FillTable builds the identical array, so the cell names
            // match.
            foreach (var name in mqpar.HasExperiments ? new[] { "Experiment" } : new string[0])
                table.AddColumn(name, 35, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("Peak length", 70, ColumnType.Float,
                "The average time between the start and the end of the peaks detected in the full scan.", Visibility.Visible);
            table.AddColumn("Isotope pattern length", 70, ColumnType.Float,
                "The average time between the start and the end of the isotope patterns detected in the full scan.",
                Visibility.Visible);
            table.AddColumn("Multiplet length", 70, ColumnType.Float,
                "The average time between the start and the end of the isotope patterns of the labeling multiplets " +
                "detected in the full scan.",
                Visibility.Visible);
            table.AddColumn("Peaks / s", 70, ColumnType.Float,
                "The average number of peaks detected per second of chromatography.", Visibility.Visible);
            table.AddColumn("Single peaks / s", 70, ColumnType.Float,
                "The average number of single peaks detected per second of chromatography.", Visibility.Visible);
            table.AddColumn("Isotope patterns / s", 70, ColumnType.Float,
                "The average number of isotope patterns detected per second of chromatography.", Visibility.Visible);
            table.AddColumn("Single isotope patterns / s", 70, ColumnType.Float,
                "The average number of single isotope patterns detected per of second chromatography.",
                Visibility.Visible);
            table.AddColumn("Multiplets / s", 70, ColumnType.Float,
                "The average number of labeling multiplets detected per of second chromatography.", Visibility.Visible);
            table.AddColumn("Identified multiplets / s", 70, ColumnType.Float,
                "The percentage of labeling multiplets actually identified.", Visibility.Visible);
            table.AddColumn("Multiplet identification rate [%]", 70, ColumnType.Float,
                "The percentage of the detected labeling multiplets that were identified.", Visibility.Visible);
            // The five AIF rate columns are added only when the combined data reports AIF data.
            if (data.HasAif)
            {
                table.AddColumn("AIF peaks / s", 70, ColumnType.Float,
                    "The average number of AIF peaks detected per second of chromatography.", Visibility.Visible);
                table.AddColumn("AIF single peaks / s", 70, ColumnType.Float,
                    "The average number of AIF single peaks detected per second of chromatography.", Visibility.Visible);
                table.AddColumn("AIF isotope patterns / s", 70, ColumnType.Float,
                    "The average number of AIF isotope patterns detected per second of chromatography.",
                    Visibility.Visible);
                table.AddColumn("AIF single isotope patterns / s", 70, ColumnType.Float,
                    "The average number of AIF single isotope patterns detected per of second chromatography.",
                    Visibility.Visible);
                table.AddColumn("AIF multiplets / s", 70, ColumnType.Float,
                    "The average number of AIF labeling multiplets detected per of second chromatography.",
                    Visibility.Visible);
            }
            // The MS/MS rate columns are added only when the combined data reports MS/MS data.
            if (data.HasMsms)
            {
                table.AddColumn("MS/MS / s", 70, ColumnType.Float,
                    "The average number of MS/MS events per second of chromatography.", Visibility.Visible);
                table.AddColumn("Identified MS/MS / s", 70, ColumnType.Float,
                    "The average number of identified MS/MS events per second of chromatography.", Visibility.Visible);
                table.AddColumn("MS/MS identification rate [%]", 70, ColumnType.Float,
                    "The percentage of tandem MS scans that were identified.", Visibility.Visible);
            }
            // These four diagnostic columns are always present and are filled for every row from
            // GetMs1DiagnosticData.
            table.AddColumn("Intens Comp Factor", 80, ColumnType.Double, "Taken from the Thermo RAW file.", Visibility.Visible);
            table.AddColumn("CTCD Comp", 80, ColumnType.Double, "Taken from the Thermo RAW file.", Visibility.Visible);
            table.AddColumn("RawOvFtT", 80, ColumnType.Double, "For Thermo Fisher only. TIC estimation done with the orbitrap cell.", Visibility.Visible);
            table.AddColumn("AGC Fill", 80, ColumnType.Double, "Taken from the Thermo RAW file.", Visibility.Visible);
        }

        /// <summary>
        /// Adds one row per MS1 scan of rawFile. rawFileIndex selects this file's fraction and
        /// experiment from the parameters, and param's run type decides whether AIF or standard
        /// MS/MS rates are written. Each per-scan array is checked before use, so empty arrays
        /// leave their cells unset instead of failing.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex,
            GroupParams param, DorleRaParams mqpar, CombinedData data)
        {
            // The run owns every layer and array read below and is released by DeepDispose only
            // after the loop.
            var run = new Run(rawFile);
            var posLayer = run.GetPosLayer();
            var peakListLayer = posLayer.PeakListLayer;
            var rawFileLayer = posLayer.RawFileLayer;
            var ms1ScanNumbers = rawFileLayer.Ms1ScanNumbers;
            var ms1Rt = rawFileLayer.Ms1Rt;
            var ms1Iit = rawFileLayer.Ms1IonInjectionTimes;
            var ms1Intens = rawFileLayer.Ms1BasepeakIntensities;
            var ms1Ets = rawFileLayer.Ms1ElapsedTimes;
            var ms2Ets = rawFileLayer.Ms2ElapsedTimes;
            var ms1Tics = rawFileLayer.Ms1Tic;
            var ms2Rts = rawFileLayer.Ms2Rt;
            var scanDepCalib = peakListLayer.ScanDependentCalibration;
            // The number of rows comes from the MS1 retention times. Most other per-scan arrays
            // are indexed by the same i and checked against their own length first.
            var scanCount = ms1Rt.Length;
            // short.MaxValue marks "no fraction". With HasFractions it is replaced by this file's
            // entry, and the loop writes the Fraction cell only when the value differs from the
            // marker.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions)
                fraction = mqpar.Fractions[rawFileIndex];
            // Each experiment column name maps to this file's experiment, so every row of the file
            // gets the same value.
            var experiments = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            var expValueDict = new Dictionary<string, string>();
            foreach (var experiment in experiments)
                expValueDict[experiment] = mqpar.Experiments[rawFileIndex];
            // The complexity data holds histograms that are looked up by retention time. Any of
            // them may be null, and a null histogram leaves its cell empty.
            var histograms = peakListLayer.GetComplexityData();
            for (var i = 0; i < scanCount; i++)
            {
                var row = table.NewRow();
                row["Raw file"] = posLayer.RawFileName;
                row["Scan index"] = i;
                // A scan number is written only when the array has entries; the scan index still
                // identifies the row.
                if (ms1ScanNumbers.Length > 0)
                    row["Scan number"] = ms1ScanNumbers[i];
                // rt is the lookup key for every histogram cell in this row.
                var rt = 0f;
                if (ms1Rt.Length > 0)
                {
                    rt = ms1Rt[i];
                    row["Retention time"] = NumUtils.RoundSignificantDigits(rt, 5);
                }
                // Cycle time needs the retention time of the next full scan, so the last scan gets
                // neither a cycle time nor an MS/MS count.
                if (ms1Rt.Length > 0 && ms1Ets.Length > 0)
                    if (i < scanCount - 1)
                    {
                        // The retention-time gap is multiplied by 60; for example, consecutive
                        // values 10.00 and 10.02 give 0.02 * 60 = 1.2.
                        var cycleTime = (ms1Rt[i + 1] - ms1Rt[i]) * 60.0;
                        // The two index lookups bracket the MS/MS retention times between this
                        // full scan and the next one.
                        var ms2From = ArrayUtils.CeilIndex(ms2Rts, ms1Rt[i]);
                        var ms2To = ArrayUtils.FloorIndex(ms2Rts, ms1Rt[i + 1]);
                        row["Cycle time"] = NumUtils.RoundSignificantDigits(cycleTime, 5);
                        if (ms2Ets.Length > 0)
                        {
                            var nMs2 = 0;
                            // The count is the inclusive index span: with ms2From 40 and ms2To 49
                            // it is 49 - 40 + 1 = 10. If either lookup returns -1, the count is 0.
                            if (ms2From != -1 && ms2To != -1)
                                nMs2 = ms2To - ms2From + 1;
                            row["MS/MS count"] = nMs2;
                        }
                    }
                // Raw per-scan values are rounded to 5 significant digits; the histogram-based
                // cells below use 4.
                if (ms1Iit.Length > 0 && i < ms1Iit.Length)
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(ms1Iit[i], 5);
                if (ms1Intens.Length > 0 && i < ms1Intens.Length)
                    row["Base peak intensity"] = NumUtils.RoundSignificantDigits(ms1Intens[i], 5);
                if (ms1Tics.Length > 0 && i < ms1Tics.Length)
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(ms1Tics[i], 5);
                // The calibration array may be null as well as shorter than the scan count, so
                // both cases are checked.
                if (scanDepCalib != null && scanDepCalib.Length > 0 && i < scanDepCalib.Length)
                    row["Mass calibration"] = NumUtils.RoundSignificantDigits(scanDepCalib[i], 5);
                if (fraction != short.MaxValue)
                    row["Fraction"] = fraction;
                foreach (var experiment in experiments)
                    row[experiment] = expValueDict[experiment];
                // Each length or per-second cell reads its histogram at this scan's retention time
                // and is skipped when the histogram is null.
                if (histograms.peakLengthTInt != null)
                    row["Peak length"] = NumUtils.RoundSignificantDigits(histograms.peakLengthTInt.Get(rt), 4);
                if (histograms.isoLengthTInt != null)
                    row["Isotope pattern length"] =
                        NumUtils.RoundSignificantDigits(histograms.isoLengthTInt.Get(rt), 4);
                if (histograms.silLengthTInt != null)
                    row["Multiplet length"] =
                        NumUtils.RoundSignificantDigits(histograms.silLengthTInt.Get(rt), 4);
                if (histograms.peakHistTInt != null)
                    row["Peaks / s"] = NumUtils.RoundSignificantDigits(histograms.peakHistTInt.Get(rt), 4);
                if (histograms.peakNoIsoHistTInt != null)
                    row["Single peaks / s"] =
                        NumUtils.RoundSignificantDigits(histograms.peakNoIsoHistTInt.Get(rt), 4);
                if (histograms.isoHistTInt != null)
                    row["Isotope patterns / s"] =
                        NumUtils.RoundSignificantDigits(histograms.isoHistTInt.Get(rt), 4);
                if (histograms.isoNoSilHistTInt != null)
                    row["Single isotope patterns / s"] =
                        NumUtils.RoundSignificantDigits(histograms.isoNoSilHistTInt.Get(rt), 4);
                // A missing multiplet histogram gives NaN instead of skipping the cell, so both
                // multiplet cells below are always written. Because NaN > 0 is false, the
                // identification rate is then left empty.
                double nSil = histograms.silHistTInt != null ? histograms.silHistTInt.Get(rt) : double.NaN;
                double nSilIden = histograms.silHistIdenTInt != null ? histograms.silHistIdenTInt.Get(rt) : double.NaN;
                // The rate is written only when multiplets were detected, which also avoids
                // dividing by zero; 2 identified out of 8 gives 2 / 8 * 100 = 25.
                if (nSil > 0)
                    row["Multiplet identification rate [%]"] = NumUtils.RoundSignificantDigits(nSilIden / nSil * 100, 4);
                row["Multiplets / s"] = NumUtils.RoundSignificantDigits(nSil, 4);
                row["Identified multiplets / s"] = NumUtils.RoundSignificantDigits(nSilIden, 4);
                // The AIF lookups have no null checks, so this branch relies on every AIF
                // histogram being present when the run type is all-ion fragmentation.
                if (param.lcmsRunType == LcmsRunType.AllIonFragmentation)
                {
                    row["AIF peaks / s"] = NumUtils.RoundSignificantDigits(histograms.peakHistFrfTInt.Get(rt), 4);
                    row["AIF single peaks / s"] = NumUtils.RoundSignificantDigits(histograms.peakNoIsoHistFrfTInt.Get(rt), 4);
                    row["AIF isotope patterns / s"] =
                        NumUtils.RoundSignificantDigits(histograms.isoHistFrfTInt.Get(rt), 4);
                    row["AIF single isotope patterns / s"] =
                        NumUtils.RoundSignificantDigits(histograms.isoNoSilHistFrfTInt.Get(rt), 4);
                    row["AIF multiplets / s"] =
                        NumUtils.RoundSignificantDigits(histograms.silHistFrfTInt.Get(rt), 4);
                }
                // MS/MS cells require both a standard run and MS/MS data, and they read the two
                // histograms without null checks.
                if (param.lcmsRunType == LcmsRunType.Standard && data.HasMsms)
                {
                    var nMsms = histograms.msmsHistTInt.Get(rt);
                    var nMsmsIden = histograms.msmsIdenHistTInt.Get(rt);
                    row["MS/MS / s"] = NumUtils.RoundSignificantDigits(nMsms, 4);
                    row["Identified MS/MS / s"] = NumUtils.RoundSignificantDigits(nMsmsIden, 4);
                    // The rate is written only for a positive MS/MS count; 30 identified out of
                    // 120 gives 25.
                    if (nMsms > 0)
                        row["MS/MS identification rate [%]"] = NumUtils.RoundSignificantDigits(nMsmsIden / nMsms * 100, 4);
                }

                double intensCompFactor;
                double ctcdComp;
                double rawOvFtT;
                float agcFill;
                // Diagnostic values are fetched for scan index i and written without rounding for
                // every row.
                posLayer.RawFileLayer.GetMs1DiagnosticData(i, out intensCompFactor, out ctcdComp, out rawOvFtT, out agcFill);
                row["Intens Comp Factor"] = intensCompFactor;
                row["CTCD Comp"] = ctcdComp;
                row["RawOvFtT"] = rawOvFtT;
                row["AGC Fill"] = agcFill;
                table.AddRow(row);
            }
            // The run is released only after all rows are built, because the arrays and histograms
            // used above come from its layers.
            run.DeepDispose();
        }
    }
}
