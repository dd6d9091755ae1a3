using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Search;
using ObdaLio.Basic;
using ObdaLio.Data;
using Filenames = MsLib.Filenames;

namespace ObdaLio.Features
{
    /// <summary>
    /// MS1 peak detection: every scan is centroided, centroids of consecutive scans within the
    /// centroid match tolerance are traced into 3D peaks (bridging up to MissingScans scans), and
    /// the traces are split at intensity valleys.
    /// </summary>
    public static class PeakDetection
    {
        /// <summary>
        /// Detects the peaks of the full scans, the SIM scans and, for all-ion fragmentation, the
        /// all-ion scans; writes for each the peak file (ascending m/z), its index (a count, then
        /// one WritablePeak record per peak) and the SlimPeak2 file, and loads the indices.
        /// </summary>
        public static PeakListLayer DetectPeaks(LcmsRunType lcmsRunType, RawFileLayer rawFile, string basePath,
            string auxDirPath, GroupParams param, double fullMinMz, double fullMaxMz)
        {
            PeakListLayer result = new PeakListLayer(basePath);
            string root = basePath + Filenames.Suffix.Peaks;
            DetectPeaks(new RawFileFullScan(rawFile, param.minPeakLen), param, fullMinMz, fullMaxMz, root,
                basePath + Filenames.Suffix.PeaksI, basePath + Filenames.Suffix.PeaksT2);
            result.SetIndexData();
            DetectPeaks(new RawFileSim(rawFile), param, double.MinValue, double.MaxValue, root + Filenames.Suffix.Sim,
                basePath + Filenames.Suffix.PeaksSimI, basePath + Filenames.Suffix.PeaksSimT2);
            result.SetIndexDataSim();
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                DetectPeaks(new RawFileAif(rawFile, param.minPeakLen), param, double.MinValue, double.MaxValue,
                    root + Filenames.Suffix.Full, basePath + Filenames.Suffix.PeaksFullI, basePath + Filenames.Suffix.PeaksFullT2);
                result.SetIndexDataAif();
            }
            return result;
        }

        /// <summary>
        /// Centroids one profile spectrum.
        /// </summary>
        public static Ms1CentroidList DetectPeaks(MsInstrument.CentroidApproach centroidApproach, double[] masses, float[] intensities)
        {
            return Centroid(masses, intensities, true);
        }

        /// <summary>
        /// Centroids a profile or a centroid spectrum: points more than 0.05 apart in m/z (wider
        /// than the sampling of a profile peak, narrower than isotope spacings up to charge 10)
        /// belong to different peaks, so each point of a centroid spectrum stays a centroid.
        /// </summary>
        public static Ms1CentroidList DetectPeaksSimple(Spectrum spectrum, CentroidPosition centroidPosition)
        {
            return Centroid(spectrum.masses, spectrum.intensities, centroidPosition == CentroidPosition.gaussian, 0.05);
        }

        /// <summary>
        /// The traced peaks go to a temporary file first and are then written in ascending m/z.
        /// </summary>
        internal static void DetectPeaks(IRawFileLayer rawFile, GroupParams param, double minMz, double maxMz,
            string dataPath, string indexPath, string slimPath)
        {
            string tmpPath0 = dataPath + Filenames.Suffix.Tmp1;
            string tmpPath1 = dataPath + Filenames.Suffix.T1;
            List<double> mz = new List<double>();
            List<long> filePos = new List<long>();
            BinaryWriter tmpWriter0 = FileUtils.GetBinaryWriter(tmpPath0);
            TracePeaks(rawFile, param, minMz, maxMz, p =>
            {
                mz.Add(p.MzCentroidAvg);
                filePos.Add(tmpWriter0.BaseStream.Position);
                p.Write(tmpWriter0);
            });
            tmpWriter0.Close();
            BinaryReader reader = FileUtils.GetBinaryReader(tmpPath0);
            BinaryWriter writer = FileUtils.GetBinaryWriter(dataPath);
            BinaryWriter helpWriter = FileUtils.GetBinaryWriter(indexPath);
            BinaryWriter tmpWriter1 = FileUtils.GetBinaryWriter(tmpPath1);
            BinaryWriter tmpWriter2 = FileUtils.GetBinaryWriter(slimPath);
            helpWriter.Write(mz.Count);
            foreach (int i in mz.Order())
            {
                reader.BaseStream.Seek(filePos[i], SeekOrigin.Begin);
                new WritablePeak(new Peak(reader), rawFile).WritePeak(writer, helpWriter, tmpWriter1, tmpWriter2);
            }
            reader.Close();
            writer.Close();
            helpWriter.Close();
            tmpWriter1.Close();
            tmpWriter2.Close();
            File.Delete(tmpPath0);
            File.Delete(tmpPath1);
        }

