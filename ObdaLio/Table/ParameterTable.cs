/*
 * Exposes processing parameters as a two-column name/value table in two ways. An instance is a
 * virtual table whose row count and row contents come from the CombinedData it wraps. The static
 * methods build the same layout directly: CreateColumns declares the "Parameter" and "Value"
 * columns, and Fill writes one row per setting into an IDataTable. Fill and Add write to cells by
 * those column names, so they depend on the names CreateColumns uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BaseLib.Forms.Table;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Data.Protein;
using MsLib.Fragment;
using System.Collections;

namespace ObdaLio.Table
{
    /// <summary>
    /// Virtual table view: rows are not stored here but fetched on request through GetRowData.
    /// </summary>
    public class ParameterTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count given at construction and every row's contents.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is read from combinedData once, when the base class is built, so later
        /// changes to the parameters are not picked up by this instance.
        /// </summary>
        public ParameterTable(string name, CombinedData combinedData) :
            base(name, "", combinedData.GetParametersTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Returns the row exactly as combinedData supplies it, with no conversion; the row index
        /// is passed straight through.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetParametersTableRow(row);
        }

        /// <summary>
        /// Declares both columns as visible strings with widths 200 and 120, so every value,
        /// including numbers and booleans, must be added as text.
        /// </summary>
        public static void CreateColumns(ITable table)
        {
            table.Description =
                "This table contains the values of all parameters that " +
                "were used for processing the data.";
            table.AddColumn(
                "Parameter", 200, ColumnType.String, "The name of the paramater.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Value", 120, ColumnType.String, "The value of the parameter.",
                System.Windows.Visibility.Visible);
        }

        /// <summary>
        /// Writes the assembly version first and then all processing settings from mqpar;
        /// internalMods is used only to derive the site table file names.
        /// </summary>
        public static void Fill(IDataTable table, string[] internalMods, DorleRaParams mqpar)
        {
            DataRow2 row = table.NewRow();
            Add(row, table, "Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            FillIdentifyParams(table, internalMods, mqpar);
        }

        /// <summary>
        /// Emits rows in a fixed order, with some rows added only when a related flag is set or a
        /// file list is non-empty.
        /// </summary>
        private static void FillIdentifyParams(
            IDataTable table, IList<string> internalMods, DorleRaParams mqpar)
        {
            // One row object is filled and added again for each setting; Add overwrites both cells
            // before each AddRow call.
            DataRow2 row = table.NewRow();
            Add(row, table, "User name", Environment.UserName);
            Add(row, table, "Machine name", Environment.MachineName);
            // The invariant culture keeps the date format independent of the machine's regional
            // settings.
            Add(row, table, "Date of writing", DateTime.Now.ToString(CultureInfo.InvariantCulture));
            Add(row, table, "Fixed modifications", StringUtils.Concat("; ", mqpar.fixedModifications));
            Add(row, table, "Decoy mode", mqpar.decoyMode ?? "");
            Add(row, table, "Special AAs", mqpar.specialAas);
            Add(row, table, "Include contaminants", "" + mqpar.includeContamiants);

            // Adds three rows for each MS/MS settings key, with the key in parentheses. For
            // example, MatchTolerance 20 with MatchToleranceInPpm true gives "20 ppm"; with it
            // false, "20 Da".
            foreach (string msms in mqpar.msmsParams.Keys)
            {
                FragmentSpectrumSettings msmsPar = mqpar.msmsParams[msms];
                Add(row, table, "MS/MS tol. (" + msms + ")", msmsPar.MatchTolerance + " " +
                    (msmsPar.MatchToleranceInPpm ? "ppm" : "Da"));
                Add(row, table, "Top MS/MS peaks per 100 Da. (" + msms + ")", "" + msmsPar.Topx);
                Add(row, table, "MS/MS deisotoping (" + msms + ")", "" + msmsPar.Deisotope);
            }
            Add(row, table, "PSM FDR", "" + mqpar.peptideFdr);
            Add(row, table, "Protein FDR", "" + mqpar.proteinFdr);
            Add(row, table, "Site FDR", "" + mqpar.siteFdr);
            Add(row, table, "Use Normalized Ratios For Occupancy", "" + mqpar.useNormRatiosForOccupancy);
            Add(row, table, "Min. peptide Length", "" + mqpar.minPepLen);
            Add(row, table, "Min. score for unmodified peptides", "" + mqpar.minScoreUnmodifiedPeptides);
            Add(row, table, "Min. score for modified peptides", "" + mqpar.minScoreModifiedPeptides);
            Add(row, table, "Min. delta score for unmodified peptides", "" + mqpar.minDeltaScoreUnmodifiedPeptides);
            Add(row, table, "Min. delta score for modified peptides", "" + mqpar.minDeltaScoreModifiedPeptides);
            Add(row, table, "Min. unique peptides", "" + mqpar.minUniquePeptides);
            Add(row, table, "Min. razor peptides", "" + mqpar.minRazorPeptides);
            Add(row, table, "Min. peptides", "" + mqpar.minPeptides);
            Add(row, table, "Use only unmodified peptides and", "" + mqpar.restrictProteinQuantification);
            // The list of included modifications only matters when quantification is restricted,
            // so the row is written only then.
            if (mqpar.restrictProteinQuantification)
            {
                Add(row, table, "Modifications included in protein quantification",
                    StringUtils.Concat(";", mqpar.restrictMods));
            }
            // Stays empty if quantMode is not All, Razor or Unique, so the row is still written
            // but with a blank value.
            string quantState = "";
            switch (mqpar.quantMode)
            {
                case QuantMode.All:
                    quantState = "All";
                    break;
                case QuantMode.Razor:
                    quantState = "Razor";
                    break;
                case QuantMode.Unique:
                    quantState = "Unique";
                    break;
            }
            Add(row, table, "Peptides used for protein quantification",
                quantState);
            // The label asks whether counterparts are discarded, so the flag is inverted:
            // useCounterparts true is written as "False".
            Add(row, table, "Discard unmodified counterpart peptides", "" + !mqpar.useCounterparts);
            Add(row, table, "Min. ratio count", "" + mqpar.minRatioCount);
            Add(row, table, "Re-quantify", "" + mqpar.reQuantify);
            Add(row, table, "Use delta score", "" + mqpar.useDeltaScore);
            Add(row, table, "iBAQ", "" + mqpar.ibaq);
            Add(row, table, "iBAQ log fit", "" + mqpar.ibaqLogFit);
            Add(row, table, "Match between runs", "" + mqpar.matchBetweenRuns);
            // The two time windows apply only to match between runs and are left out when it is
            // off.
            if (mqpar.matchBetweenRuns)
            {
                Add(row, table, "Matching time window [min]", "" + mqpar.matchingTimeWindow);
                Add(row, table, "Alignment time window [min]", "" + mqpar.alignmentTimeWindow);
            }
            Add(row, table, "Find dependent peptides", "" + mqpar.dependentPeptides);
            if (mqpar.dependentPeptides)
            {
                Add(row, table, "Dependent peptide FDR", "" + mqpar.dependentPeptideFdr);
                Add(row, table, "Mass bin size", "" + mqpar.dependentPeptideMassBin);
            }
            // Checking Length means fastaFiles must not be null here, and an empty array writes no
            // row.
            if (mqpar.fastaFiles.Length > 0)
            {
                Add(row, table, "Fasta file", StringUtils.Concat(";", mqpar.fastaFiles));
            }
            if (mqpar.fastaFilesFirstSearch.Length > 0)
            {
                Add(row, table, "First search fasta file", StringUtils.Concat(";", mqpar.fastaFilesFirstSearch));
            }
            
            // Builds one file name per internal modification by appending "Sites.txt", e.g.
            // "Phospho (STY)" becomes "Phospho (STY)Sites.txt". Order follows internalMods.
            string[] sites = new string[internalMods.Count];
            for (int i = 0; i < internalMods.Count; i++)
            {
                sites[i] = internalMods[i] + "Sites.txt";
            }
            Add(row, table, "Labeled amino acid filtering", "" + mqpar.filterAacounts);
            Add(row, table, "Site tables", StringUtils.Concat(";", sites));

            Add(row, table, "Decoy mode", mqpar.decoyMode ?? "");
            Add(row, table, "Special AAs", mqpar.specialAas);
            Add(row, table, "Include contaminants", "" + mqpar.includeContamiants);
            Add(row, table, "RT shift", "" + mqpar.rtShift);
            Add(row, table, "Advanced ratios", "" + mqpar.advancedRatios);
            Add(row, table, "AIF correlation", "" + mqpar.aifCorrelation);
            Add(row, table, "First pass AIF correlation", "" + mqpar.aifCorrelationFirstPass);
            Add(row, table, "AIF topx", "" + mqpar.aifTopx);
            Add(row, table, "AIF min mass", "" + mqpar.aifMinMass);
            Add(row, table, "AIF SIL weight", "" + mqpar.aifSilWeight);
            Add(row, table, "AIF ISO weight", "" + mqpar.aifIsoWeight);
            Add(row, table, "AIF iterative", ""+mqpar.aifIterative);
            Add(row, table, "AIF threshold FDR", "" + mqpar.aifThresholdFdr);
        }

        /// <summary>
        /// Sets the parameter name and text value on the row passed in, then appends that row to
        /// the table.
        /// </summary>
        private static void Add(DataRow2 row, IDataTable table, string key, string value)
        {
            row["Parameter"] = key;
            row["Value"] = value;
            table.AddRow(row);
        }
    }
}
