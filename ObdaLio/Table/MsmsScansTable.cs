/*
 * Builds the MS/MS scans table, with one row per MS/MS scan. An instance is a virtual table: it
 * takes its row count from combinedData when it is constructed and returns each row by asking
 * combinedData for it. The static CreateColumns defines the schema. It adds a fixed block of
 * columns, then optional blocks chosen by the fraction, experiment, de novo and dependent-peptide
 * flags of the parameters and by whether gene or protein names exist. The static FillTable reads
 * one raw file's per-scan arrays from its run layers and writes one row per MS/MS scan by column
 * name. The parameters and combinedData passed to CreateColumns and FillTable must match, because
 * FillTable writes to each optional column under the same condition that made CreateColumns add
 * it.
 */
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Denovo;
using MsLib.Analyzer;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Raw;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ObdaLio.Table
{
    /// <summary>
    /// Holds no row data of its own. Row count and row contents both come from the CombinedData
    /// passed to the constructor, while the static methods build and fill a separate
    /// ITable/IDataTable.
    /// </summary>
    public class MsmsScansTable : VirtualDataTable
    {
        /// <summary>
        /// The only instance state. It is read once for the row count in the constructor and again
        /// on every GetRowData call, so row indices asked for should stay below the count read at
        /// construction.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count comes from GetMsmsScansTableCount at construction time. It is handed to
        /// the base class together with the name and an empty second argument.
        /// </summary>
        public MsmsScansTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetMsmsScansTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// called by the BaseLib so it can get the row data
        /// </summary>
        /// <param name="row">row number starting at 0</param>
        /// <returns>row data, the right amount and type of columns</returns>
        public override object[] GetRowData(int row)
        {
            // Nothing is cached here. Each call goes straight to combinedData with the zero-based
            // row index.
            return this.combinedData.GetMsmsScansTableRow(row);
        }

        /// <summary>
        /// should be called by AllMsmsScansTable, first part of the object instantiation.
        /// </summary>
        /// <param name="table">Interface to add columns to</param>
        /// <param name="mqpar">has to be consistent with the other readers</param>
        public static void CreateColumns(ITable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            // These two flags are read here and again in FillTable from the same properties. The
            // DP Gene Names and DP Protein Names columns exist only when FillTable will also write
            // them.
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;

            // Each column name here is the exact key FillTable uses with dataRow[...]. A column
            // renamed here must be renamed there as well, or its cells will not be found. The
            // fixed columns are added first, in the order of these calls.
            table.AddColumn("Raw file", 120, ColumnType.String, "Name of the RAW file the spectral MS/MS data was extracted from.", Visibility.Visible);
            table.AddColumn("Scan number", 70, ColumnType.Integer, "RAW file derived scan number for the MS/MS spectrum.", Visibility.Visible);
            table.AddColumn("Retention time", 70, ColumnType.Double, "Time point along the elution profile at which the MS/MS data was recorded.", Visibility.Visible);
            table.AddColumn("Ion injection time", 70, ColumnType.Double, "The ion inject time for the MS/MS scan. This can be used to determine if this time equals to the maximum ion inject time, general indicative of a lower quality spectrum.", Visibility.Visible);
            table.AddColumn("Total ion current", 70, ColumnType.Double, "The total ion current of the MS/MS scan. For Thermo data this value is calculated by summing all the intensity values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur TIC is about 25% of the value reported here).", Visibility.Visible);
            table.AddColumn("Collision energy", 70, ColumnType.Double, "The collision energy used for the fragmentation that resulted in this MS/MS scan.", Visibility.Visible);
            table.AddColumn("Summations", 70, ColumnType.Double, "For time of flight instruments only.", Visibility.Visible);
            table.AddColumn("Base peak intensity", 70, ColumnType.Double, "The intensity of the most intense ion in the spectrum.", Visibility.Visible);
            table.AddColumn("Elapsed time", 70, ColumnType.Double, "The time the MS/MS scan took to complete.", Visibility.Visible);
            // FillTable writes "+" or "-" into this column for every row, depending on whether
            // runLayer.IsIdentified returned true without throwing.
            table.AddColumn("Identified", 50, ColumnType.String, "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ no identification was made.", Visibility.Visible);
            // FillTable writes -1 here when the scan is not identified or when no MsmsHit is found
            // for it, so this column is never left empty.
            table.AddColumn("MS/MS IDs", 50, ColumnType.Integer, "Unique identifier linking this identification to the MS/MS scans.", Visibility.Visible);
            table.AddColumn("Sequence", 200, ColumnType.String, "The identified AA sequence of the peptide.", Visibility.Visible);
            // Filled from sequence.Length, so it counts the characters of the unmodified sequence.
            // It is 0 for unidentified scans.
            table.AddColumn("Length", 80, ColumnType.Integer, "The length of the sequence stored in the column “Sequence”.", Visibility.Visible);
            table.AddColumn("Filtered peaks", 200, ColumnType.Integer, "Number of peaks after the 'top X per 100 Da' filtering.", Visibility.Visible);
            table.AddColumn("m/z", 80, ColumnType.Double, "Recalibrated m/z of the precursor ion.", Visibility.Visible);
            // FillTable computes this from m/z and charge and writes NaN when the charge is 0.
            table.AddColumn("Mass", 80, ColumnType.Double, "Charge corrected mass of the precursor ion.", Visibility.Visible);
            table.AddColumn("Charge", 80, ColumnType.Integer, "Charge state of the precursor ion.", Visibility.Visible);
            // FillTable derives this text from a precursor type byte: 0 gives MULTI, 1 gives ISO
            // and 2 gives PEAK.
            table.AddColumn("Type", 80, ColumnType.String, "The type of precursor ion as identified by DorleRa. ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster.", Visibility.Visible);
            table.AddColumn("Fragmentation", 80, ColumnType.String, "The type of fragmentation used to create the MS/MS spectrum. CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\nETD – Electron Transfer Dissociation.", Visibility.Visible);
            table.AddColumn("Mass analyzer", 70, ColumnType.String, "The mass analyzer used to record the MS/MS spectrum. ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight.", Visibility.Visible);
            table.AddColumn("Parent intensity fraction", 70, ColumnType.Double, "The percentage the parent ion intensity makes up of the total intensity in the selection window.", Visibility.Visible);
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Double, "The percentage the parent ion intensity makes up of the total intensity of the whole MS spectrum.", Visibility.Visible);
            table.AddColumn("Base peak fraction", 70, ColumnType.Double, "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.", Visibility.Visible);
            table.AddColumn("Precursor full scan number", 70, ColumnType.Integer, "The full scan number where the precursor ion was selected for fragmentation.", Visibility.Visible);
            table.AddColumn("Precursor intensity", 70, ColumnType.Double, "The intensity of the precursor ion at the scannumber it was selected.", Visibility.Visible);
            table.AddColumn("Precursor apex fraction", 70, ColumnType.Double, "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.", Visibility.Visible);
            table.AddColumn("Precursor apex offset", 70, ColumnType.Integer, "How many full scans the precursor ion is offset from the peak (apex) position.", Visibility.Visible);
            table.AddColumn("Precursor apex offset time", 70, ColumnType.Double, "How much time the precursor ion is offset from the peak (apex) position.", Visibility.Visible);
            table.AddColumn("Scan event number", 80, ColumnType.Integer, "This number indicates which MS/MS scan this one is in the consecutive order of the MS/MS scans that are acquired after an MS scan.", Visibility.Visible);
            // For unidentified scans FillTable writes a single space into this column and the next
            // three columns (Score gets NaN), rather than leaving them unset.
            table.AddColumn("Modifications", 120, ColumnType.String, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to ‘unmodified’.\n\nNote: This column only set when this MS/MS spectrum has been identified.", Visibility.Visible);
            table.AddColumn("Modified sequence", 200, ColumnType.String, "Sequence representation of the peptide including location(s) of modified AAs.\n\nNote: This column only set when this MS/MS spectrum has been identified.", Visibility.Visible);
            table.AddColumn("Proteins", 120, ColumnType.String, "Identifiers of proteins this peptide is associated with.\n\nNote: This column only set when this MS/MS spectrum has been identified.", Visibility.Visible);
            table.AddColumn("Score", 80, ColumnType.Double, "The score of the identification (higher is better).\n\nNote: This column only set when this MS/MS spectrum has been identified.", Visibility.Visible);

            // The Fraction column exists only with HasFractions. FillTable writes it only when its
            // fraction value differs from the short.MaxValue sentinel, and that happens only when
            // HasFractions is set.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Integer, "The identifier of the fraction the sample was taken from.", Visibility.Visible);
            }
            // The array holds either one name, "Experiment", or none. FillTable builds it with the
            // identical expression, so the loop here and the write loop there cover the same
            // columns.
            string[] textColumnNames = mqpar.HasExperiments ? new string[] { "Experiment" } : new string[] { };
            foreach (string textColumnName in textColumnNames)
            {
                table.AddColumn(textColumnName, 35, ColumnType.String, "", Visibility.Visible);
            }

            //de novo sequencing results
            if (mqpar.deNovoSequencing)
            {
                // Eleven de novo columns. The columns ending in 2 come from the second set of
                // fields on the same de novo result. FillTable computes DN Score diff as Score
                // minus Score2.
                table.AddColumn("DN Sequence", 50, ColumnType.String, "", Visibility.Visible);
                table.AddColumn("DN Score", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN Normalized Score", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN nterm mass", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN cterm mass", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN Sequence2", 50, ColumnType.String, "", Visibility.Visible);
                table.AddColumn("DN Score2", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN Normalized Score2", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN nterm mass2", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN cterm mass2", 50, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DN Score diff", 50, ColumnType.Double, "", Visibility.Visible);
            }

            //dependent peptides
            if (mqpar.dependentPeptides)
            {
                // These columns are added whenever dependentPeptides is set. FillTable fills them
                // only for scans found in the multi or iso dependent identifications, so rows for
                // other scans leave them unset.
                table.AddColumn("DP Mass Difference", 70, ColumnType.Double, "This dependent peptide's mass difference to the associated identified peptide.", Visibility.Visible);
                table.AddColumn("DP Time Difference", 70, ColumnType.Double, "This dependent peptide's time difference to the associated identified peptide.", Visibility.Visible);
                table.AddColumn("DP Score", 70, ColumnType.Double, "The andromeda identification score.", Visibility.Visible);
                table.AddColumn("DP PEP", 70, ColumnType.Float, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.", Visibility.Visible);
                table.AddColumn("DP Positional Probability", 70, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DP Base Sequence", 70, ColumnType.String, "", Visibility.Visible);
                table.AddColumn("DP Probabilities", 70, ColumnType.String, "", Visibility.Visible);
                table.AddColumn("DP AA", 70, ColumnType.String, "", Visibility.Visible);
                table.AddColumn("DP Base Scan Number", 70, ColumnType.Integer, "", Visibility.Visible);
                table.AddColumn("DP Mod Scan Number", 70, ColumnType.Integer, "", Visibility.Visible);
                table.AddColumn("DP Decoy", 70, ColumnType.String, "", Visibility.Visible);
                table.AddColumn("DP Proteins", 100, ColumnType.String, "", Visibility.Visible);
                table.AddColumn("DP Cluster Index", 70, ColumnType.Integer, "", Visibility.Visible);
                table.AddColumn("DP Cluster Mass", 70, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DP Cluster Mass SD", 70, ColumnType.Double, "", Visibility.Visible);
                table.AddColumn("DP Cluster Size Total", 70, ColumnType.Integer, "", Visibility.Visible);
                table.AddColumn("DP Cluster Size Forward", 70, ColumnType.Integer, "", Visibility.Visible);
                table.AddColumn("DP Cluster Size Reverse", 70, ColumnType.Integer, "", Visibility.Visible);
                table.AddColumn("DP Modification", 70, ColumnType.String, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'.", Visibility.Visible);
                table.AddColumn("DP Peptide Length Difference", 70, ColumnType.Integer, "", Visibility.Visible);
                // Uses the same two flags that FillTable checks before writing these cells. Each
                // column appears only when combinedData reports that names are available.
                if (hasGeneNames)
                {
                    table.AddColumn("DP Gene Names", 80, ColumnType.String, "Names of proteins the identified peptide is associated with.", Visibility.Visible);
                }
                if (hasProteinNames)
                {
                    table.AddColumn("DP Protein Names", 80, ColumnType.String, "Descriptions of the proteins the identified peptide is associated with.", Visibility.Visible);
                }
            }

            // FillTable fills these four columns for every row from
            // RawFileLayer.GetMs2DiagnosticData, looked up by scan index.
            table.AddColumn("Intens Comp Factor", 80, ColumnType.String, "Taken from the Thermo RAW file.", Visibility.Visible);
            table.AddColumn("CTCD Comp", 80, ColumnType.String, "Taken from the Thermo RAW file.", Visibility.Visible);
            table.AddColumn("RawOvFtT", 80, ColumnType.String, "For Thermo Fisher only. TIC estimation done with the orbitrap cell.", Visibility.Visible);
            table.AddColumn("AGC Fill", 80, ColumnType.String, "Taken from the Thermo RAW file.", Visibility.Visible);
            // Scan index is the loop index i in FillTable. MS scan index is the result of looking
            // up the retention time against the MS1 retention times. MS scan number is written
            // only when that index falls inside the MS1 scan number array.
            table.AddColumn("Scan index", 70, ColumnType.Integer, "Consecutive index of the MS/MS spectrum.", Visibility.Visible);
            table.AddColumn("MS scan index", 70, ColumnType.Integer, "Consecutive index of the MS spectrum prior to this MS/MS spectrum.", Visibility.Visible);
            table.AddColumn("MS scan number", 70, ColumnType.Integer, "Scan number of the MS spectrum prior to this MS/MS spectrum.", Visibility.Visible);
        }

        /// <summary>
        /// should be called from AllMsmsScansTable, afterwards no columns can be added, only rows are added
        /// </summary>
        /// <param name="table">Where to add the rows</param>
        /// <param name="rawFile">raw file name of the raw file to get the rows from</param>
        /// <param name="mqpar">has to be consistent with the constructor</param>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            // load data that should be there
            Run run = new Run(rawFile);
            // All layers below come from the layer returned by GetPosLayer. They belong to run,
            // which is disposed only after the last row has been added, so none of the arrays
            // should be kept past this method.
            RunLayer runLayer = run.GetPosLayer();
            // Read from the same properties CreateColumns used, so the gene and protein name cells
            // are written only when their columns were added.
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;

            // load layers and mass spec data
            PeakListLayer peakListLayer = runLayer.PeakListLayer;
            RawFileLayer rawFileLayer = runLayer.RawFileLayer;
            // Read() is called whether or not de novo sequencing is enabled. Its Result is later
            // indexed by scan index i, so it must hold one entry per MS/MS scan when the de novo
            // columns are filled.
            DenovoIdentifications denovoIdentifications = runLayer.DenovoIdentifications;
            denovoIdentifications.Read();
            // The Ms2* arrays are parallel: element i of each describes the i-th MS/MS scan.
            // Ms1ScanNumbers and Ms1Rt are parallel over the MS1 scans.
            int[] ms2ScanNumbers = rawFileLayer.Ms2ScanNumbers;
            int[] ms1ScanNumbers = rawFileLayer.Ms1ScanNumbers;
            // Used only to count the filtered peaks of each spectrum, looked up by scan number.
            ObdaLio.Search.MsmsData msmsData = runLayer.MsmsData;
            float[] ms1RetentionTimes = rawFileLayer.Ms1Rt;
            float[] ms2RetentionTimes = rawFileLayer.Ms2Rt;
            float[] ms2IonInjectionTimes = rawFileLayer.Ms2IonInjectionTimes;
            float[] ms2Energies = rawFileLayer.Ms2Energies;
            float[] ms2Summations = rawFileLayer.Ms2Summations;
            float[] ms2BasepeakIntensities = rawFileLayer.Ms2BasepeakIntensities;
            // Ms2FragTypes and Ms2MassAnalyzers hold indices into FragmentationType.AllTypes and
            // MsmsMassAnalyzer.AllMassAnalyzers. Their values must be valid positions in those
            // lists.
            int[] ms2FragTypes = rawFileLayer.Ms2FragTypes;
            int[] ms2MassAnalyzers = rawFileLayer.Ms2MassAnalyzers;
            int[] ms2ScanEventNumbers = rawFileLayer.Ms2ScanEventNumbers;
            float[] ms2ElapsedTimes = rawFileLayer.Ms2ElapsedTimes;
            float[] ms2Tic = rawFileLayer.Ms2Tic;
            // Each peak-list array is indexed by scan index i and written to one column. rs, qs
            // and bs are written unconditionally. ccs, ies, dis, fs and js are written only when
            // ccs is not null.
            float[] rs = peakListLayer.IntensityFractionWindow;
            float[] qs = peakListLayer.IntensityFractionTotal;
            float[] bs = peakListLayer.BasePeakFraction;
            float[] ccs = peakListLayer.PrecursorIntensity;
            int[] ies = peakListLayer.PrecursorFullScanNumber;
            float[] dis = peakListLayer.PrecursorApexFraction;
            int[] fs = peakListLayer.PrecursorApexOffset;
            float[] js = peakListLayer.PrecursorApexOffsetTime;

            // create rows and add them to the table
            string rawFileName = runLayer.RawFileName;
            // The loop runs over ms2RetentionTimes but also stops once i reaches
            // ms2ScanNumbers.Length, so the shorter array bounds the rows. With 1000 retention
            // times and 998 scan numbers, 998 rows are added.
            int rowCount = ms2RetentionTimes.Length;
            // short.MaxValue marks "no fraction". It is replaced only when HasFractions is set. A
            // real fraction equal to short.MaxValue would therefore not be written.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                // rawFileIndex must be this file's position in mqpar.Fractions and
                // mqpar.Experiments, since both are indexed with it.
                fraction = mqpar.Fractions[rawFileIndex];
            }
            // Same expression as in CreateColumns. The per-file experiment value is looked up once
            // here and reused for every row of this file.
            string[] textColumnNames = mqpar.HasExperiments ? new string[] { "Experiment" } : new string[] { };
            Dictionary<string, string> textColumnValues = new Dictionary<string, string>();
            foreach (string textColumnName in textColumnNames)
            {
                textColumnValues[textColumnName] = mqpar.Experiments[rawFileIndex];
            }
            // Both dependent identification sets are loaded. For each scan the multi set is
            // searched first, and the iso set only when the scan is not in the multi set.
            Dependent.DependentIdentifications multiDpi = runLayer.MultiDpi;
            Dependent.DependentIdentifications isoDpi = runLayer.IsoDpi;
            for (int i = 0; i < rowCount; ++i)
            {
                // Stops the loop before ms2ScanNumbers[i] would run past the end of that array.
                if (i >= ms2ScanNumbers.Length) break;

                // ss, the scan number, keys the identification, MsmsHit and dependent-peptide
                // lookups. i, the scan index, keys the parallel arrays and the de novo and
                // diagnostic data.
                int ss = ms2ScanNumbers[i];
                DataRow2 dataRow = table.NewRow();
                dataRow["Raw file"] = rawFileName;
                dataRow["Scan number"] = ss;
                dataRow["Scan index"] = i;
                // Retention time is rounded to 5 significant digits, so 1234.5678 is written as
                // 1234.6.
                if (ms2RetentionTimes.Length > 0)
                {
                    float retentionTimeInSeconds = ms2RetentionTimes[i];
                    // The MS/MS retention time is mapped to an index into the MS1 retention times.
                    // That index is written as is, even when it lies outside the MS1 arrays.
                    int ms1ScanIndex = ArrayUtils.FloorIndex(ms1RetentionTimes, retentionTimeInSeconds);
                    dataRow["Retention time"] = BaseLib.Num.NumUtils.RoundSignificantDigits(retentionTimeInSeconds, 5);
                    dataRow["MS scan index"] = ms1ScanIndex;
                    // Only an index inside ms1ScanNumbers gives an MS scan number. Otherwise the
                    // cell stays unset.
                    if (ms1ScanIndex >= 0 && ms1ScanIndex < ms1ScanNumbers.Length)
                    {
                        dataRow["MS scan number"] = ms1ScanNumbers[ms1ScanIndex];
                    }
                }
                // Each of these optional arrays may be empty or shorter than the row count.
                // Checking the length leaves the cell unset instead of throwing, so a 500-entry
                // injection time array fills only rows 0 to 499.
                if (ms2IonInjectionTimes.Length > 0)
                {
                    if (i < ms2IonInjectionTimes.Length)
                    {
                        dataRow["Ion injection time"] = BaseLib.Num.NumUtils.RoundSignificantDigits(ms2IonInjectionTimes[i], 5);
                    }
                }
                if (ms2BasepeakIntensities.Length > 0)
                {
                    if (i < ms2BasepeakIntensities.Length)
                    {
                        dataRow["Base peak intensity"] = BaseLib.Num.NumUtils.RoundSignificantDigits(ms2BasepeakIntensities[i], 5);
                    }
                }
                if (ms2Tic.Length > 0)
                {
                    if (i < ms2Tic.Length)
                    {
                        dataRow["Total ion current"] = BaseLib.Num.NumUtils.RoundSignificantDigits(ms2Tic[i], 5);
                    }
                }
                if (ms2ElapsedTimes.Length > 0)
                {
                    if (i < ms2ElapsedTimes.Length)
                    {
                        dataRow["Elapsed time"] = BaseLib.Num.NumUtils.RoundSignificantDigits(ms2ElapsedTimes[i], 5);
                    }
                }
                byte charge;
                double mz;
                byte precursorType;
                // Precursor info is looked up by scan number, the same value as ss, and returned
                // through the three out parameters.
                runLayer.GetPrecursorInfo(out charge, out mz, out precursorType, rawFileLayer.Ms2ScanNumbers[i]);
                int peakCount = msmsData.GetSpectrumPeakCountFromScanNumber(rawFileLayer.Ms2ScanNumbers[i]);
                dataRow["Filtered peaks"] = peakCount;
                dataRow["m/z"] = mz;
                // The m/z is converted to a neutral mass by subtracting one proton mass and
                // multiplying by the charge. For mz = 500.5 and charge 2 this gives (500.5 −
                // massProton) × 2. charge is a byte, so the NaN case applies only to charge 0.
                double mass = charge <= 0 ? Double.NaN : (mz - Molecule.massProton) * charge;
                dataRow["Mass"] = mass;
                dataRow["Charge"] = charge;
                string type;
                // Precursor type must be 0, 1 or 2. Any other value aborts filling the whole table for
                // this raw file rather than writing a row with an empty type.
                switch (precursorType)
                {
                    case 0: type = "MULTI"; break;
                    case 1: type = "ISO"; break;
                    case 2: type = "PEAK"; break;
                    default: throw new Exception("Never get here.");
                }
                dataRow["Type"] = type;
                // Uses the integer values as list positions. A value outside AllTypes or
                // AllMassAnalyzers throws and ends filling for this file.
                dataRow["Fragmentation"] = FragmentationType.AllTypes[ms2FragTypes[i]].Name;
                dataRow["Mass analyzer"] = MsmsMassAnalyzer.AllMassAnalyzers[ms2MassAnalyzers[i]].Name;
                // Unlike the optional arrays above, energies and summations are indexed without a
                // length check. They must have an entry for every row.
                dataRow["Collision energy"] = ms2Energies[i];
                dataRow["Summations"] = ms2Summations[i];
                // These defaults are set before the call so that a throwing IsIdentified still
                // leaves identified false and the placeholder branch below runs.
                string sequence = "";
                string modifiedSequence = "";
                string modifications = "";
                double score = 0;
                string[] proteins = new string[] { };
                bool identified = false;
                try
                {
                    // Any exception from the identification lookup is swallowed, and the scan is
                    // treated as unidentified.
                    identified = runLayer.IsIdentified(ss, out sequence, out modifiedSequence, out modifications, out score, proteinSet, out proteins);
                }
                catch (Exception) { }
                dataRow["Identified"] = identified ? "+" : "-";
                // rs, qs and bs are indexed without a null or length check. They must cover every
                // scan index.
                dataRow["Parent intensity fraction"] = rs[i];
                dataRow["Fraction of total spectrum"] = qs[i];
                dataRow["Base peak fraction"] = bs[i];
                // Only ccs is null-checked. ies, dis, fs and js are assumed to be present whenever
                // ccs is.
                if (ccs != null)
                {
                    dataRow["Precursor full scan number"] = ies[i];
                    dataRow["Precursor intensity"] = ccs[i];
                    dataRow["Precursor apex fraction"] = dis[i];
                    dataRow["Precursor apex offset"] = fs[i];
                    dataRow["Precursor apex offset time"] = js[i];
                }
                dataRow["Scan event number"] = ms2ScanEventNumbers[i];
                if (identified)
                {
                    // The hit is looked up by raw file name and scan number. A missing hit writes
                    // -1 even though the scan is identified.
                    MsmsHit msmsHit = combinedData.GetMsmsHit(mqpar, runLayer.RawFileName, ss);
                    dataRow["MS/MS IDs"] = (msmsHit != null) ? msmsHit.Id : -1;
                    dataRow["Sequence"] = sequence;
                    dataRow["Length"] = sequence.Length;
                    dataRow["Score"] = score;
                    dataRow["Modified sequence"] = modifiedSequence;
                    dataRow["Modifications"] = modifications;
                    // Protein identifiers are joined with ";" into one cell.
                    dataRow["Proteins"] = StringUtils.Concat(";", proteins);
                }
                else
                {
                    // for query reasons; otherwise the columns will not be of the right type
                    dataRow["MS/MS IDs"] = -1;
                    // The placeholders are a single space for text, -1 for IDs, 0 for length and
                    // NaN for score. Every row then holds a value of the column's kind.
                    dataRow["Sequence"] = " ";
                    dataRow["Length"] = 0;
                    dataRow["Score"] = Double.NaN;
                    dataRow["Modified sequence"] = " ";
                    dataRow["Modifications"] = " ";
                    dataRow["Proteins"] = " ";
                }

                // Every de novo field is read from Result[i] by scan index. The scores are rounded
                // to 5 significant digits, while the terminal masses are written unrounded.
                if (mqpar.deNovoSequencing)
                {
                    dataRow["DN Sequence"] = denovoIdentifications.Result[i].Sequence;
                    dataRow["DN Score"] = BaseLib.Num.NumUtils.RoundSignificantDigits(denovoIdentifications.Result[i].Score, 5);
                    dataRow["DN Normalized Score"] = BaseLib.Num.NumUtils.RoundSignificantDigits(denovoIdentifications.Result[i].NormalizedScore, 5);
                    dataRow["DN nterm mass"] = denovoIdentifications.Result[i].NtermMass;
                    dataRow["DN cterm mass"] = denovoIdentifications.Result[i].CtermMass;
                    dataRow["DN Sequence2"] = denovoIdentifications.Result[i].Sequence2;
                    dataRow["DN Score2"] = BaseLib.Num.NumUtils.RoundSignificantDigits(denovoIdentifications.Result[i].Score2, 5);
                    dataRow["DN Normalized Score2"] = BaseLib.Num.NumUtils.RoundSignificantDigits(denovoIdentifications.Result[i].NormalizedScore2, 5);
                    dataRow["DN nterm mass2"] = denovoIdentifications.Result[i].NtermMass2;
                    dataRow["DN cterm mass2"] = denovoIdentifications.Result[i].CtermMass2;
                    // The difference uses the unrounded scores. With Score 85.2 and Score2 60.7 it
                    // is 24.5.
                    dataRow["DN Score diff"] = denovoIdentifications.Result[i].Score - denovoIdentifications.Result[i].Score2;
                }

                if (mqpar.dependentPeptides)
                {
                    //try to find the scan number in the multi-dependend peptides
                    int index = multiDpi.GetRowByScanNumber(ss);
                    // A negative index means the scan is not in the multi set. A scan present in
                    // both sets gets only the multi values.
                    if (index >= 0)
                    {
                        // Mass and time differences are rounded to 8 and 4 decimals. Score and PEP
                        // are rounded to 5 significant digits.
                        dataRow["DP Mass Difference"] = Utils.Num.NumUtil.RoundDecimals(multiDpi.GetMassDifference(index), 8);
                        dataRow["DP Time Difference"] = Utils.Num.NumUtil.RoundDecimals(multiDpi.GetTimeDifference(index), 4);
                        dataRow["DP Score"] = BaseLib.Num.NumUtils.RoundSignificantDigits(multiDpi.GetScore(index), 5);
                        dataRow["DP PEP"] = BaseLib.Num.NumUtils.RoundSignificantDigits(multiDpi.GetPep(index), 5);
                        string baseSequence = multiDpi.GetBaseSequence(index);
                        double[] probabilities = multiDpi.GetProfile(index);
                        dataRow["DP Base Sequence"] = baseSequence;
                        // jj selects the entry of the probability profile written as DP Positional
                        // Probability. The positions in tmp are used only to build DP AA.
                        int jj = multiDpi.GetPosition(index);
                        int[] tmp = multiDpi.GetPositions(index);
                        // The set collects one residue letter per position, plus nterm for
                        // position 0 and cterm for the last position, with duplicates dropped. For
                        // base sequence "PEPTK" and positions {0, 4} it holds nterm, P, cterm and
                        // K. For positions {0, 2} the letter P is stored once.
                        var aasSet = new HashSet<string>();
                        foreach (int i2 in tmp)
                        {
                            if (i2 == 0)
                                aasSet.Add("nterm");
                            // In a one-residue base sequence, position 0 adds both nterm and
                            // cterm.
                            if (i2 == (baseSequence.Length - 1))
                                aasSet.Add("cterm");
                            aasSet.Add("" + baseSequence[i2]);
                        }
                        // The joined order follows the HashSet's enumeration, which is not
                        // guaranteed to match the order of the positions.
                        dataRow["DP AA"] = StringUtils.Concat(";", ArrayUtils.ToArray(aasSet));
                        dataRow["DP Positional Probability"] = BaseLib.Num.NumUtils.RoundSignificantDigits(probabilities[jj], 7);
                        // The probability string is built by AllPeptidesTable.GetProbabilityString
                        // from the same base sequence and profile.
                        dataRow["DP Probabilities"] = AllPeptidesTable.GetProbabilityString(baseSequence, probabilities);
                        dataRow["DP Base Scan Number"] = multiDpi.GetBaseScanNumber(index);
                        dataRow["DP Mod Scan Number"] = multiDpi.GetModScanNumber(index);
                        dataRow["DP Proteins"] = StringUtils.Concat(";", multiDpi.GetProteinIds(combinedData, index, proteinSet));
                        if (hasGeneNames)
                        {
                            dataRow["DP Gene Names"] = StringUtils.Concat(";", multiDpi.GetGeneNames(combinedData, index, proteinSet));
                        }
                        if (hasProteinNames)
                        {
                            dataRow["DP Protein Names"] = StringUtils.Concat(";", multiDpi.GetProteinNames(combinedData, index, proteinSet));
                        }
                        // Only decoys get a value ("+"). For other scans the cell is left unset
                        // rather than set to "-".
                        if (multiDpi.GetDecoy(index))
                            dataRow["DP Decoy"] = "+";
                        // The cluster index is written as the string returned by
                        // IntToStringLeadingZeroes with 6 as its second argument. It is not stored
                        // as a number.
                        dataRow["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(multiDpi.GetClusterIndex(index), 6);
                        // The cluster mass and its SD go through TableUtils.SetDouble with 9 and 8
                        // as the last argument, instead of direct assignment.
                        TableUtils.SetDouble(dataRow, "DP Cluster Mass", multiDpi.GetClusterMass(index), 9);
                        TableUtils.SetDouble(dataRow, "DP Cluster Mass SD", multiDpi.GetClusterMassError(index), 8);
                        // Total is the sum of the two sizes. A forward size of 12 and a reverse
                        // size of 3 give 15.
                        dataRow["DP Cluster Size Total"] = multiDpi.GetForwardClusterSize(index) + multiDpi.GetReverseClusterSize(index);
                        dataRow["DP Cluster Size Forward"] = multiDpi.GetForwardClusterSize(index);
                        dataRow["DP Cluster Size Reverse"] = multiDpi.GetReverseClusterSize(index);
                        dataRow["DP Modification"] = multiDpi.GetModName(index);
                        dataRow["DP Peptide Length Difference"] = multiDpi.GetPepLengthDifference(index);
                    }
                    else
                    {
                        // The iso fallback repeats the multi branch field by field. Any change to
                        // one branch must be made to the other, or the same columns will be filled
                        // differently depending on which set matched.
                        index = isoDpi.GetRowByScanNumber(ss);
                        if (index >= 0)
                        {
                            dataRow["DP Mass Difference"] = Utils.Num.NumUtil.RoundDecimals(isoDpi.GetMassDifference(index), 8);
                            dataRow["DP Time Difference"] = Utils.Num.NumUtil.RoundDecimals(isoDpi.GetTimeDifference(index), 4);
                            dataRow["DP Score"] = BaseLib.Num.NumUtils.RoundSignificantDigits(isoDpi.GetScore(index), 5);
                            dataRow["DP PEP"] = BaseLib.Num.NumUtils.RoundSignificantDigits(isoDpi.GetPep(index), 5);
                            string baseSequence = isoDpi.GetBaseSequence(index);
                            double[] probabilities = isoDpi.GetProfile(index);
                            dataRow["DP Base Sequence"] = baseSequence;
                            int jj = isoDpi.GetPosition(index);
                            int[] tmp = isoDpi.GetPositions(index);
                            var aasSet = new HashSet<string>();
                            foreach (int i2 in tmp)
                            {
                                if (i2 == 0)
                                    aasSet.Add("nterm");
                                if (i2 == (baseSequence.Length - 1))
                                    aasSet.Add("cterm");
                                aasSet.Add("" + baseSequence[i2]);
                            }
                            dataRow["DP AA"] = StringUtils.Concat(";", ArrayUtils.ToArray(aasSet));
                            dataRow["DP Positional Probability"] = BaseLib.Num.NumUtils.RoundSignificantDigits(probabilities[jj], 7);
                            dataRow["DP Probabilities"] = AllPeptidesTable.GetProbabilityString(baseSequence, probabilities);
                            dataRow["DP Base Scan Number"] = isoDpi.GetBaseScanNumber(index);
                            dataRow["DP Mod Scan Number"] = isoDpi.GetModScanNumber(index);
                            dataRow["DP Proteins"] = StringUtils.Concat(";", isoDpi.GetProteinIds(combinedData, index, proteinSet));
                            if (hasGeneNames)
                            {
                                dataRow["DP Gene Names"] = StringUtils.Concat(";", isoDpi.GetGeneNames(combinedData, index, proteinSet));
                            }
                            if (hasProteinNames)
                            {
                                dataRow["DP Protein Names"] = StringUtils.Concat(";", isoDpi.GetProteinNames(combinedData, index, proteinSet));
                            }
                            if (isoDpi.GetDecoy(index))
                                dataRow["DP Decoy"] = "+";
                            dataRow["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(isoDpi.GetClusterIndex(index), 6);
                            TableUtils.SetDouble(dataRow, "DP Cluster Mass", isoDpi.GetClusterMass(index), 9);
                            TableUtils.SetDouble(dataRow, "DP Cluster Mass SD", isoDpi.GetClusterMassError(index), 8);
                            dataRow["DP Cluster Size Total"] = isoDpi.GetForwardClusterSize(index) + isoDpi.GetReverseClusterSize(index);
                            dataRow["DP Cluster Size Forward"] = isoDpi.GetForwardClusterSize(index);
                            dataRow["DP Cluster Size Reverse"] = isoDpi.GetReverseClusterSize(index);
                            dataRow["DP Modification"] = isoDpi.GetModName(index);
                            dataRow["DP Peptide Length Difference"] = isoDpi.GetPepLengthDifference(index);
                        }
                    }
                }

                double intensCompFactor;
                double ctcdComp;
                double rawOvFtT;
                float agcFill;
                // Diagnostic data is fetched by scan index i, unlike the precursor info, which is
                // fetched by scan number.
                runLayer.RawFileLayer.GetMs2DiagnosticData(i, out intensCompFactor, out ctcdComp, out rawOvFtT, out agcFill);
                dataRow["Intens Comp Factor"] = intensCompFactor;
                dataRow["CTCD Comp"] = ctcdComp;
                dataRow["RawOvFtT"] = rawOvFtT;
                dataRow["AGC Fill"] = agcFill;

                // Writes the fraction only when the sentinel was replaced, which matches when
                // CreateColumns added the column.
                if (!(fraction == short.MaxValue))
                {
                    dataRow["Fraction"] = fraction;
                }
                foreach (string textColumnName in textColumnNames)
                {
                    // Every row of this raw file gets the same experiment value.
                    dataRow[textColumnName] = textColumnValues[textColumnName];
                }
                // The row is added only after all its cells are set. A throw earlier in the
                // iteration, such as from an unknown precursor type, means this row is never
                // added.
                table.AddRow(dataRow);
            }
            // Disposes the run and its layers after the last row. It is reached only if the loop
            // finishes without throwing.
            run.DeepDispose();
        }
    }
}
