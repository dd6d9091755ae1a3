/*
 * Adapts a RawFileLayer so that its MS2 scans form the main scan series. Count, spectra, profiles,
 * times and the single mass range all come from the MS2 side. Queries that treat MS2 scans as
 * separate items report nothing, answering with zero counts, NaN parent m/z and -1 or 0 indices.
 * RawFileAifBuffered adds a one-window cache that reads up to 200 consecutive spectra on each
 * miss.
 */
using System;
using System.Collections.Generic;
using MsLib.Raw;
using MsLib.Search;

namespace ObdaLio.Data
{
    public class RawFileAif : IRawFileLayer
    {
        protected readonly RawFileLayer rawFile;
        private readonly int minPeakLen;

        public RawFileAif(RawFileLayer rawFile, int minPeakLen)
        {
            this.rawFile = rawFile;
            this.minPeakLen = minPeakLen;
        }

        public int Count
        {
            get { return rawFile.Ms2Count; }
        }
        public int MassRangeCount
        {
            get { return 1; }
        }
        public int Ms1Count
        {
            get { return rawFile.Ms1Count; }
        }
        /// <summary>
        /// Reports no separate MS2 scans, because those scans already make up the main series
        /// counted by Count.
        /// </summary>
        public int Ms2Count
        {
            get { return 0; }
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
            return -1;
        }
        /// <summary>
        /// One mass range serves every scan, spanning the file's MS2 minimum and maximum, and i is
        /// ignored. This agrees with MassRangeCount being 1 and GetMassRangeIndex being 0.
        /// </summary>
        public double[] GetMassRange(int i)
        {
            return new[] {rawFile.Ms2MassMin, rawFile.Ms2MassMax};
        }
        public virtual Spectrum GetSpectrum(int j, bool readCentroids)
        {
            return rawFile.GetMs2Spectrum(j, readCentroids);
        }
        public bool HasProfile(int j)
        {
            return rawFile.HasMs2Profile(j);
        }
        public byte GetMassRangeIndex(int i)
        {
            return 0;
        }
        public float[] GetTimeSpan(int i)
        {
            return rawFile.GetMs2TimeSpan(i);
        }
        public float GetTime(int ind)
        {
            return rawFile.GetMs2Time(ind);
        }
        public double GetMs2ParentMz(int i)
        {
            return double.NaN;
        }
        /// <summary>
        /// Still returns real MS1 times looked up by MS1 index, whereas GetTime uses MS2 indices.
        /// </summary>
        public float GetMs1Time(int i)
        {
            return rawFile.GetMs1Time(i);
        }
        public float GetMs2Time(int i)
        {
            return 0;
        }
        public double GetMaxMs2IsolationWidth()
        {
            return 100;
        }
        public int GetScanNumberFromMs1Index(int i)
        {
            return rawFile.GetScanNumberFromMs1Index(i);
        }
        public int GetScanNumberFromMs2Index(int i)
        {
            return 0;

        }
        public int GetRegionIndex(int i)
        {
            return 0;
        }
        /// <summary>
        /// Despite its name, this resolves the retention time to an index into the MS2 series,
        /// matching the indices used by GetSpectrum and GetTime.
        /// </summary>
        public int GetMs1IndexFromRt(float time)
        {
            return rawFile.GetMs2IndexFromRt(time);
        }
    }

    public class RawFileAifBuffered : RawFileAif
    {
        private const int capacity = 200;

        private readonly Dictionary<int, Spectrum> map = new Dictionary<int, Spectrum>();

        public RawFileAifBuffered(RawFileLayer rawFile, int minPeakLen) : base(rawFile, minPeakLen)
        {
        }
        /// <summary>
        /// Caches one window at a time. A miss clears everything and loads spectra j through min(j
        /// + 200, Ms2Count) - 1. With Ms2Count 300, j = 150 loads 150..299, and later calls for
        /// 151..299 are hits, while j = 120 afterwards reloads 120..299. An index at or beyond
        /// Ms2Count loads nothing, and the lookup then throws KeyNotFoundException. A hit ignores
        /// readCentroids and returns the spectrum as it was read by the loading call.
        /// </summary>
        public override Spectrum GetSpectrum(int j, bool readCentroids)
        {
            if (!map.ContainsKey(j))
            {
                map.Clear();

                for (int i = Math.Min(j + capacity, rawFile.Ms2Count), to = j; to < i; to++)
                {
                    map.Add(to, rawFile.GetMs2Spectrum(to, readCentroids));
                }
            }
            return map[j];
        }
    }
}