        /// <summary>
        /// Traces the centroids of the scans of each mass range separately. A trace takes at most
        /// one centroid per scan: the centroids of a scan are matched first to the traces that
        /// ended in the previous scan, then to those that ended further back, each trace taking its
        /// closest centroid in m/z; the rest start new traces.
        /// </summary>
        public static void TracePeaks(IRawFileLayer rawFile, GroupParams param, double minMz, double maxMz, Action<Peak> add)
        {
            int missing = rawFile.MissingScans;
            for (int r = 0; r < Math.Max(1, rawFile.MassRangeCount); r++)
            {
                // The traces by the position of their last centroid.
                Dictionary<int, List<Trace>> active = new Dictionary<int, List<Trace>>();
                int pos = 0;
                for (int j = 0; j < rawFile.Count; j++)
                {
                    float t = rawFile.GetTime(j);
                    if (rawFile.GetMassRangeIndex(j) != r || t < param.minTime || t > param.maxTime)
                    {
                        continue;
                    }
                    Grow(active, GetCentroids(rawFile, j, param, minMz, maxMz), j, pos, missing, param);
                    if (active.TryGetValue(pos - missing - 1, out List<Trace> finished))
                    {
                        active.Remove(pos - missing - 1);
                        finished.ForEach(tr => AddPeaks(tr, rawFile, param, r, add));
                    }
                    pos++;
                }
                foreach (List<Trace> trs in active.Values)
                {
                    trs.ForEach(tr => AddPeaks(tr, rawFile, param, r, add));
                }
            }
        }

        private static void Grow(Dictionary<int, List<Trace>> active, Ms1CentroidList c, int scanIndex, int pos, int missing,
            GroupParams param)
        {
            bool[] taken = new bool[c.Count];
            List<Trace> grown = new List<Trace>();
            for (int back = 1; back <= missing + 1; back++)
            {
                if (!active.TryGetValue(pos - back, out List<Trace> cand))
                {
                    continue;
                }
                double[] lastMz = new double[cand.Count];
                for (int k = 0; k < lastMz.Length; k++)
                {
                    lastMz[k] = cand[k].mz[cand[k].mz.Count - 1];
                }
                int[] order = lastMz.Order();
                lastMz = lastMz.SubArray(order);
                int[] best = new int[cand.Count];
                for (int k = 0; k < best.Length; k++)
                {
                    best[k] = -1;
                }
                for (int i = 0; i < c.Count; i++)
                {
                    if (taken[i])
                    {
                        continue;
                    }
                    double m = c.mzCentroid[i];
                    int k = lastMz.ClosestIndex(m);
                    if (k < 0 || Math.Abs(lastMz[k] - m) > Tolerance(m, param))
                    {
                        continue;
                    }
                    if (best[k] < 0 || Math.Abs(c.mzCentroid[best[k]] - lastMz[k]) > Math.Abs(m - lastMz[k]))
                    {
                        best[k] = i;
                    }
                }
                for (int k = 0; k < best.Length; k++)
                {
                    if (best[k] >= 0)
                    {
                        cand[order[k]].Add(c, best[k], scanIndex, pos);
                        grown.Add(cand[order[k]]);
                        taken[best[k]] = true;
                    }
                }
                cand.RemoveAll(tr => tr.LastPos == pos);
            }
            for (int i = 0; i < c.Count; i++)
            {
                if (!taken[i])
                {
                    Trace tr = new Trace();
                    tr.Add(c, i, scanIndex, pos);
                    grown.Add(tr);
                }
            }
            active[pos] = grown;
        }

