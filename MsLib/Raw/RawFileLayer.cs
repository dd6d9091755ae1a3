using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Search;

namespace MsLib.Raw
{
    /// <summary>
    /// The scans of one polarity of a raw file: per-level arrays in acquisition order (index i of
    /// every Ms2 array describes the same scan), lookups between index, scan number and retention
    /// time (minutes), and spectrum access through the owning RawFile.
    /// </summary>
    public class RawFileLayer : IDisposable
    {
        private readonly RawFile rawFile;

        private int[] ms1Scans;
        private float[] ms1Rt;
        private float[] ms1Tic;
        private float[] ms1Iit;
        private float[] ms1Basepeak;
        private float[] ms1Elapsed;
        private float[] ms1Resolution;
        private bool[] ms1HasProfile;
        private int[] ms1Analyzer;
        private double[] ms1MinMass;
        private double[] ms1MaxMass;
        private double[] ms1IntenseComp;
        private double[] ms1EmIntenseComp;
        private double[] ms1RawOvFtT;
        private float[] ms1AgcFill;

        private int[] ms2Scans;
        /// <summary>
        /// Index of the last MS1 scan before each MS2 scan, -1 when there is none.
        /// </summary>
        private int[] ms2PrevMs1;
        /// <summary>
        /// Position in the duty cycle: the MS1 scan is event 1, the MS2 scans after it 2, 3, ...
        /// </summary>
        private int[] ms2EventNumbers;
        private float[] ms2Rt;
        private float[] ms2Tic;
        private float[] ms2Iit;
        private float[] ms2Basepeak;
        private float[] ms2Elapsed;
        private float[] ms2Resolution;
        private float[] ms2Energies;
        private float[] ms2Summations;
        private double[] ms2Mz;
        private double[] ms2MonoMz;
        private double[] ms2IsoMin;
        private double[] ms2IsoMax;
        private double[] ms2MinMass;
        private double[] ms2MaxMass;
        private int[] ms2FragTypes;
        private int[] ms2Analyzer;
        private bool[] ms2HasProfile;
        private double[] ms2IntenseComp;
        private double[] ms2EmIntenseComp;
        private double[] ms2RawOvFtT;
        private float[] ms2AgcFill;

        private int[] ms3Scans;
        private float[] ms3Rt;

        private int[] simScans;
        private float[] simRt;
        private double[] simMzMin;
        private double[] simMzMax;
        private bool[] simHasProfile;

        // Derived in Init from the arrays above, not stored in the index file.
        private byte[] ms1RangeIndex;
        private int ms1RangeCount;
        private double ms1MassMin, ms1MassMax, ms2MassMin, ms2MassMax;
        private float startTime, endTime;

        // Only while the index is built.
        private List<int> ms1ScanList = new List<int>(), ms2ScanList = new List<int>(),
            ms3ScanList = new List<int>(), simScanList = new List<int>();
        private List<ScanInfo> ms1Infos = new List<ScanInfo>(), ms2Infos = new List<ScanInfo>(),
            ms3Infos = new List<ScanInfo>(), simInfos = new List<ScanInfo>();
        private List<int> ms2PrevList = new List<int>(), ms2EventList = new List<int>();

        internal RawFileLayer(RawFile rawFile)
        {
            this.rawFile = rawFile;
        }

        /// <summary>
        /// Reads the layout that Write produces.
        /// </summary>
        internal RawFileLayer(RawFile rawFile, BinaryReader reader)
        {
            this.rawFile = rawFile;
            Transfer(a => FileUtils.ReadInt32Array(reader), a => FileUtils.ReadFloatArray(reader),
                a => FileUtils.ReadDoubleArray(reader), a => FileUtils.ReadBooleanArray(reader));
            Init();
        }

        internal void Write(BinaryWriter writer)
        {
            Transfer(a => { FileUtils.Write(a, writer); return a; }, a => { FileUtils.Write(a, writer); return a; },
                a => { FileUtils.Write(a, writer); return a; }, a => { FileUtils.Write(a, writer); return a; });
        }

