/*
 * Computes intensity-weighted neutral masses for the isotope clusters and multiplets in a raw
 * file's peak list, estimates their mass errors by bootstrap resampling, and fits an
 * error-normalization function that is shared across raw files. PrecalcMasses walks the regular
 * multiplets, the SIM multiplets and, for all-ion-fragmentation runs, the AIF multiplets. For each
 * one it fills in calibrated and uncalibrated mass, point, isotope and scan counts and resolution,
 * then writes the results back through the peak list layer. A multiplet mass is built bottom-up:
 * each member m/z becomes a neutral mass and is moved to the monoisotopic position, members are
 * averaged by intensity per cluster, and clusters are averaged again after their mass shifts are
 * removed. CalcErrorCorrection groups raw files by recalibration unit and first MS1 resolution,
 * gathers the masses and mass errors of charge pairs, fits one AutocorrFitfunc per group and
 * stores it in every file of that group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Data;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Raw;
using MsLib.Util;

namespace ObdaLio.Features
{
    /// <summary>
    /// All members are static and the class holds no state of its own; shared data is the
    /// PeakListLayer or peak dictionary passed in, and several methods load the layer's calibration
    /// on first use.
    /// </summary>
    public static class MassCalc
    {
        /// <summary>
        /// Calculate and save to disk the masses of all multiplets of a raw file.
        /// </summary>
        public static void PrecalcMasses(string mqparFile, int fileIndex)
        {
            // Runs the whole per-file precomputation. The parameters of the group that owns
            // fileIndex decide whether the AIF pass runs. Each pass is written right after it
            // finishes, so every write call sees multiplets that are already filled in. The bound
            // of 2,000,000 passed to the regular pass caps how many peaks its cache holds at once.
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams currentGroup = mqpar.GetGroupParamsForFile(fileIndex);
            string[] rawPaths = mqpar.FilePaths;
            string rawFile = rawPaths[fileIndex];

            // Only the positive layer of the run is processed, and that layer is disposed after
            // all passes have been written.
            RunLayer run = new Run(rawFile).GetPosLayer();
            PeakListLayer pl = run.PeakListLayer;

            PrecalcMasses(pl, 2000000);
            pl.WriteMultiplets();

            PrecalcMassesSim(pl, currentGroup.multiplicity);
            pl.WriteMultipletsSim();

            // AIF multiplets are computed and written only for groups whose LC-MS run type is
            // all-ion fragmentation.
            if (currentGroup.lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                PrecalcMassesAif(pl, currentGroup.multiplicity);
                pl.WriteMultipletsAif();
            }
            run.Dispose();
        }

        /// <summary>
        /// Estimates a multiplet's mass uncertainty as the spread of 150 bootstrap mass estimates,
        /// computed from a dictionary of slim peaks the caller has already loaded. The mean and the
        /// squared deviations are both divided by 150, so the result is the population standard
        /// deviation of the estimates. For example, if half the estimates are 1000.002 and half are
        /// 999.998, the mean is 1000 and the result is 0.002.
        /// </summary>
        public static double GetMassErrorEstimate(int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList, Dictionary<int, SlimPeak2> peaks)
        {
            double[] fulls = new double[150];
            for (int i = 0; i < 150; i++)
                fulls[i] = GetFullIsotopePatternMassEstimateBootstrap(isoClusterIndices, isotopePatternStart, massShifts, isotopeClusters, peaks);
            double meanFull = 0.0;
            for (int i = 0; i < 150; i++)
                meanFull += fulls[i];
            meanFull /= 150.0;
            double sigmaFull = 0;
            for (int i = 0; i < 150; i++)
                sigmaFull += (meanFull - fulls[i]) * (meanFull - fulls[i]);
            sigmaFull /= 150.0;
            sigmaFull = Math.Sqrt(sigmaFull);
            return sigmaFull;
        }

        /// <summary>
        /// Gives the same estimate as the overload above, but first loads every peak the estimator
        /// will touch through GetPeaks. Each peak is therefore fetched from the layer once, even
        /// though it is read in all 150 resamples.
        /// </summary>
        public static double GetMassErrorEstimate(int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList)
        {
            double[] fulls = new double[150];
            // The peak set is collected with the same position filter and all-members fallback as
            // the estimator, so every index the estimator looks up is present in the dictionary.
            Dictionary<int, Peak> peaks = GetPeaks(isoClusterIndices, isotopeClusters, isotopePatternStart, peakList);
            for (int i = 0; i < 150; i++)
                fulls[i] = GetFullIsotopePatternMassEstimateBootstrap(isoClusterIndices, isotopePatternStart, massShifts, isotopeClusters, peaks);
            double meanFull = 0.0;
            for (int i = 0; i < 150; i++)
                meanFull += fulls[i];
            meanFull /= 150.0;
            double sigmaFull = 0;
            for (int i = 0; i < 150; i++)
                sigmaFull += (meanFull - fulls[i]) * (meanFull - fulls[i]);
            sigmaFull /= 150.0;
            sigmaFull = Math.Sqrt(sigmaFull);
            return sigmaFull;
        }

        /// <summary>
        /// Builds a lookup of full Peak objects keyed by peak index. An index that appears more
        /// than once, because clusters share members, is loaded only at its first occurrence, and
        /// peakList.GetPeak is called once per distinct index.
        /// </summary>
        private static Dictionary<int, Peak> GetPeaks(IList<int> isoClusterIndices, IList<IsotopeCluster> isotopeClusters, IList<int> isotopePatternStart, IPeakListLayer peakList)
        {
            IEnumerable<int> peakInds = GetAllPeakIndices(isoClusterIndices, isotopeClusters, isotopePatternStart);
            Dictionary<int, Peak> cache = new Dictionary<int, Peak>();
            Peak peak;
            foreach (int ind in peakInds)
                if (!cache.ContainsKey(ind))
                {
                    peak = peakList.GetPeak(ind);
                    cache.Add(ind, peak);
                }
            return cache;
        }

        /// <summary>
        /// Lists the peak indices that GetFullIsotopePatternMassEstimateBootstrap will read for one
        /// multiplet. Slots with a negative cluster index are skipped. A member at position j is
        /// kept only when j plus the slot's pattern start is not negative. For example, with
        /// pattern start -1 a four-member cluster contributes members 1 to 3 to peakInds, while all
        /// four go to allInds.
        /// </summary>
        private static IEnumerable<int> GetAllPeakIndices(IList<int> isoClusterIndices, IList<IsotopeCluster> isotopeClusters, IList<int> isotopePatternStart)
        {
            List<int> peakInds = new List<int>();
            List<int> allInds = new List<int>();
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                    continue;
                // isotopePatternStart is indexed by the multiplet slot i, in step with
                // isoClusterIndices, and not by the cluster index.
                IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
                for (int j = 0; j < ic.Count; j++)
                {
                    allInds.Add(ic.Members[j]);
                    if (j + isotopePatternStart[i] < 0)
                        continue;
                    peakInds.Add(ic.Members[j]);
                }
            }
            // When every position was negative, the estimator falls back to all members.
            // The result can hold duplicates when clusters share members; GetPeaks removes them.
            return (peakInds.Count == 0 ? allInds : peakInds).ToArray();
        }

        /// <summary>
        /// Compute average mass using all peaks, so that each raw mz goes to the consensus.
        /// </summary>
        internal static double GetFullIsotopePatternMassEstimateBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart,
            IList<double> massShifts, IList<IsotopeCluster> isotopeClusters, IDictionary<int, Peak> peaks)
        {
            // Pools usable points from every cluster member into one list of neutral monoisotopic
            // mass estimates, each weighted by its original intensity, and returns a bootstrap
            // weighted mean of that pool. Every member index reached must be a key of peaks;
            // GetPeaks builds such a dictionary for this overload.
            List<double> masses = new List<double>();
            List<double> intensities = new List<double>();
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                    continue;
                IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
                int charge = ic.Charge;
                for (int j = 0; j < ic.Count; j++)
                {
                    if (j + isotopePatternStart[i] < 0)
                        continue;
                    int ind = ic.Members[j];
                    Peak peak = peaks[ind];
                    // Each scan-level point of a peak becomes its own entry, so a peak spanning
                    // more scans carries more weight in the pooled mean.
                    for (int k = 0; k < peak.Count; k++)
                    {
                        intensities.Add(peak.OrigIntensityProfile[k]);
                        double mz = peak.GetCalibCenterMz(k);
                        // Converts m/z to neutral mass by removing one proton and multiplying by
                        // the charge; for charge 2 and m/z 500.5 the result is 2 times (500.5
                        // minus massProton).
                        double m = (mz - Molecule.massProton) * charge;
                        // Subtracting the average isotope step for position j + start moves the
                        // point to the monoisotopic mass. Subtracting massShifts[i] removes that
                        // slot's shift, so every slot estimates the same unshifted mass.
                        masses.Add(m - MolUtil.GetAverageDifferenceToMonoisotope(m, j + isotopePatternStart[i]) - massShifts[i]);
                    }
                }
            }
            // masses is empty only when no point survived the first pass: every slot was skipped,
            // every position was negative, or the peaks had no points.
            if (masses.Count > 0)
            {
                return BootstrapWeightedMean(masses.ToArray(), intensities.ToArray());
            }
            else
            {
                // In the fallback every member is used, including negative positions, and the
                // isotope offset is extrapolated linearly as position times the one-step average
                // difference. With start -2, the first member sits at position -2, so twice the
                // one-step difference is added instead of subtracted.
                for (int i = 0; i < isoClusterIndices.Count; i++)
                {
                    if (isoClusterIndices[i] < 0)
                        continue;
                    IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
                    int charge = ic.Charge;
                    for (int j = 0; j < ic.Count; j++)
                    {
                        int ind = ic.Members[j];
                        Peak peak = peaks[ind];
                        for (int k = 0; k < peak.Count; k++)
                        {
                            intensities.Add(peak.OrigIntensityProfile[k]);
                            double mz = peak.GetCalibCenterMz(k);
                            double m = (mz - Molecule.massProton) * charge;
                            masses.Add(m - (j + isotopePatternStart[i]) * MolUtil.GetAverageDifferenceToMonoisotope(m, 1) - massShifts[i]);
                        }
                    }
                }
                return BootstrapWeightedMean(masses.ToArray(), intensities.ToArray());
            }
        }

        /// <summary>
        /// Compute average mass using all peaks of the slim peak representation.
        /// </summary>
        internal static double GetFullIsotopePatternMassEstimateBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart,
            IList<double> massShifts, IList<IsotopeCluster> isotopeClusters, IDictionary<int, SlimPeak2> peaks)
        {
            // Uses the same pooling and fallback as the Peak overload, but reads each point's m/z
            // and intensity from SlimPeak2. The caller supplies the dictionary, and it must hold
            // every member index reached.
            List<double> masses = new List<double>();
            List<double> intensities = new List<double>();
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                    continue;
                IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
                int charge = ic.Charge;
                for (int j = 0; j < ic.Count; j++)
                {
                    if (j + isotopePatternStart[i] < 0)
                        continue;
                    int ind = ic.Members[j];
                    SlimPeak2 peak = peaks[ind];
                    for (int k = 0; k < peak.Count; k++)
                    {
                        intensities.Add(peak.GetIntensity(k));
                        double mz = peak.GetMz(k);
                        double m = (mz - Molecule.massProton) * charge;
                        masses.Add(m - MolUtil.GetAverageDifferenceToMonoisotope(m, j + isotopePatternStart[i]) - massShifts[i]);
                    }
                }
            }
            if (masses.Count > 0)
            {
                // The lists are passed without copying to arrays, since BootstrapWeightedMean
                // accepts any IList.
                return BootstrapWeightedMean(masses, intensities);
            }
            else
            {
                for (int i = 0; i < isoClusterIndices.Count; i++)
                {
                    if (isoClusterIndices[i] < 0)
                        continue;
                    IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
                    int charge = ic.Charge;
                    for (int j = 0; j < ic.Count; j++)
                    {
                        int ind = ic.Members[j];
                        SlimPeak2 peak = peaks[ind];
                        for (int k = 0; k < peak.Count; k++)
                        {
                            intensities.Add(peak.GetIntensity(k));
                            double mz = peak.GetMz(k);
                            double m = (mz - Molecule.massProton) * charge;
                            masses.Add(m - (j + isotopePatternStart[i]) * MolUtil.GetAverageDifferenceToMonoisotope(m, 1) - massShifts[i]);
                        }
                    }
                }
                return BootstrapWeightedMean(masses, intensities);
            }
        }



        /// <summary>
        /// Stores the bootstrap spread of the multiplet's mass in MassError. It uses the
        /// multiplet's own cluster indices, pattern starts and mass differences, the layer's
        /// isotope clusters, and the slim peaks the caller has loaded.
        /// </summary>
        internal static void SetMassError(Multiplet c, IPeakListLayer peakList, Dictionary<int, SlimPeak2> peaks)
        {
            c.MassError = GetMassErrorEstimate(c.IsotopeClusterIndices, c.IsotopePatternStarts, c.MassDiffs, peakList.IsotopeClusters, peakList, peaks);
        }

        /// <summary>
        /// Applies one shared index array to both lists, so each resampled mass keeps its own
        /// weight, then takes the weighted mean of the resample.
        /// </summary>
        private static double BootstrapWeightedMean(IList<double> x, IList<double> weights)
        {
            int[] bootstrap = BaseLib.Num.Bootstrap.GetBootstrapIndices(x.Count);
            return WeightedMean(x.SubArray(bootstrap), weights.SubArray(bootstrap));
        }

        /// <summary>
        /// Returns sum(x*w) divided by sum(w); for x = {1000, 1002} and w = {3, 1} that is 4002/4 =
        /// 1000.5. Weights must line up with x by position. If the weights sum to zero, the
        /// floating-point division yields NaN or infinity rather than throwing.
        /// </summary>
        private static double WeightedMean(IList<double> x, IList<double> weights)
        {
            double sum1 = 0;
            double sum2 = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sum1 += x[i] * weights[i];
                sum2 += weights[i];
            }
            return sum1 / sum2;
        }

        /// <summary>
        /// Entry point for fitting the mass-error normalization. Raw files are grouped so that
        /// files with the same recalibration unit and the same first MS1 resolution share one
        /// fitted function. Each group is then fitted and written independently, and nthreads is
        /// handed on to the nonlinear fit.
        /// </summary>
        public static void CalcErrorCorrection(string mqparFile, int nthreads)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            string[] rawFiles = mqpar.FilePaths;

            Dictionary<Tuple<bool, float>, List<string>> res2raw = GetRes2Raw(rawFiles, mqpar);

            foreach (KeyValuePair<Tuple<bool, float>, List<string>> kvp in res2raw)
                CalcErrorCorrection(kvp.Value.ToArray(), nthreads, kvp.Key.Item1);
        }

        /// <summary>
        /// Opens each raw file's positive layer only to read its MS1 resolution, then disposes it.
        /// The key pairs the group's ppm flag with the first entry of Ms1Resolution. When that
        /// array is null or empty the key uses int.MaxValue converted to float, so all such files
        /// share a key with each other. Tuple keys compare by value, so files with equal pairs land
        /// in the same list in file order.
        /// </summary>
        private static Dictionary<Tuple<bool, float>, List<string>> GetRes2Raw(IList<string> rawFiles, DorleRaParams mqpar)
        {
            Dictionary<Tuple<bool, float>, List<string>> res2raw = new Dictionary<Tuple<bool, float>, List<string>>();
            for (int i = 0; i < rawFiles.Count; i++)
            {
                string rawFile = rawFiles[i];
                // Group parameters are looked up by position i, so rawFiles must be in the same
                // order as the parameter file's paths.
                GroupParams currentGroup = mqpar.GetGroupParamsForFile(i);
                RunLayer posLayer = new Run(rawFile).GetPosLayer();
                RawFileLayer rfl = posLayer.RawFileLayer;
                float[] ms1res = rfl.Ms1Resolution;
                float ms1reso1 = ms1res != null && ms1res.Length > 0 ? ms1res[0] : int.MaxValue;
                bool inPpm = currentGroup.recalibrationInPpm;
                Tuple<bool, float> reso = new Tuple<bool, float>(inPpm, ms1reso1);
                if (!res2raw.ContainsKey(reso))
                    res2raw.Add(reso, new List<string>());
                res2raw[reso].Add(rawFile);
                posLayer.Dispose();
            }
            return res2raw;
        }

        /// <summary>
        /// Collects the mass errors and masses of both multiplets of every charge pair across all
        /// files of one group, then fits one normalization for the whole group, in Da or in ppm.
        /// The four lists stay index-aligned: entry n of each list belongs to the nth pair seen.
        /// </summary>
        private static void CalcErrorCorrection(string[] rawFiles, int nthreads, bool inPpm)
        {
            List<double> errs1 = new List<double>();
            List<double> errs2 = new List<double>();
            List<double> ms1 = new List<double>();
            List<double> ms2 = new List<double>();

            foreach (string rawFile in rawFiles)
            {
                RunLayer posLayer = new Run(rawFile).GetPosLayer();
                PeakListLayer peakListLayer = posLayer.PeakListLayer;
                peakListLayer.ReadCalibration();
                // Each charge pair holds two multiplet indices, and only its first two entries are
                // read.
                int[][] chargePairs = peakListLayer.ChargePairs;
                foreach (int[] pair in chargePairs)
                {
                    int ind1 = pair[0];
                    int ind2 = pair[1];

                    Multiplet ml1 = peakListLayer.GetMultiplet(ind1);
                    Multiplet ml2 = peakListLayer.GetMultiplet(ind2);

                    double err1 = ml1.MassError;
                    double err2 = ml2.MassError;
                    double mass1 = ml1.Mass;
                    double mass2 = ml2.Mass;

                    errs1.Add(err1);
                    errs2.Add(err2);
                    ms1.Add(mass1);
                    ms2.Add(mass2);
                }
                posLayer.Dispose();
                // A collection is forced after each file is disposed, so memory from the previous
                // file can be reclaimed before the next one is opened.
                GC.Collect();
            }

            // Both fits use epsilon 5e-5 for the fit and a bin size of 1000 pairs per error bin.
            if (inPpm)
                CalcErrorCorrectionPpm(rawFiles, nthreads, errs1, errs2, ms1, ms2, 5e-5, 1000);
            else
                CalcErrorCorrectionDa(rawFiles, nthreads, errs1, errs2, ms1, ms2, 5e-5, 1000);
        }

        /// <summary>
        /// Fits a function of the absolute mass error, defined on knot positions errsX, that
        /// rescales each error. The goal is that, within each bin of pairs ranked by combined
        /// error, the median-based spread of the normalized mass difference is 1. Pairs are ranked
        /// by err1^2 + err2^2 and cut into equal-count bins, and the knots sit at quantiles of all
        /// individual errors. The fitted function is written into every raw file of the group; if
        /// fitting fails or there is nothing to fit, a function built from 10 is written instead.
        /// </summary>
        private static void CalcErrorCorrectionDa(IEnumerable<string> rawFiles, int nthreads, IList<double> errs1, IList<double> errs2, IList<double> ms1, IList<double> ms2, double epsilon, int binsize)
        {
            double[] unionErrs = new double[errs1.Count];
            for (int i = 0; i < unionErrs.Length; i++)
                unionErrs[i] = errs1[i] * errs1[i] + errs2[i] * errs2[i];
            int[] erroInds = unionErrs.Order();
            // Gives about one bin per binsize pairs, at least 1 and at most 40: 2500 pairs with
            // binsize 1000 give 2 bins, and 100000 pairs give 40.
            int nbins = Math.Min(Math.Max((int)(erroInds.Length / (1.0 * binsize)), 1), 40);
            int[] binind = new int[erroInds.Length];
            // The pair at rank i in erroInds goes to bin i*nbins/n under integer division, so bins
            // hold nearly equal counts. With n = 2500 and 2 bins, ranks 0 to 1249 go to bin 0 and
            // ranks 1250 to 2499 go to bin 1.
            for (int i = 0; i < erroInds.Length; i++)
                binind[erroInds[i]] = i * nbins / erroInds.Length;
            int[][] bininds = SplitInds(binind, nbins);
            // The number of knots is capped at nbins/3 + 1 under integer truncation, so 2 bins
            // allow 1 knot and 40 bins allow 14.
            double[] errsX = GetXPositionsDa(errs1, errs2, (int)(nbins / 3.0) + 1);

            // The fit sees one data point per bin: x is the bin number, the target is 1 and every
            // weight is 1.
            double[] xtmp = new double[nbins];
            double[] ytmp = new double[nbins];
            double[] w = new double[nbins];
            for (int i = 0; i < nbins; i++)
            {
                xtmp[i] = i;
                ytmp[i] = 1;
                w[i] = 1;
            }
            // Model for one bin. It rounds x back to a bin number and builds a candidate function
            // from the current parameters aa. It then scales both errors of each pair in that bin
            // and returns the square root of the median of the squared pair difference over the
            // combined scaled variance. The fit therefore drives this value toward 1 in every bin.
            Func<double, double[], double> arm = (x1, aa) =>
            {
                double bin = Math.Round(x1);
                AutocorrFitfunc fit = new AutocorrFitfunc(errsX, aa);
                List<double> normMassDiffs = new List<double>();
                foreach (int ind in bininds[(int)bin])
                {
                    // Each error of a pair is scaled by the function evaluated at its own size, so
                    // small and large errors can be corrected by different factors.
                    double err1 = errs1[ind] * fit.Interpolate(errs1[ind]);
                    double err2 = errs2[ind] * fit.Interpolate(errs2[ind]);
                    double variance = err1 * err1 + err2 * err2;
                    normMassDiffs.Add((ms1[ind] - ms2[ind]) * (ms1[ind] - ms2[ind]) / variance);
                }
                // The square root of the median of the squared ratios equals the median absolute
                // ratio, which a few outlying pairs barely move.
                return Math.Sqrt(normMassDiffs.Median());
            };
            // Every knot parameter starts at 0.1.
            double[] initPar = new double[errsX.Length];
            for (int i = 0; i < errsX.Length; i++)
                initPar[i] = 0.1;

            AutocorrFitfunc res;

            // With no pairs, errsX is empty and the fixed function is used. xtmp always has at
            // least one entry because nbins is at least 1.
            if (xtmp.Length > 0 && errsX.Length > 0)
            {
                double temp = 0;
                try
                {
                    NumUtils.FitNonlin(xtmp, ytmp, w, initPar, null, null, out temp, arm, epsilon, nthreads);
                    // The function is built from initPar after FitNonlin returns, so whatever
                    // values that array then holds become the stored parameters.
                    res = new AutocorrFitfunc(errsX, initPar);
                }
                catch (Exception)
                {
                    // Any exception from the fit falls back to the same fixed function that is
                    // used when there is nothing to fit.
                    res = new AutocorrFitfunc(10);
                }
            }
            else
                res = new AutocorrFitfunc(10);
            // Each file of the group is reopened, receives the same normalization object and
            // writes it before the layer is disposed.
            foreach (string rawFile in rawFiles)
            {
                RunLayer posLayer = new Run(rawFile).GetPosLayer();
                PeakListLayer peakListLayer = posLayer.PeakListLayer;

                peakListLayer.MassErrorNormalization = res;
                peakListLayer.WriteMassErrorNorm();

                posLayer.Dispose();
            }
        }

        /// <summary>
        /// Ppm counterpart of the Da fit. Pairs are ranked by the sum of squared relative errors,
        /// and knots are placed in ppm; binning, knot count and fit setup otherwise follow the Da
        /// method. For example, an error of 0.001 on a mass of 1000 is read at 1 ppm.
        /// </summary>
        private static void CalcErrorCorrectionPpm(IEnumerable<string> rawFiles, int nthreads, IList<double> errs1, IList<double> errs2, IList<double> ms1, IList<double> ms2, double epsilon, int binsize)
        {
            double[] ppmErrs = new double[errs1.Count];
            for (int i = 0; i < ppmErrs.Length; i++)
                ppmErrs[i] = errs1[i] / ms1[i] * errs1[i] / ms1[i] + errs2[i] / ms2[i] * errs2[i] / ms2[i];
            int[] erroInds = ppmErrs.Order();
            int nbins = Math.Min(Math.Max((int)(erroInds.Length / (1.0 * binsize)), 1), 40);
            int[] binind = new int[erroInds.Length];
            for (int i = 0; i < erroInds.Length; i++)
                binind[erroInds[i]] = i * nbins / erroInds.Length;
            int[][] bininds = SplitInds(binind, nbins);
            double[] errsX = GetXPositionsPpm(errs1, errs2, ms1, ms2, (int)(nbins / 3.0) + 1);

            double[] xtmp = new double[nbins];
            double[] ytmp = new double[nbins];
            double[] w = new double[nbins];
            for (int i = 0; i < nbins; i++)
            {
                xtmp[i] = i;
                ytmp[i] = 1;
                w[i] = 1;
            }
            Func<double, double[], double> arn = (x1, aa) =>
            {
                double bin = Math.Round(x1);
                AutocorrFitfunc fit = new AutocorrFitfunc(errsX, aa);
                List<double> normMassDiffs = new List<double>();
                foreach (int ind in bininds[(int)bin])
                {
                    // fit.Interpolate is read at the error in ppm, but its result multiplies the
                    // error in Da. The variance therefore stays in Da squared, matching the
                    // squared mass difference.
                    double err1 = errs1[ind] * fit.Interpolate(errs1[ind] / ms1[ind] * 1e6);
                    double err2 = errs2[ind] * fit.Interpolate(errs2[ind] / ms2[ind] * 1e6);
                    double variance = err1 * err1 + err2 * err2;
                    normMassDiffs.Add((ms1[ind] - ms2[ind]) * (ms1[ind] - ms2[ind]) / variance);
                }
                return Math.Sqrt(normMassDiffs.Median());
            };
            double[] initPar = new double[errsX.Length];
            for (int i = 0; i < errsX.Length; i++)
                initPar[i] = 0.1;

            AutocorrFitfunc res;

            if (xtmp.Length > 0 && errsX.Length > 0)
            {
                double temp = 0;
                try
                {
                    // Same fit call as the Da method, with the ppm model arn in place of arm.
                    NumUtils.FitNonlin(xtmp, ytmp, w, initPar, null, null, out temp, arn, epsilon, nthreads);
                    res = new AutocorrFitfunc(errsX, initPar);
                }
                catch (Exception)
                {
                    res = new AutocorrFitfunc(10);
                }
            }
            else
                res = new AutocorrFitfunc(10);
            // Every file of the group receives the same ppm normalization object, exactly as in
            // the Da method.
            foreach (string rawFile in rawFiles)
            {
                RunLayer posLayer = new Run(rawFile).GetPosLayer();
                PeakListLayer peakListLayer = posLayer.PeakListLayer;

                peakListLayer.MassErrorNormalization = res;
                peakListLayer.WriteMassErrorNorm();

                posLayer.Dispose();
            }
        }

        /// <summary>
        /// Inverts a bin assignment: binind[i] is the bin of pair i, and the result lists the pair
        /// indices of each bin in ascending order. For binind {1, 0, 1} and 2 bins the result is
        /// {{1}, {0, 2}}. Every value in binind must lie in 0..nbins-1.
        /// </summary>
        private static int[][] SplitInds(IList<int> binind, int nbins)
        {
            List<int>[] bins = new List<int>[nbins];
            for (int i = 0; i < nbins; i++)
                bins[i] = new List<int>();
            for (int i = 0; i < binind.Count; i++)
                bins[binind[i]].Add(i);
            int[][] res = new int[bins.Length][];
            for (int i = 0; i < res.Length; i++)
                res[i] = bins[i].ToArray();
            return res;
        }

        /// <summary>
        /// Chooses knot positions for the ppm fit as evenly spaced quantiles of all individual
        /// errors in ppm, pooling both errors of each pair. An empty input gives an empty array,
        /// which the caller treats as nothing to fit.
        /// </summary>
        private static double[] GetXPositionsPpm(IList<double> errs1, IList<double> errs2, IList<double> ms1, IList<double> ms2, int maxBins)
        {
            double[] xpos = new double[errs1.Count + errs2.Count];
            if (xpos.Length == 0)
                return new double[0];
            for (int i = 0; i < errs1.Count; i++)
                xpos[i] = errs1[i] / ms1[i] * 1e6;
            for (int i = 0; i < errs2.Count; i++)
                xpos[errs1.Count + i] = errs2[i] / ms2[i] * 1e6;
            Array.Sort(xpos);
            // Gives about one knot per 1200 errors, at least 2 but never more than maxBins, so a
            // maxBins of 1 leaves a single knot.
            int bins = Math.Max((int)(xpos.Length / 1200.0), 2);
            bins = Math.Min(bins, maxBins);
            double[] res = new double[bins];
            // A single knot is placed at the smallest error.
            if (bins == 1)
                res[0] = xpos[0];
            else
                for (int i = 0; i < res.Length; i++)
                {
                    // Knot i takes the sorted value at fraction i/(bins-1) of the range, so the
                    // first and last knots are the minimum and maximum. With 6000 errors and 3
                    // knots the indices are 0, 3000 and 5999, since Math.Round rounds 2999.5 to
                    // the even 3000.
                    int ind = (int)Math.Round(i / (res.Length - 1.0) * (xpos.Length - 1));
                    res[i] = xpos[ind];
                }
            return res;
        }

        /// <summary>
        /// Applies the same knot selection as GetXPositionsPpm to the absolute errors in Da.
        /// </summary>
        private static double[] GetXPositionsDa(IList<double> errs1, IList<double> errs2, int maxBins)
        {
            double[] xpos = new double[errs1.Count + errs2.Count];
            if (xpos.Length == 0)
                return new double[0];
            for (int i = 0; i < errs1.Count; i++)
                xpos[i] = errs1[i];
            for (int i = 0; i < errs2.Count; i++)
                xpos[errs1.Count + i] = errs2[i];
            Array.Sort(xpos);
            int bins = Math.Max((int)(xpos.Length / 1200.0), 2);
            bins = Math.Min(bins, maxBins);
            double[] res = new double[bins];
            if (bins == 1)
                res[0] = xpos[0];
            else
            {
                for (int i = 0; i < res.Length; i++)
                {
                    int ind = (int)Math.Round(i / (res.Length - 1.0) * (xpos.Length - 1));
                    res[i] = xpos[ind];
                }
            }
            return res;
        }

        #region Dealing with hard drive caching

        /// <summary>
        /// Computes masses for every regular multiplet while keeping at most maxPeaks peaks in the
        /// cache. Peaks are loaded in chunks. Whenever the loop reaches the multiplet index held in
        /// ii, the cache is cleared and refilled with the peak indices that GetNextPeakInds
        /// returns. That call receives ii by reference, so it can set where the next reload
        /// happens. The per-multiplet calculation reads peaks only from the cache, so each chunk
        /// must contain all peaks of the multiplets processed before the next reload.
        /// </summary>
        public static void PrecalcMasses(PeakListLayer pl, int maxPeaks)
        {
            Cache<int, Peak> cache = new Cache<int, Peak>();
            cache.MaxEntries = maxPeaks;
            int ii = 0;
            int subsetStart = 0;
            for (int multind = subsetStart; multind < pl.MultipletCount; multind++)
            {
                // Since ii starts at 0, the first reload happens on the first multiplet.
                if (multind == ii)
                {
                    cache.Clear();
                    int[] subset = pl.GetNextPeakInds(ref ii, maxPeaks);
                    pl.ReadPeaks(cache, subset);
                }

                Multiplet c = pl.GetMultiplet(multind);
                // The charge is taken from the layer, not from the multiplet object.
                int charge = pl.GetMultipletCharge(multind);
                double uncalibrated;
                int npoints, niso, nscans;
                float fwhm;
                double[] monoIsoMzs;
                double[] highestPeakMzs;
                c.Mass = GetCalibratedAndUncalibratedMultipletMass(pl, multind, out uncalibrated,
                    out npoints, out niso, out nscans, out fwhm, cache, out monoIsoMzs, out highestPeakMzs);
                c.UncalibratedMass = uncalibrated;
                c.Npoints = npoints;
                c.Niso = niso;
                c.Nscans = nscans;
                // Resolution is m/z divided by peak width, with the neutral mass turned back into
                // m/z by dividing by the charge and adding one proton. For Mass 1000, charge 2 and
                // fwhm 0.01 it is 100 times (500 plus massProton).
                c.Resolution = (float)((c.Mass / charge + Molecule.massProton) / fwhm);
                c.HighestPeakMzs = highestPeakMzs;
            }
        }

        /// <summary>
        /// SIM counterpart of the regular pass. No peak cache is used, because the SIM lookup reads
        /// peaks by index through the layer.
        /// </summary>
        public static void PrecalcMassesSim(PeakListLayer pl, byte multiplicity)
        {
            for (int multind = 0; multind < pl.MultipletCountSim; multind++)
            {
                Multiplet c = pl.GetMultipletSim(multind);
                int charge = pl.GetMultipletChargeSim(multind);
                double uncalibrated;
                int npoints, niso, nscans;
                float fwhm;
                double[] monoIsoMzs;
                double[] highestPeakMzs;
                c.Mass = GetCalibratedAndUncalibratedMultipletMassSim(pl, multind, out uncalibrated, out npoints, out niso, out nscans, out fwhm, out monoIsoMzs, out highestPeakMzs);
                c.UncalibratedMass = uncalibrated;
                c.Npoints = npoints;
                c.Niso = niso;
                c.Nscans = nscans;
                c.Resolution = (float)((c.Mass / charge + Molecule.massProton) / fwhm);
            }
        }

        /// <summary>
        /// AIF counterpart of the regular pass. PrecalcMasses calls it only when the group's run
        /// type is all-ion fragmentation.
        /// </summary>
        public static void PrecalcMassesAif(PeakListLayer pl, byte multiplicity)
        {
            for (int multind = 0; multind < pl.MultipletCountAif; multind++)
            {
                Multiplet c = pl.GetMultipletAif(multind);
                int charge = pl.GetMultipletChargeAif(multind);
                double uncalibrated;
                int npoints, niso, nscans;
                float fwhm;
                double[] monoIsoMzs;
                double[] highestPeakMzs;
                c.Mass = GetCalibratedAndUncalibratedMultipletMassAif(pl, multind, out uncalibrated, out npoints, out niso, out nscans, out fwhm, out monoIsoMzs, out highestPeakMzs);
                c.UncalibratedMass = uncalibrated;
                c.Npoints = npoints;
                c.Niso = niso;
                c.Nscans = nscans;
                c.Resolution = (float)((c.Mass / charge + Molecule.massProton) / fwhm);
            }
        }

        /// <summary>
        /// Looks up the regular multiplet by index and forwards its cluster indices, pattern starts
        /// and mass differences to the multi-cluster estimator. The cache must already hold that
        /// multiplet's peaks.
        /// </summary>
        public static double GetCalibratedAndUncalibratedMultipletMass(PeakListLayer pl, int labelInd, out double uncalibratedMass,
                                                                       out int npoints, out int niso, out int nscans, out float fwhm,
                                                                       Cache<int, Peak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            Multiplet c = pl.GetMultiplet(labelInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBoth(pl, c.IsotopeClusterIndices, c.IsotopePatternStarts,
                c.MassDiffs, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, peakCache, out monoIsoMzs, out highestPeakMzs);
        }

        /// <summary>
        /// SIM lookup; it forwards the same data as the regular lookup, without a cache.
        /// </summary>
        public static double GetCalibratedAndUncalibratedMultipletMassSim(PeakListLayer pl, int labelInd, out double uncalibratedMass,
                                                                       out int npoints, out int niso, out int nscans, out float fwhm,
                                                                       out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            Multiplet c = pl.GetMultipletSim(labelInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBothSim(pl, c.IsotopeClusterIndices, c.IsotopePatternStarts,
                c.MassDiffs, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, out monoIsoMzs, out highestPeakMzs);
        }

        /// <summary>
        /// AIF lookup; it also passes the layer's calibration splines and ppm flag.
        /// </summary>
        public static double GetCalibratedAndUncalibratedMultipletMassAif(PeakListLayer pl, int labelInd, out double uncalibratedMass,
                                                                out int npoints, out int niso, out int nscans, out float fwhm,
                                                                out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            Multiplet c = pl.GetMultipletAif(labelInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBothAif(pl, c.IsotopeClusterIndices, c.IsotopePatternStarts,
                c.MassDiffs, pl.mzDependentCalibration, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, out monoIsoMzs,
                out highestPeakMzs, pl.massRecalibrationInPpm);
        }

        /// <summary>
        /// Combines the per-cluster estimates of one multiplet into its mass, loading calibration
        /// on first use. Each cluster's calibrated and uncalibrated masses lose the slot's mass
        /// shift and are averaged, weighted by the cluster's summed intensity. Point and isotope
        /// counts add up across clusters. fwhm is the median over all member peaks of all clusters,
        /// because tempFwhm is shared. Slots with a negative cluster index are skipped and leave 0
        /// in monoIsoMzs and highestPeakMzs.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBoth(PeakListLayer pl,
            int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, out double uncalibrated,
            out int npoints, out int niso, out int nscans, out float fwhm, Cache<int, Peak> peakCache, out double[] monoIsoMzs,
            out double[] highestPeakMzs)
        {
            if (pl.mzDependentCalibration == null)
                pl.ReadCalibration();

            double mass = 0;
            uncalibrated = 0;
            double intsum = 0;
            npoints = 0;
            List<float> tempFwhm = new List<float>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];

            niso = 0;

            int minscan = Int32.MaxValue;
            int maxscan = Int32.MinValue;

            for (int i = 0; i < isoClusterIndices.Length; i++)
            {
                if (isoClusterIndices[i] < 0)
                    continue;

                double currentIntensity, currentUncalibrated;
                int currentNpoints, currentNiso;
                int firstScanInd, lastScanInd;
                double currentMass = GetFullIsotopePatternMassEstimateNoBootstrapBoth(pl, isoClusterIndices[i], isotopePatternStart[i],
                    out currentIntensity, out currentUncalibrated,
                    out currentNpoints, out currentNiso, out firstScanInd, out lastScanInd, tempFwhm, peakCache, out highestPeakMzs[i]);
                minscan = Math.Min(firstScanInd, minscan);
                maxscan = Math.Max(lastScanInd, maxscan);
                // monoIsoMzs receives the cluster's calibrated mass before the shift is removed.
                monoIsoMzs[i] = currentMass;
                // For two clusters, one of mass 1000 with intensity 3 and one of mass 1008 with
                // shift 8 and intensity 1, the result is (1000*3 + 1000*1)/4 = 1000.
                mass += (currentMass - massShifts[i]) * currentIntensity;
                uncalibrated += (currentUncalibrated - massShifts[i]) * currentIntensity;
                intsum += currentIntensity;
                npoints += currentNpoints;
                niso += currentNiso;
            }
            mass /= intsum;
            uncalibrated /= intsum;
            fwhm = tempFwhm.ToArray().Median();

            // nscans spans from the earliest first scan to the latest last scan over all clusters;
            // scans 10..20 in one cluster and 15..30 in another give 21.
            nscans = maxscan - minscan + 1;
            return mass;
        }

        /// <summary>
        /// SIM version of the multiplet combination. It reads clusters and peaks from the layer's
        /// SIM arrays and otherwise matches the regular version.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothSim(PeakListLayer pl,
            int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, out double uncalibrated,
            out int npoints, out int niso, out int nscans, out float fwhm, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            if (pl.mzDependentCalibration == null)
                pl.ReadCalibration();

            double mass = 0;
            uncalibrated = 0;
            double intsum = 0;
            npoints = 0;
            List<float> tempFwhm = new List<float>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];

            niso = 0;

            int minscan = Int32.MaxValue;
            int maxscan = Int32.MinValue;

            for (int i = 0; i < isoClusterIndices.Length; i++)
            {
                if (isoClusterIndices[i] < 0)
                    continue;

                double currentIntensity, currentUncalibrated;
                int currentNpoints, currentNiso;
                int firstScanInd, lastScanInd;
                double currentMass = GetFullIsotopePatternMassEstimateNoBootstrapBothSim(pl, isoClusterIndices[i], isotopePatternStart[i],
                    out currentIntensity, out currentUncalibrated,
                    out currentNpoints, out currentNiso, out firstScanInd, out lastScanInd, tempFwhm, out highestPeakMzs[i]);
                minscan = Math.Min(firstScanInd, minscan);
                maxscan = Math.Max(lastScanInd, maxscan);
                monoIsoMzs[i] = currentMass;
                mass += (currentMass - massShifts[i]) * currentIntensity;
                uncalibrated += (currentUncalibrated - massShifts[i]) * currentIntensity;
                intsum += currentIntensity;
                npoints += currentNpoints;
                niso += currentNiso;
            }
            mass /= intsum;
            uncalibrated /= intsum;
            fwhm = tempFwhm.ToArray().Median();

            nscans = maxscan - minscan + 1;
            return mass;
        }

        /// <summary>
        /// AIF version of the multiplet combination, using the AIF clusters and arrays.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothAif(PeakListLayer pl,
            int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts,
            CubicSpline[] mzCalibrationPar, out double uncalibrated,
            out int npoints, out int niso, out int nscans, out float fwhm, out double[] monoIsoMzs, out double[] highestPeakMzs, bool isPpm)
        {
            if (pl.mzDependentCalibration == null)
                pl.ReadCalibration();

            double mass = 0;
            uncalibrated = 0;
            double intsum = 0;
            npoints = 0;
            List<float> tempFwhm = new List<float>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];

            niso = 0;

            int minscan = Int32.MaxValue;
            int maxscan = Int32.MinValue;

            for (int i = 0; i < isoClusterIndices.Length; i++)
            {
                if (isoClusterIndices[i] < 0)
                    continue;

                double currentIntensity, currentUncalibrated;
                int currentNpoints, currentNiso;
                int firstScanInd, lastScanInd;
                double currentMass = GetFullIsotopePatternMassEstimateNoBootstrapBothAif(pl, isoClusterIndices[i], isotopePatternStart[i],
                    out currentIntensity, out currentUncalibrated,
                    out currentNpoints, out currentNiso, out firstScanInd, out lastScanInd, tempFwhm, out highestPeakMzs[i]);
                minscan = Math.Min(firstScanInd, minscan);
                maxscan = Math.Max(lastScanInd, maxscan);
                monoIsoMzs[i] = currentMass;
                mass += (currentMass - massShifts[i]) * currentIntensity;
                uncalibrated += (currentUncalibrated - massShifts[i]) * currentIntensity;
                intsum += currentIntensity;
                npoints += currentNpoints;
                niso += currentNiso;
            }
            mass /= intsum;
            uncalibrated /= intsum;
            fwhm = tempFwhm.ToArray().Median();

            nscans = maxscan - minscan + 1;
            return mass;
        }

        /// <summary>
        /// Estimates one cluster's monoisotopic neutral mass as the intensity-weighted mean over
        /// its members at non-negative positions, each lowered by the average isotope offset for
        /// its position. The calibrated m/z comes from GetMzNodispose on the cached peak, which
        /// also yields the point count, width and scan range. The uncalibrated mass uses the
        /// layer's CenterMz instead. The returned intensity is the summed member intensity, which
        /// the caller uses as the cluster weight.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBoth(PeakListLayer pl,
            int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out double uncalibrated,
            out int npoints, out int niso, out int firstScanInd, out int lastScanInd, ICollection<float> fwhms, Cache<int, Peak> peakCache, out double highestIntensMz)
        {
            if (pl.mzDependentCalibration == null)
                pl.ReadCalibration();

            IsotopeCluster ic = pl.GetIsotopeCluster(isotopeClusterIndex);
            double mass = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            float maxIntens = 0;
            highestIntensMz = double.NaN;
            firstScanInd = Int32.MaxValue;
            lastScanInd = Int32.MinValue;

            for (int i = 0; i < ic.Count; i++)
            {
                // Members before the monoisotopic position are left out of the main pass.
                if (i + isotopePatternStart < 0)
                    continue;
                int ind = ic.Members[i];
                int currentNpoints;
                float fwhm;
                int firstScan, lastScan;
                double mz = pl.GetMzNodispose(peakCache[ind], out currentNpoints,
                    out fwhm, out firstScan, out lastScan, ic.Intensity);
                // Widths reported as NaN are not collected, so they cannot affect the median
                // width.
                if (!float.IsNaN(fwhm))
                    fwhms.Add(fwhm);
                firstScanInd = Math.Min(firstScan, firstScanInd);
                lastScanInd = Math.Max(lastScan, lastScanInd);
                double calibratedMass = (mz - Molecule.massProton) * charge;
                double uncalibratedMass = (pl.CenterMz[ind] - Molecule.massProton) * charge;
                // The offset is computed from the calibrated mass and applied to both masses, so
                // calibrated and uncalibrated results get the same correction.
                double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(calibratedMass, i + isotopePatternStart);
                float intens = pl.Intensities[ind];
                // highestIntensMz keeps the calibrated m/z of the most intense member; it stays
                // NaN when no member has positive intensity.
                if (intens > maxIntens)
                {
                    maxIntens = intens;
                    highestIntensMz = mz;
                }
                mass += intens * (calibratedMass - avDiff);
                uncalibrated += intens * (uncalibratedMass - avDiff);
                intensity += intens;
                npoints += currentNpoints;
                niso += 1;
            }
            // A zero summed intensity triggers a fallback over all members, using the linearly
            // extrapolated offset of position times the one-step difference. This happens when
            // every position was negative, or when the included members had no intensity. Here the
            // fallback updates only the masses, intensity and highest peak.
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int ind = ic.Members[i];
                    int currentNpoints;
                    // This overload of GetMzNodispose returns only the m/z and the point count.
                    double mz = pl.GetMzNodispose(peakCache[ind], out currentNpoints, ic.Intensity);
                    double calibratedMass = (mz - Molecule.massProton) * charge;
                    double uncalibratedMass = (pl.CenterMz[ind] - Molecule.massProton) * charge;
                    double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(calibratedMass, 1);
                    float intens = pl.Intensities[ind];
                    if (intens > maxIntens)
                    {
                        maxIntens = intens;
                        highestIntensMz = mz;
                    }
                    mass += intens * (calibratedMass - (i + isotopePatternStart) * avDiff);
                    uncalibrated += intens * (uncalibratedMass - (i + isotopePatternStart) * avDiff);
                    intensity += intens;
                }
            }
            uncalibrated /= intensity;
            return mass / intensity;
        }

        /// <summary>
        /// SIM version of the single-cluster estimate. It reads calibrated m/z from GetMzSim by
        /// peak index, and the uncalibrated center and intensity from the SIM arrays. Its fallback
        /// also adds every member's points to npoints.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothSim(PeakListLayer pl,
            int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out double uncalibrated,
            out int npoints, out int niso, out int firstScanInd, out int lastScanInd, ICollection<float> fwhms, out double highestIntensMz)
        {
            if (pl.mzDependentCalibration == null)
                pl.ReadCalibration();

            IsotopeCluster ic = pl.GetIsotopeClusterSim(isotopeClusterIndex);
            double mass = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            float maxIntens = 0;
            highestIntensMz = double.NaN;
            firstScanInd = Int32.MaxValue;
            lastScanInd = Int32.MinValue;

            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                    continue;
                int ind = ic.Members[i];
                int currentNpoints;
                float fwhm;
                int firstScan, lastScan;
                double mz = pl.GetMzSim(ind, out currentNpoints,
                    out fwhm, out firstScan, out lastScan, ic.Intensity);
                if (!float.IsNaN(fwhm))
                    fwhms.Add(fwhm);
                firstScanInd = Math.Min(firstScan, firstScanInd);
                lastScanInd = Math.Max(lastScan, lastScanInd);
                double calibratedMass = (mz - Molecule.massProton) * charge;
                double uncalibratedMass = (pl.CenterMzSim[ind] - Molecule.massProton) * charge;
                double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(calibratedMass, i + isotopePatternStart);
                float intens = pl.IntensitiesSim[ind];
                if (intens > maxIntens)
                {
                    maxIntens = intens;
                    highestIntensMz = mz;
                }
                mass += intens * (calibratedMass - avDiff);
                uncalibrated += intens * (uncalibratedMass - avDiff);
                intensity += intens;
                npoints += currentNpoints;
                niso += 1;
            }
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int ind = ic.Members[i];
                    int currentNpoints;
                    double mz = pl.GetMzSim(ind, out currentNpoints, ic.Intensity);
                    double calibratedMass = (mz - Molecule.massProton) * charge;
                    double uncalibratedMass = (pl.CenterMzSim[ind] - Molecule.massProton) * charge;
                    double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(calibratedMass, 1);
                    float intens = pl.IntensitiesSim[ind];
                    if (intens > maxIntens)
                    {
                        maxIntens = intens;
                        highestIntensMz = mz;
                    }
                    mass += intens * (calibratedMass - (i + isotopePatternStart) * avDiff);
                    uncalibrated += intens * (uncalibratedMass - (i + isotopePatternStart) * avDiff);
                    intensity += intens;
                    npoints += currentNpoints;
                }
            }
            uncalibrated /= intensity;
            return mass / intensity;
        }

        /// <summary>
        /// AIF version of the single-cluster estimate, using GetMzAif and the AIF arrays. Its
        /// fallback also adds every member's points to npoints.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothAif(PeakListLayer pl,
            int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out double uncalibrated,
            out int npoints, out int niso, out int firstScanInd, out int lastScanInd, ICollection<float> fwhms, out double highestIntensMz)
        {
            if (pl.mzDependentCalibration == null)
                pl.ReadCalibration();

            IsotopeCluster ic = pl.GetIsotopeClusterAif(isotopeClusterIndex);
            double mass = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            float maxIntens = 0;
            highestIntensMz = double.NaN;
            firstScanInd = Int32.MaxValue;
            lastScanInd = Int32.MinValue;

            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                    continue;
                int ind = ic.Members[i];
                int currentNpoints;
                float fwhm;
                int firstScan, lastScan;
                double mz = pl.GetMzAif(ind, out currentNpoints,
                    out fwhm, out firstScan, out lastScan, ic.Intensity);
                if (!float.IsNaN(fwhm))
                    fwhms.Add(fwhm);
                firstScanInd = Math.Min(firstScan, firstScanInd);
                lastScanInd = Math.Max(lastScan, lastScanInd);
                double calibratedMass = (mz - Molecule.massProton) * charge;
                double uncalibratedMass = (pl.CenterMzAif[ind] - Molecule.massProton) * charge;
                double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(calibratedMass, i + isotopePatternStart);
                float intens = pl.IntensitiesAif[ind];
                if (intens > maxIntens)
                {
                    maxIntens = intens;
                    highestIntensMz = mz;
                }
                mass += intens * (calibratedMass - avDiff);
                uncalibrated += intens * (uncalibratedMass - avDiff);
                intensity += intens;
                npoints += currentNpoints;
                niso += 1;
            }
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int ind = ic.Members[i];
                    int currentNpoints;
                    double mz = pl.GetMzAif(ind, out currentNpoints, ic.Intensity);
                    double calibratedMass = (mz - Molecule.massProton) * charge;
                    double uncalibratedMass = (pl.CenterMzAif[ind] - Molecule.massProton) * charge;
                    double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(calibratedMass, 1);
                    float intens = pl.IntensitiesAif[ind];
                    if (intens > maxIntens)
                    {
                        maxIntens = intens;
                        highestIntensMz = mz;
                    }
                    mass += intens * (calibratedMass - (i + isotopePatternStart) * avDiff);
                    uncalibrated += intens * (uncalibratedMass - (i + isotopePatternStart) * avDiff);
                    intensity += intens;
                    npoints += currentNpoints;
                }
            }
            uncalibrated /= intensity;
            return mass / intensity;
        }
        #endregion

        #region obs&uncert

        /// <summary>
        /// Computes a multiplet's mass from given center m/z and intensity lists, with no
        /// calibration and no peak access. It uses the same position filter, fallback and intensity
        /// weighting as the other estimators.
        /// </summary>
        public static double GetUncalibratedSilacMass(Multiplet sc, IList<IsotopeCluster> isotopeClusters, IList<double> centerMz, IList<float> intensities)
        {
            return GetUncalibratedFullIsotopePatternMassEstimate(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, isotopeClusters, centerMz, intensities);
        }

        /// <summary>
        /// Averages cluster masses weighted by summed intensity, after removing each slot's mass
        /// shift; slots with a negative cluster index are skipped.
        /// </summary>
        private static double GetUncalibratedFullIsotopePatternMassEstimate(IList<int> isoClusterIndices, IList<int> isotopePatternStart,
            IList<double> massShifts, IList<IsotopeCluster> isotopeClusters, IList<double> centerMz, IList<float> intensities)
        {
            double single = 0;
            double intsum = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                    continue;
                double currentIntensity;
                double currentMass = GetUncalibratedFullIsotopePatternMassEstimate(isotopeClusters[isoClusterIndices[i]], isotopePatternStart[i], out currentIntensity, centerMz, intensities);
                single += (currentMass - massShifts[i]) * currentIntensity;
                intsum += currentIntensity;
            }
            return single / intsum;
        }

        /// <summary>
        /// Single-cluster mass from centerMz and intensities, both indexed by peak index. Only
        /// members at non-negative positions enter the first pass.
        /// </summary>
        private static double GetUncalibratedFullIsotopePatternMassEstimate(IsotopeCluster ic, int isotopePatternStart,
            out double intensity, IList<double> centerMz, IList<float> intensities)
        {
            double single = 0;
            intensity = 0;
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                    continue;
                int ind = ic.Members[i];
                double mz = centerMz[ind];
                double m = (mz - Molecule.massProton) * charge;
                single += intensities[ind] *
                          (m - MolUtil.GetAverageDifferenceToMonoisotope(m, i + isotopePatternStart));
                intensity += intensities[ind];
            }
            // Uses the same linear fallback over all members as the calibrated estimators when the
            // included members sum to zero intensity.
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int ind = ic.Members[i];
                    double mz = centerMz[ind];
                    double m = (mz - Molecule.massProton) * charge;
                    single += intensities[ind] *
                              (m - (i + isotopePatternStart) *
                               MolUtil.GetAverageDifferenceToMonoisotope(m, 1));
                    intensity += intensities[ind];
                }
            }
            return single / intensity;
        }

        #endregion
    }
}
