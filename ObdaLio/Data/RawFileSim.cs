/*
 * Adapts a RawFileLayer to IRawFileLayer by exposing its SIM scans. Count, spectra, profile flags,
 * times, time spans and mass bounds come from the Sim members of the wrapped layer. MS1 and MS2
 * counts, times, parent m/z and scan-number lookups pass straight through. The mass-range count,
 * mass-range index and minimum peak count are fixed constants. The missing-scan count is also a
 * fixed constant.
 */
namespace ObdaLio.Data
{
    public class RawFileSim : IRawFileLayer
    {
        /// <summary>
        /// Every member reads from this layer; the wrapper keeps no state of its own.
        /// </summary>
        private readonly MsLib.Raw.RawFileLayer rawFile;



        public RawFileSim(MsLib.Raw.RawFileLayer rawFile)
        {
            this.rawFile = rawFile;
        }

        public int Count
        {
            get
            {
                return this.rawFile.SimCount;
            }
        }

        /// <summary>
        /// Fixed at one, so all SIM scans fall in a single mass range, which matches
        /// GetMassRangeIndex always returning 0.
        /// </summary>
        public int MassRangeCount
        {
            get
            {
                return 1;
            }
        }

        public int Ms1Count
        {
            get
            {
                return this.rawFile.Ms1Count;
            }
        }

        public int Ms2Count
        {
            get
            {
                return this.rawFile.Ms2Count;
            }
        }

        public int MinPeaks
        {
            get
            {
                return 1;
            }
        }


        public int MissingScans
        {
            get
            {
                return 2;
            }
        }

        public int GetPreviousMs1IndForMs2Ind(int ms2Ind)
        {
            return this.rawFile.GetPreviousMs1IndForMs2Ind(ms2Ind);
        }

        /// <summary>
        /// Builds a new two-element array of min and max from the SIM bounds at index i. For
        /// example, SimMzMin[i] = 400.0 and SimMzMax[i] = 420.0 give {400.0, 420.0}. The index is
        /// not range-checked here.
        /// </summary>
        public double[] GetMassRange(int i)
        {
            double[] massRange = new double[2];
            massRange[0] = this.rawFile.SimMzMin[i];
            massRange[1] = this.rawFile.SimMzMax[i];
            return massRange;
        }

        public MsLib.Search.Spectrum GetSpectrum(int j, bool readCentroids)
        {
            return this.rawFile.GetSimSpectrum(j, readCentroids);
        }

        public bool HasProfile(int j)
        {
            return this.rawFile.HasSimProfile(j);
        }

        public byte GetMassRangeIndex(int i)
        {
            return 0;
        }

        public float[] GetTimeSpan(int i)
        {
            return this.rawFile.GetSimTimeSpan(i);
        }

        public float GetTime(int ind)
        {
            return this.rawFile.GetSimTime(ind);
        }

        public double GetMs2ParentMz(int i)
        {
            return this.rawFile.GetMs2ParentMz(i);
        }

        public float GetMs1Time(int i)
        {
            return this.rawFile.GetMs1Time(i);
        }

        public float GetMs2Time(int i)
        {
            return this.rawFile.GetMs2Time(i);
        }

        public int GetScanNumberFromMs1Index(int i)
        {
            return this.rawFile.GetScanNumberFromMs1Index(i);
        }

        public int GetScanNumberFromMs2Index(int i)
        {
            return this.rawFile.GetScanNumberFromMs2Index(i);
        }

        /// <summary>
        /// Returns an index into the SIM scan list, the same list that Count and GetSpectrum use.
        /// </summary>
        public int GetMs1IndexFromRt(float time)
        {
            return this.rawFile.GetSimIndexFromRt(time);
        }
    }
}
