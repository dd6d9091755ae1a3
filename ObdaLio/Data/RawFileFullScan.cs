/*
 * Adapts a RawFileLayer so that its MS1 scans form the main scan series. Count, spectra, profiles,
 * times, mass ranges and retention-time lookup all use MS1 indices. MS2 counts, times, parent m/z
 * and scan numbers are forwarded unchanged for callers that still need them.
 * RawFileFullScanBuffered adds a one-window cache of up to 200 consecutive MS1 spectra.
 */
using System;
using System.Collections.Generic;
using MsLib.Raw;
using MsLib.Search;

namespace ObdaLio.Data
{
    public class RawFileFullScan : IRawFileLayer
    {
        protected readonly RawFileLayer rawFile;
        private readonly int minPeakLen;

        public RawFileFullScan(RawFileLayer layer, int minPeakLen)
        {
            rawFile = layer;
            this.minPeakLen = minPeakLen;
        }

        public int Count
        {
            get { return rawFile.Ms1Count; }
        }

        public int MassRangeCount
        {
            get { return rawFile.Ms1MassRangeCount; }
        }

        public int Ms1Count
        {
            get { return rawFile.Ms1Count; }
        }

        public int Ms2Count
        {
            get { return rawFile.Ms2Count; }
        }

        public int MinPeaks
        {
            get { return minPeakLen; }
        }

        public int MissingScans
        {
            get { return 1; }
        }

        public int GetPreviousMs1IndForMs2Ind(int ms2Ind)
        {
            return rawFile.GetPreviousMs1IndForMs2Ind(ms2Ind);
        }

        /// <summary>
        /// The layer writes its two out values straight into elements 0 and 1, and each call
        /// returns a new array.
        /// </summary>
        public double[] GetMassRange(int i)
        {
            double[] mm = new double[2];
            rawFile.GetMs1MassRange(i, out mm[0], out mm[1]);
            return mm;
        }

        public virtual Spectrum GetSpectrum(int j, bool readCentroids)
        {
            return rawFile.GetMs1Spectrum(j, readCentroids);
        }
        public bool HasProfile(int j)
        {
            return rawFile.HasMs1Profile(j);
        }
        /// <summary>
        /// The result is a byte, so at most 256 distinct mass-range indices can be reported.
        /// </summary>
        public byte GetMassRangeIndex(int i)
        {
            return rawFile.GetMs1MassRangeIndex(i);
        }
        public float[] GetTimeSpan(int i)
        {
            return rawFile.GetMs1TimeSpan(i);
        }
        public float GetTime(int ind)
        {
            return rawFile.GetMs1Time(ind);
        }
        public double GetMs2ParentMz(int i)
        {
            return rawFile.GetMs2ParentMz(i);
        }
        public float GetMs1Time(int i)
        {
            return rawFile.GetMs1Time(i);
        }
        public float GetMs2Time(int i)
        {
            return rawFile.GetMs2Time(i);
        }
        public int GetScanNumberFromMs1Index(int i)
        {
            return rawFile.GetScanNumberFromMs1Index(i);
        }
        public int GetScanNumberFromMs2Index(int i)
        {
            return rawFile.GetScanNumberFromMs2Index(i);
        }
        public int GetMs1IndexFromRt(float time)
        {
            return rawFile.GetMs1IndexFromRt(time);
        }
    }

    public class RawFileFullScanBuffered : RawFileFullScan
    {
        private const int capacity = 200;

        private readonly Dictionary<int, Spectrum> map = new Dictionary<int, Spectrum>();

        public RawFileFullScanBuffered(RawFileLayer rawFile, int minPeakLen) : base(rawFile, minPeakLen)
        {
        }
        /// <summary>
        /// Works the same way as the MS2 window cache, but is bounded by Ms1Count. With Ms1Count
        /// 1000, j = 950 loads 950..999, which is 50 spectra. Reading upward from 0 reloads only
        /// every 200 scans, at 0, 200, 400 and so on. Reading downward misses on every call,
        /// because each window starts at the requested index. Indexes past the end throw
        /// KeyNotFoundException.
        /// </summary>
        public override Spectrum GetSpectrum(int j, bool readCentroids)
        {
            if (!map.ContainsKey(j))
            {
                map.Clear();

                for (int i = Math.Min(j + capacity, rawFile.Ms1Count), to = j; to < i; to++)
                {
                    map.Add(to, rawFile.GetMs1Spectrum(to, readCentroids));
                }
            }
            return map[j];
        }
    }
}
