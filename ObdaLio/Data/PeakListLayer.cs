/*
 * Stores one run's peak layer on disk and serves it in three parallel variants: full scan, SIM,
 * and AIF, whose files carry the Full suffixes. Alongside the peaks it keeps isotope clusters,
 * multiplets, calibration, MS/MS match tables and retention-time maps. The constructor only builds
 * file paths from basePath. Most properties and Get methods load their data lazily through a
 * matching Read method and keep it in a field, and each Write method produces the binary layout
 * its Read counterpart expects. Peak records are streamed through one BinaryReader per variant
 * that stays open across calls until DisposeDataReaders, CorrectMasses, CalcCalibrationMatrix or
 * Dispose closes it. Mass estimates pass stored peak profiles through the m/z, intensity and ppm
 * calibration fields, and ProcessAifMsms chains parent matching, mass estimates and spectrum
 * building into the AIF output files.
 */
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Param;
using ObdaLio.Aif;
using ObdaLio.Basic;
using ObdaLio.Common;
using Filenames = MsLib.Filenames;
using System.IO;
using BaseLib;
using BaseLib.Data;
using BaseLib.Graphic;
using ObdaLio.Search;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;

namespace ObdaLio.Data
{
    /// <summary>
    /// Holds one run's peak-level data. Instances are created only inside the assembly through the
    /// internal constructor, which receives the common path prefix that every file name of this
    /// layer extends.
    /// </summary>
    public class PeakListLayer
    {
        /// <summary>
        /// Prefix shared by every file this layer reads or writes. Each file name is this string
        /// plus a suffix, so the prefix already includes the run's file stem and is not just a
        /// folder.
        /// </summary>
        internal string basePath;

        /// <summary>
        /// Each PersistentArray is bound to one file suffix and gets basePath prepended in the
        /// constructor. Within one variant (plain, Sim, Aif), the min-time, max-time, center m/z,
        /// intensity and file-position arrays are parallel. SetIndexData and its siblings fill all
        /// five from the same index file, so position i in each describes peak i of that variant.
        /// </summary>
        private readonly PersistentArray<float> minTimes = new PersistentArray<float>(Filenames.Suffix.PeaksMinT);
        private readonly PersistentArray<float> minTimesSim = new PersistentArray<float>(Filenames.Suffix.PeaksMinTSim);
        private readonly PersistentArray<float> minTimesAif = new PersistentArray<float>(Filenames.Suffix.PeaksMinTFull);

        /// <summary>
        /// Latest elution time per peak. Together with the minimum it forms the interval that
        /// GetPeaksInRectangle and GetParentPeaks test for overlap.
        /// </summary>
        private readonly PersistentArray<float> maxTimes = new PersistentArray<float>(Filenames.Suffix.PeaksMaxT);
        private readonly PersistentArray<float> maxTimesSim = new PersistentArray<float>(Filenames.Suffix.PeaksMaxTSim);
        private readonly PersistentArray<float> maxTimesAif = new PersistentArray<float>(Filenames.Suffix.PeaksMaxTFull);

        /// <summary>
        /// Center m/z per peak. GetPeaksInRectangle tests it against an m/z window, and
        /// GetParentPeaks searches it for full-scan candidates of each AIF peak.
        /// </summary>
        private readonly PersistentArray<double> centerMz = new PersistentArray<double>(Filenames.Suffix.PeaksCmz);
        private readonly PersistentArray<double> centerMzSim = new PersistentArray<double>(Filenames.Suffix.PeaksCmzSim);
        private readonly PersistentArray<double> centerMzAif = new PersistentArray<double>(Filenames.Suffix.PeaksCmzFull);

        /// <summary>
        /// Per-peak intensities. They weight the isotope-pattern mass estimates, feed the
        /// isotope-cluster intensity calculation, and pick the most intense member of a cluster.
        /// </summary>
        private readonly PersistentArray<float> intensities = new PersistentArray<float>(Filenames.Suffix.PeaksInt);
        private readonly PersistentArray<float> intensitiesSim = new PersistentArray<float>(Filenames.Suffix.PeaksIntSim);
        private readonly PersistentArray<float> intensitiesAif = new PersistentArray<float>(Filenames.Suffix.PeaksIntFull);

        /// <summary>
        /// Byte offset of each peak's record in the matching data file. GetPeak, GetPeakSim and
        /// GetPeakAif seek to these offsets before building a Peak.
        /// </summary>
        private readonly PersistentArray<long> filePos = new PersistentArray<long>(Filenames.Suffix.PeaksFilePos);
        private readonly PersistentArray<long> filePosSim = new PersistentArray<long>(Filenames.Suffix.PeaksFilePosSim);
        private readonly PersistentArray<long> filePosAif = new PersistentArray<long>(Filenames.Suffix.PeaksFilePosFull);

        /// <summary>
        /// MS2 scan numbers indexed by MS2 index. IsIdentified uses it to turn the MS2 indices
        /// stored in the match tables into scan numbers.
        /// </summary>
        private readonly PersistentArray<int> ms2ScanNumbers =
            new PersistentArray<int>(Filenames.Suffix.Peaks + Filenames.Suffix.scanNum);

        private readonly PersistentArray<float> intensityFractionsMs = new PersistentArray<float>(Filenames.Suffix.Ifm);

        /// <summary>
        /// Per-peak isotope cluster index, negative when the peak belongs to no cluster.
        /// SetMsmsPeakMatches skips negative entries when it builds the scan-to-cluster map.
        /// </summary>
        private readonly PersistentArray<int> isotopeClusterIndices = new PersistentArray<int>(Filenames.Suffix.PeaksIcl);
        private readonly PersistentArray<int> isotopeClusterIndicesSim = new PersistentArray<int>(Filenames.Suffix.PeaksIclSim);
        private readonly PersistentArray<int> isotopeClusterIndicesAif = new PersistentArray<int>(Filenames.Suffix.PeaksIclFull);

        /// <summary>
        /// Isotope cluster files per variant, read by the ReadIsotopeClusters methods and written
        /// by the WriteIsotopeClusters methods; the layout is a count followed by serialized
        /// clusters.
        /// </summary>
        private string isotopeClusterPath;
        private string isotopeClusterPathAif;
        private string isotopeClusterPathSim;
        /// <summary>
        /// Calibration file that holds the m/z splines, the scan corrections, the intensity
        /// interpolator and the ppm flag, in that order.
        /// </summary>
        private readonly string calibrationPath;

        /// <summary>
        /// One spline per m/z range. Every calibrated m/z passes these splines,
        /// intensDependentCalibration and massRecalibrationInPpm to Peak.CalcAverageMz. The field
        /// is null until ReadCalibration or Recalibrate2 fills it.
        /// </summary>
        public CubicSpline[] mzDependentCalibration;
        /// <summary>
        /// Per-scan mass correction. SetTimeDependentMassCorrection sets it and WriteCalibration
        /// persists it after the m/z splines.
        /// </summary>
        internal double[] scanDependentCalibration;
        /// <summary>
        /// Intensity-dependent calibration passed to CalcAverageMz next to the splines;
        /// Recalibrate3 replaces it and ReadCalibration loads it.
        /// </summary>
        internal LinearInterpolator intensDependentCalibration;
        /// <summary>
        /// Flag handed to CalcAverageMz with the calibration arrays. It is stored as the last field
        /// of the calibration file and restored with it.
        /// </summary>
        public bool massRecalibrationInPpm;

        /// <summary>
        /// Each of these accessor pairs passes straight through to the Data of its PersistentArray,
        /// so reading and assigning behave as that class defines.
        /// </summary>
        public float[] MinTimes
        {
            get { return this.minTimes.Data; }
            set { this.minTimes.Data = value; }
        }

        public float[] MinTimesSim
        {
            get { return this.minTimesSim.Data; }
            set { this.minTimesSim.Data = value; }
        }

        public float[] MinTimesAif
        {
            get { return this.minTimesAif.Data; }
            set { this.minTimesAif.Data = value; }
        }

        public float[] MaxTimes
        {
            get { return this.maxTimes.Data; }
            set { this.maxTimes.Data = value; }
        }

        public float[] MaxTimesSim
        {
            get { return this.maxTimesSim.Data; }
            set { this.maxTimesSim.Data = value; }
        }

        public float[] MaxTimesAif
        {
            get { return this.maxTimesAif.Data; }
            set { this.maxTimesAif.Data = value; }
        }

        public double[] CenterMz
        {
            get { return this.centerMz.Data; }
            set { this.centerMz.Data = value; }
        }

        public double[] CenterMzSim
        {
            get { return this.centerMzSim.Data; }
            set { this.centerMzSim.Data = value; }
        }

        public double[] CenterMzAif
        {
            get { return this.centerMzAif.Data; }
            set { this.centerMzAif.Data = value; }
        }

        public float[] Intensities
        {
            get { return this.intensities.Data; }
            set { this.intensities.Data = value; }
        }

        public float[] IntensitiesSim
        {
            get { return this.intensitiesSim.Data; }
            set { this.intensitiesSim.Data = value; }
        }

        public float[] IntensitiesAif
        {
            get { return this.intensitiesAif.Data; }
            set { this.intensitiesAif.Data = value; }
        }

        public long[] FilePos
        {
            get { return this.filePos.Data; }
            set { this.filePos.Data = value; }
        }

        public long[] FilePosSim
        {
            get { return this.filePosSim.Data; }
            set { this.filePosSim.Data = value; }
        }

        public long[] FilePosAif
        {
            get { return this.filePosAif.Data; }
            set { this.filePosAif.Data = value; }
        }

        public int[] Ms2ScanNumbers
        {
            get { return this.ms2ScanNumbers.Data; }
            set { this.ms2ScanNumbers.Data = value; }
        }

        public float[] IntensityFractionsMs
        {
            get { return this.intensityFractionsMs.Data; }
            set { this.intensityFractionsMs.Data = value; }
        }

        public int[] IsotopeClusterIndices
        {
            get { return this.isotopeClusterIndices.Data; }
            set { this.isotopeClusterIndices.Data = value; }
        }

        public int[] IsotopeClusterIndicesSim
        {
            get { return this.isotopeClusterIndicesSim.Data; }
            set { this.isotopeClusterIndicesSim.Data = value; }
        }

        public int[] IsotopeClusterIndicesAif
        {
            get { return this.isotopeClusterIndicesAif.Data; }
            set { this.isotopeClusterIndicesAif.Data = value; }
        }


        /// <summary>
        /// Isotope clusters per variant, loaded by the matching ReadIsotopeClusters method when a
        /// getter finds them null. A cluster's Members are peak indices into the same variant's
        /// arrays.
        /// </summary>
        public Features.IsotopeCluster[] IsotopeClusters { get; set; }
        public Features.IsotopeCluster[] IsotopeClustersAif { get; set; }
        public Features.IsotopeCluster[] IsotopeClustersSim { get; set; }

        /// <summary>
        /// Lazy view of the per-scan correction. The first access with nothing loaded reads the
        /// whole calibration file, which also replaces the m/z splines, the intensity calibration
        /// and the ppm flag.
        /// </summary>
        public double[] ScanDependentCalibration
        {
            get
            {
                if (scanDependentCalibration == null)
                {
                    ReadCalibration();
                }
                return scanDependentCalibration;
            }
        }

        /// <summary>
        /// Median interpolators keyed by an integer and consulted by the GetRatioNorm methods. Each
        /// group of three is written to and read from one quartile file in the order 10, 20, 21.
        /// </summary>
        public Dictionary<int, LinearInterpolator> Medians10 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21 { get; set; }

