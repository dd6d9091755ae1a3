/*
 * Computes a run's mass recalibration from first-search identifications and writes it into the
 * run's peak list. FirstSearchRecalibration reads mass deviations, m/z values and scan numbers
 * from recal.txt and looks up each scan's retention time, charge and intensity in the peak list.
 * It drops exact duplicates and downsamples to at most 7500 points. It then fits smooth deviation
 * curves over retention time and m/z, plus intensity when enabled, in two rounds with outliers
 * removed in between. The resulting time-, m/z- and intensity-dependent corrections are handed to
 * the peak list before WriteCalibration saves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BaseLib.Num;
using ObdaLio.Basic;
using ObdaLio.Features;
using ObdaLio.Data;
using MsLib.Raw;
using BaseLib.Param;
using BaseLib.Util;

namespace ObdaLio.Matching
{
    public static class Recalibration
    {
        /// <summary>
        /// Settings come from the parameter file for the run at fileIndex. All three calibrations
        /// are set on every path before WriteCalibration is called; with fewer than 10 usable
        /// points they are built from empty data. combinedFolder is not read here.
        /// </summary>
        public static void FirstSearchRecalibration(int fileIndex, string combinedFolder, string mqparFile)
        {
            DorleRaParams mqpar = ObdaLio.Basic.DorleRaParams.Read(mqparFile);
            string fileName = mqpar.FilePaths[fileIndex];
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            bool iad = groupParams.lcmsRunType == LcmsRunType.AllIonFragmentation;
            bool recalibrationInPpm = groupParams.recalibrationInPpm;
            MsLib.Util.IntensityDetermination intensityDetermination = groupParams.intensityDetermination;
            double tol = groupParams.centroidMatchTol;
            bool ic = groupParams.intensityDependentCalibration;
            string raw = fileName;

            Run run = new Run(raw);

            RunLayer posLayer = run.GetPosLayer();
            PeakListLayer peakList = posLayer.PeakListLayer;

            List<double> dmList = new List<double>(), rtList = new List<double>(), mzList = new List<double>();
            List<double> intensityList = new List<double>();
            // recal.txt sits in a "p0" subfolder named after the raw file path without its
            // extension. Each line holds tab-separated deviation, m/z and scan number, and a
            // malformed line makes double.Parse or int.Parse throw.
            string directory = fileName.Substring(0, fileName.LastIndexOf('.')) + "\\p0";
            StreamReader reader = new StreamReader(Path.Combine(directory, "recal.txt"));
            string line;

            //Eliminate duplicates
            HashSet<Tuple<double, double, double>> combosHash = new HashSet<Tuple<double, double, double>>();
            while ((line = reader.ReadLine()) != null)
            {
                string[] lineSplit = line.Split('\t');
                double dmIn = double.Parse(lineSplit[0]);
                double mzIn = double.Parse(lineSplit[1]);
                int hcdScanNumber = int.Parse(lineSplit[2]);

                double dm_ = dmIn;

                double intensity = double.NaN;

                int charge;
                // In all-ion-fragmentation runs the third column is treated as a multiplet id and
                // intensity stays NaN. Otherwise it is looked up as an MS/MS scan number.
                double rtIn = iad ? GetRtAif(peakList, hcdScanNumber, out charge) :
                    GetRt(peakList, hcdScanNumber, out charge, out intensity);

                double mass = mzIn / charge + BaseLib.Mol.Molecule.massProton;

                // GetRt returns NaN when a scan maps to neither a multiplet nor an isotope
                // cluster, so such lines are skipped.
                if (!double.IsNaN(rtIn))
                {
                    Tuple<double, double, double> combo = new Tuple<double, double, double>(dm_, rtIn, mass);
                    // Only exact repeats of the (deviation, retention time, mass) triple are
                    // removed. Points that differ in any of the three values all stay.
                    if (!combosHash.Contains(combo))
                    {
                        dmList.Add(dm_);
                        rtList.Add(rtIn);
                        mzList.Add(mass);
                        combosHash.Add(combo);
                        if (ic)
                        {
                            // Intensity is stored as 1/ln(intensity); for example an intensity of
                            // e^10 is stored as 0.1. This list is filled only when
                            // intensity-dependent calibration is on, so otherwise it stays empty.
                            intensityList.Add(1 / Math.Log(intensity));
                        }
                    }
                }
            }

            double[] dm1 = dmList.ToArray(), rt1 = rtList.ToArray();
            double[] mz1 = mzList.ToArray(), intens1 = intensityList.ToArray();

            double[] dm, rt, mz, intens;

            bool reduced = false;
            // Above 7500 points the fit uses an evenly spaced subset. The full arrays dm1, rt1,
            // mz1 and intens1 are still passed on, so the drift pass can use every point.
            if (dm1.Length > 7500)
            {
                Reduce(7500, dmList, rtList, mzList, intens1, out dm, out rt, out mz, out intens, ic);
                reduced = true;
            }
            else
            {
                dm = dm1;
                rt = rt1;
                mz = mz1;
                intens = intens1;
            }

            if (dm.Length < 10)
            {
                RawFileLayer rawFile = posLayer.RawFileLayer;

                SetTimeDepCalibration(new double[0], new double[0], rawFile, peakList, recalibrationInPpm, intensityDetermination);
                SetMzDepCalibration(new double[0], new double[0], rawFile, peakList);
                SetIntensityDepCalibration(new LinearInterpolator(0), peakList);
                peakList.WriteCalibration();
                run.DeepDispose();
            }
            else
            {
                // lenx and leny set how many distinct values lie between knots, and lenx2 does the
                // same for the later rt-only drift fit. dx = 0 only requires rt knots to increase,
                // while dy = 10 keeps m/z knots more than 10 apart.
                int lenx = 25, lenx2 = 10, leny = 25;
                double dx = 0, dy = 10;
                double[] xv = GetVals(rt, lenx, dx);
                double[] yv = GetVals(mz, leny, dy);
                int nx = xv.Length, ny = yv.Length;
                if (ic)
                {
                    // fineRecalibration is passed as true, so the full-data drift pass runs
                    // exactly when the data were reduced.
                    Recalibration3D(rt, mz, intens, dm, tol, dm1, rt1, mz1, intens1, posLayer,
                        reduced, true, peakList, recalibrationInPpm, lenx, lenx2, leny, dx, dy,
                        xv, yv, nx, ny, intensityDetermination);
                }
                else
                {
                    Recalibration2D(rt, mz, dm, tol, dm1, rt1, mz1, posLayer,
                        reduced, true, peakList, recalibrationInPpm, lenx, lenx2, leny, dx, dy,
                        xv, yv, nx, ny, intensityDetermination);
                }

                peakList.WriteCalibration();
                run.DeepDispose();
            }
        }

        /// <summary>
        /// The first fit over rt, m/z and intensity, with degree 2 for the intensity part, serves
        /// to flag outliers and to estimate the intensity curve. The second fit uses only rt and
        /// m/z, on inliers with the intensity effect removed.
        /// </summary>
        private static void Recalibration3D(double[] rtReduced, double[] mzReduced, double[] intenReduced,
            double[] dmReduced, double tol, double[] dm, double[] rt, IList<double> mz, IList<double> inten,
            RunLayer posLayer, bool reduced, bool fineRecalibration, PeakListLayer peakList, bool isPpm, int lenx,
            int lenx2, int leny, double dx, double dy, double[] xv, double[] yv, int nx, int ny,
            MsLib.Util.IntensityDetermination intensityDetermination)
        {

            double[] init = InitParams3D(nx, ny, 2);

            double[] dmrt, dmmz, dmin;
            LinearInterpolator rtLinear, mzLinear, intensityLinear;
            RecalibrationFit.SmoothCurves3D(rtReduced, mzReduced, intenReduced, dmReduced,
                out dmrt, out dmmz, out dmin, out rtLinear, out mzLinear, out intensityLinear,
                xv, yv, init, 2);


            List<int> toUse = new List<int>();
            for (int i = 0; i < dmReduced.Length; i++)
            {
                // A point is kept when the deviation left after subtracting all three fitted parts
                // is below tol. For example, dm 5.0 with parts 2.0, 2.5 and 0.3 leaves 0.2, so it
                // is kept only if tol exceeds 0.2.
                if (Math.Abs(dmReduced[i] - dmmz[i] - dmrt[i] - dmin[i]) < tol)
                {
                    toUse.Add(i);
                }
            }

            dmReduced = ArrayUtils.SubArray(dmReduced, toUse);
            rtReduced = ArrayUtils.SubArray(rtReduced, toUse);
            intenReduced = ArrayUtils.SubArray(intenReduced, toUse);
            mzReduced = ArrayUtils.SubArray(mzReduced, toUse);

            // Knots are recomputed because the outlier filter can remove values the old knots were
            // placed on.
            xv = GetVals(rtReduced, lenx, dx);
            yv = GetVals(mzReduced, leny, dy);
            nx = xv.Length;
            ny = yv.Length;

            init = InitParams2D(nx, ny);
            //Remove intensity distortions
            for (int i = 0; i < dmReduced.Length; i++)
            {
                // intensityLinear comes from the first fit and is not refitted. Its effect is
                // subtracted so the following 2D fit sees only rt and m/z effects.
                dmReduced[i] -= intensityLinear.Get(intenReduced[i]);
            }

            RecalibrationFit.SmoothCurves2D(rtReduced, mzReduced, dmReduced, out dmrt, out dmmz,
                out rtLinear, out mzLinear, xv, yv, init);

            RawFileLayer rawFile = posLayer.RawFileLayer;

            //Determine drift
            if (reduced && fineRecalibration)
            {
                for (int j = 0; j < dm.Length; j++)
                {
                    // This changes the caller's full dm array in place, leaving residuals after
                    // all three fitted parts are removed.
                    dm[j] -= rtLinear.Get(rt[j]) + mzLinear.Get(mz[j]) + intensityLinear.Get(inten[j]);
                }

                List<int> toUse2 = new List<int>();
                for (int j = 0; j < dm.Length; j++)
                {
                    if (Math.Abs(dm[j]) < tol)
                    {
                        toUse2.Add(j);
                    }
                }

                dm = ArrayUtils.SubArray(dm, toUse2);
                rt = ArrayUtils.SubArray(rt, toUse2);

                // The residuals of the full data are fitted again over rt alone with the finer
                // knot spacing lenx2. This picks up time drift the downsampled fit could miss.
                xv = GetVals(rt, lenx2, dx);
                nx = xv.Length;

                init = InitParams1D(nx);
                LinearInterpolator rtSmooth;
                double[] dmrt2;
                RecalibrationFit.SmoothCurves1D(rt, dm, out dmrt2, out rtSmooth, xv, init);

                for (int j = 0; j < dmrt2.Length; j++)
                {
                    // Adding the rt curve back from the second 2D fit turns the residual drift
                    // into a total time-dependent deviation for each kept point rt[j].
                    dmrt2[j] += rtLinear.Get(rt[j]);
                }
                SetTimeDepCalibration(rt, dmrt2, rawFile, peakList, isPpm,intensityDetermination);
            }
            else
            {
                SetTimeDepCalibration(rtReduced, dmrt, rawFile, peakList, isPpm, intensityDetermination);
            }


            // The m/z curve always comes from the reduced inliers, even when the time curve was
            // refined on the full data.
            SetMzDepCalibration(mzReduced, dmmz, rawFile, peakList);
            SetIntensityDepCalibration(intensityLinear, peakList);
        }

        /// <summary>
        /// Follows the same two-round fit and drift pass as Recalibration3D, but without intensity.
        /// The first-round residual check subtracts only the rt and m/z parts.
        /// </summary>
        private static void Recalibration2D(double[] rtReduced, double[] mzReduced, double[] dmReduced,
            double tol, double[] dm, double[] rt, IList<double> mz, RunLayer posLayer,
            bool reduced, bool fineRecalibration, PeakListLayer peakList, bool isPpm, int lenx,
            int lenx2, int leny, double dx, double dy, double[] xv, double[] yv, int nx, int ny,
            MsLib.Util.IntensityDetermination intensityDetermination)
        {
            double[] init = InitParams2D(nx, ny);

            double[] dmrt, dmmz;
            LinearInterpolator rtLinear, mzLinear;
            RecalibrationFit.SmoothCurves2D(rtReduced, mzReduced, dmReduced,
                out dmrt, out dmmz, out rtLinear, out mzLinear, xv, yv, init);

            List<int> toUse = new List<int>();
            for (int i = 0; i < dmReduced.Length; i++)
            {
                if (Math.Abs(dmReduced[i] - dmmz[i] - dmrt[i]) < tol)
                {
                    toUse.Add(i);
                }
            }

            dmReduced = ArrayUtils.SubArray(dmReduced, toUse);
            rtReduced = ArrayUtils.SubArray(rtReduced, toUse);
            mzReduced = ArrayUtils.SubArray(mzReduced, toUse);

            xv = GetVals(rtReduced, lenx, dx);
            yv = GetVals(mzReduced, leny, dy);
            nx = xv.Length;
            ny = yv.Length;

            init = InitParams2D(nx, ny);
            RecalibrationFit.SmoothCurves2D(rtReduced, mzReduced, dmReduced, out dmrt, out dmmz,
                out rtLinear, out mzLinear, xv, yv, init);

            RawFileLayer rawFile = posLayer.RawFileLayer;

            if (reduced && fineRecalibration)
            {
                for (int i = 0; i < dm.Length; i++)
                {
                    dm[i] -= rtLinear.Get(rt[i]) + mzLinear.Get(mz[i]);
                }

                List<int> toUse2 = new List<int>();
                for (int i = 0; i < dm.Length; i++)
                {
                    if (Math.Abs(dm[i]) < tol)
                    {
                        toUse2.Add(i);
                    }
                }
                dm = ArrayUtils.SubArray(dm, toUse2);
                rt = ArrayUtils.SubArray(rt, toUse2);
                xv = GetVals(rt, lenx2, dx);
                nx = xv.Length;


                init = InitParams1D(nx);
                LinearInterpolator rtSmooth;
                double[] dmrt2;
                RecalibrationFit.SmoothCurves1D(rt, dm, out dmrt2, out rtSmooth, xv, init);

                for (int i = 0; i < dmrt2.Length; i++)
                {
                    dmrt2[i] += rtLinear.Get(rt[i]);
                }
                SetTimeDepCalibration(rt, dmrt2, rawFile, peakList, isPpm, intensityDetermination);
            }
            else
            {
                SetTimeDepCalibration(rtReduced, dmrt, rawFile, peakList, isPpm, intensityDetermination);
            }

            SetMzDepCalibration(mzReduced, dmmz, rawFile, peakList);
            // No intensity curve is fitted here, so it passes the same interpolator the
            // too-few-points path uses.
            SetIntensityDepCalibration(new LinearInterpolator(0), peakList);
        }

        /// <summary>
        /// Adds the peptide files for the first and the main search to the wish list, then writes
        /// protein files and the remaining files into the search folder using nCores and
        /// infoFolder.
        /// </summary>
        public static void PrepareSearches(string mqparFile, int nCores, string infoFolder)
        {
            DorleRaParams mqpar = ObdaLio.Basic.DorleRaParams.Read(mqparFile);
            ObdaLio.Search.PeptideWishList plWishList = new ObdaLio.Search.PeptideWishList();

            plWishList.AddPeptideFilesFirstSearch(mqpar);
            plWishList.AddPeptideFilesMainSearch(mqpar);
            plWishList.CreateProteinFiles(mqpar.GetSearchFolder(), mqparFile, nCores, infoFolder);
            plWishList.CreateFiles(mqpar.GetSearchFolder(), mqpar, nCores, infoFolder);
        }

        /// <summary>
        /// Picks maxPoints indices spread evenly from 0 to nPoints-1 by rounding. For example, with
        /// 15000 points, i = 1 gives round(14999/7499) = 2. intens is empty unless
        /// intensityDependent, and intens1 is read only in that case.
        /// </summary>
        private static void Reduce(int maxPoints, IList<double> dm1, IList<double> rt1, IList<double> mz1,
            IList<double> intens1, out double[] dm, out double[] rt, out double[] mz, out double[] intens, bool intensityDependent)
        {
            int nPoints = dm1.Count;

            dm = new double[maxPoints];
            rt = new double[maxPoints];
            mz = new double[maxPoints];
            intens = new double[intensityDependent ? maxPoints : 0];
            for (int i = 0; i < maxPoints; i++)
            {
                int index = (int)Math.Round(i / (maxPoints - 1.0) * (nPoints - 1.0));
                dm[i] = dm1[index];
                rt[i] = rt1[index];
                mz[i] = mz1[index];
                if (intensityDependent)
                {
                    intens[i] = intens1[index];
                }
            }
        }

        private static void SetIntensityDepCalibration(LinearInterpolator li, PeakListLayer peakList)
        {
            peakList.Recalibrate3(li);
        }

        private static void SetMzDepCalibration(double[] mz, double[] dmmz, RawFileLayer rawFile, PeakListLayer peakList)
        {
            // Repeated m/z values are merged to their median deviation, and the result is sorted
            // by m/z so the spline gets increasing abscissae. Unlike the time correction, the sign
            // is flipped before the spline is built.
            RemoveRedundancy(out dmmz, out mz, dmmz, mz);

            int numMassRanges = rawFile.Ms1MassRangeCount;
            int[] ix2 = ArrayUtils.Order(mz);
            dmmz = ArrayUtils.SubArray(dmmz, ix2); mz = ArrayUtils.SubArray(mz, ix2);
            for (int i = 0; i < dmmz.Length; i++) dmmz[i] = -dmmz[i];
            peakList.Recalibrate2(numMassRanges, PeakListLayer.GetSpline(mz, dmmz));
        }

        private static void SetTimeDepCalibration(double[] rt, double[] dmrt, RawFileLayer rawFile, PeakListLayer peakList,
            bool isPpm, MsLib.Util.IntensityDetermination intensityDetermination)
        {
            // Equal retention times are merged to one median deviation and then sorted by time.
            // The interpolator needs at least two distinct times; otherwise an all-zero correction
            // per MS1 scan is stored and CorrectMasses is not called.
            RemoveRedundancy(out dmrt, out rt, dmrt, rt);

            int[] ix2 = ArrayUtils.Order(rt);
            dmrt = ArrayUtils.SubArray(dmrt, ix2); rt = ArrayUtils.SubArray(rt, ix2);

            if (dmrt.Length > 1)
            {
                LinearInterpolator li = new LinearInterpolator(rt, dmrt);


                // FlattenEnds is applied before the interpolator is evaluated at every MS1 scan
                // time.
                li.FlattenEnds();

                double[] dmTime = new double[rawFile.Ms1Count];
                for (int i = 0; i < dmTime.Length; i++)
                {
                    // The correction is evaluated at each MS1 scan's time, so dmTime has one entry
                    // per MS1 scan in the raw file.
                    dmTime[i] = li.Get(rawFile.GetMs1Time(i));
                }

                peakList.SetTimeDependentMassCorrection(dmTime, isPpm);
                peakList.CorrectMasses(dmTime, isPpm, intensityDetermination);
            }
            else
            {
                double[] dmTime = new double[rawFile.Ms1Count];
                peakList.SetTimeDependentMassCorrection(dmTime, isPpm);
            }
        }

        /// <summary>
        /// Groups dmIn by exact rtIn value and keeps each group's median; for example, rt [1,1,1,2]
        /// with dm [0.1,0.2,0.9,0.5] gives rt [1,2] and dm [0.2,0.5]. Key order follows GetKeys,
        /// which is why callers sort afterwards.
        /// </summary>
        internal static void RemoveRedundancy(out double[] dm, out double[] rt, double[] dmIn, double[] rtIn)
        {
            Dictionary<double, List<double>> hist = new Dictionary<double, List<double>>();

            for (int i = 0; i < rtIn.Length; i++)
            {
                if (!hist.ContainsKey(rtIn[i])) { hist.Add(rtIn[i], new List<double>()); }
                hist[rtIn[i]].Add(dmIn[i]);
            }
            rt = ArrayUtils.GetKeys(hist);
            dm = new double[rt.Length];
            for (int i = 0; i < rt.Length; i++)
            {
                dm[i] = ArrayUtils.Median(hist[rt[i]]);
            }
        }

        /// <summary>
        /// The fixed seed 7 gives the same Gaussian starting values on every run for the same grid
        /// size. The vector has nx + ny - 1 entries, and empty when either grid is empty.
        /// </summary>
        private static double[] InitParams2D(int nx, int ny)
        {
            if (nx == 0 || ny == 0) return new double[0];
            Random2 rand = new Random2(7);
            double[] init = new double[nx + ny - 1];
            for (int i = 0; i < init.Length; i++)
            {
                init[i] = rand.NextGaussian();
            }
            return init;
        }

        /// <summary>
        /// Same as InitParams2D, with degree extra entries for the intensity part.
        /// </summary>
        private static double[] InitParams3D(int nx, int ny, int degree)
        {
            if (nx == 0 || ny == 0) return new double[0];
            Random2 rand = new Random2(7);
            double[] init = new double[nx + ny - 1 + degree];
            for (int i = 0; i < init.Length; i++)
            {
                init[i] = rand.NextGaussian();
            }
            return init;
        }

        private static double[] InitParams1D(int nx)
        {
            if (nx == 0) return new double[0];
            Random2 rand = new Random2(7);
            double[] init = new double[nx];
            for (int i = 0; i < init.Length; i++)
            {
                init[i] = rand.NextGaussian();
            }
            return init;
        }

        /// <summary>
        /// Places knots over the unique values of x. After more than len values since the last
        /// knot, the next value more than dx above it becomes a knot, and the last knot is then
        /// replaced by the final value. For example, len 2, dx 0 and values 1..7 give knots 1, 3,
        /// 6, which become 1, 3, 7.
        /// </summary>
        internal static double[] GetVals(IList<double> x, int len, double dx)
        {
            x = ArrayUtils.UniqueValues(x);
            if (x.Count == 0) return new double[0];

            List<double> ret = new List<double>();

            int pos = 0;
            ret.Add(x[0]);

            foreach (double f in x)
            {
                double v = f;
                pos++;
                if (pos > len)
                {
                    if (v - ret[ret.Count - 1] > dx)
                    {
                        ret.Add(v);
                        pos = 0;
                    }
                }
            }
            // When there is only one unique value, the same single value is removed and added
            // back.
            ret.RemoveAt(ret.Count - 1);
            ret.Add(x[x.Count - 1]);
            return ret.ToArray();
        }

        public static void EnsureFolder(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        private static double GetRtAif(PeakListLayer peakList, int multipletId, out int charge)
        {
            // No intensity is returned here, which is why the caller keeps intensity as NaN in
            // this mode.
            charge = peakList.GetMultipletCharge(multipletId);
            return peakList.GetMultiplet(multipletId).RetentionTime;
        }

        private static double GetRt(PeakListLayer peakList, int scanNumber, out int charge, out double intens)
        {
            // An MS/MS scan linked to a multiplet uses the first listed multiplet, with its
            // intensity summed over the multiplet's intensities. Otherwise the scan's isotope
            // cluster is used.
            int[] id = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (id != null)
            {
                int multipletId = id[0];
                Multiplet multiplet = peakList.GetMultiplet(multipletId);
                charge = peakList.GetMultipletCharge(multipletId);
                intens = ArrayUtils.Sum(multiplet.Intensities);
                return multiplet.RetentionTime;
            }
            else
            {
                int isotopeId = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                if (isotopeId != -1)
                {
                    IsotopeCluster cluster = peakList.GetIsotopeCluster(isotopeId);
                    charge = cluster.Charge;
                    intens = cluster.Intensity;
                    return cluster.RetentionTime;
                }
                else
                {
                    // Charge -1 and NaN retention time mark an unmatched scan; the caller drops
                    // the point based on the NaN.
                    charge = -1;
                    intens = double.NaN;
                    return double.NaN;
                }
            }
        }
    }
}
