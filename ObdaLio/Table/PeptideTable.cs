/*
 * Builds the peptides table. CreateColumns declares the column layout from the combined search
 * data and the parameter object. Fill then writes one row per identified peptide into an
 * IDataTable. Fill addresses every cell by a column-name string, so each name it builds has to
 * match exactly what CreateColumns added for the same combinedData and mqpar. The ratio, reporter
 * and intensity families each go through a dispatcher that asks TableUtils for a multiplicity and
 * picks a singlet, doublet or triplet helper. Each dispatcher runs once with a null experiment for
 * the unsuffixed columns and once per experiment for the suffixed ones. A PeptideTable instance is
 * a virtual view that pulls each row from CombinedData on demand.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Util;
using BaseLib.Data;
using BaseLib.Num;
using ObdaLio.Common;


namespace ObdaLio.Table
{
    /// <summary>
    /// Virtual table over the peptides of a CombinedData. The row count is handed to the base
    /// constructor once, and each row's cells are fetched when GetRowData is asked for them rather
    /// than held here.
    /// </summary>
    public class PeptideTable : VirtualDataTable
    {
        /// <summary>
        /// Half-width of the two cleavage windows. Fill requests 2 * 8 = 16 residues per window: 8
        /// before the cleavage site and 8 after it, padded with underscores past the ends of the
        /// protein.
        /// </summary>
        private const int cleaveWindowHalf = 8;

        /// <summary>
        /// Source of both the row count and the per-row values of the virtual table. It is set once
        /// in the constructor and not reassigned.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// Passes the table name "Peptides", an empty description and combinedData.PeptideCount to
        /// the base. Valid row indices are therefore 0 to PeptideCount - 1 as counted at
        /// construction.
        /// </summary>
        public PeptideTable(CombinedData combinedData)
            : base("Peptides", "", combinedData.PeptideCount)
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Hands the row index straight to CombinedData. The order and types of the returned cells
        /// are decided there, not by the column layout built in CreateColumns.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetPeptideTableRow(row);
        }

        /// <summary>
        /// Adds the columns in the order they appear in the table. Fixed columns come first, then
        /// optional groups, each guarded by the same condition Fill later checks before writing.
        /// Those groups are gene and protein names, identification type, fractions, experiment
        /// counts, ratios, reporters and intensities. Ratio, reporter and intensity groups are
        /// added unsuffixed first and then once per experiment name.
        /// </summary>
        public static void CreateColumns(BaseLib.Forms.Table.ITable table, CombinedData combinedData,
                                         DorleRaParams mqpar)
        {
            // The modification names decide the per-modification "site IDs" columns added near the
            // end. Fill reads the same list and matches entries by position.
            var mods = combinedData.GetInternalModifications();
            // The two name flags are read once here. Fill reads the same properties, so both
            // methods agree on whether the name columns exist as long as the data is unchanged
            // between the calls.
            var hasProteinNames = combinedData.HasProteinNames;
            var hasGeneNames = combinedData.HasGeneNames;
            table.Description = "The peptides table contains information on the identified peptides in the " +
                                "processed raw-files.";

            table.AddColumn("Sequence", 200, ColumnType.String, "The amino acid sequence of the identified peptide.",
                            Visibility.Visible);
            // The window descriptions are built from cleaveWindowHalf, so changing the constant
            // changes the header text as well as the window length Fill produces.
            table.AddColumn("N-term cleavage window", 45, ColumnType.String,
                            "Sequence window from -" + cleaveWindowHalf + " to " + cleaveWindowHalf + 
                            " around the N-terminal cleavage site of this peptide.", Visibility.Visible);
            table.AddColumn("C-term cleavage window", 45, ColumnType.String,
                            "Sequence window from -" + cleaveWindowHalf + " to " + cleaveWindowHalf +
                            " around the C-terminal cleavage site of this peptide.", Visibility.Visible);
            table.AddColumn("Amino acid before", 45, ColumnType.String,
                            "The amino acid in the protein sequence before the peptide.", Visibility.Visible);
            table.AddColumn("First amino acid", 45, ColumnType.String,
                            "The amino acid in the first position of the peptide sequence.", Visibility.Visible);
            table.AddColumn("Second amino acid", 45, ColumnType.String,
                            "The amino acid in the first position of the peptide sequence.", Visibility.Visible);
            table.AddColumn("Second last amino acid", 45, ColumnType.String,
                            "The amino acid in the last position of the peptide sequence.", Visibility.Visible);
            table.AddColumn("Last amino acid", 45, ColumnType.String,
                            "The amino acid in the last position of the peptide sequence.", Visibility.Visible);
            table.AddColumn("Amino acid after", 45, ColumnType.String,
                            "The amino acid in the protein sequence after the peptide.", Visibility.Visible);
            // One integer column per letter in AminoAcids.SingleLetterAas, named "<letter> Count".
            // Fill iterates the same collection with MolUtil.CountAas, so the names line up letter
            // for letter.
            foreach (char c in AminoAcids.SingleLetterAas) {
                table.AddColumn(c + " Count", 45, ColumnType.Integer,
                                "The number of instances of the '" + c +
                                "' amino acid contained within the sequence.", Visibility.Visible);
            }
            table.AddColumn("Length", 45, ColumnType.Integer,
                            "The length of the sequence stored in the column \"Sequence\".", Visibility.Visible);
            // With more than one enzyme set, each set gets its own column whose header joins the
            // set's names with ';'. For example, a set holding "A" and "B" gives "Missed cleavages
            // (A;B)". With one set, or none, a single unsuffixed column is added. When there are
            // no sets at all, Fill never writes that column.
            if (combinedData.AllEnzymes.Length > 1) {
                foreach (EquatableArray<string> enzymes in combinedData.AllEnzymes) {
                    // The joined string must be built the same way in Fill, because it becomes
                    // part of the column name Fill writes to.
                    string enzyme = StringUtils.Concat(";", enzymes.Array);
                    table.AddColumn("Missed cleavages (" + enzyme + ")", 45, ColumnType.Integer,
                                    "Number of missed enzymatic cleavages.", Visibility.Visible);
                }
            }
            else {
                table.AddColumn("Missed cleavages", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.",
                                Visibility.Visible);
            }
            table.AddColumn("Mass", 70, ColumnType.Double, "Monoisotopic mass of the peptide.", Visibility.Visible);
            table.AddColumn("Proteins", 100, ColumnType.String,
                            "Identifiers of proteins this peptide is associated with.", Visibility.Visible);
            table.AddColumn("Leading razor protein", 100, ColumnType.String,
                            "Identifiers of the best scoring protein this peptide is associated with.", 
                            Visibility.Visible);
            table.AddColumn("Start position", 100, ColumnType.Integer,
                            "Position of the first amino acid of this peptide in the protein sequence. (one-based)", 
                            Visibility.Visible);
            table.AddColumn("End position", 100, ColumnType.Integer,
                            "Position of the last amino acid of this peptide in the protein sequence. (one-based)", 
                            Visibility.Visible);
            // Present only when the data carries gene names. Fill writes "Gene names" under the
            // same HasGeneNames check, so the column and its values appear together.
            if (hasGeneNames) {
                table.AddColumn("Gene names", 80, ColumnType.String,
                                "Names of genes this peptide is associated with.",
                                Visibility.Visible);
            }
            // Same pattern as gene names, keyed on HasProteinNames.
            if (hasProteinNames) {
                table.AddColumn("Protein names", 80, ColumnType.String,
                                "Names of proteins this peptide is associated with.", Visibility.Visible);
            }
            table.AddColumn("Unique (Groups)", 45, ColumnType.Boolean,
                            "When marked with '+', this particular peptide is unique to a single protein group in " +
                            "the proteinGroups file.", Visibility.Visible);
            table.AddColumn("Unique (Proteins)", 45, ColumnType.Boolean,
                            "When marked with '+', this particular peptide is unique to a single protein sequence " +
                            "in the fasta file(s).", Visibility.Visible);
            table.AddColumn("Charges", 70, ColumnType.String, "All charge states that have been observed.", 
                            Visibility.Visible);
            table.AddColumn("PEP", 70, ColumnType.Double,
                            "Posterior Error Probability of the identification. This value essentially operates " +
                            "as a p-value, where smaller is better.", Visibility.Visible);
            table.AddColumn("Score", 70, ColumnType.Double,
                            "Highest Andromeda score for the associated MS/MS spectra.", Visibility.Visible);
            // One "Identification type <experiment>" column per experiment, but only when
            // matchBetweenRuns is on and experiments are defined. Fill uses the identical
            // condition before writing these cells.
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments) {
                foreach (string s in mqpar.AllExperimentValues) {
                    table.AddColumn("Identification type " + s, 55, ColumnType.String,
                                    "Indicates whether this experiment was identified by MS/MS or only by " +
                                    "matching between runs.", Visibility.Visible);
                }
            }
            // Fraction statistics plus one integer column per value in AllFractionValues. Fill
            // writes a "Fraction <n>" cell only for fractions that occur in a peptide's evidence,
            // so the other fraction cells of that row stay unset.
            if (mqpar.HasFractions) {
                table.AddColumn("Fraction Average", 60, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("Fraction Std. Dev.", 60, ColumnType.Double, "", Visibility.Visible);
                foreach (short fraction in mqpar.AllFractionValues) {
                    table.AddColumn("Fraction " + fraction, 35, ColumnType.Integer, "", Visibility.Visible);
                }
            }
            if (mqpar.HasExperiments) {
                // The outer loop runs once with the key "Experiment", giving columns named
                // "Experiment <name>". Fill builds the same key-plus-name strings.
                foreach (string key in new[] {"Experiment"}) {
                    foreach (string e in mqpar.AllExperimentValues) {
                        table.AddColumn(key + " " + e, 35, ColumnType.Integer,
                                        "Number of evidence entries for this 'Experiment'.", Visibility.Visible);
                    }
                }
            }
            // Unsuffixed ratio columns first, then one suffixed set per experiment.
            // AddRatioColumns adds nothing when the multiplicity is neither 2 nor 3, so label-free
            // setups get no ratio columns.
            AddRatioColumns(mqpar, table, null);
            if (mqpar.HasExperiments) {
                foreach (string e in mqpar.AllExperimentValues) {
                    AddRatioColumns(mqpar, table, e);
                }
            }
            // Reporter columns follow the same unsuffixed-then-per-experiment order. A negative
            // reporter multiplicity suppresses them entirely.
            AddReporterColumns(mqpar, table, null);
            if (mqpar.HasExperiments) {
                foreach (string e in mqpar.AllExperimentValues) {
                    AddReporterColumns(mqpar, table, e);
                }
            }
            // Intensity columns last among the quantitative groups. The multiplicity chooses
            // whether 1, 3 or 4 columns are added per call.
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments) {
                foreach (string e in mqpar.AllExperimentValues) {
                    AddIntensityColumns(mqpar, table, e);
                }
            }
            table.AddColumn("Reverse", 50, ColumnType.Boolean,
                            "When marked with '+', this particular peptide was found to be part of a protein " +
                            "derived from the reversed part of the decoy database. These should be removed for " +
                            "further data analysis.", Visibility.Visible);
            table.AddColumn("Potential contaminant", 50, ColumnType.Boolean,
                            "When marked with '+', this particular peptide was found to be part of a commonly " +
                            "occurring contaminant. These should be removed for further data analysis.",
                            Visibility.Visible);
            // Fill stores the peptide's index in CombinedData here, so ids run consecutively from
            // 0 and equal the row position.
            table.AddColumn("id", 45, ColumnType.Integer,
                            "A unique (consecutive) identifier for each row in the peptides table, which is " +
                            "used to cross-link the information in this table with the information stored in " +
                            "the other tables.", Visibility.Visible);
            table.AddColumn("Protein group IDs", 45, ColumnType.String,
                            "The identifiers of the protein groups this peptide was linked to, referenced " +
                            "against the proteinGroups table.", Visibility.Visible);
            table.AddColumn("Mod. peptide IDs", 45, ColumnType.String,
                            "Identifier(s) for peptide sequence(s), associated with the peptide, referenced " +
                            "against the corresponding modified peptides table.", Visibility.Visible);
            table.AddColumn("Evidence IDs", 45, ColumnType.String,
                            "Identifier(s) for analyzed peptide evidence associated with the protein group " +
                            "referenced against the evidences table.", Visibility.Visible);
            table.AddColumn("MS/MS IDs", 45, ColumnType.String,
                            "The identifiers of the MS/MS scans identifying this peptide, referenced against " +
                            "the msms table.", Visibility.Visible);
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer,
                            "The identifier of the best (in terms of quality) MS/MS scan identifying this " +
                            "peptide, referenced against the msms table.", Visibility.Visible);
            // One site-ID column per internal modification, in the order GetInternalModifications
            // returns them. Fill fills column j with GetSiteIds(j, ...), so the two lists must
            // come from the same data.
            foreach (string s in mods) {
                table.AddColumn(s + " site IDs", 45, ColumnType.String,
                                "Identifier(s) for site(s) associated with the protein group, which show(s) " +
                                "evidence of the modification, referenced against the appropriate modification " +
                                "site file.", Visibility.Visible);
            }
            // Declared as Double and filled by FillMsmsCount through TableUtils.SetDouble.
            table.AddColumn("MS/MS Count", 70, ColumnType.Double, "", Visibility.Visible);
        }

        /// <summary>
        /// Writes the MS/MS count for the whole peptide. GetMsmsCount receives null as its second
        /// argument and the restrictProteinQuantification setting. There is no per-experiment
        /// variant of this column.
        /// </summary>
        private static void FillMsmsCount(IdentifiedPeptide pep, BasicCombinedData cdata,
                                          DorleRaParams mqpar, DataRow2 row)
        {
            TableUtils.SetDouble(row, "MS/MS Count",
                                 pep.GetMsmsCount(cdata, null, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Dispatcher for reporter columns. GetReporterMultiplicity gives the channel count for the
        /// experiment, and a negative value means no reporter columns at all. A null exp selects
        /// the unsuffixed names and any other exp the suffixed ones. A multiplicity of 0 passes the
        /// check but adds nothing, because the channel loops do not run.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, BaseLib.Forms.Table.ITable table, string exp)
        {
            // The same call with the same arguments is made in FillReporters, so both sides agree
            // on how many channels exist.
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0) {                
                return;
            }
            if (exp == null) {
                AddReporterColumns(mult, table, mqpar);
            }
            else {
                AddReporterColumns(mult, table, exp);
            }
        }

        /// <summary>
        /// Adds three columns per channel, numbered from 0. For example, mult = 2 yields "Reporter
        /// intensity 0", "Reporter intensity not corrected 0", "Reporter intensity count 0", then
        /// the same three for channel 1. FillReporterRatios writes them by the same index.
        /// </summary>
        private static void AddReporterColumns(int mult, BaseLib.Forms.Table.ITable table, BasicParams mqpar)
        {
            bool hasExps = mqpar.HasExperiments;
            for (int i = 0; i < mult; i++) {
                // Both branches of the conditional yield ColumnType.Double, so hasExps does not
                // change the column type.
                table.AddColumn("Reporter intensity " + i, 70, hasExps ? ColumnType.Double : ColumnType.Double,
                                "", Visibility.Visible);
                table.AddColumn("Reporter intensity not corrected " + i, 70, ColumnType.Double, "",
                                Visibility.Visible);
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Integer, "", Visibility.Visible);
            }
        }

        /// <summary>
        /// Per-experiment variant. The experiment name follows the channel number, e.g. channel 0
        /// of experiment "A" becomes "Reporter intensity 0 A". The FillReporterRatios overload that
        /// takes exp builds names in the same order.
        /// </summary>
        private static void AddReporterColumns(int mult, BaseLib.Forms.Table.ITable table, string exp)
        {
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("Reporter intensity not corrected " + i + " " + exp, 70, ColumnType.Double, "",
                                Visibility.Visible);
                table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer, "", Visibility.Visible);
            }
        }

        /// <summary>
        /// Maps the label multiplicity to an intensity column set: 1 gives one total column, 2 adds
        /// L and H, 3 adds L, M and H. Any other value adds no intensity columns. FillIntensities
        /// uses the same switch, so unknown multiplicities are skipped consistently on both sides.
        /// </summary>
        private static void AddIntensityColumns(DorleRaParams mqpar, BaseLib.Forms.Table.ITable table, string exp)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp)) {
                case 1:
                    if (exp == null) {
                        AddSingletIntensityColumns(table);
                    }
                    else {
                        AddSingletIntensityColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null) {
                        AddDoubletIntensityColumns(table);
                    }
                    else {
                        AddDoubletIntensityColumns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null) {
                        AddTripletIntensityColumns(table);
                    }
                    else {
                        AddTripletIntensityColumns(table, exp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Four columns, each suffixed with " " + exp: the total and the light, medium and heavy
        /// partners. FillTripletIntensities with exp fills them from label indices 0, 1 and 2.
        /// </summary>
        private static void AddTripletIntensityColumns(BaseLib.Forms.Table.ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                            "identified AA sequence. In case of a labeled experiment this is the total intensity " +
                            "of all the isotopic patterns in the label cluster.", Visibility.Visible);
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                            Visibility.Visible);
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium " +
                            "label partner.",
                            Visibility.Visible);
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                            Visibility.Visible);
        }

        /// <summary>
        /// Unsuffixed triplet set: total plus L, M and H.
        /// </summary>
        private static void AddTripletIntensityColumns(BaseLib.Forms.Table.ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                            "identified AA sequence. In case of a labeled experiment this is the total intensity " +
                            "of all the isotopic patterns in the label cluster.", Visibility.Visible);
            table.AddColumn("Intensity L", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                            Visibility.Visible);
            table.AddColumn("Intensity M", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium " +
                            "label partner.",
                            Visibility.Visible);
            table.AddColumn("Intensity H", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                            Visibility.Visible);
        }

        /// <summary>
        /// Doublet set for one experiment: total, L and H with no medium column. In the doublet
        /// fill, H comes from label index 1, not 2.
        /// </summary>
        private static void AddDoubletIntensityColumns(BaseLib.Forms.Table.ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                            "identified AA sequence. In case of a labeled experiment this is the total intensity " +
                            "of all the isotopic patterns in the label cluster.", Visibility.Visible);
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                            Visibility.Visible);
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                            Visibility.Visible);
        }

        /// <summary>
        /// Unsuffixed doublet set: total, L and H.
        /// </summary>
        private static void AddDoubletIntensityColumns(BaseLib.Forms.Table.ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                            "identified AA sequence. In case of a labeled experiment this is the total intensity " +
                            "of all the isotopic patterns in the label cluster.", Visibility.Visible);
            table.AddColumn("Intensity L", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.",
                            Visibility.Visible);
            table.AddColumn("Intensity H", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.",
                            Visibility.Visible);
        }

        /// <summary>
        /// Singlet setups get just the total intensity column for the experiment.
        /// FillSingletIntensities fills it from label index 0.
        /// </summary>
        private static void AddSingletIntensityColumns(BaseLib.Forms.Table.ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                            "identified AA sequence. In case of a labeled experiment this is the total intensity " +
                            "of all the isotopic patterns in the label cluster.", Visibility.Visible);
        }

        /// <summary>
        /// Unsuffixed singlet column. Its value comes from label index 0.
        /// </summary>
        private static void AddSingletIntensityColumns(BaseLib.Forms.Table.ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                            "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                            "identified AA sequence. In case of a labeled experiment this is the total intensity " +
                            "of all the isotopic patterns in the label cluster.", Visibility.Visible);
        }

        /// <summary>
        /// For each of the pairs M/L, H/L and H/M this adds five columns: raw, normalized,
        /// variability, count and iso-count. A sixth "type" column is added when advancedRatios is
        /// set. That gives 15 columns per experiment, or 18 with advanced ratios. The fill side
        /// computes these pairs from label index pairs (1,0), (2,0) and (2,1).
        /// </summary>
        private static void AddTripletRatioColumns(BaseLib.Forms.Table.ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double,
                            "The ratio between two medium and light label partners.", Visibility.Visible);
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double,
                            "The ratio between two medium and light label partners.", Visibility.Visible);
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            // The type column exists only under advancedRatios. Fill checks the same flag before
            // writing it, so the two stay in step.
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String, "", Visibility.Visible);
            }
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
                            "The ratio between two heavy and light label partners.", Visibility.Visible);
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                            "Normalized ratio between two medium and light label partners. The median of the " +
                            "total ratio population was shifted to 1.", Visibility.Visible);
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String, "", Visibility.Visible);
            }
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double,
                            "The ratio between two heavy and medium label partners.",
                            Visibility.Visible);
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double,
                            "Normalized ratio between two heavy and medium label partners. The median of the " +
                            "total ratio population was shifted to 1.", Visibility.Visible);
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String, "", Visibility.Visible);
            }
        }

        /// <summary>
        /// Doublet ratio set for one experiment: only H/L, five columns plus the optional type
        /// column. In doublet mode H/L is computed from label indices (1,0).
        /// </summary>
        private static void AddDoubletRatioColumns(BaseLib.Forms.Table.ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
                            "The ratio between two heavy and light label partners.", Visibility.Visible);
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                            "Normalized ratio between two medium and light label partners. The median of the " +
                            "total ratio population was shifted to 1.", Visibility.Visible);
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String, "", Visibility.Visible);
            }
        }

        /// <summary>
        /// Unsuffixed triplet ratio set, same pairs and column layout as the per-experiment version
        /// without the name suffix.
        /// </summary>
        private static void AddTripletRatioColumns(BaseLib.Forms.Table.ITable table, DorleRaParams mqpar)
        {
            bool hasExps = mqpar.HasExperiments;
            table.AddColumn("Ratio M/L", 70, ColumnType.Double,
                            "The ratio between two medium and light label partners.", Visibility.Visible);
            // Both branches of the conditional give ColumnType.Double, so hasExps does not affect
            // the type of the normalized columns.
            table.AddColumn("Ratio M/L normalized", 70, hasExps ? ColumnType.Double : ColumnType.Double,
                            "Normalized ratio between two heavy and light label partners. The median of the total " +
                            "ratio population was shifted to 1.", Visibility.Visible);
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio M/L type", 70, ColumnType.String, "", Visibility.Visible);
            }
            table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                            "The ratio between two heavy and light label partners.", Visibility.Visible);
            table.AddColumn("Ratio H/L normalized", 70, hasExps ? ColumnType.Double : ColumnType.Double,
                            "Normalized ratio between two medium and light label partners. The median of the total " +
                            "ratio population was shifted to 1.", Visibility.Visible);
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String, "", Visibility.Visible);
            }
            table.AddColumn("Ratio H/M", 70, ColumnType.Double,
                            "The ratio between two heavy and medium label partners.", Visibility.Visible);
            table.AddColumn("Ratio H/M normalized", 70, hasExps ? ColumnType.Double : ColumnType.Double,
                            "Normalized ratio between two heavy and medium label partners. The median of the " +
                            "total ratio population was shifted to 1.", Visibility.Visible);
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio H/M type", 70, ColumnType.String, "", Visibility.Visible);
            }
        }

        /// <summary>
        /// Unsuffixed doublet ratio set: H/L with five columns, plus "Ratio H/L type" under
        /// advancedRatios.
        /// </summary>
        private static void AddDoubletRatioColumns(BaseLib.Forms.Table.ITable table, DorleRaParams mqpar)
        {
            bool hasExps = mqpar.HasExperiments;
            table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                            "The ratio between two heavy and light label partners.", Visibility.Visible);
            table.AddColumn("Ratio H/L normalized", 70, hasExps ? ColumnType.Double : ColumnType.Double,
                            "Normalized ratio between two medium and light label partners. The median of the total " +
                            "ratio population was shifted to 1.", Visibility.Visible);
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                            "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                            "as the standard deviation of the naturally logarithmized ratios times 100.",
                            Visibility.Visible);
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.", Visibility.Visible);
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation that are quantified " +
                            "with the re-quantify method.", Visibility.Visible);
            if (mqpar.advancedRatios) {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String, "", Visibility.Visible);
            }
        }

        /// <summary>
        /// Clears the table and adds one row per peptide index, writing cells by column name. The
        /// table must already have the columns CreateColumns built from the same combinedData and
        /// mqpar. For each peptide the code reads proteinGroupIndices[0] and the razor group's
        /// ProteinIds[0], and it reads seq[1] and seq[seq.Length - 2]. It therefore expects at
        /// least one protein group, a razor group with at least one protein, and a sequence of two
        /// or more residues.
        /// </summary>
        public static void Fill(BaseLib.Forms.Table.IDataTable table, CombinedData combinedData,
                                ProteinSet proteinSet, DorleRaParams mqpar)
        {
            // Clear is called before any row is added, so rows from an earlier Fill are not kept
            // alongside the new ones.
            table.Clear();

            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            // The modification list is positional: entry j names the column that GetSiteIds(j,
            // ...) fills below.
            string[] internalMods = combinedData.GetInternalModifications();

            for (int i = 0; i < combinedData.PeptideCount; i++) {
                DataRow2 row = table.NewRow();
                IdentifiedPeptide pep = combinedData.GetPeptideAt(i);
                // May be null, in which case "Best MS/MS" is left unset for this row.
                MsmsHit bestHit = pep.GetBestPeptideHit();
                int[] proteinGroupIndices = pep.GetProteinGroupIds(combinedData);
                // The first protein group listed for the peptide supplies the protein sequence
                // used for the flanking residues, cleavage windows and positions. The other groups
                // are not consulted for these columns.
                ProteinGroup pg = combinedData.GetProteinGroupAt(proteinGroupIndices[0]);

                // The loop index doubles as the row id, giving consecutive ids from 0.
                row["id"] = i;
                // ID lists are joined with ';', e.g. groups 3 and 7 become "3;7". The same
                // separator is used for every multi-valued cell in this row.
                row["Protein group IDs"] = StringUtils.Concat(";", proteinGroupIndices);
                row["Mod. peptide IDs"] = StringUtils.Concat(";", pep.ModifiedPeptideIds);
                row["Evidence IDs"] = StringUtils.Concat(";", pep.EvidenceIDs);
                row["MS/MS IDs"] = StringUtils.Concat(";", pep.MsmsIDs);
                if (bestHit != null) {
                    row["Best MS/MS"] = bestHit.Id;
                }
                // Position j in internalMods matches site index j passed to GetSiteIds, producing
                // "<mod> site IDs" cells in the same order the columns were added.
                for (int j = 0; j < internalMods.Length; j++) {
                    row[internalMods[j] + " site IDs"] = StringUtils.Concat(";", pep.GetSiteIds(j, combinedData));
                }
                string seq = pep.Sequence;
                // A null sequence skips the six protein-context cells for this row: flanking
                // residues, both windows, and start and end positions. The rest of the row is
                // still filled.
                string str = pg.GetFirstForwardProteinSequence(proteinSet);
                if (str != null) {
                    // Ordinal position of the first occurrence of the peptide. If it occurs more
                    // than once in the protein, the first match decides every context cell.
                    int index = str.IndexOf(seq, StringComparison.InvariantCulture);
                    // A match at index 0 means the peptide begins the protein, which is shown as
                    // "-". For protein "MKPEPTIDER" and peptide "PEPTIDE", index is 2 and the
                    // residue before is "K".
                    row["Amino acid before"] = index > 0 ? str[index - 1] + "" : "-";
                    // A peptide that ends at the last residue gets "-". In the example, 2 + 7 = 9
                    // < 10, so str[9] gives "R".
                    row["Amino acid after"] = index + seq.Length < str.Length ? str[index + seq.Length] + "" : "-";
                    // Window start is 8 residues before the peptide's first residue. In the
                    // example, GetWindow(-6, 16, str) pads six underscores and returns
                    // "______MKPEPTIDER".
                    row["N-term cleavage window"] = GetWindow(index - cleaveWindowHalf, 2 * cleaveWindowHalf, str);
                    // Window start is 8 residues before the position just past the peptide, so the
                    // window holds the peptide's last 8 residues and the 8 that follow. In the
                    // example, start = 2 + 7 - 8 = 1 and the result is "KPEPTIDER" followed by
                    // seven underscores.
                    row["C-term cleavage window"] = GetWindow(index - cleaveWindowHalf + seq.Length,
                                                              2 * cleaveWindowHalf, str);
                    // The 0-based index converts to one-based positions. In the example, start is
                    // 3 and end is 2 + 7 = 9, the one-based position of the peptide's last
                    // residue.
                    row["Start position"] = index + 1;
                    row["End position"] = index + seq.Length;
                }
                row["Sequence"] = seq;
                // These four cells hold chars taken straight from the sequence. For a two-residue
                // peptide "AB", first and second-last are both 'A', and second and last are both
                // 'B'.
                row["First amino acid"] = seq[0];
                row["Second amino acid"] = seq[1];
                row["Second last amino acid"] = seq[seq.Length - 2];
                row["Last amino acid"] = seq[seq.Length - 1];
                // Letter counts use the same SingleLetterAas collection as CreateColumns, so every
                // count column receives a value, including 0 for absent letters.
                foreach (char c in AminoAcids.SingleLetterAas) {
                    row[c + " Count"] = MolUtil.CountAas(seq, c);
                }
                row["Length"] = seq.Length;
                // Column names are built exactly as in CreateColumns. A negative result from
                // GetMissedCleavages leaves the cell empty. When AllEnzymes is empty, neither
                // branch writes anything.
                if (combinedData.AllEnzymes.Length > 1) {
                    foreach (EquatableArray<string> enzymes in combinedData.AllEnzymes) {
                        int mc = pep.GetMissedCleavages(enzymes);
                        if (mc >= 0) {
                            string enzyme = StringUtils.Concat(";", enzymes.Array);
                            row["Missed cleavages (" + enzyme + ")"] = mc;
                        }
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0) {
                    int mc = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (mc >= 0) {
                        row["Missed cleavages"] = mc;
                    }
                }
                // The monoisotopic mass is rounded to 8 significant digits before it is stored.
                row["Mass"] = NumUtils.RoundSignificantDigits(pep.Mass, 8);
                row["Proteins"] = StringUtils.Concat(";", pep.GetProteinIds(combinedData));
                // The razor protein group is looked up by its id, and the first protein id of that
                // group becomes the leading razor protein.
                int rpg = pep.GetRazorProteinGroupId(combinedData);
                row["Leading razor protein"] = combinedData.GetProteinGroupAt(rpg).ProteinIds[0];
                if (hasProteinNames) {
                    // Protein names are joined with ';' and then passed through
                    // StringUtils.Replace with StringUtils.invalidR before being stored. Gene
                    // names below get the same treatment.
                    row["Protein names"] = StringUtils.Replace(StringUtils.Concat(";", pep.GetProteinNames(combinedData)),
                                                               StringUtils.invalidR);
                }
                if (hasGeneNames) {
                    row["Gene names"] = StringUtils.Replace(StringUtils.Concat(";", pep.GetGeneNames(combinedData)),
                                                            StringUtils.invalidR);
                }
                row["Unique (Groups)"] = pep.UniqueGroup ? "yes" : "no";
                row["Unique (Proteins)"] = pep.UniqueProtein ? "yes" : "no";
                // The posterior error probability is rounded to 5 significant digits.
                row["PEP"] = NumUtils.RoundSignificantDigits(pep.GetPep(), 5);
                // Same condition as the column creation, so each experiment's identification-type
                // cell is written only when its column exists.
                if (mqpar.matchBetweenRuns && mqpar.HasExperiments) {
                    foreach (string exp in mqpar.AllExperimentValues) {
                        row["Identification type " + exp] = GetIdentificationType(pep, exp, mqpar);
                    }
                }
                row["Charges"] = StringUtils.Concat(";", pep.Charges);
                if (combinedData.AllEnzymes.Length > 1) {
                    foreach (EquatableArray<string> enzymes in combinedData.AllEnzymes) {
                        int mc = pep.GetMissedCleavages(enzymes);
                        if (mc >= 0) {
                            string enzyme = StringUtils.Concat(";", enzymes.Array);
                            row["Missed cleavages (" + enzyme + ")"] = mc;
                        }
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0) {
                    int mc = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (mc >= 0) {
                        row["Missed cleavages"] = mc;
                    }
                }
                TableUtils.SetDouble(row, "Score", pep.GetScore(), 5);
                // Evidence entries feed both the fraction statistics and the per-experiment counts
                // below. Each entry is looked up by its RawFileIndex.
                AbstractEvidence[] ea = pep.Evidence;
                // Computes the mean and population standard deviation of the fraction numbers over
                // the peptide's evidence, counting each evidence entry once. Example: fractions 1,
                // 1 and 3 give mean 5/3 ≈ 1.667 and mean square 11/3 ≈ 3.667. The variance is
                // 3.667 − 2.778 = 0.889, so the deviation is ≈ 0.943. The counts become Fraction 1
                // = 2 and Fraction 3 = 1.
                if (mqpar.HasFractions) {
                    var counts = new Dictionary<int, double>();
                    double sum = 0, sqsum = 0;
                    int count = 0;
                    foreach (AbstractEvidence ev in ea) {
                        // Fractions is indexed by raw file, so every evidence RawFileIndex must be
                        // a valid index into it.
                        short fraction = mqpar.Fractions[ev.RawFileIndex];
                        if (fraction == short.MaxValue) { //short.MaxValue stands for no value
                            // Such evidence is excluded from the counts, the sum and the sum of
                            // squares alike.
                            continue;
                        }
                        if (!counts.ContainsKey(fraction)) {
                            counts.Add(fraction, 0);
                        }
                        counts[fraction] += 1;
                        sum += fraction;
                        // Both factors are short and C# multiplies them as int. Since
                        // short.MaxValue entries are skipped, the largest square is 32768², about
                        // 1.07e9, which fits in int before it is added to the double.
                        sqsum += fraction * fraction;
                        count++;
                    }
                    // With no fraction-bearing evidence, both statistics become NaN instead of
                    // dividing by zero. No "Fraction <n>" cells are written in that case either.
                    if (count > 0) {
                        sum /= count;
                        sqsum /= count;
                        // Variance as the mean of squares minus the squared mean. Dividing by
                        // count rather than count − 1 makes this the population form.
                        sqsum -= sum * sum;
                        sqsum = Math.Sqrt(sqsum);
                    }
                    else {
                        sum = double.NaN;
                        sqsum = double.NaN;
                    }
                    TableUtils.SetDouble(row, "Fraction Average", sum, 3);
                    TableUtils.SetDouble(row, "Fraction Std. Dev.", sqsum, 3);
                    // Only fractions seen in this peptide's evidence get a cell. The counts are
                    // held as doubles and rounded back to int on output.
                    foreach (int key in ArrayUtils.GetKeys(counts)) {
                        row["Fraction " + key] = (int) Math.Round(counts[key]);
                    }
                }
                if (mqpar.HasExperiments) {
                    foreach (string key in new[] {"Experiment"}) {
                        // Per-experiment evidence tally. mul counts every evidence entry of an
                        // experiment, while uni counts entries only when the peptide is
                        // group-unique.
                        var mul = new Dictionary<string, double>();
                        var uni = new Dictionary<string, double>();
                        foreach (AbstractEvidence ev in ea) {
                            bool unique = pep.UniqueGroup;
                            string exp = mqpar.Experiments[ev.RawFileIndex];
                            // Raw files without an experiment name are left out of every
                            // experiment count.
                            if (exp == null) {
                                continue;
                            }
                            if (!mul.ContainsKey(exp)) {
                                mul.Add(exp, 0);
                            }
                            mul[exp] = mul[exp] + 1;
                            if (unique) {
                                if (!uni.ContainsKey(exp)) {
                                    uni.Add(exp, 0);
                                }
                                uni[exp] = uni[exp] + 1;
                            }
                        }
                        // Writes "Experiment <name>" only for experiments with at least one
                        // evidence entry for this peptide. The other experiment cells stay unset.
                        foreach (string exp in ArrayUtils.GetKeys(mul)) {
                            row[key + " " + exp] = (int) Math.Round(mul[exp]);
                        }
                    }
                }
                // Ratios are written unsuffixed first, then per experiment, mirroring the column
                // order. FillRatios writes nothing for singlet setups.
                FillRatios(pep, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments) {
                    foreach (string exp in mqpar.AllExperimentValues) {
                        FillRatios(pep, combinedData, row, mqpar, exp);
                    }
                }
                // Reporter values follow the same pattern. FillReporters returns early when the
                // reporter multiplicity is negative, matching the absent columns.
                FillReporters(pep, combinedData, mqpar, row, null);
                if (mqpar.HasExperiments) {
                    foreach (string exp in mqpar.AllExperimentValues) {
                        FillReporters(pep, combinedData, mqpar, row, exp);
                    }
                }
                FillIntensities(pep, combinedData, row, mqpar, null);
                // The MS/MS count has no per-experiment form, so it is written once between the
                // overall and the per-experiment intensity calls.
                FillMsmsCount(pep, combinedData, mqpar, row);
                if (mqpar.HasExperiments) {
                    foreach (string exp in mqpar.AllExperimentValues) {
                        FillIntensities(pep, combinedData, row, mqpar, exp);
                    }
                }
                // Reverse and contaminant cells receive "+" when the flag holds and are otherwise
                // left unset.
                if (pep.Reverse) {
                    row["Reverse"] = "+";
                }
                if (pep.Contaminant) {
                    row["Potential contaminant"] = "+";
                }
                // The row is added after every cell has been assigned.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Restricts the check to the raw files of the given experiment via GetFileIndices. It
        /// returns "By MS/MS" when IsIdentifiedByMsms reports a hit in those files, and "By
        /// matching" otherwise.
        /// </summary>
        private static string GetIdentificationType(IdentifiedPeptide peptide, string exp, BasicParams mqpar)
        {
            return peptide.IsIdentifiedByMsms(mqpar.GetFileIndices(exp)) ? "By MS/MS" : "By matching";
        }

        /// <summary>
        /// Returns a string of exactly len characters covering seq from start onward. Positions
        /// before 0 or past the end of seq become '_'. For example, start -3, len 6 over "ABCDE"
        /// gives "___ABC".
        /// </summary>
        private static string GetWindow(int start, int len, string seq)
        {
            // A window that ends before the protein's first residue is returned as len
            // underscores. No residues are copied in that case.
            if (start + len <= 0) {
                return StringUtils.Repeat('_', len);
            }
            // Number of underscores to put before and after the copied part of seq.
            int preAdd = 0, postAdd = 0;
            // Clips a window that begins before the sequence. For start -6 and len 16, preAdd
            // becomes 6, len becomes 10 and copying starts at 0.
            if (start < 0) {
                preAdd = -start;
                len -= preAdd;
                start = 0;
            }
            // Clips a window that runs past the end. For start 1, len 16 and a 10-residue
            // sequence, postAdd becomes 7 and len becomes 9.
            if (start + len > seq.Length) {
                postAdd = start + len - seq.Length;
                len = seq.Length - start;
            }
            // preAdd + len + postAdd equals the originally requested length, so all windows of a
            // table share one width.
            return StringUtils.Repeat('_', preAdd) + seq.Substring(start, len) + StringUtils.Repeat('_', postAdd);
        }

        /// <summary>
        /// Mirror of the reporter-column dispatcher. It uses the same multiplicity and
        /// null-versus-named experiment choice, so values go only to columns that
        /// AddReporterColumns created. The peptide arrives in the parameter named group.
        /// </summary>
        private static void FillReporters(IdentifiedPeptide group, BasicCombinedData cdata,
                                          DorleRaParams mqpar, DataRow2 row, string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0) {            
                return;
            }
            if (exp == null) {
                FillReporterRatios(mult, group, cdata, mqpar, row);
            }
            else {
                FillReporterRatios(mult, group, cdata, mqpar, row, exp);
            }
        }

        /// <summary>
        /// GetReporterIntensities fills three parallel arrays per channel: corrected intensities,
        /// uncorrected intensities and counts. They are written under the unsuffixed channel names.
        /// The loop reads mult entries from each array.
        /// </summary>
        private static void FillReporterRatios(int mult, IdentifiedPeptide peptide, BasicCombinedData cdata,
                                               DorleRaParams mqpar, DataRow2 row)
        {
            double[] rep, repUncorr;
            int[] repCounts;
            // The call uses restrictProteinQuantification and reporterPif from the parameters. No
            // file filter is passed, unlike the per-experiment overload below.
            peptide.GetReporterIntensities(mult, cdata, out rep, out repUncorr, out repCounts,
                                           mqpar.restrictProteinQuantification, mqpar.reporterPif);
            for (int i = 0; i < mult; i++) {
                TableUtils.SetDouble(row, "Reporter intensity " + i, rep[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i, repUncorr[i], 5);
                row["Reporter intensity count " + i] = repCounts[i];
            }
        }

        /// <summary>
        /// Same as the unsuffixed version, but the intensities come only from the experiment's raw
        /// files. The filter set from GetFileIndices is passed to the overload of
        /// GetReporterIntensities that takes it.
        /// </summary>
        private static void FillReporterRatios(int mult, IdentifiedPeptide peptide, BasicCombinedData cdata,
                                               DorleRaParams mqpar, DataRow2 row, string exp)
        {
            HashSet<int> filter = mqpar.GetFileIndices(exp);            
            double[] rep, repUncorr;
            int[] repCounts;
            peptide.GetReporterIntensities(mult, filter, cdata, out rep, out repUncorr, out repCounts,
                                           mqpar.restrictProteinQuantification, mqpar.reporterPif);
            for (int i = 0; i < mult; i++) {
                TableUtils.SetDouble(row, "Reporter intensity " + i + " " + exp, rep[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i + " " + exp, repUncorr[i], 5);
                row["Reporter intensity count " + i + " " + exp] = repCounts[i];
            }
        }

        /// <summary>
        /// Same switch as AddIntensityColumns, so each multiplicity writes exactly the columns
        /// created for it, and values other than 1 to 3 write nothing.
        /// </summary>
        private static void FillIntensities(IdentifiedPeptide peptide, BasicCombinedData cdata,
                                            DataRow2 row, DorleRaParams mqpar, string exp)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp)) {
                case 1:
                    if (exp == null) {
                        FillSingletIntensities(peptide, cdata, row, mqpar);
                    }
                    else {
                        FillSingletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 2:
                    if (exp == null) {
                        FillDoubletIntensities(peptide, cdata, row, mqpar);
                    }
                    else {
                        FillDoubletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null) {
                        FillTripletIntensities(peptide, cdata, row, mqpar);
                    }
                    else {
                        FillTripletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Ratios exist only for multiplicities 2 and 3. Singlet and other values fall through
        /// without writing, matching AddRatioColumns.
        /// </summary>
        private static void FillRatios(IdentifiedPeptide peptide, BasicCombinedData cdata,
                                       DataRow2 row, DorleRaParams mqpar, string exp)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp)) {
                case 2:
                    if (exp == null) {
                        FillDoubletRatios(peptide, cdata, row, mqpar);
                    }
                    else {
                        FillDoubletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null) {
                        FillTripletRatios(peptide, cdata, row, mqpar);
                    }
                    else {
                        FillTripletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Column-side counterpart of FillRatios, with the same case values and the same
        /// null-versus-named branching.
        /// </summary>
        private static void AddRatioColumns(DorleRaParams mqpar, BaseLib.Forms.Table.ITable table, string exp)
        {
            switch (TableUtils.GetMultiplicity(mqpar, exp)) {
                case 2:
                    if (exp == null) {
                        AddDoubletRatioColumns(table, mqpar);
                    }
                    else {
                        AddDoubletRatioColumns(table, exp, mqpar);
                    }
                    break;
                case 3:
                    if (exp == null) {
                        AddTripletRatioColumns(table, mqpar);
                    }
                    else {
                        AddTripletRatioColumns(table, exp, mqpar);
                    }
                    break;
            }
        }

        /// <summary>
        /// The total comes from the GetIntensity overload without a label index. L, M and H use
        /// label indices 0, 1 and 2. Every value is restricted to the experiment's raw files.
        /// </summary>
        private static void FillTripletIntensities(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                                   DataRow2 row, DorleRaParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp),
                                                      mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0,
                                                      mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity M " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1,
                                                      mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 2,
                                                      mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// In doublet mode the heavy partner is label index 1, so "Intensity H" reads index 1 here,
        /// whereas the triplet version reads index 2.
        /// </summary>
        private static void FillDoubletIntensities(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                                   DataRow2 row, DorleRaParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp),
                                                      mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0,
                                                      mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1,
                                                      mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// A singlet experiment writes label index 0 as its total intensity, using the overload
        /// that takes a label index.
        /// </summary>
        private static void FillSingletIntensities(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                                   DataRow2 row, DorleRaParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp,
                                 peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0,
                                                      mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Unsuffixed triplet intensities over all raw files. The labeled values are written first
        /// and the total last. Since cells are addressed by name, this order does not change the
        /// row.
        /// </summary>
        private static void FillTripletIntensities(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                                   DataRow2 row, DorleRaParams mqpar)
        {
            TableUtils.SetDouble(row, "Intensity L", peptide.GetIntensity(combinedData, 0,
                                                                          mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity M", peptide.GetIntensity(combinedData, 1,
                                                                          mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity H", peptide.GetIntensity(combinedData, 2,
                                                                          mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity",
                                 peptide.GetIntensity(combinedData, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Unsuffixed doublet: total from the overload without a label, then label indices 0 for L
        /// and 1 for H.
        /// </summary>
        private static void FillDoubletIntensities(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                                   DataRow2 row, DorleRaParams mqpar)
        {
            TableUtils.SetDouble(row, "Intensity", peptide.GetIntensity(combinedData,
                                                                        mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity L", peptide.GetIntensity(combinedData, 0,
                                                                          mqpar.restrictProteinQuantification), 5);
            TableUtils.SetDouble(row, "Intensity H", peptide.GetIntensity(combinedData, 1,
                                                                          mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Unsuffixed singlet intensity taken from label index 0 over all raw files.
        /// </summary>
        private static void FillSingletIntensities(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                                   DataRow2 row, DorleRaParams mqpar)
        {
            TableUtils.SetDouble(row, "Intensity", peptide.GetIntensity(combinedData, 0,
                                                                        mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Computes three ratios for one experiment by calling GetRatio with (numerator,
        /// denominator) label pairs (1,0) for M/L, (2,0) for H/L and (2,1) for H/M. The first out
        /// value is the raw ratio and the second the normalized one. The shared out variables are
        /// written to the row before the next call overwrites them.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                              DataRow2 row, DorleRaParams mqpar, string exp)
        {
            double ratio;
            int ratioCount, isoCount;
            double ratioStdDev, ml, hl, hm;
            RatioEstimation re;
            // Restricted to the experiment's raw files. The advancedRatios flag is passed through
            // so that re is filled for the optional type column.
            peptide.GetRatio(combinedData, out ml, out ratio, out ratioCount, out isoCount, out ratioStdDev,
                             mqpar.GetFileIndices(exp), 1, 0, mqpar.restrictProteinQuantification,
                             mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio M/L " + exp, ml, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, ratioStdDev, 5);
            row["Ratio M/L count " + exp] = ratioCount;
            row["Ratio M/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(re);
            }
            // Heavy over light uses label indices (2,0) in the triplet layout.
            peptide.GetRatio(combinedData, out hl, out ratio, out ratioCount, out isoCount, out ratioStdDev,
                             mqpar.GetFileIndices(exp), 2, 0, mqpar.restrictProteinQuantification,
                             mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, hl, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioStdDev, 5);
            row["Ratio H/L count " + exp] = ratioCount;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(re);
            }
            // Heavy over medium uses label indices (2,1).
            peptide.GetRatio(combinedData, out hm, out ratio, out ratioCount, out isoCount, out ratioStdDev,
                             mqpar.GetFileIndices(exp), 2, 1, mqpar.restrictProteinQuantification,
                             mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio H/M " + exp, hm, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, ratioStdDev, 5);
            row["Ratio H/M count " + exp] = ratioCount;
            row["Ratio H/M iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(re);
            }
        }

        /// <summary>
        /// Doublet ratio for one experiment. Heavy is label 1 in a doublet, so the pair (1,0)
        /// produces the H/L cells.
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                              DataRow2 row, DorleRaParams mqpar, string exp)
        {
            double hl, ratio;
            int ratioCount, isoCount;
            double ratioStdDev;
            RatioEstimation re;
            peptide.GetRatio(combinedData, out hl, out ratio, out ratioCount, out isoCount, out ratioStdDev,
                             mqpar.GetFileIndices(exp), 1, 0, mqpar.restrictProteinQuantification,
                             mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, hl, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioStdDev, 5);
            row["Ratio H/L count " + exp] = ratioCount;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(re);
            }
        }

        /// <summary>
        /// Unsuffixed triplet ratios. This uses the same label pairs as the per-experiment version
        /// but calls the GetRatio overload without a file filter, so all raw files contribute.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                              DataRow2 row, DorleRaParams mqpar)
        {
            double ratio;
            int ratioCount, isoCount;
            double ratioStdDev, ml, hl, hm;
            RatioEstimation re;
            peptide.GetRatio(combinedData, out ml, out ratio, out ratioCount, out isoCount, out ratioStdDev,
                             1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio M/L", ml, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized", ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%]", ratioStdDev, 5);
            row["Ratio M/L count"] = ratioCount;
            row["Ratio M/L iso-count"] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(re);
            }
            peptide.GetRatio(combinedData, out hl, out ratio, out ratioCount, out isoCount, out ratioStdDev, 2, 0,
                             mqpar.restrictProteinQuantification, mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio H/L", hl, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioStdDev, 5);
            row["Ratio H/L count"] = ratioCount;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(re);
            }
            peptide.GetRatio(combinedData, out hm, out ratio, out ratioCount, out isoCount, out ratioStdDev, 2, 1,
                             mqpar.restrictProteinQuantification, mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio H/M", hm, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%]", ratioStdDev, 5);
            row["Ratio H/M count"] = ratioCount;
            row["Ratio H/M iso-count"] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(re);
            }
        }

        /// <summary>
        /// Unsuffixed doublet ratio over all raw files, from label pair (1,0). The type cell is
        /// written only under advancedRatios, matching the column check in AddDoubletRatioColumns.
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, BasicCombinedData combinedData,
                                              DataRow2 row, DorleRaParams mqpar)
        {
            double hl, ratio;
            int ratioCount, isoCount;
            double ratioStdDev;
            RatioEstimation re;
            peptide.GetRatio(combinedData, out hl, out ratio, out ratioCount, out isoCount, out ratioStdDev,
                             1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, out re);
            TableUtils.SetDouble(row, "Ratio H/L", hl, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioStdDev, 5);
            row["Ratio H/L count"] = ratioCount;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios) {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(re);
            }
        }
    }
}
