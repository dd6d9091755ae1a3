/*
 * Stores label-free quantification output: a table of per-experiment intensity arrays indexed by
 * protein-group row and label, plus optional per-modification site occupancies with their errors.
 * Rows are filled by SetRow or InitNaN, can be rescaled by AdjustMedians, and can be completed
 * from doublet ratios by FillInDoubletRatios. Write and the BinaryReader constructor share one
 * fixed field order, so a change to one must be mirrored in the other. The occupancy dictionaries
 * may be null until SetOccupancies, Write or the reading constructor creates them.
 */
namespace ObdaLio.Lfq {
    public class LabelFreeQuantResult {
        /// <summary>
        /// Each cell [row, label] holds one value per experiment, indexed like expNames, and stays
        /// null until SetRow or InitNaN assigns it.
        /// </summary>
        public readonly double[,][] intensities;
        private readonly string[] expNames;
        private System.Collections.Generic.Dictionary<int, double[][]>  occupancies;
        private System.Collections.Generic.Dictionary<int, double[][]>  occupancyErrors;
        private readonly double[] norm;
        public LabelFreeQuantResult(string[] expNames, int nproteins, int nlabel, double[] norm){
            this.expNames = expNames;
            this.norm = norm;
            intensities = new double[nproteins, nlabel][];
        }
        /// <summary>
        /// A modInd's site array is sized by siteCount on its first call only, so siteInd must stay
        /// below that first size; both dictionaries get the same keys.
        /// </summary>
        public void SetOccupancies(double[] occ, double[] err, int modInd, int siteInd, int siteCount){
            if (occupancies == null){
                occupancies = new System.Collections.Generic.Dictionary<int, double[][]>();
                occupancyErrors = new System.Collections.Generic.Dictionary<int, double[][]>();
            }
            if (!occupancies.ContainsKey(modInd)){
                occupancies.Add(modInd, new double[siteCount][]);
                occupancyErrors.Add(modInd, new double[siteCount][]);
            }
            occupancies[modInd][siteInd] = occ;
            occupancyErrors[modInd][siteInd] = err;
        }
        public void SetRow(double[] values, int row, int silIndex){ intensities[row, silIndex] = values;}