        /// <summary>
        /// AIF copies of the median tables, stored in the AIF quartile file and loaded by
        /// ReadQuartilesAif.
        /// </summary>
        public Dictionary<int, LinearInterpolator> Medians10Aif { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20Aif { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21Aif { get; set; }

        public Dictionary<int, LinearInterpolator> Medians10Sim { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20Sim { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21Sim { get; set; }

        /// <summary>
        /// -1 marks the full-scan count as not yet known. SetIndexData, ReadMsmsMatches and the
        /// PeakCount getter replace it.
        /// </summary>
        int peakCount = -1;
        /// <summary>
        /// Reads the count from the count file on first use. If the file is absent the value stays
        /// -1 and the file is checked again on the next call, so loops bounded by PeakCount run
        /// zero times.
        /// </summary>
        public int PeakCount
        {
            get
            {
                if (peakCount == -1)
                {
                    if (File.Exists(countPath))
                    {
                        BinaryReader reader = FileUtils.GetBinaryReader(countPath);
                        peakCount = reader.ReadInt32();
                        reader.Close();
                    }
                }
                return peakCount;
            }
        }

        /// <summary>
        /// Same -1 sentinel for the SIM count, filled by SetIndexDataSim or by the SIM count file.
        /// </summary>
        int peakCountSim = -1;
        /// <summary>
        /// Loads the SIM count lazily from its count file. It keeps returning -1 until that file
        /// exists or SetIndexDataSim runs.
        /// </summary>
        public int PeakCountSim
        {
            get
            {
                if (peakCountSim == -1)
                {
                    if (File.Exists(countPathSim))
                    {
                        BinaryReader reader = FileUtils.GetBinaryReader(countPathSim);
                        peakCountSim = reader.ReadInt32();
                        reader.Close();
                    }
                }
                return peakCountSim;
            }
        }

        /// <summary>
        /// Same -1 sentinel for the AIF count, filled by SetIndexDataAif or by the AIF count file.
        /// </summary>
        int peakCountAif = -1;
        /// <summary>
        /// Loads the AIF count lazily. GetPeaksInRectangleAif loops to this value, so with no count
        /// file and no index data it scans nothing.
        /// </summary>
        public int PeakCountAif
        {
            get
            {
                if (peakCountAif == -1)
                {
                    if (File.Exists(countPathAif))
                    {
                        BinaryReader reader = FileUtils.GetBinaryReader(countPathAif);
                        peakCountAif = reader.ReadInt32();
                        reader.Close();
                    }
                }
                return peakCountAif;
            }
        }

        /// <summary>
        /// Per full-scan peak, the MS2 indices matched to it, or null when it has none.
        /// SetMsmsPeakMatches or ReadMsmsMatches fills it, and the index is the peak index.
        /// </summary>
        internal int[][] MsmsMatches { get; private set; }
        /// <summary>
        /// SIM counterpart, filled by SetMsmsPeakMatchesSim or ReadMsmsMatchesSim; entries for
        /// unmatched peaks are null.
        /// </summary>
        public int[][] MsmsMatchesSim { get; set; }

        /// <summary>
        /// Count files hold a single Int32. The WriteCount methods write it and the PeakCount
        /// getters read it back.
        /// </summary>
        private readonly string countPath;
        private readonly string countPathSim;
        private readonly string countPathAif;

        /// <summary>
        /// Stores CenterMz.Length, so CenterMz must be loaded when this runs. The PeakCount getter
        /// reads this file back while its cached value is still -1.
        /// </summary>
        public void WriteCount()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(countPath);
            writer.Write(CenterMz.Length);
            writer.Close();
        }

        /// <summary>
        /// Writes the SIM count from CenterMzSim.Length; PeakCountSim reads it.
        /// </summary>
        public void WriteCountSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(countPathSim);
            writer.Write(CenterMzSim.Length);
            writer.Close();
        }

        /// <summary>
        /// Writes the AIF count from CenterMzAif.Length. Write2 calls it only for
        /// all-ion-fragmentation runs.
        /// </summary>
        public void WriteCountAif()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(countPathAif);
            writer.Write(CenterMzAif.Length);
            writer.Close();
        }

        /// <summary>
        /// Per full-scan multiplet, all MS2 indices matched to its member peaks.
        /// MsmsMatchesMultipletPrec holds the precursor slot of each entry at the same position.
        /// </summary>
        internal int[][] MsmsMatchesMultiplet { get; private set; }

        /// <summary>
        /// Precursor slot per entry of MsmsMatchesMultiplet, as bytes; both arrays are built and
        /// stored together.
        /// </summary>
        internal byte[][] MsmsMatchesMultipletPrec { get; private set; }

        /// <summary>
        /// Per AIF peak, the full-scan multiplet index that ProcessAifMsms assigned, or -1. It is
        /// read from the AIF parent file on first access when not already set.
        /// </summary>
        internal int[] AifParentMultipletInds
        {
            get
            {
                if (aifParentMultipletInds == null)
                {
                    ReadAifParents();
                }
                return aifParentMultipletInds;
            }
            set { aifParentMultipletInds = value; }
        }

        #region IntensityFraction

        /// <summary>
        /// Per-MS2 fractions that are read and written together as one file. The Get accessors for
        /// single values return NaN when the arrays are absent.
        /// </summary>
        public float[] IntensityFractionsWindow { get; set; }
        public float[] IntensityFractionsTotal { get; set; }
        public float[] BasePeakFractions { get; set; }

        #endregion

        #region RemainPrecursorFraction

        /// <summary>
        /// Per-MS2 precursor data. WritePrecursorData stores it in one file and ReadPrecursorData
        /// reads it back in the same field order.
        /// </summary>
        public int[] PrecursorFullScanNumbers { get; set; }
        public float[] PrecursorIntensities { get; set; }
        public float[] PrecursorApexFractions { get; set; }
        public int[] PrecursorApexOffsets { get; set; }
        public float[] PrecursorApexOffsetsTime { get; set; }

        /// <summary>
        /// Three per-MS2 fractions stored together by WriteRemainPrecursorPercentage and read
        /// together by ReadRemainPrecursorFractions.
        /// </summary>
        public float[] FractionsPeakBelowPrecursor { get; set; }
        public float[] FractionsIntensityBelowPrecursor { get; set; }
        public float[] FractionsIntensityRemainPrecursor { get; set; }

        #endregion

        #region ParentMassLabeling

        /// <summary>
        /// Isotope cluster ids grouped by charge for each variant; within this class only Dispose
        /// touches them.
        /// </summary>
        public int[][] IsoClusterIdsByCharge { get; set; }

        public int[][] IsotopeClusterIdsByChargeSim { get; set; }

        public int[][] IsotopeClusterIdsByChargeAif { get; set; }

        #endregion

        /// <summary>
        /// Loaded from the version file on first read. It stays null if that file is missing, so
        /// each later read checks the file again.
        /// </summary>
        public string Version
        {
            get
            {
                if (this.version == null)
                {
                    ReadVersion();
                }
                return version;
            }
            set { this.version = value; }
        }

        /// <summary>
        /// Reads the multiplet file on first access. Assigning null forces a reload from disk on
        /// the next read.
        /// </summary>
        public Multiplet[] Multiplets
        {
            get
            {
                if (multiplets == null)
                {
                    ReadMultiplets();
                }
                return multiplets;
            }
            set { multiplets = value; }
        }

        /// <summary>
        /// AIF multiplets, loaded lazily from the AIF multiplet file.
        /// </summary>
        public Multiplet[] MultipletsAif
        {
            get
            {
                if (multipletsAif == null)
                {
                    ReadMultipletsAif();
                }
                return multipletsAif;
            }
            set { multipletsAif = value; }
        }

        /// <summary>
        /// SIM multiplets, loaded lazily. GetMultipletSim and MultipletCountSim read the backing
        /// field directly and load it themselves.
        /// </summary>
        public Multiplet[] MultipletsSim
        {
            get
            {
                if (multipletsSim == null)
                {
                    ReadMultipletsSim();
                }
                return multipletsSim;
            }
            set { multipletsSim = value; }
        }


        /// <summary>
        /// Pairs of two indices each, kept in memory once FindChargePairs computes them or
        /// ReadChargePairs loads them. The getter returns null while the pairs file is missing and
        /// nothing was computed.
        /// </summary>
        public int[][] ChargePairs
        {
            get
            {
                if (chargePairs == null)
                {
                    ReadChargePairs();
                }
                return chargePairs;
            }
        }

        #region Filenames

        // data
        private string dataPath;
        /// <summary>
        /// The SIM and AIF data files share the plain peaks prefix and add a suffix. Each holds one
        /// Peak record per peak, at the offsets found in FilePosSim or FilePosAif.
        /// </summary>
        private string dataPathSim;
        private string dataPathAif;

        // partitioned
        private string quartilePath;
        /// <summary>
        /// Quartile files that hold the Median dictionaries for each variant, each in three
        /// count-prefixed sections.
        /// </summary>
        private string quartilePathAif;
        private string quartilePathSim;
        

        #endregion

        #region Filestreams

        /// <summary>
        /// One reader per data file, created on demand by the InitReader methods and shared by
        /// every peak read of that variant. Because the stream position is shared, each single-peak
        /// read seeks first.
        /// </summary>
        private BinaryReader dataReader;
        private BinaryReader dataReaderSim;
        private BinaryReader dataReaderAif;

        #endregion

        #region Multiplets

        /// <summary>
        /// Multiplet files per variant, each a count followed by serialized Multiplet objects.
        /// </summary>
        private readonly string multipletPath;
        private readonly string multipletPathSim;
        private readonly string multipletPathAif;
        private Multiplet[] multiplets;
        private Multiplet[] multipletsAif;
        private Multiplet[] multipletsSim;

        #endregion

        #region MassErrorNormalization

        /// <summary>
        /// File holding the mass error normalization. WriteMassErrorNorm writes a default object
        /// when none is set, so the file is always created.
        /// </summary>
        private readonly string massErrorNormPath;
        /// <summary>
        /// Null until ReadMassErrorNorm loads it or a caller assigns it; it also stays null when
        /// the file is missing.
        /// </summary>
        private AutocorrFitfunc massErrorNormalization;

        #endregion

        #region ChargePairs

        /// <summary>
        /// Charge pair file: a count, then two Int32 per pair.
        /// </summary>
        private readonly string chargePairsPath;
        private int[][] chargePairs;

        #endregion

        #region IntensityCorrection

        /// <summary>
        /// Intensity correction file holding the m/z interpolator and then the retention-time
        /// interpolator, read back in that order.
        /// </summary>
        private readonly string intensityCorrectionsPath;
        private LinearInterpolator intensityCorrectionMz;
        private LinearInterpolator intensityCorrectionRt;

        #endregion

        #region Msms matches

        /// <summary>
        /// MS/MS match files for full-scan peaks, multiplets and SIM peaks, each written by its
        /// matching Write method.
        /// </summary>
        private readonly string msmsMatchesPath;
        private readonly string msmsMatchesPathSim;
        private readonly string msmsMatchesMultiPath;
        /// <summary>
        /// Version file holding one string written by BinaryWriter.Write(string).
        /// </summary>
        private readonly string versionPath;
        private string version;

        #endregion

        #region Raw Data Infos

        /// <summary>
        /// Retention-time table file that holds ms1Rt, ms2Rt and their corrected copies, in that
        /// order.
        /// </summary>
        private readonly string mzrtInfoPath;
        /// <summary>
        /// MS1 times and their calibrated counterparts, index by index. GetCalibratedRtFromRt and
        /// GetDecalibratedRt interpolate between the two arrays, so they need the same length, and
        /// each must be ascending for Array.BinarySearch.
        /// </summary>
        private float[] ms1Rt;
        private float[] ms1RtCorrected;
        /// <summary>
        /// MS2 times. SetCalibratedRt shifts each one by the offset at its nearest MS1 time.
        /// </summary>
        private float[] ms2Rt;
        private float[] ms2RtCorrected;

        #endregion

        #region MultipletsAif

        /// <summary>
        /// AIF parent file: a count, then one Int32 per AIF peak.
        /// </summary>
        private readonly string aifParentPath;
        /// <summary>
        /// Backing field for AifParentMultipletInds. ProcessAifMsms builds it and WriteAifParent
        /// writes it.
        /// </summary>
        private int[] aifParentMultipletInds;

        #endregion

        #region IntensityFraction

        /// <summary>
        /// File that holds the window, total and base-peak fraction arrays in that order.
        /// </summary>
        private readonly string intensityFractionPath;

        #endregion

        #region RemainPrecursorFraction

        /// <summary>
        /// Precursor data and remaining-fraction files, each holding a fixed sequence of per-MS2
        /// arrays.
        /// </summary>
        private readonly string precursorDataPath;
        private readonly string remainPrecursorFractionPath;

        #endregion

        #region ScanInfo

        /// <summary>
        /// Maps from MS2 scan number to data per precursor slot. The array index is the precursor
        /// index within that scan, and unused slots hold -1 or an empty array. SetMsmsPeakMatches
        /// builds them, and the WriteScanInfo and ReadScanInfo methods persist them.
        /// </summary>
        private readonly string scanInfoPathMulti;
        /// <summary>
        /// Each slot holds {multiplet index, cluster slot within the multiplet, isotope position},
        /// or an empty array for padding.
        /// </summary>
        private Dictionary<int, int[][]> msmsScanNumberToMultipletInfo;

        /// <summary>
        /// Scan number to isotope cluster index per precursor slot; padding slots hold -1.
        /// </summary>
        private readonly string scanInfoPathIso;
        private Dictionary<int, int[]> msmsScanNumberToIsotopeIndex;

        /// <summary>
        /// Scan number to full-scan peak index per precursor slot; padding slots hold -1.
        /// </summary>
        private readonly string scanInfoPathPeak;
        private Dictionary<int, int[]> msmsScanNumberToPeakIndex;

        private readonly string scanInfoPathMultiSim;
        private Dictionary<int, int[][]> msmsScanNumberToMultipletInfoSim;

        private readonly string scanInfoPathIsoSim;
        private Dictionary<int, int[]> msmsScanNumberToIsotopeIndexSim;

        private readonly string scanInfoPathPeakSim;
        private Dictionary<int, int[]> msmsScanNumberToPeakIndexSim;

        #endregion

        /// <summary>
        /// Only assigns paths. No file is opened or read here, so a layer can be built over files
        /// that do not exist yet, and any missing file shows up only at the first lazy read.
        /// </summary>
        internal PeakListLayer(string basePath){
            this.basePath = basePath;
            // PrependPath makes each persistent array's file name basePath plus its own suffix.
            minTimes.PrependPath(basePath);
            minTimesSim.PrependPath(basePath);
            minTimesAif.PrependPath(basePath);
            
            maxTimes.PrependPath(basePath);
            maxTimesSim.PrependPath(basePath);
            maxTimesAif.PrependPath(basePath);
            
            centerMz.PrependPath(basePath);
            centerMzSim.PrependPath(basePath);
            centerMzAif.PrependPath(basePath);
            
            intensities.PrependPath(basePath);
            intensitiesSim.PrependPath(basePath);
            intensitiesAif.PrependPath(basePath);
            
            filePos.PrependPath(basePath);
            filePosSim.PrependPath(basePath);
            filePosAif.PrependPath(basePath);
            ms2ScanNumbers.PrependPath(basePath);
            intensityFractionsMs.PrependPath(basePath);
            
            isotopeClusterIndices.PrependPath(basePath);
            isotopeClusterIndicesSim.PrependPath(basePath);
            isotopeClusterIndicesAif.PrependPath(basePath);
            
            // Cluster, multiplet, calibration and related paths are basePath plus a suffix,
            // without the peaks prefix.
            isotopeClusterPath = basePath + Filenames.Suffix.Iso;
            isotopeClusterPathSim = basePath + Filenames.Suffix.IsoSim;
            isotopeClusterPathAif = basePath + Filenames.Suffix.IsoFull;
            
            // Multiplet files for the plain, AIF and SIM variants.
            multipletPath = basePath + Filenames.Suffix.Sil;
            multipletPathAif = basePath + Filenames.Suffix.SilFull;
            multipletPathSim = basePath + Filenames.Suffix.SilSim;
            
            massErrorNormPath = basePath + Filenames.Suffix.ErrNorm;
            
            chargePairsPath = basePath + Filenames.Suffix.CPairs;
            
            intensityCorrectionsPath = basePath + Filenames.Suffix.IntCor;
            quartilePath = basePath + Filenames.Suffix.Quart;
            quartilePathSim = basePath +  Filenames.Suffix.QuartSim;
            quartilePathAif = basePath + Filenames.Suffix.QuartFull;
            
            msmsMatchesPath = basePath + Filenames.Suffix.MsmsMat;
            msmsMatchesMultiPath = basePath + Filenames.Suffix.MsmsMatSil;
            msmsMatchesPathSim = basePath + Filenames.Suffix.MsmsMatSim;
            
            versionPath = basePath + Filenames.Suffix.DotVer;
            calibrationPath = basePath + Filenames.Suffix.Cal;
            intensityFractionPath = basePath + Filenames.Suffix.If;
            precursorDataPath = basePath + Filenames.Suffix.Pd;
            remainPrecursorFractionPath = basePath + Filenames.Suffix.RMsms;
            aifParentPath = basePath + Filenames.Suffix.Frfp;
            

            // The data, count, scan-info and m/z-RT files all extend this peaks prefix rather than
            // basePath alone.
            string pathRoot = basePath + Filenames.Suffix.Peaks;

            dataPath = pathRoot;
            dataPathSim = pathRoot + Filenames.Suffix.Sim;
            dataPathAif = pathRoot + Filenames.Suffix.Full;
            
            // Count files sit beside the data files under the same peaks prefix.
            countPath = pathRoot + Filenames.Suffix.Count;
            countPathSim = pathRoot + Filenames.Suffix.CountSim;
            countPathAif = pathRoot + Filenames.Suffix.CountFull;
            
            // Scan-info paths for the multiplet, isotope and peak maps, with separate SIM files.
            scanInfoPathMulti = pathRoot + Filenames.Suffix.ScanInfoS;
            scanInfoPathIso = pathRoot + Filenames.Suffix.ScanInfoI;
            scanInfoPathPeak = pathRoot + Filenames.Suffix.ScanInfoP;
            scanInfoPathMultiSim = pathRoot + Filenames.Suffix.ScanInfoSSim;
            scanInfoPathIsoSim = pathRoot + Filenames.Suffix.ScanInfoISim;
            scanInfoPathPeakSim = pathRoot + Filenames.Suffix.ScanInfoPSim;

            // Retention-time table path used by ReadMzrtInfo and WriteMzrtInfo.
            mzrtInfoPath = pathRoot + Filenames.Suffix.MzRtInfo;
        }


        /// <summary>
        /// Returns null instead of throwing for any index outside the array, including -1 slots.
        /// </summary>
        public Multiplet GetMultiplet(int index)
        {
            if (Multiplets == null)
            {
                ReadMultiplets();
            }
            // The bound check uses the loaded array, so every out-of-range value, negative or too
            // large, yields null.
            if (index < 0 || index >= Multiplets.Length)
            {
                return null;
            }
            return Multiplets[index];
        }

        /// <summary>
        /// Only negative indices return null here. An index past the end reaches the array
        /// directly.
        /// </summary>
        public Multiplet GetMultipletAif(int index)
        {
            if (MultipletsAif == null)
            {
                ReadMultipletsAif();
            }
            // A -1 cluster or multiplet slot lands here and becomes null.
            if (index < 0)
            {
                return null;
            }
            return MultipletsAif[index];
        }

        /// <summary>
        /// Reads the backing field rather than the MultipletsSim property, then loads it if needed.
        /// Negative indices give null.
        /// </summary>
        public Multiplet GetMultipletSim(int index)
        {
            if (multipletsSim == null)
            {
                ReadMultipletsSim();
            }
            if (index < 0)
            {
                return null;
            }
            return multipletsSim[index];
        }

        /// <summary>
        /// Inverts the scan-number-to-peak map. For each peak index it lists every (scan number,
        /// precursor slot) that points at it, skipping -1 padding. Example: scan 812 mapped to {-1,
        /// 57} yields 57 -&gt; [(812, 1)]. The dictionary is rebuilt on every access.
        /// </summary>
        private Dictionary<int, List<Tuple<int, byte>>> PeakIndexToMsmsScanNumberAndPrecursorIndex
        {
            get
            {
                // The map is read from the scan-info file only when SetMsmsPeakMatches has not
                // already built it.
                if (msmsScanNumberToPeakIndex == null)
                {
                    ReadScanInfoPeak();
                }
                Dictionary<int, List<Tuple<int, byte>>> result = new Dictionary<int, List<Tuple<int, byte>>>();
                foreach (int scanNumber in msmsScanNumberToPeakIndex.Keys)
                {
                    int[] isoInds = msmsScanNumberToPeakIndex[scanNumber];
                    for (int precursorIndex = 0; precursorIndex < isoInds.Length; precursorIndex++)
                    {
                        int peakIndex = isoInds[precursorIndex];
                        // -1 entries are padding for lower precursor slots and are never keys.
                        if (peakIndex != -1 && !result.ContainsKey(peakIndex))
                        {
                            result.Add(peakIndex, new List<Tuple<int, byte>>());
                        }
                        if (peakIndex != -1)
                        {
                            // The slot index is narrowed to byte, which matches the byte precursor
                            // arrays used in SetMsmsPeakMatches.
                            result[peakIndex].Add(new Tuple<int, byte>(scanNumber, (byte)precursorIndex));
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// SIM version of the inversion, built from the SIM scan-to-peak map and rebuilt on each
        /// access.
        /// </summary>
        private Dictionary<int, List<Tuple<int, byte>>> PeakIndexToMsmsScanNumberAndPrecursorIndexSim
        {
            get
            {
                if (msmsScanNumberToPeakIndexSim == null)
                {
                    ReadScanInfoPeakSim();
                }
                Dictionary<int, List<Tuple<int, byte>>> result = new Dictionary<int, List<Tuple<int, byte>>>();
                foreach (int scanNumber in msmsScanNumberToPeakIndexSim.Keys)
                {
                    int[] isoInds = msmsScanNumberToPeakIndexSim[scanNumber];
                    for (int precursorIndex = 0; precursorIndex < isoInds.Length; precursorIndex++)
                    {
                        int peakIndex = isoInds[precursorIndex];
                        if (peakIndex != -1 && !result.ContainsKey(peakIndex))
                        {
                            result.Add(peakIndex, new List<Tuple<int, byte>>());
                        }
                        if (peakIndex != -1)
                        {
                            result[peakIndex].Add(new Tuple<int, byte>(scanNumber, (byte)precursorIndex));
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns NaN when the fractions were never filled or the index lies outside the array, so
        /// callers can test with float.IsNaN instead of catching.
        /// </summary>
        public float GetMs2ParentIntensityFractionWindow(int ind)
        {
            if (IntensityFractionsWindow == null)
            {
                ReadIntensityFractions();
            }
            // Second check after loading: ReadIntensityFractions may leave the array null, which
            // also yields NaN.
            if (IntensityFractionsWindow == null)
            {
                return float.NaN;
            }
            else if (ind < 0 || ind >= IntensityFractionsWindow.Length)
            {
                return float.NaN;
            }
            return IntensityFractionsWindow[ind];
        }

        /// <summary>
        /// Total fraction for one MS2 index, with the same NaN rules as the window fraction.
        /// </summary>
        public float GetMs2ParentIntensityFractionTotal(int ind)
        {
            if (IntensityFractionsTotal == null)
            {
                ReadIntensityFractions();
            }
            if (IntensityFractionsTotal == null)
            {
                return float.NaN;
            }
            else if (ind < 0 || ind >= IntensityFractionsTotal.Length)
            {
                return float.NaN;
            }
            return IntensityFractionsTotal[ind];
        }

        /// <summary>
        /// Base-peak fraction for one MS2 index, with the same NaN rules.
        /// </summary>
        public float GetMs2ParentBasePeakFraction(int ind)
        {
            if (BasePeakFractions == null)
            {
                ReadIntensityFractions();
            }
            if (BasePeakFractions == null)
            {
                return float.NaN;
            }
            else if (ind < 0 || ind >= BasePeakFractions.Length)
            {
                return float.NaN;
            }
            return BasePeakFractions[ind];
        }

        /// <summary>
        /// For each isotope cluster, concatenates the (scan number, precursor slot) entries of all
        /// its member peaks. Clusters with no entry are left out, and keys are cluster indices.
        /// </summary>
        internal Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers
        {
            get
            {
                if (IsotopeClusters == null)
                {
                    ReadIsotopeClusters();
                }

                // Taken once into a local because the property rebuilds its dictionary on every
                // access.
                var p2m = PeakIndexToMsmsScanNumberAndPrecursorIndex;
                var result = new Dictionary<int, List<Tuple<int, byte>>>();
                for (int i = 0; i < IsotopeClusters.Length; i++)
                {
                    var isCluster = IsotopeClusters[i];
                    var members = isCluster.Members;
                    var l = new List<Tuple<int, byte>>();
                    foreach (int pInd in members)
                    {
                        // Members without any MS/MS match are not keys of p2m and add nothing.
                        if (p2m.ContainsKey(pInd))
                        {
                            var tt = p2m[pInd];
                            l.AddRange(tt);
                        }
                    }
                    // Only clusters with at least one match become keys, so a missing key means no
                    // MS/MS for that cluster.
                    if (l.Count > 0)
                    {
                        result.Add(i, l);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// SIM version, combining SIM clusters with the SIM peak-to-scan inversion.
        /// </summary>
        internal Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbersSim
        {
            get
            {
                if (IsotopeClustersSim == null)
                {
                    ReadIsotopeClustersSim();
                }
                var p2m = PeakIndexToMsmsScanNumberAndPrecursorIndexSim;
                var result = new Dictionary<int, List<Tuple<int, byte>>>();
                for (int i = 0; i < IsotopeClustersSim.Length; i++)
                {
                    var isCluster = IsotopeClustersSim[i];
                    var members = isCluster.Members;
                    var l = new List<Tuple<int, byte>>();
                    foreach (int pInd in members)
                    {
                        if (p2m.ContainsKey(pInd))
                        {
                            var tt = p2m[pInd];
                            l.AddRange(tt);
                        }
                    }
                    if (l.Count > 0)
                    {
                        result.Add(i, l);
                    }
                }
                return result;
            }
        }


        /// <summary>
        /// Loads the full-scan clusters on first use. Loops over cluster indices use this as their
        /// bound.
        /// </summary>
        internal int IsotopeClusterCount
        {
            get
            {
                if (IsotopeClusters == null)
                {
                    ReadIsotopeClusters();
                }
                return IsotopeClusters.Length;
            }
        }

        internal int IsotopeClusterCountSim
        {
            get
            {
                if (IsotopeClustersSim == null)
                {
                    ReadIsotopeClustersSim();
                }
                return IsotopeClustersSim.Length;
            }
        }

        internal int IsotopeClusterCountAif
        {
            get
            {
                if (IsotopeClustersAif == null)
                {
                    ReadIsotopeClustersAif();
                }
                return IsotopeClustersAif.Length;
            }
        }


        /// <summary>
        /// Counts clusters with charge above one, loading the clusters first if needed.
        /// </summary>
        internal int IsotopeClusterCountChargeGreaterOne
        {
            get
            {
                if (IsotopeClusters == null)
                {
                    ReadIsotopeClusters();
                }
                int result = 0;
                foreach (var ic in IsotopeClusters)
                {
                    if (ic.Charge > 1)
                    {
                        ++result;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Reading Multiplets loads the file, so every loop bounded by MultipletCount also triggers
        /// that load.
        /// </summary>
        public int MultipletCount
        {
            get
            {
                if (Multiplets == null)
                {
                    ReadMultiplets();
                }
                return Multiplets.Length;
            }
        }

        /// <summary>
        /// AIF multiplet count, loading the AIF multiplet file on first use.
        /// </summary>
        internal int MultipletCountAif
        {
            get
            {
                if (MultipletsAif == null)
                {
                    ReadMultipletsAif();
                }
                return MultipletsAif.Length;
            }
        }

        internal int MultipletCountSim
        {
            get
            {
                if (multipletsSim == null)
                {
                    ReadMultipletsSim();
                }
                return multipletsSim.Length;
            }
        }

        /// <summary>
        /// Null when the normalization file is missing. GetMultipletMassError passes this value to
        /// Multiplet.GetMassError.
        /// </summary>
        public AutocorrFitfunc MassErrorNormalization
        {
            get
            {
                if (massErrorNormalization == null)
                {
                    ReadMassErrorNorm();
                }
                return massErrorNormalization;
            }
            set { massErrorNormalization = value; }
        }

        /// <summary>
        /// True only when the calibration file has been loaded and at least one m/z spline reports
        /// a positive Length; an empty or missing calibration counts as not recalibrated.
        /// </summary>
        internal bool IsRecalibrated
        {
            get
            {
                if (mzDependentCalibration == null)
                {
                    ReadCalibration();
                }
                if (mzDependentCalibration == null)
                {
                    return false;
                }
                // One non-empty range is enough to count the layer as recalibrated.
                foreach (CubicSpline c in mzDependentCalibration)
                {
                    if (c.Length > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Both interpolators load together, so reading either property fills the other. Each is
        /// null while the correction file is missing.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz
        {
            get
            {
                if (intensityCorrectionMz == null)
                {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionMz;
            }
        }

        /// <summary>
        /// Retention-time correction interpolator, loaded together with the m/z one.
        /// </summary>
        public LinearInterpolator IntensityCorrectionRt
        {
            get
            {
                if (intensityCorrectionRt == null)
                {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionRt;
            }
        }


        /// <summary>
        /// Same array as IntensityFractionsWindow, loaded from the fractions file on first use.
        /// </summary>
        public float[] IntensityFractionWindow
        {
            get
            {
                if (IntensityFractionsWindow == null)
                {
                    ReadIntensityFractions();
                }
                return IntensityFractionsWindow;
            }
        }

        public float[] IntensityFractionTotal
        {
            get
            {
                if (IntensityFractionsTotal == null)
                {
                    ReadIntensityFractions();
                }
                return IntensityFractionsTotal;
            }
        }

        public float[] BasePeakFraction
        {
            get
            {
                if (BasePeakFractions == null)
                {
                    ReadIntensityFractions();
                }
                return BasePeakFractions;
            }
        }

        /// <summary>
        /// Reads all three below/remaining fractions from one file, and stays null if it is
        /// missing.
        /// </summary>
        public float[] FractionIntensityBelowPrecursor
        {
            get
            {
                if (FractionsIntensityBelowPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsIntensityBelowPrecursor;
            }
        }

        public float[] FractionPeakBelowPrecursor
        {
            get
            {
                if (FractionsPeakBelowPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsPeakBelowPrecursor;
            }
        }

        public float[] FractionIntensityRemainPrecursor
        {
            get
            {
                if (FractionsIntensityRemainPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsIntensityRemainPrecursor;
            }
        }

        /// <summary>
        /// Precursor arrays load together from one file, so any of these getters fills all five.
        /// </summary>
        public int[] PrecursorFullScanNumber
        {
            get
            {
                if (PrecursorFullScanNumbers == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorFullScanNumbers;
            }
        }

        public float[] PrecursorIntensity
        {
            get
            {
                if (PrecursorIntensities == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorIntensities;
            }
        }

        public float[] PrecursorApexFraction
        {
            get
            {
                if (PrecursorApexFractions == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexFractions;
            }
        }

        public int[] PrecursorApexOffset
        {
            get
            {
                if (PrecursorApexOffsets == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsets;
            }
        }

        public float[] PrecursorApexOffsetTime
        {
            get
            {
                if (PrecursorApexOffsetsTime == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsetsTime;
            }
        }

        /// <summary>
        /// Seeks the shared full-scan reader to the record's offset and builds a Peak from there.
        /// The reader stays open for the next call.
        /// </summary>
        public Peak GetPeak(int index)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            // FilePos must be loaded. An index outside it throws before anything is read.
            dataReader.BaseStream.Seek(FilePos[index], SeekOrigin.Begin);
            return new Peak(dataReader);
        }

        /// <summary>
        /// indices in peaks dictionary are array indices of peaklist not unique id 
        /// </summary>
        public Dictionary<int, Peak> GetPeaks(HashSet<int> indices)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            // Reads the file from the start and parses every peak in order, so record i is taken
            // as peak i. All peaks are parsed, but only those in indices are kept.
            dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            Dictionary<int, Peak> result = new Dictionary<int, Peak>();
            // FilePos.Length sets how many records are read, so FilePos must be loaded even though
            // its offsets are not used here.
            for (int index = 0; index < FilePos.Length; index++)
            {
                Peak peak = new Peak(dataReader);
                if (indices.Contains(index))
                {
                    result.Add(index, peak);
                }
            }
            return result;
        }


        /// <summary>
        /// SIM single-peak read through the shared SIM reader, positioned by FilePosSim.
        /// </summary>
        public Peak GetPeakSim(int index)
        {
            if (dataReaderSim == null)
            {
                InitReaderSim();
            }
            dataReaderSim.BaseStream.Seek(FilePosSim[index], SeekOrigin.Begin);
            return new Peak(dataReaderSim);
        }

        /// <summary>
        /// AIF single-peak read through the shared AIF reader, positioned by FilePosAif.
        /// </summary>
        public Peak GetPeakAif(int index)
        {
            if (dataReaderAif == null)
            {
                InitReaderAif();
            }
            dataReaderAif.BaseStream.Seek(FilePosAif[index], SeekOrigin.Begin);
            return new Peak(dataReaderAif);
        }

        /// <summary>
        /// Convenience overload that drops the FWHM and forwards to the full overload.
        /// </summary>
        public double GetMz(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity)
        {
            float fwhm;
            return GetMz(peakIndex, out npoints, out fwhm, out firstScanInd, out lastScanInd, intensity);
        }

        /// <summary>
        /// Leaves p undisposed, unlike the GetMz(Peak) overload, so the caller keeps ownership.
        /// </summary>
        public double GetMzNodispose(Peak p, out int npoints, double intensity)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzNodispose(p, out npoints, out fwhm, out firstScanInd, out lastScanInd, intensity);
        }


        /// <summary>
        /// Reads peak peakIndex and reports its point count, FWHM and scan range. It then averages
        /// the peak's m/z through the current calibration fields and the given intensity, and
        /// disposes the Peak. Calibration is not loaded here, so whatever is currently loaded
        /// applies; the internal GetMz(int, double) loads it first.
        /// </summary>
        public double GetMz(int peakIndex, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd, double intensity)
        {
            Peak p = GetPeak(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            // The intensity argument, not the peak's own, goes to CalcAverageMz for the
            // intensity-dependent part, along with the splines and the ppm flag.
            double result = p.CalcAverageMz(mzDependentCalibration, intensDependentCalibration, massRecalibrationInPpm,
                                            intensity);
            p.Dispose();
            return result;
        }

        /// <summary>
        /// Disposes the Peak passed in, so the caller must not use p afterwards.
        /// </summary>
        public double GetMz(Peak p, out int npoints, out float fwhm, double intensity)
        {
            fwhm = p.Fwhm;
            npoints = p.Count;
            double result = p.CalcAverageMz(mzDependentCalibration, intensDependentCalibration, massRecalibrationInPpm,
                                            intensity);
            p.Dispose();
            return result;
        }


        /// <summary>
        /// Same result as GetMz(Peak) but leaves p alive for the caller.
        /// </summary>
        public double GetMzNodispose(Peak p, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd, double intensity)
        {
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double result = p.CalcAverageMz(mzDependentCalibration, intensDependentCalibration, massRecalibrationInPpm,
                                            intensity);
            return result;
        }

        /// <summary>
        /// SIM m/z. It uses the same calibration fields as full-scan peaks and disposes the peak it
        /// reads.
        /// </summary>
        public double GetMzSim(int peakIndex, out int npoints, double intensity)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzSim(peakIndex, out npoints, out fwhm, out firstScanInd, out lastScanInd, intensity);
        }

        public double GetMzSim(int peakIndex, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd, double intensity)
        {
            Peak p = GetPeakSim(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double result = p.CalcAverageMz(mzDependentCalibration, intensDependentCalibration, massRecalibrationInPpm, intensity);
            p.Dispose();
            return result;
        }

        /// <summary>
        /// AIF m/z through the same calibration fields; calibration is not loaded here.
        /// </summary>
        public double GetMzAif(int peakIndex, out int npoints, double intensity)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzAif(peakIndex, out npoints, out fwhm, out firstScanInd, out lastScanInd, intensity);
        }
        public double GetMzAif(int peakIndex, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd, double intensity)
        {
            Peak p = GetPeakAif(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double result = p.CalcAverageMz(mzDependentCalibration, intensDependentCalibration, massRecalibrationInPpm, intensity);
            p.Dispose();
            return result;
        }

        /// <summary>
        /// Makes sure calibration is loaded before averaging. If the calibration file is missing,
        /// mzDependentCalibration stays null and is passed on as null.
        /// </summary>
        internal double GetMz(int peakIndex, double intensity)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            int npoints, firstScanInd, lastScanInd;
            return GetMz(peakIndex, out npoints, out firstScanInd, out lastScanInd, intensity);
        }

        /// <summary>
        /// SIM entry point that loads calibration first when the splines are null.
        /// </summary>
        internal double GetMzSim(int peakIndex, double intensity)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            int npoints;
            return GetMzSim(peakIndex, out npoints, intensity);
        }

        /// <summary>
        /// AIF entry point that loads calibration first when the splines are null.
        /// </summary>
        internal double GetMzAif(int peakIndex, double intensity)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            int npoints;
            return GetMzAif(peakIndex, out npoints, intensity);
        }

        /// <summary>
        /// Sets every output to a not-available value (-1, NaN, 0) first, so an absent file or an
        /// out-of-range index returns those values unchanged.
        /// </summary>
        public void GetMs2PrecursorData(int ind, out int fullScanNumber, out float intensity, out float apexFraction, out int apexOffset, out float apexOffsetTime)
        {
            fullScanNumber = -1;
            intensity = float.NaN;
            apexFraction = float.NaN;
            apexOffset = 0;
            apexOffsetTime = float.NaN;

            if (PrecursorIntensities == null)
            {
                ReadPrecursorData();
            }
            if (PrecursorIntensities == null)
            {
                return;
            }
            // Only PrecursorIntensities is bounds-checked. The other four arrays are read at the
            // same index and are expected to share its length.
            if (ind < 0 || ind >= PrecursorIntensities.Length)
            {
                return;
            }

            fullScanNumber = PrecursorFullScanNumbers[ind];
            intensity = PrecursorIntensities[ind];
            apexFraction = PrecursorApexFractions[ind];
            apexOffset = PrecursorApexOffsets[ind];
            apexOffsetTime = PrecursorApexOffsetsTime[ind];
        }

        /// <summary>
        /// Returns a histogram of multiplet charges with slots 0 to maxCharge. Every multiplet's
        /// charge must be at most maxCharge, or the increment throws.
        /// </summary>
        internal int[] GetMultipletCountByCharge(int maxCharge)
        {
            if (Multiplets == null)
            {
                ReadMultiplets();
            }
            int[] result = new int[maxCharge + 1];
            for (int i = 0; i < Multiplets.Length; i++)
            {
                result[GetMultipletCharge(i)]++;
            }
            return result;
        }

        /// <summary>
        /// Negative indices, such as -1 slots in a multiplet, give null. Other indices go to the
        /// array directly.
        /// </summary>
        public IsotopeCluster GetIsotopeCluster(int index)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            return index < 0 ? null : IsotopeClusters[index];
        }

        public IsotopeCluster GetIsotopeClusterSim(int index)
        {
            if (IsotopeClustersSim == null)
            {
                ReadIsotopeClustersSim();
            }
            return index < 0 ? null : IsotopeClustersSim[index];
        }

        public IsotopeCluster GetIsotopeClusterAif(int index)
        {
            if (IsotopeClustersAif == null)
            {
                ReadIsotopeClustersAif();
            }
            return index < 0 ? null : IsotopeClustersAif[index];
        }

        /// <summary>
        /// Opens the full-scan data file. The reader is then shared until DisposeDataReaders,
        /// CorrectMasses, CalcCalibrationMatrix or Dispose closes it.
        /// </summary>
        private void InitReader()
        {
            dataReader = FileUtils.GetBinaryReader(dataPath);
        }

        private void InitReaderSim()
        {
            dataReaderSim = FileUtils.GetBinaryReader(dataPathSim);
        }

        private void InitReaderAif()
        {
            dataReaderAif = FileUtils.GetBinaryReader(dataPathAif);
        }

        /// <summary>
        /// Leaves version null when the file is missing, so the Version getter tries again on the
        /// next access.
        /// </summary>
        private void ReadVersion()
        {
            if (!File.Exists(versionPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(versionPath);
            version = reader.ReadString();
            reader.Close();
        }

        /// <summary>
        /// The file is a count, then for each peak a length followed by that many Int32 MS2
        /// indices. A missing file leaves MsmsMatches unchanged.
        /// </summary>
        internal void ReadMsmsMatches()
        {
            if (!File.Exists(msmsMatchesPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(msmsMatchesPath);
            // The file's count overwrites peakCount, so afterwards PeakCount reports the number of
            // match entries.
            peakCount = reader.ReadInt32();
            MsmsMatches = new int[peakCount][];
            for (int i = 0; i < peakCount; i++)
            {
                int len = reader.ReadInt32();
                // Length 0 leaves the entry null, so callers test for null rather than for an
                // empty array.
                if (len > 0)
                {
                    var l = new int[len];
                    for (int j = 0; j < len; ++j)
                    {
                        l[j] = reader.ReadInt32();
                    }
                    MsmsMatches[i] = l;
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Two sections of count entries each: the MS2 index lists, then the precursor byte lists.
        /// </summary>
        internal void ReadMsmsMatchesMulti()
        {
            if (!File.Exists(msmsMatchesMultiPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(msmsMatchesMultiPath);
            int count = reader.ReadInt32();
            MsmsMatchesMultiplet = new int[count][];
            for (int i = 0; i < count; i++)
            {
                int len = reader.ReadInt32();
                if (len > 0)
                {
                    var l = new int[len];
                    for (int j = 0; j < len; ++j)
                    {
                        l[j] = reader.ReadInt32();
                    }
                    MsmsMatchesMultiplet[i] = l;
                }
            }
            // The byte section has no count of its own and reuses the count from the head of the
            // file.
            MsmsMatchesMultipletPrec = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                int len = reader.ReadInt32();
                if (len > 0)
                {
                    var l = new byte[len];
                    for (int j = 0; j < len; ++j)
                    {
                        l[j] = reader.ReadByte();
                    }
                    MsmsMatchesMultipletPrec[i] = l;
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Writes the layout ReadMsmsMatchesMulti expects, so null and empty entries both become
        /// length 0 and read back as null. MsmsMatchesMultipletPrec must match MsmsMatchesMultiplet
        /// in length, since no second count is written.
        /// </summary>
        public void WriteMsmsMatchesMulti()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(msmsMatchesMultiPath);
            writer.Write(MsmsMatchesMultiplet.Length);
            foreach (int[] entry in MsmsMatchesMultiplet)
            {
                // An empty array and null are both stored as 0.
                if (entry == null || entry.Length == 0)
                {
                    writer.Write(0);
                }
                else
                {
                    writer.Write(entry.Length);
                    foreach (int i in entry)
                    {
                        writer.Write(i);
                    }
                }
            }
            foreach (byte[] entry in MsmsMatchesMultipletPrec)
            {
                if (entry == null || entry.Length == 0)
                {
                    writer.Write(0);
                }
                else
                {
                    writer.Write(entry.Length);
                    foreach (byte i in entry)
                    {
                        writer.Write(i);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Same layout as the full-scan match file, read into MsmsMatchesSim; the SIM count does
        /// not touch peakCountSim.
        /// </summary>
        internal void ReadMsmsMatchesSim()
        {
            if (!File.Exists(msmsMatchesPathSim))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(msmsMatchesPathSim);
            int count = reader.ReadInt32();
            MsmsMatchesSim = new int[count][];
            for (int i = 0; i < count; i++)
            {
                int len = reader.ReadInt32();
                if (len > 0)
                {
                    var l = new int[len];
                    for (int j = 0; j < len; ++j)
                    {
                        l[j] = reader.ReadInt32();
                    }
                    MsmsMatchesSim[i] = l;
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Layout: entry count, then per entry a scan number and a 2-D Int32 array read with
        /// FileUtils.Read2DInt32Array. A missing file leaves the map null, which the lookup methods
        /// treat as having no data.
        /// </summary>
        internal void ReadScanInfoMulti()
        {
            if (!File.Exists(scanInfoPathMulti))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathMulti);
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[][]>();
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int key = reader.ReadInt32();
                int[][] len = FileUtils.Read2DInt32Array(reader);
                msmsScanNumberToMultipletInfo.Add(key, len);
            }
            reader.Close();
        }

        /// <summary>
        /// Inverse of ReadScanInfoMulti. The map must already be built by SetMsmsPeakMatches or
        /// read from file, because its Count is read first.
        /// </summary>
        public void WriteScanInfoMulti()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathMulti);
            writer.Write(msmsScanNumberToMultipletInfo.Count);
            // Keys come from a dictionary, so none repeats and Add on reading cannot fail for a
            // file written here.
            foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToMultipletInfo))
            {
                writer.Write(key);
                FileUtils.Write(msmsScanNumberToMultipletInfo[key], writer);
            }
            writer.Close();
        }

        private void ReadScanInfoMultiSim()
        {
            if (!File.Exists(scanInfoPathMultiSim))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathMultiSim);
            msmsScanNumberToMultipletInfoSim = new Dictionary<int, int[][]>();
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int key = reader.ReadInt32();
                int[][] len = FileUtils.Read2DInt32Array(reader);
                msmsScanNumberToMultipletInfoSim.Add(key, len);
            }
            reader.Close();
        }

        public void WriteScanInfoMultiSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathMultiSim);
            writer.Write(msmsScanNumberToMultipletInfoSim.Count);
            foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToMultipletInfoSim))
            {
                writer.Write(key);
                FileUtils.Write(msmsScanNumberToMultipletInfoSim[key], writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Reads the scan-to-cluster map: a count, then per entry a scan number and an Int32 array.
        /// </summary>
        private void ReadScanInfoIso()
        {
            if (!File.Exists(scanInfoPathIso))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathIso);
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int[]>();
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int key = reader.ReadInt32();
                int[] len = FileUtils.ReadInt32Array(reader);
                msmsScanNumberToIsotopeIndex.Add(key, len);
            }
            reader.Close();
        }

        /// <summary>
        /// Writes the scan-to-cluster map in the layout ReadScanInfoIso reads.
        /// </summary>
        public void WriteScanInfoIso()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathIso);
            writer.Write(msmsScanNumberToIsotopeIndex.Count);
            foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToIsotopeIndex))
            {
                writer.Write(key);
                int[] sa = msmsScanNumberToIsotopeIndex[key];
                FileUtils.Write(sa, writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Reads the scan-to-peak map. A missing file leaves it null for the lookups.
        /// </summary>
        private void ReadScanInfoPeak()
        {
            if (!File.Exists(scanInfoPathPeak))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathPeak);
            msmsScanNumberToPeakIndex = new Dictionary<int, int[]>();
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int key = reader.ReadInt32();
                int[] len = FileUtils.ReadInt32Array(reader);
                msmsScanNumberToPeakIndex.Add(key, len);
            }
            reader.Close();
        }

        /// <summary>
        /// Writes the scan-to-peak map in the same count-key-array layout.
        /// </summary>
        public void WriteScanInfoPeak()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathPeak);
            writer.Write(msmsScanNumberToPeakIndex.Count);
            foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToPeakIndex))
            {
                writer.Write(key);
                int[] sa = msmsScanNumberToPeakIndex[key];
                FileUtils.Write(sa, writer);
            }
            writer.Close();
        }

        /// <summary>
        /// SIM scan-to-peak map reader, with the same layout as the full-scan one.
        /// </summary>
        private void ReadScanInfoPeakSim()
        {
            if (!File.Exists(scanInfoPathPeakSim))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathPeakSim);
            msmsScanNumberToPeakIndexSim = new Dictionary<int, int[]>();
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int key = reader.ReadInt32();
                int[] len = FileUtils.ReadInt32Array(reader);
                msmsScanNumberToPeakIndexSim.Add(key, len);
            }
            reader.Close();
        }

        public void WriteScanInfoPeakSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathPeakSim);
            writer.Write(msmsScanNumberToPeakIndexSim.Count);
            foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToPeakIndexSim))
            {
                writer.Write(key);
                int[] sa = msmsScanNumberToPeakIndexSim[key];
                FileUtils.Write(sa, writer);
            }
            writer.Close();
        }

        /// <summary>
        /// SIM scan-to-cluster map reader. A missing file leaves the map null.
        /// </summary>
        private void ReadScanInfoIsoSim()
        {
            if (!File.Exists(scanInfoPathIsoSim))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathIsoSim);
            msmsScanNumberToIsotopeIndexSim = new Dictionary<int, int[]>();
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int key = reader.ReadInt32();
                int[] len = FileUtils.ReadInt32Array(reader);
                msmsScanNumberToIsotopeIndexSim.Add(key, len);
            }
            reader.Close();
        }

        public void WriteScanInfoIsoSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathIsoSim);
            writer.Write(msmsScanNumberToIsotopeIndexSim.Count);
            foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToIsotopeIndexSim))
            {
                writer.Write(key);
                int[] sa = msmsScanNumberToIsotopeIndexSim[key];
                FileUtils.Write(sa, writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Reads four length-prefixed float arrays in the order ms1Rt, ms2Rt, ms1RtCorrected,
        /// ms2RtCorrected, the same order WriteMzrtInfo uses. A missing file leaves all four as
        /// they were.
        /// </summary>
        private void ReadMzrtInfo()
        {
            if (!File.Exists(mzrtInfoPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(mzrtInfoPath);
            int l = reader.ReadInt32();
            ms1Rt = new float[l];
            for (int ms1RtInd = 0; ms1RtInd < ms1Rt.Length; ms1RtInd++)
            {
                ms1Rt[ms1RtInd] = reader.ReadSingle();
            }
            l = reader.ReadInt32();
            ms2Rt = new float[l];
            for (int ms2RtInd = 0; ms2RtInd < ms2Rt.Length; ms2RtInd++)
            {
                ms2Rt[ms2RtInd] = reader.ReadSingle();
            }
            l = reader.ReadInt32();
            ms1RtCorrected = new float[l];
            for (int ms1RtCorrectedInd = 0; ms1RtCorrectedInd < ms1RtCorrected.Length; ms1RtCorrectedInd++)
            {
                ms1RtCorrected[ms1RtCorrectedInd] = reader.ReadSingle();
            }
            l = reader.ReadInt32();
            ms2RtCorrected = new float[l];
            for (int ms2RtCorrectedInd = 0; ms2RtCorrectedInd < ms2RtCorrected.Length; ms2RtCorrectedInd++)
            {
                ms2RtCorrected[ms2RtCorrectedInd] = reader.ReadSingle();
            }
            reader.Close();
        }

        /// <summary>
        /// Parses an index file: an Int32 count, then per peak a 36-byte record with a double
        /// center m/z, an Int64 file offset, an Int32, three floats (intensity, min time, max time)
        /// and one more float. The two unused fields are read only to move the stream to the next
        /// record.
        /// </summary>
        public static void ReadData(out double[] centerMassArray, out long[] filePosArray, out float[] intensityArray, out float[] minTimeArray, out float[] maxTimeArray, string filename)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            // The Int32 at the head sizes all five output arrays.
            int rawLen = reader.ReadInt32();
            centerMassArray = new double[rawLen];
            filePosArray = new long[rawLen];
            intensityArray = new float[rawLen];
            minTimeArray = new float[rawLen];
            maxTimeArray = new float[rawLen];

            for (int i = 0; i < rawLen; i++)
            {
                centerMassArray[i] = reader.ReadDouble();
                filePosArray[i] = reader.ReadInt64();
                reader.ReadInt32(); // peak.Length
                intensityArray[i] = reader.ReadSingle();
                minTimeArray[i] = reader.ReadSingle();
                maxTimeArray[i] = reader.ReadSingle();
                reader.ReadSingle(); // dm
            }
            reader.Close();
        }

        /// <summary>
        /// Loads the full-scan index file and fills the five parallel arrays from it.
        /// </summary>
        internal void SetIndexData()
        {
            double[] centerMassArray;
            float[] intensityArray;
            float[] minTimeArray, maxTimeArray;
            long[] filePosArray;
            string filename = basePath + Filenames.Suffix.PeaksI;
            ReadData(out centerMassArray, out filePosArray, out intensityArray, out minTimeArray, out maxTimeArray, filename);
            // peakCount is set directly, so PeakCount no longer needs the count file.
            peakCount = centerMassArray.Length;
            CenterMz = centerMassArray;
            Intensities = intensityArray;
            MinTimes = minTimeArray;
            MaxTimes = maxTimeArray;
            FilePos = filePosArray;
        }


        /// <summary>
        /// SIM counterpart, which also sets peakCountSim from the index file.
        /// </summary>
        internal void SetIndexDataSim()
        {
            double[] centerMassArray;
            float[] intensityArray;
            float[] minTimeArray, maxTimeArray;
            long[] filePosArray;
            string filename = basePath + Filenames.Suffix.PeaksSimI;
            ReadData(out centerMassArray, out filePosArray, out intensityArray, out minTimeArray, out maxTimeArray, filename);
            peakCountSim = centerMassArray.Length;
            CenterMzSim = centerMassArray;
            IntensitiesSim = intensityArray;
            MinTimesSim = minTimeArray;
            MaxTimesSim = maxTimeArray;
            FilePosSim = filePosArray;

        }

        /// <summary>
        /// AIF counterpart, which also sets peakCountAif from the index file.
        /// </summary>
        internal void SetIndexDataAif()
        {
            double[] centerMassArray;
            float[] intensityArray;
            float[] minTimeArray, maxTimeArray;
            long[] filePosArray;
            string filename = basePath + Filenames.Suffix.PeaksFullI;
            ReadData(out centerMassArray, out filePosArray, out intensityArray, out minTimeArray, out maxTimeArray, filename);
            peakCountAif = centerMassArray.Length;
            CenterMzAif = centerMassArray;
            IntensitiesAif = intensityArray;
            MinTimesAif = minTimeArray;
            MaxTimesAif = maxTimeArray;
            FilePosAif = filePosArray;
        }

        /// <summary>
        /// Writes the length, then one Int32 per AIF peak; ReadAifParents reads the same layout.
        /// </summary>
        public void WriteAifParent()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(aifParentPath);
            writer.Write(aifParentMultipletInds.Length);
            foreach (int t in aifParentMultipletInds)
            {
                writer.Write(t);
            }
            writer.Close();
        }

        /// <summary>
        /// version must be non-null, because BinaryWriter.Write(string) rejects null.
        /// </summary>
        public void WriteVersion()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(versionPath);
            writer.Write(version);
            writer.Close();
        }

        /// <summary>
        /// Writes the count, then per peak a length and its MS2 indices; ReadMsmsMatches mirrors
        /// this.
        /// </summary>
        public void WriteMsmsMatches()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(msmsMatchesPath);
            writer.Write(MsmsMatches.Length);
            foreach (int[] entry in MsmsMatches)
            {
                // Null entries are stored as length 0, and a non-null empty array also ends up as
                // length 0 because its loop writes nothing.
                if (entry == null)
                {
                    writer.Write(0);
                }
                else
                {
                    writer.Write(entry.Length);
                    foreach (int i in entry)
                    {
                        writer.Write(i);
                    }
                }
            }
            writer.Close();
        }

        public void WriteMsmsMatchesSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(msmsMatchesPathSim);
            writer.Write(MsmsMatchesSim.Length);
            foreach (int[] entry in MsmsMatchesSim)
            {
                if (entry == null)
                {
                    writer.Write(0);
                }
                else
                {
                    writer.Write(entry.Length);
                    foreach (int i in entry)
                    {
                        writer.Write(i);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Three arrays in window, total, base-peak order, matching ReadIntensityFractions.
        /// </summary>
        public void WriteIntensityFractions()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(intensityFractionPath);
            FileUtils.Write(IntensityFractionsWindow, writer);
            FileUtils.Write(IntensityFractionsTotal, writer);
            FileUtils.Write(BasePeakFractions, writer);
            writer.Close();
        }

        /// <summary>
        /// Three arrays in the order ReadRemainPrecursorFractions reads them: peak below, intensity
        /// below, intensity remaining.
        /// </summary>
        public void WriteRemainPrecursorPercentage()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(remainPrecursorFractionPath);
            FileUtils.Write(FractionsPeakBelowPrecursor, writer);
            FileUtils.Write(FractionsIntensityBelowPrecursor, writer);
            FileUtils.Write(FractionsIntensityRemainPrecursor, writer);
            writer.Close();
        }

        /// <summary>
        /// Five arrays in the order ReadPrecursorData reads them; all must be set.
        /// </summary>
        public void WritePrecursorData()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(precursorDataPath);
            FileUtils.Write(PrecursorFullScanNumbers, writer);
            FileUtils.Write(PrecursorIntensities, writer);
            FileUtils.Write(PrecursorApexFractions, writer);
            FileUtils.Write(PrecursorApexOffsets, writer);
            FileUtils.Write(PrecursorApexOffsetsTime, writer);
            writer.Close();
        }

        /// <summary>
        /// Three sections, each a count followed by a key and a serialized interpolator per entry.
        /// ReadQuartiles reads them in the same 10, 20, 21 order, so reordering one side breaks the
        /// other.
        /// </summary>
        public void WriteQuartiles()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(quartilePath);
            writer.Write(Medians10.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians10)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Write(Medians20.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians20)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Write(Medians21.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians21)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// AIF quartile file with the same three-section layout.
        /// </summary>
        public void WriteQuartilesAif()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(quartilePathAif);
            writer.Write(Medians10Aif.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians10Aif)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Write(Medians20Aif.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians20Aif)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Write(Medians21Aif.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians21Aif)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Close();
        }

        public void WriteQuartilesSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(quartilePathSim);
            writer.Write(Medians10Sim.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians10Sim)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Write(Medians20Sim.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians20Sim)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Write(Medians21Sim.Count);
            foreach (KeyValuePair<int, LinearInterpolator> p in Medians21Sim)
            {
                writer.Write(p.Key);
                p.Value.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Rebuilds all three dictionaries from the file, so one call fills Medians10, Medians20
        /// and Medians21.
        /// </summary>
        private void ReadQuartiles()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(quartilePath);

            int l = reader.ReadInt32();
            Medians10 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < l; i++)
            {
                int ind = reader.ReadInt32();
                LinearInterpolator li = new LinearInterpolator(reader);
                Medians10.Add(ind, li);
            }

            l = reader.ReadInt32();
            Medians20 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < l; i++)
            {
                int ind = reader.ReadInt32();
                LinearInterpolator li = new LinearInterpolator(reader);
                Medians20.Add(ind, li);
            }

            l = reader.ReadInt32();
            Medians21 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < l; i++)
            {
                int ind = reader.ReadInt32();
                LinearInterpolator li = new LinearInterpolator(reader);
                Medians21.Add(ind, li);
            }

            reader.Close();
        }

        /// <summary>
        /// AIF version, filling the three AIF median dictionaries from one file.
        /// </summary>
        private void ReadQuartilesAif()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(quartilePathAif);

            int l = reader.ReadInt32();
            Medians10Aif = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < l; i++)
            {
                int ind = reader.ReadInt32();
                LinearInterpolator li = new LinearInterpolator(reader);
                Medians10Aif.Add(ind, li);
            }

            l = reader.ReadInt32();
            Medians20Aif = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < l; i++)
            {
                int ind = reader.ReadInt32();
                LinearInterpolator li = new LinearInterpolator(reader);
                Medians20Aif.Add(ind, li);
            }

            l = reader.ReadInt32();
            Medians21Aif = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < l; i++)
            {
                int ind = reader.ReadInt32();
                LinearInterpolator li = new LinearInterpolator(reader);
                Medians21Aif.Add(ind, li);
            }

            reader.Close();
        }

        /// <summary>
        /// Reads the AIF parent array written by WriteAifParent.
        /// </summary>
        internal void ReadAifParents()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(aifParentPath);
            int l = reader.ReadInt32();
            aifParentMultipletInds = new int[l];
            for (int i = 0; i < aifParentMultipletInds.Length; i++)
            {
                aifParentMultipletInds[i] = reader.ReadInt32();
            }
            reader.Close();
        }

        /// <summary>
        /// Replaces all three fraction arrays at once, in the order WriteIntensityFractions wrote
        /// them.
        /// </summary>
        internal void ReadIntensityFractions()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(intensityFractionPath);
            IntensityFractionsWindow = reader.ReadFloatArray();
            IntensityFractionsTotal = reader.ReadFloatArray();
            BasePeakFractions = reader.ReadFloatArray();
            reader.Close();
        }

        /// <summary>
        /// Returns without change when the file is missing, which leaves the getters returning
        /// null.
        /// </summary>
        internal void ReadRemainPrecursorFractions()
        {
            if (!File.Exists(remainPrecursorFractionPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(remainPrecursorFractionPath);
            FractionsPeakBelowPrecursor = reader.ReadFloatArray();
            FractionsIntensityBelowPrecursor = reader.ReadFloatArray();
            FractionsIntensityRemainPrecursor = reader.ReadFloatArray();
            reader.Close();
        }

        /// <summary>
        /// A missing file leaves all five precursor arrays null, so GetMs2PrecursorData returns its
        /// defaults.
        /// </summary>
        internal void ReadPrecursorData()
        {
            if (!File.Exists(precursorDataPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(precursorDataPath);
            PrecursorFullScanNumbers = reader.ReadInt32Array();
            PrecursorIntensities = reader.ReadFloatArray();
            PrecursorApexFractions = reader.ReadFloatArray();
            PrecursorApexOffsets = reader.ReadInt32Array();
            PrecursorApexOffsetsTime = reader.ReadFloatArray();
            reader.Close();
        }

        /// <summary>
        /// All four time arrays must be set, for example by SetRawInfo, before writing.
        /// </summary>
        public void WriteMzrtInfo()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(mzrtInfoPath);
            writer.Write(ms1Rt.Length);
            foreach (float f in ms1Rt)
            {
                writer.Write(f);
            }
            writer.Write(ms2Rt.Length);
            foreach (float f in ms2Rt)
            {
                writer.Write(f);
            }
            writer.Write(ms1RtCorrected.Length);
            foreach (float f in ms1RtCorrected)
            {
                writer.Write(f);
            }
            writer.Write(ms2RtCorrected.Length);
            foreach (float f in ms2RtCorrected)
            {
                writer.Write(f);
            }
            writer.Close();
        }

        /// <summary>
        /// Returns indices of full-scan peaks whose elution interval overlaps the time range and
        /// whose center m/z, widened by 50 ppm on each side, overlaps the m/z range. With
        /// recalTimes set, each peak's stored times are first mapped through GetCalibratedRtFromRt.
        /// </summary>
        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax,
                                     double rtRangeMin, double rtRangeMax,
                                     bool recalTimes)
        {
            List<int> result = new List<int>();
            // PeakCount bounds the loop, so with no count (-1) no peak is tested. MinTimes,
            // MaxTimes and CenterMz must cover PeakCount entries.
            for (int i = 0; i < PeakCount; ++i)
            {
                float minTime = MinTimes[i];
                if (recalTimes)
                {
                    minTime = GetCalibratedRtFromRt(minTime);
                }
                float maxTime = MaxTimes[i];
                if (recalTimes)
                {
                    maxTime = GetCalibratedRtFromRt(maxTime);
                }
                // Strict comparisons: a peak that only touches the range edge, for example ending
                // exactly at rtRangeMin, is excluded.
                if (minTime >= rtRangeMax ||
                    maxTime <= rtRangeMin)
                {
                    continue;
                }
                // The factors widen the center by 50 ppm, so a center of 1000 counts as 999.95 to
                // 1000.05 and is kept for any mzRangeMin below 1000.05.
                if (CenterMz[i] * 0.99995 >= mzRangeMax ||
                    CenterMz[i] * 1.00005 <= mzRangeMin)
                {
                    continue;
                }
                result.Add(i);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Same test on the AIF arrays, with x as the m/z axis and y as the time axis.
        /// </summary>
        public int[] GetPeaksInRectangleAif(double xMin, double xMax,
                                            double yMin, double yMax,
                                            bool recalTimes)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < PeakCountAif; ++i)
            {
                float minTime = MinTimesAif[i];
                if (recalTimes)
                {
                    minTime = GetCalibratedRtFromRt(minTime);
                }
                float maxTime = MaxTimesAif[i];
                if (recalTimes)
                {
                    maxTime = GetCalibratedRtFromRt(maxTime);
                }
                if (minTime >= yMax ||
                    maxTime <= yMin)
                {
                    continue;
                }
                if (CenterMzAif[i] * 0.99995 >= xMax ||
                    CenterMzAif[i] * 1.00005 <= xMin)
                {
                    continue;
                }
                result.Add(i);
            }
            return result.ToArray();
        }


        /// <summary>
        /// Same test on the SIM arrays, with the same 50 ppm widening.
        /// </summary>
        public int[] GetPeaksInRectangleSim(double xMin, double xMax,
                                     double yMin, double yMax,
                                     bool recalTimes)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < PeakCountSim; ++i)
            {
                float minTime = MinTimesSim[i];
                if (recalTimes)
                {
                    minTime = GetCalibratedRtFromRt(minTime);
                }
                float maxTime = MaxTimesSim[i];
                if (recalTimes)
                {
                    maxTime = GetCalibratedRtFromRt(maxTime);
                }
                if (minTime >= yMax ||
                    maxTime <= yMin)
                {
                    continue;
                }

                if (CenterMzSim[i] * 0.99995 >= xMax ||
                    CenterMzSim[i] * 1.00005 <= xMin)
                {
                    continue;
                }
                result.Add(i);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Finds charged peak groups where all peaks stem from the same elution profile and are therefore thought to originate from
        /// the same analyte.
        /// </summary>
        /// <param name="param">Contains the isotope cluster detection parameters.</param>
        public void FindIsotopeClusters(GroupParams param, MsLib.Raw.RawFileLayer rawFile)
        {
            // Full-scan peaks use the configured isotope tolerance. Each call gets its variant's
            // data file and index file.
            DeIsotoping.FindIsotopeClusters(param, 1, new PeakListFullScan(this), dataPath, param.isotopeMatchTol, param.isotopeMatchTolInPpm, basePath + Filenames.Suffix.PeaksI);
            // The SIM pass fixes the tolerance at 2 in ppm instead of using the parameters.
            DeIsotoping.FindIsotopeClusters(param, 1, new PeakListSim(this), dataPathSim, 2, true, basePath + Filenames.Suffix.PeaksSimI);
            // AIF peaks are processed only for all-ion-fragmentation runs.
            if (param.lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                DeIsotoping.FindIsotopeClusters(param, 1, new PeakListAif(this), dataPathAif, param.isotopeMatchTol, param.isotopeMatchTolInPpm, basePath + Filenames.Suffix.PeaksFullI);
            }
            // The deisotoping passes can open this layer's readers, so all of them are closed once
            // every pass is done.
            DisposeDataReaders();
        }

        /// <summary>
        /// Closes and forgets each open reader. The next peak read of that variant reopens it
        /// through InitReader.
        /// </summary>
        private void DisposeDataReaders()
        {
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (dataReaderSim != null)
            {
                dataReaderSim.Close();
                dataReaderSim = null;
            }
            if (dataReaderAif != null)
            {
                dataReaderAif.Close();
                dataReaderAif = null;
            }
        }

        /// <summary>
        /// A null cluster array is first replaced by an empty one, so the file always starts with a
        /// count and reads back as an array.
        /// </summary>
        public void WriteIsotopeClusters()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(isotopeClusterPath);
            // The empty array also stays assigned, so IsotopeClusters is non-null after writing.
            if (IsotopeClusters == null)
            {
                IsotopeClusters = new Features.IsotopeCluster[0];
            }
            writer.Write(IsotopeClusters.Length);
            foreach (Features.IsotopeCluster ic in IsotopeClusters)
            {
                ic.Write(writer);
            }
            writer.Close();
        }

        public void WriteIsotopeClustersSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(isotopeClusterPathSim);
            if (IsotopeClustersSim == null)
            {
                IsotopeClustersSim = new Features.IsotopeCluster[0];
            }
            writer.Write(IsotopeClustersSim.Length);
            foreach (Features.IsotopeCluster ic in IsotopeClustersSim)
            {
                ic.Write(writer);
            }
            writer.Close();
        }

        public void WriteIsotopeClustersAif()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(isotopeClusterPathAif);
            if (IsotopeClustersAif == null)
            {
                IsotopeClustersAif = new Features.IsotopeCluster[0];
            }
            writer.Write(IsotopeClustersAif.Length);
            foreach (Features.IsotopeCluster ic in IsotopeClustersAif)
            {
                ic.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Writes the multiplet count and then each multiplet, in the layout ReadMultiplets reads.
        /// </summary>
        public void WriteMultiplets()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(multipletPath);
            if (Multiplets == null)
            {
                Multiplets = new Multiplet[0];
            }
            writer.Write(Multiplets.Length);
            foreach (Multiplet sc in Multiplets)
            {
                sc.Write(writer);
            }
            writer.Close();
        }

        public void WriteMultipletsAif()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(multipletPathAif);
            if (MultipletsAif == null)
            {
                MultipletsAif = new Multiplet[0];
            }
            writer.Write(MultipletsAif.Length);
            foreach (Multiplet sc in MultipletsAif)
            {
                sc.Write(writer);
            }
            writer.Close();
        }

        public void WriteMultipletsSim()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(multipletPathSim);
            if (multipletsSim == null)
            {
                multipletsSim = new Multiplet[0];
            }
            writer.Write(multipletsSim.Length);
            foreach (Multiplet sc in multipletsSim)
            {
                sc.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// With no normalization loaded, a fresh AutocorrFitfunc(5) is written instead, so the file
        /// always exists and ReadMassErrorNorm always gets an object back.
        /// </summary>
        internal void WriteMassErrorNorm()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(massErrorNormPath);
            if (massErrorNormalization == null)
            {
                new AutocorrFitfunc(5).Write(writer);
            }
            else
            {
                massErrorNormalization.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Writes the count, then two Int32 per pair. chargePairs must be set and each pair must
        /// have at least two entries.
        /// </summary>
        public void WriteChargePairs()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(chargePairsPath);
            writer.Write(chargePairs.Length);
            foreach (int[] pair in chargePairs)
            {
                writer.Write(pair[0]);
                writer.Write(pair[1]);
            }
            writer.Close();
        }

        /// <summary>
        /// Writes the m/z then the retention-time interpolator. Both must be set, for example by
        /// CalcIntensityCorrection.
        /// </summary>
        public void WriteIntensityCorrection()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(intensityCorrectionsPath);
            intensityCorrectionMz.Write(writer);
            intensityCorrectionRt.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Layout: spline count and splines, scan-correction length and doubles, intensity
        /// interpolator, ppm flag. ReadCalibration reads the fields strictly in this order, and
        /// every field must be non-null.
        /// </summary>
        public void WriteCalibration()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(calibrationPath);
            writer.Write(mzDependentCalibration.Length);
            for (int i = 0; i < mzDependentCalibration.GetLength(0); i++)
            {
                mzDependentCalibration[i].Write(writer);
            }
            writer.Write(scanDependentCalibration.Length);
            foreach (double d in scanDependentCalibration)
            {
                writer.Write(d);
            }
            intensDependentCalibration.Write(writer);
            writer.Write(massRecalibrationInPpm);
            writer.Close();
        }

        /// <summary>
        /// Returns with every calibration field unchanged when the file is missing, so callers that
        /// test mzDependentCalibration for null may call this again and again.
        /// </summary>
        public void ReadCalibration()
        {
            if (!File.Exists(calibrationPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(calibrationPath);

            // mz
            int l = reader.ReadInt32();
            // One CubicSpline per m/z range, each reading its own data from the stream.
            mzDependentCalibration = new CubicSpline[l];
            for (int i = 0; i < l; i++)
            {
                mzDependentCalibration[i] = new CubicSpline(reader);
            }

            // scan
            int length = reader.ReadInt32();
            // The scan corrections follow as a length and that many doubles.
            scanDependentCalibration = new double[length];
            for (int i = 0; i < length; i++)
            {
                scanDependentCalibration[i] = reader.ReadDouble();
            }

            // intensity
            intensDependentCalibration = new LinearInterpolator(reader);

            massRecalibrationInPpm = reader.ReadBoolean();

            reader.Close();
        }

        /// <summary>
        /// Reads the count and then each cluster; this reader does not check that the file exists
        /// first.
        /// </summary>
        public void ReadIsotopeClusters()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(isotopeClusterPath);
            int l = reader.ReadInt32();
            IsotopeClusters = new Features.IsotopeCluster[l];
            for (int i = 0; i < l; i++)
            {
                IsotopeClusters[i] = new Features.IsotopeCluster(reader);
            }
            reader.Close();
        }

        public void ReadIsotopeClustersSim()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(isotopeClusterPathSim);
            int l = reader.ReadInt32();
            IsotopeClustersSim = new Features.IsotopeCluster[l];
            for (int i = 0; i < l; i++)
            {
                IsotopeClustersSim[i] = new Features.IsotopeCluster(reader);
            }
            reader.Close();
        }

        public void ReadIsotopeClustersAif()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(isotopeClusterPathAif);
            int l = reader.ReadInt32();
            IsotopeClustersAif = new Features.IsotopeCluster[l];
            for (int i = 0; i < l; i++)
            {
                IsotopeClustersAif[i] = new Features.IsotopeCluster(reader);
            }
            reader.Close();
        }

        /// <summary>
        /// Loads the full-scan multiplets in the layout WriteMultiplets produces.
        /// </summary>
        internal void ReadMultiplets()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(multipletPath);
            int l = reader.ReadInt32();
            multiplets = new Multiplet[l];
            for (int i = 0; i < l; i++)
            {
                multiplets[i] = new Multiplet(reader);
            }
            reader.Close();
        }

        private void ReadMultipletsAif()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(multipletPathAif);
            int l = reader.ReadInt32();
            multipletsAif = new Multiplet[l];
            for (int i = 0; i < l; i++)
            {
                multipletsAif[i] = new Multiplet(reader);
            }
            reader.Close();
        }

        private void ReadMultipletsSim()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(multipletPathSim);
            int l = reader.ReadInt32();
            multipletsSim = new Multiplet[l];
            for (int i = 0; i < l; i++)
            {
                multipletsSim[i] = new Multiplet(reader);
            }
            reader.Close();
        }

