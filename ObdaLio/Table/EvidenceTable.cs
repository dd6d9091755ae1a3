/*
 * Builds the evidence table, one row per evidence record held in a CombinedData. EvidenceTable is
 * a virtual table that fetches each row on demand from CombinedData.GetEvidenceTableRow. The
 * static CreateColumns declares the schema, and Fill walks every evidence index and writes cells
 * into those columns by header name. Both methods decide which columns exist from the same inputs:
 * amino acids, variable modifications, enzyme sets, MaxMultiplicity, the fraction and experiment
 * flags, and reporter multiplicity. Fill writes only to headers built by the same rules, so
 * renaming, adding or moving a column in one method needs the matching change in the other.
 */
using System;
using System.Linq;
using ObdaLio.Basic;
using BaseLib.Data;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Data;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Util;

namespace ObdaLio.Table
{
    /// <summary>
    /// A table whose cells are not stored here but requested per row. The base constructor gets the
    /// title "Evidence", an empty description, and the EvidenceCount read at construction time as
    /// its row count.
    /// </summary>
    public class EvidenceTable : VirtualDataTable
    {
        /// <summary>
        /// Source of every row served by GetRowData. It is set once in the constructor and never
        /// reassigned.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// combinedData is dereferenced in the base call to read EvidenceCount, so a null argument
        /// fails there, before the field is assigned.
        /// </summary>
        public EvidenceTable(CombinedData combinedData) :
            base("Evidence", "", combinedData.EvidenceCount)
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Passes the row index straight to CombinedData. The order and meaning of the returned
        /// cells are defined there, not by the column layout built in CreateColumns.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetEvidenceTableRow(row);
        }

        /// <summary>
        /// Adds columns in their final display order, so moving a call moves the column. Several
        /// groups depend on the data: per-amino-acid counts, per-modification columns, one or
        /// several missed-cleavage columns, label-state columns for MaxMultiplicity 1 to 3,
        /// optional name, fraction and experiment columns, reporter columns, and site-ID columns.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            // These modification names produce the trailing "site IDs" columns. The index-based
            // intModInds below produce the Probabilities and Score Diffs columns instead.
            string[] intMods = combinedData.GetInternalModifications();
            char[] aas = combinedData.AllAas;
            // Converts the variable-modification names to indices into Tables.ModificationList.
            // Each index later yields a count column headed by that list entry's Name.
            ushort[] mods = Tables.FromStringsToInds(combinedData.AllVarMods);
            // The indices returned here, a selection derived from mods, are the only modifications
            // that get Probabilities and Score Diffs columns.
            ushort[] intModInds = MolUtil.GetInternalModifications(mods);
            table.Description = "The evidence file combines all the information about the identified peptides " +
            "and normally is the only file required for processing the results. Additional information about the peptides, " +
            "modifications, proteins, etc. can be found in the other files by unique identifier linkage.";

            table.AddColumn("Sequence", 200, ColumnType.String, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 45, ColumnType.Integer, "The length of the sequence stored in the column 'Sequence'.");
            // Adds one integer column per amino acid in AllAas. For example, AllAas = {'C','M'}
            // adds "C Count" then "M Count", which Fill fills with MolUtil.CountAas on the peptide
            // sequence.
            foreach (char aa in aas)
                table.AddColumn(aa + " Count", 45, ColumnType.Integer, "The number of instances of " + aa +
                    " contained within the sequence. " +
                    "The value for this can reliably be determined in the case of labeling partners based on the distance between the partners. " +
                    "These counts are used to solidify the peptide identification process.");

            table.AddColumn("Modifications", 120, ColumnType.String, "Post-translational modifications contained within the identified peptide sequence.");
            table.AddColumn("Modified sequence", 200, ColumnType.String, "Sequence representation including " +
                "the post-translational modifications (abbreviation of the modification in brackets before the modified AA). The sequence is always surrounded by underscore characters ('_').");
            // Scratch variable reused by the three modification loops below. Each loop overwrites
            // it before use, so no value carries over between loops.
            string mod;
            // Adds one Probabilities column per index in intModInds, headed by that modification's
            // Name followed by " Probabilities".
            foreach (string intMod in intModInds.Select(t => Tables.ModificationList[t].Name))
            {
                mod = intMod;
                table.AddColumn(mod + " Probabilities", 200, ColumnType.String, "Sequence representation of the peptide" +
                                                                                    " including PTM positioning probabilities ([0..1], where 1 is best match) for '" + mod + "'.");
            }

            // A separate second pass, so that all Probabilities columns come before all Score
            // Diffs columns rather than alternating.
            foreach (string intMod in intModInds.Select(t => Tables.ModificationList[t].Name))
            {
                mod = intMod;
                table.AddColumn(mod + " Score Diffs", 200, ColumnType.String, "Sequence representation for each of the possible PTM positions in each possible configuration,"
                                                                                  +" the difference is calculated between the identification score with the PTM added "
                                                                                  +"to that position and the best scoring identification where no PTM is added to that position."
                                                                                  + " When this value is negative, it is unlikely that the particular modification is located at this position.");
            }
            // The count column's header is the bare modification name. Fill writes to
            // row[Tables.ModificationList[mod].Name], so these names must match exactly.
            foreach (string varMod in mods.Select(t => Tables.ModificationList[t].Name))
            {
                mod = varMod;
                table.AddColumn(mod, 45, ColumnType.Integer, "The number of occurrences of the modification '" + mod + "'.");
            }