        /// <summary>
        /// Passes every stored array through the function of its type, in one fixed order, so that
        /// writing and reading the index cannot disagree.
        /// </summary>
        private void Transfer(Func<int[], int[]> i, Func<float[], float[]> f, Func<double[], double[]> d,
            Func<bool[], bool[]> b)
        {
            ms1Scans = i(ms1Scans); ms1Rt = f(ms1Rt); ms1Tic = f(ms1Tic); ms1Iit = f(ms1Iit);
            ms1Basepeak = f(ms1Basepeak); ms1Elapsed = f(ms1Elapsed); ms1Resolution = f(ms1Resolution);
            ms1HasProfile = b(ms1HasProfile); ms1Analyzer = i(ms1Analyzer); ms1MinMass = d(ms1MinMass);
            ms1MaxMass = d(ms1MaxMass); ms1IntenseComp = d(ms1IntenseComp); ms1EmIntenseComp = d(ms1EmIntenseComp);
            ms1RawOvFtT = d(ms1RawOvFtT); ms1AgcFill = f(ms1AgcFill);
            ms2Scans = i(ms2Scans); ms2PrevMs1 = i(ms2PrevMs1); ms2EventNumbers = i(ms2EventNumbers);
            ms2Rt = f(ms2Rt); ms2Tic = f(ms2Tic); ms2Iit = f(ms2Iit); ms2Basepeak = f(ms2Basepeak);
            ms2Elapsed = f(ms2Elapsed); ms2Resolution = f(ms2Resolution); ms2Energies = f(ms2Energies);
            ms2Summations = f(ms2Summations); ms2Mz = d(ms2Mz); ms2MonoMz = d(ms2MonoMz); ms2IsoMin = d(ms2IsoMin);
            ms2IsoMax = d(ms2IsoMax); ms2MinMass = d(ms2MinMass); ms2MaxMass = d(ms2MaxMass);
            ms2FragTypes = i(ms2FragTypes); ms2Analyzer = i(ms2Analyzer); ms2HasProfile = b(ms2HasProfile);
            ms2IntenseComp = d(ms2IntenseComp); ms2EmIntenseComp = d(ms2EmIntenseComp); ms2RawOvFtT = d(ms2RawOvFtT);
            ms2AgcFill = f(ms2AgcFill);
            ms3Scans = i(ms3Scans); ms3Rt = f(ms3Rt);
            simScans = i(simScans); simRt = f(simRt); simMzMin = d(simMzMin); simMzMax = d(simMzMax);
            simHasProfile = b(simHasProfile);
        }

        /// <summary>
        /// Scans must come in acquisition order: the links to the preceding MS1 scan and the scan
        /// event numbers are taken from the scans added before.
        /// </summary>
        internal void Add(int scanNumber, ScanInfo info)
        {
            if (info.isSim)
            {
                simScanList.Add(scanNumber);
                simInfos.Add(info);
            }
            else if (info.msLevel == MsLevel.Ms1)
            {
                ms1ScanList.Add(scanNumber);
                ms1Infos.Add(info);
            }
            else if (info.msLevel == MsLevel.Ms2)
            {
                int prev = ms1Infos.Count - 1;
                bool sameCycle = ms2PrevList.Count > 0 && ms2PrevList[ms2PrevList.Count - 1] == prev;
                ms2EventList.Add(sameCycle ? ms2EventList[ms2EventList.Count - 1] + 1 : 2);
                ms2PrevList.Add(prev);
                ms2ScanList.Add(scanNumber);
                ms2Infos.Add(info);
            }
            else
            {
                ms3ScanList.Add(scanNumber);
                ms3Infos.Add(info);
            }
        }