        /// <summary>
        /// Leaves massErrorNormalization null when the file is missing, which the getter passes on.
        /// </summary>
        internal void ReadMassErrorNorm()
        {
            if (!File.Exists(massErrorNormPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(massErrorNormPath);

            massErrorNormalization = new AutocorrFitfunc(reader);

            reader.Close();
        }

        /// <summary>
        /// A missing file leaves chargePairs null and ChargePairs returns null.
        /// </summary>
        internal void ReadChargePairs()
        {
            if (!File.Exists(chargePairsPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(chargePairsPath);
            int l = reader.ReadInt32();
            chargePairs = new int[l][];
            for (int i = 0; i < chargePairs.Length; i++)
            {
                chargePairs[i] = new int[2];
                chargePairs[i][0] = reader.ReadInt32();
                chargePairs[i][1] = reader.ReadInt32();
            }
            reader.Close();
        }

        /// <summary>
        /// Loads both interpolators in the order WriteIntensityCorrection wrote them.
        /// </summary>
        internal void ReadIntensityCorrection()
        {
            if (!File.Exists(intensityCorrectionsPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(intensityCorrectionsPath);

            intensityCorrectionMz = new LinearInterpolator(reader);
            intensityCorrectionRt = new LinearInterpolator(reader);

            reader.Close();
        }

        /// <summary>
        /// Runs label assembly for full-scan and SIM peaks and, for AIF runs, for AIF peaks. Each
        /// run writes its own output under basePath1, which may differ from this layer's basePath.
        /// The SIM call passes true for the flag that the other two pass as false.
        /// </summary>
        public void FindLabelPartners(LcmsRunType lcmsRunType, BasicParams mqpar, GroupParams param, int maxTolerance, MsLib.Raw.RawFileLayer rawFile, string basePath1)
        {
            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFileFullScan(rawFile, param.minPeakLen), new PeakListFullScan(this), false, basePath1 + Filenames.Suffix.PeaksT2);
            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFileSim(rawFile), new PeakListSim(this), true, basePath1 + Filenames.Suffix.PeaksSimT2);
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFileAif(rawFile, param.minPeakLen), new PeakListAif(this), false, basePath1 + Filenames.Suffix.PeaksFullT2);
            }
        }

        /// <summary>
        /// Drops the point, scan and isotope counts and returns only the mass.
        /// </summary>
        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            int npoints, nscans, niso;
            return GetMassEstimate(isoClusterIndices, isoPatternStart, massShifts, out npoints, out nscans, out niso);
        }

        public double GetMassEstimateSim(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            int npoints;
            return GetMassEstimateSim(isoClusterIndices, isoPatternStart, massShifts, out npoints);
        }

        public double GetMassEstimateAif(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            int npoints;
            return GetMassEstimateAif(isoClusterIndices, isoPatternStart, massShifts, out npoints);
        }


        /// <summary>
        /// Estimates one cluster's neutral mass by treating it as a one-element multiplet with its
        /// own pattern start and no mass shift.
        /// </summary>
        public double GetMassEstimate(int isotopeIndex)
        {
            IsotopeCluster ic = GetIsotopeCluster(isotopeIndex);
            int[] isotopeClusterIndices = {isotopeIndex};
            // The cluster's own pattern start decides which members count as lying before the
            // monoisotope.
            int[] isotopePatternStart = {ic.IsotopePatternStart};
            double[] massShifts = {0};
            return GetMassEstimate(isotopeClusterIndices, isotopePatternStart, massShifts);
        }

        public double GetMassEstimateSim(int isotopeIndex)
        {
            IsotopeCluster ic = GetIsotopeClusterSim(isotopeIndex);
            int[] isotopeClusterIndices = { isotopeIndex };
            int[] isotopePatternStart = { ic.IsotopePatternStart };
            double[] massShifts = { 0 };
            return GetMassEstimateSim(isotopeClusterIndices, isotopePatternStart, massShifts);
        }

        public double GetMassEstimateAif(int isotopeIndex)
        {
            IsotopeCluster ic = GetIsotopeClusterAif(isotopeIndex);
            int[] isotopeClusterIndices = { isotopeIndex };
            int[] isotopePatternStart = { ic.IsotopePatternStart };
            double[] massShifts = { 0 };
            return GetMassEstimateAif(isotopeClusterIndices, isotopePatternStart, massShifts);
        }

        /// <summary>
        /// Loads calibration if needed, then combines the clusters' mass estimates.
        /// </summary>
        internal double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints, out int nscans, out int niso)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            return GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices, isoPatternStart, massShifts, out npoints, out nscans, out niso);
        }

        internal double GetMassEstimateSim(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            return GetFullIsotopePatternMassEstimateNoBootstrapSim(isoClusterIndices, isoPatternStart, massShifts, out npoints);
        }

        internal double GetMassEstimateAif(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            return GetFullIsotopePatternMassEstimateNoBootstrapAif(isoClusterIndices, isoPatternStart, massShifts, out npoints);
        }

        /// <summary>
        /// Intensity-weighted mean, over clusters, of cluster mass minus its shift. Example: masses
        /// 1000.0 and 1006.0, shifts 0 and 6.0, intensities 3 and 1 give (1000*3 + 1000*1)/4 =
        /// 1000. nscans spans from the earliest first scan to the latest last scan. If every slot
        /// is negative, the divisor is 0 and the double division yields NaN.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts,
                                                                   out int npoints, out int nscans, out int niso)
        {
            npoints = 0;
            niso = 0;
            double result = 0;
            double normalizationFactor = 0;
            int minScanInd = int.MaxValue;
            int maxScanInd = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                // Negative cluster slots are skipped and add nothing to the weights.
                if (isoClusterIndices[i] < 0)
                {
                    continue;
                }
                double mass = GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices[i], isotopePatternStart[i],
                                                                          out double inten, out int n, out int firstScanInd, out int lastScanInd, out int numberIso);
                minScanInd = Math.Min(minScanInd, firstScanInd);
                maxScanInd = Math.Max(maxScanInd, lastScanInd);
                // Subtracting the shift brings each label state back to the common base mass
                // before averaging.
                result += (mass - massShifts[i]) * inten;
                normalizationFactor += inten;
                npoints += n;
                niso += numberIso;
            }
            nscans = maxScanInd - minScanInd + 1;
            return result / normalizationFactor;
        }

        private double GetFullIsotopePatternMassEstimateNoBootstrapSim(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, out int npoints)
        {
            npoints = 0;
            double result = 0;
            double normalizationFactor = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                {
                    continue;
                }
                double mass = GetFullIsotopePatternMassEstimateNoBootstrapSim(isoClusterIndices[i], isotopePatternStart[i], out double inten, out int n);
                result += (mass - massShifts[i]) * inten;
                normalizationFactor += inten;
                npoints += n;
            }
            return result / normalizationFactor;
        }

        private double GetFullIsotopePatternMassEstimateNoBootstrapAif(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, out int npoints)
        {
            npoints = 0;
            double result = 0;
            double normalizationFactor = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                {
                    continue;
                }
                double mass = GetFullIsotopePatternMassEstimateNoBootstrapAif(isoClusterIndices[i], isotopePatternStart[i], out double inten, out int n);
                result += (mass - massShifts[i]) * inten;
                normalizationFactor += inten;
                npoints += n;
            }
            return result / normalizationFactor;
        }



        /// <summary>
        /// Turns each member peak into a neutral monoisotopic mass estimate and averages them by
        /// peak intensity. Position p = i + isotopePatternStart is the peak's isotope number: mass
        /// = (mz - proton) * charge, minus MolUtil's average difference to the monoisotope for p.
        /// Peaks with p &lt; 0 lie before the monoisotope and are skipped.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints,
                                                                   out int firstScanInd, out int lastScanInd, out int niso)
        {
            IsotopeCluster ic = GetIsotopeCluster(isotopeClusterIndex);
            double result = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int i = 0; i < ic.Count; i++)
            {
                // Example: a start of -1 skips member 0 and treats member 1 as the monoisotopic
                // peak.
                if (i + isotopePatternStart < 0)
                {
                    continue;
                }
                int peakInd = ic.Members[i];
                int np, fs, ls;
                // m/z is averaged with the cluster intensity as the intensity argument, so
                // intensity-dependent calibration uses the cluster's value, not the peak's.
                double mz = GetMz(peakInd, out np, out fs, out ls, ic.Intensity);
                // m/z 500.5 at charge 2 gives about (500.5 - 1.00728) * 2 = 998.985 before the
                // isotope correction.
                double mass = (mz - Molecule.massProton) * charge;
                // Weighting by stored peak intensity lets strong isotopes dominate the estimate.
                result += Intensities[peakInd] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                intensity += Intensities[peakInd];
                firstScanInd = Math.Min(fs, firstScanInd);
                lastScanInd = Math.Max(ls, lastScanInd);
                npoints += np;
                niso += 1;
            }
            // Fallback when nothing was summed, for instance when every peak was skipped or all
            // intensities are zero. Every member is then used, and if the intensities still sum to
            // zero the result is NaN.
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int peakInd = ic.Members[i];
                    int np, fs, ls;
                    double mz = GetMz(peakInd, out np, out fs, out ls, ic.Intensity);
                    double mass = (mz - Molecule.massProton) * charge;
                    // Here the offset scales linearly: position p subtracts p times the
                    // one-isotope difference, and no position is skipped, so negative p also
                    // contribute.
                    result += Intensities[peakInd] * (mass - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += Intensities[peakInd];
                }
            }
            return result / intensity;
        }

        /// <summary>
        /// Same estimate on SIM data, without a scan range or isotope count.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrapSim(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints)
        {
            IsotopeCluster ic = GetIsotopeClusterSim(isotopeClusterIndex);
            double result = 0;
            intensity = 0;
            npoints = 0;
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                {
                    continue;
                }
                int peakInd = ic.Members[i];
                int np;
                double mz = GetMzSim(peakInd, out np, ic.Intensity);
                double mass = (mz - Molecule.massProton) * charge;
                result += IntensitiesSim[peakInd] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                intensity += IntensitiesSim[peakInd];
                npoints += np;
            }
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int peakInd = ic.Members[i];
                    int np;
                    double mz = GetMzSim(peakInd, out np, ic.Intensity);
                    double mass = (mz - Molecule.massProton) * charge;
                    result += IntensitiesSim[peakInd] * (mass - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += IntensitiesSim[peakInd];
                    npoints += np;
                }
            }
            return result / intensity;
        }

        /// <summary>
        /// Same estimate on AIF data, including the zero-intensity fallback.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrapAif(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints)
        {
            IsotopeCluster ic = GetIsotopeClusterAif(isotopeClusterIndex);
            double result = 0;
            intensity = 0;
            npoints = 0;
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                {
                    continue;
                }
                int peakInd = ic.Members[i];
                int np;
                double mz = GetMzAif(peakInd, out np, ic.Intensity);
                double mass = (mz - Molecule.massProton) * charge;
                result += IntensitiesAif[peakInd] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                intensity += IntensitiesAif[peakInd];
                npoints += np;
            }
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int peakInd = ic.Members[i];
                    int np;
                    double mz = GetMzAif(peakInd, out np, ic.Intensity);
                    double mass = (mz - Molecule.massProton) * charge;
                    result += IntensitiesAif[peakInd] * (mass - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += IntensitiesAif[peakInd];
                    npoints += np;
                }
            }
            return result / intensity;
        }

        /// <summary>
        /// Builds the two-sided input for RatioCalculation.Vectorize. Side 0 comes from ic1's
        /// members at approxMass, using calibrated neutral masses and the original intensity
        /// profiles and scan indices of each member's Peak. Side 1 comes from the arrays passed in.
        /// Both sides use ic1's charge and partner count limits of 0.
        /// </summary>
        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster ic1, double[][] diffDistr1, double[] masses2, float[][] intens2,
            int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            double[][] ms = new double[2][];
            float[][][] intensProfiles = new float[2][][];
            int[][][] scanInds = new int[2][][];

            var charge = ic1.Charge;
            // GetStandardMembers(approxMass) supplies the member peak indices used for side 0.
            var members = ic1.GetStandardMembers(approxMass);
            ms[0] = new double[members.Length];
            intensProfiles[0] = new float[members.Length][];
            scanInds[0] = new int[members.Length][];
            for (int i = 0; i < members.Length; i++)
            {
                // charge * (m/z - proton) is the neutral mass of each member; calibration was
                // loaded just above.
                ms[0][i] = charge * (GetMz(members[i], ic1.Intensity) - Molecule.massProton);
                var p = GetPeak(members[i]);
                // Profiles and scan indices come from the Peak record of the same member.
                intensProfiles[0][i] = p.OrigIntensityProfile;
                scanInds[0][i] = p.ScanIndex;
            }
            ms[1] = masses2;
            intensProfiles[1] = intens2;
            scanInds[1] = scanIndices2;

            var diffDistrs = new[] {diffDistr1, diffDistr2};
            var partnerCountLimits = new[] {0, 0};
            return RatioCalculation.Vectorize(ms, intensProfiles, scanInds, charge, diffDistrs, partnerCountLimits);
        }

        public Dictionary<Tuple<int, int>, double>[] VectorizeAif(IsotopeCluster ic1, double[][] diffDistr1, double[] masses2, float[][] intens2,
            int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            double[][] ms = new double[2][];
            float[][][] intensProfiles = new float[2][][];
            int[][][] scanInds = new int[2][][];

            var charge = ic1.Charge;
            var members = ic1.GetStandardMembers(approxMass);
            ms[0] = new double[members.Length];
            intensProfiles[0] = new float[members.Length][];
            scanInds[0] = new int[members.Length][];
            for (int i = 0; i < members.Length; i++)
            {
                ms[0][i] = charge * (GetMzAif(members[i], ic1.Intensity) - Molecule.massProton);
                var p = GetPeakAif(members[i]);
                intensProfiles[0][i] = p.OrigIntensityProfile;
                scanInds[0][i] = p.ScanIndex;
            }
            ms[1] = masses2;
            intensProfiles[1] = intens2;
            scanInds[1] = scanIndices2;

            var diffDistrs = new[] { diffDistr1, diffDistr2 };
            var partnerCountLimits = new[] { 0, 0 };
            return RatioCalculation.Vectorize(ms, intensProfiles, scanInds, charge, diffDistrs, partnerCountLimits);
        }

        public Dictionary<Tuple<int, int>, double>[] VectorizeSim(IsotopeCluster ic1, double[][] diffDistr1, double[] masses2, float[][] intens2,
            int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            double[][] ms = new double[2][];
            float[][][] intensProfiles = new float[2][][];
            int[][][] scanInds = new int[2][][];

            var charge = ic1.Charge;
            var members = ic1.GetStandardMembers(approxMass);
            ms[0] = new double[members.Length];
            intensProfiles[0] = new float[members.Length][];
            scanInds[0] = new int[members.Length][];
            for (int i = 0; i < members.Length; i++)
            {
                ms[0][i] = charge * (GetMzSim(members[i], ic1.Intensity) - Molecule.massProton);
                var p = GetPeakSim(members[i]);
                intensProfiles[0][i] = p.OrigIntensityProfile;
                scanInds[0][i] = p.ScanIndex;
            }
            ms[1] = masses2;
            intensProfiles[1] = intens2;
            scanInds[1] = scanIndices2;

            var diffDistrs = new[] { diffDistr1, diffDistr2 };
            var partnerCountLimits = new[] { 0, 0 };
            return RatioCalculation.Vectorize(ms, intensProfiles, scanInds, charge, diffDistrs, partnerCountLimits);
        }

        /// <summary>
        /// Stores the per-peak MS2 matches and derives, in one pass each, the per-multiplet match
        /// lists with their precursor slots and three maps from MS2 scan number to multiplet info,
        /// peak index and isotope cluster index. matchesPrecursors is indexed like matches, and a
        /// null entry means every match of that peak is precursor slot 0.
        /// </summary>
        internal void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer rawFile)
        {
            MsmsMatches = matches;

            // Both per-multiplet arrays and the multiplet-info map are rebuilt from scratch,
            // replacing anything read from disk.
            MsmsMatchesMultiplet = new int[MultipletCount][];
            MsmsMatchesMultipletPrec = new byte[MultipletCount][];
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[][]>();
            for (int i = 0; i < MultipletCount; i++)
            {
                Multiplet sc = GetMultiplet(i);
                int[] indices = sc.IsotopeClusterIndices;
                List<int> matchesList = new List<int>();
                List<byte> precursorList = new List<byte>();
                for (int j = 0; j < indices.Length; j++)
                {
                    int index = indices[j];
                    if (index == -1)
                    {
                        continue;
                    }
                    IsotopeCluster ic = GetIsotopeCluster(index);
                    int isotopePatternStart;
                    // Cluster slot 0 uses pattern start 0 of the multiplet, slot 1 uses start 1,
                    // and every later slot shares start 2.
                    if (j == 0)
                    {
                        isotopePatternStart = sc.IsotopePatternStarts[0];
                    }
                    else
                    {
                        isotopePatternStart = j == 1 ? sc.IsotopePatternStarts[1] : sc.IsotopePatternStarts[2];
                    }
                    int[] members = ic.Members;
                    for (int i1 = 0; i1 < members.Length; i1++)
                    {
                        int[] innerMatches = MsmsMatches[members[i1]];
                        if (innerMatches == null)
                        {
                            continue;
                        }
                        // Gives each match of this peak its precursor slot within the MS2 scan.
                        var multiplicities = matchesPrecursors[members[i1]];
                        if (multiplicities == null)
                        {
                            // A new byte array is all zeros, so every match of this peak is
                            // treated as precursor slot 0.
                            multiplicities = new byte[innerMatches.Length];
                        }
                        for (int k = 0; k < innerMatches.Length; k++)
                        {
                            var ms2Ind = innerMatches[k];
                            var multInd = multiplicities[k];
                            // MS2 indices become scan numbers here, so map keys are scan numbers
                            // while the match arrays keep MS2 indices.
                            var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Ind);
                            var a = j; //isotopeClusterGeneratorIndex
                            var b = isotopePatternStart + i1; // isotopePatternStart, isotopePeakInd
                            // First hit for this scan: allocate slots 0 to multInd and mark the
                            // lower ones empty. Example: multInd 2 gives {[], [], set below}.
                            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNumber))
                            {
                                msmsScanNumberToMultipletInfo.Add(scanNumber, new int[multInd + 1][]);
                                for (int l = 0; l < multInd; ++l)
                                {
                                    msmsScanNumberToMultipletInfo[scanNumber][l] = new int[0];
                                }
                            }
                            // A later hit with a higher precursor slot grows the array. Existing
                            // slots are kept, new ones below multInd are padded, and slot multInd
                            // is set next.
                            if (msmsScanNumberToMultipletInfo[scanNumber].Length <= multInd)
                            {
                                var tmp = msmsScanNumberToMultipletInfo[scanNumber];
                                var tm1 = new int[multInd + 1][];
                                for (int k1 = 0; k1 < tmp.Length; k1++)
                                {
                                    tm1[k1] = tmp[k1];
                                }
                                for (int k1 = tmp.Length; k1 < multInd; k1++)
                                {
                                    tm1[k1] = new int[0];
                                }
                                msmsScanNumberToMultipletInfo[scanNumber] = tm1;
                            }
                            // Stores multiplet index, cluster slot j and isotope position. A later
                            // match for the same scan and slot overwrites it, so the last
                            // multiplet processed wins.
                            msmsScanNumberToMultipletInfo[scanNumber][multInd] = new[] {i, a, b};
                        }
                        // Matches are appended per member peak, in cluster-slot and member order,
                        // with precursorList kept parallel.
                        matchesList.AddRange(innerMatches);
                        precursorList.AddRange(multiplicities);
                    }
                }
                // Multiplets without matches get empty arrays here, not null.
                MsmsMatchesMultiplet[i] = matchesList.ToArray();
                MsmsMatchesMultipletPrec[i] = precursorList.ToArray();
            }
            // Same slot scheme as above, with -1 marking empty slots; the value stored is the
            // full-scan peak index.
            msmsScanNumberToPeakIndex = new Dictionary<int, int[]>();
            for (int j = 0; j < MsmsMatches.Length; j++)
            {
                int[] innerMatches = MsmsMatches[j];
                if (innerMatches == null)
                {
                    continue;
                }
                var multiplicities = matchesPrecursors[j];
                if (multiplicities == null)
                {
                    multiplicities = new byte[innerMatches.Length];
                }
                for (int k = 0; k < innerMatches.Length; k++)
                {
                    var ms2Ind = innerMatches[k];
                    var multInd = multiplicities[k];
                    var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Ind);
                    if (!msmsScanNumberToPeakIndex.ContainsKey(scanNumber))
                    {
                        msmsScanNumberToPeakIndex.Add(scanNumber, new int[multInd + 1]);
                        for (int l = 0; l < multInd; ++l)
                        {
                            msmsScanNumberToPeakIndex[scanNumber][l] = -1;
                        }
                    }
                    // Growth works as for the multiplet map, but pads with -1.
                    if (msmsScanNumberToPeakIndex[scanNumber].Length <= multInd)
                    {
                        var tmp = msmsScanNumberToPeakIndex[scanNumber];
                        var tm1 = new int[multInd + 1];
                        for (int k1 = 0; k1 < tmp.Length; k1++)
                        {
                            tm1[k1] = tmp[k1];
                        }
                        for (int k1 = tmp.Length; k1 < multInd; k1++)
                        {
                            tm1[k1] = -1;
                        }
                        msmsScanNumberToPeakIndex[scanNumber] = tm1;
                    }
                    // A second peak matched to the same scan and slot replaces the first.
                    msmsScanNumberToPeakIndex[scanNumber][multInd] = j;
                }
            }
            // Only peaks assigned to an isotope cluster contribute. The value is the cluster index
            // from IsotopeClusterIndices.
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int[]>();
            for (int j = 0; j < MsmsMatches.Length; j++)
            {
                // IsotopeClusterIndices must be loaded and cover every index of MsmsMatches.
                int isInd = IsotopeClusterIndices[j];
                if (isInd < 0)
                {
                    continue;
                }
                int[] innerMatches = MsmsMatches[j];
                if (innerMatches == null)
                {
                    continue;
                }
                var multiplicities = matchesPrecursors[j];
                if (multiplicities == null)
                {
                    multiplicities = new byte[innerMatches.Length];
                }
                for (int k = 0; k < innerMatches.Length; k++)
                {
                    var ms2Ind = innerMatches[k];
                    var multInd = multiplicities[k];
                    var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Ind);
                    if (!msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber))
                    {
                        msmsScanNumberToIsotopeIndex.Add(scanNumber, new int[multInd + 1]);
                        for (int l = 0; l < multInd; ++l)
                        {
                            msmsScanNumberToIsotopeIndex[scanNumber][l] = -1;
                        }
                    }
                    if (msmsScanNumberToIsotopeIndex[scanNumber].Length <= multInd)
                    {
                        var tmp = msmsScanNumberToIsotopeIndex[scanNumber];
                        var tm1 = new int[multInd + 1];
                        for (int k1 = 0; k1 < tmp.Length; k1++)
                        {
                            tm1[k1] = tmp[k1];
                        }
                        for (int k1 = tmp.Length; k1 < multInd; k1++)
                        {
                            tm1[k1] = -1;
                        }
                        msmsScanNumberToIsotopeIndex[scanNumber] = tm1;
                    }
                    msmsScanNumberToIsotopeIndex[scanNumber][multInd] = isInd;
                }
            }
        }

        /// <summary>
        /// SIM counterpart without per-multiplet match lists. The scan-to-cluster map is rebuilt
        /// only when IsotopeClusterIndicesSim is loaded.
        /// </summary>
        internal void SetMsmsPeakMatchesSim(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer rawFile)
        {
            MsmsMatchesSim = matches;
            msmsScanNumberToMultipletInfoSim = new Dictionary<int, int[][]>();
            // MultipletCountSim loads the SIM multiplets if needed.
            for (int i = 0; i < MultipletCountSim; i++)
            {
                Multiplet sc = GetMultipletSim(i);
                int[] indices = sc.IsotopeClusterIndices;
                for (int j = 0; j < indices.Length; j++)
                {
                    int index = indices[j];
                    if (index == -1)
                    {
                        continue;
                    }
                    IsotopeCluster ic = GetIsotopeClusterSim(index);
                    int isotopePatternStart;
                    if (j == 0)
                    {
                        isotopePatternStart = sc.IsotopePatternStarts[0];
                    }
                    else
                    {
                        isotopePatternStart = j == 1 ? sc.IsotopePatternStarts[1] : sc.IsotopePatternStarts[2];
                    }
                    int[] members = ic.Members;
                    for (int i1 = 0; i1 < members.Length; i1++)
                    {
                        int[] innerMatches = MsmsMatchesSim[members[i1]];
                        if (innerMatches == null)
                        {
                            continue;
                        }
                        var multiplicities = matchesPrecursors[members[i1]];
                        if (multiplicities == null)
                        {
                            multiplicities = new byte[innerMatches.Length];
                        }

                        for (int k = 0; k < innerMatches.Length; k++)
                        {
                            var ms2Ind = innerMatches[k];
                            var multInd = multiplicities[k];
                            var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Ind);
                            var a = j; //isotopeClusterGeneratorIndex
                            var b = isotopePatternStart + i1; // isotopePatternStart, isotopePeakInd
                            if (!msmsScanNumberToMultipletInfoSim.ContainsKey(scanNumber))
                            {
                                msmsScanNumberToMultipletInfoSim.Add(scanNumber, new int[multInd + 1][]);
                                for (int l = 0; l < multInd; ++l)
                                {
                                    msmsScanNumberToMultipletInfoSim[scanNumber][l] = new int[0];
                                }
                            }
                            if (msmsScanNumberToMultipletInfoSim[scanNumber].Length <= multInd)
                            {
                                var tmp = msmsScanNumberToMultipletInfoSim[scanNumber];
                                var tm1 = new int[multInd + 1][];
                                for (int k1 = 0; k1 < tmp.Length; k1++)
                                {
                                    tm1[k1] = tmp[k1];
                                }
                                for (int k1 = tmp.Length; k1 < multInd; k1++)
                                {
                                    tm1[k1] = new int[0];
                                }
                                msmsScanNumberToMultipletInfoSim[scanNumber] = tm1;
                            }
                            msmsScanNumberToMultipletInfoSim[scanNumber][multInd] = new[] {i, a, b};
                        }
                    }
                }
            }
            msmsScanNumberToPeakIndexSim = new Dictionary<int, int[]>();
            for (int j = 0; j < MsmsMatchesSim.Length; j++)
            {
                int[] innerMatches = MsmsMatchesSim[j];
                if (innerMatches == null)
                {
                    continue;
                }
                var multiplicities = matchesPrecursors[j];
                if (multiplicities == null)
                {
                    multiplicities = new byte[innerMatches.Length];
                }

                for (int k = 0; k < innerMatches.Length; k++)
                {
                    var ms2Ind = innerMatches[k];
                    var multInd = multiplicities[k];
                    var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Ind);
                    if (!msmsScanNumberToPeakIndexSim.ContainsKey(scanNumber))
                    {
                        msmsScanNumberToPeakIndexSim.Add(scanNumber, new int[multInd + 1]);
                        for (int l = 0; l < multInd; ++l)
                        {
                            msmsScanNumberToPeakIndexSim[scanNumber][l] = -1;
                        }
                    }
                    if (msmsScanNumberToPeakIndexSim[scanNumber].Length <= multInd)
                    {
                        var tmp = msmsScanNumberToPeakIndexSim[scanNumber];
                        var tm1 = new int[multInd + 1];
                        for (int k1 = 0; k1 < tmp.Length; k1++)
                        {
                            tm1[k1] = tmp[k1];
                        }
                        for (int k1 = tmp.Length; k1 < multInd; k1++)
                        {
                            tm1[k1] = -1;
                        }
                        msmsScanNumberToPeakIndexSim[scanNumber] = tm1;
                    }
                    msmsScanNumberToPeakIndexSim[scanNumber][multInd] = j;
                }
            }
            // Without SIM cluster indices the method ends here and leaves the SIM scan-to-cluster
            // map as it was.
            if (IsotopeClusterIndicesSim == null)
            {
                return;
            }
            msmsScanNumberToIsotopeIndexSim = new Dictionary<int, int[]>();
            for (int j = 0; j < MsmsMatchesSim.Length; j++)
            {
                int isInd = IsotopeClusterIndicesSim[j];
                if (isInd < 0)
                {
                    continue;
                }
                int[] innerMatches = MsmsMatchesSim[j];
                if (innerMatches == null)
                {
                    continue;
                }
                var multiplicities = matchesPrecursors[j];
                if (multiplicities == null)
                {
                    multiplicities = new byte[innerMatches.Length];
                }
                for (int k = 0; k < innerMatches.Length; k++)
                {
                    var ms2Ind = innerMatches[k];
                    var multInd = multiplicities[k];
                    var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Ind);
                    if (!msmsScanNumberToIsotopeIndexSim.ContainsKey(scanNumber))
                    {
                        msmsScanNumberToIsotopeIndexSim.Add(scanNumber, new int[multInd + 1]);
                        for (int l = 0; l < multInd; ++l)
                        {
                            msmsScanNumberToIsotopeIndexSim[scanNumber][l] = -1;
                        }
                    }
                    if (msmsScanNumberToIsotopeIndexSim[scanNumber].Length <= multInd)
                    {
                        var tmp = msmsScanNumberToIsotopeIndexSim[scanNumber];
                        var tm1 = new int[multInd + 1];
                        for (int k1 = 0; k1 < tmp.Length; k1++)
                        {
                            tm1[k1] = tmp[k1];
                        }
                        for (int k1 = tmp.Length; k1 < multInd; k1++)
                        {
                            tm1[k1] = -1;
                        }
                        msmsScanNumberToIsotopeIndexSim[scanNumber] = tm1;
                    }
                    msmsScanNumberToIsotopeIndexSim[scanNumber][multInd] = isInd;
                }
            }
        }

        /// <summary>
        /// A multiplet's charge is the charge of the cluster in its first slot, so slot 0 must hold
        /// a valid cluster index.
        /// </summary>
        public int GetMultipletCharge(int index)
        {
            return GetMultipletCharge(GetMultiplet(index));
        }

        public int GetMultipletChargeAif(int index)
        {
            return GetMultipletChargeAif(GetMultipletAif(index));
        }

        public int GetMultipletChargeSim(int index)
        {
            return GetMultipletChargeSim(GetMultipletSim(index));
        }

        /// <summary>
        /// Slot 0 cannot be -1 here, since GetIsotopeCluster would return null and reading Charge
        /// would fail.
        /// </summary>
        internal int GetMultipletCharge(Multiplet sc)
        {
            return GetIsotopeCluster(sc.IsotopeClusterIndices[0]).Charge;
        }

        private int GetMultipletChargeAif(Multiplet sc)
        {
            return GetIsotopeClusterAif(sc.IsotopeClusterIndices[0]).Charge;
        }

        private int GetMultipletChargeSim(Multiplet sc)
        {
            return GetIsotopeClusterSim(sc.IsotopeClusterIndices[0]).Charge;
        }

        /// <summary>
        /// Sums LabelAssembly's intensity for each cluster slot that is not -1; layer is passed
        /// through unchanged.
        /// </summary>
        public double GetMultipletClusterIntensity(int ind, IPeakListLayer layer)
        {
            Multiplet sc = GetMultiplet(ind);
            int[] icInds = sc.IsotopeClusterIndices;
            double result = 0;
            foreach (int i in icInds)
            {
                if (i == -1)
                {
                    continue;
                }
                double x = GetIsotopeClusterIntensity(i, layer);
                result += x;
            }
            return result;
        }

        public double GetMultipletClusterIntensityAif(int ind, IPeakListLayer layer)
        {
            Multiplet sc = GetMultipletAif(ind);
            int[] icInds = sc.IsotopeClusterIndices;
            double result = 0;
            foreach (int i in icInds)
            {
                if (i == -1)
                {
                    continue;
                }
                double x = GetIsotopeClusterIntensityAif(i, layer);
                result += x;
            }
            return result;
        }

        public double GetMultipletClusterIntensitySim(int ind, IPeakListLayer layer)
        {
            Multiplet sc = GetMultipletSim(ind);
            int[] icInds = sc.IsotopeClusterIndices;
            double result = 0;
            foreach (int i in icInds)
            {
                if (i == -1)
                {
                    continue;
                }
                double x = GetIsotopeClusterIntensitySim(i, layer);
                result += x;
            }
            return result;
        }

        /// <summary>
        /// Delegates with this layer's full-scan intensity array, so the cluster's Members index
        /// into it.
        /// </summary>
        internal float GetIsotopeClusterIntensity(IsotopeCluster ic, IPeakListLayer layer)
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, Intensities, layer);
        }

        private float GetIsotopeClusterIntensitySim(IsotopeCluster ic, IPeakListLayer layer)
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, IntensitiesSim, layer);
        }

        private float GetIsotopeClusterIntensityAif(IsotopeCluster ic, IPeakListLayer layer)
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, IntensitiesAif, layer);
        }

        public float GetIsotopeClusterIntensity(int ind, IPeakListLayer layer)
        {
            return GetIsotopeClusterIntensity(GetIsotopeCluster(ind), layer);
        }

        public float GetIsotopeClusterIntensitySim(int ind, IPeakListLayer layer)
        {
            return GetIsotopeClusterIntensitySim(GetIsotopeClusterSim(ind), layer);
        }

        public float GetIsotopeClusterIntensityAif(int ind, IPeakListLayer layer)
        {
            return GetIsotopeClusterIntensityAif(GetIsotopeClusterAif(ind), layer);
        }

        /// <summary>
        /// Computes charge pairs from the multiplets, clusters and full-scan peaks using the
        /// instrument's default peptide centroid tolerance. The result stays in memory until
        /// WriteChargePairs.
        /// </summary>
        public void FindChargePairs(BasicGroupParams par)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            chargePairs = ChargePairDetection.FindChargePairs(par.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides), par.msInstrument.CentroidMatchTolInPpmDefault, 0.55,
                Multiplets, IsotopeClusters, new PeakListFullScan(this), Intensities, CenterMz);
            
        }

        

        /// <summary>
        /// Fits m/z and retention-time intensity trends across all multiplets and stores both
        /// interpolators. As a side effect it sets each multiplet's IntensityCorrection.
        /// </summary>
        public void CalcIntensityCorrection(BasicGroupParams par, MsLib.Raw.RawFileLayer rawFile)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            intensityCorrectionMz = CalcIntensityCorrection(Multiplets, IsotopeClusters, Intensities,
                CenterMz, out intensityCorrectionRt);
        }

        /// <summary>
        /// The first pass bins multiplets by m/z and takes the median log intensity per charge in
        /// each bin. The second pass does the same against retention time on the m/z-corrected
        /// intensities. Each IntensityCorrection ends up as the product of both factors; the m/z
        /// interpolator is returned and the RT one comes out through linRt.
        /// </summary>
        private static LinearInterpolator CalcIntensityCorrection
            (IList<Multiplet> multiplets, IList<IsotopeCluster> isotopeClusters, IList<float> intensities,
             IList<double> centerMz, out LinearInterpolator linRt)
        {
            float[] masslist = new float[multiplets.Count];
            float[] intenslist = new float[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++)
            {
                var m = multiplets[i];
                double mass = MassCalc.GetUncalibratedSilacMass(m, isotopeClusters, centerMz, intensities);
                int charge = isotopeClusters[m.IsotopeClusterIndices[0]].Charge;
                float intSum = (float)ArrayUtils.Sum(m.Intensities);
                // Log of summed intensity per charge, so the trend is fitted on a multiplicative
                // scale.
                intenslist[i] = (float)Math.Log(intSum / charge);
                // Converts the neutral mass to the m/z of that charge state.
                masslist[i] = (float)((mass + Molecule.massProton) / charge);
            }
            // Both lists are reordered by ascending m/z so the bins follow m/z.
            int[] order = ArrayUtils.Order(masslist);
            masslist = ArrayUtils.SubArray(masslist, order);
            intenslist = ArrayUtils.SubArray(intenslist, order);

            // One node per 1000 multiplets, at most 30. Below 1500 multiplets nq is at most 1 and
            // the node branch is skipped; 5000 multiplets give nq = 5.
            int nq = Math.Min(30, (int)Math.Round(masslist.Length / 1000d));
            LinearInterpolator li;
            if (nq > 1)
            {
                double[] x = new double[nq];
                double[] y = new double[nq];
                for (int i = 0; i < nq; i++)
                {
                    // Node i sits at rank i/(nq-1) of the sorted list, and its median window
                    // reaches half a step to either side. With 5000 values and nq 5, node 0 uses
                    // ranks 0 to 625 and node 2 uses 1875 to 3124 around rank 2500.
                    int lind = (int)Math.Round((i - 0.5) / (nq - 1d) * (masslist.Length - 1));
                    int cind = (int)Math.Round((double)i / (nq - 1) * (masslist.Length - 1));
                    int uind = (int)Math.Round((i + 0.5) / (nq - 1d) * (masslist.Length - 1));
                    // Clamping keeps the first and last windows inside the array.
                    lind = Math.Max(lind, 0);
                    uind = Math.Min(uind, masslist.Length);
                    cind = Math.Max(cind, 0);
                    cind = Math.Min(cind, masslist.Length);

                    x[i] = masslist[cind];
                    y[i] = ArrayUtils.Median(ArrayUtils.SubArray(intenslist, lind, uind));
                }
                // Centering on the mean makes the fit relative, so an m/z where the fit reads 0
                // gets the factor 1/charge.
                double mean = ArrayUtils.Mean(y);
                for (int i = 0; i < nq; i++)
                {
                    y[i] -= mean;
                }
                li = new LinearInterpolator(x, y);
            }
            else
            {
                li = new LinearInterpolator(0);
            }


            // Recomputes mass and m/z per multiplet and stores the m/z factor, overwriting any
            // earlier IntensityCorrection.
            foreach (Multiplet m in multiplets)
            {
                int charge = isotopeClusters[m.IsotopeClusterIndices[0]].Charge;
                double mass = MassCalc.GetUncalibratedSilacMass(m, isotopeClusters, centerMz, intensities);
                float mz = (float)((mass + Molecule.massProton) / charge);
                // Undoes the fitted log trend and divides by charge. Where the fit reads 0.2 at
                // charge 2, the factor is 1/e^0.2/2, about 0.409.
                float a = (float)(1 / Math.Exp(li.Get(mz)) / charge);
                m.IntensityCorrection = a;
            }

            // Retention-time pass over the same multiplets in the same order.
            float[] retentiontimelist = new float[multiplets.Count];
            intenslist = new float[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++)
            {
                var m = multiplets[i];
                float intSum = (float)ArrayUtils.Sum(m.Intensities);
                // The RT pass works on intensities already scaled by the m/z factor.
                intenslist[i] = (float)Math.Log(intSum * m.IntensityCorrection);
                retentiontimelist[i] = m.RetentionTime;
            }
            order = ArrayUtils.Order(retentiontimelist);
            retentiontimelist = ArrayUtils.SubArray(retentiontimelist, order);
            intenslist = ArrayUtils.SubArray(intenslist, order);

            // Up to 40 RT nodes, again one per 1000 multiplets.
            nq = Math.Min(40, (int)Math.Round(retentiontimelist.Length / 1000d));
            if (nq > 1)
            {
                double[] x = new double[nq];
                double[] y = new double[nq];
                for (int i = 0; i < nq; i++)
                {
                    int lind = (int)Math.Round((i - 0.5) / (nq - 1d) * (retentiontimelist.Length - 1));
                    int cind = (int)Math.Round((double)i / (nq - 1) * (retentiontimelist.Length - 1));
                    int uind = (int)Math.Round((i + 0.5) / (nq - 1d) * (retentiontimelist.Length - 1));
                    lind = Math.Max(lind, 0);
                    uind = Math.Min(uind, retentiontimelist.Length);
                    cind = Math.Max(cind, 0);
                    cind = Math.Min(cind, retentiontimelist.Length);

                    x[i] = retentiontimelist[cind];
                    y[i] = ArrayUtils.Median(ArrayUtils.SubArray(intenslist, lind, uind));
                }
                double mean = ArrayUtils.Mean(y);
                for (int i = 0; i < nq; i++)
                {
                    y[i] -= mean;
                }
                linRt = new LinearInterpolator(x, y);
            }
            else
            {
                linRt = new LinearInterpolator(0);
            }

            foreach (Multiplet m in multiplets)
            {
                float rt = m.RetentionTime;
                float b = (float)(1 / Math.Exp(linRt.Get(rt)));
                // Multiplied into the m/z factor, so the final correction combines both trends.
                m.IntensityCorrection *= b;
            }
            return li;
        }

        /// <summary>
        /// Maps each index that appears in a charge pair to the first pair containing it; later
        /// pairs with the same index are ignored.
        /// </summary>
        public Dictionary<int, int> GetMultipletCluster2ChargePair()
        {
            if (chargePairs == null)
            {
                ReadCalibration();
            }
            Dictionary<int, int> result = new Dictionary<int, int>();
            for (int i = 0; i < ChargePairs.Length; i++)
            {
                int[] pair = ChargePairs[i];
                if (!result.ContainsKey(pair[0]))
                {
                    result.Add(pair[0], i);
                }
                if (!result.ContainsKey(pair[1]))
                {
                    result.Add(pair[1], i);
                }
            }
            return result;
        }

        /// <summary>
        /// Loads calibration, then returns the multiplet's neutral mass from its cluster slots,
        /// pattern starts and MassDiffs through the isotope-pattern estimate.
        /// </summary>
        internal double GetCalibratedMultipletMass(int multipletInd)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            Multiplet sc = GetMultiplet(multipletInd);
            return GetCalibratedMultipletMass(sc);
        }

        internal double GetCalibratedMultipletMassSim(int multipletInd)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            Multiplet sc = GetMultipletSim(multipletInd);
            return GetCalibratedMultipletMassSim(sc);
        }

        internal double GetCalibratedMultipletMassAif(int multipletInd)
        {
            if (mzDependentCalibration == null)
            {
                ReadCalibration();
            }
            Multiplet sc = GetMultipletAif(multipletInd);
            return GetCalibratedMultipletMassAif(sc);
        }

        /// <summary>
        /// Uses the multiplet's own cluster slots, pattern starts and mass differences as the
        /// estimate's inputs.
        /// </summary>
        internal double GetCalibratedMultipletMass(Multiplet sc)
        {
            int a, b, c;
            return
                GetFullIsotopePatternMassEstimateNoBootstrap(sc.IsotopeClusterIndices, sc.IsotopePatternStarts,
                                                             sc.MassDiffs, out a, out b, out c);
        }

        internal double GetCalibratedMultipletMassSim(Multiplet sc)
        {
            int a;
            return
                GetFullIsotopePatternMassEstimateNoBootstrapSim(sc.IsotopeClusterIndices, sc.IsotopePatternStarts,
                                                                sc.MassDiffs, out a);
        }

        internal double GetCalibratedMultipletMassAif(Multiplet sc)
        {
            int a;
            return
                GetFullIsotopePatternMassEstimateNoBootstrapAif(sc.IsotopeClusterIndices, sc.IsotopePatternStarts,
                                                                sc.MassDiffs, out a);
        }

        /// <summary>
        /// Returns an empty array, never null, when the file is missing or the multiplet has no
        /// matches.
        /// </summary>
        public int[] GetMsmsIdsForMultiplet(int multipletId)
        {
            if (MsmsMatchesMultiplet == null)
            {
                ReadMsmsMatchesMulti();
            }
            if (MsmsMatchesMultiplet == null)
            {
                return new int[0];
            }

            // ?? turns a null entry, meaning no matches were stored, into an empty array.
            return MsmsMatchesMultiplet[multipletId] ?? new int[0];
        }

        /// <summary>
        /// Precursor slots for the same entries, loaded from the same file.
        /// </summary>
        public byte[] GetMsmsPrecForMultiplet(int multipletId)
        {
            if (MsmsMatchesMultipletPrec == null)
            {
                ReadMsmsMatchesMulti();
            }
            if (MsmsMatchesMultipletPrec == null)
            {
                return new byte[0];
            }

            return MsmsMatchesMultipletPrec[multipletId] ?? new byte[0];
        }

        /// <summary>
        /// Collects the MS2 indices of every member peak in every cluster slot of the SIM
        /// multiplet, keeping duplicates.
        /// </summary>
        internal IList<int> GetMsmsIdsForMultipletSim(int multipletId, byte multiplicity)
        {
            if (MsmsMatchesSim == null)
            {
                ReadMsmsMatchesSim();
            }
            if (MsmsMatchesSim == null)
            {
                return new int[0];
            }
            List<int> result = new List<int>();
            Multiplet sc = GetMultipletSim(multipletId);
            int[] indices = sc.IsotopeClusterIndices;
            foreach (int index in indices)
            {
                if (index == -1)
                {
                    continue;
                }
                IsotopeCluster ic = GetIsotopeClusterSim(index);

                int[] members = ic.Members;
                foreach (int ind in members)
                {
                    int[] matche = MsmsMatchesSim[ind];
                    if (matche == null)
                    {
                        continue;
                    }
                    foreach (int i in matche)
                    {
                        result.Add(i);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// All MS2 indices matched to the cluster's member peaks, in member order. A match shared
        /// by two members appears twice.
        /// </summary>
        internal IList<int> GetMsmsIdsForIsotopeCluster(int isotopeId)
        {
            if (MsmsMatches == null)
            {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null)
            {
                return new int[0];
            }
            List<int> result = new List<int>();
            IsotopeCluster ic = GetIsotopeCluster(isotopeId);

            int[] members = ic.Members;
            foreach (int ind in members)
            {
                int[] matches = MsmsMatches[ind];
                if (matches == null)
                {
                    continue;
                }
                foreach (int i in matches)
                {
                    result.Add(i);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns only precursor slot 0 as {multiplet index, cluster slot, isotope position}. An
        /// empty padding array in slot 0, meaning only higher slots were matched, gives null just
        /// like an unknown scan.
        /// </summary>
        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber)
        {
            if (msmsScanNumberToMultipletInfo == null)
            {
                ReadScanInfoMulti();
            }
            if (msmsScanNumberToMultipletInfo == null)
            {
                return null;
            }
            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNumber))
            {
                return null;
            }
            int[][] p = msmsScanNumberToMultipletInfo[scanNumber];
            // For maps built by SetMsmsPeakMatches, slot 0 is always either assigned or padded
            // with an empty array.
            var l = p[0];
            return l.Length == 0 ? null : l;
        }

        public int[] GetMultipletInfoForMsmsScanNumberSim(int scanNumber)
        {
            if (msmsScanNumberToMultipletInfoSim == null)
            {
                ReadScanInfoMultiSim();
            }
            if (msmsScanNumberToMultipletInfoSim == null)
            {
                return null;
            }
            if (!msmsScanNumberToMultipletInfoSim.ContainsKey(scanNumber))
            {
                return null;
            }
            int[][] p = msmsScanNumberToMultipletInfoSim[scanNumber];
            var l = p[0];
            return l.Length == 0 ? null : l;
        }

        /// <summary>
        /// Slot 0 of the scan's entry, which may itself be -1 padding when only higher slots were
        /// matched.
        /// </summary>
        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber)
        {
            if (msmsScanNumberToIsotopeIndex == null)
            {
                ReadScanInfoIso();
            }
            if (msmsScanNumberToIsotopeIndex == null)
            {
                return -1;
            }
            return !msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber) ? -1 : msmsScanNumberToIsotopeIndex[scanNumber][0];
        }

        /// <summary>
        /// SIM version, returning -1 for an unknown scan or a missing map.
        /// </summary>
        public int GetIsotopeIndexForMsmsScanNumberSim(int scanNumber)
        {
            if (msmsScanNumberToIsotopeIndexSim == null)
            {
                ReadScanInfoIsoSim();
            }
            if (msmsScanNumberToIsotopeIndexSim == null)
            {
                return -1;
            }
            if (!msmsScanNumberToIsotopeIndexSim.ContainsKey(scanNumber))
            {
                return -1;
            }
            int[] p = msmsScanNumberToIsotopeIndexSim[scanNumber];
            return p[0];
        }

        /// <summary>
        /// Full-scan peak index at precursor slot 0, or -1 when no entry exists.
        /// </summary>
        public int GetPeakIndexForMsmsScanNumber(int scanNumber)
        {
            if (msmsScanNumberToPeakIndex == null)
            {
                ReadScanInfoPeak();
            }
            if (msmsScanNumberToPeakIndex == null)
            {
                return -1;
            }
            if (!msmsScanNumberToPeakIndex.ContainsKey(scanNumber))
            {
                return -1;
            }
            int[] p = msmsScanNumberToPeakIndex[scanNumber];
            return p[0];
        }

        public int GetPeakIndexForMsmsScanNumberSim(int scanNumber)
        {
            if (msmsScanNumberToPeakIndexSim == null)
            {
                ReadScanInfoPeakSim();
            }
            if (msmsScanNumberToPeakIndexSim == null)
            {
                return -1;
            }
            if (!msmsScanNumberToPeakIndexSim.ContainsKey(scanNumber))
            {
                return -1;
            }
            int[] p = msmsScanNumberToPeakIndexSim[scanNumber];
            return p[0];
        }

        /// <summary>
        /// Lets the multiplet compute its mass error with the layer's normalization, which loads on
        /// first use and may be null.
        /// </summary>
        public double GetMultipletMassError(int id)
        {
            return GetMultiplet(id).GetMassError(MassErrorNormalization);
        }

        internal double GetMultipletMassError(int id, double mass)
        {
            return GetMultiplet(id).GetMassError(MassErrorNormalization, mass);
        }

        /// <summary>
        /// Mass of label state index: the calibrated base mass plus that state's mass difference.
        /// </summary>
        public double GetMultipletMass(int id, int index)
        {
            double calMass = GetCalibratedMultipletMass(id);
            Multiplet sc = GetMultiplet(id);
            double shift = sc.MassDiffs[index];
            return calMass + shift;
        }

        public double GetMultipletMassSim(int id, int index)
        {
            double calMass = GetCalibratedMultipletMassSim(id);
            Multiplet sc = GetMultipletSim(id);
            double shift = sc.MassDiffs[index];
            return calMass + shift;
        }

        /// <summary>
        /// Stores scan numbers and retention times and starts the corrected copies as clones of the
        /// raw ones.
        /// </summary>
        public void SetRawInfo(int[] ms2ScanNumbersIn, float[] ms1RtIn, float[] ms2RtIn)
        {
            Ms2ScanNumbers = ms2ScanNumbersIn;
            ms1Rt = ms1RtIn;
            // Cloning keeps later calibration from changing the raw times.
            ms1RtCorrected = (float[])ms1Rt.Clone();
            ms2Rt = ms2RtIn;
            ms2RtCorrected = (float[])ms2Rt.Clone();
        }

        /// <summary>
        /// newRt gives a corrected time for each MS1 scan. The per-scan offset newRt - ms1Rt is
        /// applied to MS2 times through their nearest MS1 time.
        /// </summary>
        public void SetCalibratedRt(float[] newRt)
        {
            if (ms1Rt == null)
            {
                ReadMzrtInfo();
            }

            // ms1 + deltaRt = newRt;
            // deltaRt = newRt - ms1
            float[] deltaRt = new float[newRt.Length];
            // The loop length comes from newRt, so ms1Rt must be at least that long.
            for (int i = 0; i < deltaRt.Length; ++i)
            {
                deltaRt[i] = newRt[i] - ms1Rt[i];
            }

            // Example: ms1Rt {10, 20} and newRt {10.5, 21} give offsets {0.5, 1}; an MS2 time of
            // 18 whose closest MS1 index is 1 becomes 19.
            ms2RtCorrected = Apply(ms1Rt, deltaRt, ms2Rt);
            // newRt itself becomes the corrected table, not a copy, so later changes to the
            // caller's array show through.
            ms1RtCorrected = newRt;
        }

        /// <summary>
        /// Shifts one time by the offset at the closest MS1 index. An index outside deltat leaves
        /// the time unchanged.
        /// </summary>
        private static float Apply(float[] t, IList<float> deltat, float oldTime)
        {
            int ind = ArrayUtils.ClosestIndex(t, oldTime);
            if (ind >= 0 && ind < deltat.Count)
            {
                return oldTime + deltat[ind];
            }
            return oldTime;
        }

        /// <summary>
        /// Applies the single-time shift to each MS2 time and returns a new array.
        /// </summary>
        private static float[] Apply(float[] t, IList<float> deltat, IList<float> oldTimes)
        {
            float[] result = new float[oldTimes.Count];
            for (int i = 0; i < oldTimes.Count; ++i)
            {
                result[i] = Apply(t, deltat, oldTimes[i]);
            }
            return result;
        }

        /// <summary>
        /// Loads the table only when ms1Rt is null, then returns the corrected MS1 times.
        /// </summary>
        public float[] CalibratedRt
        {
            get
            {
                if (this.ms1Rt == null)
                {
                    ReadMzrtInfo();
                }
                return ms1RtCorrected;
            }
        }

        /// <summary>
        /// Returns the raw MS1 times (the same array, not a copy) and the per-scan offset,
        /// corrected minus raw.
        /// </summary>
        public void GetRtCalibrationFunction(out float[] rt, out float[] deltaRt)
        {
            if (ms1Rt == null || ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0)
            {
                ReadMzrtInfo();
            }
            rt = ms1Rt;
            deltaRt = new float[rt.Length];
            for (int i = 0; i < rt.Length; ++i)
            {
                deltaRt[i] = ms1RtCorrected[i] - ms1Rt[i];
            }
        }

        /// <summary>
        /// Maps a raw time to a calibrated one by linear interpolation between MS1 scans. Times
        /// before the first or after the last scan take the first or last corrected value.
        /// </summary>
        public float GetCalibratedRtFromRt(float time)
        {
            if (ms1Rt == null || ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0)
            {
                ReadMzrtInfo();
            }
            // An empty corrected table returns the time as given.
            if (ms1RtCorrected.Length == 0)
            {
                return time;
            }
            // Clamps to the ends of the table before searching.
            if (time <= ms1Rt[0])
            {
                return ms1RtCorrected[0];
            }
            if (time >= ms1Rt[ms1Rt.Length - 1])
            {
                return ms1RtCorrected[ms1Rt.Length - 1];
            }
            // Without an exact match, Array.BinarySearch returns the bitwise complement of the
            // next larger element's index; the lines below turn that into the two neighbours.
            int ind = Array.BinarySearch(ms1Rt, time);
            if (ind >= 0)
            {
                // found exact match
                return ms1RtCorrected[ind];
            }
            // Example: ms1Rt {10, 20, 30} and time 15 make BinarySearch return -2, so index0 = 0
            // and index1 = 1.
            int index0 = -ind - 2;
            int index1 = -ind - 1;
            if ((index0 < 0 || index0 >= ms1Rt.Length) && (index1 < 0 || index1 >= ms1Rt.Length))
            {
                return ms1RtCorrected.Length > 0 ? ms1RtCorrected.Last() : float.NaN;
            }
            if (index0 < 0 || index0 >= ms1Rt.Length)
            {
                return ms1Rt[index1];
            }
            if (index1 < 0 || index1 >= ms1Rt.Length)
            {
                return ms1Rt[index1];
            }
            float ret0 = ms1Rt[index0];
            float ret1 = ms1Rt[index1];
            // Weighted mix of the two corrected times. With corrected {11, 22, 31}: ((15-10)*22 +
            // (20-15)*11)/10 = 16.5.
            float result = ((time - ret0) * ms1RtCorrected[index1] + (ret1 - time) * ms1RtCorrected[index0]) / (ret1 - ret0);
            return result;
        }

        /// <summary>
        /// Inverse of GetCalibratedRtFromRt: searches the corrected times, interpolates the raw
        /// ones, and clamps at both ends.
        /// </summary>
        public float GetDecalibratedRt(float time)
        {
            if (ms1Rt == null)
            {
                ReadMzrtInfo();
            }
            if (ms1RtCorrected == null)
            {
                return time;
            }
            if (time <= ms1RtCorrected[0])
            {
                return ms1Rt[0];
            }
            if (time >= ms1RtCorrected[ms1RtCorrected.Length - 1])
            {
                return ms1Rt[ms1Rt.Length - 1];
            }

            int ind = Array.BinarySearch(ms1RtCorrected, time);
            if (ind >= 0)
            {
                // found exact match
                return ms1Rt[ind];
            }

            // Same complement decoding as in GetCalibratedRtFromRt; the clamps above keep index0
            // at 0 or more.
            int index0 = -ind - 2;
            int index1 = -ind - 1;

            float ret0 = ms1RtCorrected[index0];
            if (index1 >= ms1RtCorrected.Length)
            {
                return ms1Rt[index0];
            }

            float ret1 = ms1RtCorrected[index1];

            float result = ((time - ret0) * ms1Rt[index1] + (ret1 - time) * ms1Rt[index0]) / (ret1 - ret0);

            return result;
        }

        /// <summary>
        /// Streams all full-scan peaks from the start of the file and adds those whose index is in
        /// peakInds to cache. The reader is left open for later reads.
        /// </summary>
        internal void ReadPeaks(Dictionary<int, Peak> cache, int[] peakInds)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int i = 0; i < PeakCount; i++)
            {
                Peak p = new Peak(dataReader);
                // peakInds must be ascending for Array.BinarySearch, as GetNextPeakInds returns
                // it. Every peak is still parsed so the stream stays on record boundaries.
                if (Array.BinarySearch(peakInds, i) < 0)
                {
                    continue;
                }
                cache.Add(i, p);
            }
        }

        /// <summary>
        /// Same streaming read into a Cache instead of a Dictionary.
        /// </summary>
        internal void ReadPeaks(Cache<int, Peak> cache, int[] peakInds)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int i = 0; i < PeakCount; i++)
            {
                Peak p = new Peak(dataReader);
                if (Array.BinarySearch(peakInds, i) < 0)
                {
                    continue;
                }
                cache.Add(i, p);
            }
        }

        /// <summary>
        /// Collects member peak indices of consecutive multiplets, starting at cacheEnd, while the
        /// total stays within maxPeaks, and moves cacheEnd past each multiplet taken. With maxPeaks
        /// 10, multiplets of 4, 5 and 3 peaks give the first two (9 peaks). A multiplet that alone
        /// exceeds maxPeaks gives an empty result and cacheEnd does not move.
        /// </summary>
        internal int[] GetNextPeakInds(ref int cacheEnd, int maxPeaks)
        {
            List<int> result = new List<int>();
            while (result.Count < maxPeaks && cacheEnd < MultipletCount)
            {
                int[] inds = GetPeakIndis(cacheEnd);
                // A multiplet is taken whole or not at all.
                if (inds.Length + result.Count <= maxPeaks)
                {
                    result.AddRange(inds);
                    ++cacheEnd;
                }
                else
                {
                    break;
                }
            }
            // Sorted so ReadPeaks can binary-search it; indices shared by several multiplets stay
            // in.
            result.Sort();
            return result.ToArray();
        }

        /// <summary>
        /// Member peak indices of all clusters of one multiplet, in cluster-slot order.
        /// </summary>
        private int[] GetPeakIndis(int ind)
        {
            List<int> result = new List<int>();
            Multiplet multiplet = GetMultiplet(ind);
            // A -1 slot is passed to GetIsotopeCluster, which returns null for it, so nulls are skipped.
            foreach (IsotopeCluster ic in multiplet.IsotopeClusterIndices.Select(GetIsotopeCluster).Where(ic => ic != null))
            {
                result.AddRange(ic.Members);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Normalizes ratio r at intensity intens with Medians10, passing maxLabeledAa + 1 on. One
        /// quartile read fills all three dictionaries.
        /// </summary>
        internal void GetRatioNorm10(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null)
            {
                ReadQuartiles();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians10, counts, maxLabeledAa + 1);
        }

        /// <summary>
        /// Loading is keyed on Medians10, because one read fills Medians10, Medians20 and Medians21
        /// together.
        /// </summary>
        internal void GetRatioNorm20(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null)
            {
                ReadQuartiles();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians20, counts, maxLabeledAa + 1);
        }

        internal void GetRatioNorm21(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null)
            {
                ReadQuartiles();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians21, counts, maxLabeledAa + 1);
        }

        /// <summary>
        /// AIF version. One ReadQuartilesAif call fills all three AIF dictionaries.
        /// </summary>
        internal void GetRatioNorm10Aif(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10Aif == null)
            {
                ReadQuartilesAif();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians10Aif, counts, maxLabeledAa + 1);
        }

        internal void GetRatioNorm20Aif(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10Aif == null)
            {
                ReadQuartilesAif();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians20Aif, counts, maxLabeledAa + 1);
        }

        internal void GetRatioNorm21Aif(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10Aif == null)
            {
                ReadQuartilesAif();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians21Aif, counts, maxLabeledAa + 1);
        }

        /// <summary>
        /// Releases what this layer holds. It disposes clusters, multiplets and interpolators,
        /// closes the three data readers, and drops arrays, maps and paths by setting them to null.
        /// </summary>
        public void Dispose()
        {
            minTimes.Dispose();
            maxTimes.Dispose();
            centerMz.Dispose();
            if (MsmsMatches != null)
            {
                for (int i = 0; i < MsmsMatches.Length; ++i)
                {
                    MsmsMatches[i] = null;
                }
                MsmsMatches = null;
            }
            if (MsmsMatchesMultiplet != null)
            {
                for (int i = 0; i < MsmsMatchesMultiplet.Length; ++i)
                {
                    MsmsMatchesMultiplet[i] = null;
                }
                MsmsMatchesMultiplet = null;
            }
            if (MsmsMatchesMultipletPrec != null)
            {
                for (int i = 0; i < MsmsMatchesMultipletPrec.Length; ++i)
                {
                    MsmsMatchesMultipletPrec[i] = null;
                }
                MsmsMatchesMultipletPrec = null;
            }
            if (MsmsMatchesSim != null)
            {
                for (int i = 0; i < MsmsMatchesSim.Length; ++i)
                {
                    MsmsMatchesSim[i] = null;
                }
                MsmsMatchesSim = null;
            }
            if (chargePairs != null)
            {
                for (int i = 0; i < chargePairs.Length; ++i)
                {
                    chargePairs[i] = null;
                }
                chargePairs = null;
            }
            if (intensityCorrectionMz != null)
            {
                intensityCorrectionMz.Dispose();
                intensityCorrectionMz = null;
            }
            if (intensityCorrectionRt != null)
            {
                intensityCorrectionRt.Dispose();
                intensityCorrectionRt = null;
            }
            if (IsotopeClusters != null)
            {
                for (int i = 0; i < IsotopeClusters.Length; ++i)
                {
                    if (IsotopeClusters[i] != null)
                    {
                        IsotopeClusters[i].Dispose();
                        IsotopeClusters[i] = null;
                    }
                }
                IsotopeClusters = null;
            }
            if (IsotopeClustersSim != null)
            {
                for (int i = 0; i < IsotopeClustersSim.Length; ++i)
                {
                    if (IsotopeClustersSim[i] != null)
                    {
                        IsotopeClustersSim[i].Dispose();
                        IsotopeClustersSim[i] = null;
                    }
                }
                IsotopeClustersSim = null;
            }
            if (IsotopeClustersAif != null)
            {
                for (int i = 0; i < IsotopeClustersAif.Length; ++i)
                {
                    if (IsotopeClustersAif[i] != null)
                    {
                        IsotopeClustersAif[i].Dispose();
                        IsotopeClustersAif[i] = null;
                    }
                }
                IsotopeClustersAif = null;
            }
            if (multiplets != null)
            {
                for (int i = 0; i < multiplets.Length; ++i)
                {
                    if (multiplets[i] != null)
                    {
                        multiplets[i].Dispose();
                        multiplets[i] = null;
                    }
                }
                multiplets = null;
            }
            if (multipletsAif != null)
            {
                for (int i = 0; i < multipletsAif.Length; ++i)
                {
                    if (multipletsAif[i] != null)
                    {
                        multipletsAif[i].Dispose();
                        multipletsAif[i] = null;
                    }
                }
                multipletsAif = null;
            }
            if (multipletsSim != null)
            {
                for (int i = 0; i < multipletsSim.Length; ++i)
                {
                    if (multipletsSim[i] != null)
                    {
                        multipletsSim[i].Dispose();
                        multipletsSim[i] = null;
                    }
                }
                multipletsSim = null;
            }

            if (IsoClusterIdsByCharge != null)
            {
                for (int i = 0; i < IsoClusterIdsByCharge.Length; ++i)
                {
                    IsoClusterIdsByCharge[i] = null;
                }
                IsoClusterIdsByCharge = null;
            }
            if (IsotopeClusterIdsByChargeSim != null)
            {
                for (int i = 0; i < IsotopeClusterIdsByChargeSim.Length; ++i)
                {
                    IsotopeClusterIdsByChargeSim[i] = null;
                }
                IsotopeClusterIdsByChargeSim = null;
            }
            if (IsotopeClusterIdsByChargeAif != null)
            {
                for (int i = 0; i < IsotopeClusterIdsByChargeAif.Length; ++i)
                {
                    IsotopeClusterIdsByChargeAif[i] = null;
                }
                IsotopeClusterIdsByChargeAif = null;
            }
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (dataReaderSim != null)
            {
                dataReaderSim.Close();
                dataReaderSim = null;
            }
            if (dataReaderAif != null)
            {
                dataReaderAif.Close();
                dataReaderAif = null;
            }

            if (msmsScanNumberToMultipletInfo != null)
            {
                foreach (int sn in msmsScanNumberToMultipletInfo.GetKeys())
                {
                    msmsScanNumberToMultipletInfo[sn] = null;
                }
                msmsScanNumberToMultipletInfo.Clear();
                msmsScanNumberToMultipletInfo = null;
            }
            if (msmsScanNumberToPeakIndex != null)
            {
                msmsScanNumberToPeakIndex.Clear();
                msmsScanNumberToPeakIndex = null;
            }
            if (msmsScanNumberToIsotopeIndex != null)
            {
                msmsScanNumberToIsotopeIndex.Clear();
                msmsScanNumberToIsotopeIndex = null;
            }
            if (msmsScanNumberToMultipletInfoSim != null)
            {
                foreach (int sn in msmsScanNumberToMultipletInfoSim.GetKeys())
                {
                    msmsScanNumberToMultipletInfoSim[sn] = null;
                }
                msmsScanNumberToMultipletInfoSim.Clear();
                msmsScanNumberToMultipletInfoSim = null;
            }
            if (msmsScanNumberToPeakIndexSim != null)
            {
                msmsScanNumberToPeakIndexSim.Clear();
                msmsScanNumberToPeakIndexSim = null;
            }
            if (msmsScanNumberToIsotopeIndexSim != null)
            {
                msmsScanNumberToIsotopeIndexSim.Clear();
                msmsScanNumberToIsotopeIndexSim = null;
            }

            version = null;

            Intensities = null;
            
            FilePos = null;
            
            isotopeClusterPath = null;
            isotopeClusterPathSim = null;
            isotopeClusterPathAif = null;
            
            dataPath = null;
            dataPathSim = null;
            dataPathAif = null;
            
            quartilePath = null;
            quartilePathAif = null;
            quartilePathSim = null;
            
            IsotopeClusterIndices = null;
            
            MsmsMatches = null;
            IsotopeClusters = null;
            Multiplets = null;
            chargePairs = null;
            mzDependentCalibration = null;
            if (intensDependentCalibration != null)
            {
                intensDependentCalibration.Dispose();
                intensDependentCalibration = null;
            }
            Ms2ScanNumbers = null;
            ms1Rt = null;
            ms2Rt = null;
            ms1RtCorrected = null;
            ms2RtCorrected = null;
            IsoClusterIdsByCharge = null;
            scanDependentCalibration = null;

            aifParentMultipletInds = null;
            if (Medians10 != null)
            {
                foreach (int key in Medians10.GetKeys().Where(key => Medians10[key] != null))
                {
                    Medians10[key].Dispose();
                    Medians10[key] = null;
                }
                Medians10.Clear();
                Medians10 = null;
            }
            if (Medians20 != null)
            {
                foreach (int key in Medians20.GetKeys().Where(key => Medians20[key] != null))
                {
                    Medians20[key].Dispose();
                    Medians20[key] = null;
                }
                Medians20.Clear();
                Medians20 = null;
            }
            if (Medians21 != null)
            {
                foreach (int key in Medians21.GetKeys().Where(key => Medians21[key] != null))
                {
                    Medians21[key].Dispose();
                    Medians21[key] = null;
                }
                Medians21.Clear();
                Medians21 = null;
            }

            if (Medians10Aif != null)
            {
                foreach (int key in Medians10Aif.GetKeys().Where(key => Medians10Aif[key] != null))
                {
                    Medians10Aif[key].Dispose();
                    Medians10Aif[key] = null;
                }
                Medians10Aif.Clear();
                Medians10Aif = null;
            }
            if (Medians20Aif != null)
            {
                foreach (int key in Medians20Aif.GetKeys().Where(key => Medians20Aif[key] != null))
                {
                    Medians20Aif[key].Dispose();
                    Medians20Aif[key] = null;
                }
                Medians20Aif.Clear();
                Medians20Aif = null;
            }
            if (Medians21Aif != null)
            {
                foreach (int key in Medians21Aif.GetKeys().Where(key => Medians21Aif[key] != null))
                {
                    Medians21Aif[key].Dispose();
                    Medians21Aif[key] = null;
                }
                Medians21Aif.Clear();
                Medians21Aif = null;
            }

            if (Medians10Sim != null)
            {
                foreach (int key in Medians10Sim.GetKeys().Where(key => Medians10Sim[key] != null))
                {
                    Medians10Sim[key].Dispose();
                    Medians10Sim[key] = null;
                }
                Medians10Sim.Clear();
                Medians10Sim = null;
            }
            if (Medians20Sim != null)
            {
                foreach (
                    int key in
                    Medians20Sim.GetKeys().Where(key => Medians20Sim[key] != null).Where(key => Medians20Sim[key] != null))
                {
                    Medians20Sim[key].Dispose();
                    Medians20Sim[key] = null;
                }
                Medians20Sim.Clear();
                Medians20Sim = null;
            }
            if (Medians21Sim != null)
            {
                foreach (
                    int key in
                    Medians21Sim.GetKeys().Where(key => Medians21Sim[key] != null)
                                .Where(key => Medians21Sim[key] != null).Where(key => Medians21Sim[key] != null))
                {
                    Medians21Sim[key].Dispose();
                    Medians21Sim[key] = null;
                }
                Medians21Sim.Clear();
                Medians21Sim = null;
            }
        }

        /// <summary>
        /// Counts full-scan peaks with at least one MS2 match and, through multi, those with more
        /// than one. Both are 0 when no match file exists.
        /// </summary>
        internal int CountSequencedPeaks(out int multi)
        {
            if (MsmsMatches == null)
            {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null)
            {
                multi = 0;
                return 0;
            }
            int result = 0;
            multi = 0;
            // Indexes MsmsMatches up to PeakCount, so the match array must cover every counted
            // peak.
            for (int i = 0; i < PeakCount; i++)
            {
                int[] m = MsmsMatches[i];
                if (m == null)
                {
                    continue;
                }
                if (m.Length > 0)
                {
                    ++result;
                }
                if (m.Length > 1)
                {
                    ++multi;
                }
            }
            return result;
        }

        /// <summary>
        /// Same counts per isotope cluster, plus how many matched clusters have charge above one.
        /// </summary>
        internal int CountSequencedIsos(out int multi, out int chargeGreaterOne)
        {
            if (MsmsMatches == null)
            {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null)
            {
                multi = 0;
                chargeGreaterOne = 0;
                return 0;
            }
            int result = 0;
            multi = 0;
            chargeGreaterOne = 0;
            // Clusters are checked through GetMsmsIdsForIsotopeCluster, so a match shared by two
            // member peaks counts toward multi.
            for (int i = 0; i < IsotopeClusterCount; i++)
            {
                IList<int> matches = GetMsmsIdsForIsotopeCluster(i);
                if (matches.Count > 0)
                {
                    ++result;
                    IsotopeCluster ic = GetIsotopeCluster(i);
                    if (ic.Charge > 1)
                    {
                        ++chargeGreaterOne;
                    }
                }
                if (matches.Count > 1)
                {
                    ++multi;
                }
            }
            return result;
        }

        /// <summary>
        /// For each multiplet, counts whether it is matched, multiply matched and identified;
        /// identified means at least one matched MS2 scan has an entry in silIden.
        /// </summary>
        internal int CountSequencedSils(Identifications silIden, out int multi, out int identified)
        {
            if (MsmsMatches == null)
            {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null)
            {
                multi = 0;
                identified = 0;
                return 0;
            }
            int result = 0;
            multi = 0;
            identified = 0;
            for (int i = 0; i < MultipletCount; i++)
            {
                int[] matches = GetMsmsIdsForMultiplet(i);
                if (matches.Length > 0)
                {
                    ++result;
                }
                if (matches.Length > 1)
                {
                    ++multi;
                }
                if (IsIdentified(matches, silIden))
                {
                    ++identified;
                }
            }
            return result;
        }

        /// <summary>
        /// Any non-negative index from silIden counts as identified, and the first one found ends
        /// the search.
        /// </summary>
        private bool IsIdentified(IEnumerable<int> msmsIds, Identifications silIden)
        {
            foreach (int si in msmsIds)
            {
                // si is an MS2 index, so Ms2ScanNumbers must be loaded.
                int scanNumber = Ms2ScanNumbers[si];
                int ind = silIden.GetIndexByScanNumber(scanNumber);
                if (ind >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stored in memory only; WriteCalibration persists it with the ppm flag.
        /// </summary>
        internal void SetTimeDependentMassCorrection(double[] corr, bool isPpm)
        {
            scanDependentCalibration = corr;
            massRecalibrationInPpm = isPpm;
        }

        /// <summary>
        /// Rewrites the full-scan data file with corrected masses. Every peak is read in order,
        /// corrected and written to a temporary file, which then replaces the original.
        /// </summary>
        internal void CorrectMasses(double[] scanDependentCali, bool isPpm, IntensityDetermination intensityDetermination)
        {
            // The corrected stream goes to a temp file first, so the original stays intact until
            // every peak has been written.
            string temp = dataPath + Filenames.Suffix.Tmp1;
            BinaryWriter writer = FileUtils.GetBinaryWriter(temp);
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int i = 0; i < PeakCount; i++)
            {
                Peak p = new Peak(dataReader);
                p.CorrectMasses(scanDependentCali, isPpm, intensityDetermination);
                p.Write(writer);
            }
            writer.Close();
            // The reader holds the data file open, so it is closed before the delete. The next
            // peak read reopens the new file through InitReader.
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            File.Delete(dataPath);
            File.Move(temp, dataPath);
        }

        /// <summary>
        /// Returns the position of the most intense peak within the cluster's Members list, not a
        /// peak index; Members[result] gives the index.
        /// </summary>
        public int GetMostIntensePeakIndexOfIsotopeCluster(int ind)
        {
            IsotopeCluster ic = GetIsotopeCluster(ind);
            float[] subArray = ArrayUtils.SubArray(Intensities, ic.Members);
            int maxInd = ArrayUtils.MaxInd(subArray);
            return maxInd;
        }

        /// <summary>
        /// AIF version, again returning a position within Members.
        /// </summary>
        public int GetMostIntensePeakIndexOfIsotopeClusterAif(int ind)
        {
            IsotopeCluster ic = GetIsotopeClusterAif(ind);
            float[] subArray = ArrayUtils.SubArray(IntensitiesAif, ic.Members);
            int maxInd = ArrayUtils.MaxInd(subArray);
            return maxInd;
        }

        public int GetMostIntensePeakIndexOfIsotopeClusterSim(int ind)
        {
            IsotopeCluster ic = GetIsotopeClusterSim(ind);
            float[] subArray = ArrayUtils.SubArray(IntensitiesSim, ic.Members);
            int maxInd = ArrayUtils.MaxInd(subArray);
            return maxInd;
        }

        /// <summary>
        /// Builds one AIF MS/MS spectrum per full-scan multiplet. It selects correlated AIF
        /// multiplets, clusters and single peaks, records which multiplet claimed each AIF peak,
        /// and writes text and binary spectra plus the search parameters. It ends by handing the
        /// binary data to the run and sorting the text file by mass.
        /// </summary>
        public void ProcessAifMsms(bool firstSearch, MsLib.Raw.RawFileLayer rawFile, RunLayer run, DorleRaParams mqpar,
            GroupParams param1, double corr, int tx)
        {
            // One-letter codes of all amino acids in the parameters; position j pairs with
            // AaCounts[j] below.
            var aas = AminoAcids.GetSingleLetters(param1.GetAllAas());
            // MS2-to-MS1 index table that Convert uses to put AIF and full-scan profiles on one
            // scan axis.
            var ms2IndToMs1Ind = rawFile.GetMs2IndToMs1Ind(0);
            IPeakListLayer peakl1 = new PeakListFullScan(this);
            IPeakListLayer peakl2 = new PeakListAif(this);
           
            // Parent multiplets, clusters and peaks in the AIF data, found by profile correlation
            // within the instrument's default peptide centroid tolerance.
            var parentMultipletSilInds = GetParentMultiplets(peakl1, peakl2, ms2IndToMs1Ind, 0.55, param1.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides), param1.msInstrument.CentroidMatchTolInPpmDefault);
            var parentMultipletIsoClustInds = GetParentIsotopeClusters(peakl1, peakl2, ms2IndToMs1Ind, 0.55, param1.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides), param1.msInstrument.CentroidMatchTolInPpmDefault);
            var parentMultipletPeakInds = GetParentPeaks(ms2IndToMs1Ind, 0.55, param1.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides), param1.msInstrument.CentroidMatchTolInPpmDefault);
            // Elution range of each AIF cluster from its members' min and max times, used by
            // GetIsoInds.
            var minRt = new float[IsotopeClusterCountAif];
            var maxRt = new float[IsotopeClusterCountAif];
            for (int i = 0; i < IsotopeClusterCountAif; ++i)
            {
                CalcIsoFullRtMinMax(i, out minRt[i], out maxRt[i]);
            }

            // Output paths beside this layer's files: text spectra, search parameters, binary
            // spectra, and an index path handed to MsmsDataAif.
            var apexPath = this.basePath + Filenames.Suffix.FullApl;
            var aparPath = this.basePath + Filenames.Suffix.FullApar;
            var aplbinPath = this.basePath + Filenames.Suffix.FullAplBin;
            var aplindPath = this.basePath + Filenames.Suffix.FullAplInd;

            // Search parameters are set for AIF with the MS/MS tolerance in ppm and written beside
            // the spectra.
            var aifSearchParams = param1.GetAifSearchEngineParams(firstSearch, mqpar);
            aifSearchParams.SetForAllIonFragmentation(mqpar.aifMsmsTol, "ppm", tx);
            aifSearchParams.Write(aparPath);
            // The text and binary spectrum files are written side by side, one block per
            // multiplet.
            var swApl = new StreamWriter(apexPath);
            var bwBin = FileUtils.GetBinaryWriter(aplbinPath);
            var filepos = new List<long>();

            // Every AIF peak starts without a parent (-1). Each multiplet below claims the peaks
            // it selects, so a peak picked by several multiplets keeps the last index.
            aifParentMultipletInds = new int[PeakCountAif];
            for (int i = 0; i < aifParentMultipletInds.Length; ++i)
            {
                aifParentMultipletInds[i] = -1;
            }

            // Each full-scan multiplet produces exactly one spectrum block and one binary record.
            for (int i = 0; i < MultipletCount; i++)
            {
                double mass = GetCalibratedMultipletMass(i);
                int charge = GetMultipletCharge(i);
                var s = GetMultiplet(i);
                var counts = s.AaCounts;
                // Composition is one-letter code plus count, joined by StringUtils.Concat with
                // ';'; counts {1, 0} for K and R give K1;R0.
                var compostion = new string[counts.Length];
                for (int j = 0; j < compostion.Length; ++j)
                {
                    compostion[j] = aas[j].ToString() + counts[j];
                }
                var composition = StringUtils.Concat(";", compostion);
                int intensProfStart;
                // Elution profile of the full-scan multiplet and its first scan, used by the
                // IterativeAif selectors.
                var intensProf = ChargePairDetection.CalcMultipletProfile(s, out intensProfStart, IsotopeClusters,
                    peakl1, Intensities);
                // Selected AIF multiplets, with their label-count arrays and correlations.
                var silInds = IterativeAif.GetSilInds(peakl2, parentMultipletSilInds,
                     charge, s, counts, mass, peakl2,
                    ms2IndToMs1Ind, intensProf, intensProfStart, corr, out int[][] silAacounts,
                    out float[] silCorrs, mqpar.aifMinMass, null, float.NaN, ms1Rt, true);
                // Walks from each selected AIF multiplet to its cluster slots and then to their
                // member peaks; each yielded value is an AIF peak index.
                foreach (int silInd in silInds.SelectMany(silInd => GetMultipletAif(silInd).IsotopeClusterIndices).SelectMany(i1 => GetIsotopeClusterAif(i1).Members))
                {
                    aifParentMultipletInds[silInd] = i;
                }
                // Selected AIF clusters, filtered with the per-cluster retention ranges computed
                // above.
                var isoInds =  IterativeAif.GetIsoInds(peakl2, parentMultipletIsoClustInds, charge, s, mass, peakl2,
                    ms2IndToMs1Ind, intensProf, intensProfStart, corr, minRt, maxRt, out float[] isoCorrs,
                    mqpar.aifMinMass, null, float.NaN, ms1Rt, true);
                foreach (var t in isoInds.SelectMany(isoInd => GetIsotopeClusterAif(isoInd).Members))
                {
                    aifParentMultipletInds[t] = i;
                }
                // Selected single AIF peaks with their correlations.
                var peakInds = IterativeAif.GetPeakInds(peakl2, parentMultipletPeakInds, s, mass,
                    ms2IndToMs1Ind, intensProf, intensProfStart, corr, out float[] peakCorrs,
                    mqpar.aifMinMass, null, float.NaN, ms1Rt, true);
                foreach (int t in peakInds)
                {
                    aifParentMultipletInds[t] = i;
                }
                // Assembles the spectrum from the three selections and their correlations.
                var spec = GetSpectrum(mqpar, silInds, isoInds, peakInds, silCorrs, isoCorrs, peakCorrs, aas, param1.multiplicity);


                // Precursor m/z from the neutral mass: 1998 at charge 2 gives 999 plus a proton,
                // about 1000.007.
                var m = mass / charge + Molecule.massProton;
                // The title carries the raw file name and the multiplet index, linking each block
                // to its full-scan multiplet.
                var name = "RawFile: " + run.RawFileName + " Index: " + i + " _multi_";
                AifMs1Multi.WriteBlockAif(swApl, m, charge, name, spec, composition, mqpar.aifMinMass);
                // Offset of this multiplet's binary record, collected for MsmsDataAif.
                filepos.Add(bwBin.BaseStream.Position);
                bwBin.Write(spec.Count);
                for (int j = 0; j < spec.Count; ++j)
                {
                    bwBin.Write(spec.GetMass(j));
                    bwBin.Write(spec.GetIntensity(j));
                    bwBin.Write(spec.GetMultipletState(j));
                    bwBin.Write(spec.GetWeight(j));
                    // BinaryWriter.Write(string) rejects null, so a missing composition is written
                    // as an empty string.
                    bwBin.Write(spec.GetAacounts(j) ?? "");
                    bwBin.Write(spec.GetCorrelation(j));
                }
            }
            bwBin.Close();
            swApl.Close();
            // Parent indices are written only after all multiplets are processed, since later
            // multiplets can overwrite earlier assignments.
            WriteAifParent();
            // MsmsDataAif receives the binary path, the index path and one offset per multiplet,
            // in multiplet order.
            run.MsmsDataAif = new MsmsDataAif(aplbinPath, aplindPath, filepos.ToArray());
            // The text file is sorted by mass into a side file, which then replaces the original.
            AplParser.SortByMass(apexPath, apexPath + "_");
            File.Delete(apexPath);
            File.Move(apexPath + "_", apexPath);
        }

        /// <param name="silInds">indices in multiple array</param>
        /// <param name="isoInds">indices in isotopecluster array</param>
        /// <param name="peakInds">indices in peak array</param>
        private AifSpectrum GetSpectrum(DorleRaParams ap, IList<int> silInds, IList<int> isoInds, IList<int> peakInds,
            IList<float> silCorrs, IList<float> isoCorrs, IList<float> peakCorrs, IList<char> aas, byte multiplicity)
        {
            // Parallel lists with one entry per spectrum line, sorted together by mass at the end.
            var masslist = new List<double>();
            var intenslist = new List<float>();
            var statlist = new List<int>();
            var weightlist = new List<int>();
            var diffAccumulatedAacounts = new List<string>();
            var correlationList = new List<float>();
            var isPrecursorList = new List<bool>();
            var idxList = new List<int>();


            for (int i = 0; i < silInds.Count; i++)
            {
                int msInd = silInds[i];
                var s = GetMultipletAif(msInd);
                // Without labels, a multiplet adds one line at its calibrated mass plus a proton,
                // with its first intensity, the isotope weight and state -1.
                if (multiplicity == 1)
                {
                    double mass = GetCalibratedMultipletMassAif(msInd) + Molecule.massProton;
                    float intens = s.Intensities[0];
                    masslist.Add(mass);
                    intenslist.Add(intens);
                    weightlist.Add(ap.aifIsoWeight);
                    statlist.Add(-1);
                    diffAccumulatedAacounts.Add(null);
                    correlationList.Add(silCorrs[i]);
                    isPrecursorList.Add(true);
                    idxList.Add(0);
                }
                else
                {
                    // A labeled multiplet adds one line per label state j: base mass plus that
                    // state's difference, state j, the SIL weight and the composition string.
                    var aaCounts = s.AaCounts;
                    double mass = GetCalibratedMultipletMassAif(msInd) + Molecule.massProton;
                    var intensities = s.Intensities;
                    var massDiffs = s.MassDiffs;
                    var compostion = new string[aaCounts.Length];
                    for (int j = 0; j < compostion.Length; ++j)
                    {
                        compostion[j] = aas[j].ToString() + aaCounts[j];
                    }
                    var composition = StringUtils.Concat(";", compostion);
                    for (int j = 0; j < massDiffs.Length; j++)
                    {
                        masslist.Add(mass + massDiffs[j]);
                        intenslist.Add(intensities[j]);
                        weightlist.Add(ap.aifSilWeight);
                        statlist.Add(j);
                        diffAccumulatedAacounts.Add(composition);
                        correlationList.Add(silCorrs[i]);
                        isPrecursorList.Add(true);
                        idxList.Add(0);
                    }
                }
            }

            // Each selected AIF cluster adds one line with its cluster intensity and the isotope
            // weight.
            for (int i = 0; i < isoInds.Count; i++)
            {
                int msInd = isoInds[i];
                var ic = GetIsotopeClusterAif(msInd);
                // The neutral mass estimate plus a proton, matching the multiplet lines.
                double mass = GetMassEstimateAif(msInd) + Molecule.massProton;
                float intens = ic.Intensity;
                masslist.Add(mass);
                intenslist.Add(intens);
                weightlist.Add(ap.aifIsoWeight);
                statlist.Add(-1);
                diffAccumulatedAacounts.Add(null);
                correlationList.Add(isoCorrs[i]);
                isPrecursorList.Add(true);
                idxList.Add(0);
            }

            // Single peaks are the only lines marked as not a precursor.
            for (int i = 0; i < peakInds.Count; i++)
            {
                int msInd = peakInds[i];
                // Calibration is loaded here because GetMzAif(int, out int, double) does not load
                // it itself.
                if (mzDependentCalibration == null)
                {
                    ReadCalibration();
                }
                int npoints;
                // A single peak keeps its m/z as the mass, with weight 1; NaN is passed as the
                // intensity argument.
                double mass = GetMzAif(msInd, out npoints, double.NaN);
                float intens = IntensitiesAif[msInd];

                masslist.Add(mass);
                intenslist.Add(intens);
                weightlist.Add(1);
                statlist.Add(-1);
                diffAccumulatedAacounts.Add(null);
                correlationList.Add(peakCorrs[i]);
                isPrecursorList.Add(false);
                idxList.Add(0);
            }


            var massarray = masslist.ToArray();
            // One ordering by mass sorts every parallel array, so each line's fields stay
            // together.
            int[] order = ArrayUtils.Order(massarray);
            massarray = ArrayUtils.SubArray(massarray, order);
            var intensarray = ArrayUtils.SubArray(intenslist.ToArray(), order);
            var statarray = ArrayUtils.SubArray(statlist.ToArray(), order);
            var weightarray = ArrayUtils.SubArray(weightlist.ToArray(), order);
            var accuAaCounts = ArrayUtils.SubArray(diffAccumulatedAacounts.ToArray(), order);
            var correlationarray = ArrayUtils.SubArray(correlationList.ToArray(), order);
            var isPrecursorArray = ArrayUtils.SubArray(isPrecursorList.ToArray(), order);
            var idxArray = ArrayUtils.SubArray(idxList.ToArray(), order);
            
            var rv = new AifSpectrum(massarray, intensarray, statarray, weightarray, accuAaCounts, correlationarray,
                isPrecursorArray, idxArray);
            // RemoveRedundancies runs with the MS/MS tolerance before TopX reduces the spectrum.
            rv.RemoveRedundancies(ap.aifMsmsTol);
            // TopX returns a new spectrum, which replaces rv.
            rv = rv.TopX(ap.aifTopx, 100);
            return rv;
        }

        /// <summary>
        /// Earliest start and latest end over the cluster's members. A cluster with no members
        /// returns float.MaxValue and float.MinValue.
        /// </summary>
        internal void CalcIsoFullRtMinMax(int i, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            var ic = GetIsotopeClusterAif(i);
            foreach (int t in ic.Members)
            {
                if (MinTimesAif[t] < min)
                {
                    min = MinTimesAif[t];
                }
                if (MaxTimesAif[t] > max)
                {
                    max = MaxTimesAif[t];
                }
            }
        }

        /// <summary>
        /// Returns indices of AIF clusters that have a same-charge full-scan cluster within the
        /// mass tolerance whose elution profile correlates above corrThresh.
        /// </summary>
        internal int[] GetParentIsotopeClusters(IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind,
            double corrThresh, double matchTol, bool matchInPpm)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            if (IsotopeClustersAif == null)
            {
                ReadIsotopeClustersAif();
            }
            // masses[i] is cluster i's neutral mass estimate from its own pattern start.
            double[] masses = new double[IsotopeClusters.Length];
            for (int i = 0; i < IsotopeClusters.Length; i++)
            {
                masses[i] = GetMassEstimate(i);
            }
            // Sorting lets the tolerance window be bounded by index; order maps sorted positions
            // back to cluster indices.
            int[] order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);

            List<int> result = new List<int>();
            for (int i = 0; i < IsotopeClustersAif.Length; i++)
            {
                IsotopeCluster aifIc = GetIsotopeClusterAif(i);
                double aiM = GetMassEstimateAif(i);
                int aiC = aifIc.Charge;
                // A ppm tolerance scales with mass: 10 ppm at 2000 gives 0.02.
                double dm = matchInPpm ? matchTol * 1e-6 * aiM : matchTol;
                // The two bounds delimit the sorted positions whose masses are then examined.
                int lim = ArrayUtils.CeilIndex(masses, aiM - dm);
                int uim = ArrayUtils.FloorIndex(masses, aiM + dm);
                // -1 from either bound means no full-scan mass falls inside the window.
                if (lim == -1 || uim == -1)
                {
                    continue;
                }
                for (int j = lim; j <= uim; j++)
                {
                    int tt = order[j];
                    IsotopeCluster ic = GetIsotopeCluster(tt);
                    int c = ic.Charge;
                    // Only clusters of the same charge are compared.
                    if (aiC != c)
                    {
                        continue;
                    }
                    int aifProfSca;
                    float[] aifProfil = LabelAssembly.CalcIsotopeClusterProfile(aifIc, out aifProfSca, peakListFrag, true);
                    // AIF profiles start at an MS2 scan index; converting it to an MS1 index puts
                    // both profiles on the same axis before correlating.
                    aifProfSca = Convert(ms2IndToMs1Ind, aifProfSca);

                    int profilStart;
                    var profil = LabelAssembly.CalcIsotopeClusterProfile(ic, out profilStart, peakList, true);
                    if (LabelAssembly.Correlate(aifProfil, aifProfSca, profil, profilStart) > corrThresh)
                    {
                        result.Add(i);
                        // One matching parent is enough, so each AIF cluster is added at most
                        // once.
                        break;
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Maps an MS2 index to its MS1 index. Negative indices pass through, and indices past the
        /// table map to one after the last entry's MS1 index.
        /// </summary>
        public static int Convert(int[] ms2IndToMs1Ind, int ms2Ind)
        {
            if (ms2Ind < 0)
            {
                return ms2Ind;
            }
            // Example: a table ending in 412 maps any later MS2 index to 413.
            if (ms2Ind >= ms2IndToMs1Ind.Length)
            {
                return ms2IndToMs1Ind[ms2IndToMs1Ind.Length - 1] + 1;
            }
            return ms2IndToMs1Ind[ms2Ind];
        }

        /// <summary>
        /// Returns AIF peak indices that have a full-scan peak within tolerance whose time interval
        /// overlaps and whose profile correlates above corrThresh. Each candidate Peak is read from
        /// disk through the shared readers.
        /// </summary>
        internal int[] GetParentPeaks(int[] ms2IndToMs1Ind, double corrThresh, double matchTol, bool matchInPpm)
        {
            // CenterMz is searched as it stands, and each candidate j indexes MinTimes, MaxTimes
            // and GetPeak directly.
            double[] masses = CenterMz;
            List<int> result = new List<int>();
            for (int i = 0; i < CenterMzAif.Length; i++)
            {
                Peak p = GetPeakAif(i);
                double m = CenterMzAif[i];
                double dm = matchInPpm ? matchTol * 1e-6 * m : matchTol;
                int lim = ArrayUtils.CeilIndex(masses, m - dm);
                int uim = ArrayUtils.FloorIndex(masses, m + dm);
                if (lim == -1 || uim == -1)
                {
                    continue;
                }
                for (int j = lim; j <= uim; j++)
                {
                    // Skips full-scan peaks whose elution interval does not overlap the AIF
                    // peak's.
                    if (MinTimesAif[i] > MaxTimes[j])
                    {
                        continue;
                    }
                    if (MaxTimesAif[i] < MinTimes[j])
                    {
                        continue;
                    }
                    Peak pp = GetPeak(j);
                    int aifProfilStart;
                    var aifProfil = LabelAssembly.CalcPeakProfile(p, out aifProfilStart, true);
                    aifProfilStart = Convert(ms2IndToMs1Ind, aifProfilStart);
                    int profilStart;
                    var profil = LabelAssembly.CalcPeakProfile(pp, out profilStart, true);
                    if (LabelAssembly.Correlate(aifProfil, aifProfilStart, profil, profilStart) > corrThresh)
                    {
                        result.Add(i);
                        break;
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Like GetParentIsotopeClusters but for multiplets, using calibrated multiplet masses.
        /// </summary>
        internal int[] GetParentMultiplets(IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind, double corrThresh, double matchTol, bool matchInPpm)
        {
            // Multiplet masses are computed once and sorted for the window search.
            double[] masses = new double[Multiplets.Length];
            for (int i = 0; i < Multiplets.Length; i++)
            {
                masses[i] = GetCalibratedMultipletMass(i);
            }
            int[] order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);

            List<int> result = new List<int>();
            for (int i = 0; i < MultipletsAif.Length; i++)
            {
                Multiplet aifS = GetMultipletAif(i);
                double aiM = GetCalibratedMultipletMassAif(i);
                int aiC = GetMultipletChargeAif(i);
                double dm = matchInPpm ? matchTol * 1e-6 * aiM : matchTol;
                int lim = ArrayUtils.CeilIndex(masses, aiM - dm);
                int uim = ArrayUtils.FloorIndex(masses, aiM + dm);
                if (lim == -1 || uim == -1)
                {
                    continue;
                }
                for (int j = lim; j <= uim; j++)
                {
                    Multiplet s = GetMultiplet(order[j]);
                    int c = GetMultipletCharge(order[j]);
                    // A full-scan multiplet qualifies when its charge is at least the AIF
                    // multiplet's; only lower charges are skipped.
                    if (aiC > c)
                    {
                        continue;
                    }
                    int aifProfSca;
                    float[] aifProfil = ChargePairDetection.CalcMultipletProfile(aifS, out aifProfSca, IsotopeClustersAif, peakListFrag,
                        IntensitiesAif);
                    aifProfSca = Convert(ms2IndToMs1Ind, aifProfSca);

                    int profilStart;
                    var profil = ChargePairDetection.CalcMultipletProfile(s, out profilStart, IsotopeClusters, peakList,
                        Intensities);
                    if (LabelAssembly.Correlate(aifProfil, aifProfSca, profil, profilStart) > corrThresh)
                    {
                        result.Add(i);
                        break;
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Writes zero-filled fraction arrays with one entry per MS2 scan, so later reads find a
        /// file of the right length.
        /// </summary>
        public void FillIntensityPercentage(MsLib.Raw.RawFileLayer rawFile)
        {
            IntensityFractionsWindow = new float[rawFile.Ms2Count];
            IntensityFractionsTotal = new float[rawFile.Ms2Count];
            BasePeakFractions = new float[rawFile.Ms2Count];
            WriteIntensityFractions();
        }

        /// <summary>
        /// Same zero-filled placeholder for the three remaining-precursor fractions.
        /// </summary>
        public void FillRemainPrecursorPercentage(MsLib.Raw.RawFileLayer rawFile)
        {
            FractionsPeakBelowPrecursor = new float[rawFile.Ms2Count];
            FractionsIntensityBelowPrecursor = new float[rawFile.Ms2Count];
            FractionsIntensityRemainPrecursor = new float[rawFile.Ms2Count];
            WriteRemainPrecursorPercentage();
        }

        /// <summary>
        /// Fills the given layer, not this one, with one default entry per MS2 scan. Scan numbers
        /// are -1, the not-found value GetMs2PrecursorData also uses, and the rest are zeros.
        /// </summary>
        public void FillPrecursorIntensity(MsLib.Raw.RawFileLayer rawFile, PeakListLayer peakList)
        {
            peakList.PrecursorFullScanNumbers = new int[rawFile.Ms2Count];
            peakList.PrecursorIntensities = new float[rawFile.Ms2Count];
            peakList.PrecursorApexFractions = new float[rawFile.Ms2Count];
            peakList.PrecursorApexOffsets = new int[rawFile.Ms2Count];
            peakList.PrecursorApexOffsetsTime = new float[rawFile.Ms2Count];
            for (int i = 0; i < rawFile.Ms2Count; ++i)
            {
                peakList.PrecursorFullScanNumbers[i] = -1;
            }
            peakList.WritePrecursorData();
        }

        /// <summary>
        /// Replaces the intensity-dependent calibration that every later CalcAverageMz call
        /// receives.
        /// </summary>
        public void Recalibrate3(LinearInterpolator li)
        {
            intensDependentCalibration = li;
        }

        /// <summary>
        /// Sets a constant mass correction range for the whole first dimension.
        /// </summary>
        public void Recalibrate2(int nranges, CubicSpline cs)
        {
            // Every range shares the same spline object.
            mzDependentCalibration = new CubicSpline[nranges];
            for (int i = 0; i < nranges; i++)
            {
                mzDependentCalibration[i] = cs;
            }
        }

        /// <summary>
        /// With fewer than three points, a spline built by CubicSpline(0) is returned without
        /// fitting. Otherwise the spline through (mz, dmmz) is built with both end arguments 0 and
        /// computed.
        /// </summary>
        public static CubicSpline GetSpline(double[] mz, double[] dmmz)
        {
            CubicSpline result;
            if (mz.Length < 3)
            {
                result = new CubicSpline(0);
            }
            else
            {
                result = new CubicSpline(mz, dmmz, 0, 0);
                result.CalcSpline();
            }
            return result;
        }

        /// <summary>
        /// Loads the AIF parent file on first use; the result is -1 for AIF peaks without a parent
        /// multiplet.
        /// </summary>
        public int GetAifParentIndex(int i)
        {
            return AifParentMultipletInds[i];
        }

        /// <summary>
        /// Builds and writes complexity data for one file index from the given parameter file.
        /// </summary>
        public static void CalcComplexityData(int fileIndex, string mqparFile)
        {
            ComplexityData cd = new ComplexityData(fileIndex, mqparFile);
            cd.Write();
        }

        /// <summary>
        /// Reads complexity data from this layer's complexity file.
        /// </summary>
        public ComplexityData GetComplexityData()
        {
            string cdpath = this.basePath + Filenames.Suffix.Compl;
            ComplexityData cd = new ComplexityData(cdpath);
            cd.Read();
            return cd;
        }

        /// <summary>
        /// Stores the raw file's scan numbers and times, writes the count files, and assigns null
        /// to the FilePos arrays. AIF counts are written only for all-ion-fragmentation runs.
        /// </summary>
        public void Write2(LcmsRunType lcmsRunType, MsLib.Raw.RawFileLayer rawFile, string name, BasicGroupParams param)
        {
            SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            this.WriteCount();
            this.FilePos = null;
            this.WriteCountSim();
            this.FilePosSim = null;
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                this.WriteCountAif();
                this.FilePosAif = null;
            }
        }

        /// <summary>
        /// Streams every full-scan peak from the start and lets each add its contribution to a, b
        /// and valid, then closes the reader.
        /// </summary>
        internal void CalcCalibrationMatrix(double[,] a, double[] b, bool[] valid)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int i = 0; i < PeakCount; i++)
            {
                Peak p = new Peak(dataReader);
                p.CalcCalibrationMatrix(a, b, valid);
            }
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
        }

        /// <summary>
        /// Places the file name in a p0 (positive) or n0 subfolder beside it. With base path
        /// /data/run1 and positive true, layerFolder is /data/p0 and the result is /data/p0/run1.
        /// </summary>
        public static string CalcLayerPath(string basePath, bool positive, out string layerFolder)
        {
            string folder = Path.GetDirectoryName(basePath);
            string name = Path.GetFileName(basePath);
            layerFolder = Path.Combine(folder, positive ? "p0" : "n0");
            return Path.Combine(layerFolder, name);
        }
    }
}
