using System;
using System.Collections.Generic;
using System.Text;
using BaseLib.Forms.Table;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Dependent;
using ObdaLio.Features;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Util;
using Utils.Num;
using DataRow2 = BaseLib.Forms.Table.DataRow2;

namespace ObdaLio.Table
{
    /// <summary>
    /// A virtual table whose row count comes from the combined data up front; each row is fetched
    /// on demand by index.
    /// </summary>
    public class AllPeptidesTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;

        public AllPeptidesTable(string name, CombinedData cdata) : base(name, "", cdata.GetAllPeptideCount())
        {
            combinedData = cdata;
        }


        public override object[] GetRowData(int row)
        {
            return combinedData.GetAllPeptideTableRow(row);
        }

        /// <summary>
        /// Column order and presence depend on the maximum multiplicity and the search options. The
        /// fill methods write by column name, so every name they use must be added here under the
        /// same conditions.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData cdata, AminoAcid[] allAas, DorleRaParams mqpar)
        {
            bool hasProteinNames = cdata.HasProteinNames;
            bool hasGeneNames = cdata.HasGeneNames;
            table.AddColumn("Raw file", 120, ColumnType.String, 
                "Name of the raw file the spectral data was extracted from.");
            table.AddColumn("Type", 120, ColumnType.String, 
                "The type of detection for the peptide. SILAC – A SILAC pair was detected.\n" +
                "ISO – An isotope pattern was detected.");
            table.AddColumn("Charge", 70, ColumnType.Integer,
                "The charge state of the peptide.");
            table.AddColumn("m/z", 70, ColumnType.Double, 
                "The mass divided by the charge of the charged peptide.");
            table.AddColumn("Mass", 70, ColumnType.Double, 
                "The mass of the neutral peptide ((m/z-proton) * charge).");
            table.AddColumn("Uncalibrated m/z", 70, ColumnType.Double, 
                "m/z before recalibrations have been applied.");
            table.AddColumn("Resolution", 70, ColumnType.Double, 
                "The resolution of the peak detected for the peptide measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Number of data points", 70, ColumnType.Integer, 
                "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Integer,
                "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Integer,
                "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("PIF", 70, ColumnType.Double,
                "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Mass fractional part", 70, ColumnType.Double,
                "The values after the radix point (ie value - floor(value)).");
            table.AddColumn("Mass deficit", 70, ColumnType.Double,
                "Empirically derived deviation measure to the next nearest integer scaled to center around 0. Can be used to visually detect contaminants in a plot setting Mass against this value.\n\n" +
                "m*a+b – round(m*a+b)\n" +
                "m: the peptide mass\n" +
                "a: 0.999555\n" +
                "b: -0.10");
            table.AddColumn("Mass precision [ppm]", 70, ColumnType.Double,
                "The precision of the mass detection of the peptide in parts-per-million.");

            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 3:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 2", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
            }

            table.AddColumn("Retention time", 70, ColumnType.Double,
                "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Retention Length", 70, ColumnType.Double,
                "The total retention time width of the peak (last timepoint – first timepoint) in seconds.");
            table.AddColumn("Retention Length (FWHM)", 70, ColumnType.Double,
                "The full width at half maximum value retention time width of the peak in seconds.");
            table.AddColumn("Min scan number", 70, ColumnType.Integer,
                "The first scan-number at which the peak was encountered.");
            table.AddColumn("Max scan number", 70, ColumnType.Integer,
                "The last scan-number at which the peak was encountered.");

            table.AddColumn("Identified", 50, ColumnType.String,
                "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ no identification was made.");
            table.AddColumn("MS/MS IDs", 50, ColumnType.Integer,
                 "Unique identifier linking this identification to the MS/MS scans.");
            table.AddColumn("Sequence", 200, ColumnType.String,
                 "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 80, ColumnType.Integer, 
                "The length of the sequence stored in the column “Sequence”.");
            table.AddColumn("Modifications", 120, ColumnType.String,
                "Post-translational modifications contained within the sequence. When no modifications exist, this is set to ‘unmodified’.\n\n" +
                "Note: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Modified sequence", 200, ColumnType.String,
                 "Sequence representation of the peptide including location(s) of modified AAs.\n\n" +
                 "Note: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Proteins", 120, ColumnType.String,
                 "Identifiers of proteins this peptide is associated with.\n\n" +
                 "Note: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Score", 80, ColumnType.Double,
                 "The score of the identification (higher is better).\n\n" +
                 "Note: This column only set when this MS/MS spectrum has been identified.");

            // The count columns are added in allAas order, which the multiplet rows rely on when
            // indexing AaCounts.
            if (cdata.MaxMultiplicity > 1)
            {
                foreach (AminoAcid aa in allAas)
                {
                    table.AddColumn(aa.Abbreviation + " Count", 70, ColumnType.Integer,
                        "The number of instances of " + aa.Abbreviation + 
                        " contained within the sequence. The value for this can reliably be determined in the case of SILAC partners, based on the distance between the partners. These counts are used to solidify the peptide identification process.");
                }
            }