        internal void FinishIndex()
        {
            List<ScanInfo> l1 = ms1Infos, l2 = ms2Infos;
            ms1Scans = ms1ScanList.ToArray(); ms1Rt = Col(l1, s => s.rt); ms1Tic = Col(l1, s => s.tic);
            ms1Iit = Col(l1, s => s.ionInjectionTime); ms1Basepeak = Col(l1, s => s.basepeakIntensity);
            ms1Elapsed = Col(l1, s => s.elapsedTime); ms1Resolution = Col(l1, s => s.resolution);
            ms1HasProfile = Col(l1, s => s.hasProfile); ms1Analyzer = Col(l1, s => (int) s.analyzer);
            ms1MinMass = Col(l1, s => s.min); ms1MaxMass = Col(l1, s => s.max);
            ms1IntenseComp = Col(l1, s => s.intenseCompFactor); ms1EmIntenseComp = Col(l1, s => s.emIntenseComp);
            ms1RawOvFtT = Col(l1, s => s.rawOvFtT); ms1AgcFill = Col(l1, s => s.agcFill);
            ms2Scans = ms2ScanList.ToArray(); ms2PrevMs1 = ms2PrevList.ToArray(); ms2EventNumbers = ms2EventList.ToArray();
            ms2Rt = Col(l2, s => s.rt); ms2Tic = Col(l2, s => s.tic); ms2Iit = Col(l2, s => s.ionInjectionTime);
            ms2Basepeak = Col(l2, s => s.basepeakIntensity); ms2Elapsed = Col(l2, s => s.elapsedTime);
            ms2Resolution = Col(l2, s => s.resolution); ms2Energies = Col(l2, s => s.energy);
            ms2Summations = Col(l2, s => s.summations); ms2Mz = Col(l2, s => s.ms2ParentMz);
            ms2MonoMz = Col(l2, s => s.ms2MonoMz); ms2IsoMin = Col(l2, s => s.ms2IsolationMin);
            ms2IsoMax = Col(l2, s => s.ms2IsolationMax); ms2MinMass = Col(l2, s => s.min); ms2MaxMass = Col(l2, s => s.max);
            ms2FragTypes = Col(l2, s => (int) s.ms2FragType); ms2Analyzer = Col(l2, s => (int) s.analyzer);
            ms2HasProfile = Col(l2, s => s.hasProfile); ms2IntenseComp = Col(l2, s => s.intenseCompFactor);
            ms2EmIntenseComp = Col(l2, s => s.emIntenseComp); ms2RawOvFtT = Col(l2, s => s.rawOvFtT);
            ms2AgcFill = Col(l2, s => s.agcFill);
            ms3Scans = ms3ScanList.ToArray(); ms3Rt = Col(ms3Infos, s => s.rt);
            simScans = simScanList.ToArray(); simRt = Col(simInfos, s => s.rt); simMzMin = Col(simInfos, s => s.min);
            simMzMax = Col(simInfos, s => s.max); simHasProfile = Col(simInfos, s => s.hasProfile);
            ms1ScanList = ms2ScanList = ms3ScanList = simScanList = ms2PrevList = ms2EventList = null;
            ms1Infos = ms2Infos = ms3Infos = simInfos = null;
            Init();
        }

        private static T[] Col<T>(List<ScanInfo> infos, Func<ScanInfo, T> get)
        {
            return infos.Select(get).ToArray();
        }

        /// <summary>
        /// Mass bounds skip NaN (a scan without a known range); without scans min stays above max.
        /// Each distinct MS1 scan range gets an index in the order of first appearance.
        /// </summary>
        private void Init()
        {
            MinMax(ms1MinMass, ms1MaxMass, out ms1MassMin, out ms1MassMax);
            MinMax(ms2MinMass, ms2MaxMass, out ms2MassMin, out ms2MassMax);
            var ranges = new List<Tuple<double, double>>();
            ms1RangeIndex = new byte[ms1Scans.Length];
            for (int i = 0; i < ms1Scans.Length; i++)
            {
                var range = Tuple.Create(ms1MinMass[i], ms1MaxMass[i]);
                int ind = ranges.IndexOf(range);
                if (ind < 0)
                {
                    ind = ranges.Count;
                    ranges.Add(range);
                }
                ms1RangeIndex[i] = (byte) ind;
            }
            ms1RangeCount = ranges.Count;
            float[] rts = ms1Rt.Concat(ms2Rt).Concat(ms3Rt).Concat(simRt).ToArray();
            startTime = rts.Length > 0 ? rts.Min() : float.NaN;
            endTime = rts.Length > 0 ? rts.Max() : float.NaN;
        }

        private static void MinMax(double[] mins, double[] maxs, out double min, out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            foreach (double x in mins)
            {
                if (x < min) min = x;
            }
            foreach (double x in maxs)
            {
                if (x > max) max = x;
            }
        }

        public int Ms1Count { get { return ms1Scans.Length; } }
        public int Ms2Count { get { return ms2Scans.Length; } }
        public int SimCount { get { return simScans.Length; } }
        public int Ms1MassRangeCount { get { return ms1RangeCount; } }
        public double Ms1MassMin { get { return ms1MassMin; } }
        public double Ms1MassMax { get { return ms1MassMax; } }
        public double Ms2MassMin { get { return ms2MassMin; } }
        public double Ms2MassMax { get { return ms2MassMax; } }
        /// <summary>
        /// First and last retention time over all scans of the layer; NaN without scans.
        /// </summary>
        public float StartTime { get { return startTime; } }
        public float EndTime { get { return endTime; } }