            // With more than one enzyme set, each set gets its own column whose header joins the
            // set's enzymes with ';'. For example, sets {E1} and {E1,E2} give "Missed cleavages
            // (E1)" and "Missed cleavages (E1;E2)". With one set or none, a single plain column is
            // added.
            if (combinedData.AllEnzymes.Length > 1)
            {
                foreach (EquatableArray<string> enz in combinedData.AllEnzymes)
                {
                    // The same Concat(";", enz.Array) is rebuilt in Fill to address this column,
                    // so both sides must use the same separator.
                    string avEnz = StringUtils.Concat(";", enz.Array);
                    table.AddColumn("Missed cleavages (" + avEnz + ")", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
                }
            }
            else
                table.AddColumn("Missed cleavages", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");

            // The three protein-identifier columns are always present. Fill fills them from the
            // identified peptide's protein, leading-protein and leading-razor-protein lookups.
            table.AddColumn("Proteins", 100, ColumnType.String, "The identifiers of the proteins this particular peptide is associated with.");
            table.AddColumn("Leading Proteins", 100, ColumnType.String, "The identifiers of the proteins in the proteinGroups file, with this protein as best match, this particular peptide is associated with. "
            + "When multiple matches are found here, the best scoring protein can be found in the 'Leading Razor Protein' column.");
            table.AddColumn("Leading Razor Protein", 100, ColumnType.String, "The identifier of the best scoring protein, from the proteinGroups file this, this peptide is associated to.");
            // Gene and protein name columns exist only when the data carries them. Fill checks the
            // same two flags before writing.
            if (hasGeneNames)
                table.AddColumn("Gene Names", 80, ColumnType.String, "Names of genes this peptide is associated with.");
            if (hasProteinNames)
                table.AddColumn("Protein Names", 80, ColumnType.String, "Names of proteins this peptide is associated with.");
            // The header description lists the MS/MS types, while the cell value comes from
            // ev.Type in Fill.
            table.AddColumn("Type", 80, ColumnType.String, "The type of MS/MS spectrum this sequence is derived from. "
                + "MSMS – MS/MS for an unidentified peak."
                + "\nISO-MSMS – MS/MS from an identified isotope cluster."
                + "\nMULTI-MSMS – MS/MS from an identified labeling cluster.\n");
            // Labeling State only appears for labeled data with MaxMultiplicity above 1. Fill
            // applies the same test before writing it.
            if (combinedData.MaxMultiplicity > 1)
                table.AddColumn("Labeling State", 70, ColumnType.String, "Labeling state of the precursor isotope pattern used to identify the peptide.");
            table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW-file the mass spectral data was derived from.");
            // The Fraction and Experiment columns follow the parameter flags. Fill reads the
            // per-raw-file Fractions and Experiments arrays under the same flags.
            if (mqpar.HasFractions)
                table.AddColumn("Fraction", 60, ColumnType.Integer, "The fraction in which this peptide was detected.");
            if (mqpar.HasExperiments)
            {
                const string experimentColumnHeader = "Experiment";
                // Iterates a one-element array, so exactly one column, "Experiment", is added
                // here.
                foreach (string s in new[] { experimentColumnHeader })
                {
                    table.AddColumn(s, 35, ColumnType.String, "");
                }
            }
            // The mass columns below are filled from the best MS/MS hit, the peptide mass and
            // charge, or the multiplet's uncalibrated and calibrated masses, depending on the
            // evidence subtype.
            table.AddColumn("MS/MS m/z", 70, ColumnType.Double, "The m/z used for fragmentation (not necessarily the mono-isotopic m/z).");
            table.AddColumn("Charge", 70, ColumnType.Integer, "The charge-state of the precursor ion.");
            table.AddColumn("m/z", 70, ColumnType.Double, "The recalibrated mass-over-charge value of the precursor ion.");
            table.AddColumn("Mass", 70, ColumnType.Double, "The predicted monoisotopic mass of the identified peptide sequence.");
            table.AddColumn("Resolution", 70, ColumnType.Double, "The resolution of precursor ion measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Uncalibrated - Calibrated m/z [ppm]", 70, ColumnType.Double, "The difference between the uncalibrated and recalibrated mass-over-charge value" +
                " of the precursor ion measured in parts-per-million. " +
                                                                                          "This gives an indication of the mass drift in the original data, which was automatically corrected by DorleRa.");
            table.AddColumn("Uncalibrated - Calibrated m/z [Da]", 70, ColumnType.Double, "The difference between the uncalibrated and recalibrated mass-over-charge value" +
                " of the precursor ion measured in parts-per-million. " +
                                                                                         "This gives an indication of the mass drift in the original data, which was automatically corrected by DorleRa.");
            table.AddColumn("Mass Error [ppm]", 70, ColumnType.Double, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to " +
                                                                       "the predicted monoisotopic mass of the identified peptide sequence in parts per million.");
            table.AddColumn("Mass Error [Da]", 70, ColumnType.Double, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to " +
                                                                      "the predicted monoisotopic mass of the identified peptide sequence in milli-Dalton.");
            table.AddColumn("Uncalibrated Mass Error [ppm]", 70, ColumnType.Double, "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to " +
                                                                                    "the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            table.AddColumn("Uncalibrated Mass Error [Da]", 70, ColumnType.Double, "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to " +
                                                                                   "the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");

            // One "Max intensity m/z" column per label state, numbered from 0. MaxMultiplicity 1,
            // 2 or 3 gives 1, 2 or 3 columns, and any other value gives none. Fill's switch on the
            // same value then writes none either.
            switch (combinedData.MaxMultiplicity)
            {
                case 1:
                    {
                        table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                                                                                      "identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        break;
                    }
                case 2:
                    {
                        table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                                                                                      "identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                                                                                      "identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        break;
                    }
                case 3:
                    {
                        table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                                                                                      "identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                                                                                      "identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        table.AddColumn("Max intensity m/z 2", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the " +
                                                                                      "identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        break;
                    }
            }

            // The retention-time columns are always present. Fill derives the calibrated start and
            // finish by shifting the raw bounds by the calibration difference.
            table.AddColumn("Retention time", 70, ColumnType.Double, "The uncalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Retention length", 70, ColumnType.Double, "The total retention time of the peak (last timepoint – first timepoint).");
            table.AddColumn("Calibrated retention time", 70, ColumnType.Double, "The recalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated retention time start", 70, ColumnType.Double, "The recalibrated retention start in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated retention time finish", 70, ColumnType.Double, "The recalibrated retention finish in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Retention time calibration", 70, ColumnType.Double, "The difference in minutes between the uncalibrated and recalibrated retention time. " +
                                                                                 "This gives an indication of the retention time drift in the original data, which was automatically corrected by DorleRa.\n\nNote: This column can contain missing values (NaN).");
            table.AddColumn("Match time difference", 70, ColumnType.Double, "When the option ‘match between runs’ is used in DorleRa, this value indicates " +
                                                                            "the time difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            table.AddColumn("Match m/z difference", 70, ColumnType.Double, "When the option ‘match between runs’ is used in DorleRa, this value indicates " +
                                                                           "the m/z difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            // The match columns are always declared, but Fill sets them only for evidence matched
            // between runs (MultipletMatchEvidence).
            table.AddColumn("Match q-value", 70, ColumnType.Double, "This is the q-value for features that have been identified by 'matching between runs'.");
            table.AddColumn("Match score", 70, ColumnType.Double, "The andromeda score of the MS/MS identification that is the source of this identification by " +
                                                                  "'matching between runs'.");
            table.AddColumn("Number of data points", 70, ColumnType.Integer, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Integer, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Integer, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("PIF", 70, ColumnType.Double, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Double, "The percentage the ion intensity makes up of the total intensity of the whole spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Double, "The percentage the parent ion intensity in comparison to the highest peak in the MS spectrum.");
            // PEP and the score columns below are filled for every row from the evidence's own
            // getters.
            table.AddColumn("PEP", 70, ColumnType.Double, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is better.");
            table.AddColumn("MS/MS Count", 50, ColumnType.Integer, "The number of sequencing events for this sequence, which matches the number of identifiers stored in" +
                                                                   " the column ‘MS/MS IDs’. This number is independent of the times the AA sequence has been identified through (other) modifications (e.g. heavy label, oxidation, etc.), about which information" +
                                                                   " can be found in the columns 'Labeling State' and 'Modification'.");
            table.AddColumn("MS/MS Scan Number", 50, ColumnType.Integer, "The RAW-file derived scan number of the MS/MS with the highest peptide identification " +
                                                                         "score (the highest score is stored in the column 'Score').");
            table.AddColumn("Score", 70, ColumnType.Double, "Andromeda score for the best associated MS/MS spectrum.");
            table.AddColumn("Delta score", 70, ColumnType.Double, "Score difference to the second best identified peptide.");
            table.AddColumn("Combinatorics", 70, ColumnType.Integer, "Number of possible distributions of the modifications over the peptide sequence.");
            // Ratio columns depend on the label count. None are added for MaxMultiplicity 1. For
            // 2, only H/L is added. For 3, M/L, H/L and H/M are added. Each pair gets a raw ratio,
            // a normalized ratio and an integer shift column.
            switch (combinedData.MaxMultiplicity)
            {
                case 2:
                    {
                        table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
                        table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. " +
                                                                                        "The median of the total ratio population was shifted to 1.");
                        table.AddColumn("Ratio H/L shift", 70, ColumnType.Integer, "");
                        break;
                    }
                case 3:
                    {
                        table.AddColumn("Ratio M/L", 70, ColumnType.Double, "The ratio between two medium and light label partners.");
                        table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. " +
                                                                                        "The median of the total ratio population was shifted to 1.");
                        table.AddColumn("Ratio M/L shift", 70, ColumnType.Integer, "");

                        table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
                        table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. " +
                                                                                        "The median of the total ratio population was shifted to 1.");
                        table.AddColumn("Ratio H/L shift", 70, ColumnType.Integer, "");

                        table.AddColumn("Ratio H/M", 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
                        table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. " +
                                                                                        "The median of the total ratio population was shifted to 1.");
                        table.AddColumn("Ratio H/M shift", 70, ColumnType.Integer, "");

                        break;
                    }
            }
            // Intensity columns: 1 gives only "Intensity". 2 adds "Intensity L" and "Intensity H".
            // 3 adds L, M and H. In Fill, "Intensity" is the sum of the per-state values.
            switch (combinedData.MaxMultiplicity)
            {
                case 1:
                    {
                        table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence." +
                                                                             " In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        break;
                    }
                case 2:
                    {
                        table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence." +
                                                                             " In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                        table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                        break;
                    }
                case 3:
                    {
                        table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                                                                             "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                        table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                        table.AddColumn("Intensity M", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
                        table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                        break;
                    }
            }
            // Reporter columns sit between the intensity block and the Reverse column, and are
            // added only when the parameters yield a non-negative reporter multiplicity.
            AddReporterColumns(mqpar, table);
            table.AddColumn("Reverse", 50, ColumnType.String, "When marked with '+', this particular peptide was found to be part of " +
                                                                "a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("Potential contaminant", 50, ColumnType.String, "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");
            // Receives the zero-based evidence index i from Fill, which is why the ids are
            // consecutive.
            table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the evidence table, which is used to cross-link the information in this file with the information stored in the other files.");
            // Fill writes these ids joined by ';' and sorted so that groups with more peptides
            // come first.
            table.AddColumn("Protein group IDs", 100, ColumnType.String, "The identifier of the protein-group this redundant peptide sequence is associated with, " +
                                                                             "which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\n" +
                                                                             "As a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be " +
                                                                             "stored here separated by a semicolon.\n" +
                                                                             "As a protein can be identified by multiple peptides, the same id can be found in different rows.");
            table.AddColumn("Peptide ID", 45, ColumnType.Integer, "The identifier of the non-redundant peptide sequence.");
            table.AddColumn("Mod. peptide ID", 45, ColumnType.Integer, "Identifier of the associated modification summary stored in" +
                                                                       " the file 'modificationSpecificPeptides.txt'.");
            table.AddColumn("MS/MS IDs", 45, ColumnType.String, "Identifier(s) of the associated MS/MS " +
                                                                    "summary(s) stored in the file 'msms.txt'.");
            table.AddColumn("Best MS/MS", 45, ColumnType.String, "Identifier(s) of the best MS/MS " +
                                                                     "associated spectrum stored in the file 'msms.txt'.");
            table.AddColumn("AIF MS/MS IDs", 45, ColumnType.String, "Identifier(s) of the associated All Ion Fragmentation MS/MS " +
                                                                        "summary(s) stored in the file 'aifMsms.txt'.");
            // One column per name from GetInternalModifications, in that order. Fill addresses
            // them as intMods[j] + " site IDs" with the same j.
            foreach (string intMod in intMods)
                table.AddColumn(intMod + " site IDs", 45, ColumnType.String, "Identifier(s) of the modification summary stored in " +
                                                                                 "the file '" + intMod + "Sites.txt'.");
        }

        /// <summary>
        /// Gets the reporter multiplicity with a null experiment. A negative result means no
        /// reporter columns at all. FillReporters uses the same call and test, so the cells it
        /// writes match the columns added here.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, null);
            if (mult < 0)
                return;
            AddReporterColumns(mult, table);
        }

        /// <summary>
        /// Adds 2 * mult + 2 columns. For example, mult = 3 gives "Reporter intensity 0" to "2",
        /// then "Reporter intensity not corrected 0" to "2", then "Reporter PIF" and "Reporter
        /// fraction". With mult = 0 only the last two are added.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int i = 0; i < mult; i++)
                table.AddColumn("Reporter intensity " + i, 70, ColumnType.Double, "");
            for (int i = 0; i < mult; i++)
                table.AddColumn("Reporter intensity not corrected " + i, 70, ColumnType.Double, "");
            table.AddColumn("Reporter PIF", 70, ColumnType.Double, "");
            table.AddColumn("Reporter fraction", 70, ColumnType.Double, "");
        }

        /// <summary>
        /// Clears the table, then builds one row per evidence index from 0 to EvidenceCount - 1 and
        /// appends the rows in that order. Every cell is addressed by header, so the table must
        /// already have the columns CreateColumns declares for the same combinedData and mqpar.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            table.Clear();

            // These derivations repeat those in CreateColumns, so the headers built below are the
            // ones declared there.
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;
            ushort[] mods = Tables.FromStringsToInds(combinedData.AllVarMods);
            ushort[] intModInds = MolUtil.GetInternalModifications(mods);
            char[] aas = combinedData.AllAas;
            string[] intMods = combinedData.GetInternalModifications();
            // Parallel to intMods: intModIds[j] is passed with index j to GetSiteIds for the
            // column named intMods[j].
            ushort[] intModIds = Tables.ToModificationIds(intMods);

            for (int i = 0; i < combinedData.EvidenceCount; i++)
            {
                DataRow2 row = table.NewRow();

                ModificationSpecificPeptide modPep;
                IdentifiedPeptide pep;
                // Besides the evidence, GetEvidenceAt returns its modification-specific peptide
                // and identified peptide through the out parameters. Both are used below without
                // null checks.
                AbstractEvidence ev = combinedData.GetEvidenceAt(i, out modPep, out pep);

                // Reorders the peptide's protein groups by peptide count, largest first. frag
                // holds negated counts, so an ascending order over it puts bigger groups first.
                // For example, groups 7, 3 and 9 with 2, 5 and 1 peptides give frag -2, -5, -1 and
                // the output "3;7;9".
                int[] ppgIds = pep.ProteinGroupIds;
                var frag = new int[ppgIds.Length];
                for (int j = 0; j < ppgIds.Length; j++)
                {
                    ProteinGroup ppg = combinedData.GetProteinGroupAt(ppgIds[j]);
                    frag[j] = -ppg.PeptideIds.Length;
                }
                int[] ord = ArrayUtils.Order(frag);
                // SubArray applies the permutation, so ppgIds itself is not modified.
                ppgIds = ArrayUtils.SubArray(ppgIds, ord);
                row["id"] = i;


                row["Protein group IDs"] = StringUtils.Concat(";", ppgIds);
                row["Peptide ID"] = pep.Id;
                row["Mod. peptide ID"] = ev.ModifiedPeptideId;
                row["MS/MS IDs"] = StringUtils.Concat(";", ev.MsmsHitIds);
                // Only evidence that implements IAifEvidence has an AIF hit. The id is turned into
                // a string by concatenating it with "".
                if (ev is IAifEvidence)
                    row["AIF MS/MS IDs"] = "" + ((IAifEvidence)ev).AifHit.Id;

                // Each site-ID cell joins with ';' the ids that modPep reports for modification
                // index j.
                for (int j = 0; j < intMods.Length; j++)
                    row[intMods[j] + " site IDs"] = StringUtils.Concat(";", modPep.GetSiteIds(j, intModIds[j], combinedData));

                string ppgSeq = pep.Sequence;
                row["Sequence"] = ppgSeq;
                row["Length"] = ppgSeq.Length;

                // Counts each listed amino acid in the unmodified sequence. For example, sequence
                // "MCCK" gives 1 for 'M' and 2 for 'C'.
                foreach (char aa in aas)
                    row[aa + " Count"] = MolUtil.CountAas(ppgSeq, aa);
                row["Modifications"] = "" + modPep.Counts;
                // If a best peptide MS/MS hit exists, it supplies the modified sequence (from its
                // TrueModifications), the Best MS/MS id and the fragmentation m/z. Otherwise, a
                // between-runs match may supply the modified sequence from its own VarMods. With
                // neither, the three cells stay unset.
                MsmsHit mCache = ev.GetBestPepMsmsHit();
                if (mCache != null)
                {
                    row["Modified sequence"] = MsUtil.GetModifiedSequence(pep.Sequence, mCache.TrueModifications);
                    row["Best MS/MS"] = mCache.Id;
                    row["MS/MS m/z"] = mCache.Mz;
                }
                else if (ev is MultipletMatchEvidence)
                {
                    MultipletMatchEvidence mme = (MultipletMatchEvidence)ev;
                    if (mme.VarMods != null)
                        row["Modified sequence"] = MsUtil.GetModifiedSequence(pep.Sequence, mme.VarMods);
                }
                // Writes each variable modification's occurrence count into the column named after
                // it, as declared in CreateColumns.
                foreach (ushort mod in mods)
                    row[Tables.ModificationList[mod].Name] = modPep.Counts.GetModificationCount(mod);
                // Probabilities and Score Diffs cells are left empty when there is no best hit,
                // because both sequences are computed from that hit.
                MsmsHit mh = ev.GetBestPepMsmsHit();
                if (mh != null)
                    foreach (ushort mod in intModInds)
                    {
                        row[Tables.ModificationList[mod].Name + " Probabilities"] = TableUtils.GetProbabilitySequence(pep.Sequence, mh, mod);
                        row[Tables.ModificationList[mod].Name + " Score Diffs"] = TableUtils.GetScoreDiffSequence(pep.Sequence, mh, mod);
                    }

                row["Type"] = ev.Type;
                // Protein identifiers and names are joined with ';'. The name lists are then
                // passed through StringUtils.Replace with StringUtils.invalidR before being
                // stored.
                row["Proteins"] = StringUtils.Concat(";", pep.GetProteinIds(combinedData));
                row["Leading Proteins"] = StringUtils.Concat(";", pep.GetLeadingProteinIds(combinedData));
                row["Leading Razor Protein"] = pep.GetLeadingRazorProteinId(combinedData);
                if (hasProteinNames)
                    row["Protein Names"] = StringUtils.Replace(StringUtils.Concat(";", pep.GetProteinNames(combinedData)), StringUtils.invalidR);
                if (hasGeneNames)
                    row["Gene Names"] = StringUtils.Replace(StringUtils.Concat(";", pep.GetGeneNames(combinedData)), StringUtils.invalidR);
                // The raw-file name, fraction and experiment are all looked up by the evidence's
                // RawFileIndex into per-file parameter data.
                row["Raw file"] = mqpar.GetFileNameWithoutExtension(ev.RawFileIndex);
                if (mqpar.HasFractions)
                {
                    short frac = mqpar.Fractions[ev.RawFileIndex];
                    // short.MaxValue marks a raw file without a fraction number, and the Fraction
                    // cell is then left empty.
                    if (frac != short.MaxValue)
                        row["Fraction"] = frac;
                }
                if (mqpar.HasExperiments)
                    row["Experiment"] = mqpar.Experiments[ev.RawFileIndex];
                int charge = ev.Charge;
                row["Charge"] = charge;
                double mass = modPep.Mass;
                // Theoretical m/z from the neutral peptide mass: mass / charge + massProton. For
                // example, mass 1000 and charge 2 give 500 + massProton. Because mass is a double,
                // a charge of 0 yields an infinite value rather than an exception.
                double mz = mass / charge + Molecule.massProton;
                // m/z and Mass keep 9 significant digits, while most other doubles in this method
                // keep 5.
                row["m/z"] = NumUtils.RoundSignificantDigits(mz, 9);
                row["Mass"] = NumUtils.RoundSignificantDigits(mass, 9);
                // With several enzyme sets, each set's column is addressed by rebuilding the
                // header from CreateColumns. With one set, only the plain column is used. With
                // none, nothing is written. A negative missed-cleavage count leaves its cell
                // empty.
                if (combinedData.AllEnzymes.Length > 1)
                    foreach (EquatableArray<string> enz in combinedData.AllEnzymes)
                    {
                        int missed = pep.GetMissedCleavages(enz);
                        if (missed >= 0)
                            row["Missed cleavages (" + StringUtils.Concat(";", enz.Array) + ")"] = missed;
                    }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    int missed = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (missed >= 0)
                        row["Missed cleavages"] = missed;
                }
                // For multiplet evidence, the uncalibrated and calibrated masses are turned into
                // m/z at the evidence's charge and compared with the theoretical mz. ppm values
                // divide by mz and scale by 1e6. For example, mz 500 and calMz 500.001 give 0.001
                // Da and 2 ppm.
                if (ev is MultipletEvidence)
                {
                    MultipletEvidence pepG = (MultipletEvidence)ev;
                    double uncalMass = pepG.UncalibratedMass;
                    double uncalMz = uncalMass / charge + Molecule.massProton;
                    double calMass = pepG.CalibratedMass;
                    double calMz = calMass / charge + Molecule.massProton;
                    row["Uncalibrated - Calibrated m/z [ppm]"] = NumUtils.RoundSignificantDigits((uncalMz - calMz) / mz * 1000000, 5);
                    row["Uncalibrated - Calibrated m/z [Da]"] = NumUtils.RoundSignificantDigits(uncalMz - calMz, 5);
                    row["Uncalibrated Mass Error [ppm]"] = NumUtils.RoundSignificantDigits((uncalMz - mz) / mz * 1000000, 5);
                    row["Uncalibrated Mass Error [Da]"] = NumUtils.RoundSignificantDigits(uncalMz - mz, 5);
                    row["Mass Error [ppm]"] = NumUtils.RoundSignificantDigits((calMz - mz) / mz * 1000000, 5);
                    row["Mass Error [Da]"] = NumUtils.RoundSignificantDigits(calMz - mz, 5);
                    row["Resolution"] = pepG.Resolution;
                    row["Number of data points"] = pepG.Npoints;
                    row["Number of scans"] = pepG.Nscans;
                    row["Number of isotopic peaks"] = pepG.Niso;
                }
                else
                {
                    // Isotope evidence reports its mass error only in ppm. The Da value is derived
                    // as ppm * mz / 1e6, so 2 ppm at m/z 500 gives 0.001. Other evidence types get
                    // NaN.
                    if (ev is IsotopeEvidence)
                    {
                        row["Mass Error [ppm]"] = NumUtils.RoundSignificantDigits(ev.GetMassErrorPpm(), 5);
                        row["Mass Error [Da]"] = NumUtils.RoundSignificantDigits(ev.GetMassErrorPpm() * mz / 1000000, 5);
                    }
                    else
                    {
                        row["Mass Error [ppm]"] = double.NaN;
                        row["Mass Error [Da]"] = double.NaN;
                    }
                    // Non-multiplet evidence has no calibration pair or resolution, so these cells
                    // are set to NaN rather than left empty.
                    row["Uncalibrated - Calibrated m/z [ppm]"] = double.NaN;
                    row["Uncalibrated - Calibrated m/z [Da]"] = double.NaN;
                    row["Resolution"] = double.NaN;
                    row["Uncalibrated Mass Error [ppm]"] = double.NaN;
                    row["Uncalibrated Mass Error [Da]"] = double.NaN;
                }
                // For multiplet evidence, the Max intensity columns come from HighestPeakMzs.
                // Element 0 is read in every case, and later elements are written only if the
                // array is long enough.
                if (ev is MultipletEvidence)
                {
                    double[] maxPeakMzs = ((MultipletEvidence)ev).HighestPeakMzs;
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            {
                                row["Max intensity m/z 0"] = maxPeakMzs[0];
                                break;
                            }
                        case 2:
                            {
                                row["Max intensity m/z 0"] = maxPeakMzs[0];
                                if (maxPeakMzs.Length > 1)
                                    row["Max intensity m/z 1"] = maxPeakMzs[1];
                                break;
                            }
                        case 3:
                            {
                                row["Max intensity m/z 0"] = maxPeakMzs[0];
                                if (maxPeakMzs.Length > 1)
                                    row["Max intensity m/z 1"] = maxPeakMzs[1];
                                if (maxPeakMzs.Length > 2)
                                    row["Max intensity m/z 2"] = maxPeakMzs[2];
                                break;
                            }

                        default:
                            break;
                    }
                }
                else
                {
                    // Non-multiplet evidence gets NaN in every Max intensity column that
                    // CreateColumns declared for this multiplicity.
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            {
                                row["Max intensity m/z 0"] = double.NaN;
                                break;
                            }
                        case 2:
                            {
                                row["Max intensity m/z 0"] = double.NaN;
                                row["Max intensity m/z 1"] = double.NaN;
                                break;
                            }
                        case 3:
                            {
                                row["Max intensity m/z 0"] = double.NaN;
                                row["Max intensity m/z 1"] = double.NaN;
                                row["Max intensity m/z 2"] = double.NaN;
                                break;
                            }
                    }
                }

