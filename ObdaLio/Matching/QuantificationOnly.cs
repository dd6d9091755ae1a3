/*
 * Recalibrates one file's peak list when its parameter group marks the run as quantification-only.
 * QuantOnly reads the stored calibration and derives two corrections. The first is an m/z offset:
 * a piecewise-linear function is fitted by Levenberg–Marquardt so that the two charge states in
 * each charge pair give the same neutral mass. The second is a per-MS1-scan offset, found by
 * solving a linear system over the valid scans. The time correction is applied and written first.
 * The m/z offset is then sampled on a unit grid, converted to ppm and applied as a spline, and the
 * calibration is written again. FitNonlin, Mrqmin and Mrqcof share their working arrays through
 * ref and out parameters across repeated calls.
 */
using System;
using System.Collections.Generic;
using ObdaLio.Data;
using ObdaLio.Features;
using BaseLib.Mol;
using ObdaLio.Basic;
using MsLib.Raw;
using MsLib.Util;
using BaseLib.Param;
using BaseLib.Num;
using BaseLib.Util;
using Utils.Num;

namespace ObdaLio.Matching {
    public class QuantificationOnly {
        
        /// <summary>
        /// Returns at once, reading nothing else and writing nothing, unless the file's group has
        /// LcmsRunType.QuantificationOnly. The stored calibration is read before either correction
        /// is derived, and the layer is disposed after the last write.
        /// </summary>
        public static void QuantOnly(string mqparFile, int fileIndex) {
            var maFi = DorleRaParams.Read(mqparFile);
            GroupParams gp = maFi.GetGroupParamsForFile(fileIndex);
            if(gp.lcmsRunType != LcmsRunType.QuantificationOnly) {
                return;
            }
            var fi = maFi.FilePaths[fileIndex];
            var run = new Run(fi);
            var pos = run.GetPosLayer();
            var pl = pos.PeakListLayer;
            pl.ReadCalibration();
            var massCorr = GetMassDependentCorrection(pl);
            var timeCorr = GetTimeDependentCorrection(pos.RawFileLayer, pl);
            var raw = pos.RawFileLayer;
            var gridFit = GetMzGrid(raw);
            var gridCorr = new double[gridFit.Length];
            for(int i = 0; i < gridFit.Length; i++) {
                // Converts the absolute m/z offset to ppm of the grid point, for example an offset
                // of 0.001 at m/z 500 gives 0.001 / 500 * 1e6 = 2 ppm.
                gridCorr[i] = massCorr.Get(gridFit[i]) / gridFit[i] * 1e6;
            }
            var gp2 = maFi.GetGroupParamsForFile(fileIndex);
            var mzSplineCorr = PeakListLayer.GetSpline(gridFit, gridCorr);
            var massesMeasured = GetMeasuredMasses(800, pl, timeCorr, mzSplineCorr);
            var masses_Theoretical = GetTheoreticalMasses(800);
            // Passes true for isPpm. This step writes the calibration itself, so the mass spline
            // below is applied on top of the already time-corrected masses.
            SetTimeDepCalibration(timeCorr, raw, pl, true, IntensityDetermination.Maximum);
            pl.Recalibrate2(1, mzSplineCorr);
            pl.WriteCalibration();
            pos.Dispose();
        }
        private static double[] GetMeasuredMasses(double maxMass, PeakListLayer peakList, double[] dmT, CubicSpline mzSpline) {
            return new double[] { };

        }
        /// <summary>
        /// Lists neutral masses of residue compositions up to maxMass, each being water plus the
        /// count-weighted residue masses. Glycine's mass sets the residue-count bound, for example
        /// (800 - 18.0106) / 57.0215 ≈ 13.7, rounded up to 14. The callback reads only the first
        /// aasLessI.Length entries of each partition as counts and drops sums above maxMass.
        /// </summary>
        private static double[] GetTheoreticalMasses(double maxMass) {
                double massSingle = AminoAcids.FromLetter('G').MonoIsotopicMass;
                int maxNumSingle = (int)Math.Ceiling((maxMass - Molecule.massWater) / massSingle);
                string aasLessI = AminoAcids.StandardSingleLetterAas;
                double[] aaMasses = new double[aasLessI.Length];
                for(int i = 0; i < aasLessI.Length; i++) {
                    aaMasses[i] = AminoAcids.FromLetter(aasLessI[i]).MonoIsotopicMass;
                }
                List<double> masses = new List<double>();
                NumUtils.GetPartitions(maxNumSingle, aasLessI.Length + 1, null, (part) => {
                    double mass = Molecule.massWater;
                    for(int i = 0; i<aasLessI.Length; i++) 
                        mass += part[i] * aaMasses[i];
                    if(mass <= maxMass) 
                        masses.Add(mass);
                });
            // Different compositions can reach the same mass, so only distinct values are
            // returned.
            return ArrayUtils.UniqueValues(masses); //we should not use the duplicates
        }
        /// <summary>
        /// Steps by one from Ms1MassMin up to Ms1MassMax inclusive, for example 300 to 302.5 gives
        /// 300, 301, 302. The grid is empty if the minimum exceeds the maximum.
        /// </summary>
        private static double[] GetMzGrid(RawFileLayer rawFile) {
            List<double> mz = new List<double>();
            for(double mass = rawFile.Ms1MassMin; mass <= rawFile.Ms1MassMax; mass += 1) {
                mz.Add(mass);
            }
            return mz.ToArray();
        }
        /// <summary>
        /// Stores the per-scan correction in the peak list, applies it to the masses with the given
        /// intensity mode, then persists the calibration.
        /// </summary>
        private static void SetTimeDepCalibration(double[] correction,
           RawFileLayer rawFile, PeakListLayer peakList, bool isPpm, IntensityDetermination intensityDetermination) {
            peakList.SetTimeDependentMassCorrection(correction, isPpm);
            peakList.CorrectMasses(correction, isPpm, intensityDetermination);
            peakList.WriteCalibration();
        }
        /// <summary>
        /// CalcCalibrationMatrix fills a square system and right-hand side with one row per MS1
        /// scan and flags usable scans. Only flagged scans are kept and solved, so the matrix
        /// memory grows with the square of Ms1Count.
        /// </summary>
        private static double[] GetTimeDependentCorrection(
       RawFileLayer rawFile, PeakListLayer peakList) {
            double[,] matrix = new double[rawFile.Ms1Count, rawFile.Ms1Count];
            double[] interY = new double[rawFile.Ms1Count];
            bool[] valid = new bool[rawFile.Ms1Count];
            peakList.CalcCalibrationMatrix(matrix, interY, valid);
            List<int> valids = new List<int>();
            for(int i = 0; i < valid.Length; i++)
                if(valid[i]) valids.Add(i);
            matrix = SubMatrix(matrix, valids);
            interY = ArrayUtils.SubArray(interY, valids);
            double[] x = NumUtil.SolveLinearEquation(matrix, interY);
            double mean = ArrayUtils.Mean(x);
            // Centring the solution on zero leaves only the drift between scans, not an overall
            // shift.
            for(int i = 0; i < x.Length; i++) x[i] -= mean;
            LinearInterpolator interpol =
             new LinearInterpolator(
             ArrayUtils.ToDoubles(ArrayUtils.SubArray(rawFile.Ms1Rt, valids)),
             x);
            // The interpolator spans only the retention times of valid scans, and its ends are
            // flattened before every scan, including those outside that span, is evaluated.
            interpol.FlattenEnds();
            double[] timeCorrection = new double[rawFile.Ms1Count];
            for(int i = 0; i < timeCorrection.Length; i++)
                timeCorrection[i] = -interpol.Get(rawFile.Ms1Rt[i]);
            return timeCorrection;
        }
        /// <summary>
        /// Keeps the rows and columns listed in valids, in that order, for example valids {0, 2} of
        /// a 3×3 matrix gives [[a00, a02], [a20, a22]].
        /// </summary>
        private static double[,] SubMatrix(double[,] a, IList<int> valids) {
            double[,] result = new double[valids.Count, valids.Count];
            for(int i = 0; i < valids.Count; i++)
                for(int j = 0; j < valids.Count; ++j)
                    result[i, j] = a[valids[i], valids[j]];
            return result;
        }
        /// <summary>
        /// Each charge pair names two multiplets taken as the same peptide at two charges. Each
        /// partner's neutral mass is turned into m/z as mass / charge + proton, for example 1000 at
        /// charge 2 gives about 501.007. The grid is built from all these m/z values.
        /// </summary>
        private static LinearInterpolator GetMassDependentCorrection(PeakListLayer peakList) {
            peakList.ReadIsotopeClusters();
            IsotopeCluster[] allIC = peakList.IsotopeClusters;
            int[][] pairsPrecursor = peakList.ChargePairs;
            int numPairs = pairsPrecursor.Length;
            int[] chargePeptide1 = new int[numPairs];
            int[] chargePeptide2 = new int[numPairs];
            double[] uncalMassPeptide1 = new double[numPairs];
            double[] uncalMassPeptide2 = new double[numPairs];
            for(int pairIndex = 0; pairIndex < numPairs; pairIndex++) {
                int[] pairPrecursor = pairsPrecursor[pairIndex];
                int index1 = pairPrecursor[0];
                int index2 = pairPrecursor[1];
                Multiplet multiplet1 = peakList.GetMultiplet(index1);
                Multiplet multiplet2 = peakList.GetMultiplet(index2);
                // Takes the charge from the multiplet's first isotope cluster.
                chargePeptide1[pairIndex] = allIC[multiplet1.IsotopeClusterIndices[0]].Charge;
                double mass1 = GetUncalibratedMultipletMass(peakList, multiplet1);
                uncalMassPeptide1[pairIndex] = mass1 / chargePeptide1[pairIndex] + Molecule.massProton;
                chargePeptide2[pairIndex] = allIC[multiplet2.IsotopeClusterIndices[0]].Charge;
                double mass2 = GetUncalibratedMultipletMass(peakList, multiplet2);
                uncalMassPeptide2[pairIndex] = mass2 / chargePeptide2[pairIndex] + Molecule.massProton;
            }
            double[] massGrid = Recalibration.GetVals(ArrayUtils.Concat(uncalMassPeptide1, uncalMassPeptide2), 40, 20d);
            // Without charge pairs the grid is empty and the masses are not corrected.
            if(massGrid.Length == 0) return new LinearInterpolator(0);
            // There is one fit parameter for each grid point except the last. That last knot stays
            // zero here and in Mrqcof's padded array, so fit and result use the same function.
            double[] all = new double[massGrid.Length - 1];
            double chisq;
            // Null bounds leave every parameter unbounded, and the fit starts from all-zero
            // offsets.
            FitNonlin(uncalMassPeptide1, uncalMassPeptide2, chargePeptide1, chargePeptide2, massGrid, numPairs, all, null, null, out chisq);
            double[] knots = new double[all.Length + 1];
            Array.Copy(all, knots, all.Length);
            return new LinearInterpolator(massGrid, knots);
        }
        private static double GetUncalibratedMultipletMass(PeakListLayer pl, Multiplet multiplet) {
            return GetUncalibratedMultipletMass(pl, multiplet.IsotopeClusterIndices, multiplet.IsotopePatternStarts, multiplet.MassDiffs);
        }
        /// <summary>
        /// mass of the non-heavy monomer
        /// </summary>
        private static double GetUncalibratedMultipletMass(PeakListLayer pl, IList<int> isoClusterIndices,
           IList<int> isotopePatternStart, IList<double> massShifts) {
            // Returns the intensity-weighted mean of the clusters' monoisotopic masses, after
            // subtracting each cluster's mass shift. For example, 1000 at intensity 3 and 1008.01
            // with shift 8.01 at intensity 1 give 1000. Negative cluster indices are skipped, and
            // if all are skipped the 0/0 division yields NaN.
            double sumVal = 0;
            double sumInt = 0;
            for(int i = 0; i < isoClusterIndices.Count; i++) {
                if(isoClusterIndices[i] < 0) continue;
                double intensity, mass;
                GetUncalibratedMass(pl, isoClusterIndices[i], isotopePatternStart[i], out intensity, out mass);
                sumVal += ((mass - massShifts[i]) * intensity);
                sumInt += intensity;
            }
            sumVal /= sumInt;
            return sumVal;
        }
        /// <summary>
        /// Each member peak's m/z becomes a neutral mass as (mz - proton) * charge, for example
        /// 501.007 at charge 2 gives about 1000. The average spacing for its pattern position j +
        /// isotopePatternStart is removed. The results are averaged with intensity weights, and
        /// positions below zero are skipped.
        /// </summary>
        private static void GetUncalibratedMass(PeakListLayer pl, int isotopeClusterIndex,
          int isotopePatternStart, out double intensity, out double uncalibrated) {
            IsotopeCluster ic = pl.GetIsotopeCluster(isotopeClusterIndex);
            uncalibrated = 0;
            intensity = 0;
            int charge = ic.Charge;
            float maxInt = 0;
            for(int j = 0; j < ic.Count; j++) {
                if(j + isotopePatternStart < 0) continue;
                int i = ic.Members[j];
                double mz = pl.CenterMz[i];
                double mass = (mz - Molecule.massProton) * charge;
                double meanDiff = MolUtil.GetAverageDifferenceToMonoisotope(mass, j + isotopePatternStart);
                float val = pl.Intensities[i];
                if(val > maxInt) maxInt = val;
                uncalibrated += val * (mass - meanDiff);
                intensity += val;
            }
            // When nothing was summed, for instance because every position was negative or every
            // intensity was zero, all members are used again. This time each position is
            // multiplied by the spacing of a single isotope step. If the total is still zero, the
            // final division gives NaN.
            if(intensity == 0) {
                for(int j = 0; j < ic.Count; j++) {
                    int i = ic.Members[j];
                    double mz = pl.CenterMz[i];
                    double mass = (mz - Molecule.massProton) * charge;
                    double meanDiff = MolUtil.GetAverageDifferenceToMonoisotope(mass, 1);
                    float val = pl.Intensities[i];
                    if(val > maxInt) maxInt = val;
                    uncalibrated += val * (mass - (j + isotopePatternStart) * meanDiff);
                    intensity += val;
                }
            }
            uncalibrated = uncalibrated / intensity;
        }
        /// <summary>
        /// Runs Levenberg–Marquardt on a, which enters holding start values and leaves holding the
        /// fit. The first call, with alam at -1, sets up the workspace. Steps repeat until the
        /// damping leaves the range 1e-60 to 1e60 or 500 steps have been taken.
        /// </summary>
        private static void FitNonlin(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2, double[] mzGrid, int ndata,
           double[] a, double[] amin, double[] amax, out double chisq) {
            int ma = a.Length;
            double[,] covar = new double[ma, ma];
            double[,] alpha = new double[ma, ma];
            double alam = -1;
            double dummy = 0;
            double[,] oneda = null;
            int mfit = 0;
            double[] atry = null, beta = null, da = null;
            Mrqmin(mz1, mz2, charge1, charge2, mzGrid, ndata, a, amin, amax, covar, alpha, out chisq, ref alam, ref dummy, ref oneda, ref mfit, ref atry, ref beta, ref da);
            int itst = 0;
            while(alam > 1e-60 && alam < 1e+60 && itst++ < 500)
                Mrqmin(mz1, mz2, charge1, charge2, mzGrid, ndata, a, amin, amax, covar, alpha, out chisq, ref alam, ref dummy, ref oneda, ref mfit, ref atry, ref beta, ref da);
            // A closing call with zero damping solves the undamped system and sorts covar, and
            // chisq reports the best value found.
            alam = 0.0;
            Mrqmin(mz1, mz2, charge1, charge2, mzGrid, ndata, a, amin, amax, covar, alpha, out chisq, ref alam, ref dummy, ref oneda, ref mfit, ref atry, ref beta, ref da);
        }
        /// <summary>
        /// Performs one damped step. Null bounds are widened to the full double range on every
        /// call. A negative alamda allocates the workspace, sets the damping to 0.001 and evaluates
        /// alpha, beta and chi-square at a.
        /// </summary>
        private static void Mrqmin(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2, double[] mzGrid, int ndata, double[] a, double[] amin, double[] amax, double[,] covar,
           double[,] alpha, out double chisq, ref double alamda, ref double ochisq, ref double[,] oneda, ref int mfit, ref double[] atry, ref double[] beta, ref double[] da) {
            int ma = a.Length;
            if(amin == null) {
                amin = new double[a.Length];
                for(int i = 0; i < amin.Length; i++)
                    amin[i] = double.MinValue;
            }
            if(amax == null) {
                amax = new double[a.Length];
                for(int i = 0; i < amax.Length; i++)
                    amax[i] = double.MaxValue;
            }
            int j, k;
            if(alamda < 0) {
                atry = new double[ma];
                beta = new double[ma];
                da = new double[ma];
                mfit = ma;
                oneda = new double[mfit, 1];
                alamda = 0.001;
                Mrqcof(mz1, mz2, charge1, charge2, mzGrid, ndata, a, alpha, beta, out chisq);
                ochisq = (chisq);
                for(j = 0; j < ma; j++) atry[j] = a[j];
            }
            for(j = 0; j < ma; j++) {
                for(k = 0; k < ma; k++) covar[j, k] = alpha[j, k];
                // Damping scales only the diagonal by 1 + alamda, so a large alamda gives a short
                // step along the gradient and a small one gives a Gauss–Newton step.
                covar[j, j] = alpha[j, j] * (1.0 + alamda);
                oneda[j, 0] = beta[j];
            }
            // oneda is read back as the parameter step da.
            NumUtils.Gaussj(covar, mfit, oneda, 1);
            for(j = 0; j < mfit; j++)
                da[j] = oneda[j, 0];
            if(alamda == 0.0) {
                NumUtils.Covsrt(covar);
                chisq = (ochisq);
            } else {
                for(j = 0; j < ma; j++) {
                    double val = a[j] + da[j];
                    // A component that would leave its bounds keeps its previous trial value.
                    if(val >= amin[j] && val <= amax[j])
                        atry[j] = val;
                }
                // covar and da are reused to receive the trial alpha and beta. On acceptance they
                // are copied in as the new curvature and gradient, and the damping drops tenfold.
                // On rejection the damping grows tenfold and chisq reverts to the best value.
                Mrqcof(mz1, mz2, charge1, charge2, mzGrid, ndata, atry, covar, da, out chisq);
                if(chisq < ochisq) {
                    alamda = alamda * 0.1;
                    ochisq = (chisq);
                    for(j = 0; j < ma; ++j) {
                        for(k = 0; k < ma; ++k) alpha[j, k] = covar[j, k];
                        beta[j] = da[j];
                        a[j] = atry[j];
                    }
                } else {
                    alamda = alamda * 10.0;
                    chisq = (ochisq);
                }
            }
        }
        /// <summary>
        /// For each pair the residual is the neutral-mass difference after the offset is added to
        /// both m/z values. For example, 501.007 at charge 2 and 334.341 at charge 3 both give
        /// about 1000, so the residual is about 0. alpha gets the lower triangle of JᵀJ, beta gets
        /// -Jᵀr, and chisq is the sum of squared residuals.
        /// </summary>
        private static void Mrqcof(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2, double[] mzGrid, int ndata, double[] a, double[,] alpha, IList<double> beta, out double chisq) {
            int ma = a.Length;
            for(int j = 0; j < ma; j++) {
                for(int k = 0; k <= j; k++)
                    alpha[j, k] = 0.0;
                beta[j] = 0.0;
            }
            chisq = 0.0;
            double[] resids = new double[ndata];
            double[][] dyda = new double[ndata][];
            for(int i = 0; i < ndata; i++) {
                // The interpolator is rebuilt from the same knots for each pair, with a zero last
                // knot appended. Only the first a.Length knot derivatives enter the gradient.
                double[] aFull = new double[a.Length + 1];
                Array.Copy(a, aFull, a.Length);
                LinearInterpolator li = new LinearInterpolator(mzGrid, aFull);
                double[] dyda1, dyda2;
                resids[i] = (mz1[i] + li.Get(mz1[i], out dyda1) - Molecule.massProton) * charge1[i]
                    - (mz2[i] + li.Get(mz2[i], out dyda2) - Molecule.massProton) * charge2[i];
                dyda[i] = new double[a.Length];
                for(int j = 0; j < a.Length; j++)
                    dyda[i][j] = dyda1[j] * charge1[i] - dyda2[j] * charge2[i];
            }
            for(int i = 0; i < ndata; i++) {
                for(int j = 0; j < ma; j++) {
                    double wt = dyda[i][j];
                    for(int k = 0; k <= j; k++) {
                        alpha[j, k] += wt * dyda[i][k];
                    }
                    beta[j] -= resids[i] * wt;
                }
                chisq += resids[i] * resids[i];
            }
            // Copies the lower triangle into the upper one, because only k <= j was accumulated.
            for(int j = 1; j < ma; j++)
                for(int k = 0; k < j; k++)
                    alpha[k, j] = alpha[j, k];
        }
    }
}