        public int[] Ms1ScanNumbers { get { return ms1Scans; } }
        public float[] Ms1Rt { get { return ms1Rt; } }
        public float[] Ms1Tic { get { return ms1Tic; } }
        public float[] Ms1IonInjectionTimes { get { return ms1Iit; } }
        public float[] Ms1BasepeakIntensities { get { return ms1Basepeak; } }
        public float[] Ms1ElapsedTimes { get { return ms1Elapsed; } }
        public float[] Ms1Resolution { get { return ms1Resolution; } }
        public int[] Ms2ScanNumbers { get { return ms2Scans; } }
        public float[] Ms2Rt { get { return ms2Rt; } }
        public float[] Ms2Tic { get { return ms2Tic; } }
        public float[] Ms2IonInjectionTimes { get { return ms2Iit; } }
        public float[] Ms2BasepeakIntensities { get { return ms2Basepeak; } }
        public float[] Ms2ElapsedTimes { get { return ms2Elapsed; } }
        public float[] Ms2Resolution { get { return ms2Resolution; } }
        public float[] Ms2Energies { get { return ms2Energies; } }
        public float[] Ms2Summations { get { return ms2Summations; } }
        /// <summary>
        /// Precursor m/z of each MS2 scan as the scan header gives it.
        /// </summary>
        public double[] Ms2Mz { get { return ms2Mz; } }
        public double[] Ms2MonoisotopicMz { get { return ms2MonoMz; } }
        /// <summary>
        /// FragmentationTypeEnum values.
        /// </summary>
        public int[] Ms2FragTypes { get { return ms2FragTypes; } }
        /// <summary>
        /// MsmsMassAnalyzerEnum values.
        /// </summary>
        public int[] Ms2MassAnalyzers { get { return ms2Analyzer; } }
        public int[] Ms2ScanEventNumbers { get { return ms2EventNumbers; } }
        public int[] Ms3ScanNumbers { get { return ms3Scans; } }
        public float[] Ms3Rt { get { return ms3Rt; } }
        public double[] SimMzMin { get { return simMzMin; } }
        public double[] SimMzMax { get { return simMzMax; } }

        public float GetMs1Time(int i) { return ms1Rt[i]; }
        public float GetMs2Time(int i) { return ms2Rt[i]; }
        public float GetSimTime(int i) { return simRt[i]; }
        public float[] GetMs1TimeSpan(int i) { return Span(ms1Rt, i); }
        public float[] GetMs2TimeSpan(int i) { return Span(ms2Rt, i); }
        public float[] GetSimTimeSpan(int i) { return Span(simRt, i); }

        /// <summary>
        /// The scan covers the time from halfway to its predecessor to halfway to its successor;
        /// the first and last scans end at their own time.
        /// </summary>
        private static float[] Span(float[] rts, int i)
        {
            float start = i > 0 ? (rts[i - 1] + rts[i]) / 2 : rts[i];
            float end = i < rts.Length - 1 ? (rts[i] + rts[i + 1]) / 2 : rts[i];
            return new[] {start, end};
        }

        public double GetMs2ParentMz(int i) { return ms2Mz[i]; }
        public double GetMs2MonoisotopicMz(int i) { return ms2MonoMz[i]; }
        public double GetMs2IsolationMin(int i) { return ms2IsoMin[i]; }
        public double GetMs2IsolationMax(int i) { return ms2IsoMax[i]; }
        public FragmentationTypeEnum GetMs2FragmentationType(int i) { return (FragmentationTypeEnum) ms2FragTypes[i]; }
        public MsmsMassAnalyzerEnum GetMs2MassAnalyzer(int i) { return (MsmsMassAnalyzerEnum) ms2Analyzer[i]; }
        public bool HasMs1Profile(int i) { return ms1HasProfile[i]; }
        public bool HasMs2Profile(int i) { return ms2HasProfile[i]; }
        public bool HasSimProfile(int i) { return simHasProfile[i]; }
        public byte GetMs1MassRangeIndex(int i) { return ms1RangeIndex[i]; }