                row["Retention time"] = NumUtils.RoundSignificantDigits(ev.RetentionTime, 5);
                row["Retention length"] = NumUtils.RoundSignificantDigits(ev.RetentionTimeLength, 5);

                // Calibration shift in minutes, applied to the raw start and end to get calibrated
                // bounds. For example, RT 30.0 and calibrated 30.4 give a shift of 0.4, so a raw
                // start of 29.8 becomes 30.2.
                float calTimeDiff = ev.CalibratedRetentionTime - ev.RetentionTime;

                row["Retention time calibration"] = NumUtils.RoundSignificantDigits(calTimeDiff, 5);
                row["Calibrated retention time"] = NumUtils.RoundSignificantDigits(ev.CalibratedRetentionTime, 5);
                row["Calibrated retention time start"] = NumUtils.RoundSignificantDigits(ev.RetentionTimeMin +
                                                                                         calTimeDiff, 5);
                row["Calibrated retention time finish"] = NumUtils.RoundSignificantDigits(ev.RetentionTimeMax +
                                                                                          calTimeDiff, 5);

                // The four match columns are set only for evidence produced by matching between
                // runs, and stay empty for all other rows.
                if (ev is MultipletMatchEvidence)
                {
                    MultipletMatchEvidence mme = (MultipletMatchEvidence)ev;
                    row["Match time difference"] = NumUtils.RoundSignificantDigits(mme.MatchTimeDifference, 5);
                    row["Match m/z difference"] = NumUtils.RoundSignificantDigits(mme.MatchMassDifference, 5);
                    row["Match q-value"] = NumUtils.RoundSignificantDigits(mme.Qvalue, 5);
                    row["Match score"] = NumUtils.RoundSignificantDigits(mme.MatchedScore, 5);
                }