        /// <summary>
        /// Smooths the trace, splits it at valleys (when peak slicing is on) and keeps the parts
        /// with at least MinPeaks scans.
        /// </summary>
        private static void AddPeaks(Trace tr, IRawFileLayer rawFile, GroupParams param, int massRange, Action<Peak> add)
        {
            float[] orig = tr.intens.ToArray();
            float[] smooth = param.msInstrument.SmoothIntensityProfile(orig);
            List<int[]> parts = new List<int[]>();
            if (param.slicePeaks)
            {
                Split(smooth, param.valleyFactor, parts);
            }
            else
            {
                parts.Add(new[] {0, orig.Length - 1});
            }
            foreach (int[] part in parts)
            {
                int lo = part[0];
                int hi = part[1] + 1;
                if (hi - lo < rawFile.MinPeaks)
                {
                    continue;
                }
                float[] intens = orig.SubArray(lo, hi);
                double sw = 0, sf = 0;
                for (int i = lo; i < hi; i++)
                {
                    if (!float.IsNaN(tr.fwhm[i]))
                    {
                        sw += orig[i];
                        sf += orig[i] * tr.fwhm[i];
                    }
                }
                add(new Peak(tr.scans.SubArray(lo, hi), tr.mz.SubArray(lo, hi), tr.min.SubArray(lo, hi),
                    tr.max.SubArray(lo, hi), intens, smooth.SubArray(lo, hi), sw > 0 ? (float)(sf / sw) : float.NaN,
                    (byte)massRange, param.intensityDetermination));
            }
        }

        /// <summary>
        /// Splits the profile in one pass at each valley that both the maximum before it (in the
        /// current part) and a later point exceed by valleyFactor; the valley ends the left part.
        /// </summary>
        private static void Split(float[] s, double valleyFactor, List<int[]> result)
        {
            int lo = 0, valley = 0;
            float max = s[0], min = s[0];
            for (int i = 1; i < s.Length; i++)
            {
                if (s[i] > valleyFactor * min && max > valleyFactor * min)
                {
                    result.Add(new[] {lo, valley});
                    lo = valley + 1;
                    max = min = s[i];
                    valley = i;
                }
                else if (s[i] > max)
                {
                    max = min = s[i];
                    valley = i;
                }
                else if (s[i] < min)
                {
                    min = s[i];
                    valley = i;
                }
            }
            result.Add(new[] {lo, s.Length - 1});
        }

        private static Ms1CentroidList GetCentroids(IRawFileLayer rawFile, int j, GroupParams param, double minMz, double maxMz)
        {
            bool centroids = param.useMs1Centroids || !rawFile.HasProfile(j);
            Spectrum s = rawFile.GetSpectrum(j, centroids);
            Ms1CentroidList c;
            if (centroids)
            {
                float[] min = new float[s.Count];
                float[] max = new float[s.Count];
                float[] fwhm = new float[s.Count];
                for (int i = 0; i < s.Count; i++)
                {
                    double d = Tolerance(s.masses[i], param);
                    min[i] = (float)(s.masses[i] - d);
                    max[i] = (float)(s.masses[i] + d);
                    fwhm[i] = float.NaN;
                }
                c = new Ms1CentroidList(s.masses, min, max, s.intensities, fwhm);
            }
            else
            {
                c = DetectPeaks(param.msInstrument.Centroiding, s.masses, s.intensities);
            }
            List<int> valid = new List<int>();
            for (int i = 0; i < c.Count; i++)
            {
                if (c.mzCentroid[i] >= minMz && c.mzCentroid[i] <= maxMz && c.PeakIntensity[i] >= param.intensityThreshold)
                {
                    valid.Add(i);
                }
            }
            return new Ms1CentroidList(c.mzCentroid.SubArray(valid), c.MzMin.SubArray(valid), c.MzMax.SubArray(valid),
                c.PeakIntensity.SubArray(valid), c.Fwhm.SubArray(valid));
        }