        /// <summary>
        /// Analyzer of the MS1 scan that the MS2 scan belongs to.
        /// </summary>
        public MsmsMassAnalyzerEnum GetMasterMassAnalyzer(int ms2Ind)
        {
            return (MsmsMassAnalyzerEnum) ms1Analyzer[GetMasterMs1Index(ms2Ind)];
        }

        public void GetMs1MassRange(int i, out double min, out double max)
        {
            min = ms1MinMass[i];
            max = ms1MaxMass[i];
        }

        public void GetMs1DiagnosticData(int i, out double intenseCompFactor, out double emIntenseComp,
            out double rawOvFtT, out float agcFill)
        {
            intenseCompFactor = ms1IntenseComp[i];
            emIntenseComp = ms1EmIntenseComp[i];
            rawOvFtT = ms1RawOvFtT[i];
            agcFill = ms1AgcFill[i];
        }

        public void GetMs2DiagnosticData(int i, out double intenseCompFactor, out double emIntenseComp,
            out double rawOvFtT, out float agcFill)
        {
            intenseCompFactor = ms2IntenseComp[i];
            emIntenseComp = ms2EmIntenseComp[i];
            rawOvFtT = ms2RawOvFtT[i];
            agcFill = ms2AgcFill[i];
        }

        /// <summary>
        /// Widest isolation window of all MS2 scans; 0 when no scan has one.
        /// </summary>
        public double GetMaxMs2IsolationWidth()
        {
            double max = 0;
            for (int i = 0; i < ms2IsoMin.Length; i++)
            {
                if (ms2IsoMax[i] - ms2IsoMin[i] > max) max = ms2IsoMax[i] - ms2IsoMin[i];
            }
            return max;
        }

        public int GetScanNumberFromMs1Index(int i) { return ms1Scans[i]; }
        public int GetScanNumberFromMs2Index(int i) { return ms2Scans[i]; }

        /// <summary>
        /// -1 when the layer has no MS2 scan of that number.
        /// </summary>
        public int GetMs2IndexFromScanNumber(int scanNumber)
        {
            int ind = Array.BinarySearch(ms2Scans, scanNumber);
            return ind < 0 ? -1 : ind;
        }

        /// <summary>
        /// Index of the scan closest in time; -1 when there are no scans.
        /// </summary>
        public int GetMs1IndexFromRt(float rt) { return ms1Rt.ClosestIndex(rt); }
        public int GetMs2IndexFromRt(float rt) { return ms2Rt.ClosestIndex(rt); }
        public int GetSimIndexFromRt(float rt) { return simRt.ClosestIndex(rt); }

        public int GetPreviousMs1IndForMs2Ind(int ms2Ind) { return ms2PrevMs1[ms2Ind]; }

        /// <summary>
        /// The MS1 scan nearest in time, which may come after the MS2 scan.
        /// </summary>
        public int GetClosestMs1IndForMs2Ind(int ms2Ind) { return ms1Rt.ClosestIndex(ms2Rt[ms2Ind]); }

        /// <summary>
        /// The MS1 scan whose cycle the MS2 scan belongs to; the first one for MS2 scans acquired
        /// before any MS1 scan.
        /// </summary>
        public int GetMasterMs1Index(int ms2Ind) { return Math.Max(0, ms2PrevMs1[ms2Ind]); }

        /// <summary>
        /// For each MS2 scan the index of its preceding MS1 scan, shifted by scanOffset.
        /// </summary>
        public int[] GetMs2IndToMs1Ind(int scanOffset)
        {
            return ms2PrevMs1.Select(x => x + scanOffset).ToArray();
        }

        /// <summary>
        /// A scan header holds one precursor, so this is 1, or 0 for a scan without precursor m/z.
        /// </summary>
        public int GetPrecursorCount(int ms2Ind) { return double.IsNaN(ms2Mz[ms2Ind]) ? 0 : 1; }

        public int GetScanEventNumberForMs2Ind(int ms2Ind) { return ms2EventNumbers[ms2Ind]; }

        /// <summary>
        /// MS2 scans whose precursor lies in [mzMin, mzMax] and whose time lies in [rtMin, rtMax],
        /// as pairs of MS2 index and precursor index within the scan.
        /// </summary>
        public List<Tuple<int, byte>> GetMs2InRectangle(double mzMin, double mzMax, float rtMin, float rtMax)
        {
            var result = new List<Tuple<int, byte>>();
            int ind = Array.BinarySearch(ms2Rt, rtMin);
            if (ind < 0) ind = ~ind;
            // Equal times may sit before the one found.
            while (ind > 0 && ms2Rt[ind - 1] >= rtMin) ind--;
            for (; ind < ms2Rt.Length && ms2Rt[ind] <= rtMax; ind++)
            {
                if (ms2Mz[ind] >= mzMin && ms2Mz[ind] <= mzMax)
                {
                    result.Add(Tuple.Create(ind, (byte) 0));
                }
            }
            return result;
        }

