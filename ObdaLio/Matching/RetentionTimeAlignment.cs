/*
 * Aligns retention times across a set of raw files by merging them pairwise along a clustering
 * tree. Each file's features (mass, charge, mass error, time) are read and sorted by mass.
 * Pairwise match counts between files become a distance matrix, and average-linkage clustering of
 * that matrix fixes the merge order. At each tree node, matched features between the left and
 * right groups fit a time-shift curve that moves the left group's times onto the right group's
 * scale. The left group's MS1 times are shifted, and both feature lists are merged into one list
 * that later nodes reuse; Align then writes the shifted times back to each file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Data;
using ObdaLio.Features;
using Utils.Num.Clust;

namespace ObdaLio.Matching {
    public static class RetentionTimeAlignment {
        /// <summary>
        /// Upper bound on the summed feature count over all files; above it every file is thinned
        /// by the same stride so the total stays near 5,242,880.
        /// </summary>
        public const long maxCount = 5*1024*1024;

        /// <summary>
        /// mqparFile supplies the file list and the alignment time window used as the time
        /// tolerance when matching features; nThreads bounds the parallel per-file reading and the
        /// pairwise distance calculation.
        /// </summary>
        public static void Align(string mqparFile, int nThreads) {
            var mqpar = DorleRaParams.Read(mqparFile);
            double deltaTime = mqpar.alignmentTimeWindow;
            string[] rawFiles = mqpar.FilePaths;
            int n = rawFiles.Length;
            // One shifted MS1 retention-time array per file, in the same order as rawFiles.
            float[][] newTimes = RtAlignImpl(rawFiles, deltaTime, nThreads);
            for (int i = 0; i < n; i++) {
                // Each file is reopened here, one at a time, only after all alignment work is
                // done.
                RunLayer run = new Run(rawFiles[i]).GetPosLayer();
                PeakListLayer peakListLayer = run.PeakListLayer;
                peakListLayer.SetCalibratedRt(newTimes[i]);
                // Drops the reference once the file holds the times, so finished arrays can be
                // collected while later files are processed.
                newTimes[i] = null;
                peakListLayer.WriteMzrtInfo();
                run.Dispose();
            }
        }

        /// <summary>
        /// Does the precalculations for all raw files.
        /// </summary>
        private static void PrecalcData(IList<string> rawFiles, out float[][] ms1Rts, out double[][] masses,
            out int[][] charges, out float[][] massErrors, out float[][] times, int nthreads) {
            int n = rawFiles.Count;
            // GetTotalCount opens every file once just to count multiplets, before the reading
            // pass below.
            long totCount = GetTotalCount(rawFiles);
            int nreduce = 1;
            if (totCount > maxCount) //to avoid very large alignment problems
            {
                // Example: 12,000,000 features give ceil(12,000,000/5,242,880) = ceil(2.29) = 3,
                // so every third mass-sorted feature is kept in each file.
                nreduce = (int) Math.Ceiling(totCount/(1.0*maxCount));
            }
            var ms1Rts1 = new float[n][];
            var masses1 = new double[n][];
            var charges1 = new int[n][];
            var massErrors1 = new float[n][];
            var times1 = new float[n][];
            // Each worker writes only slot i of the five arrays, so files are read in parallel
            // without shared writes.
            var td = new ThreadDistributor(nthreads, n, i => PrecalcData(i, rawFiles, nreduce, out ms1Rts1[i], out masses1[i], out charges1[i], out massErrors1[i], out times1[i]));
            td.Start();
            ms1Rts = ms1Rts1;
            masses = masses1;
            charges = charges1;
            massErrors = massErrors1;
            times = times1;
        }

        /// <summary>
        /// Reads one file's multiplets into parallel arrays, reorders them by mass and optionally
        /// keeps every nreduce-th entry. Mass order is required because the matching methods search
        /// these masses with CeilIndex and FloorIndex.
        /// </summary>
        private static void PrecalcData(int i, IList<string> rawFiles, int nreduce, out float[] ms1Rt, out double[] masses,
            out int[] charges, out float[] massErrors, out float[] times) {
            RunLayer run = new Run(rawFiles[i]).GetPosLayer();
            PeakListLayer peakList = run.PeakListLayer;
            // The run's MS1 retention times are the values that alignment shifts and Align finally
            // stores.
            ms1Rt = run.Ms1Rt;
            int n = peakList.MultipletCount;
            masses = new double[n];
            charges = new int[n];
            massErrors = new float[n];
            times = new float[n];
            for (int j = 0; j < n; j++) {
                Multiplet mp = peakList.GetMultiplet(j);
                masses[j] = mp.Mass;
                charges[j] = peakList.GetMultipletCharge(j);
                double massError = peakList.GetMultipletMassError(j);
                massErrors[j] = (float) massError;
                times[j] = mp.RetentionTime;
            }
            // The same permutation is applied to all four arrays so each entry's mass, charge,
            // error and time stay together.
            int[] indices1 = masses.Order();
            masses = masses.SubArray(indices1);
            charges = charges.SubArray(indices1);
            massErrors = massErrors.SubArray(indices1);
            times = times.SubArray(indices1);
            // Thinning after sorting spreads the kept features evenly across the mass range.
            if (nreduce > 1) {
                masses = masses.EveryNth(nreduce);
                charges = charges.EveryNth(nreduce);
                massErrors = massErrors.EveryNth(nreduce);
                times = times.EveryNth(nreduce);
            }
            run.Dispose();
        }

        /// <summary>
        /// Returns the per-file MS1 times after all tree merges; a file's times are shifted once
        /// for every node where it lies under the left branch, so shifts accumulate along its path
        /// to the root.
        /// </summary>
        private static float[][] RtAlignImpl(IList<string> rawFiles, double deltaRt, int nThreads) {
            //precalculations
            float[][] ms1Rts, massErrors, times;
            double[][] masses;
            int[][] charges;
            PrecalcData(rawFiles, out ms1Rts, out masses, out charges, out massErrors,
                out times, nThreads);
            // Files with more matching features get smaller distances; 7.5 is passed as the mass
            // search window and deltaRt as the time tolerance.
            float[,] dist = CalcDistanceMatrix(masses, charges, massErrors, times, 7.5, deltaRt, nThreads); //7.5 precal ppm
            var hc = new HierarchicalClustering();
            // n files give n-1 merge nodes; a child index of 0 or more is a file, while a negative
            // index -k-1 refers to the merged list built for nodes[k].
            ClusterNode[] nodes = hc.TreeCluster(dist, Linkage.Average, false, false, Math.Min(nThreads, 2));

            int n = rawFiles.Count;
            // Slot i holds the merged feature list for nodes[i], which stands in for the raw
            // per-file lists once files are joined.
            var clusterMasses = new double[n - 1][];
            var clusterCharges = new int[n - 1][];
            var clusterMassErrors = new float[n - 1][];
            var clusterTimes = new float[n - 1][];
            // Example: with 10 files lim is round(2,097,152) = 2,097,152 features per merged list.
            int lim = (int) Math.Round(20.0*1024*1024/n); //Approximately constant total size for all clusters
            // Nodes are processed in array order, so a node can read a merged child list only if
            // an earlier iteration already stored it.
            for (int i = 0; i < n - 1; i++) {
                ClusterNode node = nodes[i];
                double[] leftMasses = GetCorrect(masses, clusterMasses, node.left);
                int[] leftCharges = GetCorrect(charges, clusterCharges, node.left);
                float[] leftMassErrors = GetCorrect(massErrors, clusterMassErrors, node.left);
                float[] leftTimes = GetCorrect(times, clusterTimes, node.left);
                double[] rightMasses = GetCorrect(masses, clusterMasses, node.right);
                int[] rightCharges = GetCorrect(charges, clusterCharges, node.right);
                float[] rightMassErrors = GetCorrect(massErrors, clusterMassErrors, node.right);
                float[] rightTimes = GetCorrect(times, clusterTimes, node.right);
                float[] curve, deltaCurveLeft;
                // Matches need 3-sigma mass agreement and the deltaRt time tolerance; curve
                // receives grid times on the left scale and deltaCurveLeft the shift to add at
                // each of them.
                int[][] subMatch = GetFilteredMassMatches(leftMasses, leftCharges, leftMassErrors, leftTimes,
                    rightMasses, rightCharges, rightMassErrors, rightTimes,
                    7.5, deltaRt, 3, out curve, out deltaCurveLeft);
                int[] subMatchLeft = subMatch[0];
                int[] subMatchRight = subMatch[1];
                // Complement yields the indices of features that found no partner, which are
                // carried over unmerged.
                int[] unmatchedLeft = subMatchLeft.Complement(leftMasses.Length);
                int[] unmatchedRight = subMatchRight.Complement(rightMasses.Length);

                // Every file under the left branch is shifted, so the left side moves onto the
                // right side's time scale while the right side stays fixed at this node.
                int[] leftChildren = GetChildren(nodes, node.left);
                foreach (var x in leftChildren) {
                    ms1Rts[x] = Apply(curve, deltaCurveLeft, ms1Rts[x]);
                }
                int nMatch = subMatchLeft.Length;
                var newMasses = new double[nMatch];
                var newMassErrors = new float[nMatch];
                var newTimes = new float[nMatch];
                for (int j = 0; j < nMatch; j++) {
                    int iLeft = subMatchLeft[j];
                    int iRight = subMatchRight[j];
                    double dLeft2 = leftMassErrors[iLeft]*leftMassErrors[iLeft];
                    double dRight2 = rightMassErrors[iRight]*rightMassErrors[iRight];

                    // Each side is weighted by the other side's squared error. Example: left
                    // 1000.000 with error 0.002 and right 1000.004 with error 0.001 give
                    // (1000.000·1e-6 + 1000.004·4e-6)/5e-6 = 1000.0032, nearer the more precise
                    // value.
                    newMasses[j] = (leftMasses[iLeft]*dRight2 + rightMasses[iRight]*dLeft2)/(dLeft2 + dRight2);
                    // This is the square root of the product over the sum of the squared errors,
                    // so the merged error is never larger than either input error.
                    newMassErrors[j] = (float) Math.Sqrt(dLeft2*dRight2/(dLeft2 + dRight2));
                    // The left time is first moved onto the right scale, so the average is taken
                    // in one time frame.
                    newTimes[j] = (Apply(curve, deltaCurveLeft, leftTimes[iLeft]) + rightTimes[iRight])*0.5f;
                }
                // Matched entries take the left charge, which equals the right charge because
                // matching requires equal charges; the three blocks must keep the same order as
                // masses, errors and times below.
                var finalcharges = ArrayUtils.Concat(new[] {leftCharges.SubArray(subMatchLeft), leftCharges.SubArray(unmatchedLeft), rightCharges.SubArray(unmatchedRight)});
                newMasses = ArrayUtils.Concat(new[] {newMasses, leftMasses.SubArray(unmatchedLeft), rightMasses.SubArray(unmatchedRight)});
                newMassErrors = ArrayUtils.Concat(new[] {newMassErrors, leftMassErrors.SubArray(unmatchedLeft), rightMassErrors.SubArray(unmatchedRight)});
                // Unmatched left times get the same shift, so every time in the merged list is on
                // the right side's scale.
                float[] leftTimes2 = leftTimes.SubArray(unmatchedLeft);
                for (int j = 0; j < leftTimes2.Length; j++) {
                    leftTimes2[j] = Apply(curve, deltaCurveLeft, leftTimes2[j]);
                }
                newTimes = ArrayUtils.Concat(new[] {newTimes, leftTimes2, rightTimes.SubArray(unmatchedRight)});
                // Re-sorting by mass keeps the merged list usable for the binary-search matching
                // when a later node consumes it.
                int[] ordering = newMasses.Order();
                newMasses = newMasses.SubArray(ordering);
                newMassErrors = newMassErrors.SubArray(ordering);
                newTimes = newTimes.SubArray(ordering);
                int[] newCharges = finalcharges.SubArray(ordering);
                // Example: 5,000,000 merged features with lim 2,097,152 give ceil(2.38) = 3,
                // keeping every third.
                int iStep = (int) Math.Ceiling(newMasses.Length/(1.0*lim));
                if (iStep > 1) {
                    newMasses = newMasses.EveryNth(iStep);
                    newCharges = newCharges.EveryNth(iStep);
                    newMassErrors = newMassErrors.EveryNth(iStep);
                    newTimes = newTimes.EveryNth(iStep);
                }

                clusterMasses[i] = newMasses;
                clusterMassErrors[i] = newMassErrors;
                clusterTimes[i] = newTimes;
                clusterCharges[i] = newCharges;
            }
            // Apply replaced the arrays inside ms1Rts during the loop, so this holds the final
            // times.
            return ms1Rts;
        }

        /// <summary>
        /// Opens every run only to sum multiplet counts, disposing each afterwards.
        /// </summary>
        private static long GetTotalCount(IList<string> rawFiles) {
            int n = rawFiles.Count;
            long totCount = 0;
            for (int i = 0; i < n; i++) {
                RunLayer run = new Run(rawFiles[i]).GetPosLayer();
                PeakListLayer peakList = run.PeakListLayer;
                int m = peakList.MultipletCount;
                totCount += m;
                run.Dispose();
            }
            return totCount;
        }

        /// <summary>
        /// Fills only entries whose row index exceeds the column index with match counts, then
        /// turns counts into maxDist + 1 - count, so every filled entry is at least 1. Example:
        /// counts 50 and 200 become 151 and 1. The diagonal and the upper triangle stay zero.
        /// </summary>
        private static float[,] CalcDistanceMatrix(IList<double[]> masses, IList<int[]> charges, IList<float[]> massErrors, IList<float[]> times, double maxError, double deltaRt, int nThreads) {
            int n = masses.Count;
            float[,] dist = new float[n, n];
            var td = new ThreadDistributorTriangularMatrix(nThreads, n,
                (i, j) => dist[i, j] = CountMassMatches(masses[i], charges[i], massErrors[i], times[i], masses[j], charges[j],massErrors[j], times[j],
                    maxError, deltaRt, 3));
            td.Start();
            float maxDist = 0;
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < i; j++) {
                    if (dist[i, j] > maxDist) {
                        maxDist = dist[i, j];
                    }
                }
            }
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < i; j++) {
                    dist[i, j] = maxDist + 1 - dist[i, j];
                }
            }
            return dist;
        }

        /// <summary>
        /// Shifts a whole array of times through the single-value overload, returning a new array.
        /// </summary>
        private static float[] Apply(float[] t, IList<float> deltat, IList<float> oldTimes) {
            return ArrayUtils.FillArray(i => Apply(t, deltat, oldTimes[i]), oldTimes.Count);
        }

        /// <summary>
        /// Piecewise-constant shift: a time takes the delta of the nearest grid time in t, without
        /// interpolation; when ClosestIndex returns -1 the time is returned unchanged.
        /// </summary>
        private static float Apply(float[] t, IList<float> deltat, float oldTime) {
            int ind = ArrayUtils.ClosestIndex(t, oldTime);
            return ind == -1 ? oldTime : oldTime + deltat[ind];
        }

        
        /// <summary>
        /// Collects the file indices under a node reference by recursing through negative
        /// references; a non-negative top is itself one file.
        /// </summary>
        private static int[] GetChildren(IList<ClusterNode> nodes, int top) {
            if (top >= 0) {
                return new int[] {top};
            }
            int i2 = -top - 1;
            ClusterNode node2 = nodes[i2];
            return
                ArrayUtils.Concat(GetChildren(nodes, node2.left), GetChildren(nodes, node2.right));
        }

        /// <summary>
        /// A non-negative index selects a per-file array and a negative index -k-1 selects the
        /// merged list of nodes[k]; the three overloads differ only in element type.
        /// </summary>
        private static double[] GetCorrect(IList<double[]> x, IList<double[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[(-index - 1)];
        }
        private static float[] GetCorrect(IList<float[]> x, IList<float[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[(-index - 1)];
        }
        private static int[] GetCorrect(IList<int[]> x, IList<int[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[(-index - 1)];
        }
        /// <summary>
        /// Counts second-list features with at least one partner in the sorted first list: same
        /// charge, squared mass gap no larger than the sum of squared sigma-scaled errors, and time
        /// gap within timeTol. Example: errors of 0.001 with sigmas 3 give a bound of 1.8e-5, so a
        /// gap of 0.004 yields 1.6e-5/1.8e-5 ≈ 0.89 and passes.
        /// </summary>
        private static int CountMassMatches(double[] masses1, IList<int> charges1, IList<float> massErrs1, IList<float> times1,
            IList<double> masses2, IList<int> charges2, IList<float> massErrs2, IList<float> times2, double maxError, double timeTol, double sigmas) {
            int count = 0;
            for (int i = 0; i < masses2.Count; i++) {
                double mass2 = masses2[i];
                double massErr2 = sigmas*massErrs2[i];
                double time2 = times2[i];
                int charge2 = charges2[i];
                // The two binary searches bound candidates to masses within maxError of mass2 and
                // rely on masses1 being sorted ascending.
                int imin = ArrayUtils.CeilIndex(masses1, mass2 - maxError);
                int imax = ArrayUtils.FloorIndex(masses1, mass2 + maxError);
                // Skips the feature when no first-list mass falls in the window.
                if (imin > imax || imin == -1 || imax == -1) {
                    continue;
                }
                for (int j = imin; j <= imax; j++) {
                    int charge1 = charges1[j];
                    if (charge1 != charge2) {
                        continue;
                    }
                    double mass1 = masses1[j];
                    double massErr1 = sigmas*massErrs1[j];
                    double time1 = times1[j];
                    double dm2 = (mass2 - mass1)*(mass2 - mass1)/(massErr2*massErr2 + massErr1*massErr1);
                    if (dm2 > 1) {
                        continue;
                    }
                    if (Math.Abs(time2 - time1) > timeTol) {
                        continue;
                    }
                    count++;
                    // Stopping at the first partner counts each second-list feature at most once,
                    // so the count depends on which list comes second.
                    break;
                }
            }
            return count;
        }

        /// <summary>
        /// Uses the same acceptance test as CountMassMatches but pairs each second-list feature
        /// with its candidate of smallest normalized mass gap. A first-list feature already taken
        /// is not reused; the later second-list feature is dropped rather than trying its next-best
        /// candidate. Returns index pairs with second-list indices ascending.
        /// </summary>
        private static int[][] GetMassMatches(double[] masses1, IList<int> charges1, IList<float> massErrs1, IList<float> times1, IList<double> masses2, IList<int> charges2, IList<float> massErrs2, IList<float> times2, double maxError, double timeTol, double sigmas) {
            var indices1 = new List<int>();
            var indices2 = new List<int>();
            var indicesSet = new HashSet<int>();
            for (int i = 0; i < masses2.Count; i++) {
                double mass2 = masses2[i];
                int charge2 = charges2[i];
                double massErr2 = sigmas*massErrs2[i];
                double time2 = times2[i];
                int imin = ArrayUtils.CeilIndex(masses1, mass2 - maxError);
                int imax = ArrayUtils.FloorIndex(masses1, mass2 + maxError);
                if (imin > imax || imin == -1 || imax == -1) {
                    continue;
                }
                double bestValue = Double.MaxValue;
                int besti = -1;
                for (int j = imin; j <= imax; j++) {
                    int charge1 = charges1[j];
                    if (charge2 != charge1) {
                        continue;
                    }
                    double mass1 = masses1[j];
                    double massErr1 = sigmas*massErrs1[j];
                    double time1 = times1[j];
                    double dm2 = (mass2 - mass1)*(mass2 - mass1)/(massErr2*massErr2 + massErr1*massErr1);
                    if (dm2 > 1 || Math.Abs(time2 - time1) > timeTol) {
                        continue;
                    }
                    if (dm2 >= bestValue) {
                        continue;
                    }
                    bestValue = dm2;
                    besti = j;
                }
                if (besti == -1) {
                    continue;
                }
                if (indicesSet.Contains(besti)) {
                    continue;
                }
                indices1.Add(besti);
                indices2.Add(i);
                indicesSet.Add(besti);
            }
            return new[] {indices1.ToArray(), indices2.ToArray()};
        }

        /// <summary>
        /// Finds mass matches, estimates how the time shift (right time minus left time) varies
        /// along the left time axis, and keeps only matches close to that estimate. The trimmed
        /// grid times and shifts are returned for Apply.
        /// </summary>
        private static int[][] GetFilteredMassMatches(double[] masses1, IList<int> charges1, IList<float> massErrs1,
            IList<float> times1, IList<double> masses2, IList<int> charges2, IList<float> massErrs2, IList<float> times2,
            double maxError, double timeTol, double sigmas, out float[] tlCurve, out float[] deltaCurve) {
            int[][] match = GetMassMatches(masses1, charges1, massErrs1, times1, masses2, charges2, massErrs2, times2,
                maxError, timeTol, sigmas);
            int[] indices1 = match[0];
            int[] indices2 = match[1];
            //Here, we try to throw away matches, where we estimate that the aligned retention time would lie too far away.
            var times = times1.SubArray(indices1);
            // Reorders the match pairs by left time, which is the order the pairs are returned in.
            int[] ordering = times.Order();
            times = times.SubArray(ordering);
            indices1 = indices1.SubArray(ordering);
            indices2 = indices2.SubArray(ordering);
            var deltaTimes1 = times2.SubArray(indices2);
            double[] deltaTimes2 = new double[times.Length];
            for (int i = 0; i < times.Length; i++) {
                // A positive value means the feature elutes later in the right list.
                deltaTimes2[i] = deltaTimes1[i] - times[i];
            }
            ArrayUtils.MinMax(deltaTimes2, out double mindelta, out double maxdelta);
            ArrayUtils.MinMax(times, out float mintimes, out float maxtimes);
                //evaluate a likeliness curve over the retention time and delta retention time dimensions, given how much they match a Gaussian curve with standard deviations 4 and 0.4
            tlCurve = new float[100];
            deltaCurve = new float[100];
            for (int i = 0; i < 100; i++) {
                // 100 evenly spaced left times from mintimes to maxtimes, with step (maxtimes -
                // mintimes)/99.
                double timeT = mintimes + ((maxtimes - mintimes)/99.0)*i;
                tlCurve[i] = (float) timeT;
                double best = Double.MinValue;
                int besti = -1;
                // Scans 400 shifts evenly spaced between the smallest and largest observed shift
                // and keeps the one with the highest summed weight, which is the most common local
                // shift near timeT.
                for (int j = 0; j < 400; j++) {
                    double deltaT = mindelta + ((maxdelta - mindelta)/399.0)*j;
                    double likelihood = 0;
                    for (int k = 0; k < deltaTimes2.Length; k++) {
                        //restrict to short windows for speed, due to the fast decay of the curve.
                        double deltaTime1 = (timeT - times[k])*(timeT - times[k])/4/4;
                        // A match beyond 5 standard deviations in either dimension is skipped,
                        // since it would add less than exp(-12.5).
                        if (deltaTime1 > 5.0*5.0) {
                            continue;
                        }
                        double deltaTime2 = (deltaT - deltaTimes2[k])*(deltaT - deltaTimes2[k])/0.4/0.4;
                        if (deltaTime2 > 5.0*5.0) {
                            continue;
                        }
                        likelihood += Math.Exp(-0.5*(deltaTime1 + deltaTime2));
                    }
                    if (likelihood > best) {
                        best = likelihood;
                        besti = j;
                    }
                }
                // Converts the winning shift index back to a shift value on the same 400-point
                // grid.
                deltaCurve[i] = (float) (mindelta + ((maxdelta - mindelta)/399.0)*besti);
            }
            // Three-point median smoothing removes single-point spikes in the chosen shifts.
            deltaCurve = WindowMedian(deltaCurve);
            int startInd = -1;
                // throw away initial time intervals, where the slope is beginning to look like the median in a strange manner
            for (int i = (deltaCurve.Length >> 1); i >= 1; i--) {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i - 1]) >= 0.9*(maxtimes - mintimes)/100.0) {
                    startInd = i;
                    break;
                }
            }
            if (startInd != -1) {
                int length = deltaCurve.Length;
                deltaCurve = deltaCurve.SubArray(startInd, length);
                tlCurve = tlCurve.SubArray(startInd, length);
            }
            int endInd = -1;
                // throw away latest time intervals, where the slope is beginning to look like the median in a strange manner
            for (int i = (deltaCurve.Length >> 1); i < (deltaCurve.Length - 1); i++) {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i + 1]) >= 0.9*(maxtimes - mintimes)/100.0) {
                    endInd = i + 1;
                    break;
                }
            }
            if (endInd != -1) {
                deltaCurve = deltaCurve.SubArray(0, endInd);
                tlCurve = tlCurve.SubArray(0, endInd);
            }

                //filter the known matches by their deviation from the likeliness curve
            List<int> finalIndices = new List<int>();
            for (int i = 0; i < deltaTimes2.Length; i++) {
                float timeM = times[i];
                double deltaTimeM = deltaTimes2[i];
                int timej = tlCurve.ClosestIndex(timeM);
                // Example: a match with shift 2.3 at a grid time whose curve value is 1.8 differs
                // by 0.5 and is kept; a shift of 2.7 differs by 0.9 and is dropped.
                if (Math.Abs(deltaCurve[timej] - deltaTimeM) < 0.8) {
                    finalIndices.Add(i);
                }
            }
            var findicesA = finalIndices.ToArray();
            // findicesA indexes the time-sorted pairs, so the returned pairs keep that order.
            return new[] {indices1.SubArray(findicesA), indices2.SubArray(findicesA)};
        }

        /// <summary>
        /// Returns a new array where each inner point is the median of itself and its two
        /// neighbours and each end is the mean of its two end values. Example: 1, 5, 2 gives 3, 2,
        /// 3.5. Arrays shorter than 2 come back as the same instance.
        /// </summary>
        private static float[] WindowMedian(float[] curve) {
            int n = curve.Length;
            if (n < 2) {
                return curve;
            }
            var res = new float[n];
            res[0] = 0.5f*(curve[0] + curve[1]);
            res[n - 1] = 0.5f*(curve[n - 2] + curve[n - 1]);
            for (int i = 1; i < n - 1; i++) {
                float a = curve[i - 1];
                float b = curve[i];
                float c = curve[i + 1];
                if (a <= b && b <= c) {
                    res[i] = b;
                    continue;
                }
                if (a <= c && c <= b) {
                    res[i] = c;
                    continue;
                }
                if (b <= c && c <= a) {
                    res[i] = c;
                    continue;
                }
                if (b <= a && a <= c) {
                    res[i] = a;
                    continue;
                }
                if (c <= a && a <= b) {
                    res[i] = a;
                    continue;
                }
                if (c <= b && b <= a) {
                    res[i] = b;
                }
            }
            return res;
        }
    }
}
