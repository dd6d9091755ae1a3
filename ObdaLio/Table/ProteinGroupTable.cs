using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Forms.Table;
using ObdaLio.Data;
using System.Windows;
using BaseLib.Forms;
using BaseLib.Param;
using BaseLib.Util;
using BaseLib.Num;
using ObdaLio.Basic;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using ObdaLio.Lfq;
using MsLib.Data.Evidence;
using MsLib.Search;
using BaseLib.Data;

namespace ObdaLio.Table
{
    /// <summary>
    /// A virtual table whose rows are produced on demand by CombinedData. The static CreateColumns
    /// and Fill define and populate the same column set for a materialized table.
    /// </summary>
    public class ProteinGroupTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is fixed from ProteinGroupCount at construction, so groups added to
        /// combinedData later are not reflected.
        /// </summary>
        public ProteinGroupTable(CombinedData combinedData)
            : base("Protein Groups", "", combinedData.ProteinGroupCount)
        {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(int row)
        {
            return combinedData.GetProteinTableRow(row);
        }

        /// <summary>
        /// Adds columns in the order they appear in the output. Optional blocks depend on names
        /// being present, experiments, fractions, match between runs, iBAQ, avalon and the LFQ
        /// result, and must use the same conditions as Fill.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            bool ibaq = mqpar.ibaq;
            string[] mods = combinedData.GetInternalModifications();
            table.Description =
                "The Protein Groups table contains information on the identified proteins "
                + "in the processed raw-files. Each single row contains the group of proteins "
                + "that could be reconstructed from a set of peptides.";

            table.AddColumn("Protein IDs", 180, ColumnType.String,
                "Identifier(s) of protein(s) contained in the protein group. They are sorted by number of identified peptides in descending order.");
            table.AddColumn("Majority protein IDs", 180, ColumnType.String,
                "These are the IDs of those proteins that have at least half of the peptides that the leading protein has.");
            table.AddColumn("Peptide counts (all)", 45, ColumnType.String,
                "Number of peptides associated with each protein in protein group, occuring in the order as the protein IDs occur " +
                "in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges " +
                "are counted as one peptide.");
            table.AddColumn("Peptide counts (razor+unique)", 45, ColumnType.String,
                "Number of peptides associated with each protein in protein group, occuring in the order as the protein IDs occur " +
                "in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges " +
                "are counted as one peptide.");
            table.AddColumn("Peptide counts (unique)", 45, ColumnType.String,
                "Number of peptides associated with each protein in protein group, occuring in the order as the protein IDs occur " +
                "in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges " +
                "are counted as one peptide.");
            if (hasProteinNames)
            {
                table.AddColumn("Protein names", 80, ColumnType.String,
                    "Name(s) of protein(s) contained within the group.");
            }
            if (hasGeneNames)
            {
                table.AddColumn("Gene names", 80, ColumnType.String,
                    "Name(s) of the gene(s) associated to the protein(s) contained within the group.");
            }
            table.AddColumn("Fasta headers", 150, ColumnType.String,
                "Fasta headers(s) of protein(s) contained within the group.");
            table.AddColumn("Number of proteins", 45, ColumnType.Integer,
                "Number of proteins contained within the group. This corresponds to the number of entries in the colum 'Protein IDs'.");
            table.AddColumn("Peptides", 45, ColumnType.Integer,
                "The total number of peptide sequences associated with the protein group (i.e. for all the proteins in the group).");
            table.AddColumn("Razor + unique peptides", 45, ColumnType.Integer,
                "The total number of razor + unique peptides associated with the protein group (i.e. these peptides are shared with another protein group).");
            table.AddColumn("Unique peptides", 45, ColumnType.Integer,
                "The total number of unique peptides associated with the protein group (i.e. these peptides are not shared with another protein group).");
            // All per-experiment peptide columns are grouped by kind: first every "Peptides
            // <exp>", then every razor column, then every unique column, not interleaved by
            // experiment.
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    table.AddColumn("Peptides " + exp, 45, ColumnType.Integer,
                    "Number of peptides (distinct peptide sequences) in experiment " + exp);
                }
                foreach (string exp in exps)
                {
                    table.AddColumn("Razor + unique peptides " + exp, 45, ColumnType.Integer,
                    "Number of  razor + unique peptides (distinct peptide sequences) in experiment " + exp);
                }
                foreach (string exp in exps)
                {
                    table.AddColumn("Unique peptides " + exp, 45, ColumnType.Integer,
                    "Number of unique peptides (distinct peptide sequences) in experiment " + exp);
                }
            }
            table.AddColumn("Sequence coverage [%]", 45, ColumnType.Double,
                "Percentage of the sequence that is covered by the identified peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique + razor sequence coverage [%]", 45, ColumnType.Double,
                "Percentage of the sequence that is covered by the identified unique and razor peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique sequence coverage [%]", 45, ColumnType.Double,
                "Percentage of the sequence that is covered by the identified unique peptides of the best protein sequence contained in the group.");
            table.AddColumn("Mol. weight [kDa]", 60, ColumnType.Double,
                "Molecular weight of the leading protein sequence contained in the protein group.");
            table.AddColumn("Sequence length", 60, ColumnType.Integer,
                "The length of the leading protein sequence contained in the group.");
            table.AddColumn("Sequence lengths", 60, ColumnType.String,
                "The length of all sequences of the proteins contained in the group.");
            // The fraction column set is fixed from AllFractionValues, while Fill only writes
            // fractions that have razor evidence.
            if (mqpar.HasFractions)
            {
                short[] frs = mqpar.AllFractionValues;
                table.AddColumn("Fraction average", 60, ColumnType.Double);
                foreach (short f in frs)
                {
                    table.AddColumn("Fraction " + f, 35, ColumnType.Integer);
                }
            }
            table.AddColumn("Q-value", 70, ColumnType.Double,
                "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            // The identification type is only meaningful when matching between runs is on and
            // experiments are defined. Fill checks the same two flags.
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    table.AddColumn("Identification type " + exp, 55, ColumnType.String,
                                    "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
                }
            }
            // A null experiment selects the global multiplicity and produces columns without an
            // experiment suffix. Per-experiment calls follow with the suffix.
            AddRatioColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    AddRatioColumns(mqpar, table, exp);
                }
            }
            // The global reporter block interleaves corrected, uncorrected and count columns for
            // all channels. The per-experiment blocks are emitted kind by kind across all
            // experiments.
            AddReporterColumns(mqpar, table);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    AddReporterColumns1(mqpar, table, exp);
                }
                foreach (string exp in exps)
                {
                    AddReporterColumns2(mqpar, table, exp);
                }
                foreach (string exp in exps)
                {
                    AddReporterColumns3(mqpar, table, exp);
                }
            }
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    table.AddColumn("Sequence coverage " + exp + " [%]", 45, ColumnType.Double,
                    "Percentage of the sequence that is covered by the identified peptides in this sample of the longest protein sequence contained within the group.");
                }
            }
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }
            if (ibaq)
            {
                AddIbaqColumns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        AddIbaqColumns(mqpar, table, exp);
                    }
                }
            }

            if (mqpar.avalon)
            {
                AddAvalonColumns(table);
            }

            // Only experiments listed by each LabelFreeQuantResult get LFQ and MS/MS count
            // columns. Fill walks the same arrays.
            LabelFreeQuantResult[] lfqResult = combinedData.LabelFreeResult;
            if (lfqResult != null)
            {
                foreach (LabelFreeQuantResult lf in lfqResult)
                {
                    string[] exps = lf.GetExperiments();
                    foreach (string exp in exps)
                    {
                        AddLfqColumns(mqpar, table, exp);
                    }
                    foreach (string exp in exps)
                    {
                        AddMsmsCountColumns(mqpar, table, exp);
                    }
                }
            }
            // The unsuffixed "MS/MS Count" column is added only when the global multiplicity is 1.
            AddMsmsCountColumns(mqpar, table, null);
            table.AddColumn("Only identified by site", 50, ColumnType.Boolean,
                "When marked with '+', this particular protein group was identified only by a modification site.");
            table.AddColumn("Reverse", 50, ColumnType.Boolean,
                "When marked with '+', this particular protein group contains no protein, made up of at least 50% of the peptides of the leading protein, with a peptide derived from the reversed part of the decoy database. These should be removed for further data analysis. The 50% rule is in place to prevent spurious protein hits to erroneously flag the protein group as reverse.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Boolean,
                "When marked with '+', this particular protein group was found to be a commonly occurring contaminant. These should be removed for further data analysis.");
            table.AddColumn("id", 45, ColumnType.Integer,
                "A unique (consecutive) identifier for each row in the proteinGroups table, which is used to cross-link the information in this file with the information stored in the other files.");
            table.AddColumn("Peptide IDs", 45, ColumnType.String,
                "Identifier(s) of the associated peptide sequence(s) summary, which can be found in the file 'peptides.txt'.");
            table.AddColumn("Peptide is razor", 45, ColumnType.String,
                "Indicates for each peptide ID if it is a razor or group unique peptide (true) or a non unique non razor peptide (false).");
            table.AddColumn("Mod. peptide IDs", 45, ColumnType.String);
            table.AddColumn("Evidence IDs", 45, ColumnType.String);
            table.AddColumn("MS/MS IDs", 45, ColumnType.String);
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer,
                "The identifier of the best (in terms of quality) MS/MS scans identifying the peptides of this protein, referenced against the msms table.");
            // Two loops keep all "site IDs" columns before all "site positions" columns.
            foreach (string mod in mods)
            {
                table.AddColumn(mod + " site IDs", 45, ColumnType.String,
                    "Identifier(s) for site(s) associated with the protein group, which show(s) evidence of the modification, referenced against the appropriate modification site file.");
            }
            foreach (string mod in mods)
            {
                table.AddColumn(mod + " site positions", 45, ColumnType.String,
                    "Positions of the sites in the leading protein of this group.");
            }
        }

        /// <summary>
        /// L, M and H are label indices 0, 1 and 2 in the LFQ result rows, as FillTripletLfq reads
        /// them.
        /// </summary>
        private static void AddTripletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity M " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        private static void AddDoubletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        /// <summary>
        /// The singlet LFQ column uses the red–yellow–green/blue colour scale, while labelled LFQ
        /// columns use viridis.
        /// </summary>
        private static void AddSingletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity " + exp, 70, ColumnType.Double);
        }

        private static void AddTripletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ L " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ M " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Double);
        }

        private static void AddTripletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Double);
            table.AddColumn("iBAQ L", 70, ColumnType.Double);
            table.AddColumn("iBAQ M", 70, ColumnType.Double);
            table.AddColumn("iBAQ H", 70, ColumnType.Double);
        }

        private static void AddDoubletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ L " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Double);
        }

        private static void AddDoubletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Double);
            table.AddColumn("iBAQ L", 70, ColumnType.Double);
            table.AddColumn("iBAQ H", 70, ColumnType.Double);
        }

        private static void AddSingletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Double);
        }

        private static void AddSingletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Double);
        }

        private static void AddAvalonColumns(ITable table)
        {
            table.AddColumn("AVALON", 70, ColumnType.Double);
        }

        /// <summary>
        /// Multiplicity 1 to 3 selects singlet, doublet or triplet columns. Any other value adds no
        /// intensity columns.
        /// </summary>
        private static void AddIntensityColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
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
        /// Hybrid experiments get only the unlabelled LFQ column, the one value per experiment
        /// that FillLfq writes for them; the multiplicity-dependent block is skipped.
        /// </summary>
        private static void AddLfqColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            bool hybrid = TableUtils.GetIsHybrid(mqpar, exp);
            if (hybrid)
            {
                AddSingletLfqColumns(table, exp);
                return;
            }
            switch (mult)
            {
                case 1:
                    AddSingletLfqColumns(table, exp);
                    break;
                case 2:
                    AddDoubletLfqColumns(table, exp);
                    break;
                case 3:
                    AddTripletLfqColumns(table, exp);
                    break;
            }
        }

        /// <summary>
        /// MS/MS count columns exist only for multiplicity 1, with or without an experiment suffix.
        /// </summary>
        private static void AddMsmsCountColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            if (exp == null)
            {
                switch (mult)
                {
                    case 1:
                        table.AddColumn("MS/MS Count", 70, ColumnType.Double);
                        break;
                }
            }
            else
            {
                switch (mult)
                {
                    case 1:
                        table.AddColumn("MS/MS Count " + exp, 70, ColumnType.Double);
                        break;
                }
            }
        }

        /// <summary>
        /// Same dispatch as the intensity columns: a null exp gives unsuffixed columns, and
        /// multiplicities outside 1–3 add nothing.
        /// </summary>
        private static void AddIbaqColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletIbaqColumns(table);
                    }
                    else
                    {
                        AddSingletIbaqColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIbaqColumns(table);
                    }
                    else
                    {
                        AddDoubletIbaqColumns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletIbaqColumns(table);
                    }
                    else
                    {
                        AddTripletIbaqColumns(table, exp);
                    }
                    break;
            }
        }

        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the "
                + "identified AA sequence. In case of a labeled experiment this is the total intensity of "
                + "all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the heavy label partner.");
        }

        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the "
                + "identified AA sequence. In case of a labeled experiment this is the total intensity of "
                + "all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the "
                + "identified AA sequence. In case of a labeled experiment this is the total intensity of "
                + "all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the "
                + "identified AA sequence. In case of a labeled experiment this is the total intensity of "
                + "all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked "
                + "to the heavy label partner.");
        }

        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the "
                + "identified AA sequence. In case of a labeled experiment this is the total intensity of "
                + "all the isotopic patterns in the label cluster.");
        }

        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the "
                + "identified AA sequence. In case of a labeled experiment this is the total intensity of "
                + "all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Each label pair gets ratio, normalized ratio, variability, count, iso-count and, with
        /// advancedRatios, a type column, in that order.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two heavy and light label partners. The median of the "
                + "total ratio population was shifted to 1.");

            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the "
                + "total ratio population was shifted to 1.");

            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double,
                "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of the "
                + "total ratio population was shifted to 1.");

            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// The normalized ratio columns switch to the viridis scale when experiments exist and stay
        /// on the diverging scale otherwise.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;
            table.AddColumn("Ratio M/L", 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.Double,
                "Normalized ratio between two heavy and light label partners. The median of the "
                + "total ratio population was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type", 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the "
                + "total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/M", 70, ColumnType.Double,
                "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of the "
                + "total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type", 70, ColumnType.String);
            }
        }

        private static void AddDoubletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the "
                + "total ratio population was shifted to 1.");

            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Doublet ratios cover only H/L, which is label 1 over label 0 in GetRatio.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;
            table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of the "
                + "total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as "
                + "the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Multiplicity 1 has no label pairs, so it adds no ratio columns.
        /// </summary>
        private static void AddRatioColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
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
        /// A negative reporter multiplicity means no reporter channels and adds no columns. A
        /// multiplicity of 0 would also add none.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table)
        {
            int reporterMult = TableUtils.GetReporterMultiplicity(mqpar, null);
            if (reporterMult < 0)
            {
                return;
            }
            AddReporterColumns(reporterMult, table);
        }

        private static void AddReporterColumns1(DorleRaParams mqpar, ITable table, string exp)
        {
            int reporterMult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (reporterMult < 0)
            {
                return;
            }
            AddReporterColumns1(reporterMult, table, exp);
        }

        private static void AddReporterColumns2(DorleRaParams mqpar, ITable table, string exp)
        {
            int reporterMult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (reporterMult < 0)
            {
                return;
            }
            AddReporterColumns2(reporterMult, table, exp);
        }

        private static void AddReporterColumns3(DorleRaParams mqpar, ITable table, string exp)
        {
            int reporterMult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (reporterMult < 0)
            {
                return;
            }
            AddReporterColumns3(reporterMult, table, exp);
        }

        /// <summary>
        /// Channel indices run from 0 to mult - 1 and form part of the column names that
        /// FillReporterRatios writes.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i, 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity not corrected " + i, 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Integer);
            }
        }

        private static void AddReporterColumns1(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.Double);
            }
        }

        private static void AddReporterColumns2(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity not corrected " + i + " " + exp, 70, ColumnType.Double);
            }
        }

        private static void AddReporterColumns3(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer);
            }
        }

        /// <summary>
        /// Writes one row per protein group, in index order from 0 to ProteinGroupCount - 1. Every
        /// conditional block here uses the same flags as CreateColumns (names, experiments,
        /// fractions, match between runs, ibaq, avalon, LFQ result, mods), so a row only addresses
        /// columns that exist.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData cdata, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            bool hasProteinNames = cdata.HasProteinNames;
            bool hasGeneNames = cdata.HasGeneNames;
            bool ibaq = mqpar.ibaq;
            string[] mods = cdata.GetInternalModifications();
            LabelFreeQuantResult[] lfqResult = cdata.LabelFreeResult;
            // Each iteration builds its own peptideMap once and passes it to every helper, so all
            // values in a row are computed from the same peptide set.
            for (int pgi = 0; pgi < cdata.ProteinGroupCount; pgi++)
            {
                ProteinGroup group = cdata.GetProteinGroupAt(pgi);
                Dictionary<int, IdentifiedPeptide> peptideMap = group.GetPeptideMap(cdata.GetPeptides());
                DataRow2 row = table.NewRow();
                // The sequence of the first forward protein determines how many iBAQ-countable
                // peptides the group has per enzyme.
                string seq = group.GetFirstForwardProteinSequence(proteinSet);
                Dictionary<EquatableArray<string>, int> ePepCounts = Ibaq.GetIbaqPeptideCount(seq, cdata, mqpar);
                // -1 stands for "no enzyme known" and is passed on to the global iBAQ calls
                // unchanged.
                int tPepCount = -1;
                EquatableArray<string> enzyme = Ibaq.GetEnzyme(mqpar);
                if (enzyme != null)
                {
                    // ePepCounts must hold an entry for the returned enzyme, otherwise the indexer
                    // throws KeyNotFoundException.
                    tPepCount = ePepCounts[enzyme];
                }
                Dictionary<string, int> ePepCountMap = new Dictionary<string, int>();
                // Each experiment may use its own enzyme, chosen from the file indices of that
                // experiment. Experiments without one are stored with -1, so FillIbaq can always
                // index ePepCountMap[exp].
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    enzyme = Ibaq.GetEnzyme(mqpar, mqpar.GetFileIndices(exp));
                    if (enzyme != null)
                    {
                        // Add throws if AllExperimentValues contains the same experiment name
                        // twice.
                        ePepCountMap.Add(exp, ePepCounts[enzyme]);
                    }
                    else
                    {
                        ePepCountMap.Add(exp, -1);
                    }
                }
                // id is the zero-based loop index, so ids are consecutive and match the row
                // position and the index passed to GetProteinGroupAt and FillAvalon.
                row["id"] = pgi;
                row["Peptide IDs"] = StringUtils.Concat(";", group.PeptideIds);
                row["Peptide is razor"] = StringUtils.Concat(";", group.RazorPeptide);
                row["Peptide counts (all)"] = StringUtils.Concat(";", group.PeptideCountsAll);
                row["Peptide counts (razor+unique)"] = StringUtils.Concat(";", group.PeptideCountsRazor);
                row["Peptide counts (unique)"] = StringUtils.Concat(";", group.PeptideCountsUnique);
                row["Mod. peptide IDs"] = StringUtils.Concat(";", group.GetModifiedPeptideIds(peptideMap));
                row["Evidence IDs"] = StringUtils.Concat(";", group.GetEvidenceIds(peptideMap));
                row["MS/MS IDs"] = StringUtils.Concat(";", group.GetMsmsIds(peptideMap));
                row["Best MS/MS"] = StringUtils.Concat(";", group.GetBestMsmsIds(peptideMap));
                // mods comes from the same GetInternalModifications call used by CreateColumns, so
                // the index mi selects the matching "site IDs" and "site positions" columns.
                for (int mi = 0; mi < mods.Length; mi++)
                {
                    row[mods[mi] + " site IDs"] = StringUtils.Concat(";", group.GetSiteIds(mi));
                }
                for (int mi = 0; mi < mods.Length; mi++)
                {
                    // The returned array is incremented in place, so callers of GetSitePositions
                    // must not rely on it staying zero-based afterwards.
                    int[] poss = group.GetSitePositions(mi, cdata, pgi);
                    // Positions are saved as zero-based, but must be displayed one-based:
                    for (int mj = 0; mj < poss.Length; mj++)
                    {
                        poss[mj]++;
                    }
                    // Sorting happens after the shift, so order is unaffected. For example, {14,
                    // 3} becomes {4, 15}, written as "4;15".
                    Array.Sort(poss);
                    row[mods[mi] + " site positions"] = StringUtils.Concat(";", poss);
                }
                row["Protein IDs"] = StringUtils.Concat(";", group.ProteinIds);
                row["Majority protein IDs"] = StringUtils.Concat(";", group.MajorityProteinIds);
                if (hasProteinNames)
                {
                    // Replace with StringUtils.invalidR strips characters that would break the
                    // tab-separated output. It runs on the joined string, so the ";" separators
                    // are kept.
                    row["Protein names"] = StringUtils.Concat(";", group.ProteinNames).Replace(StringUtils.invalidR);
                }
                if (hasGeneNames)
                {
                    row["Gene names"] = StringUtils.Concat(";", group.GeneNames).Replace(StringUtils.invalidR);
                }
                string hs = StringUtils.Concat(";", group.FastaHeaders);
                // Concatenated headers are cut to the first 256 characters, possibly mid-header,
                // before invalid characters are replaced. For example, a 300-character string
                // keeps characters 0 to 255.
                if (hs.Length > 256)
                {
                    hs = hs.Substring(0, 256);
                }
                row["Fasta headers"] = hs.Replace(StringUtils.invalidR);
                // Flag columns use "+" for true and an empty string for false. Reverse and
                // contaminant below are only set when true and otherwise left unset.
                row["Only identified by site"] = group.SavedBySite ? "+" : "";
                row["Number of proteins"] = group.ProteinCount;
                int peptideCount = group.GetPeptideCount();
                row["Peptides"] = peptideCount;
                row["Razor + unique peptides"] = group.GetQuantPeptideCount();
                row["Unique peptides"] = group.GetUniquePeptideCount(cdata, peptideMap);
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        HashSet<int> expF = mqpar.GetFileIndices(exp);
                        row["Unique peptides " + exp] = group.GetUniquePeptideCount(cdata, expF, peptideMap);
                        row["Razor + unique peptides " + exp] = group.GetRazorPeptideCount(cdata, expF, peptideMap);
                        row["Peptides " + exp] = group.GetPeptideCount(cdata, expF, peptideMap);
                    }
                }
                if (proteinSet != null)
                {
                    double cov = group.CalcSequenceCoverage(proteinSet, cdata, peptideMap);
                    double rCov = group.CalcRazorSequenceCoverage(proteinSet, cdata, peptideMap);
                    double uCov = group.CalcUniqueSequenceCoverage(proteinSet, cdata, peptideMap);
                    double molMass = group.CalcMolecularWeight(proteinSet);
                    int[] seqLengths = group.GetSequenceLengths(proteinSet);
                    // The trailing number is the count of digits passed to SetDouble: 3 for
                    // percentages, 5 for masses and intensities.
                    TableUtils.SetDouble(row, "Sequence coverage [%]", cov, 3);
                    TableUtils.SetDouble(row, "Unique + razor sequence coverage [%]", rCov, 3);
                    TableUtils.SetDouble(row, "Unique sequence coverage [%]", uCov, 3);
                    TableUtils.SetDouble(row, "Mol. weight [kDa]", molMass, 5);
                    // The first length belongs to the leading protein. GetSequenceLengths must
                    // return at least one entry, otherwise indexing [0] throws.
                    row["Sequence length"] = seqLengths[0];
                    row["Sequence lengths"] = StringUtils.Concat(";", seqLengths);
                }
                AbstractEvidence[] evis = group.GetEvidence(peptideMap);
                // calculate fraction average (number of times a protein is quantified in a fraction
                // addition of 1 for each fraction quantification
                // number of fractions in which the protein is quantified; values for quantification are only taken from razor
                // and unique peptides (not shared peptides)
                // sums these values up and divides by the number of quantifications
                if (mqpar.HasFractions)
                {
                    Dictionary<int, double> fracN = new Dictionary<int, double>();
                    Dictionary<int, double> fracNR = new Dictionary<int, double>();
                    double fracSum = 0;
                    int fracCount = 0;
                    foreach (AbstractEvidence evi in evis)
                    {
                        // Maps the evidence to its modified peptide, then to the peptide's Id
                        // through peptideMap. Indexing peptideMap throws KeyNotFoundException if
                        // the peptide id is not in the group's map, so every evidence returned by
                        // GetEvidence must belong to a mapped peptide.
                        int peptideId = peptideMap[cdata.GetModifiedPeptideAt(evi.ModifiedPeptideId, peptideMap).PeptideId].Id;
                        bool razor = group.IsRazor(peptideId);
                        // Fractions is indexed by raw-file index, so it must have one entry per
                        // raw file referenced by any evidence. The value short.MaxValue marks a
                        // file without a fraction.
                        short f = mqpar.Fractions[evi.RawFileIndex];
                        if (f == short.MaxValue)
                        {
                            // Do not use unfractionated data to calculate average fraction.
                            continue;
                        }
                        // Only razor or unique peptides feed the average and the "Fraction N"
                        // columns. For example, razor evidences in fractions 1, 1 and 3 give an
                        // average of (1 + 1 + 3) / 3 = 1.667 and counts Fraction 1 = 2 and
                        // Fraction 3 = 1.
                        if (razor)
                        {
                            if (!fracNR.ContainsKey(f))
                            {
                                fracNR.Add(f, 0);
                            }
                            fracNR[f]++;
                            fracSum += f;
                            fracCount++;
                        }
                        // fracN counts every fractionated evidence, razor or not, keyed the same
                        // way as fracNR.
                        if (!fracN.ContainsKey(f))
                        {
                            fracN.Add(f, 0);
                        }
                        fracN[f]++;
                    }
                    // With no razor evidence in any fraction the average is NaN rather than a
                    // division by zero. SetDouble then receives NaN.
                    if (fracCount > 0)
                    {
                        fracSum /= fracCount;
                    }
                    else
                    {
                        fracSum = double.NaN;
                    }
                    TableUtils.SetDouble(row, "Fraction average", fracSum, 3);
                    // Only fractions that actually received razor evidence get a value. Other
                    // "Fraction N" cells of this row stay unset even though CreateColumns added a
                    // column for every fraction.
                    int[] frs = fracNR.GetKeys();
                    foreach (int f in frs)
                    {
                        // The counts are whole numbers stored as doubles, so rounding only
                        // converts the type. For example, 2.0 becomes 2.
                        row["Fraction " + f] = (int)Math.Round(fracNR[f]);
                    }
                }
                // Rounds to 5 significant digits. For example, 0.000123456789 becomes 0.00012346.
                row["Q-value"] = NumUtils.RoundSignificantDigits(group.QValue, 5);
                if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        row["Identification type " + exp] = GetIdentificationType(group, exp, mqpar, cdata, peptideMap);
                    }
                }
                FillRatios(group, cdata, mqpar, row, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        FillRatios(group, cdata, mqpar, row, exp, peptideMap);
                    }
                }
                FillReporters(group, cdata, mqpar, row, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        FillReporters(group, cdata, mqpar, row, exp, peptideMap);
                    }
                }
                FillIntensities(group, cdata, mqpar, row, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        FillIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                }
                if (mqpar.HasExperiments)
                {
                    foreach (string exp in mqpar.AllExperimentValues)
                    {
                        double cov = group.CalcSequenceCoverage(proteinSet, cdata, mqpar.GetFileIndices(exp), peptideMap);
                        TableUtils.SetDouble(row, "Sequence coverage " + exp + " [%]", cov, 3);
                    }
                }
                // iBAQ uses the global peptide count tPepCount for the combined columns and the
                // per-experiment counts in ePepCountMap for the experiment columns.
                if (ibaq)
                {
                    IbaqResult ir = cdata.IbaqResult;
                    FillIbaq(group, cdata, mqpar, row, ir, tPepCount, null, null, peptideMap);
                    if (mqpar.HasExperiments)
                    {
                        foreach (string exp in mqpar.AllExperimentValues)
                        {
                            FillIbaq(group, cdata, mqpar, row, ir, tPepCount, exp, ePepCountMap, peptideMap);
                        }
                    }
                }

                if (mqpar.avalon)
                {
                    AvalonResult ir = cdata.AvalonResult;
                    FillAvalon(pgi, ir, row);
                }

                // Must iterate lfqResult in the same order as CreateColumns does. k is the
                // position of the experiment within lf.GetExperiments(), and FillLfq uses it to
                // pick the matching value column.
                if (lfqResult != null)
                {
                    foreach (LabelFreeQuantResult lf in lfqResult)
                    {
                        string[] exps = lf.GetExperiments();
                        for (int k = 0; k < exps.Length; k++)
                        {
                            FillLfq(row, exps, lf, pgi, k, mqpar, exps[k]);
                        }
                        foreach (string exp in exps)
                        {
                            FillMsmsCount(group, cdata, mqpar, row, exp, peptideMap);
                        }
                    }
                }
                // The overall MS/MS count is written after the per-experiment counts, matching the
                // column order in CreateColumns. Only multiplicity 1 produces a value.
                FillMsmsCount(group, cdata, mqpar, row, null, peptideMap);
                // Reverse and contaminant are written last, but cells are addressed by name, so
                // the order of assignments within a row does not matter. Every name must match a
                // column added by CreateColumns exactly.
                if (group.IsReverse)
                {
                    row["Reverse"] = "+";
                }
                if (group.IsContaminant)
                {
                    row["Potential contaminant"] = "+";
                }
                table.AddRow(row);
                // Runs on row 0 and then every 50th row (0, 50, 100, …), so a table with a single
                // group still triggers one collection.
                if (pgi % 50 == 0)
                {
                    // Sometimes the garbage collector runs out of memory when filling tables with big data.
                    // Forcing collection avoids this problem.
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Uses the experiment's raw-file indices and the same quantification settings as the
        /// intensity calls. Returns "By MS/MS" when any MS/MS identification exists there and "By
        /// matching" otherwise.
        /// </summary>
        private static string GetIdentificationType(ProteinGroup pg, string exp, DorleRaParams mqpar,
            CombinedData cdata, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<int> ef = mqpar.GetFileIndices(exp);
            bool msmsId = pg.IsIdentifiedByMsms(ef, cdata, mqpar.quantMode, mqpar.useCounterparts,
                mqpar.restrictProteinQuantification, peptideMap);
            return msmsId ? "By MS/MS" : "By matching";
        }

        /// <summary>
        /// i is the protein group index and k the experiment position. GetRow(i, label) returns one
        /// value per experiment of this result.
        /// </summary>
        private static void FillTripletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf,
            int i, int k)
        {
            TableUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetRow(i, 0)[k], 5);
            TableUtils.SetDouble(row, "LFQ intensity M " + exps[k], lf.GetRow(i, 1)[k], 5);
            TableUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetRow(i, 2)[k], 5);
        }

        private static void FillDoubletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf,
            int i, int k)
        {
            TableUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetRow(i, 0)[k], 5);
            TableUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetRow(i, 1)[k], 5);
        }

        private static void FillSingletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf,
            int i, int k)
        {
            TableUtils.SetDouble(row, "LFQ intensity " + exps[k], lf.GetRow(i, 0)[k], 5);
        }

        /// <summary>
        /// The per-experiment iBAQ uses the regression coefficients fitted for that experiment and
        /// the experiment's own theoretical peptide count.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IbaqResult ir, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaqL = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double ibaqM = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double ibaqH = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 2, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            // The unlabelled iBAQ is the sum of the label values. For example, 2.0e6 + 1.0e6 +
            // 0.5e6 = 3.5e6.
            TableUtils.SetDouble(row, "iBAQ " + exp, ibaqL + ibaqM + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L " + exp, ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ M " + exp, ibaqM, 5);
            TableUtils.SetDouble(row, "iBAQ H " + exp, ibaqH, 5);
        }

        private static void FillDoubletIbaq(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IbaqResult ir, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaqL = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double ibaqH = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "iBAQ " + exp, ibaqL + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L " + exp, ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ H " + exp, ibaqH, 5);
        }

        private static void FillSingletIbaq(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IbaqResult ir, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaq = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "iBAQ " + exp, ibaq, 5);
        }

        /// <summary>
        /// The global iBAQ uses the global coefficients IbaqA and IbaqB and tPepCount, which may be
        /// -1 when no enzyme was found.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaqL = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double ibaqM = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double ibaqH = group.GetIbaq(cdata, 2, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "iBAQ", ibaqL + ibaqM + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L", ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ M", ibaqM, 5);
            TableUtils.SetDouble(row, "iBAQ H", ibaqH, 5);
        }

        private static void FillDoubletIbaq(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaqL = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double ibaqH = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "iBAQ", ibaqL + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L", ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ H", ibaqH, 5);
        }

        private static void FillSingletIbaq(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaq = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "iBAQ", ibaq, 5);
        }

        /// <summary>
        /// pgindex must be the same zero-based group index used as the row id.
        /// </summary>
        private static void FillAvalon(int pgindex, AvalonResult ir, DataRow2 row)
        {
            TableUtils.SetDouble(row, "AVALON", ir.GetIntensity(pgindex), 5);
        }

        private static void FillSingletIntensities(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double i = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 0, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "Intensity " + exp, i, 5);
        }

        private static void FillTripletIntensities(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double iL = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 0, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double iM = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 1, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double iH = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 2, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            // The total intensity is the sum of the labels. For example, L = 4e7, M = 1e7 and H =
            // 5e6 give 5.5e7.
            TableUtils.SetDouble(row, "Intensity " + exp, iL + iM + iH, 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, iL, 5);
            TableUtils.SetDouble(row, "Intensity M " + exp, iM, 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, iH, 5);
        }

        private static void FillDoubletIntensities(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double iL = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 0, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double iH = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 1, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "Intensity " + exp, iL + iH, 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, iL, 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, iH, 5);
        }

        private static void FillTripletIntensities(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double iL = group.GetIntensity(cdata, 0, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double iM = group.GetIntensity(cdata, 1, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double iH = group.GetIntensity(cdata, 2, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "Intensity", iL + iM + iH, 5);
            TableUtils.SetDouble(row, "Intensity L", iL, 5);
            TableUtils.SetDouble(row, "Intensity M", iM, 5);
            TableUtils.SetDouble(row, "Intensity H", iH, 5);
        }

        private static void FillDoubletIntensities(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double iL = group.GetIntensity(cdata, 0, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double iH = group.GetIntensity(cdata, 1, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "Intensity", iL + iH, 5);
            TableUtils.SetDouble(row, "Intensity L", iL, 5);
            TableUtils.SetDouble(row, "Intensity H", iH, 5);
        }

        private static void FillSingletIntensities(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double i = group.GetIntensity(cdata, 0, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            TableUtils.SetDouble(row, "Intensity", i, 5);
        }

        private static void FillIntensities(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillSingletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillDoubletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillTripletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
            }
        }

        /// <summary>
        /// In hybrid experiments only the unlabelled LFQ value is written and the multiplicity
        /// switch is skipped.
        /// </summary>
        private static void FillLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k,
            DorleRaParams mqpar, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            bool hybrid = TableUtils.GetIsHybrid(mqpar, exp);
            if (hybrid)
            {
                FillSingletLfq(row, exps, lf, i, k);
            }
            else
            {
                switch (mult)
                {
                    case 1:
                        FillSingletLfq(row, exps, lf, i, k);
                        break;
                    case 2:
                        FillDoubletLfq(row, exps, lf, i, k);
                        break;
                    case 3:
                        FillTripletLfq(row, exps, lf, i, k);
                        break;
                }
            }
        }

        private static void FillMsmsCount(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            // A null index set means all raw files, which gives the overall count.
            HashSet<int> index = exp == null ? null : mqpar.GetFileIndices(exp);
            switch (mult)
            {
                case 1:
                    TableUtils.SetDouble(row, exp == null ? "MS/MS Count" : "MS/MS Count " + exp,
                        group.GetMsmsCount(cdata, index, mqpar.quantMode, mqpar.useCounterparts,
                        mqpar.restrictProteinQuantification, peptideMap), 5);
                    break;
            }
        }

        /// <summary>
        /// A null exp selects the global variant with tPepCount. ePepCounts is only read when exp
        /// is non-null.
        /// </summary>
        private static void FillIbaq(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IbaqResult ir, int tPepCount, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillSingletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillDoubletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillTripletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
            }
        }

        private static void FillRatios(ProteinGroup group, CombinedData cdata,
            DorleRaParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillDoubletRatios(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillTripletRatios(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
            }
        }

        /// <summary>
        /// Mirrors AddReporterColumns: a negative reporter multiplicity writes nothing.
        /// </summary>
        private static void FillReporters(ProteinGroup group, CombinedData cdata,
            DorleRaParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int reporterMult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (reporterMult < 0)
            {
                return;
            }
            if (exp == null)
            {
                FillReporterRatios(reporterMult, group, cdata, mqpar, row, peptideMap);
            }
            else
            {
                FillReporterRatios(reporterMult, group, cdata, mqpar, row, exp, peptideMap);
            }
        }

        /// <summary>
        /// The out arrays must have at least mult entries, one per reporter channel.
        /// </summary>
        private static void FillReporterRatios(int mult, ProteinGroup proteinGroup, CombinedData cdata,
            DorleRaParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intensity, intensityNotCorrected;
            int[] counts;
            proteinGroup.GetReporterIntensities(mult, cdata, out intensity, out intensityNotCorrected, out counts,
                 mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.reporterPif, peptideMap);
            for (int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row, "Reporter intensity " + i, intensity[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i, intensityNotCorrected[i], 5);
                row["Reporter intensity count " + i] = counts[i];
            }
        }

        private static void FillReporterRatios(int mult, ProteinGroup proteinGroup, CombinedData cdata,
            DorleRaParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<int> experiment = mqpar.GetFileIndices(exp);
            double[] intensity, intensityNotCorrected;
            int[] counts;
            proteinGroup.GetReporterIntensities(mult, experiment, cdata, out intensity, out intensityNotCorrected, out counts,
                 mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.reporterPif, peptideMap);
            for (int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row, "Reporter intensity " + i + " " + exp, intensity[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i + " " + exp, intensityNotCorrected[i], 5);
                row["Reporter intensity count " + i + " " + exp] = counts[i];
            }
        }

        /// <summary>
        /// Unknown enum values fall back to "Median", the same text as RatioEstimation.Median.
        /// </summary>
        public static string RatioEstimationToString(RatioEstimation ratioEstimation)
        {
            switch (ratioEstimation)
            {
                case RatioEstimation.Linear:
                    return "Linear";
                case RatioEstimation.Plateau:
                    return "Plateau";
                case RatioEstimation.LeaveOutIso:
                    return "Leave out requantified";
                case RatioEstimation.Normal:
                default:
                    return "Median";
            }
        }

        /// <summary>
        /// GetRatio(1, 0, …) computes label 1 over label 0, which is H/L in a doublet.
        /// </summary>
        private static void FillDoubletRatios(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar, DataRow2 row,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratioHL, ratioHLN, ratioHLS;
            int numberEvidences, numberEvidencesC;
            RatioEstimation ratioEstHL;
            group.GetRatio(1, 0, cdata, out ratioHL, out ratioHLN, out numberEvidences, out numberEvidencesC,
                out ratioHLS, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount,
                mqpar.advancedRatios, peptideMap, out ratioEstHL);
            TableUtils.SetDouble(row, "Ratio H/L", ratioHL, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioHLS, 5);
            row["Ratio H/L count"] = numberEvidences;
            row["Ratio H/L iso-count"] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = RatioEstimationToString(ratioEstHL);
            }
        }

        private static void FillDoubletRatios(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar, DataRow2 row,
            string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratioHL, ratioHLN, ratioHLS;
            int numberEvidences, numberEvidencesC;
            HashSet<int> e = mqpar.GetFileIndices(exp);
            RatioEstimation ratioEstHL;
            group.GetRatio(1, 0, e, cdata, out ratioHL, out ratioHLN,
                out numberEvidences, out numberEvidencesC, out ratioHLS, mqpar.quantMode,
                mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount,
                mqpar.advancedRatios, peptideMap, out ratioEstHL);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratioHL, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioHLS, 5);
            row["Ratio H/L count " + exp] = numberEvidences;
            row["Ratio H/L iso-count " + exp] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = RatioEstimationToString(ratioEstHL);
            }
        }

        /// <summary>
        /// Label pairs are (1,0) for M/L, (2,0) for H/L and (2,1) for H/M. The same out variables
        /// are reused for each pair, so each value must be written before the next GetRatio call.
        /// </summary>
        private static void FillTripletRatios(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar, DataRow2 row,
            string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratioML, ratioHLN, ratioHL, ratioHM, ratioMLS, ratioHLS, ratioHMS;
            int numberEvidences, numberEvidencesC;
            HashSet<int> e = mqpar.GetFileIndices(exp);
            RatioEstimation ratioEstML, ratioEstHL, ratioEstHM;
            group.GetRatio(1, 0, e, cdata, out ratioML, out ratioHLN, out numberEvidences,
                out numberEvidencesC, out ratioMLS, mqpar.quantMode, mqpar.useCounterparts,
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios,
                peptideMap, out ratioEstML);
            TableUtils.SetDouble(row, "Ratio M/L " + exp, ratioML, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, ratioMLS, 5);
            row["Ratio M/L count " + exp] = numberEvidences;
            row["Ratio M/L iso-count " + exp] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type " + exp] = RatioEstimationToString(ratioEstML);
            }
            group.GetRatio(2, 0, e, cdata, out ratioHL, out ratioHLN, out numberEvidences,
                out numberEvidencesC, out ratioHLS, mqpar.quantMode, mqpar.useCounterparts,
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios,
                peptideMap, out ratioEstHL);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratioHL, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioHLS, 5);
            row["Ratio H/L count " + exp] = numberEvidences;
            row["Ratio H/L iso-count " + exp] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = RatioEstimationToString(ratioEstHL);
            }
            group.GetRatio(2, 1, e, cdata, out ratioHM, out ratioHLN, out numberEvidences,
                out numberEvidencesC, out ratioHMS, mqpar.quantMode, mqpar.useCounterparts,
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios,
                peptideMap, out ratioEstHM);
            TableUtils.SetDouble(row, "Ratio H/M " + exp, ratioHM, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, ratioHMS, 5);
            row["Ratio H/M count " + exp] = numberEvidences;
            row["Ratio H/M iso-count " + exp] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type " + exp] = RatioEstimationToString(ratioEstHM);
            }
        }

        /// <summary>
        /// Global counterpart of the per-experiment triplet fill. It uses all raw files and writes
        /// unsuffixed columns.
        /// </summary>
        private static void FillTripletRatios(ProteinGroup group, CombinedData cdata, DorleRaParams mqpar,
            DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratioML, ratioHLN, ratioHL, ratioHM, ratioMLS, ratioHLS, ratioHMS;
            int numberEvidences, numberEvidencesC;
            RatioEstimation ratioEstML, ratioEstHL, ratioEstHM;
            group.GetRatio(1, 0, cdata, out ratioML, out ratioHLN, out numberEvidences, out numberEvidencesC,
                out ratioMLS, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount,
                mqpar.advancedRatios, peptideMap, out ratioEstML);
            TableUtils.SetDouble(row, "Ratio M/L", ratioML, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized", ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%]", ratioMLS, 5);
            row["Ratio M/L count"] = numberEvidences;
            row["Ratio M/L iso-count"] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type"] = RatioEstimationToString(ratioEstML);
            }
            group.GetRatio(2, 0, cdata, out ratioHL, out ratioHLN, out numberEvidences, out numberEvidencesC,
                out ratioHLS, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount,
                mqpar.advancedRatios, peptideMap, out ratioEstHL);
            TableUtils.SetDouble(row, "Ratio H/L", ratioHL, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioHLS, 5);
            row["Ratio H/L count"] = numberEvidences;
            row["Ratio H/L iso-count"] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = RatioEstimationToString(ratioEstHL);
            }
            group.GetRatio(2, 1, cdata, out ratioHM, out ratioHLN, out numberEvidences,
                out numberEvidencesC, out ratioHMS, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, peptideMap, out ratioEstHM);
            TableUtils.SetDouble(row, "Ratio H/M", ratioHM, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized", ratioHLN, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%]", ratioHMS, 5);
            row["Ratio H/M count"] = numberEvidences;
            row["Ratio H/M iso-count"] = numberEvidencesC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type"] = RatioEstimationToString(ratioEstHM);
            }
        }
    }
}