        public Spectrum GetMs1Spectrum(int i, bool readCentroids) { return ReadSpectrum(ms1Scans[i], readCentroids); }
        public Spectrum GetMs2Spectrum(int i, bool readCentroids) { return ReadSpectrum(ms2Scans[i], readCentroids); }
        public Spectrum GetSimSpectrum(int i, bool readCentroids) { return ReadSpectrum(simScans[i], readCentroids); }

        public void GetMs1SpectrumArray(int i, bool readCentroids, out double[] masses, out float[] intensities)
        {
            rawFile.ReadSpectrum(ms1Scans[i], readCentroids, out masses, out intensities);
        }

        private Spectrum ReadSpectrum(int scanNumber, bool readCentroids)
        {
            rawFile.ReadSpectrum(scanNumber, readCentroids, out double[] masses, out float[] intensities);
            return new Spectrum(masses, intensities);
        }

        /// <summary>
        /// The MS1 spectrum on count bins over [minMz, maxMz]: row 0 the smallest, row 1 the
        /// largest intensity in each bin, 0 for a bin without peaks.
        /// </summary>
        public double[][] GetMs1SpectrumOnGrid(int i, bool readCentroids, double minMz, double maxMz, int count)
        {
            GetMs1SpectrumArray(i, readCentroids, out double[] masses, out float[] intensities);
            return Bin(minMz, maxMz, count, masses.Length, k => masses[k], k => intensities[k], 0);
        }

        /// <summary>
        /// The MS1 total ion current on binCount time bins, NaN where no scan falls.
        /// </summary>
        public double[][] GetTicOnGrid(float minTime, float maxTime, int binCount)
        {
            return CalcBinMinMaxInSpectrum(minTime, maxTime, binCount, ms1Rt, ms1Tic);
        }

        /// <summary>
        /// Row 0 the smallest, row 1 the largest y of the points whose x falls in each of binCount
        /// bins over [minX, maxX]; NaN for a bin without points.
        /// </summary>
        public static double[][] CalcBinMinMaxInSpectrum(float minX, float maxX, int binCount, float[] x, float[] y)
        {
            return Bin(minX, maxX, binCount, x.Length, k => x[k], k => y[k], double.NaN);
        }

        private static double[][] Bin(double minX, double maxX, int binCount, int n, Func<int, double> x,
            Func<int, double> y, double empty)
        {
            double[] mins = Enumerable.Repeat(empty, binCount).ToArray();
            double[] maxs = Enumerable.Repeat(empty, binCount).ToArray();
            bool[] filled = new bool[binCount];
            for (int k = 0; k < n; k++)
            {
                double xk = x(k);
                if (xk < minX || xk > maxX) continue;
                int bin = Math.Min(binCount - 1, (int) ((xk - minX) / (maxX - minX) * binCount));
                double yk = y(k);
                mins[bin] = filled[bin] ? Math.Min(mins[bin], yk) : yk;
                maxs[bin] = filled[bin] ? Math.Max(maxs[bin], yk) : yk;
                filled[bin] = true;
            }
            return new[] {mins, maxs};
        }

        /// <summary>
        /// Which of count pixels, pixel j covering [start + j*step, start + (j+1)*step), overlap
        /// the time span of the given MS1 scan.
        /// </summary>
        public bool[] GetMs1SelectionOnGrid(double start, double step, int count, int ms1Index)
        {
            bool[] selected = new bool[count];
            if (ms1Index < 0 || ms1Index >= ms1Rt.Length) return selected;
            float[] span = GetMs1TimeSpan(ms1Index);
            for (int j = 0; j < count; j++)
            {
                selected[j] = start + j * step <= span[1] && start + (j + 1) * step >= span[0];
            }
            return selected;
        }

        /// <summary>
        /// Closes the vendor file; the scan arrays stay usable.
        /// </summary>
        public void Dispose()
        {
            rawFile.Dispose();
        }
    }
}