        private static double Tolerance(double mz, GroupParams param)
        {
            return param.centroidMatchTolInPpm ? param.centroidMatchTol * 1e-6 * mz : param.centroidMatchTol;
        }

        /// <summary>
        /// The centroids of a profile spectrum: one per local maximum, spanning the points that
        /// fall off monotonically on both sides. With gaussian positioning the centre, height and
        /// width come from a parabola through the logarithms of the apex and its two neighbours,
        /// else the centre is the intensity-weighted mean of the span and the height the apex.
        /// </summary>
        private static Ms1CentroidList Centroid(double[] masses, float[] intens, bool gaussian, double maxGap = double.MaxValue)
        {
            bool Near(int k) => masses[k + 1] - masses[k] <= maxGap;
            List<double> center = new List<double>();
            List<float> min = new List<float>();
            List<float> max = new List<float>();
            List<float> height = new List<float>();
            List<float> width = new List<float>();
            int n = masses.Length;
            for (int i = 0; i < n; i++)
            {
                if (intens[i] <= 0 || (i > 0 && Near(i - 1) && intens[i - 1] >= intens[i]) ||
                    (i < n - 1 && Near(i) && intens[i + 1] > intens[i]))
                {
                    continue;
                }
                int lo = i;
                while (lo > 0 && Near(lo - 1) && intens[lo - 1] > 0 && intens[lo - 1] < intens[lo])
                {
                    lo--;
                }
                int hi = i;
                while (hi < n - 1 && Near(hi) && intens[hi + 1] > 0 && intens[hi + 1] <= intens[hi])
                {
                    hi++;
                }
                double sw = 0, sm = 0;
                for (int k = lo; k <= hi; k++)
                {
                    sw += intens[k];
                    sm += intens[k] * masses[k];
                }
                double mz = sm / sw;
                double h = intens[i];
                double fwhm = masses[hi] - masses[lo];
                if (lo < i && i < hi)
                {
                    double x1 = masses[i - 1] - masses[i];
                    double x3 = masses[i + 1] - masses[i];
                    double y1 = Math.Log(intens[i - 1] / intens[i]);
                    double y3 = Math.Log(intens[i + 1] / intens[i]);
                    double det = x1 * x3 * (x1 - x3);
                    double a = (y1 * x3 - y3 * x1) / det;
                    double b = (y3 * x1 * x1 - y1 * x3 * x3) / det;
                    double mu = -b / (2 * a);
                    if (a < 0 && mu >= x1 && mu <= x3)
                    {
                        fwhm = 2 * Math.Sqrt(Math.Log(2) / -a);
                        if (gaussian)
                        {
                            mz = masses[i] + mu;
                            h = intens[i] * Math.Exp(-b * b / (4 * a));
                        }
                    }
                }
                center.Add(mz);
                min.Add((float)masses[lo]);
                max.Add((float)masses[hi]);
                height.Add((float)h);
                width.Add((float)fwhm);
            }
            return new Ms1CentroidList(center.ToArray(), min.ToArray(), max.ToArray(), height.ToArray(), width.ToArray());
        }

        /// <summary>
        /// A growing trace: the centroids taken so far and the position (among the scans of its
        /// mass range) of the last one.
        /// </summary>
        private class Trace
        {
            internal readonly List<int> scans = new List<int>();
            internal readonly List<double> mz = new List<double>();
            internal readonly List<double> min = new List<double>();
            internal readonly List<double> max = new List<double>();
            internal readonly List<float> intens = new List<float>();
            internal readonly List<float> fwhm = new List<float>();
            internal int LastPos;

            internal void Add(Ms1CentroidList c, int i, int scanIndex, int pos)
            {
                scans.Add(scanIndex);
                mz.Add(c.mzCentroid[i]);
                min.Add(c.MzMin[i]);
                max.Add(c.MzMax[i]);
                intens.Add(c.PeakIntensity[i]);
                fwhm.Add(c.Fwhm[i]);
                LastPos = pos;
            }
        }
    }
}
