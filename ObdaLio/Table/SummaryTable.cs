/*
 * Builds the per-file summary table in two ways: as a virtual table whose row count and rows come
 * from CombinedData, and through static CreateColumns and Fill, which declare the columns and then
 * compute the rows. Fill opens each raw file in turn and counts its scans, identifications, peaks,
 * isotope patterns and multiplets. It appends one row per file, keeps running totals and then
 * appends the Total row. CreateColumns has to run before Fill, because Fill addresses cells by the
 * column names declared there.
 */
using System;
using System.Collections.Generic;
using BaseLib.Forms.Table;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Search;

namespace ObdaLio.Table
{
    /// <summary>
    /// summary.txt: one row per raw file with its scan, feature and identification counts, then a
    /// row "Total" with the sums.
    /// </summary>
    public class SummaryTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is read once, from GetSummaryTableCount, when the table is built.
        /// </summary>
        public SummaryTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetSummaryTableCount())
        {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(int row)
        {
            return combinedData.GetSummaryTableRow(row);
        }

        /// <summary>
        /// Name and description of each integer count column. SetCounts pairs these with the counts
        /// array built in Fill by index, so an entry added here needs a value at the same position
        /// in that array.
        /// </summary>
        private static readonly string[][] countColumns =
        {
            new[] {"MS", "Number of MS1 scans."},
            new[] {"MS/MS", "Number of MS/MS scans."},
            new[] {"MS/MS Identified", "Number of MS/MS scans identified with a target peptide within the FDR."},
            new[] {"Peptide Sequences Identified", "Number of distinct peptide sequences identified."},
            new[] {"Peaks", "Number of peaks detected in the full scans."},
            new[] {"Peaks Sequenced", "Number of peaks with at least one MS/MS scan."},
            new[] {"Isotope Patterns", "Number of isotope patterns."},
            new[] {"Isotope Patterns Sequenced", "Number of isotope patterns with at least one MS/MS scan."},
            new[] {"Isotope Patterns Sequenced (z>1)", "Number of sequenced isotope patterns with charge above 1."},
            new[] {"Multiplets", "Number of multiplets (label pairs or singlets)."},
            new[] {"Multiplets Sequenced", "Number of multiplets with at least one MS/MS scan."},
            new[] {"Multiplets Identified", "Number of multiplets with an identified MS/MS scan."}
        };

        public static void CreateColumns(ITable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            table.Description = "Summary information for every raw file and in total.";
            table.AddColumn("Raw file", 150, ColumnType.String, "The raw file processed; the last row holds the totals.");
            if (mqpar.HasExperiments)
            {
                table.AddColumn("Experiment", 100, ColumnType.String, "The experiment the raw file belongs to.");
            }
            table.AddColumn("Enzyme", 100, ColumnType.String, "The enzymes used in the search.");
            table.AddColumn("Multiplicity", 60, ColumnType.Integer, "Number of labels (1 for label-free).");
            foreach (string[] c in countColumns)
            {
                table.AddColumn(c[0], 80, ColumnType.Integer, c[1]);
            }
            table.AddColumn("MS/MS Identified [%]", 80, ColumnType.Double, "Identified MS/MS scans as a percentage of all MS/MS scans.");
        }

        public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar, string combinedFolder)
        {
            // One running sum per count column, indexed like countColumns.
            int[] total = new int[countColumns.Length];
            // Holds the sequences of every file together, so the Total row can count distinct
            // sequences across files.
            HashSet<string> allSequences = new HashSet<string>();
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                // Each raw file is opened here and released by DeepDispose at the end of the
                // iteration, so only one file's layers are held at a time.
                Run run = new Run(mqpar.FilePaths[i]);
                RunLayer layer = run.GetPosLayer();
                GroupParams param = mqpar.GetGroupParamsForFile(i);
                HashSet<string> sequences = new HashSet<string>();
                int identified = 0;
                // Multiplet, isotope-pattern and single-peak identifications all count, but only
                // entries whose highest-scoring peptide is correct. The set drops duplicate
                // sequences of the first peptide, so sequences.Count is this file's distinct
                // count.
                foreach (Identifications ids in new[] {layer.MultiIdentifications, layer.IsotopeIdentifications, layer.PeakIdentifications})
                {
                    for (int j = 0; j < ids.Count; j++)
                    {
                        if (!ids.IsHighestScoringCorrect(j)) continue;
                        identified++;
                        sequences.Add(ids.GetPeptidesAt(j)[0].Sequence);
                    }
                }
                allSequences.UnionWith(sequences);
                PeakListLayer peaks = layer.PeakListLayer;
                // Each call below overwrites multi, and its value never reaches the table.
                int multi, chargeAboveOne, multiIdentified;
                // Twelve values in countColumns order. chargeAboveOne and multiIdentified are
                // filled by the out parameters of the calls just before them, because the
                // initializer is evaluated left to right.
                int[] counts =
                {
                    layer.RawFileLayer.Ms1Count, layer.RawFileLayer.Ms2Count, identified, sequences.Count,
                    peaks.PeakCount, peaks.CountSequencedPeaks(out multi),
                    peaks.IsotopeClusterCount, peaks.CountSequencedIsos(out multi, out chargeAboveOne), chargeAboveOne,
                    peaks.MultipletCount, peaks.CountSequencedSils(layer.MultiIdentifications, out multi, out multiIdentified),
                    multiIdentified
                };
                DataRow2 row = table.NewRow();
                row["Raw file"] = layer.RawFileName;
                if (mqpar.HasExperiments)
                {
                    row["Experiment"] = mqpar.Experiments[i];
                }
                row["Enzyme"] = StringUtils.Concat(";", param.enzymes);
                row["Multiplicity"] = (int) param.multiplicity;
                SetCounts(row, counts);
                table.AddRow(row);
                // This also sums the per-file distinct sequence counts into total[3], and that
                // entry is replaced after the loop.
                for (int j = 0; j < counts.Length; j++)
                {
                    total[j] += counts[j];
                }
                run.DeepDispose();
            }
            // A sequence found in two files counts once here. For example, files with {A,B} and
            // {B,C} sum to 4 but give 3 distinct.
            total[3] = allSequences.Count;
            DataRow2 totalRow = table.NewRow();
            totalRow["Raw file"] = "Total";
            if (mqpar.HasExperiments)
            {
                totalRow["Experiment"] = "";
            }
            totalRow["Enzyme"] = "";
            totalRow["Multiplicity"] = 0;
            SetCounts(totalRow, total);
            table.AddRow(totalRow);
        }

        private static void SetCounts(DataRow2 row, int[] counts)
        {
            for (int j = 0; j < counts.Length; j++)
            {
                row[countColumns[j][0]] = counts[j];
            }
            // The value is rounded to two decimals and is 0 when there are no MS/MS scans; for
            // example, 500 identified of 2000 gives 25.0. In the Total row it comes from the
            // summed counts, so it is weighted by scan numbers rather than averaged over files.
            row["MS/MS Identified [%]"] = counts[1] > 0 ? Math.Round(100.0 * counts[2] / counts[1], 2) : 0.0;
        }
    }
}
