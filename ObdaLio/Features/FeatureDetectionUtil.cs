/*
 * Runs feature detection for one raw file listed in a parameter file, and also holds a peak-shape
 * estimator. DetectFeatures reads the parameters and, if a temp folder is configured, stages the
 * raw and index files there with retrying copies. It then calls DetectFeaturesOneThread for the
 * positive layer and then the negative layer, and afterwards moves the results from the temp base
 * folder back. DetectFeaturesOneThread chains peak detection, isotope clustering, label-partner
 * search, MS/MS-to-peak matching, result writing and MS/MS preparation on one PeakListLayer; it
 * writes each collection to disk and then sets it to null. DetermineShapes builds a
 * width-normalized peak profile from MS1 local maxima and writes it to the run's auxiliary
 * directory.
 */
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Common;
using ObdaLio.Search;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using MsLib;
using BaseLib.Num;
using BaseLib.Util;
using BaseLib.Param;
using System.Threading;
using MsLib.Raw;
using System.Windows.Forms;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Features
{
    /// <summary>
    /// Stateless apart from the static field below; every method works only on its arguments and
    /// the files they name.
    /// </summary>
    public static class FeatureDetectionUtil
    {
        private static Action<double, double[]> pq;
        /// <summary>
        /// Entry point for one file index. With a temp folder, work runs on a local copy, and
        /// outputs are moved back to the configured base folder. Without one, both layers are
        /// processed in place on the original raw path.
        /// </summary>
        public static void DetectFeatures(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            string rawFilePath = mqpar.RawFilePath(fileIndex);
            if (mqpar.HasTempFolder())
            {
                string tempRawFilePath = mqpar.TempRawFilePath(fileIndex);
                string baseFolderOnTmp = mqpar.TempBaseFolder(fileIndex);

                // Retries once a second and stops after 1001 failed attempts (about 17 minutes).
                // Processing then continues whether or not the copy succeeded.
                int repeatCount = 0;
                while (!CopyToLocal(rawFilePath, tempRawFilePath))
                {
                    Thread.Sleep(1000);
                    repeatCount++;
                    if (repeatCount > 1000)
                        break;
                }
                repeatCount = 0;
                while (!CopyIndexFile(mqpar, fileIndex))
                {
                    Thread.Sleep(1000);
                    repeatCount++;
                    if (repeatCount > 1000)
                        break;
                }

                // This copy is outside a retry wrapper, so a failure here throws out of
                // DetectFeatures.
                FileInfo info = new FileInfo(mqpar.IndexFilePath(fileIndex));
                info.CopyTo(mqpar.TempIndexFilePath(fileIndex), true);
                repeatCount = 0;
                // Same one-second polling with the same cap: waits until the local raw copy is
                // visible before detection starts.
                while (!File.Exists(tempRawFilePath))
                {
                    Thread.Sleep(1000);
                    repeatCount++;
                    if (repeatCount > 1000)
                        break;
                }
                // The positive layer goes first, then the negative layer, both on the local copy.
                DetectFeaturesOneThread(mqpar, param, tempRawFilePath, true);
                DetectFeaturesOneThread(mqpar, param, tempRawFilePath, false);
                System.Threading.Thread.Sleep(1000);
                // Replaces the contents of the configured base folder with whatever now sits in
                // the temp base folder; see ClearFiles for its retry timing.
                ClearFiles(mqpar.BaseFolder(fileIndex), baseFolderOnTmp);

                // Necessary to wait a bit!? Cannot delete RAW file while being used.
                while (Directory.GetFiles(baseFolderOnTmp).Length > 0)
                {
                    // There is no cap on this wait: it blocks until the temp base folder holds no
                    // files. Subfolders are not counted by GetFiles.
                    Thread.Sleep(1000);
                }
                FileUtils.Rmdir(baseFolderOnTmp);
                FileUtils.DeleteFile(tempRawFilePath);
                FileUtils.DeleteFile(mqpar.TempIndexFilePath(fileIndex));
            }
            else
            {
                DetectFeaturesOneThread(mqpar, param, rawFilePath, true);
                DetectFeaturesOneThread(mqpar, param, rawFilePath, false);
            }
        }

        /// <summary>
        /// Wraps the index copy so that any exception becomes false, which lets the caller's loop
        /// retry. An existing target is overwritten.
        /// </summary>
        private static bool CopyIndexFile(BasicParams mqpar, int fileIndex)
        {
            try
            {
                FileInfo info = new FileInfo(mqpar.IndexFilePath(fileIndex));
                info.CopyTo(mqpar.TempIndexFilePath(fileIndex), true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as CopyIndexFile for the raw file: overwrite the target, and report any
        /// exception as false so the caller can retry.
        /// </summary>
        private static bool CopyToLocal(string rawFilePath, string tempRawFilePath)
        {
            try
            {
                FileInfo info = new FileInfo(rawFilePath);
                info.CopyTo(tempRawFilePath, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries once immediately. On failure it waits 10 s, then retries every 60 s. After 2881
        /// failed retries (2880 × 60 s is 48 hours) it throws.
        /// </summary>
        private static void ClearFiles(string baseFolder, string baseFolderOnTmp)
        {
            if (ClearFilesImpl(baseFolder, baseFolderOnTmp))
                return;
            Thread.Sleep(10000);
            long repeatCount = 0;
            while (!ClearFilesImpl(baseFolder, baseFolderOnTmp))
            {
                Thread.Sleep(60000);
                repeatCount++;
                if (repeatCount > 2880)
                    throw new Exception("Could not delete files.");
            }
        }

        /// <summary>
        /// Deletes the target base folder entirely, recreates it empty, then moves every subfolder
        /// and then every top-level file from the temp folder into it. Any exception along the way
        /// returns false, so ClearFiles may rerun the whole sequence, starting again with the
        /// delete.
        /// </summary>
        private static bool ClearFilesImpl(string baseFolder, string baseFolderOnTmp)
        {
            try
            {
                if (Directory.Exists(baseFolder))
                    FileUtils.Rmdir(baseFolder);
                Directory.CreateDirectory(baseFolder);
                string[] aDirs = Directory.GetDirectories(baseFolderOnTmp);
                foreach (string s in aDirs)
                {
                    FileUtils.MoveFolder(s, baseFolder);
                }
                string[] aFiles = Directory.GetFiles(baseFolderOnTmp);
                foreach (string s in aFiles)
                {
                    FileUtils.Move(s, baseFolder);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pipeline: FillShapes gathers one profile per picked MS1 peak from both layers.
        /// NormalizeWidth rescales each profile's m/z axis by a width that depends on m/z. Shorten
        /// trims each profile to its monotone core. FilterDensity keeps the densest points.
        /// GetPeakShape fits a piecewise-linear profile, which is written with the width
        /// interpolator as PeakShapeData.
        /// </summary>
        private static void DetermineShapes(string filename)
        {
            List<Tuple<double, double, double[], float[]>> tuples = new List<Tuple<double, double, double[], float[]>>();
            FillShapes(filename, true, tuples);
            FillShapes(filename, false, tuples);
            LinearInterpolator widths;
            IList<Tuple<double[], float[]>> data1 = NormalizeWidth(tuples, out widths);
            widths.FlattenEnds();

            data1 = Shorten(data1);
            double[] mass, inten;
            FilterDensity(data1, out mass, out inten);

            int maxind;
            LinearInterpolator pr = GetPeakShape(mass, inten, out maxind);
            PeakShapeData shapeData = new PeakShapeData(pr, maxind, widths);
            shapeData.Write(new Run(filename).AuxDirPath + MsLib.Filenames.Suffix.Shapes);
        }

        /// <summary>
        /// Pools points from the profiles in random order until at least 1,000,000 have been
        /// collected. It sorts them by normalized offset, estimates how common each point's
        /// intensity is within overlapping offset windows, and keeps only points above the 85th
        /// percentile of that score.
        /// </summary>
        private static void FilterDensity(IList<Tuple<double[], float[]>> data,
                    out double[] mzs, out double[] intens)
        {
            // Evaluates to 1000 windows.
            int nranges = (int) Math.Round((1e3d));
            {
                List<double> dMzPart = new List<double>();
                List<double> dIntensPart = new List<double>();
                Random2 ran = new Random2();
                int[] perm = ran.NextPermutation(data.Count);
                for (int i = 0; i < data.Count; i++)
                {
                    Tuple<double[], float[]> tuple = data[perm[i]];
                    // The cap is checked before a spectrum is added, so one spectrum may push the
                    // total past a million; later spectra are then skipped.
                    if (!(dMzPart.Count < 1000000))
                        continue;
                    double[] mass = tuple.Item1;
                    float[] inten = tuple.Item2;
                    for (int j = 0; j < mass.Length; j++)
                    {
                        // The offset passes through float before being stored, so pooled offsets
                        // carry float precision only.
                        dMzPart.Add((float)mass[j]);
                        dIntensPart.Add(inten[j]);
                    }
                }
                mzs = dMzPart.ToArray();
                intens = dIntensPart.ToArray();
                // Sorting by offset makes each window below a contiguous stretch of offsets.
                int[] inds = mzs.Order();
                mzs = mzs.SubArray(inds);
                intens = intens.SubArray(inds);
                // Sized to the number of points actually collected, which can pass the cap above
                // by the last spectrum added or fall short of it.
                double[] density = new double[intens.Length];
                int[] counts = new int[intens.Length];
                for (int i = 0; i < nranges; i++)
                {
                    // Windows overlap: window i covers fractions (i-1)/n to (i+1)/n of the
                    // slots, so each inner slot is averaged over two windows; e.g. n=1000 gives
                    // windows of 2000 slots for a million points.
                    int start = Math.Max(0, (int) Math.Round((i - 1d) / nranges * intens.Length));
                    int etop = Math.Min(intens.Length, (int) Math.Round((i + 1d) / nranges * intens.Length));
                    if (etop <= start)
                        continue;
                    double[] interval = intens.SubArray(start, etop);
                    double[] density1 = EstimateDensity(interval);
                    for (int j = start; j < etop; j++)
                    {
                        density[j] += density1[j - start];
                        ++counts[j];
                    }
                }
                // Turns the summed per-window scores into an average over the windows that covered
                // each slot.
                for (int i = 0; i < intens.Length; i++)
                    density[i] /= counts[i];
                // Strictly greater than the quantile, so roughly the top 15% of points survive,
                // and points tied at the cut are dropped.
                double cut = density.Quantile(0.85);
                List<double> list1 = new List<double>();
                List<double> list2 = new List<double>();
                for (int i = 0; i < density.Length; i++)
                {
                    if (density[i] > cut)
                    {
                        list1.Add(mzs[i]);
                        list2.Add(intens[i]);
                    }
                }
                mzs = list1.ToArray();
                intens = list2.ToArray();
            }
        }
        /// <summary>
        /// Builds a histogram of the given intensities and linearly interpolates it. The result is
        /// sampled at each intensity and scaled so the largest score is 1, which makes scores from
        /// windows of different sizes comparable.
        /// </summary>
        private static double[] EstimateDensity(IList<double> intens) 
        {
            double[] xvals, yvals;
            ArrayUtils.Histogram(intens, out xvals, out yvals, true, false);
            LinearInterpolator empdens = new LinearInterpolator(xvals, yvals);
            empdens.FlattenEnds();
            double[] result = new double[intens.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = empdens.Get(intens[i]);
            double max = result.Max();
            for (int i = 0; i < result.Length; i++)
                result[i] /= max;
            return result;
        }
        /// <summary>
        /// Splits the sorted points at the one closest to offset 0. The left part is reversed and
        /// negated so both halves run outward as positive offsets. Each half is fitted separately
        /// by InterpolatePeakShape, and the two are stitched into one interpolator from offset to
        /// intensity. maxInd1 is the knot index of the highest fitted intensity.
        /// </summary>
        private static LinearInterpolator GetPeakShape(double[] mzs, double[] intens, out int maxInd1)
        {
            int[] inds = mzs.Order();
            mzs = mzs.SubArray(inds);
            intens = intens.SubArray(inds);
            

            int closestInd = mzs.ClosestIndex(0);
            double[] mzneg = mzs.SubArray(closestInd + 1);
            double[] intensneg = intens.SubArray(closestInd + 1);
            Array.Reverse(mzneg);
            for (int i = 0; i < mzneg.Length; i++)
                mzneg[i] = -mzneg[i];
            Array.Reverse(intensneg);
            double[] mzpos = mzs.SubArray(closestInd, mzs.Length);
            double[] intenspos = intens.SubArray(closestInd, mzs.Length);

            double[] indices;
            double[] intensn = InterpolatePeakShape(mzneg, intensneg, 30, out indices);

            double[] indices1;
            double[] intensp = InterpolatePeakShape(mzpos, intenspos, 30, out indices1);

            // The halves share their center knot: the right half's first knot overwrites the left
            // half's last one. For example, 12 left and 14 right knots give 25 entries.
            double[] intens1 = new double[intensn.Length + intensp.Length - 1];
            double[] mzs1 = new double[intensn.Length + intensp.Length - 1];
            for (int i = 0; i < intensn.Length; i++)
            {
                // The left knots are written back in reverse order with their positions negated,
                // so the combined x axis ascends from the most negative offset through the center.
                mzs1[i] = intensn[intensn.Length - i - 1];
                intens1[i] = -indices[intensn.Length - i - 1];
            }
            for (int i = 0; i < intensp.Length; i++)
            {
                mzs1[i + intensn.Length - 1] = intensp[i];
                intens1[i + intensn.Length - 1] = indices1[i];
            }

            LinearInterpolator pr = new LinearInterpolator(intens1, mzs1);
            pr.FlattenEnds();
            maxInd1 = ArrayUtils.MaxInd(mzs1);
            return pr;
        }

        /// <summary>
        /// Fits a non-increasing piecewise-linear curve that starts at 1 on the first knot. Each
        /// next knot drops by the square of a free parameter, so squaring keeps every step
        /// non-positive. NumUtils.FitNonlin starts from small random Gaussian values. The curve is
        /// then cut at offset 1.5 and tapered to zero after it first falls below 0.04.
        /// </summary>
        private static double[] InterpolatePeakShape(double[] mzs, double[] intens, int npoints, out double[] xvals)
        {
            // At most one knot per two points, e.g. 40 points allow 20 knots, and never more than
            // the requested count.
            npoints = Math.Min(npoints, mzs.Length / 2);
            xvals = new double[npoints];
            for (int i = 0; i < xvals.Length; i++)
                xvals[i] = mzs[(int)Math.Round(((double)i) / (xvals.Length - 1) * (mzs.Length - 1))];

            double[] doubles = xvals;
            // Model function passed to the fitter: it rebuilds the cumulative knot heights from
            // the parameter vector aa, which has npoints-1 entries, and evaluates them at x1.
            Func<double, double[], double> ark = delegate(double x1, double[] aa)
            {
                double[] a1 = new double[npoints];
                a1[0] = 1d;
                for (int i = 0; i < aa.Length; i++)
                    a1[i + 1] = a1[i] - aa[i] * aa[i];
                LinearInterpolator li1 = new LinearInterpolator(doubles, a1);
                li1.FlattenEnds();
                return li1.Get(x1);
            };
            Random2 ran = new Random2();
            double[] x = new double[npoints - 1];
            for (int i = 0; i < x.Length; i++)
                x[i] = 0.1*ran.NextGaussian();
            double c0 = 0;
            NumUtils.FitNonlin(mzs, intens, null, x, null, null, out c0, ark, 5e-5, 1);

            // Rebuilds the same cumulative heights from the fitted parameters, this time rounded
            // through float, to obtain the final knot values.
            double[] a = new double[npoints];
            a[0] = 1;
            for (int i = 0; i < x.Length; i++)
                a[i + 1] = (float)(a[i] - x[i] * x[i]);

            LinearInterpolator p = new LinearInterpolator(xvals, a);
            p.FlattenEnds();

            double[] intens1 = new double[xvals.Length];
            for (int i = 0; i < intens1.Length; i++)
                intens1[i] = p.Get(xvals[i]);

            // The first knot whose fitted height is below 0.04 marks where the taper starts; -1
            // means no knot drops that low.
            int minInd = -1;
            for (int i = 0; i < intens1.Length; i++)
            {
                double value = intens1[i];
                if (value < 0.04)
                {
                    minInd = i;
                    break;
                }
            }
            // Keeps only knots up to the last one at or below offset 1.5.
            int toInd = xvals.FloorIndex(1.5);
            intens1 = intens1.SubArray(toInd + 1);
            xvals = xvals.SubArray(toInd + 1);
            // Linear taper from factor 1 at minInd to 0 at toInd. For example, with minInd=5 and
            // toInd=9, knot 7 is halved. No taper is applied when minInd is -1, and the loop body
            // does not run when minInd exceeds toInd.
            for (int i = minInd; minInd >= 0 && i <= toInd; i++)
            {
                double value = 1 - (i - minInd) / (double)(toInd - minInd);
                intens1[i] *= value;
            }
            return intens1;
        }

        /// <summary>
        /// For each profile, keeps the contiguous run around the point nearest offset 0 over which
        /// intensity strictly falls outward, stays positive and stays within ±1.8. Profiles left
        /// with three points or fewer are dropped.
        /// </summary>
        private static IList<Tuple<double[], float[]>> Shorten(IEnumerable<Tuple<double[], float[]>> data1)
        {
            List<Tuple<double[], float[]>> data = new List<Tuple<double[], float[]>>();
            foreach (Tuple<double[], float[]> tuple in data1)
            {
                double[] m = tuple.Item1;
                float[] i = tuple.Item2;
                int mInd = GetMinInd(m, i);
                int iInd = GetMaxInd(m, i);
                m = m.SubArray(mInd, iInd + 1);
                i = i.SubArray(mInd, iInd + 1);
                if (m.Length <= 3)
                    continue;
                data.Add(new Tuple<double[], float[]>(m, i));
            }
            return data; 
        }

        /// <summary>
        /// Walks left from the point nearest 0 while the neighbor is lower but still positive and
        /// its offset is above -1.8.
        /// </summary>
        private static int GetMinInd(double[] mz, IList<float> intens)
        {
            int index = mz.ClosestIndex(0);
            while (index > 0
                && intens[index - 1] < intens[index]
                && intens[index - 1] > 0
                && mz[index - 1] > -1.8)
                --index;
            return index;
        }
        /// <summary>
        /// Mirror of GetMinInd: walks right while the neighbor is lower but still positive and its
        /// offset is below 1.8.
        /// </summary>
        private static int GetMaxInd(double[] mz, IList<float> intens)
        {
            int index = mz.ClosestIndex(0);
            while (index < mz.Length - 1
                && intens[index + 1] < intens[index]
                && intens[index + 1] > 0
                && mz[index + 1] < 1.8)
                ++index;
            return index;
        }

        /// <summary>
        /// Overwrites y with its natural log, fits a quadratic a0 + a1·x + a2·x², and returns exp
        /// of the parabola's extreme value a0 - a1²/(4·a2). For y = 5·exp(-(x-2)²) the log is
        /// (ln5-4) + 4x - x², giving ln5 and a return of 5. The caller's y array is changed.
        /// </summary>
        public static double EstimateN(double[] x, double[] y)
        {
            for (int i = 0; i < y.Length; i++)
                y[i] = Math.Log(y[i]);
            double[] aa = new double[3];
            NumUtils.LinFit2(x, y, aa, (x1, a1) =>
                                       {
                                           a1[0] = 1;
                                           a1[1] = x1;
                                           a1[2] = x1 * x1;
                                       });
            double c = aa[0] - aa[1] * aa[1] / aa[2] / 4;
            return Math.Exp(c);
        }

        /// <summary>
        /// Gets per-peak center/width ratios from CalcFwhms and turns them into an m/z→width
        /// interpolator via Interpolate. It then rewrites each profile's m/z values in place as (m
        /// - center)/width. Offsets therefore count typical widths, which is the scale of the later
        /// 1.8 and 1.5 limits.
        /// </summary>
        private static IList<Tuple<double[], float[]>> NormalizeWidth(IList<Tuple<double, double, double[], float[]>> data, out LinearInterpolator fm)
        {
            double[] mz, rt, inten, reso;
            CalcFwhms(data, out mz, out rt, out inten, out reso);

            // fm is handed back to the caller; DetermineShapes stores it alongside the fitted
            // shape.
            fm = Interpolate(mz, reso);
            List<Tuple<double[], float[]>> ret = new List<Tuple<double[], float[]>>();
            foreach(Tuple<double, double, double[], float[]> tuple in data)
            {
                double err = tuple.Item1;
                double fmValue = fm.Get(err);
                double[] mes = tuple.Item3;
                for (int j = 0; j < mes.Length; j++)
                {
                    // Item3 of the input tuple is modified here, not copied.
                    mes[j] = (mes[j] - err)/fmValue;
                }
                float[] floats = tuple.Item4;
                ret.Add(new Tuple<double[], float[]>(mes, floats));
            }
            return ret;
        }

        /// <summary>
        /// Builds a 400×400 density grid of (x, y) points. For each x column it picks the y bin
        /// with the highest density, and returns an interpolator of x divided by that modal y. With
        /// y being center/width ratios, this yields the typical width at each x; e.g. x=1000 with a
        /// modal ratio of 20000 gives 0.05.
        /// </summary>
        public static LinearInterpolator Interpolate(double[] xvals, double[] yvals)
        {
            float[] fArr1 = xvals.ToFloats();
            float[] fArr2 = yvals.ToFloats();
            double minX, maxX, minY, maxY;
            DensityEstimation.CalcRanges(fArr1, fArr2, out minX, out maxX, out minY, out maxY);
            float[,] map = DensityEstimation.GetValuesOnGrid(fArr1, minX, (maxX - minX) / 400, 400, fArr2, minY,
                                          (maxY - minY) / 400, 400);
            // Dividing by the maximum does not change which bin in a row is largest, so the mode
            // chosen below is unaffected.
            DensityEstimation.DivideByMaximum(map);
            double[] xs = new double[400];
            // Grid positions are the lower bin edges, so the last sample is maxX minus one bin
            // width, not maxX.
            for (int i = 0; i < 400; i++)
                xs[i] = minX + i * (maxX - minX) / 400;
            double[] yus = new double[400];
            for (int i = 0; i < 400; i++)
                yus[i] = minY + i * (maxY - minY) / 400;
            int[] maxs = new int[400]; 
            for (int i = 0; i < 400; i++)
                maxs[i] = CalcMaxInd(i, map);
            double[] ys = new double[400];
            for (int i = 0; i < 400; i++)
                ys[i] = xs[i] / yus[maxs[i]];
            return new LinearInterpolator(xs, ys);
        }

        /// <summary>
        /// Returns the column index of the largest value in row ind; ties keep the lowest index. It
        /// returns -1 only when no value exceeds float.MinValue, for example an all-NaN row.
        /// </summary>
        private static int CalcMaxInd(int ind, float[,] values)
        {
            float max = float.MinValue;
            int maxInd = -1;
            for(int i=0; i<values.GetLength(1); i++)
            {
                float val = values[ind, i];
                if (val > max)
                {
                    max = val;
                    maxInd = i;
                }
            }
            return maxInd;
        }

        /// <summary>
        /// For each profile, divides its fitted center by its full width at half maximum. NaN,
        /// infinite and non-positive ratios are dropped, as are ratios outside 1e4..7e4 inclusive.
        /// The outputs are parallel arrays, with intensity stored as log10 of the profile's highest
        /// point.
        /// </summary>
        private static void CalcFwhms(IEnumerable<Tuple<double, double, double[], float[]>> data,
                    out double[] mzs, out double[] rts, out double[] intens, out double[] resos)
        {
            List<double> mzs1 = new List<double>();
            List<double> rts1 = new List<double>();
            List<double> intens1 = new List<double>();
            List<double> halfWidths1 = new List<double>();
            List<double> resos1 = new List<double>();
            foreach (Tuple<double, double, double[], float[]> tuple in data)
            {
                double sle = tuple.Item1;
                double halfWidth = CalcFwhm(tuple.Item3, tuple.Item4);
                double value = sle / halfWidth;
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                    continue;
                if (value >= 1e4 && value <= 7e4d)
                {
                    resos1.Add(value);
                    mzs1.Add(sle);
                    rts1.Add(tuple.Item2);
                    halfWidths1.Add(halfWidth);
                    intens1.Add(Math.Log10(tuple.Item4.Max()));
                }
            }

            mzs = mzs1.ToArray();
            rts = rts1.ToArray();
            intens = intens1.ToArray();
            resos = resos1.ToArray();
        }

        /// <summary>
        /// Width is the distance between the interpolated half-height crossings on either side of
        /// the highest point.
        /// </summary>
        private static double CalcFwhm(IList<double> ms, IList<float> intens)
        {
            double fwhm1, fwhm2;
            CalcFwhmSides(ms, intens, out fwhm1, out fwhm2);
            return (fwhm2-fwhm1);
        }

        /// <summary>
        /// From the highest point, walks outward on each side to the first sample at or below half
        /// of the maximum and interpolates the crossing between it and its inner neighbor. If a
        /// side never drops to half before the array end, the end pair is used and the line is
        /// extrapolated.
        /// </summary>
        private static void CalcFwhmSides(IList<double> ms, IList<float> intens, out double mleft, out double mright)
        {
            int maxInd = intens.MaxInd();

            int minLeft = maxInd;
            float max = intens[maxInd];
            while (minLeft > 0 && intens[minLeft] > max / 2)
                --minLeft;
            mleft = Interpol(ms[minLeft], intens[minLeft] / max, ms[minLeft + 1], intens[minLeft + 1] / max);

            int maxRight = maxInd;
            while (maxRight < intens.Count - 1 && intens[maxRight] > max / 2)
                ++maxRight;
            mright = Interpol(ms[maxRight - 1], intens[maxRight - 1] / max, ms[maxRight], intens[maxRight] / max);
        }

        // Linearly interpolate ms1, ms2 to get y = 0.5
        private static double Interpol(double m1, double i1, double m2, double i2)
        {
            // Example: m1=100, i1=0.2, m2=100.01, i2=0.8 gives 100.01 - 0.3/0.6·0.01 = 100.005.
            return m2 - (i2 - 0.5) / (i2 - i1) * (m2 - m1);
        }

        /// <summary>
        /// Skips the first and last tenth of MS1 scans by integer division, e.g. 95 scans give
        /// extra=9 and scans 9 to 85. In each scan it visits local maxima from tallest to lowest,
        /// keeps at most one per bucket of fitted center/30, extracts its profile and scales
        /// intensities by the fitted apex height.
        /// </summary>
        private static void FillShapes(string filename, bool positiveMode, ICollection<Tuple<double, double, double[], float[]>> data)
        {
            RawFileLayer rawFile = new Run(filename).GetLayer(positiveMode).RawFileLayer;
            int extra = rawFile.Ms1Count / 10;
            for (int i = extra; i < rawFile.Ms1Count - extra; i++)
            {
                double ms1Time = rawFile.GetMs1Time(i);
                double[] masses;
                float[] intensities;
                rawFile.GetMs1SpectrumArray(i, false, out masses, out intensities);
                int[] localMaxPos = GetLocalMaxPos(intensities);
                float[] localMax = intensities.SubArray(localMaxPos);
                // Order gives ascending positions, and Revert reverses them, so the tallest local
                // maximum comes first and claims its bucket.
                int[] localMaxHeight = localMax.Order();
                localMaxHeight.Revert();
                HashSet<int> takenLocal = new HashSet<int>();
                foreach (int index in localMaxHeight)
                {
                    // GetLocalMaxPos only returns indices at least two from either end, so the ±1
                    // neighbors used next are in range.
                    int actualIndex = localMaxPos[index];
                    double center1, center2;
                    CalcCenter(masses[actualIndex - 1], masses[actualIndex], masses[actualIndex + 1], 
                        intensities[actualIndex - 1], intensities[actualIndex], intensities[actualIndex + 1], 
                        out center1, out center2);

                    // Truncating division: centers 415.2 and 445.0 fall in buckets 13 and 14, so a
                    // lower maximum in an already-claimed bucket is skipped.
                    int locTaken = (int)(center1 / 30d);
                    if (takenLocal.Contains(locTaken))
                        continue;
                    takenLocal.Add(locTaken);
                    double[] massesPeak;
                    float[] intensPeak;
                    ExtractPeak(masses, intensities, actualIndex, out massesPeak, out intensPeak);
                    for (int j = 0; j < intensPeak.Length; j++)
                    {
                        intensPeak[j] /= (float)center2;
                    }
                    data.Add(new Tuple<double, double, double[], float[]>(center1, ms1Time, massesPeak, intensPeak));
                }
            }
        }

        /// <summary>
        /// Fits a Gaussian through three points by fitting a parabola to their log intensities.
        /// centerMass is the parabola's vertex. With log I = c - k·(m-μ)², two points give c =
        /// (lI2·s1 - lI1·s2)/(s1 - s2), and exp(c) is the apex height.
        /// </summary>
        private static void CalcCenter(double m1, double m2, double m3, double i1, double i2, double i3,
            out double centerMass, out double centerIntensity)
        {
            double lI1 = Math.Log(i1);
            double lI2 = Math.Log(i2);
            double lI3 = Math.Log(i3);
            centerMass = 0.5 * ((lI1 - lI2) * (m3 * m3 - m1 * m1) - (lI1 - lI3) * (m2 * m2 - m1 * m1))
                         / ((lI1 - lI2) * (m3 - m1) - (lI1 - lI3) * (m2 - m1));
            double s1 = (m1 - centerMass) * (m1 - centerMass);
            double s2 = (m2 - centerMass) * (m2 - centerMass);
            centerIntensity = (lI2*s1 - lI1*s2)/(s1 - s2);
            centerIntensity = Math.Exp(centerIntensity);
        }

        /// <summary>
        /// Grows the range outward while the current sample is at least 1% of the apex and the next
        /// sample lies within 0.04 m/z of the apex. The first sample that falls under 1% is
        /// therefore still included as the boundary.
        /// </summary>
        private static void ExtractPeak(IList<double> masses, IList<float> intensities, int ind, out double[] massesp,
                                       out float[] intensitiesp)
        {
            int minInd = ind;
            while (minInd > 0 && intensities[minInd] >= intensities[ind]*0.01
                   && Math.Abs(masses[minInd - 1] - masses[ind]) < 0.04)
                --minInd;
            int maxInd = ind;
            while (maxInd < masses.Count - 1 && intensities[maxInd] >= intensities[ind] * 0.01
                   && Math.Abs(masses[maxInd + 1] - masses[ind]) < 0.04)
                ++maxInd;
            massesp = masses.SubArray(minInd, maxInd + 1);
            intensitiesp = intensities.SubArray(minInd, maxInd + 1);
        }

        /// <summary>
        /// A strict two-step rise on the left and a strict two-step fall on the right are required;
        /// e.g. 1, 2, 5, 3, 1 marks index 2. Plateaus and the outer two samples never qualify.
        /// </summary>
        private static int[] GetLocalMaxPos(IList<float> intensities)
        {
            List<int> res = new List<int>();
            for (int i = 2; i < intensities.Count - 2; i++)
            {
                float intens = intensities[i];
                if (intensities[i - 2] < intensities[i - 1]
                    && intensities[i - 1] < intens
                    && intensities[i + 2] < intensities[i + 1]
                    && intensities[i + 1] < intens)
                {
                    res.Add(i);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Processes one polarity layer of one raw file end to end. Each intermediate collection is
        /// written and then set to null before the next step, so later steps find it only on disk.
        /// </summary>
        public static void DetectFeaturesOneThread(DorleRaParams mqpar, GroupParams param, string filename, bool positiveMode)
        {
            LcmsRunType curLcmsRunType = param.lcmsRunType;
            Run run = new Run(filename);
            RunLayer runLayer = run.GetLayer(positiveMode);
            RawFileLayer rawFile = runLayer.RawFileLayer;
            string path = runLayer.BasePath;
            // Peak detection is limited to the configured full-scan m/z range.
            PeakListLayer peakList
                = PeakDetection.DetectPeaks(curLcmsRunType, rawFile, runLayer.BasePath, run.AuxDirPath, param, mqpar.fullMinMz, mqpar.fullMaxMz);
            peakList.Write2(curLcmsRunType, rawFile, Path.GetFileName(filename), param);
            peakList.FindIsotopeClusters(param, rawFile);
            
            peakList.IsotopeClusterIndices = null;
            peakList.IsotopeClusterIndicesAif = null;
            peakList.IsotopeClusterIndicesSim = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            peakList.MinTimesSim = null;
            peakList.MaxTimesSim = null;
            peakList.MinTimesAif = null;
            peakList.MaxTimesAif = null;

            // Derived from the MS1 mass range count, e.g. 3 ranges give 5; it is passed unchanged
            // to FindLabelPartners.
            int sqrt = (rawFile.Ms1MassRangeCount - 1) * 2 + 1;
            peakList.FindLabelPartners(curLcmsRunType, mqpar, param, sqrt, rawFile, path);
            peakList.WriteIsotopeClusters();
            peakList.IsotopeClusters = null;
            peakList.WriteIsotopeClustersSim();
            peakList.IsotopeClustersSim = null;
            // AIF cluster and multiplet sets exist only for all-ion-fragmentation runs, so they
            // are written and cleared only then.
            if (curLcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                peakList.WriteIsotopeClustersAif();
                peakList.IsotopeClustersAif = null;
            }

            peakList.WriteMultiplets();
            peakList.Multiplets = null;
            peakList.WriteMultipletsSim();
            peakList.MultipletsSim = null;
            if (curLcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                peakList.WriteMultipletsAif();
                peakList.MultipletsAif = null;
            }
            // Forces collection after the large collections above have been dropped.
            GC.Collect();
            // MS/MS scans are matched to peaks only for runs without all-ion fragmentation; AIF
            // runs handle fragments in ProcessMsms instead.
            if (curLcmsRunType != LcmsRunType.AllIonFragmentation)
            { 
                MatchMsmsToPeaks(curLcmsRunType, runLayer.RawFileLayer, peakList, param.minPeakLen);
            }
            // Records the running application's product version, which Write2 persists.
            peakList.Version = Application.ProductVersion;
            // Order matters: Write2 writes the charge pairs and intensity correction computed just
            // before it, so it must follow FindChargePairs and CalcIntensityCorrection.
            Write1(curLcmsRunType, peakList, param, rawFile);
            peakList.FindChargePairs(param);
            peakList.CalcIntensityCorrection(param, rawFile);
            Write2(peakList, param, rawFile);
            peakList.FillIntensityPercentage(runLayer.RawFileLayer);
            peakList.FillRemainPrecursorPercentage(runLayer.RawFileLayer);
            peakList.FillPrecursorIntensity(rawFile, peakList);
            ProcessMsms(mqpar, param, runLayer, rawFile, peakList);

            run.Dispose();
        }

        /// <summary>
        /// AIF runs go through ProcessAifMsms with fixed arguments 0.8 and 15; all other run types
        /// go through MsmsFileWriting.PrepareMsms.
        /// </summary>
        private static void ProcessMsms(DorleRaParams mqpar, GroupParams param, RunLayer run, RawFileLayer rawFile, PeakListLayer peakList)
        {
            if(param.lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                peakList.ProcessAifMsms(true, rawFile, run, mqpar, param, 0.8, 15);
            }else
            {
                MsmsFileWriting.PrepareMsms(run, rawFile, peakList, param, true, mqpar);
            }
        }

        /// <summary>
        /// Stores MS2 scan numbers and MS1/MS2 retention times on the peak list. MS/MS match and
        /// scan-info files are written only for run types that went through matching; the m/z-rt
        /// info is written for every run type.
        /// </summary>
        public static void Write1(LcmsRunType lcmsRunType, PeakListLayer peakList, BasicGroupParams param,
            RawFileLayer rawFile)
        {
            peakList.SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            if (lcmsRunType != LcmsRunType.AllIonFragmentation)
            {
                peakList.WriteMsmsMatches();
                peakList.WriteMsmsMatchesMulti();
                peakList.WriteMsmsMatchesSim();
                peakList.WriteScanInfoMulti();
                peakList.WriteScanInfoIso();
                peakList.WriteScanInfoPeak();
                peakList.WriteScanInfoMultiSim();
                peakList.WriteScanInfoIsoSim();
                peakList.WriteScanInfoPeakSim();
            }
            peakList.WriteMzrtInfo();
        }

        /// <summary>
        /// Writes results produced after Write1, plus the version. The param and rawFile arguments
        /// are not read here.
        /// </summary>
        public static void Write2(PeakListLayer peakList, BasicGroupParams param, RawFileLayer rawFile)
        {
            peakList.WriteMultiplets();
            peakList.WriteChargePairs();
            peakList.WriteIntensityCorrection();
            peakList.WriteVersion();
        }

        /// <summary>
        /// Runs the same matching twice, once through the full-scan wrappers (using minPeakLen) and
        /// once through the SIM wrappers.
        /// </summary>
        public static void MatchMsmsToPeaks(LcmsRunType lcmsRunType, RawFileLayer rawFile, PeakListLayer peakList, int minPeakLen)
        {
            MatchMsmsToPeaks2(new RawFileFullScan(rawFile, minPeakLen), new PeakListFullScan(peakList));
            MatchMsmsToPeaks2(new RawFileSim(rawFile), new PeakListSim(peakList));
            peakList.IsotopeClusterIndices = null;
        }
        /// <summary>
        /// Lists every MS2 scan in scan order with its precursor m/z and time. GetMatches then
        /// assigns scans under ppm tolerances and records them as taken. Scans still untaken go to
        /// a peak found within ±0.49 m/z and the peak's time range, choosing the nearest center
        /// when several qualify.
        /// </summary>
        public static void MatchMsmsToPeaks2(IRawFileLayer rawFile, IPeakListLayer peakList)
        {
            int count = rawFile.Ms2Count;
            List<double> ms2Masses = new List<double>();
            List<int> msmsInd = new List<int>();
            List<byte> precursorInd = new List<byte>();
            List<double> ms2Times = new List<double>();
            for (int i = 0; i < count; i++)
            {
                double mz = rawFile.GetMs2ParentMz(i);

                ms2Masses.Add(mz);
                msmsInd.Add(i);
                // Every sub-index here is 0, so ConvertMatches leaves all precursor sub-index
                // entries null for this path.
                precursorInd.Add(0);
                ms2Times.Add(rawFile.GetMs2Time(i));
            }

            HashSet<int> takenInd;
            int[][] arrr = GetMatches(rawFile, peakList, out takenInd, ms2Masses, ms2Times, msmsInd);
            Dictionary<int, IList<int>> msToPeakInd
                = GetMs2ToPeakInd(peakList, takenInd, ms2Masses, ms2Times);

            foreach (int ms2Id in msToPeakInd.Keys)
            {
                IList<int> ids = msToPeakInd[ms2Id];
                if (ids.Count == 0)
                    continue;
                if (ids.Count == 1)
                {
                    AddMatch(arrr, ids[0], ms2Id);
                    continue;
                }
                // Ties in center distance go to the candidate listed first, which has the lowest
                // peak index.
                int bestPeakId = GetBestPeakId(peakList, ids, ms2Masses[ms2Id]);
                AddMatch(arrr, bestPeakId, ms2Id);
            }
            byte[][] precSubInds = ConvertMatches(arrr, msmsInd, precursorInd);
            peakList.SetMsmsPeakMatches(arrr, precSubInds, rawFile);
            peakList.Multiplets = null;
            peakList.IsotopeClusters = null;
            GC.Collect();
        }
        /// <summary>
        /// Rewrites each peak's match list in place from list positions to msmsInd values; here
        /// msmsInd[i] equals i. A per-peak byte array of precursor sub-indices is kept only if it
        /// has a non-zero entry.
        /// </summary>
        private static byte[][] ConvertMatches(IList<int[]> matches, IList<int> msmsInd, IList<byte> precursorInd)
        {
            byte[][] subs = new byte[matches.Count][];
            for (int i = 0; i < matches.Count; i++)
            {
                int[] list = matches[i];
                if (list == null) continue;
                byte[] subPrec = new byte[list.Length];
                for (int j = 0; j < list.Length; j++)
                {
                    subPrec[j] = precursorInd[matches[i][j]];
                    matches[i][j] = msmsInd[matches[i][j]];
                }
                if (!AllZero(subPrec))
                    subs[i] = subPrec;
            }
            return subs;
        }

        private static bool AllZero(IEnumerable<byte> bytes)
        {
            foreach (byte b in bytes)
            {
                if (b != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the id whose CenterMz is nearest to mz, keeping the earlier one on ties. Callers
        /// pass at least two ids, so resInd is always set.
        /// </summary>
        private static int GetBestPeakId(IPeakListLayer peakList, IList<int> peakIds, double mz)
        {
            int resInd = -1;
            double dist = double.MaxValue;
            for (int i = 0; i < peakIds.Count; i++)
            {
                double diff = Math.Abs(mz - peakList.CenterMz[peakIds[i]]);
                if (diff < dist)
                {
                    dist = diff;
                    resInd = i;
                }
            }
            return peakIds[resInd];
        }

        /// <summary>
        /// Creates the array on a peak's first match and appends on later ones; unlike GetMatches
        /// and MatchInterval, the result is not re-sorted.
        /// </summary>
        private static void AddMatch(IList<int[]> matches, int index, int ms2Id)
        {
            matches[index] = matches[index] == null ? new[] { ms2Id } : 
                matches[index].Concat(ms2Id);
        }

        /// <summary>
        /// Per peak, collects untaken scans whose precursor m/z lies within ±0.49 of the center
        /// (e.g. 500.30 gives 499.81 to 500.79) and whose time lies inside the peak's range. The
        /// result maps each scan to the peaks that accept it, listed in ascending peak order.
        /// </summary>
        private static Dictionary<int, IList<int>> GetMs2ToPeakInd(IPeakListLayer peakList, 
                ICollection<int> takenMs2, IList<double> ms2Masses, IList<double> ms2Times)
        {
            int[] inds = ms2Masses.Order();
            double[] sortedMz = ms2Masses.SubArray(inds);
            Dictionary<int, IList<int>> res = new Dictionary<int, IList<int>>();

            for (int i = 0; i < peakList.Count; i++)
            {
                double minM = peakList.CenterMz[i] - 0.49;
                double maxM = peakList.CenterMz[i] + 0.49;
                double minT = peakList.MinTimes[i];
                double maxT = peakList.MaxTimes[i];
                // Binary searches on the sorted precursor m/z; -1 from either search means no scan
                // lies in the window.
                int f1 = sortedMz.CeilIndex(minM);
                int f2 = sortedMz.FloorIndex(maxM);
                if (f1 == -1 || f2 == -1) continue;
                for (int j = f1; j <= f2; j++)
                {
                    int ind = inds[j];
                    if (takenMs2.Contains(ind)) continue;
                    double time = ms2Times[ind];
                    if (time > maxT || time < minT)
                        continue;
                    if (!res.ContainsKey(ind))
                        res.Add(ind, new List<int>());
                    res[ind].Add(i);
                }
            }
            return res;
        }

        /// <summary>
        /// First pass with ±100 ppm (0.9999 to 1.0001, so 500 gives 499.95 to 500.05); each scan
        /// goes to at least one peak, the first in peak order that accepts it. SIM peaks widen the
        /// time window by 0.2 on each side and check the m/z envelope. Full-scan peaks use the
        /// exact time window plus Peak.Contains against the preceding MS1 scan. Full-scan matching
        /// then continues in MatchInterval.
        /// </summary>
        private static int[][] GetMatches(IRawFileLayer rawFile, IPeakListLayer peakList,
            out HashSet<int> takenInd, IList<double> ms2Mz, IList<double> ms2Times, 
            IList<int> msmsInd)
        {
            bool sim = peakList is PeakListSim;
            int[][] matches = new int[peakList.Count][];
            int[] perm = ms2Mz.Order();
            double[] sortedMs2Mz = ms2Mz.SubArray(perm);
            takenInd = new HashSet<int>();
            for (int i = 0; i < peakList.Count; i++)
            {
                List<int> test = new List<int>();
                double p1 = peakList.CenterMz[i] * 0.9999;
                double p2 = peakList.CenterMz[i] * 1.0001;
                double farLeft = peakList.MinTimes[i];
                double farRight = peakList.MaxTimes[i];
                Peak p = null;
                int i1 = sortedMs2Mz.CeilIndex(p1);
                int i2 = sortedMs2Mz.FloorIndex(p2);
                if (i1 == -1 || i2 == -1) continue;
                for (int j = i1; j <= i2; j++)
                {
                    int ind = perm[j];
                    double ms2M = ms2Mz[ind];
                    double ms2T = ms2Times[ind];
                    if (sim)
                    {
                        if (ms2T > farRight + 0.2
                            || ms2T < farLeft - 0.2) continue;
                        if (p == null)
                            p = peakList.GetPeak(i);
                        if (ms2M > p.MzMaxMax || ms2M < p.MzMinMin)
                            continue;
                        if (!takenInd.Contains(ind))
                        {
                            test.Add(ind);
                            takenInd.Add(ind);
                        }
                    }else
                    {
                        if (ms2T > farRight + 0)
                            continue;
                        if (ms2T < farLeft - 0)
                            continue;
                        if (p == null)
                            p = peakList.GetPeak(i);
                        // Maps the list position to the scan index before asking the raw file for
                        // the preceding MS1 scan.
                        int msmsInd1 = msmsInd[ind];
                        int prevInd = rawFile.GetPreviousMs1IndForMs2Ind(msmsInd1);
                        if (!Contains(p, ms2M, ms2T, farLeft, farRight, prevInd))
                            continue;
                        if (!takenInd.Contains(ind))
                        {
                            test.Add(ind);
                            takenInd.Add(ind);
                        }
                    }
                }
                if (test.Count > 0)
                {
                    // Match lists are kept sorted by scan position.
                    matches[i] = test.ToArray();
                    Array.Sort(matches[i]);
                }
            }
            if (sim) return matches;
            // Widens the tolerance from 10 to 100 ppm in 10 ppm steps, first for peaks with a
            // non-negative isotope cluster index and then for all peaks. A leftover scan therefore
            // goes to the tightest-matching peak, and clustered peaks get priority at each
            // tolerance.
            for (int i = 1; i <= 10; i++)
                MatchInterval(peakList, matches, perm, sortedMs2Mz, ms2Mz, ms2Times, takenInd, 0.00001*i, true);
            for (int i = 1; i <= 10; i++)
                MatchInterval(peakList, matches, perm, sortedMs2Mz, ms2Mz, ms2Times, takenInd, 0.00001 * i, false);
            // CenterMz and the time arrays are cleared on the full-scan wrapper once matching is
            // done; the SIM path returns before this.
            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();
            return matches;
        }

        /// <summary>
        /// One relative tolerance step: scans inside ±interval·center and the peak's time range
        /// that are not yet taken are appended to the peak's list, which is re-sorted. No
        /// peak-shape test is applied here.
        /// </summary>
        private static void MatchInterval(IPeakListLayer peakList, IList<int[]> matches, IList<int> order, double[] sortedMs2Mz,
            IList<double> ms2Mz, IList<double> ms2Times, HashSet<int> takenInd, double interval, bool onlyIso)
        {
            for (int i = 0; i < peakList.Count; i++)
            {
                // A negative isotope cluster index excludes the peak from the isotope-only pass.
                if (onlyIso && peakList.IsotopeClusterIndices[i] < 0)
                    continue;
                List<int> test = new List<int>();
                double p1 = peakList.CenterMz[i] * (1-interval);
                double p2 = peakList.CenterMz[i] * (1+interval);
                double farLeft = peakList.MinTimes[i];
                double farRight = peakList.MaxTimes[i];
                int i1 = sortedMs2Mz.CeilIndex(p1);
                int i2 = sortedMs2Mz.FloorIndex(p2);
                if (i1 == -1 || i2 == -1) continue;
                for (int j = i1; j <= i2; j++)
                {
                    int ind = order[j];
                    double ms2M = ms2Mz[ind];
                    double ms2T = ms2Times[ind];
                    if (ms2T > farRight || ms2T < farLeft) continue;
                    if (ms2M > p2 || ms2M < p1)
                        continue;
                    if (!takenInd.Contains(ind))
                    {
                        test.Add(ind);
                        takenInd.Add(ind);
                    }
                }
                if (test.Count > 0)
                {
                    matches[i] = matches[i] == null ? test.ToArray() : matches[i].Concat(test.ToArray());
                    Array.Sort(matches[i]);
                }
            }
        }

        /// <summary>
        /// Cheap checks come first: time range, then the peak's outer m/z bounds. Only then does
        /// Peak.Contains test the m/z against the peak at the given MS1 scan.
        /// </summary>
        private static bool Contains(Peak p, double ms2M, double ms2T, double minTime, double maxTime, int ms1Ind)
        {
            if (ms2T > maxTime || ms2T < minTime)
                return false;
            if (ms2M > p.MzMaxMax || ms2M < p.MzMinMin)
                return false;
            return p.Contains(ms2M, ms1Ind);
        }
    }
}