            switch (cdata.MaxMultiplicity)
            {
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                        "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                        "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.Double,
                        "The ratio between two medium and light multiplet members.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double,
                        "Normalized ratio between two medium and light multiplet members. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                        "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                        "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/M", 70, ColumnType.Double,
                        "The ratio between two heavy and medium multiplet members.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double,
                        "Normalized ratio between two heavy and medium multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
            }

            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    break;
            }

            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensities", 70, ColumnType.String,
                        "The intensity values of the isotopes.");
                    break;
                case 2:
                    table.AddColumn("Intensities L", 70, ColumnType.String,
                        "The intensity values of the light SILAC partner isotopes.");
                    table.AddColumn("Intensities H", 70, ColumnType.String,
                         "The intensity values of the heavy SILAC partner isotopes.");
                    break;
                case 3:
                    table.AddColumn("Intensities L", 70, ColumnType.String,
                        "The intensity values of the light SILAC partner isotopes.");
                    table.AddColumn("Intensities M", 70, ColumnType.String,
                         "The intensity values of the medium SILAC partner isotopes.");
                    table.AddColumn("Intensities H", 70, ColumnType.String,
                         "The intensity values of the heavy SILAC partner isotopes.");
                    break;
            }

            table.AddColumn("MS/MS Count", 50, ColumnType.Integer,
                "The number of MS/MS spectra recorded for the peptide.");
            table.AddColumn("MSMS Scan Numbers", 70, ColumnType.String,
                "The scan numbers where the MS/MS spectra were recorded.");
            if (cdata.MaxMultiplicity > 1)
            {
                table.AddColumn("MSMS SILAC States", 70, ColumnType.String,
                    "The SILAC partner detected for the peptide. The value 0 is always the light partner. In the case of double SILAC labeling 1 is the heavy partner. In the case of triple SILAC labeling 1 is the medium and 2 the heavy partner.");
            }
            table.AddColumn("MSMS Isotope Indices", 70, ColumnType.String,
                "Indices of the isotopic peaks that the MS/MS spectra reside on. A value of 0 corresponds to the monoisotopic peak.");

            if (mqpar.dependentPeptides)
            {
                table.AddColumn("DP Mass Difference", 70, ColumnType.Double, "");
                table.AddColumn("DP Time Difference", 70, ColumnType.Double, "");
                table.AddColumn("DP Score", 70, ColumnType.Double, "");
                table.AddColumn("DP PEP", 70, ColumnType.Double, "");
                table.AddColumn("DP Positional Probability", 70, ColumnType.Double, "");
                table.AddColumn("DP Base Sequence", 70, ColumnType.String, "");
                table.AddColumn("DP Probabilities", 70, ColumnType.String, "");
                table.AddColumn("DP AA", 70, ColumnType.String, "");
                table.AddColumn("DP Base Scan Number", 70, ColumnType.Integer, "");
                table.AddColumn("DP Mod Scan Number", 70, ColumnType.Integer, "");
                table.AddColumn("DP Decoy", 70, ColumnType.String, "");
                table.AddColumn("DP Proteins", 100, ColumnType.String, "");
                table.AddColumn("DP Cluster Index", 70, ColumnType.Integer, "");
                table.AddColumn("DP Cluster Mass", 70, ColumnType.Double, "");
                table.AddColumn("DP Cluster Mass SD", 70, ColumnType.Double, "");
                table.AddColumn("DP Cluster Size Total", 70, ColumnType.Integer, "");
                table.AddColumn("DP Cluster Size Forward", 70, ColumnType.Integer, "");
                table.AddColumn("DP Cluster Size Reverse", 70, ColumnType.Integer, "");
                table.AddColumn("DP Modification", 70, ColumnType.String, "");
                table.AddColumn("DP Peptide Length Difference", 70, ColumnType.Integer, "");

                if (hasGeneNames)
                {
                    table.AddColumn("DP Gene Names", 80, ColumnType.String, "");
                }
                if (hasProteinNames)
                {
                    table.AddColumn("DP Protein Names", 80, ColumnType.String, "");
                }

                switch (cdata.MaxMultiplicity)
                {
                    case 1:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "");
                        break;
                    case 2:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "");
                        break;
                    case 3:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio M/L", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio M/L Normalized", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio H/M", 70, ColumnType.Double, "");
                        table.AddColumn("DP Base Ratio H/M Normalized", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy M", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "");
                        break;
                }
            }
            if (mqpar.massDifferenceSearch)
            {
                table.AddColumn("MD modification", 70, ColumnType.String, "");
                table.AddColumn("MD mass error", 70, ColumnType.Double, "");
                table.AddColumn("MD time difference", 70, ColumnType.Double, "");
                table.AddColumn("MD sequence", 70, ColumnType.String, "");
                table.AddColumn("MD base scan number", 70, ColumnType.Integer, "");
                table.AddColumn("MD proteins", 100, ColumnType.String, "");

                if (hasGeneNames)
                {
                    table.AddColumn("MD gene names", 80, ColumnType.String, "");
                }
                if (hasProteinNames)
                {
                    table.AddColumn("MD protein names", 80, ColumnType.String, "");
                }
            }
            if (mqpar.showCentroidMassDifferences)
            {
                table.AddColumn("Centroid mass differences [Da]", 70, ColumnType.Double, "");
                table.AddColumn("Centroid mass differences [ppm]", 70, ColumnType.Double, "");
            }
            if (mqpar.showIsotopeMassDifferences)
            {
                table.AddColumn("Isotope mass differences [Da]", 70, ColumnType.Double, "");
                table.AddColumn("Isotope mass differences [ppm]", 70, ColumnType.Double, "");
            }
        }

        /// <summary>
        /// Builds rows in two passes over the same raw file. The first pass adds one MULTI row per
        /// multiplet. The second pass adds one ISO row per isotope cluster that is not part of a
        /// multiplet and has at least one MS/MS scan.
        /// </summary>
        internal static void FillTable(IDataTable table, string rawFile, bool reQuantify, CombinedData combinedData,
            ProteinSet proteinSet, DorleRaParams mqpar, GroupParams param)
        {
            Run r = new Run(rawFile);
            RunLayer run = r.GetPosLayer();
            PeakListLayer peakList = run.PeakListLayer;
            AminoAcid[] allAas = param.GetAllAas();

            DependentIdentifications dpi = run.MultiDpi;
            MassDiffIdentifications mdi = run.MassDiffIdentifications;
            bool isRecal = peakList.IsRecalibrated;
            ReQuantResult result = run.ReQuantResult;
            for (int iMul = 0; iMul < peakList.MultipletCount; iMul++)
            {
                DataRow2 row = table.NewRow();
                FillAllPeptideTableRowMulti(iMul, row, peakList, param, run, dpi, mdi, combinedData, 
                    isRecal, allAas, result, reQuantify, proteinSet, mqpar);
                table.AddRow(row);
            }
            // The first Run is disposed and the file is reopened before the isotope pass. isRecal
            // is still taken from the first load.
            r.DeepDispose();

            r = new Run(rawFile);
            run = r.GetPosLayer();
            peakList = run.PeakListLayer;
            result = run.ReQuantResult;
            DependentIdentifications isoDpi = run.IsoDpi;
            for (int iIso = 0; iIso < peakList.IsotopeClusterCount; iIso++)
            {
                IsotopeCluster ic = peakList.GetIsotopeCluster(iIso);
                // Clusters that belong to a multiplet are skipped here, because their multiplet
                // already produced a row in the first pass.
                if (ic.MultipletIndex > -1)
                {
                    continue;
                }
                IList<int> a = peakList.GetMsmsIdsForIsotopeCluster(iIso);
                // Isotope clusters with no MS/MS scan get no row.
                if (a.Count > 0)
                {
                    DataRow2 row = table.NewRow();
                    FillAllPeptideTableRowIso(iIso, row, peakList, param, run, result, reQuantify, 
                        isoDpi, combinedData, isRecal, proteinSet, mqpar);
                    table.AddRow(row);
                }
            }
            r.DeepDispose();
        }

        /// <summary>
        /// Fills one ISO row from a single isotope cluster. Resolution, FWHM length and the
        /// max-intensity m/z cells are NaN because a lone cluster has no such values. Sequence and
        /// identification cells are not set here.
        /// </summary>
        private static void FillAllPeptideTableRowIso(int pepIndex, DataRow2 row, PeakListLayer peakList,
            GroupParams param, RunLayer run, ReQuantResult reQuantResult, bool reQuantify,
            DependentIdentifications dpi, CombinedData cdata, bool isRecal, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            bool onBased = mqpar.useNormRatiosForOccupancy;
            bool hasGeneNames = cdata.HasGeneNames;
            bool hasProteinNames = cdata.HasProteinNames;
            IsotopeCluster ic = peakList.GetIsotopeCluster(pepIndex);

            PeakListLayer pl = peakList;
            // The one-element index arrays let the multiplet-style mass estimate run on a single
            // cluster, starting at its isotope pattern start.
            int[] mIndex = {pepIndex};
            int[] isoPatternStart = {ic.IsotopePatternStart};
            int totalDatapoints;
            int totalScans;
            int totalIso;
            double[] massShifts = new double[1];
            double mass = pl.GetMassEstimate(mIndex, isoPatternStart, massShifts, out totalDatapoints, out totalScans,
                out totalIso);
            byte multiplicity = param.multiplicity;
            int charge = ic.Charge;
            // The neutral mass is converted back to m/z by adding a proton mass per charge. For
            // example, mass 1000 at charge 2 gives 500 + 1.00728.
            double mz = mass/charge + Molecule.massProton;
            row["Raw file"] = run.RawFileName;
            row["Type"] = "ISO";
            row["Mass"] = mass.RoundSignificantDigits(8);
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Number of data points"] = totalDatapoints;
            row["Number of scans"] = totalScans;
            row["Number of isotopic peaks"] = totalIso;
            row["Resolution"] = double.NaN;
            row["Mass fractional part"] = (mass - Math.Floor(mass)).RoundDecimals(6);
            row["m/z"] = mz.RoundSignificantDigits(8);
            double massError = ic.GetMassError(peakList.MassErrorNormalization, mass);
            // Mass precision is written only when the peak list is recalibrated; otherwise the
            // cell stays empty. For example, an error of 0.001 Da at mass 1000 gives 1 ppm.
            if (isRecal)
            {
                row["Mass precision [ppm]"] = (massError / mass * 1e6).RoundDecimals(6);
            }

            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    row["Max intensity m/z 0"] = double.NaN;
                    break;
                case 2:
                    row["Max intensity m/z 0"] = double.NaN;
                    row["Max intensity m/z 1"] = double.NaN;
                    break;
                case 3:
                    row["Max intensity m/z 0"] = double.NaN;
                    row["Max intensity m/z 1"] = double.NaN;
                    row["Max intensity m/z 2"] = double.NaN;
                    break;
            }

            row["Charge"] = charge;
            row["Retention time"] = ((double)ic.RetentionTime).RoundDecimals(3);
            // The retention-time length is multiplied by 60 to turn minutes into seconds, matching
            // the column description. For example, 0.25 min becomes 15 s.
            row["Retention Length"] = ((double)(ic.RetentionTimeLength*60f)).RoundDecimals(3);
            row["Retention Length (FWHM)"] = double.NaN;

            int firstMs1 = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMin);
            int lastMs1 = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMax);
            int[] ms1Sn = run.RawFileLayer.Ms1ScanNumbers;
            // A retention time can map outside the MS1 scan array, so a scan number is written
            // only for an index inside the bounds.
            if (firstMs1 >= 0 && firstMs1 < ms1Sn.Length)
            {
                row["Min scan number"] = ms1Sn[firstMs1];
            }
            if (lastMs1 >= 0 && lastMs1 < ms1Sn.Length)
            {
                row["Max scan number"] = ms1Sn[lastMs1];
            }

            // The summed Intensity column is filled from the cluster only with one label. With
            // more labels the ratio and intensity cells are filled only when requantification is
            // on and the result holds this cluster; otherwise they stay empty.
            if (multiplicity == 1)
            {
                double intens0 = peakList.GetIsotopeCluster(pepIndex).Intensity;
                TableUtils.SetDouble(row, "Intensity", intens0, 5);
            }
            if (multiplicity != 1 && reQuantify)
            {
                if (multiplicity == 2)
                {
                    if (reQuantResult.ContainsIsotopeIndex(pepIndex))
                    {
                        float ratio = reQuantResult.GetRatios(pepIndex)[0];
                        float ratioNorm = reQuantResult.GetNormalizedRatios(pepIndex)[0];
                        float[] intensitiesRq = reQuantResult.GetIntensities(pepIndex);
                        double intensity0 = intensitiesRq[0];
                        double intensity1 = intensitiesRq[1];
                        TableUtils.SetDouble(row, "Ratio H/L", ratio, 5);
                        TableUtils.SetDouble(row, "Ratio H/L normalized", ratioNorm, 5);
                        TableUtils.SetDouble(row, "Intensity L", intensity0, 5);
                        TableUtils.SetDouble(row, "Intensity H", intensity1, 5);
                        TableUtils.SetDouble(row, "Intensity", intensity0 + intensity1, 5);
                    }
                }
                if (multiplicity == 3)
                {
                    if (reQuantResult.ContainsIsotopeIndex(pepIndex))
                    {
                        float[] ratios = reQuantResult.GetRatios(pepIndex);
                        float mlRatio = ratios[0];
                        float hlRatio = ratios[1];
                        float hmRatio = ratios[2];
                        float[] ratiosNorm = reQuantResult.GetNormalizedRatios(pepIndex);
                        float mlRatioNorm = ratiosNorm[0];
                        float hlRatioNorm = ratiosNorm[1];
                        float hmRatioNorm = ratiosNorm[2];
                        float[] intensitiesRq = reQuantResult.GetIntensities(pepIndex);
                        float intensity0 = intensitiesRq[0];
                        float intensity1 = intensitiesRq[1];
                        float intensity2 = intensitiesRq[2];
                        TableUtils.SetDouble(row, "Ratio M/L", mlRatio, 5);
                        TableUtils.SetDouble(row, "Ratio M/L normalized", mlRatioNorm, 5);
                        TableUtils.SetDouble(row, "Ratio H/L", hlRatio, 5);
                        TableUtils.SetDouble(row, "Ratio H/L normalized", hlRatioNorm, 5);
                        TableUtils.SetDouble(row, "Ratio H/M", hmRatio, 5);
                        TableUtils.SetDouble(row, "Ratio H/M normalized", hmRatioNorm, 5);
                        TableUtils.SetDouble(row, "Intensity L", intensity0, 5);
                        TableUtils.SetDouble(row, "Intensity M", intensity1, 5);
                        TableUtils.SetDouble(row, "Intensity H", intensity2, 5);
                        TableUtils.SetDouble(row, "Intensity", intensity0 + intensity1 + intensity2, 5);
                    }
                }
            }

            IList<int> msmsIds = peakList.GetMsmsIdsForIsotopeCluster(pepIndex);
            if (msmsIds != null && msmsIds.Count > 0)
            {
                int[] ms2Sn = new int[msmsIds.Count];
                int[] iso = new int[msmsIds.Count];
                for (int i = 0; i < msmsIds.Count; i++)
                {
                    int ms2 = peakList.Ms2ScanNumbers[msmsIds[i]];
                    ms2Sn[i] = ms2;
                    // As in the multiplet path, the isotope index is the position of the scan's
                    // matched peak in the cluster, counted from the cluster's isotope pattern start.
                    iso[i] = ic.IsotopePatternStart + Array.IndexOf(ic.Members, peakList.GetPeakIndexForMsmsScanNumber(ms2));
                }
                row["MS/MS Count"] = msmsIds.Count;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", ms2Sn);
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", iso);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }

            //dependent peptides
            if (mqpar.dependentPeptides)
            {
                // A negative row means no dependent-peptide hit for this index, and all DP cells
                // are left empty.
                int row2 = dpi.GetRowBySilIsoIndex(pepIndex);
                if (row2 >= 0)
                {
                    row["DP Mass Difference"] = dpi.GetMassDifference(row2).RoundDecimals(7);
                    row["DP Time Difference"] = dpi.GetTimeDifference(row2).RoundDecimals(4);
                    row["DP Score"] = dpi.GetScore(row2).RoundSignificantDigits(5);
                    row["DP PEP"] = dpi.GetPep(row2).RoundSignificantDigits(5);
                    string baseSequence = dpi.GetBaseSequence(row2);
                    double[] profile = dpi.GetProfile(row2);
                    row["DP Base Sequence"] = baseSequence;
                    int pos = dpi.GetPosition(row2);
                    int[] positions = dpi.GetPositions(row2);
                    HashSet<string> modPosAas = new HashSet<string>();
                    // A position can add the residue letter and also nterm or cterm. The set
                    // removes duplicates when several positions share a residue. For example,
                    // positions {0,3} on "PEPTK" give P, nterm and T.
                    foreach (int p in positions)
                    {
                        if (p == 0) modPosAas.Add("nterm");
                        if (p == baseSequence.Length - 1) modPosAas.Add("cterm");
                        modPosAas.Add("" + baseSequence[p]);
                    }
                    row["DP AA"] = StringUtils.Concat(";", ArrayUtils.ToArray(modPosAas));
                    row["DP Positional Probability"] = profile[pos].RoundSignificantDigits(7);
                    row["DP Probabilities"] = GetProbabilityString(baseSequence, profile);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(row2);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(row2);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(cdata, row2, proteinSet));
                    if (hasGeneNames)
                    {
                        row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(cdata, row2, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(cdata, row2, proteinSet));
                    }
                    if (dpi.GetDecoy(row2))
                    {
                        row["DP Decoy"] = "+";
                    }
                    // The cluster index is padded to six digits, so 42 becomes "000042" and the
                    // values sort as text.
                    row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(dpi.GetClusterIndex(row2), 6);
                    TableUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(row2), 8);
                    TableUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(row2), 8);
                    // The total is forward plus reverse cluster size, so it always equals the sum
                    // of the two columns that follow.
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(row2) + dpi.GetReverseClusterSize(row2);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(row2);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(row2);
                    row["DP Modification"] = dpi.GetModName(row2);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(row2);

                    int baseScanNum = dpi.GetBaseScanNumber(row2);
                    int modScanNum = dpi.GetModScanNumber(row2);
                    // Base and modified intensities are found by scan number. For a scan with no
                    // feature they can be all zero, and the mod/base ratio then gives NaN or
                    // infinity.
                    float[] intensitiesBase = GetIntensities(baseScanNum, peakList, param, reQuantify, reQuantResult, run,
                        out float[] ratiosBase, out float[] normalizedRatiosBase);
                    float[] intensitiesMod = GetIntensities(modScanNum, peakList, param, reQuantify, reQuantResult, run,
                        out float[] ratiosMod, out float[] normalizedRatiosMod);

                    switch (param.multiplicity)
                    {
                        case 1:
                            row["DP Ratio mod/base"] = intensitiesMod[0]/intensitiesBase[0];
                            break;
                        case 2:
                            dpi.GetProteinRatio(cdata, out float pHlRatio, out float pHlRatioNorm, 1, 0, row2,
                                proteinSet, mqpar);
                            // onBased picks normalized or raw ratios for the modified peptide, the
                            // base peptide and the protein together, so all three are on the same
                            // scale.
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[0] : ratiosMod[0],
                                onBased ? normalizedRatiosBase[0] : ratiosBase[0],
                                onBased ? pHlRatioNorm : pHlRatio, out double hOcc, out double lOcc);
                            row["DP Ratio mod/base"] = (intensitiesMod[0]+intensitiesMod[1])/
                                                       (intensitiesBase[0] + intensitiesBase[1]);
                            row["DP Base Ratio H/L"] = ratiosBase[0];
                            row["DP Base Ratio H/L Normalized"] = normalizedRatiosBase[0];
                            row["DP Occupancy L"] = lOcc;
                            row["DP Occupancy H"] = hOcc;
                            break;
                        case 3:
                            // The three protein ratios are M/L (1,0), H/L (2,0) and H/M (2,1).
                            // They line up with index 0, 1 and 2 of the peptide ratio arrays.
                            float[] pRatio = new float[3], pRatioNorm = new float[3];
                            dpi.GetProteinRatio(cdata, out pRatio[0], out pRatioNorm[0], 1, 0, row2, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out pRatio[1], out pRatioNorm[1], 2, 0, row2, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out pRatio[2], out pRatioNorm[2], 2, 1, row2, proteinSet, mqpar);
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[0] : ratiosMod[0],
                                onBased ? normalizedRatiosBase[0] : ratiosBase[0],
                                onBased ? pRatioNorm[0] : pRatio[0], out double mOccML, out double lOccML);
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[1] : ratiosMod[1],
                                onBased ? normalizedRatiosBase[1] : ratiosBase[1],
                                onBased ? pRatioNorm[1] : pRatio[1], out double hOccHL, out double lOccHL);
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[2] : ratiosMod[2],
                                onBased ? normalizedRatiosBase[2] : ratiosBase[2],
                                onBased ? pRatioNorm[2] : pRatio[2], out double hOccHM, out double mOccHM);
                            row["DP Ratio mod/base"] = (intensitiesMod[0]+intensitiesMod[1]+intensitiesMod[2])/
                                                       (intensitiesBase[0] + intensitiesBase[1] + intensitiesBase[2]);
                            row["DP Base Ratio M/L"] = ratiosBase[0];
                            row["DP Base Ratio M/L Normalized"] = normalizedRatiosBase[0];
                            row["DP Base Ratio H/L"] = ratiosBase[1];
                            row["DP Base Ratio H/L Normalized"] = normalizedRatiosBase[1];
                            row["DP Base Ratio H/M"] = ratiosBase[2];
                            row["DP Base Ratio H/M Normalized"] = normalizedRatiosBase[2];
                            // Each label's occupancy is the average of its two pairwise estimates.
                            // For example, L comes from M/L and H/L.
                            row["DP Occupancy L"] = SiteTable.AvOcc(lOccML, lOccHL);
                            row["DP Occupancy M"] = SiteTable.AvOcc(mOccML, mOccHM);
                            row["DP Occupancy H"] = SiteTable.AvOcc(hOccHL, hOccHM);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills one MULTI row from a multiplet. The best-scoring MS/MS scan supplies the
        /// identification, and the optional DP, MD and mass-difference blocks follow.
        /// </summary>
        private static void FillAllPeptideTableRowMulti(int pepIndex, DataRow2 row, PeakListLayer peakList,
            GroupParams param, RunLayer run, DependentIdentifications dpi, MassDiffIdentifications mdi,
            CombinedData cdata, bool isRecal, IList<AminoAcid> allAas, ReQuantResult reQuantResult, bool reQuantify,
            ProteinSet proteinSet, DorleRaParams mqpar)
        {
            bool onBased = mqpar.useNormRatiosForOccupancy;
            bool hasGeneNames = cdata.HasGeneNames;
            bool hasProteinNames = cdata.HasProteinNames;
            Multiplet multiplet = peakList.GetMultiplet(pepIndex);
            // The first isotope cluster's index is used for the PIF lookup.
            int indFistIso = multiplet.IsotopeClusterIndices[0];
            double mass = multiplet.MassUnchecked;
            double massUncalibrated = multiplet.UncalibratedMass;
            int charge = peakList.GetMultipletCharge(pepIndex);
            double mz = mass/charge + Molecule.massProton;
            // The uncalibrated m/z is found the same way as the calibrated one, from the
            // uncalibrated mass.
            double uncalMz = massUncalibrated/charge + Molecule.massProton;
            row["Raw file"] = run.RawFileName;
            row["Type"] = "MULTI";
            row["Mass"] = mass.RoundSignificantDigits(8);
            row["Number of data points"] = multiplet.Npoints;
            row["Number of scans"] = multiplet.Nscans;
            row["Number of isotopic peaks"] = multiplet.Niso;
            row["Resolution"] = multiplet.Resolution;
            if (peakList.IntensityFractionsMs != null)
            {
                row["PIF"] = peakList.IntensityFractionsMs[indFistIso];
            }
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Mass fractional part"] = (mass - Math.Floor(mass)).RoundDecimals(6);
            row["m/z"] = mz.RoundSignificantDigits(8);
            row["Uncalibrated m/z"] = uncalMz.RoundSignificantDigits(8);
            double massError = multiplet.GetMassError(peakList.MassErrorNormalization);
            if (isRecal)
            {
                row["Mass precision [ppm]"] = (massError / mass * 1e6).RoundDecimals(6);
            }

            int firstMs1 = run.RawFileLayer.GetMs1IndexFromRt(multiplet.RetentionTimeMin);
            int lastMs1 = run.RawFileLayer.GetMs1IndexFromRt(multiplet.RetentionTimeMax);
            int[] ms1Sn = run.RawFileLayer.Ms1ScanNumbers;
            int[] ms2Sn = run.RawFileLayer.Ms2ScanNumbers;
            if (firstMs1 >= 0 && firstMs1 < ms1Sn.Length)
            {
                row["Min scan number"] = ms1Sn[firstMs1];
            }
            if (lastMs1 >= 0 && lastMs1 < ms1Sn.Length)
            {
                row["Max scan number"] = ms1Sn[lastMs1];
            }

            // A multiplet can carry fewer highest-peak m/z values than the table's maximum
            // multiplicity, so the extra slots are written only when present.
            double[] mazMzs = multiplet.HighestPeakMzs;
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    row["Max intensity m/z 0"] = mazMzs[0];
                    break;
                case 2:
                    row["Max intensity m/z 0"] = mazMzs[0];
                    if (mazMzs.Length > 1)
                    {
                        row["Max intensity m/z 1"] = mazMzs[1];
                    }
                    break;
                case 3:
                    row["Max intensity m/z 0"] = mazMzs[0];
                    if (mazMzs.Length > 1)
                    {
                        row["Max intensity m/z 1"] = mazMzs[1];
                    }
                    if (mazMzs.Length > 2)
                    {
                        row["Max intensity m/z 2"] = mazMzs[2];
                    }
                    break;
            }
            row["Charge"] = charge;
            row["Retention time"] = ((double)multiplet.RetentionTime).RoundDecimals(3);
            row["Retention Length"] = ((double)(multiplet.RetentionTimeLength*60f)).RoundDecimals(3);
            // Both retention widths are stored in minutes and are written in seconds.
            row["Retention Length (FWHM)"] = ((double)(multiplet.RetentionTimeFwhm * 60f)).RoundDecimals(3);

            int[] ms2 = peakList.GetMsmsIdsForMultiplet(pepIndex);
            string sequence = "", modSequence = "", modString = "";
            double score = 0;
            string[] proteins = new string[0];
            bool isIdentified = false;
            // ms2 can be null when a multiplet has no MS/MS scans, and GetBestInd reads its Count
            // without a null check.
            int indMs2Best = GetBestInd(ms2, run, proteinSet, ms2Sn);
            int bestMs2 = -1;
            if (indMs2Best >= 0)
            {
                // indMs2Best indexes ms2, and ms2[indMs2Best] indexes the raw-file MS2 scan
                // numbers, giving the scan number used for lookup.
                bestMs2 = ms2Sn[ms2[indMs2Best]];
                try
                { 
                    isIdentified = run.IsIdentified(bestMs2, out sequence, out modSequence, out modString, out score, proteinSet,
                        out proteins);
                }
                catch (Exception)
                {
                }
            }
            if (isIdentified)
            {
                MsmsHit msmsHit = cdata.GetMsmsHit(mqpar, run.RawFileName, bestMs2);
                // -1 marks an identified scan that has no matching MSMS hit.
                row["MS/MS IDs"] = msmsHit?.Id ?? -1;
                row["Sequence"] = sequence;
                row["Length"] = sequence.Length;
                row["Score"] = score;
                row["Modified sequence"] = modSequence;
                row["Modifications"] = modString;
                row["Proteins"] = StringUtils.Concat(";", proteins);
            }
            else
            {
                row["MS/MS IDs"] = -1;
                // Unidentified rows get a single space, not an empty string, in their text cells.
                row["Sequence"] = " ";
                row["Length"] = 0;
                row["Score"] = double.NaN;
                row["Modified sequence"] = " ";
                row["Modifications"] = " ";
                row["Proteins"] = " ";
            }

            // The amino-acid count columns exist only when the table's maximum multiplicity is
            // above 1. This row's multiplicity must also be above 1, and aaCounts must follow the
            // order of allAas.
            if (param.multiplicity != 1)
            {
                int[] aaCounts = multiplet.AaCounts;
                for (int aa = 0; aa < allAas.Count; aa++)
                {
                    row[allAas[aa].Abbreviation + " Count"] = aaCounts[aa];
                }
            }

            switch (param.multiplicity)
            {
                case 2:
                    TableUtils.SetDouble(row, "Ratio H/L", multiplet.GetRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", multiplet.GetNormalizedRatio(1, 0), 5);
                    break;
                case 3:
                    TableUtils.SetDouble(row, "Ratio M/L", multiplet.GetRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio M/L normalized", multiplet.GetNormalizedRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L", multiplet.GetRatio(2, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", multiplet.GetNormalizedRatio(2, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/M", multiplet.GetRatio(2, 1), 5);
                    TableUtils.SetDouble(row, "Ratio H/M normalized", multiplet.GetNormalizedRatio(2, 1), 5);
                    break;
            }

            switch (param.multiplicity)
            {
                case 1:
                    double intensity = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]).Intensity;
                    TableUtils.SetDouble(row, "Intensity", intensity, 5);
                    break;
                case 2:
                    double intensityL = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]).Intensity;
                    double intensityH = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[1]).Intensity;
                    TableUtils.SetDouble(row, "Intensity L", intensityL, 5);
                    TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
                    TableUtils.SetDouble(row, "Intensity", intensityL + intensityH, 5);
                    break;
                case 3:
                    double intensityL2 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]).Intensity;
                    double intensityM2 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[1]).Intensity;
                    double intensityH2 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[2]).Intensity;
                    TableUtils.SetDouble(row, "Intensity L", intensityL2, 5);
                    TableUtils.SetDouble(row, "Intensity M", intensityM2, 5);
                    TableUtils.SetDouble(row, "Intensity H", intensityH2, 5);
                    TableUtils.SetDouble(row, "Intensity", intensityL2 + intensityM2 + intensityH2, 5);
                    break;
            }

            float[][] profiles = multiplet.Profiles;
            switch (param.multiplicity)
            {
                case 1:
                    // A single-label run inside a labeled table writes its profile under
                    // "Intensities L", because "Intensities" exists only when the maximum
                    // multiplicity is 1.
                    if (cdata.MaxMultiplicity == 1)
                    {
                        row["Intensities"] = StringUtils.Concat(";", profiles[0]);
                    }
                    else
                    {
                        row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    }
                    break;
                case 2:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[1]);
                    break;
                case 3:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities M"] = StringUtils.Concat(";", profiles[1]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[2]);
                    break;
            }
            if (ms2 != null && ms2.Length > 0)
            {
                int[] ms2Sn2 = new int[ms2.Length];
                int[] iso = new int[ms2.Length];
                int[] states = new int[ms2.Length];
                for (int i = 0; i < ms2.Length; i++)
                {
                    int msnNum = peakList.Ms2ScanNumbers[ms2[i]];
                    ms2Sn2[i] = msnNum;
                    // The multiplet info for a scan is read as [multiplet, label state, isotope
                    // index].
                    int[] mulInfo = peakList.GetMultipletInfoForMsmsScanNumber(msnNum);
                    states[i] = mulInfo[1];
                    iso[i] = mulInfo[2];
                }
                row["MS/MS Count"] = ms2.Length;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", ms2Sn2);
                if (param.multiplicity != 1)
                {
                    row["MSMS SILAC States"] = StringUtils.Concat(";", states);
                }
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", iso);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }

            //dependent peptides
            if (mqpar.dependentPeptides)
            {
                int row2 = dpi.GetRowBySilIsoIndex(pepIndex);
                if (row2 >= 0)
                {
                    row["DP Mass Difference"] = dpi.GetMassDifference(row2).RoundDecimals(7);
                    row["DP Time Difference"] = dpi.GetTimeDifference(row2).RoundDecimals(4);
                    row["DP Score"] = dpi.GetScore(row2).RoundSignificantDigits(5);
                    row["DP PEP"] = dpi.GetPep(row2).RoundSignificantDigits(5);
                    string baseSequence = dpi.GetBaseSequence(row2);
                    double[] profile = dpi.GetProfile(row2);
                    row["DP Base Sequence"] = baseSequence;
                    int pos = dpi.GetPosition(row2);
                    int[] positions = dpi.GetPositions(row2);
                    HashSet<string> modPosAas = new HashSet<string>();
                    foreach (int p in positions)
                    {
                        if (p == 0) modPosAas.Add("nterm");
                        if (p == baseSequence.Length - 1) modPosAas.Add("cterm");
                        modPosAas.Add("" + baseSequence[p]);
                    }
                    row["DP AA"] = StringUtils.Concat(";", ArrayUtils.ToArray(modPosAas));
                    row["DP Positional Probability"] = profile[pos].RoundSignificantDigits(7);
                    row["DP Probabilities"] = GetProbabilityString(baseSequence, profile);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(row2);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(row2);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(cdata, row2, proteinSet));
                    if (hasGeneNames)
                    {
                        row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(cdata, row2, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(cdata, row2, proteinSet));
                    }
                    if (dpi.GetDecoy(row2))
                    {
                        row["DP Decoy"] = "+";
                    }
                    row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(dpi.GetClusterIndex(row2), 6);
                    TableUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(row2), 8);
                    TableUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(row2), 8);
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(row2) + dpi.GetReverseClusterSize(row2);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(row2);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(row2);
                    row["DP Modification"] = dpi.GetModName(row2);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(row2);

                    int baseScanNum = dpi.GetBaseScanNumber(row2);
                    int modScanNum = dpi.GetModScanNumber(row2);
                    float[] intensitiesBase = GetIntensities(baseScanNum, peakList, param, reQuantify, reQuantResult, run,
                        out float[] ratiosBase, out float[] normalizedRatiosBase);
                    float[] intensitiesMod = GetIntensities(modScanNum, peakList, param, reQuantify, reQuantResult, run,
                        out float[] ratiosMod, out float[] normalizedRatiosMod);

                    switch (param.multiplicity)
                    {
                        case 1:
                            row["DP Ratio mod/base"] = intensitiesMod[0]/intensitiesBase[0];
                            break;
                        case 2:
                            dpi.GetProteinRatio(cdata, out float pHlRatio, out float pHlRatioNorm, 1, 0, row2,
                                proteinSet, mqpar);
                            // As in the ISO path, onBased picks normalized or raw ratios for all
                            // three inputs.
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[0] : ratiosMod[0],
                                onBased ? normalizedRatiosBase[0] : ratiosBase[0],
                                onBased ? pHlRatioNorm : pHlRatio, out double hOcc, out double lOcc);
                            row["DP Ratio mod/base"] = (intensitiesMod[0]+intensitiesMod[1])/(intensitiesBase[0] + intensitiesBase[1]);
                            row["DP Base Ratio H/L"] = ratiosBase[0];
                            row["DP Base Ratio H/L Normalized"] = normalizedRatiosBase[0];
                            row["DP Occupancy L"] = lOcc;
                            row["DP Occupancy H"] = hOcc;
                            break;
                        case 3:
                            float[] pRatio = new float[3], pRatioNorm = new float[3];
                            dpi.GetProteinRatio(cdata, out pRatio[0], out pRatioNorm[0], 1, 0, row2, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out pRatio[1], out pRatioNorm[1], 2, 0, row2, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out pRatio[2], out pRatioNorm[2], 2, 1, row2, proteinSet, mqpar);
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[0] : ratiosMod[0],
                                onBased ? normalizedRatiosBase[0] : ratiosBase[0],
                                onBased ? pRatioNorm[0] : pRatio[0], out double mOccML, out double lOccML);
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[1] : ratiosMod[1],
                                onBased ? normalizedRatiosBase[1] : ratiosBase[1],
                                onBased ? pRatioNorm[1] : pRatio[1], out double hOccHL, out double lOccHL);
                            SiteTable.CalcOccupancyDoublets(onBased ? normalizedRatiosMod[2] : ratiosMod[2],
                                onBased ? normalizedRatiosBase[2] : ratiosBase[2],
                                onBased ? pRatioNorm[2] : pRatio[2], out double hOccHM, out double mOccHM);
                            row["DP Ratio mod/base"] = (intensitiesMod[0] + intensitiesMod[1] + intensitiesMod[2]) /
                                                       (intensitiesBase[0] + intensitiesBase[1] + intensitiesBase[2]);
                            row["DP Base Ratio M/L"] = ratiosBase[0];
                            row["DP Base Ratio M/L Normalized"] = normalizedRatiosBase[0];
                            row["DP Base Ratio H/L"] = ratiosBase[1];
                            row["DP Base Ratio H/L Normalized"] = normalizedRatiosBase[1];
                            row["DP Base Ratio H/M"] = ratiosBase[2];
                            row["DP Base Ratio H/M Normalized"] = normalizedRatiosBase[2];
                            row["DP Occupancy L"] = SiteTable.AvOcc(lOccML, lOccHL);
                            row["DP Occupancy M"] = SiteTable.AvOcc(mOccML, mOccHM);
                            row["DP Occupancy H"] = SiteTable.AvOcc(hOccHL, hOccHM);
                            break;
                    }
                }
            }
            if (mqpar.massDifferenceSearch)
            {
                // A negative row means no mass-difference hit for this multiplet.
                int row2 = mdi.GetRowByIndex(pepIndex);
                if (row2 >= 0)
                {
                    row["MD modification"] = Tables.ModificationList[mdi.mods[row2]].Name;
                    row["MD mass error"] = mdi.deltaMass[row2];
                    row["MD time difference"] = mdi.deltaTs[row2];
                    row["MD sequence"] = mdi.peptide[row2].Sequence;
                    row["MD base scan number"] = mdi.baseScanNumber[row2];
                    row["MD proteins"] = StringUtils.Concat(";", mdi.GetProteinIds(cdata, row2, proteinSet));

                    if (hasGeneNames)
                    {
                        row["MD gene names"] = StringUtils.Concat(";", mdi.GetGeneNames(cdata, row2, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["MD protein names"] = StringUtils.Concat(";", mdi.GetProteinNames(cdata, row2, proteinSet));
                    }
                }
            }
            if (mqpar.showCentroidMassDifferences)
            {
                float[] centroidMassDifferences = GetCentroidMassDifferences(multiplet, peakList,
                    out float[] diffsPpm);
                row["Centroid mass differences [Da]"] = StringUtils.Concat(";", centroidMassDifferences);
                row["Centroid mass differences [ppm]"] = StringUtils.Concat(";", diffsPpm);
            }
            if (mqpar.showIsotopeMassDifferences)
            {
                float[] isotopeMassDifferences = GetIsotopeMassDifferences(multiplet, peakList,
                    out float[] diffsPpm);
                row["Isotope mass differences [Da]"] = StringUtils.Concat(";", isotopeMassDifferences);
                row["Isotope mass differences [ppm]"] = StringUtils.Concat(";", diffsPpm);
            }
        }

        /// <summary>
        /// Returns the position in msmsIds, not the scan number, of the identified scan with the
        /// highest score, or -1 when none is identified or the list is empty.
        /// </summary>
        private static int GetBestInd(IList<int> msmsIds, RunLayer run, ProteinSet proteinSet, int[] ms2Sn)
        {
            if (msmsIds.Count == 0)
            {
                return -1;
            }
            int bestInd = -1;
            // The start value of -1 lets any identified score of 0 or more win. An identified scan
            // whose score is -1 or lower is never chosen. On equal scores the earlier scan is
            // kept, because the test is strictly greater.
            double bestScore = -1;
            for (int i = 0; i < msmsIds.Count; i++)
            {
                if (IsItIdentified(msmsIds[i], run, proteinSet, ms2Sn, out double score))
                {
                    if (score > bestScore)
                    {
                        bestInd = i;
                        bestScore = score;
                    }
                }
            }
            return bestInd;
        }

        /// <summary>
        /// msmsId indexes ms2Sn to get the scan number. Any exception from IsIdentified counts as
        /// not identified, with score -1, so one bad scan does not stop the row.
        /// </summary>
        private static bool IsItIdentified(int msmsId, RunLayer run, ProteinSet proteinSet, int[] ms2Sn,
            out double score)
        {
            int msmsSn = ms2Sn[msmsId];
            score = -1;
            bool identified = false;
            try
            {
                identified = run.IsIdentified(msmsSn, out string _, out string _, out string _,
                    out score, proteinSet, out string[] _);
            }
            catch (Exception)
            {
            }
            return identified;
        }

        /// <summary>
        /// For each cluster, gives the spacing between neighboring peaks after each peak is shifted
        /// back to a monoisotopic m/z. The ppm value is taken against the mean m/z of the pair. For
        /// example, 500.000 and 500.001 give 2 ppm.
        /// </summary>
        private static float[] GetIsotopeMassDifferences(Multiplet multiplet, PeakListLayer peakList, out float[] diffsPpm)
        {
            List<float> diffs = new List<float>();
            List<float> diffsPpms = new List<float>();
            for (int i = 0; i < multiplet.IsotopeClusterIndices.Length; i++)
            {
                double[] mzs = GetMonoMzs(peakList,
                    multiplet.IsotopeClusterIndices[i],
                    multiplet.IsotopePatternStarts[i]);
                for (int j = 1; j < mzs.Length; j++)
                {
                    diffs.Add((float)(mzs[j] - mzs[j - 1]));
                    diffsPpms.Add((float)(2e6 * (mzs[j] - mzs[j - 1]) / (mzs[j] + mzs[j - 1])));
                }
            }
            diffsPpm = diffsPpms.ToArray();
            return diffs.ToArray();
        }

        private static double[] GetMonoMzs(PeakListLayer pl, int isotopeClusterIndex, int isotopePatternStart)
        {
            IsotopeCluster ic = pl.GetIsotopeCluster(isotopeClusterIndex);
            List<double> mzs = new List<double>();
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                // Peaks that sit before the pattern start get a negative isotope number and are
                // left out, so the returned array can be shorter than the cluster.
                if(i + isotopePatternStart < 0)
                {
                    continue;
                }
                int peakIndex = ic.Members[i];
                Peak peak = pl.GetPeak(peakIndex);
                double mzCentroid = peak.MzCentroidAvg;
                double mass = (mzCentroid - Molecule.massProton) * charge;
                // The expected average isotope offset for that isotope number is taken from the
                // neutral mass before converting back to m/z.
                double abundanceDiff = MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart);
                mzs.Add((mass - abundanceDiff) / charge + Molecule.massProton);
            }
            return mzs.ToArray();
        }

        /// <summary>
        /// Gives the spacings between consecutive centroid m/z values inside each peak, over every
        /// peak of every cluster. The ppm value is taken against the mean of the pair.
        /// </summary>
        private static float[] GetCentroidMassDifferences(Multiplet multiplet, PeakListLayer peakList, out float[] diffsPpm)
        {
            List<float> diffs = new List<float>();
            List<float> diffsPpms = new List<float>();
            foreach (int indIsotopeCluster in multiplet.IsotopeClusterIndices)
            {
                foreach (int indPeak in peakList.GetIsotopeCluster(indIsotopeCluster).Members)
                {
                    Peak peak = peakList.GetPeak(indPeak);
                    double[] mzCentroids = peak.MzCentroid;
                    for (int i = 1; i < mzCentroids.Length; i++)
                    {
                        diffs.Add((float)(mzCentroids[i] - mzCentroids[i - 1]));
                        diffsPpms.Add((float)(2e6 * (mzCentroids[i] - mzCentroids[i - 1]) / (mzCentroids[i] + mzCentroids[i - 1])));
                    }
                }
            }
            diffsPpm = diffsPpms.ToArray();
            return diffs.ToArray();
        }

        /// <summary>
        /// Writes each residue and, where its probability is at least 0.01, adds the probability
        /// rounded to three decimals in parentheses. For example, "PE" with {0.005, 0.9876} gives
        /// "PE(0.988)". The profile must be at least as long as the sequence.
        /// </summary>
        public static string GetProbabilityString(string sequence, double[] profile)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sequence.Length; i++)
            {
                char aa = sequence[i];
                double prob = profile[i];
                sb.Append(aa);
                if (prob >= 0.01)
                {
                    sb.Append("(");
                    // Append(double) uses the current culture, so the decimal mark can differ
                    // between machines.
                    sb.Append(Math.Round(prob*1000)/1000);
                    sb.Append(")");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks up intensities, ratios and normalized ratios for the feature an MS/MS scan number
        /// sits on. A multiplet match wins, then a lone isotope cluster, and otherwise arrays of
        /// length multiplicity are returned with NaN ratios and zero intensities, so callers can
        /// index up to multiplicity-1 without a null check.
        /// </summary>
        private static float[] GetIntensities(int baseScanNumber, PeakListLayer peakList, GroupParams param, bool reQuantify, 
            ReQuantResult reQuantResult, RunLayer run, out float[] ratios, out float[] normalizedRatios)
        {
            char[] singles = param.GetAllAas().GetSingleLetters();
            int[] mulInd = peakList.GetMultipletInfoForMsmsScanNumber(baseScanNumber);
            if (mulInd != null)
            {
                // Multiplet arrays are handed back as they are, so their lengths follow the
                // multiplet rather than param.multiplicity.
                Multiplet multiplet0 = peakList.GetMultiplet(mulInd[0]);
                ratios = multiplet0.Ratios;
                normalizedRatios = multiplet0.NormalizedRatios;
                return multiplet0.Intensities;
            }
            int indexIso = peakList.GetIsotopeIndexForMsmsScanNumber(baseScanNumber);
            if (indexIso != -1)
            {
                byte multiplicity = param.multiplicity;
                if (multiplicity == 1)
                {
                    float intensity0 = peakList.GetIsotopeCluster(indexIso).Intensity;
                    // With one label there is no partner, so the ratio arrays are empty; callers
                    // only read them in the multiplicity 2 and 3 branches.
                    ratios = new float[0];
                    normalizedRatios = new float[0];
                    return new[] { intensity0 };
                }
                if (multiplicity == 2)
                {
                    if (reQuantify && reQuantResult.ContainsIsotopeIndex(indexIso))
                    {
                        float[] intensities = reQuantResult.GetIntensities(indexIso);
                        ratios = reQuantResult.GetRatios(indexIso);
                        normalizedRatios = reQuantResult.GetNormalizedRatios(indexIso);
                        return intensities;
                    }
                    // Without requantification a lone cluster belongs to one label. Its intensity
                    // goes into that label's slot and the other slots stay 0. A negative label
                    // index leaves all slots at 0.
                    int labelIndex = run.GetLabelIndex(baseScanNumber, 0, singles, multiplicity, param.Labels);
                    float[] intensities2 = new float[2];
                    if (labelIndex >= 0)
                    {
                        intensities2[labelIndex] = peakList.GetIsotopeCluster(indexIso).Intensity;
                    }
                    // The ratio stays NaN because only one partner was measured. For example,
                    // intensities {0, 5e6} for a heavy-only cluster give no H/L value.
                    ratios = new[] { float.NaN };
                    normalizedRatios = new[] { float.NaN };
                    return intensities2;
                }
                if (multiplicity == 3)
                {
                    if (reQuantify && reQuantResult.ContainsIsotopeIndex(indexIso))
                    {
                        float[] intensities = reQuantResult.GetIntensities(indexIso);
                        ratios = reQuantResult.GetRatios(indexIso);
                        normalizedRatios = reQuantResult.GetNormalizedRatios(indexIso);
                        return intensities;
                    }
                    int labelIndex = run.GetLabelIndex(baseScanNumber, 0, singles, multiplicity, param.Labels);
                    float[] intensities2 = new float[3];
                    if (labelIndex >= 0)
                    {
                        intensities2[labelIndex] = peakList.GetIsotopeCluster(indexIso).Intensity;
                    }
                    ratios = new[] { float.NaN, float.NaN, float.NaN };
                    normalizedRatios = new[] { float.NaN, float.NaN, float.NaN };
                    return intensities2;
                }
            }
            // Reached when the scan maps to neither a multiplet nor an isotope cluster, or when
            // the multiplicity is outside 1 to 3.
            ratios = new float[param.multiplicity];
            normalizedRatios = new float[param.multiplicity];
            for (int i = 0; i < param.multiplicity; i++)
            {
                ratios[i] = float.NaN;
                normalizedRatios[i] = float.NaN;
            }
            return new float[param.multiplicity];
        }
    }
}
