using System;
using System.IO;
using BaseLib.Util;
using MsLib.Instrument;

namespace MsLib.Raw
{
    /// <summary>
    /// Vendor-neutral raw file. A reader plug-in supplies the scan headers (GetInfoForScanNumber)
    /// and peaks (GetSpectrum); this class builds the scan index, one RawFileLayer per polarity,
    /// and keeps it beside the raw data in a file with the index suffix, so that a second open
    /// reads no scan headers.
    /// </summary>
    public abstract class RawFile : IDisposable
    {
        /// <summary>
        /// Set by the plug-in once its vendor file is open; Dispose clears it so that the next
        /// access opens the file again.
        /// </summary>
        protected bool preInitialized;
        private RawFileLayer posLayer;
        private RawFileLayer negLayer;
        private readonly object indexLock = new object();

        public string Path { get; set; }

        protected abstract void PreInit();
        /// <summary>
        /// Null for a scan that is to be skipped.
        /// </summary>
        protected abstract ScanInfo GetInfoForScanNumber(int scanNumber);
        /// <summary>
        /// The masses array may be shared between scans; callers must not change it.
        /// </summary>
        protected abstract void GetSpectrum(int scanNumber, bool readCentroids, out double[] masses,
            out float[] intensities);
        protected abstract float MaximumIntensity { get; }
        /// <summary>
        /// Text for the file dialog, e.g. "Thermo raw file".
        /// </summary>
        protected abstract string Name { get; }
        public abstract string Suffix { get; }
        public abstract MsInstrument DefaultInstrument { get; }
        public abstract bool IsInstalled { get; }
        public abstract string InstallMessage { get; }
        public abstract bool IsFolderBased { get; }
        public abstract bool NeedsGrid { get; }
        public abstract int FirstScanNumber { get; }
        public abstract int LastScanNumber { get; }

        public virtual bool IsSuitableFile(string path)
        {
            return path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);
        }

        internal string DialogName
        {
            get { return Name; }
        }

        internal void ReadSpectrum(int scanNumber, bool readCentroids, out double[] masses, out float[] intensities)
        {
            GetSpectrum(scanNumber, readCentroids, out masses, out intensities);
        }

        public RawFileLayer GetLayer(bool positive)
        {
            lock (indexLock)
            {
                if (posLayer == null)
                {
                    ReadIndex();
                }
            }
            return positive ? posLayer : negLayer;
        }

        public RawFileLayer GetPosLayer()
        {
            return GetLayer(true);
        }

        /// <summary>
        /// Reads the index file if there is one, else walks all scan headers and writes it. For
        /// "run1.raw" the index is "run1.index", as BasicParams.IndexFilePath expects.
        /// </summary>
        private void ReadIndex()
        {
            string indexPath = System.IO.Path.ChangeExtension(Path.TrimEnd('/', '\\'), Filenames.Suffix.Index);
            if (File.Exists(indexPath))
            {
                using (BinaryReader reader = FileUtils.GetBinaryReader(indexPath))
                {
                    posLayer = new RawFileLayer(this, reader);
                    negLayer = new RawFileLayer(this, reader);
                }
                return;
            }
            var pos = new RawFileLayer(this);
            var neg = new RawFileLayer(this);
            int last = LastScanNumber;
            for (int scanNumber = FirstScanNumber; scanNumber <= last; scanNumber++)
            {
                ScanInfo info = GetInfoForScanNumber(scanNumber);
                if (info != null)
                {
                    (info.positiveIonMode ? pos : neg).Add(scanNumber, info);
                }
            }
            pos.FinishIndex();
            neg.FinishIndex();
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(indexPath))
            {
                pos.Write(writer);
                neg.Write(writer);
            }
            posLayer = pos;
            negLayer = neg;
        }

        /// <summary>
        /// First retention time over both polarities (minutes); NaN without scans.
        /// </summary>
        public double StartTime
        {
            get { return MinOf(GetLayer(true).StartTime, GetLayer(false).StartTime); }
        }

        public double EndTime
        {
            get { return -MinOf(-GetLayer(true).EndTime, -GetLayer(false).EndTime); }
        }

        public double Ms1MassMin
        {
            get { return Math.Min(GetLayer(true).Ms1MassMin, GetLayer(false).Ms1MassMin); }
        }

        public double Ms1MassMax
        {
            get { return Math.Max(GetLayer(true).Ms1MassMax, GetLayer(false).Ms1MassMax); }
        }

        public double Ms2MassMin
        {
            get { return Math.Min(GetLayer(true).Ms2MassMin, GetLayer(false).Ms2MassMin); }
        }

        public double Ms2MassMax
        {
            get { return Math.Max(GetLayer(true).Ms2MassMax, GetLayer(false).Ms2MassMax); }
        }

        public double MaxIntensity
        {
            get { return MaximumIntensity; }
        }

        /// <summary>
        /// Smaller of the two, ignoring a NaN of an empty layer.
        /// </summary>
        private static double MinOf(float a, float b)
        {
            return float.IsNaN(a) ? b : float.IsNaN(b) ? a : Math.Min(a, b);
        }

        /// <summary>
        /// Closes the vendor file; the index stays, and spectrum access opens the file again.
        /// </summary>
        public virtual void Dispose()
        {
            preInitialized = false;
        }
    }
}