                // These fractions come from the best peptide hit fetched above, and are NaN when
                // there is no such hit.
                row["PIF"] = mh != null ? mh.IntensityFractionWindow : double.NaN;
                row["Fraction of total spectrum"] = mh != null ? mh.IntensityFractionTotal : double.NaN;
                row["Base peak fraction"] = mh != null ? mh.BasePeakFraction : double.NaN;
                row["PEP"] = NumUtils.RoundSignificantDigits(ev.GetPep(), 5);
                // Counts every MS/MS hit of the evidence, not only the best one.
                row["MS/MS Count"] = ev.MsmsHits.Count;
                // The best hit is fetched again here. Its scan number is written only when a hit
                // exists.
                MsmsHit mc = ev.GetBestPepMsmsHit();
                if (mc != null)
                    row["MS/MS Scan Number"] = mc.ScanNumber;
                // Score, Delta score and Combinatorics are written through TableUtils.SetDouble
                // with a digits argument of 5, like the ratio and intensity values below.
                TableUtils.SetDouble(row, "Score", ev.GetScore(), 5);
                TableUtils.SetDouble(row, "Delta score", ev.GetDeltaScore(), 5);
                TableUtils.SetDouble(row, "Combinatorics", ev.GetScoreCombinatorics(), 5);
                // Label state indices are 0 = L, 1 = M or H, and 2 = H. With two states, index 1
                // is H. With three, 1 is M and 2 is H. In every call, the first argument is the
                // state named first in the header, so "H/M" with three states uses (2, 1).
                if (ev is MultipletEvidence)
                {
                    MultipletEvidence pepG = (MultipletEvidence)ev;
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 2:
                            {
                                TableUtils.SetDouble(row, "Ratio H/L", pepG.GetRatio(1, 0), 5);
                                TableUtils.SetDouble(row, "Ratio H/L normalized", pepG.GetNormalizedRatio(1, 0), 5);
                                row["Ratio H/L shift"] = pepG.GetShift(1, 0);
                                break;
                            }
                        case 3:
                            {
                                TableUtils.SetDouble(row, "Ratio M/L", pepG.GetRatio(1, 0), 5);
                                TableUtils.SetDouble(row, "Ratio M/L normalized", pepG.GetNormalizedRatio(1, 0), 5);
                                row["Ratio M/L shift"] = pepG.GetShift(1, 0);

                                TableUtils.SetDouble(row, "Ratio H/L", pepG.GetRatio(2, 0), 5);
                                TableUtils.SetDouble(row, "Ratio H/L normalized", pepG.GetNormalizedRatio(2, 0), 5);
                                row["Ratio H/L shift"] = pepG.GetShift(2, 0);

                                TableUtils.SetDouble(row, "Ratio H/M", pepG.GetRatio(2, 1), 5);
                                TableUtils.SetDouble(row, "Ratio H/M normalized", pepG.GetNormalizedRatio(2, 1), 5);
                                row["Ratio H/M shift"] = pepG.GetShift(2, 1);

                                break;
                            }
                    }
                    // "Intensity" is the sum of the per-state intensities. For example, L 100 and
                    // H 300 give Intensity 400, Intensity L 100 and Intensity H 300.
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            {
                                TableUtils.SetDouble(row, "Intensity", pepG.GetIntensity(0), 5);
                                break;
                            }
                        case 2:
                            {
                                TableUtils.SetDouble(row, "Intensity", pepG.GetIntensity(0) + pepG.GetIntensity(1), 5);
                                TableUtils.SetDouble(row, "Intensity L", pepG.GetIntensity(0), 5);
                                TableUtils.SetDouble(row, "Intensity H", pepG.GetIntensity(1), 5);
                                break;
                            }
                        case 3:
                            {
                                TableUtils.SetDouble(row, "Intensity", pepG.GetIntensity(0) + pepG.GetIntensity(1) + pepG.GetIntensity(2), 5);
                                TableUtils.SetDouble(row, "Intensity L", pepG.GetIntensity(0), 5);
                                TableUtils.SetDouble(row, "Intensity M", pepG.GetIntensity(1), 5);
                                TableUtils.SetDouble(row, "Intensity H", pepG.GetIntensity(2), 5);
                                break;
                            }
                    }
                }
                // Isotope MS/MS evidence gets the same ratio and intensity layout as multiplet
                // evidence. It applies only when the first entry of the best hit's
                // MultipletIndexArray is not -1; otherwise these cells stay empty.
                if (ev is IsotopeMsmsEvidence)
                {
                    IsotopeMsmsEvidence df = (IsotopeMsmsEvidence)ev;
                    int bestIndex = df.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (bestIndex != -1)
                    {
                        switch (combinedData.MaxMultiplicity)
                        {
                            case 2:
                                {
                                    TableUtils.SetDouble(row, "Ratio H/L", df.GetRatio(1, 0), 5);
                                    TableUtils.SetDouble(row, "Ratio H/L normalized", df.GetNormalizedRatio(1, 0), 5);
                                    row["Ratio H/L shift"] = df.GetShift(1, 0);
                                    break;
                                }
                            case 3:
                                {
                                    TableUtils.SetDouble(row, "Ratio M/L", df.GetRatio(1, 0), 5);
                                    TableUtils.SetDouble(row, "Ratio M/L normalized", df.GetNormalizedRatio(1, 0), 5);
                                    row["Ratio M/L shift"] = df.GetShift(1, 0);

                                    TableUtils.SetDouble(row, "Ratio H/L", df.GetRatio(2, 0), 5);
                                    TableUtils.SetDouble(row, "Ratio H/L normalized", df.GetNormalizedRatio(2, 0), 5);
                                    row["Ratio H/L shift"] = df.GetShift(2, 0);

                                    TableUtils.SetDouble(row, "Ratio H/M", df.GetRatio(2, 1), 5);
                                    TableUtils.SetDouble(row, "Ratio H/M normalized", df.GetNormalizedRatio(2, 1), 5);
                                    row["Ratio H/M shift"] = df.GetShift(2, 1);
                                    break;
                                }
                        }
                        switch (combinedData.MaxMultiplicity)
                        {
                            case 1:
                                {
                                    TableUtils.SetDouble(row, "Intensity", df.GetIntensity(0), 5);
                                    break;
                                }
                            case 2:
                                {
                                    TableUtils.SetDouble(row, "Intensity", df.GetIntensity(0) + df.GetIntensity(1), 5);
                                    TableUtils.SetDouble(row, "Intensity L", df.GetIntensity(0), 5);
                                    TableUtils.SetDouble(row, "Intensity H", df.GetIntensity(1), 5);
                                    break;
                                }
                            case 3:
                                {
                                    TableUtils.SetDouble(row, "Intensity", df.GetIntensity(0) + df.GetIntensity(1) + df.GetIntensity(2), 5);
                                    TableUtils.SetDouble(row, "Intensity L", df.GetIntensity(0), 5);
                                    TableUtils.SetDouble(row, "Intensity M", df.GetIntensity(1), 5);
                                    TableUtils.SetDouble(row, "Intensity H", df.GetIntensity(2), 5);
                                    break;
                                }
                        }
                    }
                }
                // Passes a null experiment, the same as the column setup, so the reporter
                // multiplicity here matches the columns that were declared.
                FillReporters(ev, mqpar, row, null);

                // Labeling State is written only for labeled data, a present best hit, a non-null
                // state string, and evidence that is not a MultipletEvidence.
                if (combinedData.MaxMultiplicity > 1)
                    if (mc != null)
                    {
                        string ms = mc.GetMultipletStateString();
                        if (ms != null && !(ev is MultipletEvidence))
                            row["Labeling State"] = ms;
                    }
                // Reverse and contaminant peptides are flagged with "+". Otherwise the cells stay
                // empty.
                if (pep.Reverse)
                    row["Reverse"] = "+";
                if (pep.Contaminant)
                    row["Potential contaminant"] = "+";
                // The row is appended only after all of its cells are set.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Gets the reporter multiplicity for the given experiment and skips the row when it is
        /// negative, the same test AddReporterColumns uses.
        /// </summary>
        private static void FillReporters(AbstractEvidence group, DorleRaParams mqpar, DataRow2 row, string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0)
                return;
            FillReporterRatios(mult, group, row);
        }

        /// <summary>
        /// Only evidence implementing IMsmsEvidence carries reporter values. Each intensity array,
        /// when not null, is read for indices 0 to mult - 1. Reporter PIF and Reporter fraction are
        /// written only together with the uncorrected intensities.
        /// </summary>
        private static void FillReporterRatios(int mult, AbstractEvidence peptide, DataRow2 row)
        {
            if (!(peptide is IMsmsEvidence))
                return;
            IMsmsEvidence pepW = (IMsmsEvidence)peptide;
            if (pepW.ReporterIntensities != null)
            {
                for (int i = 0; i < mult; i++)
                    TableUtils.SetDouble(row, "Reporter intensity " + i, pepW.ReporterIntensities[i], 5);
            }
            if (pepW.ReporterIntensitiesNoCorrection != null)
            {
                for (int i = 0; i < mult; i++)
                    TableUtils.SetDouble(row, "Reporter intensity not corrected " + i, pepW.ReporterIntensitiesNoCorrection[i], 5);
                TableUtils.SetDouble(row, "Reporter PIF", pepW.ReporterPif, 5);
                TableUtils.SetDouble(row, "Reporter fraction", pepW.ReporterFraction, 5);
            }
        }
    }
}
