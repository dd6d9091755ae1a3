/*
 * Builds the table of MS3 scans, with one row per scan giving raw file, scan number and retention
 * time. The virtual table takes its row count from CombinedData when it is built and fetches each
 * row by index when asked. CreateColumns defines the columns, and FillTable fills a table of the
 * same shape from one raw file. It reads the scan numbers and retention times of the layer
 * returned by GetPosLayer.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLib.Num;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Denovo;
using MsLib.Data.Protein;
using MsLib.Raw;

namespace ObdaLio.Table
{
    public class Ms3ScansTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is fixed here from GetMs3ScansTableCount, so rows added to CombinedData
        /// later are not seen by this instance.
        /// </summary>
        public Ms3ScansTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetMs3ScansTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Rows are not cached; each call asks CombinedData again for the row at that index.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetMs3ScansTableRow(row);
        }

        /// <summary>
        /// The column names here must match the keys FillTable writes, such as "Retention time".
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            bool hasGene = combinedData.HasGeneNames;
            bool hasProtein = combinedData.HasProteinNames;
            table.AddColumn("Raw file", 120, ColumnType.String,
                "Name of the RAW file the spectral MS/MS data was extracted from.", Visibility.Visible);
            table.AddColumn("Scan number", 70, ColumnType.Integer,
                "RAW file derived scan number for the MS/MS spectrum.", Visibility.Visible);
            table.AddColumn("Retention time", 70, ColumnType.Double,
                "Time point along the elution profile at which the MS/MS data was recorded.", Visibility.Visible);
        }

        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData,
            ProteinSet proteinSet, DorleRaParams mqpar)
        {
            Run run = new Run(rawFile);
            RunLayer runLayer = run.GetPosLayer();
            bool hasGene = combinedData.HasGeneNames;
            bool hasProtein = combinedData.HasProteinNames;
            PeakListLayer peakListLayer = runLayer.PeakListLayer;
            RawFileLayer rawFileLayer = runLayer.RawFileLayer;
            DenovoIdentifications denovoIdentifications = runLayer.DenovoIdentifications;
            denovoIdentifications.Read();
            int[] scans = rawFileLayer.Ms3ScanNumbers;
            float[] rts = rawFileLayer.Ms3Rt;
            string name = runLayer.RawFileName;
            // The loop runs over the retention times but also stops at the end of the scan
            // numbers, so the shorter array wins. For example, 10 times and 8 scans give 8 rows.
            int count = rts.Length;
            short fraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }
            string[] filterNames = mqpar.HasExperiments ? new[] {"Experiment"} : new string[0];
            Dictionary<string, string> filterValues = new Dictionary<string, string>();
            foreach (string f in filterNames)
            {
                filterValues[f] = mqpar.Experiments[rawFileIndex];
            }
            for (int i = 0; i < count; i++)
            {
                if (i >= scans.Length)
                {
                    break;
                }
                int scanNumber = scans[i];
                DataRow2 dataRow = table.NewRow();
                dataRow["Raw file"] = name;
                dataRow["Scan number"] = scanNumber;
                if (rts.Length > 0)
                {
                    float rt = rts[i];
                    // Rounding keeps five significant digits, so 23.456789 is stored as 23.457.
                    dataRow["Retention time"] = NumUtils.RoundSignificantDigits(rt, 5);
                }
                table.AddRow(dataRow);
            }
            // The run is disposed only after every row has been added, since the layers read above
            // come from it.
            run.DeepDispose();
        }
    }
}
