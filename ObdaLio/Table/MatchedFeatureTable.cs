/*
 * Turns the unidentified peptide features held by a CombinedData into a table with one row per
 * feature, as the table's own description says, for features combined by matching between runs
 * across raw files. Each row starts with m/z, mass, charge and calibrated retention time, followed
 * by ratio, reporter and intensity blocks. Each block is written once for all files together and
 * then, when the parameters define experiments, once per experiment with the experiment name as a
 * suffix. CreateColumns declares the columns and Fill writes cells into them by name, so both must
 * pick blocks with the same TableUtils multiplicity calls and build identical column names.
 * MatchedFeatureTable itself serves rows lazily by passing row indices straight to CombinedData.
 */
using System.Collections.Generic;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Common;
using ObdaLio.Data;
using MsLib.Data.Protein;

namespace ObdaLio.Table
{
    /// <summary>
    /// Virtual view of the matched features whose cell values are produced on demand per row rather
    /// than stored in the table.
    /// </summary>
    public class MatchedFeatureTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents; set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly CombinedData combinedData;


        /// <summary>
        /// The row count is fixed at construction from UnidentifiedPeptideCount, the same count
        /// Fill loops over, so later changes to the data are not reflected in the number of rows.
        /// </summary>
        public MatchedFeatureTable(CombinedData combinedData)
            : base("MatchedFeatures", "", combinedData.UnidentifiedPeptideCount)
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Delegates entirely to CombinedData, so the order and meaning of the returned values are
        /// decided there and must match the columns declared by CreateColumns.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetMatchedFeaturesTableRow(row);
        }

        /// <summary>
        /// Declares every column in a fixed order: four per-feature columns, then all ratio blocks,
        /// then all reporter blocks, then all intensity blocks. Each block kind gets its unsuffixed
        /// set first and then one set per experiment. Fill writes cells by column name, so any name
        /// changed here must be changed identically in the matching Fill method.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData,
            DorleRaParams mqpar)
        {
            table.Description = @"The matched features table contains information "
                                    + @"on peptide features that have been combined"
                                    + @"by 'matching between runs' among the processed raw-files.";
            table.AddColumn("m/z", 70, ColumnType.Double);
            table.AddColumn("Mass", 70, ColumnType.Double);
            table.AddColumn("Charge", 70, ColumnType.Integer);
            table.AddColumn("Calibrated retention time", 70,
                ColumnType.Double);
            // A null experiment selects the block that covers all raw files, with no name suffix.
            AddRatioColumns(mqpar, table, null);
            // Per-experiment sets are added only when experiments are defined. With, say, two
            // experiments "A" and "B", the ratio area holds the unsuffixed set followed by sets
            // ending in " A" and " B".
            if(mqpar.HasExperiments)
                foreach(string exp in mqpar.AllExperimentValues)
                    AddRatioColumns(mqpar, table, exp);
            AddReporterColumns(mqpar, table, null);
            if(mqpar.HasExperiments)
                foreach(string exp in mqpar.AllExperimentValues)
                    AddReporterColumns(mqpar, table, exp);
            AddIntensityColumns(mqpar, table, null);
            if(mqpar.HasExperiments)
                foreach(string exp in mqpar.AllExperimentValues)
                    AddIntensityColumns(mqpar, table, exp);
        }


        /// <summary>
        /// Chooses the ratio layout from the label multiplicity for the given experiment, or for
        /// all files when exp is null. Only 2 and 3 labels produce columns; a single label has
        /// nothing to compare, and any other multiplicity adds no ratio columns at all.
        /// </summary>
        private static void AddRatioColumns(DorleRaParams mqpar, ITable table,
            string exp)
        {
            switch(TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    // The null check chooses the BasicParams overload, which writes unsuffixed
                    // names; a non-null exp chooses the string overload, which appends the
                    // experiment name.
                    if(exp == null)
                        AddDoubletRatioColumns(table, mqpar);
                    else
                        AddDoubletRatioColumns(table, exp);
                    break;
                case 3:
                    if(exp == null)
                        AddTripletRatioColumns(table, mqpar);
                    else
                        AddTripletRatioColumns(table, exp);
                    break;
            }
        }


        /// <summary>
        /// A negative reporter multiplicity means no reporter channels apply, so no reporter
        /// columns are added. FillReporters makes the same test, so the row never receives values
        /// for columns that do not exist.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table,
            string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if(mult < 0)
                return;
            if(exp == null)
                AddReporterColumns(mult, table, mqpar);
            else
                AddReporterColumns(mult, table, exp);
        }


        /// <summary>
        /// Adds three columns per reporter channel, numbered from 0. For mult 3 this gives nine
        /// columns, "Reporter intensity 0" through "Reporter intensity count 2", interleaved by
        /// channel. A mult of 0 adds nothing.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table,
            BasicParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;
            for(int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i, 70,
                    hasExperiments ? ColumnType.Double
                        : ColumnType.Double);
                table.AddColumn("Reporter intensity not corrected " + i,
                    70, ColumnType.Double);
                table.AddColumn("Reporter intensity count " + i,
                    70, ColumnType.Integer);
            }
        }


        /// <summary>
        /// Same three columns per channel as the unsuffixed overload, with a space and the
        /// experiment name after the channel number. Channel 1 of experiment "A" becomes "Reporter
        /// intensity 1 A".
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for(int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i + " " + exp,
                    70,
                    ColumnType.Double);
                table.AddColumn("Reporter intensity not corrected " + i + " " + exp,
                    70,
                    ColumnType.Double);
                table.AddColumn("Reporter intensity count " + i + " " + exp,
                    70,
                    ColumnType.Integer);
            }
        }


        /// <summary>
        /// Intensity columns exist for 1, 2 or 3 labels. Unlike ratios, a single label still gets a
        /// total Intensity column. Multiplicities outside 1 to 3 add no intensity columns.
        /// </summary>
        private static void AddIntensityColumns(DorleRaParams mqpar, ITable table,
            string exp)
        {
            switch(TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if(exp == null)
                        AddSingletIntensityColumns(table);
                    else
                        AddSingletIntensityColumns(table, exp);
                    break;
                case 2:
                    if(exp == null)
                        AddDoubletIntensityColumns(table);
                    else
                        AddDoubletIntensityColumns(table, exp);
                    break;
                case 3:
                    if(exp == null)
                        AddTripletIntensityColumns(table);
                    else
                        AddTripletIntensityColumns(table, exp);
                    break;
            }
        }


        /// <summary>
        /// Triplet block for one experiment: the total intensity followed by one column each for
        /// the L, M and H partners, every name ending in the experiment name.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70,
                ColumnType.Double,
                @"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }


        /// <summary>
        /// Unsuffixed triplet block covering all files; FillTripletIntensities without exp fills
        /// these four names.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70,
                ColumnType.Double,
                @"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity M", 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
            table.AddColumn("Intensity H", 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }


        /// <summary>
        /// Doublet block for one experiment: total, L and H; there is no M column, so
        /// FillDoubletIntensities reads heavy from label index 1.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70,
                ColumnType.Double,
                @"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }


        /// <summary>
        /// Unsuffixed doublet block (total, L, H) that is filled from all raw files.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70,
                ColumnType.Double,
                @"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity H", 70,
                ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }


        /// <summary>
        /// With a single label only the total column is created, named "Intensity" plus the
        /// experiment name.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70,
                ColumnType.Double,
                @"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }


        /// <summary>
        /// Unsuffixed single-label block: one "Intensity" column.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70,
                ColumnType.Double,
                @"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }


        /// <summary>
        /// Per-experiment triplet ratios: four columns for each of the three pairs M/L, H/L and
        /// H/M, namely the ratio, its normalized value, a count and an iso-count. The doubles are
        /// 70 wide and the counts 50, making twelve columns per experiment.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L " + exp, 70,
                ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp,
                70,
                ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L count " + exp, 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count " + exp,
                50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L " + exp, 70,
                ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp,
                70,
                ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L count " + exp, 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/L iso-count " + exp,
                50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/M " + exp, 70,
                ColumnType.Double,
                "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized " + exp,
                70,
                ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/M count " + exp, 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count " + exp,
                50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }


        /// <summary>
        /// Per-experiment doublet ratios: the same four columns as in the triplet block, for H/L
        /// only.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L " + exp, 70,
                ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp,
                70,
                ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L count " + exp, 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp,
                50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }


        /// <summary>
        /// Unsuffixed triplet ratio block with the same twelve names as the per-experiment block,
        /// minus the suffix. Only the column type argument depends on hasExperiments.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, BasicParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;
            table.AddColumn("Ratio M/L", 70,
                ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70,
                hasExperiments ? ColumnType.Double 
                        : ColumnType.Double,
                "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio M/L count", 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50,
                ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/L", 70,
                ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70,
                hasExperiments ? ColumnType.Double 
                        : ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L count", 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50,
                ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/M", 70,
                ColumnType.Double,
                "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70,
                hasExperiments ? ColumnType.Double 
                        : ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/M count", 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50,
                ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }


        /// <summary>
        /// Unsuffixed doublet ratio block: the H/L ratio, its normalized value, its count and its
        /// iso-count.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, BasicParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;
            table.AddColumn("Ratio H/L", 70,
                ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70,
                hasExperiments ? ColumnType.Double
                        : ColumnType.Double, 
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L count", 50,
                ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50,
                ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }


        /// <summary>
        /// Adds one row per unidentified peptide in index order, so row i corresponds to
        /// GetUnidentifiedPeptideAt(i). The columns must already exist from CreateColumns with the
        /// same parameters, because every cell is addressed by name.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData,
            ProteinSet proteinSet, DorleRaParams mqpar)
        {
            for(int i = 0; i < combinedData.UnidentifiedPeptideCount; i++)
            {
                DataRow2 row = table.NewRow();
                UnidentifiedPeptide pept = combinedData.GetUnidentifiedPeptideAt(i);
                // m/z is derived from the neutral mass as Mass / Charge plus one proton mass. For
                // a mass of 1998 at charge 2 this gives 999 plus the proton mass.
                TableUtils.SetDouble(row, "m/z", pept.Mass / pept.Charge
                                                 + Molecule.massProton, 5);
                TableUtils.SetDouble(row, "Mass", pept.Mass, 5);
                TableUtils.SetDouble(row, "Calibrated retention time",
                    pept.CalibratedRetentionTime, 5);
                // Charge is an integer column, so it is assigned directly instead of through
                // SetDouble.
                row["Charge"] = pept.Charge;
                // The quantitative blocks are filled only after the four basic cells are set and
                // before the row is added to the table.
                Fill(pept, combinedData, row, mqpar);
                table.AddRow(row);
            }
        }


        /// <summary>
        /// Mirrors the block order and the experiment loops of CreateColumns: ratios, then
        /// reporters, then intensities, each first for all files (null exp) and then per
        /// experiment. A block whose multiplicity yields no columns is also skipped here.
        /// </summary>
        private static void Fill(UnidentifiedPeptide massList,
            CombinedData cdata, DataRow2 row, DorleRaParams mqpar)
        {
            FillRatios(massList, cdata, row, mqpar, null);
            if(mqpar.HasExperiments)
                foreach(string exp in mqpar.AllExperimentValues)
                    FillRatios(massList, cdata, row, mqpar, exp);
            FillReporters(massList, cdata, mqpar, row, null);
            if(mqpar.HasExperiments)
                foreach(string exp in mqpar.AllExperimentValues)
                    FillReporters(massList, cdata, mqpar, row, exp);
            FillIntensities(massList, cdata, row, mqpar, null);
            if(mqpar.HasExperiments)
                foreach(string exp in mqpar.AllExperimentValues)
                    FillIntensities(massList, cdata, row, mqpar, exp);
        }


        /// <summary>
        /// Applies the same negative-multiplicity guard as AddReporterColumns, then dispatches on
        /// exp to fill either the unsuffixed or the experiment-suffixed reporter cells.
        /// </summary>
        private static void FillReporters(UnidentifiedPeptide massList,
            CombinedData cdata, DorleRaParams mqpar, DataRow2 row, string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if(mult < 0)
                return;
            if(exp == null)
                FillReporterRatios(mult, massList, cdata, mqpar, row);
            else
                FillReporterRatios(mult, massList, cdata, mqpar, row, exp);
        }


        /// <summary>
        /// GetReporterIntensities returns, through out parameters, three arrays indexed by channel:
        /// corrected intensities, uncorrected intensities and counts. The loop reads entries 0 to
        /// mult-1 into the columns numbered the same way, so each array must hold at least mult
        /// entries.
        /// </summary>
        private static void FillReporterRatios(int mult, UnidentifiedPeptide massList,
            CombinedData cdata, DorleRaParams mqpar, DataRow2 row)
        {
            double[] rep, repn;
            int[] count;
            massList.GetReporterIntensities(mult, cdata, out rep, out repn, out count,
                mqpar);
            for(int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row,
                    "Reporter intensity " + i, rep[i],
                    5);
                TableUtils.SetDouble(row,
                    "Reporter intensity not corrected " + i, repn[i],
                    5);
                row["Reporter intensity count " + i] = count[i];
            }
        }


        /// <summary>
        /// Same as the unsuffixed overload, except that the intensities are computed only over the
        /// raw-file indices that GetFileIndices returns for this experiment.
        /// </summary>
        private static void FillReporterRatios(int mult, UnidentifiedPeptide massList,
            CombinedData cdata, DorleRaParams mqpar, DataRow2 row, string exp)
        {
            HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            double[] rep, repn;
            int[] count;
            massList.GetReporterIntensities(mult, fileIndices, cdata, out rep,
                out repn, out count, mqpar);
            for(int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row,
                    "Reporter intensity " + i + " " + exp,
                    rep[i], 5);
                TableUtils.SetDouble(row,
                    "Reporter intensity not corrected " + i + " " + exp,
                    repn[i], 5);
                row["Reporter intensity count " + i + " " + exp] = count[i];
            }
        }


        /// <summary>
        /// Selects the intensity fill routine by the same multiplicity test as AddIntensityColumns,
        /// so the cells written always match the columns declared for that experiment.
        /// </summary>
        private static void FillIntensities(UnidentifiedPeptide massList,
            CombinedData cdata, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            switch(TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if(exp == null)
                        FillSingletIntensities(massList, cdata, row, mqpar);
                    else
                        FillSingletIntensities(massList, cdata, row, mqpar, exp);
                    break;
                case 2:
                    if(exp == null)
                        FillDoubletIntensities(massList, cdata, row, mqpar);
                    else
                        FillDoubletIntensities(massList, cdata, row, mqpar, exp);
                    break;
                case 3:
                    if(exp == null)
                        FillTripletIntensities(massList, cdata, row, mqpar);
                    else
                        FillTripletIntensities(massList, cdata, row, mqpar, exp);
                    break;
            }
        }


        /// <summary>
        /// Ratio counterpart of FillIntensities. Single-label and unlisted multiplicities write
        /// nothing, matching AddRatioColumns.
        /// </summary>
        private static void FillRatios(UnidentifiedPeptide massList,
            CombinedData cdata, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            switch(TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    if(exp == null)
                        FillDoubletRatios(massList, cdata, row, mqpar);
                    else
                        FillDoubletRatios(massList, cdata, row, mqpar, exp);
                    break;
                case 3:
                    if(exp == null)
                        FillTripletRatios(massList, cdata, row, mqpar);
                    else
                        FillTripletRatios(massList, cdata, row, mqpar, exp);
                    break;
            }
        }


        /// <summary>
        /// Label indices count from the lightest partner: 0 is L, 1 is M and 2 is H. The
        /// GetIntensity overload without a label index gives the total over all labels. Each call
        /// restricts the sum to this experiment's file indices, which are looked up again for every
        /// cell.
        /// </summary>
        private static void FillTripletIntensities(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp),
                    mqpar), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0,
                    mqpar), 5);
            TableUtils.SetDouble(row, "Intensity M " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1,
                    mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 2,
                    mqpar), 5);
        }


        /// <summary>
        /// With two labels heavy is index 1, not 2, because label indices are positions within the
        /// experiment's own label set.
        /// </summary>
        private static void FillDoubletIntensities(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp),
                    mqpar), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0,
                    mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1,
                    mqpar), 5);
        }


        /// <summary>
        /// A single-label experiment reads label index 0 rather than the total overload used by the
        /// multi-label blocks; with one label the total is that label's own intensity.
        /// </summary>
        private static void FillSingletIntensities(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp,
                massList.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 
                    0, mqpar), 5);
        }


        /// <summary>
        /// Cells are addressed by name, so setting L, M and H before the total does not depend on
        /// the column order built by CreateColumns.
        /// </summary>
        private static void FillTripletIntensities(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            TableUtils.SetDouble(row, "Intensity L",
                massList.GetIntensity(combinedData, 0, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity M",
                massList.GetIntensity(combinedData, 1, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H",
                massList.GetIntensity(combinedData, 2, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity",
                massList.GetIntensity(combinedData, mqpar), 5);
        }


        /// <summary>
        /// Unsuffixed doublet fill over all raw files: the total, light from index 0 and heavy from
        /// index 1.
        /// </summary>
        private static void FillDoubletIntensities(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            TableUtils.SetDouble(row, "Intensity",
                massList.GetIntensity(combinedData, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity L",
                massList.GetIntensity(combinedData, 0, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H",
                massList.GetIntensity(combinedData, 1, mqpar), 5);
        }


        /// <summary>
        /// Unsuffixed single-label fill, taking label index 0 across all raw files.
        /// </summary>
        private static void FillSingletIntensities(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            TableUtils.SetDouble(row, "Intensity",
                massList.GetIntensity(combinedData, 0, mqpar), 5);
        }


        /// <summary>
        /// Each GetRatio call takes a numerator and a denominator label index: (1, 0) gives M/L,
        /// (2, 0) gives H/L and (2, 1) gives H/M. The normalized ratio, count and iso-count outputs
        /// are reused across the three calls, so each set must be written to the row before the
        /// next call overwrites it. The isotopeRatio and ratioEstimation outputs are received but
        /// not stored in any column.
        /// </summary>
        private static void FillTripletRatios(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            double ratio, ratio2, ratio3;
            double normalizedRatio;
            int count, isotopeCount;
            double isotopeRatio;
            RatioEstimation ratioEstimation;
            massList.GetRatio(combinedData, out ratio, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, mqpar.GetFileIndices(exp), 1, 0, mqpar,
                out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized " + exp,
                normalizedRatio, 5);
            row["Ratio M/L count " + exp] = count;
            row["Ratio M/L iso-count " + exp] = isotopeCount;
            // Second call, heavy over light within this experiment's files; it overwrites
            // normalizedRatio, count and isotopeCount from the M/L call.
            massList.GetRatio(combinedData, out ratio2, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, mqpar.GetFileIndices(exp), 2, 0, mqpar, out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratio2, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp,
                normalizedRatio, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = isotopeCount;
            // Third call, heavy over medium, with label 2 as numerator and label 1 as denominator.
            massList.GetRatio(combinedData, out ratio3, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, mqpar.GetFileIndices(exp), 2, 1, mqpar, out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio H/M " + exp, ratio3, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized " + exp,
                normalizedRatio, 5);
            row["Ratio H/M count " + exp] = count;
            row["Ratio H/M iso-count " + exp] = isotopeCount;
        }                           


        /// <summary>
        /// In a doublet the pair (1, 0) is heavy over light, because heavy takes index 1 when only
        /// two labels exist; the same indices mean M/L in the triplet methods.
        /// </summary>
        private static void FillDoubletRatios(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            double ratio;
            double normalizedRatio;
            int count, isotopeCount;
            double isotopeRatio;
            RatioEstimation ratioEstimation;
            // The file-index set passed here limits the ratio to this experiment's raw files.
            massList.GetRatio(combinedData, out ratio, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, mqpar.GetFileIndices(exp), 1, 0, mqpar,
                out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp,
                normalizedRatio, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = isotopeCount;
        }


        /// <summary>
        /// Same three label pairs as the per-experiment triplet method, but it calls the GetRatio
        /// overload without file indices, so the values cover all raw files and go into unsuffixed
        /// columns.
        /// </summary>
        private static void FillTripletRatios(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio, ratio2, ratio3;
            double normalizedRatio;
            int count, isotopeCount;
            double isotopeRatio;
            RatioEstimation ratioEstimation;
            massList.GetRatio(combinedData, out ratio, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, 1, 0, mqpar, out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio M/L", ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized",
                normalizedRatio, 5);
            row["Ratio M/L count"] = count;
            row["Ratio M/L iso-count"] = isotopeCount;
            // Heavy over light across all files; the shared out variables from the M/L call are
            // overwritten here.
            massList.GetRatio(combinedData, out ratio2, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, 2, 0, mqpar, out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio H/L", ratio2, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized",
                normalizedRatio, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = isotopeCount;
            // Heavy over medium across all files, with label 2 as numerator and label 1 as
            // denominator.
            massList.GetRatio(combinedData, out ratio3, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, 2, 1, mqpar, out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio H/M", ratio3, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized",
                normalizedRatio, 5);
            row["Ratio H/M count"] = count;
            row["Ratio H/M iso-count"] = isotopeCount;
        }                           


        /// <summary>
        /// Unsuffixed doublet fill: one GetRatio call over all files with the pair (1, 0), written
        /// as H/L since index 1 is the heavy label.
        /// </summary>
        private static void FillDoubletRatios(UnidentifiedPeptide massList,
            CombinedData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio;
            double normalizedRatio;
            int count, isotopeCount;
            double isotopeRatio;
            RatioEstimation ratioEstimation;
            massList.GetRatio(combinedData, out ratio, out normalizedRatio, out count,
                out isotopeCount, out isotopeRatio, 1, 0, mqpar, out ratioEstimation);
            TableUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized",
                normalizedRatio, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = isotopeCount;
        }
    }
}
