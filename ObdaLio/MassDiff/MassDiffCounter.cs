/*
 * Builds a two-dimensional histogram of the mass and retention-time differences between features
 * read from tab-separated tables, then can reduce that histogram to a list of peak clusters.
 * Calculate adds every pair from every input file into the shared counts grid, whose first index
 * is the time bin and second the mass bin, and saves it as a flat binary file that ReadCounts can
 * load back. Smooth replaces counts with a box-averaged copy. CalcBits marks cells where the
 * negative log count curves upward in both directions, and it must run before DetectPeaks, which
 * reads and clears those marks while grouping them into clusters. Each cluster is summarised by
 * centers, widths, a bootstrap mass error and its count profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ObdaLio.Data;
using BaseLib.Util;
using BaseLib.Num;

namespace ObdaLio.MassDiff
{
    public class MassDiffCounter
    {
        /// <summary>
        /// Number of resamples CalcError draws for each profile; the spread is then divided by
        /// nboots - 1 = 149.
        /// </summary>
        private const int nboots = 150;

        /// <summary>
        /// Upper end of the mass-difference axis; Process stops pairing a feature once a partner is
        /// more than this much heavier.
        /// </summary>
        private const double maxMass = 500;
        /// <summary>
        /// Time differences from minTime to maxTime fill ntime bins, so each bin is 120 / 240 = 0.5
        /// wide and a zero difference lands in bin 120.
        /// </summary>
        private const float minTime = -60;
        private const float maxTime = 60;

        /// <summary>
        /// Each mass bin spans 500 / 1000000 = 0.0005, and the full grid of ntime × nmass ushorts
        /// takes 480,000,000 bytes.
        /// </summary>
        private const int nmass = 1000000;
        private const int ntime = 240;

        /// <summary>
        /// Half-widths of the Smooth window, giving at most 5 × 5 cells per average.
        /// </summary>
        private const int smoothMass = 2;
        private const int smoothTime = 2;

        private readonly string[] inFiles;
        /// <summary>
        /// Indexed [time bin, mass bin]; a cell stops at ushort.MaxValue, where Process throws
        /// instead of wrapping around.
        /// </summary>
        private ushort[,] counts;
        /// <summary>
        /// Peak-like cells flagged by CalcBits; Add clears each one it collects, so DetectPeaks
        /// uses them up.
        /// </summary>
        private bool[,] bits;

        private readonly string countsFile;
        private readonly string mrfFile;
        private readonly string clusterFile;
        private static Action<double, double[]> uf;

        /// <summary>
        /// Output paths join outFolder with a backslash. The whole counts grid is allocated here,
        /// while bits stays null until CalcBits runs.
        /// </summary>
        public MassDiffCounter(string[] inFiles, string outFolder)
        {
            this.inFiles = inFiles;
            countsFile = outFolder + @"\counts";
            mrfFile = outFolder + @"\counts.mrf";
            clusterFile = outFolder + @"\cluster.txt";
            counts = new ushort[ntime, nmass];
        }

        /// <summary>
        /// Counts from all files build up in one grid and nothing resets it, so a second call adds
        /// every pair again before rewriting the counts file.
        /// </summary>
        public void Calculate()
        {
            foreach (string inFile in inFiles)
            {
                Parse(inFile);
            }
            WriteCounts();
        }

        /// <summary>
        /// Writes into a fresh array so that values already smoothed never feed the averages of
        /// later cells.
        /// </summary>
        private void Smooth()
        {
            ushort[,] counts2 = new ushort[ntime, nmass];
            for (int i = 0; i < ntime; i++)
            {
                int imin = Math.Max(i - smoothTime, 0);
                int imax = Math.Min(i + smoothTime, ntime - 1);
                for (int j = 0; j < nmass; j++)
                {
                    int jmin = Math.Max(j - smoothMass, 0);
                    int jmax = Math.Min(j + smoothMass, nmass - 1);
                    counts2[i, j] = Smooth(imin, imax, jmin, jmax);
                }
            }
            counts = counts2;
        }

        /// <summary>
        /// Averages over the window after it is clipped at the grid edges, so edge cells use fewer
        /// cells: at [0, 0] the window is 3 × 3 = 9 cells, inside the grid 25. Math.Round rounds
        /// halves to even by default, so a mean of 2.5 becomes 2.
        /// </summary>
        private ushort Smooth(int imin, int imax, int jmin, int jmax)
        {
            double cs = 0;
            double n = 0;
            for (int i = imin; i <= imax; i++)
            {
                for (int j = jmin; j <= jmax; j++)
                {
                    cs += counts[i, j];
                    n++;
                }
            }
            return (ushort)Math.Round(cs / n);
        }

        /// <summary>
        /// Scans the interior and starts a flood fill at each bit still set. Add clears every bit
        /// it collects, so each flagged cell ends up in exactly one cluster. bits is null until
        /// CalcBits has run.
        /// </summary>
        private void DetectPeaks()
        {
            StreamWriter writer = new StreamWriter(clusterFile);
            writer.WriteLine("Mass\tMass error\tMass FWHM\tMass profile\t" +
                "Time\tTime FWHM\tTime profile\tCounts\tPixels");
            for (int i = 1; i < ntime - 1; i++)
            {
                for (int j = 1; j < nmass - 1; j++)
                {
                    if (bits[i, j])
                    {
                        List<Tuple<int, int>> cluster = new List<Tuple<int, int>>();
                        Add(i, j, cluster);
                        ProcessCluster(cluster.ToArray(), writer);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Drops clusters with fewer than 10 cells, or whose bounding box reaches index 1 or the
        /// last index of either axis, so the profiles have room on both sides. Item1 indexes the
        /// first grid dimension (time bins) and Item2 the second (mass bins).
        /// </summary>
        private void ProcessCluster(IList<Tuple<int, int>> cluster,
            TextWriter writer)
        {
            int n = cluster.Count;
            if (n < 10)
            {
                return;
            }
            int imin = int.MaxValue;
            int imax = int.MinValue;
            int jmin = int.MaxValue;
            int jmax = int.MinValue;
            int[] cs = new int[n];
            int m = 0;
            for (int i = 0; i < n; i++)
            {
                int massInd = cluster[i].Item1;
                int timeInd = cluster[i].Item2;
                if (massInd < imin)
                {
                    imin = massInd;
                }
                if (massInd > imax)
                {
                    imax = massInd;
                }
                if (timeInd < jmin)
                {
                    jmin = timeInd;
                }
                if (timeInd > jmax)
                {
                    jmax = timeInd;
                }
                cs[i] = counts[massInd, timeInd];
                m += cs[i];
            }
            if (imin <= 1)
            {
                return;
            }
            if (imax >= ntime - 1)
            {
                return;
            }
            if (jmin <= 1)
            {
                return;
            }
            if (jmax >= nmass - 1)
            {
                return;
            }
            // ks sums cluster counts per time bin and ls per mass bin across the bounding box;
            // bins in the box that hold no cluster cell stay 0.
            int wi = imax - imin + 1;
            int wj = jmax - jmin + 1;
            int[] ks = new int[wi];
            int[] ls = new int[wj];
            for (int i = 0; i < n; i++)
            {
                int massInd = cluster[i].Item1;
                int timeInd = cluster[i].Item2;
                ks[massInd - imin] += cs[i];
                ls[timeInd - jmin] += cs[i];
            }
            // Mass positions are bin centers starting at MassFromInd(jmin) in steps of 0.0005;
            // time positions start at TimeFromInd(imin) in steps of 0.5.
            double massCenter = CalcAv(ls, MassFromInd(jmin), maxMass / nmass);
            double massError = CalcError(massCenter, ls, MassFromInd(jmin),
                maxMass / nmass);
            double massFwhm = CalcFwhm(ls, MassFromInd(jmin),
                maxMass / nmass);
            double timeCenter = CalcAv(ks, TimeFromInd(imin),
                (maxTime - minTime) / ntime);
            double timeFwhm = CalcFwhm(ks, TimeFromInd(imin),
                (maxTime - minTime) / ntime);

            // The fourth column gets the per-mass-bin profile ls and the seventh the per-time-bin
            // profile ks, in line with the header; Counts is the summed count m and Pixels the
            // cell count n.
            string massProfile = StringUtils.Concat(";", ks);
            string timeProfile = StringUtils.Concat(";", ls);
            string str = massCenter + "\t" + massError + "\t" + massFwhm + "\t"
                + timeProfile + "\t" +
                timeCenter + "\t" + timeFwhm + "\t" + massProfile + "\t" + m
                + "\t" + n;
            writer.WriteLine(str);
        }

        /// <summary>
        /// Bootstrap spread of the center. In each of the 150 rounds, a profile with the same total
        /// n is drawn through r.NextMultinomial from the observed counts and run through CalcAv
        /// again. The squared deviations from av are summed, divided by 149, and the square root is
        /// returned.
        /// </summary>
        private static double CalcError(double av, int[] counts,
            double minval, double a)
        {
            int n = counts.Sum();
            double[] dcounts = counts.ToDoubles();
            double s = 0;
            for (int k = 0; k < nboots; k++)
            {
                int[] counts2 = r.NextMultinomial(dcounts, n);
                double av2 = CalcAv(counts2, minval, a);
                s += (av2 - av) * (av2 - av);
            }
            s /= (nboots - 1);
            return Math.Sqrt(s);
        }

        /// <summary>
        /// Puts bin i at minval + i * a and measures the width around the bin chosen by MaxInd; the
        /// float result of the other overload is widened back to double.
        /// </summary>
        private static double CalcFwhm(IList<int> counts, double minval,
            double a)
        {
            int n = counts.Count;
            int ind = counts.MaxInd();
            double[] x = new double[n];
            double[] y = new double[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = minval + i * a;
                y[i] = counts[i];
            }
            return (float)CalcFwhm(ind, x, y);
        }

        /// <summary>
        /// Returns NaN unless the peak lies strictly inside and both end points are below half of
        /// it; that guarantees each walk outward stops at a bin at or below half maximum before it
        /// leaves the array. Example with y = 0, 4, 10, 4, 0 at x = 0..4: the left walk stops at k
        /// = 1 and interpolates to 1.167, the right walk stops at l = 3 and gives 2.833, so the
        /// width is 1.667.
        /// </summary>
        private static float CalcFwhm(int centerInd, IList<double> x, 
            IList<double> y)
        {
            if (x.Count < 3)
            {
                return float.NaN;
            }
            if (centerInd == 0)
            {
                return float.NaN;
            }
            if (centerInd == x.Count - 1)
            {
                return float.NaN;
            }

            double imin = y[0];
            double imax = y[centerInd];
            double icmax = y[y.Count - 1];
            if (imin >= imax / 2)
            {
                return float.NaN;
            }
            if (icmax >= imax / 2)
            {
                return float.NaN;
            }

            int k = centerInd;
            while (y[k] > imax / 2)
            {
                k--;
            }
            double mbelow = Interpol(x[k], y[k] / imax, x[k + 1], y[k + 1] / imax);

            int l = centerInd;
            while (y[l] > imax / 2)
            {
                l++;
            }
            double mabove = Interpol(x[l - 1], y[l - 1] / imax, x[l], y[l] / imax);

            float fwhm = (float)(mabove - mbelow);

            return fwhm;
        }

        /// <summary>
        /// Returns the position where the straight line through (m1, i1) and (m2, i2) reaches 0.5;
        /// the intensities have already been divided by the peak height.
        /// </summary>
        private static double Interpol(double m1, double i1, double m2, double i2)
        {
            return m2 - (i2 - 0.5) / (i2 - i1) * (m2 - m1);
        }

        /// <summary>
        /// Grows a window around the highest bin. Each side extends while the next bin holds at
        /// least half the peak and does not rise again, and a side that did not grow still takes
        /// one neighbor if its count is positive. With counts 1, 3, 8, 6, 2 the peak is index 2.
        /// The right side grows to 3 because 6 ≥ 4. The left side does not grow because 3 &lt; 4,
        /// but it takes index 1 as a nonzero neighbor, so bins 1..3 go on.
        /// </summary>
        private static double CalcAv(IList<int> counts, double minval, double a)
        {
            int n = counts.Count;
            int centerInd = counts.MaxInd();

            int minInd = centerInd;
            while (minInd > 0 && 2 * counts[minInd - 1] >= counts[centerInd])
            {
                if (counts[minInd - 1] > counts[minInd])
                {
                    break;
                }
                minInd--;
            }
            if (minInd == centerInd && minInd > 0 && counts[minInd - 1] > 0)
            {
                minInd--;
            }

            int maxInd = centerInd;
            while (maxInd < n - 1 && 2 * counts[maxInd + 1] >= counts[centerInd])
            {
                if (counts[maxInd + 1] > counts[maxInd])
                {
                    break;
                }
                maxInd++;
            }
            if (maxInd == centerInd && maxInd < n - 1 && counts[maxInd + 1] > 0)
            {
                maxInd++;
            }
            // When the peak count is positive, every bin in this window is positive too, so the
            // logarithms taken in EstimateN stay finite.
            double cmin = minval + a * minInd;
            return EstimateCenter(counts.SubArray(minInd, maxInd + 1), cmin, a);
        }

        /// <summary>
        /// Picks the estimator by window size: no bins gives NaN, one bin its own position, two
        /// bins a count-weighted mean (counts 1 and 3 at 10 and 10.5 give 10.375), and three or
        /// more a parabola fit.
        /// </summary>
        private static double EstimateCenter(IList<int> counts, double minval,
            double a)
        {
            if (counts.Count == 0)
            {
                return double.NaN;
            }
            if (counts.Count == 1)
            {
                return minval;
            }
            if (counts.Count == 2)
            {
                return (counts[0] * minval + counts[1] * (minval + a)) /
                        (counts[0] + counts[1]);
            }

            double[] x = new double[counts.Count];
            double[] y = new double[counts.Count];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = minval + i * a;
                y[i] = counts[i];
            }
            return EstimateN(x, y);
        }

        /// <summary>
        /// Shifts x to start at 0 and replaces y by its logarithm, overwriting both arrays. It then
        /// passes the basis 1, x, x² to NumUtils.LinFit2 and takes the vertex −pars[1] /
        /// (2·pars[2]) as the center. For three points, counts 3, 8, 6 at 0, 1, 2, the parabola
        /// through the logs peaks near 1.273, giving x0 + 1.273.
        /// </summary>
        private static double EstimateN(double[] x, double[] y)
        {
            double x0 = x[0];
            for (int i = 0; i < y.Length; i++)
            {
                x[i] -= x0;
                y[i] = Math.Log(y[i]);
            }
            double[] pars = new double[3];
            NumUtils.LinFit2(x, y, pars, delegate(double x1, double[] a1)
            {
                a1[0] = 1;
                a1[1] = x1;
                a1[2] = x1 * x1;
            });
            return x0 - pars[1] / pars[2] * 0.5;
        }

        /// <summary>
        /// Depth-first fill over the four direct neighbors. Clearing bits[i, j] before recursing
        /// keeps any cell from being added twice. Row and column 0 are never entered, and CalcBits
        /// leaves the last row and column false, so the fill stays inside the interior.
        /// </summary>
        private void Add(int i, int j, ICollection<Tuple<int, int>> cluster)
        {
            cluster.Add(new Tuple<int, int>(i, j));
            bits[i, j] = false;
            if (i > 1 && bits[i - 1, j])
            {
                Add(i - 1, j, cluster);
            }
            if (i < ntime - 1 && bits[i + 1, j])
            {
                Add(i + 1, j, cluster);
            }
            if (j > 1 && bits[i, j - 1])
            {
                Add(i, j - 1, cluster);
            }
            if (j < nmass - 1 && bits[i, j + 1])
            {
                Add(i, j + 1, cluster);
            }
        }

        /// <summary>
        /// Flags interior cells where uii &gt; 0 and the Hessian determinant of L = −log(count) is
        /// positive, meaning the log counts bend downward like a peak top. Example: a count of 100
        /// with all eight neighbors at 10 gives uii = ujj = 2·ln 10 ≈ 4.61 and uij = 0, so det ≈
        /// 21.2 and the cell is flagged. The border rows and columns stay false.
        /// </summary>
        private void CalcBits()
        {
            bits = new bool[ntime, nmass];
            for (int i = 1; i < ntime - 1; i++)
            {
                for (int j = 1; j < nmass - 1; j++)
                {
                    double d1;
                    double det = CalcDet(
                        L(counts[i - 1, j - 1]),
                        L(counts[i - 1, j]),
                        L(counts[i - 1, j + 1]),
                        L(counts[i, j - 1]),
                        L(counts[i, j]),
                        L(counts[i, j + 1]),
                        L(counts[i + 1, j - 1]),
                        L(counts[i + 1, j]),
                        L(counts[i + 1, j + 1]),
                        out d1);

                    if (d1 > 0 && det > 0)
                    {
                        bits[i, j] = true;
                    }
                }
            }
        }

        /// <summary>
        /// An empty cell counts as half a count: L(0) = ln 2 ≈ 0.693 against L(1) = 0, which keeps
        /// the logarithm finite.
        /// </summary>
        private static double L(ushort c)
        {
            return c > 0 ? -Math.Log(c) : -Math.Log(0.5);
        }

        /// <summary>
        /// uii and ujj are central second differences along the first and second index, and uij is
        /// the mixed difference from the four corners over a step of 2; d1 hands uii back to the
        /// caller.
        /// </summary>
        private static double CalcDet(double imjm, double im, double imjp,
            double jm, double x, double jp,
            double ipjm, double ip, double ipjp,
            out double d1)
        {
            double uii = ip + im - 2 * x;
            double ujj = jp + jm - 2 * x;
            double uij = 0.25 * (ipjp + imjm - ipjm - imjp);
            d1 = uii;
            return uii * ujj - uij * uij;
        }

        /// <summary>
        /// Writes each cell as a 2-byte ushort with no header, time bin outer and mass bin inner,
        /// so reading it back needs the same ntime and nmass.
        /// </summary>
        public void WriteCounts()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(countsFile);
            for (int i = 0; i < ntime; i++)
            {
                for (int j = 0; j < nmass; j++)
                {
                    writer.Write(counts[i, j]);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Overwrites the existing grid in WriteCounts' order; if the file is too short, ReadUInt16
        /// throws at its end.
        /// </summary>
        public void ReadCounts()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(countsFile);
            for (int i = 0; i < ntime; i++)
            {
                for (int j = 0; j < nmass; j++)
                {
                    counts[i, j] = reader.ReadUInt16();
                }
            }
            reader.Close();
        }

        /// <summary>
        /// One static instance serves every CalcError call, so bootstrap draws continue a single
        /// random stream across clusters.
        /// </summary>
        private static readonly Random2 r = new Random2();

        #region Parse

        /// <summary>
        /// The first line is the tab-separated header; if a name appears twice the later column
        /// wins, and Check throws if any column is missing. Rows are grouped by runs of equal "Raw
        /// file" values, and each time the value changes the collected features are paired and the
        /// lists cleared. Pairs therefore never span two raw files or two separate runs of one
        /// file. Rows whose mass or time parse as NaN are skipped.
        /// </summary>
        private void Parse(string inFile)
        {
            int fileInd = -1;
            int massInd = -1;
            int timeInd = -1;
            StreamReader reader = new StreamReader(inFile);
            string[] cols = GetLine(reader);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i].Equals("Raw file"))
                {
                    fileInd = i;
                }
                if (cols[i].Equals("Mass"))
                {
                    massInd = i;
                }
                if (cols[i].Equals("Retention time"))
                {
                    timeInd = i;
                }
            }
            Check(inFile, fileInd, massInd, timeInd);
            List<double> masses = new List<double>();
            List<float> times = new List<float>();
            string file = null;
            string[] vals;
            while ((vals = GetLine(reader)) != null)
            {
                string cfile = vals[fileInd];
                double cmass = double.Parse(vals[massInd]);
                float ctime = float.Parse(vals[timeInd]);
                if (double.IsNaN(cmass) || float.IsNaN(ctime))
                {
                    continue;
                }
                if (file != null)
                {
                    if (!cfile.Equals(file))
                    {
                        Process(masses.ToArray(), times.ToArray());
                        masses.Clear();
                        times.Clear();
                    }
                }
                file = cfile;
                masses.Add(cmass);
                times.Add(ctime);
            }
            if (masses.Count > 0)
            {
                Process(masses.ToArray(), times.ToArray());
            }
            reader.Close();
        }

        /// <summary>
        /// Sorting by mass makes every later partner at least as heavy, so each mass difference is
        /// non-negative and the inner loop can stop at the first partner more than maxMass heavier.
        /// Each pair is counted once, with the time difference taken as the heavier feature's time
        /// minus the lighter one's, so it may be negative.
        /// </summary>
        private void Process(double[] masses, float[] times)
        {
            int[] inds = masses.Order();
            masses = masses.SubArray(inds);
            times = times.SubArray(inds);
            int num = masses.Length;
            for (int i = 0; i < num; i++)
            {
                double cmass = masses[i];
                float ctime = times[i];
                for (int j = i + 1; j < num; j++)
                {
                    double omass = masses[j];
                    float otime = times[j];
                    if (omass > cmass + maxMass)
                    {
                        break;
                    }
                    Process(omass - cmass, otime - ctime);
                }
            }
        }

        /// <summary>
        /// A mass difference of exactly 500 passes the caller's break test but maps to index
        /// 1000000, so it is dropped here.
        /// </summary>
        private void Process(double dm, float dt)
        {
            int massInd = MassInd(dm);
            int timeInd = TimeInd(dt);
            if (timeInd < 0 || timeInd >= ntime)
            {
                return;
            }
            if (massInd < 0 || massInd >= nmass)
            {
                return;
            }
            if (counts[timeInd, massInd] == ushort.MaxValue)
            {
                throw new Exception("Number range has been exceeded.");
            }
            counts[timeInd, massInd]++;
        }

        /// <summary>
        /// The cast truncates toward zero, so dt = 59.9 maps to bin 239, dt = 60 to 240, which is
        /// rejected, and −60.1 gives −0.2, which still lands in bin 0.
        /// </summary>
        private static int TimeInd(float dt)
        {
            return (int)((dt - minTime) / (maxTime - minTime) * ntime);
        }

        /// <summary>
        /// Center of a time bin: bin 120 maps to 120.5 × 0.5 − 60 = 0.25.
        /// </summary>
        private static float TimeFromInd(int ind)
        {
            return (float)((0.5 + ind) * (maxTime - minTime) / ntime + minTime);
        }

        /// <summary>
        /// dm = 1.0 maps to 1.0 / 500 × 1000000 = bin 2000.
        /// </summary>
        private static int MassInd(double dm)
        {
            return (int)(dm / maxMass * nmass);
        }

        /// <summary>
        /// Center of a mass bin: bin 2000 maps to 2000.5 × 0.0005 = 1.00025.
        /// </summary>
        private static double MassFromInd(int ind)
        {
            return ((0.5 + ind) * maxMass / nmass);
        }

        private static void Check(string inFile, int fileInd, int massInd,
            int timeInd)
        {
            if (fileInd == -1)
            {
                Throw(inFile, "Raw file");
            }
            if (massInd == -1)
            {
                Throw(inFile, "Mass");
            }
            if (timeInd == -1)
            {
                Throw(inFile, "Retention time");
            }
        }

        /// <summary>
        /// Returns null at the end of input, which ends Parse's row loop.
        /// </summary>
        private static string[] GetLine(TextReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
            {
                return null;
            }
            return line.Split('\t');
        }

        private static void Throw(string inFile, string name)
        {
            throw new Exception("File '" + inFile + "' does not have a column "
                + "called '" + name + "'.");
        }

        #endregion
    }
}
