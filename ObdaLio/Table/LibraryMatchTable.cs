/*
 * Shows library match results in two ways. As a virtual grid, rows come from the combined data on
 * demand. As an exported table, columns are declared first and then filled run by run from each
 * raw file's positive layer. Fill writes cells by the same column names that CreateColumns
 * declares, so renaming a column in one place means renaming it in the other too.
 */
using System;
using System.Windows;
using System.Windows.Forms;

using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Matching;

using BaseLib.Forms.Table;

namespace ObdaLio.Table
{
    public class LibraryMatchTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;

        /// <summary>
        /// The grid's row count is fixed here from LibraryMatchCount, so GetRowData must accept
        /// each index from zero up to that count.
        /// </summary>
        public LibraryMatchTable(CombinedData combinedData)
            : base("Library match", "", combinedData.LibraryMatchCount)
        {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(int row)
        {
            return combinedData.GetLibraryMatchTableRow(row);
        }

        /// <summary>
        /// The combined data argument is not read here, so the column set is the same for every
        /// input. Column order sets the output order, and each name is a key that Fill uses.
        /// </summary>
        public static void CreateColumns(DataTableWriterSerializer table, CombinedData combinedData1)
        {
            table.Description = "";
            table.AddColumn("Raw file", 200, ColumnType.String, "", Visibility.Visible);
            table.AddColumn("m/z", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Charge", 70, ColumnType.Integer, "", Visibility.Visible);
            table.AddColumn("Retention time", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("m/z (feature)", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Mass error [ppm]", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Retention time (feature)", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Retention time difference", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("m/z difference", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("m/z (label)", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("m/z (label) error [mDa]", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Retention time (label)", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Retention time difference (label)", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Intensity (feature)", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Intensity (label)", 70, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn("Ratio", 70, ColumnType.Double, "", Visibility.Visible);
        }

        /// <summary>
        /// Opens a Run for each configured file path and reads only its positive layer. Runs with
        /// no library match add no rows.
        /// </summary>
        public static void Fill(DataTableWriterSerializer table, CombinedData cdata, DorleRaParams mqpar)
        {
            foreach (var filePath in mqpar.FilePaths)
            {
                Run run = new Run(filePath);
                RunLayer rl = run.GetPosLayer();

                if (!rl.HasLibraryMatch) continue;

                Fill(table, rl);
            }
        }

        /// <summary>
        /// Adds at most one row per library match entry. The entry's index j is used across all the
        /// parallel arrays of the match data.
        /// </summary>
        private static void Fill(IDataTable table, RunLayer rl)
        {
            LibraryMatchData lmData = rl.LibraryMatchData;
            for (int j = 0; j < lmData.Count; j++)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = rl.RawFileName;
                double mass = lmData.mzs[j];
                double rt = lmData.rts[j];
                row["m/z"] = mass;
                row["Retention time"] = rt;
                row["Charge"] = lmData.chs[j];
                    // A row for an entry with no matched feature is never added, even though its
                    // first cells were already set.
                    if (lmData.multipletMatchInd[j] < 0) continue;
                    double massMp = lmData.multipletMatchMz[j];
                    row["m/z (feature)"] = massMp;
                    // Relative deviation of the feature m/z from the library m/z. For example, 500
                    // against 500.001 gives about 2 ppm.
                    row["Mass error [ppm]"] = (massMp - mass) / mass * 1e6;
                    double rtMp = lmData.multipletMatchRt[j];
                    row["Retention time (feature)"] = rtMp;
                    row["Retention time difference"] = rtMp - rt;
                    // Turns the label mass difference into an m/z spacing. For example, 8 at
                    // charge 2 gives 4.
                    double massDiff = lmData.labelMassDiffs[j] / lmData.chs[j];
                    row["m/z difference"] = massDiff;
                    if (lmData.labelPartnerMultipletInd[j] >= 0)
                    {
                        double massSh = lmData.labelPartnerMultipletMz[j];
                        row["m/z (label)"] = massSh;
                        // Shows how far the partner lies from the feature m/z plus the expected
                        // spacing, converted from Da to mDa.
                        row["m/z (label) error [mDa]"] = (massSh - massMp - massDiff) * 1000;
                        double rtSh = lmData.labelPartnerMultipletRt[j];
                        row["Retention time (label)"] = rtSh;
                        row["Retention time difference (label)"] = rtSh - rtMp;
                    }
                    row["Intensity (feature)"] = lmData.multipletMatchIntensities[j];
                    // Label columns stay empty when no label partner was found.
                    if (lmData.labelPartnerMultipletInd[j] >= 0)
                    {
                        row["Intensity (label)"] = lmData.labelPartnerMultipletIntensities[j];
                        double ratio = lmData.labelPartnerMultipletIntensities[j] / lmData.multipletMatchIntensities[j];
                        // A positive spacing puts the partner at the higher m/z. Inverting when
                        // the spacing is negative keeps the ratio as higher-m/z intensity over
                        // lower-m/z intensity. For example, a partner at 200 and a feature at 100
                        // give 2 or 0.5.
                        if (massDiff < 0)
                        {
                            ratio = 1 / ratio;
                        }
                        row["Ratio"] = ratio;
                    }

                    table.AddRow(row);
                }
        }
    }
}
