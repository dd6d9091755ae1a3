/*
 * Builds the per-site output table for one modification in two ways. It can be a virtual table
 * whose rows CombinedData supplies on demand, or CreateColumns followed by Fill, which first
 * define the columns and then compute one row per site. The column set depends on the label
 * multiplicity from the parameters: per-label intensity and occupancy columns appear only above
 * one label, and the ratio columns follow the label pairs from GetPairs. Fill writes cells under
 * names built from the same labels and RatioName, so both methods must change together. For each
 * pair, FillRatios turns the normalized ratios into occupancies through CalcOccupancyDoublets and
 * AvOcc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Forms.Table;
using BaseLib.Util;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Data.Sites;
using MsLib.Sequence;
using ObdaLio.Basic;
using ObdaLio.Data;

namespace ObdaLio.Table
{
    /// <summary>
    /// The table of the sites of one modification ('Mod'Sites.txt), one row per site in the order
    /// of the combined data: proteins and position, localization, best hits, label ratios with
    /// the site occupancies, intensities and the ids of the linked items.
    /// </summary>
    public class SiteTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;
        private readonly string mod;
        private readonly int modIndex;

        /// <summary>
        /// The row count is fixed here from the site count of the modification.
        /// </summary>
        public SiteTable(CombinedData combinedData, string mod, int modIndex)
            : base(mod + " sites", "", combinedData.GetSiteCount(modIndex))
        {
            this.combinedData = combinedData;
            this.mod = mod;
            this.modIndex = modIndex;
        }

        public override object[] GetRowData(int row)
        {
            return combinedData.GetSiteTableRow(row, mod, modIndex);
        }

        /// <summary>
        /// Indexed first by multiplicity, then by label number; only multiplicities 0 to 3 have an
        /// entry.
        /// </summary>
        private static readonly string[][] labels = {new string[0], new[] {"L"}, new[] {"L", "H"}, new[] {"L", "M", "H"}};

        /// <summary>
        /// The label pairs (numerator, denominator) of the ratio columns.
        /// </summary>
        private static int[][] GetPairs(int multiplicity)
        {
            // Multiplicity 3 gives M/L, H/L and H/M. Any multiplicity other than 2 or 3 gives no
            // pairs and so no ratio columns.
            return multiplicity == 2 ? new[] {new[] {1, 0}} : multiplicity == 3 ? new[] {new[] {1, 0}, new[] {2, 0}, new[] {2, 1}} : new int[0][];
        }

        private static string RatioName(int[] pair, int multiplicity)
        {
            // For example, pair {2, 1} at multiplicity 3 gives "Ratio H/M".
            return "Ratio " + labels[multiplicity][pair[0]] + "/" + labels[multiplicity][pair[1]];
        }

        public static void CreateColumns(ITable table, CombinedData combinedData, string mod, DorleRaParams mqpar, bool lfqOcc)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, null);
            table.Description = "Identified " + mod + " sites.";
            table.AddColumn("Proteins", 150, ColumnType.String, "Identifiers of the proteins containing the site.");
            table.AddColumn("Positions within proteins", 80, ColumnType.String, "Position of the site in each of the proteins.");
            table.AddColumn("Leading proteins", 150, ColumnType.String, "The first protein of each protein group of the site.");
            table.AddColumn("Protein", 100, ColumnType.String, "The leading protein of the razor protein group.");
            table.AddColumn("Protein names", 150, ColumnType.String, "Names of the proteins.");
            table.AddColumn("Gene names", 100, ColumnType.String, "Names of the genes.");
            table.AddColumn("Localization prob", 60, ColumnType.Double, "Highest probability that the modification is at this site.");
            table.AddColumn("Score diff", 60, ColumnType.Double, "Score difference of the best localization to the next position.");
            table.AddColumn("PEP", 60, ColumnType.Double, "Lowest posterior error probability of the peptides of the site.");
            table.AddColumn("Score", 60, ColumnType.Double, "Highest search engine score of the peptides of the site.");
            table.AddColumn("Amino acid", 40, ColumnType.String, "The modified amino acid.");
            table.AddColumn("Sequence window", 200, ColumnType.String, "The sequence 15 residues to either side of the site.");
            table.AddColumn("Position", 60, ColumnType.Integer, "Position of the site in the razor protein (from 1).");
            table.AddColumn("Reverse", 30, ColumnType.String, "+ when the site was found only in reverse (decoy) peptides.");
            table.AddColumn("Potential contaminant", 30, ColumnType.String, "+ when the site is in a contaminant protein.");
            table.AddColumn("Intensity", 80, ColumnType.Double, "Summed intensity of the modified peptides of the site.");
            // With multiplicity 2 this adds "Intensity L" and "Intensity H" after the summed
            // Intensity column.
            if (mult > 1)
            {
                foreach (string label in labels[mult])
                {
                    table.AddColumn("Intensity " + label, 80, ColumnType.Double, "Summed intensity of label " + label + ".");
                }
            }
            foreach (int[] pair in GetPairs(mult))
            {
                string name = RatioName(pair, mult);
                table.AddColumn(name, 60, ColumnType.Double, "Ratio of the modified peptides of the site.");
                table.AddColumn(name + " normalized", 60, ColumnType.Double, "Normalized ratio of the modified peptides of the site.");
                table.AddColumn(name + " count", 50, ColumnType.Integer, "Number of quantified evidences of the ratio.");
                table.AddColumn(name + " unmod. pep.", 60, ColumnType.Double, "Normalized ratio of the unmodified forms of the peptides.");
                table.AddColumn(name + " protein", 60, ColumnType.Double, "Normalized ratio of the razor protein group.");
            }
            // Label-wise occupancies come from ratios. Without labels, a single intensity-based
            // occupancy column is added only when lfqOcc is set, matching the branch in Fill.
            if (mult > 1)
            {
                foreach (string label in labels[mult])
                {
                    table.AddColumn("Occupancy " + label, 60, ColumnType.Double,
                        "Fraction of the site that is modified in label " + label + ", from the modified, unmodified and protein ratios.");
                }
            }
            else if (lfqOcc)
            {
                table.AddColumn("Occupancy", 60, ColumnType.Double, "Intensity of the modified over modified plus unmodified peptides.");
            }
            // The id equals the row position the site has in Fill.
            table.AddColumn("id", 50, ColumnType.Integer, "Unique identifier of the site.");
            foreach (string ids in new[] {"Protein group IDs", "Peptide IDs", "Mod. peptide IDs", "Evidence IDs", "MS/MS IDs"})
            {
                table.AddColumn(ids, 80, ColumnType.String, "Identifiers of the linked rows of the other tables.");
            }
            foreach (string ids in new[] {"Best localization evidence ID", "Best localization MS/MS ID", "Best score evidence ID",
                "Best score MS/MS ID", "Best PEP evidence ID", "Best PEP MS/MS ID"})
            {
                table.AddColumn(ids, 60, ColumnType.Integer, "Identifier of the linked row of the evidence or msms table.");
            }
        }

        public static void Fill(IDataTable table, CombinedData combinedData, string mod, int modIndex, ProteinSet proteinSet, DorleRaParams mqpar,
            bool lfqOcc)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, null);
            for (int s = 0; s < combinedData.GetSiteCount(modIndex); s++)
            {
                Site site = combinedData.GetSiteAt(s, modIndex);
                // These maps are passed to most of the site calls below.
                Dictionary<int, IdentifiedPeptide> peptideMap = site.GetPeptideMap(combinedData);
                Dictionary<int, ProteinGroup> proteinMap = site.GetProteinGroupMap(combinedData);
                DataRow2 row = table.NewRow();
                int[] positions;
                // The positions come back 0-based and are shifted to 1-based on the next line; a
                // position of 0 is written as "1".
                row["Proteins"] = StringUtils.Concat(";", site.GetProteinIds(proteinSet, peptideMap, proteinMap, out positions));
                row["Positions within proteins"] = StringUtils.Concat(";", positions.Select(p => p + 1));
                row["Leading proteins"] = StringUtils.Concat(";", site.GetLeadingProteinIds(combinedData, proteinMap));
                row["Protein"] = site.GetRazorProteinId(peptideMap, proteinMap) ?? "";
                ProteinAnnotation[] annotations = site.GetProteinAnnotations(proteinSet, peptideMap, proteinMap);
                row["Protein names"] = StringUtils.Concat(";", site.GetProteinNames(annotations));
                row["Gene names"] = StringUtils.Concat(";", site.GetGeneNames(annotations));
                row["Localization prob"] = site.BestLocProb;
                row["Score diff"] = site.BestLocScoreDiff;
                // A negative evidence index yields null, which leads to NaN for PEP and Score and
                // -1 for the linked ids.
                AbstractEvidence bestScore = GetEvidence(combinedData, site.BestScoreEvidenceIndex, peptideMap);
                AbstractEvidence bestPep = GetEvidence(combinedData, site.BestPepEvidenceIndex, peptideMap);
                row["PEP"] = bestPep != null ? bestPep.GetPep() : double.NaN;
                row["Score"] = bestScore != null ? bestScore.GetScore() : double.NaN;
                row["Amino acid"] = "" + site.Aa;
                row["Sequence window"] = StringUtils.Concat(";", site.GetSequenceWindows(proteinSet, proteinMap));
                row["Position"] = site.PosWithinRazorProt(peptideMap, proteinMap) + 1;
                row["Reverse"] = site.IsReverse(peptideMap) ? "+" : "";
                row["Potential contaminant"] = site.IsContaminant(peptideMap) ? "+" : "";
                // Math.Max keeps one intensity, for label 0, when there are no labels, so
                // Intensity and the lfq occupancy still have a value. With labels, Intensity is
                // the sum of the labels: L 2e6 and H 1e6 give 3e6.
                double[] intensities = Enumerable.Range(0, Math.Max(mult, 1)).Select(w => site.GetIntensity(w, peptideMap)).ToArray();
                row["Intensity"] = intensities.Sum();
                if (mult > 1)
                {
                    for (int w = 0; w < mult; w++)
                    {
                        row["Intensity " + labels[mult][w]] = intensities[w];
                    }
                }
                FillRatios(row, site, combinedData, mqpar, mult, peptideMap, proteinMap);
                if (mult <= 1 && lfqOcc)
                {
                    // The occupancy is modified over modified plus unmodified intensity, so 3 and
                    // 1 give 0.75. When both are zero the result is NaN rather than a division by
                    // zero.
                    double unmod = site.GetIntensityUnmod(0, peptideMap);
                    row["Occupancy"] = intensities[0] + unmod > 0 ? intensities[0] / (intensities[0] + unmod) : double.NaN;
                }
                row["id"] = s;
                row["Protein group IDs"] = StringUtils.Concat(";", site.ProtGroupIds);
                row["Peptide IDs"] = StringUtils.Concat(";", site.PepIds);
                row["Mod. peptide IDs"] = StringUtils.Concat(";", site.GetModPepIds(peptideMap));
                row["Evidence IDs"] = StringUtils.Concat(";", site.GetEvidenceIds(peptideMap));
                row["MS/MS IDs"] = StringUtils.Concat(";", site.GetMsmsIds(peptideMap));
                // The best localization evidence is fetched only for its ids; bestScore and
                // bestPep are reused from above.
                SetIds(row, "Best localization", GetEvidence(combinedData, site.BestLocEvidenceIndex, peptideMap));
                SetIds(row, "Best score", bestScore);
                SetIds(row, "Best PEP", bestPep);
                table.AddRow(row);
            }
        }

        private static AbstractEvidence GetEvidence(CombinedData combinedData, int index, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return index >= 0 ? combinedData.GetEvidenceAt(index, peptideMap) : null;
        }

        private static void SetIds(DataRow2 row, string prefix, AbstractEvidence ev)
        {
            // A missing evidence, or an evidence with no best MS/MS hit, is written as -1.
            MsmsHit hit = ev != null ? ev.GetBestScoreMsmsHit() : null;
            row[prefix + " evidence ID"] = ev != null ? ev.Id : -1;
            row[prefix + " MS/MS ID"] = hit != null ? hit.Id : -1;
        }

        /// <summary>
        /// Ratios of the modified peptides (for the modification count with the first valid ratio),
        /// of their unmodified forms and of the razor protein, and from the normalized ones the
        /// occupancy of each label, averaged over the label pairs it is part of.
        /// </summary>
        private static void FillRatios(DataRow2 row, Site site, CombinedData combinedData, DorleRaParams mqpar, int mult,
            Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[][] pairs = GetPairs(mult);
            // Collects the occupancy estimates for each label. At multiplicity 3 each label is in
            // two pairs (L in M/L and H/L), so it gets two estimates.
            List<double>[] occupancies = Enumerable.Range(0, mult).Select(i => new List<double>()).ToArray();
            foreach (int[] pair in pairs)
            {
                string name = RatioName(pair, mult);
                double[] ratio, normalizedRatio, dev;
                int[] count, isoCount;
                bool[] localized;
                int best;
                RatioEstimation estimation;
                site.GetRatioMultiple(combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, out localized, out best,
                    Site.nModColumns, pair[0], pair[1], mqpar.advancedRatios, peptideMap, out estimation);
                // A negative best means no modification column gave a ratio, so the ratios are NaN
                // and the count is 0.
                double modRatio = best >= 0 ? ratio[best] : double.NaN;
                double modNormalized = best >= 0 ? normalizedRatio[best] : double.NaN;
                double unmod, unmodNormalized, protein, proteinNormalized;
                site.GetUnmodPeptideRatio(combinedData, out unmod, out unmodNormalized, pair[0], pair[1], peptideMap, mqpar.advancedRatios);
                site.GetProteinRatio(combinedData, out protein, out proteinNormalized, pair[0], pair[1], mqpar.quantMode, mqpar.useCounterparts,
                    mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, peptideMap, proteinMap);
                row[name] = modRatio;
                row[name + " normalized"] = modNormalized;
                row[name + " count"] = best >= 0 ? count[best] : 0;
                row[name + " unmod. pep."] = unmodNormalized;
                row[name + " protein"] = proteinNormalized;
                double occ1, occ0;
                // The normalized ratios are narrowed to float before solving. occ1 belongs to the
                // numerator label pair[0] and occ0 to the denominator label pair[1].
                CalcOccupancyDoublets((float) modNormalized, (float) unmodNormalized, (float) proteinNormalized, out occ1, out occ0);
                occupancies[pair[0]].Add(occ1);
                occupancies[pair[1]].Add(occ0);
            }
            if (mult > 1)
            {
                for (int i = 0; i < mult; i++)
                {
                    // Seeding with NaN makes the first AvOcc call return the first estimate; the
                    // second call averages the two. For example, 0.4 and 0.6 give 0.5, a NaN
                    // estimate is skipped, and no valid estimate leaves NaN.
                    row["Occupancy " + labels[mult][i]] = occupancies[i].Aggregate(double.NaN, AvOcc);
                }
            }
        }

        /// <summary>
        /// Occupancies of the two labels of a pair from the ratio (label 1 over label 0) of the
        /// modified peptide x, of its unmodified form y and of the protein z: with a1 = x/z a0 and
        /// 1 - a1 = y/z (1 - a0), a0 = (1 - y/z) / (x/z - y/z). NaN where no solution lies in [0, 1].
        /// </summary>
        public static void CalcOccupancyDoublets(float ratioMod, float ratioUnmod, float ratioProtein, out double occ1, out double occ0)
        {
            // Worked case: x = 2, y = 0.5, z = 1 give r1 = 2, r2 = 0.5, occ0 = 0.5 / 1.5 ≈ 0.333
            // and occ1 ≈ 0.667. Both lie in [0, 1] and are kept.
            double r1 = ratioMod / (double) ratioProtein;
            double r2 = ratioUnmod / (double) ratioProtein;
            // When r1 equals r2 the division yields infinity, which fails the range check, or NaN,
            // which is caught. A NaN input ratio also ends in NaN.
            occ0 = (1 - r2) / (r1 - r2);
            occ1 = r1 * occ0;
            if (double.IsNaN(occ0) || double.IsNaN(occ1) || occ0 < 0 || occ0 > 1 || occ1 < 0 || occ1 > 1)
            {
                occ0 = double.NaN;
                occ1 = double.NaN;
            }
        }

        /// <summary>
        /// Mean of two occupancy estimates; a NaN estimate is left out.
        /// </summary>
        public static double AvOcc(double occ1, double occ2)
        {
            // NaN serves as "no estimate", so it never pulls the mean.
            if (double.IsNaN(occ1)) return occ2;
            if (double.IsNaN(occ2)) return occ1;
            return 0.5 * (occ1 + occ2);
        }
    }
}