        /// <summary>
        /// Layout is row and column counts, experiment names, every cell row by row, norm, the
        /// modification keys, then each key's occupancies followed by its errors.
        /// </summary>
        public void Write(System.IO.BinaryWriter writer){
            int nr = intensities.GetLength(0); int nc = intensities.GetLength(1);
            writer.Write(nr); writer.Write(nc);
            BaseLib.Util.FileUtils.Write(expNames, writer);
            for (int i = 0; i < nr; i++){
                for (int j = 0; j < nc; j++){
                    BaseLib.Util.FileUtils.Write(intensities[i, j], writer);
                }
            }
            BaseLib.Util.FileUtils.Write(norm, writer);
            // Empty dictionaries give an empty key list, so a reader sees zero modifications.
            if (occupancies == null){ occupancies = new System.Collections.Generic.Dictionary<int, double[][]>();occupancyErrors = new System.Collections.Generic.Dictionary<int, double[][]>();}
            int[] mods = BaseLib.Util.ArrayUtils.GetKeys(occupancies);
            BaseLib.Util.FileUtils.Write(mods, writer);
            foreach (int modInd in mods){
                BaseLib.Util.FileUtils.Write(occupancies[modInd], writer);
                BaseLib.Util.FileUtils.Write(occupancyErrors[modInd], writer);
            }
        }
        /// <summary>
        /// Reads fields in exactly the order Write produced them.
        /// </summary>
        public LabelFreeQuantResult(System.IO.BinaryReader reader){
            int nr = reader.ReadInt32(); int nc = reader.ReadInt32();
            expNames = BaseLib.Util.FileUtils.ReadStringArray(reader);
            intensities = new double[nr, nc][];
            for (int i = 0; i < nr; i++){
                for (int j = 0; j < nc; j++){
                    intensities[i, j] = BaseLib.Util.FileUtils.ReadDoubleArray(reader);
                }
            }
            norm = BaseLib.Util.FileUtils.ReadDoubleArray(reader);
            int[] mods = BaseLib.Util.FileUtils.ReadInt32Array(reader);
            occupancies = new System.Collections.Generic.Dictionary<int, double[][]>();occupancyErrors = new System.Collections.Generic.Dictionary<int, double[][]>();
            foreach (int modInd in mods){
                occupancies.Add(modInd, BaseLib.Util.FileUtils.Read2DDoubleArray(reader));
                occupancyErrors.Add(modInd, BaseLib.Util.FileUtils.Read2DDoubleArray(reader));
            }
        }
        public string[] GetExperiments() {return expNames;}
        public double[] GetRow(int i, int silIndex) { return intensities[i, silIndex];}
        /// <summary>
        /// Brings each label column to a common median, using only row and experiment pairs where
        /// every label is non-zero, so all columns are compared on the same pairs. The target is
        /// the median of the per-label medians: with medians 100, 200 and 400 the target is 200, so
        /// label 0 is scaled by 2, label 1 by 1 and label 2 by 0.5. Zeros stay zero.
        /// </summary>
        public void AdjustMedians() {
            int nc = intensities.GetLength(1);
            int nr = intensities.GetLength(0);
            // The experiment count comes from the first cell, so every cell must be assigned and
            // have that length.
            int nexp = intensities[0,0].Length;
            System.Collections.Generic.List<double>[] rowsWithNonZeroValues = new System.Collections.Generic.List<double>[nc];
            for (int i = 0; i < nc; i++) {
                rowsWithNonZeroValues[i] = new System.Collections.Generic.List<double>();
            }
            for (int ir = 0; ir < nr; ir++) {
                for (int ie = 0; ie < nexp; ie++) {
                    bool ok = true;
                    for (int i = 0; i < nc; i++) {
                        if (intensities[ir, i][ie] == 0) {
                            ok = false; break;
                        }
                    }
                    if (ok) {
                        for (int i = 0; i < nc; i++) {
                            rowsWithNonZeroValues[i].Add(intensities[ir, i][ie]);
                        }
                    }
                }
            }
            double[] medians = new double[nc];
            for (int i = 0; i < nc; i++) {
                medians[i] = BaseLib.Util.ArrayUtils.Median( rowsWithNonZeroValues[i].ToArray()); 
            }
            double sum = BaseLib.Util.ArrayUtils.Median(medians);
            for (int ir = 0; ir < nr; ir++) {
                for (int ie = 0; ie < nexp; ie++) {
                    for (int i = 0; i < nc; i++) {
                        intensities[ir, i][ie] *= sum / medians[i];
                    }
                }
            }
        }
        /// <summary>
        /// Row pg is treated as protein group pg and exps is indexed like the intensity arrays. A
        /// usable ratio from GetRatio(1, 0, ...) fills whichever of labels 0 and 1 is missing, or
        /// rebalances both.
        /// </summary>
        public void FillInDoubletRatios(ObdaLio.Data.CombinedData combinedData, string[] exps, ObdaLio.Basic.DorleRaParams mqpar) {
            for (int Count = combinedData.ProteinGroupCount, pg = 0; pg < Count; pg++) {
                MsLib.Data.Protein.ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(pg);
                System.Collections.Generic.IDictionary<int,MsLib.Data.Peptide.IdentifiedPeptide> pepmap = proteinGroup.GetPeptideMap(combinedData.GetPeptides());
                for (int ie = 0; ie < exps.Length; ie++){
                    if (intensities[pg, 0][ie] == 0 && intensities[pg, 1][ie] == 0){
                        continue;
                    }
                    string exp = exps[ie];
                    double rawRatio, ratio; int validCount, msmsCount; double delta;
                    proteinGroup.GetRatio(1, 0, mqpar.GetFileIndices(exp), combinedData, out rawRatio, out ratio, out validCount, out msmsCount, out delta, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, pepmap);
                    // NaN, infinite or negative ratios leave the intensities unchanged.
                    if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio < 0) { continue; }
                    if (intensities[pg, 0][ie] > 0 && intensities[pg, 1][ie] == 0){
                        intensities[pg, 1][ie] = intensities[pg, 0][ie] * ratio;
                    } else if (intensities[pg, 0][ie] == 0 && intensities[pg, 1][ie] > 0){
                        intensities[pg, 0][ie] = intensities[pg, 1][ie] / ratio;
                    } else {
                        // The geometric mean is kept and split so label 1 over label 0 equals
                        // ratio: 100 and 400 with ratio 2 give val 200, label 1 about 282.8 and
                        // label 0 about 141.4, product still 40000.
                        double val = System.Math.Sqrt(intensities[pg, 0][ie]) * System.Math.Sqrt(intensities[pg, 1][ie]);
                        intensities[pg, 1][ie] = val * System.Math.Sqrt(ratio);
                        intensities[pg, 0][ie] = val / System.Math.Sqrt(ratio);
                    }
                }
            }
        }
        public void FillInTripletRatios(ObdaLio.Data.CombinedData combinedData, ObdaLio.Basic.DorleRaParams mqpar, string[] exps, int labelIndexForNorm) {
        }
        /// <summary>
        /// Gives every cell a zero-length array, so later reads find no values instead of null.
        /// </summary>
        public void InitNaN() {
            for (int i = 0; i < intensities.GetLength(0); i++) {
                for (int j = 0; j < intensities.GetLength(1); j++) {
                    intensities[i, j] = new double[0];
                }
            }
        }

        /// <summary>
        /// Returns null when there are no occupancies, when the modification is unknown, or when
        /// the site was never set.
        /// </summary>
        public double[] GetOcc(int modInd, int isite) { return occupancies == null ? null : occupancies.ContainsKey(modInd) ? occupancies[modInd][isite] : null; }
        public double[] GetOccErr(int modInd, int isite) { return occupancyErrors == null ? null : occupancyErrors.ContainsKey(modInd) ? occupancyErrors[modInd][isite] : null; }
    }
}
