/*
 * Builds the modification-specific peptide table, with one row for each modified peptide held in
 * CombinedData. The class is a virtual table whose rows are fetched on demand from CombinedData.
 * Two static entry points do the rest: CreateColumns lays out the columns from the data and the
 * parameter object, and Fill writes every row into an IDataTable by column name. Private Add* and
 * Fill* helpers are chosen by label multiplicity or reporter multiplicity. Each is run once for
 * the values over all files and once for each experiment. The cell names written in Fill must
 * match the column names built in CreateColumns exactly, so the two must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Data;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Common;
using ObdaLio.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Util;

namespace ObdaLio.Table
{
    /// <summary>
    /// Virtual table over the modified peptides of a CombinedData instance, together with static
    /// helpers that define and fill the same table layout for an IDataTable.
    /// </summary>
    public class ModificationSpecificPeptideTable : VirtualDataTable
    {
        /// <summary>
        /// Source of the row count and of the row values; it is set once in the constructor and
        /// never replaced.
        /// </summary>
        private readonly CombinedData combinedData;


        /// <summary>
        /// The row count is read from combinedData.ModifiedPeptideCount once, at construction, so
        /// it does not follow later changes to the peptide set.
        /// </summary>
        public ModificationSpecificPeptideTable(CombinedData combinedData)
            : base("Modification-specific peptides", "", combinedData.ModifiedPeptideCount)
        {
            this.combinedData = combinedData;
        }


        /// <summary>
        /// Row values come straight from combinedData for the given index, which is expected to lie
        /// between 0 and ModifiedPeptideCount minus one; this class builds nothing itself on this
        /// path.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetModifiedPeptideTableRow(row);
        }


        /// <summary>
        /// Adds all columns in display order, and some groups appear only when the data or the
        /// parameters call for them. Fill must later run with the same combinedData and mqpar,
        /// because it addresses cells by the names built here; any column left out here but written
        /// there, or the reverse, leaves the two out of step.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            // The flags read here decide the optional name columns below, and Fill reads the same
            // flags, so both sides include or omit those columns together.
            bool hasProtein = combinedData.HasProteinNames;
            bool hasGene = combinedData.HasGeneNames;
            string[] internalMods = combinedData.GetInternalModifications();
            char[] aas = combinedData.AllAas;

            // Variable modifications are turned into indices into Tables.ModificationList; Fill
            // repeats this exact conversion to find the same column names.
            ushort[] inds = Tables.FromStringsToInds(combinedData.AllVarMods);

            table.AddColumn(
                "Sequence", 200, ColumnType.String,
                "The identified AA sequence of the peptide.",
                System.Windows.Visibility.Visible);
            // Adds one count column for each amino acid present in the data; for example, aas of
            // {'K','R'} yields the columns "K Count" and "R Count".
            foreach (char aa in aas)
            {
                table.AddColumn(
                    aa + " Count", 45, ColumnType.Integer,
                    "The number of instances of the '" + aa + "' AA contained within the sequence. The value for this can reliably be determined in the case of SILAC partners based on the distance between the partners. These counts are used to solidify the peptide identification process.",
                    System.Windows.Visibility.Visible);
            }
            table.AddColumn(
                "Modifications", 120, ColumnType.String,
                "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Mass", 70, ColumnType.Double,
                "Charge corrected mass of the precursor ion.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Mass Fractional Part", 70, ColumnType.Double,
                "The values after the decimal point (ie value - floor(value)).",
                System.Windows.Visibility.Visible);
            // This column receives the protein group ids reordered by group size in Fill, unlike
            // "Protein group IDs" further down, which keeps the stored order.
            table.AddColumn(
                "Protein Groups", 100, ColumnType.String,
                "IDs of the protein groups to whoch this peptide belongs.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Proteins", 100, ColumnType.String,
                "The identifiers of the proteins this particular peptide is associated with.",
                System.Windows.Visibility.Visible);
            // Gene and protein name columns exist only when combinedData reports such names, so
            // tables from data without them have fewer columns.
            if (hasGene)
            {
                table.AddColumn(
                    "Gene Names", 80, ColumnType.String,
                    "Names of genes this peptide is associated with.",
                    System.Windows.Visibility.Visible);
            }
            if (hasProtein)
            {
                table.AddColumn(
                    "Protein Names", 80, ColumnType.String,
                    "Names of proteins this peptide is associated with.",
                    System.Windows.Visibility.Visible);
            }
            table.AddColumn(
                "Unique (Groups)", 45, ColumnType.Boolean,
                "When marked with '+', this particular peptide is unique to a single protein group in the proteinGroups file.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Unique (Proteins)", 45, ColumnType.Boolean,
                "When marked with '+', this particular peptide is unique to a single protein sequence in the fasta file(s).",
                System.Windows.Visibility.Visible);
            // Adds one integer column per variable modification, named after the modification
            // itself; Fill writes the per-peptide count under that same name.
            foreach (string name in from t in inds select Tables.ModificationList[t].Name)
            {
                table.AddColumn(
                    name, 45, ColumnType.Integer,
                    "Number of " + name + " on this peptide.",
                    System.Windows.Visibility.Visible);
            }

            // With more than one enzyme set, each set gets its own column, named after its enzymes
            // joined by semicolons; for example, sets {A} and {B;C} give "Missed cleavages (A)"
            // and "Missed cleavages (B;C)".
            if (combinedData.AllEnzymes.Length > 1)
            {
                foreach (EquatableArray<string> enzArr in combinedData.AllEnzymes)
                {
                    string enz = StringUtils.Concat(";", enzArr.Array);
                    table.AddColumn(
                        "Missed cleavages (" + enz + ")", 45, ColumnType.Integer,
                        "Number of missed enzymatic cleavages.",
                        System.Windows.Visibility.Visible);
                }
            }
            else
            {
                // This branch runs for one enzyme set and also for none; with none, the column
                // exists but Fill never writes to it.
                table.AddColumn(
                    "Missed cleavages", 45, ColumnType.Integer,
                    "Number of missed enzymatic cleavages.",
                    System.Windows.Visibility.Visible);
            }
            // Identification-type columns need both match-between-runs and experiments; Fill
            // checks the same two conditions before writing them.
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    table.AddColumn(
                        "Identification type " + exp, 55, ColumnType.String,
                        "Indicates whether this experiment was identified by MS/MS or only by matching between runs.",
                        System.Windows.Visibility.Visible);
                }
            }
            // Fraction columns appear only when fractions are defined: an average, a standard
            // deviation and one count column for each fraction value.
            if (mqpar.HasFractions)
            {
                table.AddColumn(
                    "Fraction Average", 60, ColumnType.Double, "",
                    System.Windows.Visibility.Visible);
                table.AddColumn(
                    "Fraction Std. Dev.", 60, ColumnType.Double, "",
                    System.Windows.Visibility.Visible);
                foreach (short frac in mqpar.AllFractionValues)
                {
                    table.AddColumn("Fraction " + frac, 35, ColumnType.Integer, "",
                        System.Windows.Visibility.Visible);
                }
            }
            // The outer loop runs only once, with the prefix "Experiment", and gives one
            // evidence-count column per experiment value.
            if (mqpar.HasExperiments)
            {
                foreach (string txt in new[] { "Experiment" })
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        table.AddColumn(txt + " " + exp, 35,
                            ColumnType.Integer,
                            "Number of evidence entries for this 'Experiment'.",
                            System.Windows.Visibility.Visible);
                    }
                }
            }
            table.AddColumn(
                "Retention time", 70, ColumnType.Double,
                "Retention time in minutes averaged over the evidence entries belonging to this modification-specific peptide.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Calibrated retention time", 70, ColumnType.Double,
                "Calibrated retention time averaged over the evidence entries belonging to this modification-specific peptide. Obviously this only makes sense if retention time recalibration has been performed which is the case when matching between run is selected.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Charges", 70, ColumnType.String,
                "All charge states that have been observed.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "PEP", 70, ColumnType.Float,
                "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "MS/MS count", 50, ColumnType.Integer,
                "The number of sequencing events for this sequence, which matches the number of identifiers stored in the column 'MS/MS IDs'. This number is independent of the times the AA sequence has been identified through (other) modifications (e.g. heavy SILAC label, oxidation, etc.), about which information can be found in the columns 'SILAC State' and 'Modification'.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "MS/MS scan number", 50, ColumnType.Integer,
                "The RAW-file derived scan number of the MS/MS with the highest peptide identification score (the highest score is stored in the column 'Score').",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Raw file", 120, ColumnType.Boolean,
                "The name of the RAW-file the mass spectral data was derived from.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Score", 70, ColumnType.Double,
                "Andromeda score for the best identified among the associated MS/MS spectra.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Delta score", 70, ColumnType.Double,
                "Score difference to the second best identified peptide.",
                System.Windows.Visibility.Visible);
            // Ratio, reporter and intensity columns each come first as the unsplit group and then
            // as one group per experiment; Fill follows this same order and the same experiment
            // list.
            AddRatioColumns(mqpar, table);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    AddRatioColumns(mqpar, table, exp);
                }
            }
            AddReporterColumns(mqpar, table);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    AddReporterColumns(mqpar, table, exp);
                }
            }

            AddIntensityColumns(mqpar, table);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }
            table.AddColumn(
                "Reverse", 50, ColumnType.Boolean,
                "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Potential contaminant", 50, ColumnType.Boolean,
                "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.",
                System.Windows.Visibility.Visible);
            // Fill sets this to the zero-based loop index, so it equals the row position within
            // the table.
            table.AddColumn(
                "id", 45, ColumnType.Integer,
                "A unique (consecutive) identifier for each row in the peptides table, which is used to cross-link the information in this table with the information stored in the other tables.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Protein group IDs", 45, ColumnType.String,
                "The identifiers of the protein groups this peptide was linked to, referenced against the proteinGroups table.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Peptide ID", 45, ColumnType.Integer,
                "Identifier of the associated peptide sequence summary, which can be found in the file 'peptides.txt'.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Evidence IDs", 45, ColumnType.String,
                "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidences table.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "MS/MS IDs", 45, ColumnType.String,
                "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Best MS/MS", 45, ColumnType.Integer,
                "The identifier of the best (in terms of quality) MS/MS scan identifying this peptide, referenced against the msms table.",
                System.Windows.Visibility.Visible);
            // One site-ID column per internal modification, in the order returned by
            // GetInternalModifications; Fill pairs each name with its modification id by position.
            foreach (string s in internalMods)
            {
                table.AddColumn(
                    s + " site IDs", 45, ColumnType.String,
                    "Identifier(s) for site(s) associated with this peptide, which show(s) evidence of the modification, referenced against the appropriate modification site file.",
                    System.Windows.Visibility.Visible);
            }
            // This column name differs from the earlier "MS/MS count" only in letter case;
            // FillMsmsCount fills this one, and Fill writes the hit count into the other.
            table.AddColumn(
                "MS/MS Count", 70, ColumnType.Float, "",
                System.Windows.Visibility.Visible);
        }


        /// <summary>
        /// Writes the value that GetMsmsCount returns when given null as its second argument, which
        /// is a different source from the hit-array length stored under "MS/MS count".
        /// </summary>
        private static void FillMsmsCount(ModificationSpecificPeptide pep, BasicCombinedData cdata,
            DataRow2 row)
        {
            TableUtils.SetDouble(row, "MS/MS Count", pep.GetMsmsCount(cdata, null), 5);
        }


        /// <summary>
        /// A negative reporter multiplicity means no reporter channels, so nothing is added;
        /// otherwise a null exp selects the unsplit columns and any other value selects that
        /// experiment's columns.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table, string exp = null)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                return;
            }
            if (exp == null)
            {
                AddReporterColumns(mult, table, mqpar);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }


        /// <summary>
        /// Adds three columns per reporter channel, numbered from 0; for example, mult 2 gives
        /// "Reporter intensity 0", "Reporter intensity not corrected 0", "Reporter intensity count
        /// 0" and the same three for channel 1. The type of the main intensity column depends on
        /// whether experiments exist.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, BasicParams mqpar)
        {
            bool hasExp = mqpar.HasExperiments;
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn(
                    "Reporter intensity " + i, 70, hasExp ? ColumnType.Float : ColumnType.Double, "",
                    System.Windows.Visibility.Visible);
                table.AddColumn(
                    "Reporter intensity not corrected " + i, 70, ColumnType.Float, "",
                    System.Windows.Visibility.Visible);
                table.AddColumn(
                    "Reporter intensity count " + i, 70, ColumnType.Integer, "",
                    System.Windows.Visibility.Visible);
            }
        }


        /// <summary>
        /// Per-experiment form of the reporter columns, with the experiment name appended after the
        /// channel number, so "Reporter intensity 1 A" belongs to channel 1 of experiment A.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn(
                    "Reporter intensity " + i + " " + exp, 70, ColumnType.Double, "",
                    System.Windows.Visibility.Visible);
                table.AddColumn(
                    "Reporter intensity not corrected " + i + " " + exp, 70, ColumnType.Float, "",
                    System.Windows.Visibility.Visible);
                table.AddColumn(
                    "Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer, "",
                    System.Windows.Visibility.Visible);
            }
        }


        /// <summary>
        /// Chooses the intensity filler by label multiplicity for the given experiment, or for the
        /// whole run when exp is null; any multiplicity other than 1, 2 or 3 leaves the intensity
        /// cells unwritten.
        /// </summary>
        private static void FillIntensities(ModificationSpecificPeptide peptide, BasicCombinedData cdata,
            DataRow2 row, DorleRaParams mqpar, string exp)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(peptide, cdata, row);
                    }
                    else
                    {
                        FillSingletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(peptide, cdata, row);
                    }
                    else
                    {
                        FillDoubletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(peptide, cdata, row);
                    }
                    else
                    {
                        FillTripletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }


        /// <summary>
        /// Ratios exist only for multiplicity 2 or 3; an unlabeled run with multiplicity 1 matches
        /// no case here, so no ratio cells are written, just as AddRatioColumns adds no ratio
        /// columns.
        /// </summary>
        private static void FillRatios(ModificationSpecificPeptide peptide, BasicCombinedData cdata,
            DataRow2 row, DorleRaParams mqpar, string exp)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletRatios(peptide, cdata, row, exp, mqpar);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletRatios(peptide, cdata, row, exp, mqpar);
                    }
                    break;
            }
        }


        /// <summary>
        /// Mirrors FillRatios: the same multiplicity test decides which ratio columns exist, so the
        /// columns and the filled cells stay in step.
        /// </summary>
        private static void AddRatioColumns(DorleRaParams mqpar, ITable table, string exp = null)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    if (exp == null)
                    {
                        AddDoubletRatioColumns(table, mqpar);
                    }
                    else
                    {
                        AddDoubletRatioColumns(table, exp, mqpar);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletRatioColumns(table, mqpar);
                    }
                    else
                    {
                        AddTripletRatioColumns(table, exp, mqpar);
                    }
                    break;
            }
        }


        /// <summary>
        /// Mirrors FillIntensities; multiplicity 1 gives one total intensity column, 2 adds L and
        /// H, and 3 adds L, M and H.
        /// </summary>
        private static void AddIntensityColumns(DorleRaParams mqpar, ITable table, string exp = null)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletIntensityColumns(table);
                    }
                    else
                    {
                        AddSingletIntensityColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIntensityColumns(table);
                    }
                    else
                    {
                        AddDoubletIntensityColumns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletIntensityColumns(table);
                    }
                    else
                    {
                        AddTripletIntensityColumns(table, exp);
                    }
                    break;
            }
        }


        /// <summary>
        /// Per-experiment triplet layout: a total column followed by the light, medium and heavy
        /// columns, each carrying the experiment name as a suffix.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn(
                "Intensity " + exp, 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity L " + exp, 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity M " + exp, 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity H " + exp, 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                System.Windows.Visibility.Visible);
        }


        /// <summary>
        /// Per-experiment doublet layout: a total column followed by the light and heavy columns,
        /// each with the experiment suffix.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn(
                "Intensity " + exp, 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity L " + exp, 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity H " + exp, 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                System.Windows.Visibility.Visible);
        }


        /// <summary>
        /// Per-experiment unlabeled layout, with a single total intensity column for the
        /// experiment.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn(
                "Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.",
                System.Windows.Visibility.Visible);
        }


        /// <summary>
        /// Unsplit triplet layout over all raw files, with no suffix on the names.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn(
                "Intensity", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity L", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity M", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity H", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                System.Windows.Visibility.Visible);
        }


        /// <summary>
        /// Unsplit doublet layout: total, light and heavy intensities over all raw files.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn(
                "Intensity", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity L", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Intensity H", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                System.Windows.Visibility.Visible);
        }


        /// <summary>
        /// Unsplit unlabeled layout, with a single intensity column.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn(
                "Intensity", 70, ColumnType.Float,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.",
                System.Windows.Visibility.Visible);
        }


        /// <summary>
        /// Per-experiment triplet ratios come in three pairs, M/L, H/L and H/M. Each pair has
        /// ratio, normalized ratio, variability, count and iso-count columns, plus a type column
        /// when advanced ratios are on.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn(
                "Ratio M/L " + exp, 70, ColumnType.Float,
                "The ratio between two medium and light label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L variability [%] " + exp, 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            // The type column depends on mqpar.advancedRatios, and FillTripletRatios writes it
            // only under the same flag.
            if (mqpar.advancedRatios)
            {
                table.AddColumn(
                    "Ratio M/L type " + exp, 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }

            table.AddColumn(
                "Ratio H/L " + exp, 70, ColumnType.Float,
                "The ratio between two heavy and light label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L variability [%] " + exp, 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            if (mqpar.advancedRatios)
            {
                table.AddColumn(
                    "Ratio H/L type " + exp, 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }

            table.AddColumn(
                "Ratio H/M " + exp, 70, ColumnType.Float,
                "The ratio between two heavy and medium label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M variability [%] " + exp, 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            if (mqpar.advancedRatios)
            {
                table.AddColumn(
                    "Ratio H/M type " + exp, 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }
        }


        /// <summary>
        /// Per-experiment doublet ratios form a single H/L pair with the same five or six columns
        /// as each triplet pair.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn(
                "Ratio H/L " + exp, 70, ColumnType.Float,
                "The ratio between two heavy and light label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L variability [%] " + exp, 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            if (mqpar.advancedRatios)
            {
                table.AddColumn(
                    "Ratio H/L type " + exp, 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }
        }


        /// <summary>
        /// Unsplit triplet ratio columns. The normalized columns use a different numeric type
        /// depending on whether experiments are defined; the other columns do not change.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            bool hasExp = mqpar.HasExperiments;
            table.AddColumn(
                "Ratio M/L", 70, ColumnType.Float,
                "The ratio between two medium and light label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L normalized", 70, hasExp ? ColumnType.Float : ColumnType.Double,
                "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L variability [%]", 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio M/L iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type", 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }

            table.AddColumn(
                "Ratio H/L", 70, ColumnType.Float,
                "The ratio between two heavy and light label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L normalized", 70, hasExp ? ColumnType.Float : ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L variability [%]", 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }

            table.AddColumn(
                "Ratio H/M", 70, ColumnType.Float,
                "The ratio between two heavy and medium label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M normalized", 70, hasExp ? ColumnType.Float : ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M variability [%]", 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/M iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type", 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }
        }


        /// <summary>
        /// Unsplit doublet ratio columns, forming a single H/L pair, with the normalized column's
        /// type chosen by the presence of experiments.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            bool hasExp = mqpar.HasExperiments;
            table.AddColumn(
                "Ratio H/L", 70, ColumnType.Float,
                "The ratio between two heavy and light label partners.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L normalized", 70, hasExp ? ColumnType.Float : ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L variability [%]", 70, ColumnType.Float,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.",
                System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.", System.Windows.Visibility.Visible);
            table.AddColumn(
                "Ratio H/L iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.",
                System.Windows.Visibility.Visible);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String, "",
                    System.Windows.Visibility.Visible);
            }
        }

        #region Fill


        /// <summary>
        /// Empties the table and then adds one row per modified peptide, in index order. Every cell
        /// is addressed by a column name that CreateColumns must already have created for the same
        /// combinedData and mqpar. Cells whose condition fails, such as a missing best hit or a
        /// negative missed-cleavage count, are simply left unset.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            // Clearing first means that calling Fill again replaces the rows instead of appending
            // to them.
            table.Clear();
            bool hasProt = combinedData.HasProteinNames;
            bool hasGene = combinedData.HasGeneNames;
            ushort[] varModInds = Tables.FromStringsToInds(combinedData.AllVarMods);
            char[] aas = combinedData.AllAas;

            string[] internalMods = combinedData.GetInternalModifications();
            // The modification ids are parallel to internalMods, and site IDs are later looked up
            // by matching positions in the two arrays.
            ushort[] internalModInds = Tables.ToModificationIds(internalMods);
            for (int i = 0; i < combinedData.ModifiedPeptideCount; i++)
            {
                DataRow2 row = table.NewRow();
                IdentifiedPeptide peptide;
                // The same call returns both the modification-specific peptide and, through the
                // out parameter, its underlying peptide; sequence, protein and uniqueness data
                // come from the latter.
                ModificationSpecificPeptide modPeptide = combinedData.GetModifiedPeptideAt(i, out peptide);
                int[] pgids = peptide.ProteinGroupIds;
                int[] mult = new int[pgids.Length];
                // Each key is the negated peptide count of its protein group, which turns an
                // ascending order of keys into a descending order of peptide counts. For example,
                // groups with 5, 2 and 8 peptides give keys -5, -2 and -8.
                for (int j = 0; j < pgids.Length; j++)
                {
                    ProteinGroup pg = combinedData.GetProteinGroupAt(pgids[j]);
                    mult[j] = -pg.PeptideIds.Length;
                }
                // The index order obtained from the keys is applied to pgids; only the "Protein
                // Groups" cell uses this reordered array.
                int[] inds = ArrayUtils.Order(mult);
                pgids = ArrayUtils.SubArray(pgids, inds);

                row["id"] = i;
                // Written from peptide.ProteinGroupIds in its stored order, not from the reordered
                // pgids computed above.
                row["Protein group IDs"] = StringUtils.Concat(";", peptide.ProteinGroupIds);
                row["Peptide ID"] = modPeptide.PeptideId;
                row["Evidence IDs"] = StringUtils.Concat(";", modPeptide.EvidenceIds);
                row["MS/MS IDs"] = StringUtils.Concat(";", modPeptide.MsmsIds);
                // A null best hit leaves "Best MS/MS" empty; the same check is repeated further
                // down for the scan number and raw file.
                MsmsHit bestHit = modPeptide.GetBestPeptideHit();
                if (bestHit != null)
                {
                    row["Best MS/MS"] = bestHit.Id;
                }
                // Each internal modification's site IDs are looked up with both its position j and
                // its modification id, then joined with semicolons.
                for (int j = 0; j < internalMods.Length; j++)
                {
                    row[internalMods[j] + " site IDs"] =
                        StringUtils.Concat(";", modPeptide.GetSiteIds(j, internalModInds[j], combinedData));
                }


                string pepSeq = peptide.Sequence;
                row["Sequence"] = pepSeq;
                foreach (char aa in aas)
                {
                    // Counts occurrences of each amino acid in the plain sequence; for example,
                    // "PEPTIDEK" gives 2 for 'P' and 1 for 'K'.
                    row[aa + " Count"] = pepSeq.CountAas(aa);
                }

                int missed;
                // The column name is rebuilt exactly as in CreateColumns by joining the enzymes
                // with ';'. A negative missed-cleavage count leaves that cell empty; with no
                // enzyme set at all, no missed-cleavage cell is written.
                if (combinedData.AllEnzymes.Length > 1)
                {
                    foreach (EquatableArray<string> enzymes in combinedData.AllEnzymes)
                    {
                        missed = peptide.GetMissedCleavages(enzymes);
                        if (missed >= 0)
                        {
                            row["Missed cleavages (" + StringUtils.Concat(";", enzymes.Array) + ")"] = missed;
                        }
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    missed = peptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (missed >= 0)
                    {
                        row["Missed cleavages"] = missed;
                    }
                }
                row["Modifications"] = modPeptide.Counts.ToStringSemicolon();
                row["Mass"] = modPeptide.Mass.RoundSignificantDigits(8);
                // The fractional part is the mass minus its floor; for example, 1234.5678 gives
                // 0.5678, which is then rounded to 8 significant digits like the mass itself.
                row["Mass Fractional Part"] = (modPeptide.Mass - Math.Floor(modPeptide.Mass)).RoundSignificantDigits(8);
                row["Protein Groups"] = StringUtils.Concat(";", pgids);
                row["Proteins"] = StringUtils.Concat(";", peptide.GetProteinIds(combinedData));
                if (hasProt)
                {
                    row["Protein Names"] = StringUtils.Concat(";", peptide.GetProteinNames(combinedData));
                }
                if (hasGene)
                {
                    row["Gene Names"] = StringUtils.Concat(";", peptide.GetGeneNames(combinedData));
                }
                // Uniqueness is written as the text "yes" or "no", not as a boolean value.
                row["Unique (Groups)"] = peptide.UniqueGroup ? "yes" : "no";
                row["Unique (Proteins)"] = peptide.UniqueProtein ? "yes" : "no";
                // For each variable modification, writes how often it occurs on this peptide,
                // under the modification's name.
                foreach (ushort t in varModInds)
                {
                    row[Tables.ModificationList[t].Name] = modPeptide.Counts.GetModificationCount(t);
                }
                if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        // Each experiment gets "By MS/MS" or "By matching", decided by
                        // GetIdentificationType from that experiment's raw files.
                        row["Identification type " + exp] = GetIdentificationType(modPeptide, exp,
                            mqpar, combinedData);
                    }
                }

                List<AbstractEvidence> evidence = modPeptide.Evidence;
                // Builds a fraction histogram over this peptide's evidence. For fractions 1, 1 and
                // 3 the histogram is {1:2, 3:1}, the mean is 5/3 ≈ 1.667, the mean of the squares
                // is 11/3 ≈ 3.667, and the deviation is sqrt(3.667 - 2.778) ≈ 0.943.
                if (mqpar.HasFractions)
                {
                    Dictionary<int, double> localHisto = new Dictionary<int, double>();
                    double localAv = 0;
                    double localStdDev = 0;
                    int localN = 0;
                    foreach (AbstractEvidence e in evidence)
                    {
                        short frac = mqpar.Fractions[e.RawFileIndex];
                        // Evidence whose raw file has the fraction short.MaxValue is skipped, so
                        // it counts toward neither the histogram nor the mean or deviation.
                        if (frac == short.MaxValue)
                        {
                            continue;
                        }
                        if (!localHisto.ContainsKey(frac))
                        {
                            localHisto.Add(frac, 0.0);
                        }
                        localHisto[frac]++;
                        localAv += frac;
                        localStdDev += frac * frac;
                        localN++;
                    }
                    // When no evidence has a usable fraction, the average and deviation become NaN
                    // rather than being divided by zero.
                    if (localN > 0)
                    {
                        localAv /= localN;
                        localStdDev /= localN;
                        // The variance is the mean of the squares minus the square of the mean,
                        // which is the population form with divisor localN, not localN - 1.
                        localStdDev -= localAv * localAv;
                        localStdDev = Math.Sqrt(localStdDev);
                    }
                    else
                    {
                        localAv = double.NaN;
                        localStdDev = double.NaN;
                    }
                    TableUtils.SetDouble(row, "Fraction Average", localAv, 3);
                    TableUtils.SetDouble(row, "Fraction Std. Dev.", localStdDev, 3);

                    // Only fractions that actually occur get a count cell; columns for the other
                    // fraction values stay empty for this row.
                    foreach (int index in localHisto.GetKeys())
                    {
                        row["Fraction " + index] = (int) Math.Round(localHisto[index]);
                    }
                }
                if (mqpar.HasExperiments)
                {
                    // The outer loop has a single pass with the prefix "Experiment", matching the
                    // one-element loop in CreateColumns.
                    foreach (string txt in new[] { "Experiment" })
                    {
                        Dictionary<string, double> localHisto = new Dictionary<string, double>();
                        foreach (AbstractEvidence e in evidence)
                        {
                            // Evidence is mapped to its experiment through its raw file index, and
                            // raw files with a null experiment are skipped. For example, evidence
                            // from experiments A, A and B gives "Experiment A" = 2 and "Experiment
                            // B" = 1.
                            string exp = mqpar.Experiments[e.RawFileIndex];
                            if (exp == null)
                            {
                                continue;
                            }
                            if (!localHisto.ContainsKey(exp))
                            {
                                localHisto.Add(exp, 0.0);
                            }
                            localHisto[exp]++;
                        }
                        string[] ids = localHisto.GetKeys();
                        foreach (string id in ids)
                        {
                            row[txt + " " + id] = (int) Math.Round(localHisto[id]);
                        }
                    }
                }
                // Retention times are converted to double before being rounded to 5 significant
                // digits.
                row["Retention time"] = ((double) modPeptide.RetentionTime).RoundSignificantDigits(5);
                row["Calibrated retention time"] = ((double) modPeptide.CalibratedRetentionTime).RoundSignificantDigits
                    (5);
                row["Charges"] = StringUtils.Concat(";", modPeptide.Charges);
                row["PEP"] = modPeptide.GetPep().RoundSignificantDigits(5);
                // This is the length of the MS/MS hit array, which is separate from the "MS/MS
                // Count" value written later by FillMsmsCount.
                row["MS/MS count"] = modPeptide.MsmsHits.Length;
                MsmsHit best = modPeptide.GetBestPeptideHit();
                if (best != null)
                {
                    row["MS/MS scan number"] = best.ScanNumber;
                    // The raw file is named from the best hit's raw file index, without the file
                    // extension.
                    row["Raw file"] = mqpar.GetFileNameWithoutExtension(best.RawFileIndex);
                }
                TableUtils.SetDouble(row, "Score", modPeptide.GetAndromedaScore(), 5);
                TableUtils.SetDouble(row, "Delta score", modPeptide.GetAndromedaDelta(), 5);
                // Ratios, reporters and intensities are each filled first for all files (exp null)
                // and then for every experiment, in the same order their columns were created.
                FillRatios(modPeptide, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        FillRatios(modPeptide, combinedData, row, mqpar, exp);
                    }
                }
                FillReporters(modPeptide, combinedData, mqpar, row);
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        FillReporters(modPeptide, combinedData, mqpar, row, exp);
                    }
                }

                FillIntensities(modPeptide, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        FillIntensities(modPeptide, combinedData, row, mqpar, exp);
                    }
                }
                FillMsmsCount(modPeptide, combinedData, row);
                // Only "+" is written for reverse and contaminant peptides; for the others these
                // cells stay unset.
                if (peptide.Reverse)
                {
                    row["Reverse"] = "+";
                }
                if (peptide.Contaminant)
                {
                    row["Potential contaminant"] = "+";
                }
                // The row is appended only after all its cells are set, so each added row is
                // complete for the present parameters.
                table.AddRow(row);
            }
        }


        /// <summary>
        /// Gets the raw file indices of the experiment and asks the peptide whether it was
        /// identified by MS/MS in them, passing the restrictProteinQuantification setting along.
        /// </summary>
        private static string GetIdentificationType(ModificationSpecificPeptide peptide, string exp,
            DorleRaParams mqpar, BasicCombinedData cdata)
        {
            HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            return peptide.IsIdentifiedByMsms(fileIndices, cdata, mqpar.restrictProteinQuantification) ? "By MS/MS" : "By matching";
        }


        /// <summary>
        /// As in AddReporterColumns, a negative reporter multiplicity means there is nothing to
        /// fill; exp null selects the unsplit columns and otherwise that experiment's columns.
        /// </summary>
        private static void FillReporters(ModificationSpecificPeptide group, BasicCombinedData cdata,
            DorleRaParams mqpar, DataRow2 row, string exp = null)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                return;
            }
            if (exp == null)
            {
                FillReporterRatios(mult, group, cdata, mqpar, row);
            }
            else
            {
                FillReporterRatios(mult, group, cdata, mqpar, row, exp);
            }
        }


        /// <summary>
        /// Fills the unsplit reporter columns from GetReporterIntensities over all files. It reads
        /// mult entries from each out array, so the arrays must hold at least that many entries.
        /// </summary>
        private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide,
            BasicCombinedData cdata, DorleRaParams mqpar, DataRow2 row)
        {
            double[] intL, notCorrectedL;
            int[] numL;
            // Returns the corrected intensities, the uncorrected intensities and the per-channel
            // counts in three parallel arrays indexed by channel; mqpar.reporterPif is passed
            // through.
            peptide.GetReporterIntensities(mult, cdata, out intL, out notCorrectedL, out numL, mqpar.reporterPif);
            for (int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row, "Reporter intensity " + i, intL[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i, notCorrectedL[i], 5);
                row["Reporter intensity count " + i] = numL[i];
            }
        }


        /// <summary>
        /// Same as the unsplit reporter fill, but limited to the experiment's raw files, with the
        /// experiment name added to each column name.
        /// </summary>
        private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide,
            BasicCombinedData cdata, DorleRaParams mqpar, DataRow2 row, string exp)
        {
            HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            double[] intL, notCorrectedL;
            int[] numL;
            peptide.GetReporterIntensities(mult, fileIndices, cdata, out intL, out notCorrectedL, out numL,
                mqpar.reporterPif);
            for (int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row, "Reporter intensity " + i + " " + exp, intL[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i + " " + exp, notCorrectedL[i], 5);
                row["Reporter intensity count " + i + " " + exp] = numL[i];
            }
        }


        /// <summary>
        /// Per-experiment triplet intensities, where the total is the sum of the light, medium and
        /// heavy values over that experiment's files. For example, 100, 50 and 300 give a total of
        /// 450.
        /// </summary>
        private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide,
            BasicCombinedData combinedData, DataRow2 row, BasicParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp,
                modPeptide.GetIntensity0(combinedData,mqpar.GetFileIndices(exp)) + modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)) + modPeptide.GetIntensity2(combinedData,mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity M " + exp, modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, modPeptide.GetIntensity2(combinedData, mqpar.GetFileIndices(exp)), 5);
        }


        /// <summary>
        /// Per-experiment doublet intensities, where the total is light plus heavy. For example, L
        /// = 100 and H = 300 give an "Intensity" of 400.
        /// </summary>
        private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide,
            BasicCombinedData combinedData, DataRow2 row, BasicParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData,mqpar.GetFileIndices(exp)) + modPeptide.GetIntensity1(combinedData,mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, modPeptide.GetIntensity0(combinedData,mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, modPeptide.GetIntensity1(combinedData,mqpar.GetFileIndices(exp)), 5);
        }


        /// <summary>
        /// Per-experiment unlabeled intensity, taken from channel 0 only.
        /// </summary>
        private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide,
            BasicCombinedData combinedData, DataRow2 row, BasicParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData,mqpar.GetFileIndices(exp)), 5);
        }


        /// <summary>
        /// Unsplit triplet intensities over all files; channels 0, 1 and 2 map to L, M and H, and
        /// the total is their sum.
        /// </summary>
        private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide,
            BasicCombinedData combinedData, DataRow2 row)
        {
            TableUtils.SetDouble(row, "Intensity L", modPeptide.GetIntensity0(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity M", modPeptide.GetIntensity1(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity H", modPeptide.GetIntensity2(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity",
                modPeptide.GetIntensity0(combinedData) + modPeptide.GetIntensity1(combinedData) +
                modPeptide.GetIntensity2(combinedData), 5);
        }


        /// <summary>
        /// Unsplit doublet intensities; channel 0 maps to L, channel 1 to H, and the total is their
        /// sum.
        /// </summary>
        private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide,
            BasicCombinedData combinedData, DataRow2 row)
        {
            TableUtils.SetDouble(row, "Intensity L", modPeptide.GetIntensity0(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity H", modPeptide.GetIntensity1(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData) + modPeptide.GetIntensity1(combinedData),
                5);
        }


        /// <summary>
        /// Unsplit unlabeled intensity, taken from channel 0.
        /// </summary>
        private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide,
            BasicCombinedData combinedData, DataRow2 row)
        {
            TableUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData), 5);
        }


        /// <summary>
        /// Fills the three per-experiment triplet ratio pairs with one GetRatio call each. The
        /// channel pairs are (1,0) for M/L, (2,0) for H/L and (2,1) for H/M. The fourth out value
        /// goes to the count column and the fifth to the iso-count column.
        /// </summary>
        private static void FillTripletRatios(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
            DataRow2 row, string exp, DorleRaParams mqpar)
        {
            double  modPepRN;
            int iso, use;
            double siL, siH, siM;
            RatioEstimation estimation;
            // In this call siL receives the M/L ratio and siH its variability; both are written
            // before the next call overwrites siH.
            modPeptide.GetRatio(combinedData, out siL, out modPepRN, out iso, out use, out siH, mqpar.GetFileIndices(exp), 1, 0, mqpar.advancedRatios, out estimation);
            TableUtils.SetDouble(row, "Ratio M/L " + exp, siL, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized " + exp, modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, siH, 5);
            row["Ratio M/L count " + exp] = iso;
            row["Ratio M/L iso-count " + exp] = use;
            if(mqpar.advancedRatios)
            {
                row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(estimation);
            }
            // In the H/L call siM receives the ratio and siH again receives the variability.
            modPeptide.GetRatio(combinedData, out siM, out modPepRN, out iso, out use, out siH, mqpar.GetFileIndices(exp), 2, 0, mqpar.advancedRatios, out estimation);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, siM, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, siH, 5);
            row["Ratio H/L count " + exp] = iso;
            row["Ratio H/L iso-count " + exp] = use;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(estimation);
            }
            // In the H/M call the roles swap: siH receives the ratio and siL the variability. Each
            // value is therefore written right after its own call and before any later reuse.
            modPeptide.GetRatio(combinedData, out siH, out modPepRN, out iso, out use, out siL, mqpar.GetFileIndices(exp), 2, 1, mqpar.advancedRatios, out estimation);
            TableUtils.SetDouble(row, "Ratio H/M " + exp, siH, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized " + exp, modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, siL, 5);
            row["Ratio H/M count " + exp] = iso;
            row["Ratio H/M iso-count " + exp] = use;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(estimation);
            }
        }


        /// <summary>
        /// Per-experiment doublet ratios, a single GetRatio call for channels (1,0), written under
        /// the H/L column names with the experiment suffix.
        /// </summary>
        private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
            DataRow2 row, string exp, DorleRaParams mqpar)
        {
            double modPepR, modPepRN, modHM;
            int iso, use;
            RatioEstimation e;
            modPeptide.GetRatio(combinedData, out modPepR, out modPepRN, out iso, out use, out modHM, mqpar.GetFileIndices(exp), 1, 0, mqpar.advancedRatios, out e);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, modPepR, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, modHM, 5);
            row["Ratio H/L count " + exp] = iso;
            row["Ratio H/L iso-count " + exp] = use;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(e);
            }
        }


        /// <summary>
        /// Unsplit triplet ratios; this uses the GetRatio overload without file indices, so values
        /// cover all files, with the same channel pairs and variable reuse as the per-experiment
        /// form.
        /// </summary>
        private static void FillTripletRatios(ModificationSpecificPeptide modPeptide,
            BasicCombinedData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            double modPepRN;
            int iso, use;
            double siL, siH, siM;
            RatioEstimation e;
            // Channel pair (1,0) gives M/L; the ratio lands in siL and the variability in siH.
            modPeptide.GetRatio(combinedData, out siL, out modPepRN, out iso, out use, out siH, 1, 0, mqpar.advancedRatios, out e);
            TableUtils.SetDouble(row, "Ratio M/L", siL, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized", modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%]", siH, 5);
            row["Ratio M/L count"] = iso;
            row["Ratio M/L iso-count"] = use;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(e);
            }
            modPeptide.GetRatio(combinedData, out siM, out modPepRN, out iso, out use, out siH, 2, 0, mqpar.advancedRatios, out e);
            TableUtils.SetDouble(row, "Ratio H/L", siM, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", siH, 5);
            row["Ratio H/L count"] = iso;
            row["Ratio H/L iso-count"] = use;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(e);
            }
            // Channel pair (2,1) gives H/M; here siH holds the ratio and siL the variability, both
            // written before the method returns.
            modPeptide.GetRatio(combinedData, out siH, out modPepRN, out iso, out use, out siL, 2, 1, mqpar.advancedRatios, out e);
            TableUtils.SetDouble(row, "Ratio H/M", siH, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized", modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%]", siL, 5);
            row["Ratio H/M count"] = iso;
            row["Ratio H/M iso-count"] = use;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(e);
            }
        }


        /// <summary>
        /// Unsplit doublet ratios: a single GetRatio call for channels (1,0) fills the H/L group,
        /// and the type cell is written only when advancedRatios is on.
        /// </summary>
        private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
            DataRow2 row, DorleRaParams mqpar)
        {
            double modPepR, modPepRN, modHH;
            int iso, use;
            RatioEstimation e;
            modPeptide.GetRatio(combinedData, out modPepR, out modPepRN, out iso, out use, out modHH, 1, 0, mqpar.advancedRatios, out e);
            TableUtils.SetDouble(row, "Ratio H/L", modPepR, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", modPepRN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", modHH, 5);
            row["Ratio H/L count"] = iso;
            row["Ratio H/L iso-count"] = use;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(e);
            }
        }

        #endregion
    }
}
