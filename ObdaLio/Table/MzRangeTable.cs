/*
 * Builds complexity statistics along the m/z axis for a raw file, in two ways: as a virtual table
 * whose rows come precomputed from the combined data, and through static helpers that declare
 * columns and then fill one row per step of 1 in m/z. Both helpers call ReadFileInfo on the
 * combined data first. FillTable takes the m/z range from the raw-file layer and reads the
 * complexity histograms, which are looked up by m/z, at each step. It writes the results under the
 * column names that CreateColumns declared.
 */
using System;
using System.Windows;
using BaseLib.Forms.Table;
using BaseLib.Num;
using ObdaLio.Basic;
using ObdaLio.Data;

namespace ObdaLio.Table
{
    /// <summary>
    /// Virtual table over the m/z-range rows held by the combined data. The row count is fixed at
    /// construction, and rows are produced only when requested.
    /// </summary>
    public class MzRangeTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;
        public MzRangeTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetMzRangeTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Passes the row index straight to the combined data's m/z-range table.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetMzRangeTableRow(row);
        }

        /// <summary>
        /// Reads the combined data's file info before its HasAif and HasMsms flags decide which
        /// optional columns are added.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData)
        {
            combinedData.ReadFileInfo();
            table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW-file the mass spectral data was derived from.", Visibility.Visible);
            table.AddColumn("m/z", 80, ColumnType.Float, "The mass-over-charge value.", Visibility.Visible);
            table.AddColumn("Peaks / Da", 70, ColumnType.Float, "The average number of peaks detected per Dalton.", Visibility.Visible);
            table.AddColumn("Single peaks / Da", 70, ColumnType.Float, "The average number of single peaks detected per Dalton.", Visibility.Visible);
            table.AddColumn("Isotope patterns / Da", 70, ColumnType.Float, "The average number of isotope patterns detected per Dalton.", Visibility.Visible);
            table.AddColumn("Single isotope patterns / Da", 70, ColumnType.Float, "The average number of single isotope patterns detected per Dalton.", Visibility.Visible);
            table.AddColumn("SILAC pairs / Da", 70, ColumnType.Float, "The average number of SILAC pairs detected per Dalton.", Visibility.Visible);
            table.AddColumn("Identified SILAC pairs / Da", 70, ColumnType.Float, "The percentage of SILAC pairs actually identified.", Visibility.Visible);
            table.AddColumn("SILAC identification rate [%]", 70, ColumnType.Float, "The percentage of the detected SILAC pairs that were identified.", Visibility.Visible);
            if (combinedData.HasAif)
            {
                table.AddColumn("AIF Peaks / Da", 70, ColumnType.Float, "The average number of AIF peaks detected per Dalton.", Visibility.Visible);
                table.AddColumn("AIF Single peaks / Da", 70, ColumnType.Float, "The average number of AIF single peaks detected per Dalton.", Visibility.Visible);
                table.AddColumn("AIF Isotope patterns / Da", 70, ColumnType.Float, "The average number of AIF isotope patterns detected per Dalton.", Visibility.Visible);
                table.AddColumn("AIF Single isotope patterns / Da", 70, ColumnType.Float, "The average number of AIF single isotope patterns detected per Dalton.", Visibility.Visible);
                table.AddColumn("AIF SILAC pairs / Da", 70, ColumnType.Float, "The average number of AIF SILAC pairs detected per Dalton.", Visibility.Visible);
            }
            if (combinedData.HasMsms)
            {
                table.AddColumn("MS/MS / Da", 70, ColumnType.Float, "The average number of MS/MS events per Dalton.", Visibility.Visible);
                table.AddColumn("Identified MS/MS / Da", 70, ColumnType.Float, "The average number of identified MS/MS events per Dalton.", Visibility.Visible);
                table.AddColumn("Identification rate [%]", 70, ColumnType.Float, "The percentage of tandem MS scans that were identified.", Visibility.Visible);
            }
        }

        /// <summary>
        /// Adds rows for one raw file, stepping through its m/z range. It returns without adding
        /// any rows when the peak list has no complexity data.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData, GroupParams param)
        {
            combinedData.ReadFileInfo();

            var run = new Run(rawFile);
            var posLayer = run.GetPosLayer();
            var peakListLayer = posLayer.PeakListLayer;
            var complexity = peakListLayer.GetComplexityData();

            if (complexity == null)
            {
                return;
            }
            var rawFileLayer = posLayer.RawFileLayer;
            var firstMs1Mz = rawFileLayer.Ms1MassMin;
            var firstMs2Mz = rawFileLayer.Ms2MassMin;
            var lastMs1Mz = rawFileLayer.Ms1MassMax;
            var lastMs2Mz = rawFileLayer.Ms2MassMax;
            // The range spans both MS levels: with MS1 at 300 to 1650 and MS2 at 100 to 2000, rows
            // run from 100 to 2000.
            var firstMz = Math.Min(firstMs1Mz, firstMs2Mz);
            var lastMz = Math.Max(lastMs1Mz, lastMs2Mz);
            var rawFileName = posLayer.RawFileName;
            var lcmsRunType = param.lcmsRunType;
            // Both layers are disposed once the range limits and file name have been copied out;
            // the loop uses only those copies and the complexity data obtained earlier.
            posLayer.PeakListLayer.Dispose();
            posLayer.RawFileLayer.Dispose();

            // Steps by 1 starting exactly at firstMz, without rounding, so a start of 100.4 yields
            // rows at 100.4, 101.4 and onward while the value stays at or below lastMz.
            for (var mz = firstMz; mz <= lastMz; mz = mz+1)
            {
                var row = table.NewRow();
                row["Raw file"] = rawFileName;
                row["m/z"] = mz;
                if (complexity.peakHistMInt != null)
                    row["Peaks / Da"] = NumUtils.RoundSignificantDigits(complexity.peakHistMInt.Get(mz), 4);
                if (complexity.peakNoIsoHistMInt != null)
                    row["Single peaks / Da"] = NumUtils.RoundSignificantDigits(complexity.peakNoIsoHistMInt.Get(mz), 4);
                if (complexity.isoHistMInt != null)
                    row["Isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexity.isoHistMInt.Get(mz), 4);
                if (complexity.isoNoSilHistMInt != null)
                    row["Single isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexity.isoNoSilHistMInt.Get(mz), 4);
                // A missing SILAC histogram gives NaN, so both SILAC cells are still written, and
                // NaN > 0 being false leaves the rate empty.
                double nSil = complexity.silHistMInt != null ? complexity.silHistMInt.Get(mz) : double.NaN;
                double nSilIden = complexity.silHistIdenMInt != null ? complexity.silHistIdenMInt.Get(mz) : double.NaN;
                row["SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(nSil, 4);
                row["Identified SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(nSilIden, 4);
                // The rate is written only for a positive pair count; 3 identified out of 12 gives
                // 25.
                if (nSil > 0)
                    row["SILAC identification rate [%]"] = NumUtils.RoundSignificantDigits(nSilIden / nSil * 100, 4);
                // The AIF branch is chosen by the group's run type and reads its histograms
                // without null checks.
                if (lcmsRunType == LcmsRunType.AllIonFragmentation)
                {
                    row["AIF Peaks / Da"] = NumUtils.RoundSignificantDigits(complexity.peakHistFrfMInt.Get(mz), 4);
                    row["AIF Single peaks / Da"] = NumUtils.RoundSignificantDigits(complexity.peakNoIsoHistFrfMInt.Get(mz), 4);
                    row["AIF Isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexity.isoHistFrfMInt.Get(mz), 4);
                    row["AIF Single isotope patterns / Da"] = NumUtils.RoundSignificantDigits(
                        complexity.isoNoSilHistFrfMInt.Get(mz), 4);
                    row["AIF SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(complexity.silHistFrfMInt.Get(mz), 4);
                }
                // For standard runs the MS/MS histograms are read without a null check or a
                // HasMsms check. The rate is written only when the MS/MS count is positive.
                if (lcmsRunType == LcmsRunType.Standard)
                {
                    var nMsms = complexity.msmsHistMInt.Get(mz);
                    var nMsmsIden = complexity.msmsIdenHistMInt.Get(mz);
                    row["MS/MS / Da"] = NumUtils.RoundSignificantDigits(nMsms, 4);
                    row["Identified MS/MS / Da"] = NumUtils.RoundSignificantDigits(nMsmsIden, 4);
                    if (nMsms > 0)
                        row["Identification rate [%]"] = NumUtils.RoundSignificantDigits(nMsmsIden / nMsms * 100, 4);
                }
                table.AddRow(row);
            }
            // Releases the rest of the run after all rows are added.
            run.DeepDispose();
        }
    }
}
