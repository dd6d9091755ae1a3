/*
 * Reads mass spectrometry scans from one .raw file through an IThermoFile reader, turning them
 * into the ScanInfo records and mass/intensity arrays that the RawFile base works with. Most
 * accessors check preInitialized and call PreInit first, and PreInit opens Path and selects MS
 * controller 1, so any of them can be the first call once Path is set. Per-scan metadata comes
 * from three places: the scan filter text, parsed with space-delimited token searches and the
 * static regexes; the trailer-extra label/value arrays; and the scan header. The public Get*
 * wrappers near the end pass reader calls straight through, and most of them do not open the file
 * themselves.
 */
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Util;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PluginRawThermo
{

    /// <summary>
    /// Reader plug-in for single .raw files: not folder based, no grid, and the
    /// MsInstrument.thermoOrbi instrument as default.
    /// </summary>
    public class ThermoRawFile : RawFile
    {
        /// <summary>
        /// Filter patterns: regex1 finds a "low-high" pair, regex2 takes the text between the first
        /// '[' and the last ']', regex3 takes a number directly before '@', and regex4 takes one
        /// of the fragmentation tokens hcd, cid, etd or pqd followed by any digits.
        /// </summary>
        static readonly Regex regex1 = new Regex(@"([0-9\.]+)-([0-9\.]+)");
        static readonly Regex regex2 = new Regex(@"\[(.*)\]");
        static readonly Regex regex3 = new Regex(@"([0-9\.]+)@");
        static readonly Regex regex4 = new Regex(@"(hcd|cid|etd|pqd)([0-9\.]*)");


        /// <summary>
        /// Pairs a controller type, one of the CONTROLLER_* codes, with a controller number, in the
        /// same form that SetCurrentController takes.
        /// </summary>
        public struct Controller
        {
            public readonly int controllerType;
            public readonly int controllerNumber;
            public Controller(int controllerType, int controllerNumber)
            {
                this.controllerType = controllerType;
                this.controllerNumber = controllerNumber;
            }
        }

        /// <summary>
        /// Reader created by PreInit and closed and cleared by Dispose; null before the first
        /// PreInit.
        /// </summary>
        private IThermoFile rawFile;

        /// <summary>
        /// Opens the file on demand, then narrows the reader's maximum integrated intensity to
        /// float.
        /// </summary>
        protected override float MaximumIntensity
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }

                double max = double.MaxValue;
                rawFile.GetMaxIntegratedIntensity(ref max);

                return (float)max;
            }
        }

        protected override string Name
        {
            get
            {
                return "Thermo raw file";
            }
        }

        public override MsInstrument DefaultInstrument
        {
            get
            {
                return MsInstrument.thermoOrbi;
            }
        }

        /// <summary>
        /// True when the COM reader class can be instantiated; any exception during creation gives
        /// false.
        /// </summary>
        public override bool IsInstalled
        {
            get
            {
                // Asked of a reader without a file, so only the COM reader is created here; PreInit
                // would fail on opening the missing file.
                try
                {
                    new MSFileReaderLib.MSFileReader_XRawfileClass();
                }
                catch (System.Exception)
                {
                    return false;
                }

                return true;
            }
        }

        public override bool IsFolderBased
        {
            get
            {
                return false;
            }
        }

        public override bool NeedsGrid
        {
            get
            {
                return false;
            }
        }

        public override string InstallMessage
        {
            get
            {
                return "The required 'MSFileReader' software appears not to be installed.\nA free version of the MSFileReader can be downloaded from:\n\nhttp://sjsupport.thermofinnigan.com/public/detail.asp?id=703";
            }
        }

        /// <summary>
        /// int.MaxValue remains the result only if the reader leaves the ref argument unwritten.
        /// </summary>
        public override int FirstScanNumber
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }

                int scanNumber = int.MaxValue;
                rawFile.GetFirstSpectrumNumber(ref scanNumber);

                return scanNumber;
            }
        }

        public override int LastScanNumber
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }

                int scanNumber = int.MaxValue;
                rawFile.GetLastSpectrumNumber(ref scanNumber);

                return scanNumber;
            }
        }

        /// <summary>
        /// Creates a fresh reader on each call, opens Path and selects MS controller 1, so Path
        /// must be set before any accessor that calls this.
        /// </summary>
        protected override void PreInit()
        {
            try
            {
                // Any failure leaves preInitialized false and is passed on to the caller, so the
                // next accessor tries to open the file again.
                rawFile = new FilereaderThermoRawfile();
                rawFile.Open(Path);
                // Filter, trailer, header and mass-list calls read from the current controller, so
                // MS data must be selected before any of them.
                rawFile.SetCurrentController(RawfileConstants.CONTROLLER_MS, 1);
                preInitialized = true;
            }
            catch (System.Exception)
            {
                preInitialized = false;
                throw;
            }
        }

        /// <summary>
        /// Sets Path and opens the file at once, so errors from opening are raised here rather than
        /// on the first accessor.
        /// </summary>
        public void Init1(string path1)
        {
            Path = path1;
            PreInit();
        }

        /// <summary>
        /// Builds one ScanInfo by combining filter parsing, trailer-extra lookups, diagnostic
        /// trailers and scan header values; returns null when the scan has no filter.
        /// </summary>
        protected override ScanInfo GetInfoForScanNumber(int scanNumber)
        {
            if (!preInitialized)
            {
                PreInit();
            }

            string filter = XfilterForScanNum(scanNumber);

            object labelsObjArrayTrailerExtra = null;
            object valuesObjArrayTrailerExtra = null;
            int nArraySizeTrailer = -1;

            // Labels and values come back as parallel arrays and are read before the null-filter
            // check; the helpers below search them by label prefix.
            rawFile.GetTrailerExtraForScanNum(scanNumber, ref labelsObjArrayTrailerExtra, ref valuesObjArrayTrailerExtra, ref nArraySizeTrailer);

            string[] labelsTrailerExtra = (string[])labelsObjArrayTrailerExtra;
            string[] valuesTrailerExtra = (string[])valuesObjArrayTrailerExtra;

            if (filter == null)
            {
                //Some msda supplied .RAW files seem to have empty filters (they are just sine waves)
                return null;
            }

            // GetMsLevel and GetSignalType throw for a filter without a recognised ms/ms2/ms3 or
            // p/c token, so such a scan fails here instead of returning null.
            MsLevel msLevel = GetMsLevel(filter);
            SignalType signalType = GetSignalType(filter);

            ScanInfo scanInfo = new ScanInfo();

            // Diagnostic values come from a second trailer read that builds a dictionary; each
            // missing label becomes NaN.
            GetDiagnosticData(scanNumber, out scanInfo.intenseCompFactor, out scanInfo.emIntenseComp, out scanInfo.rawOvFtT, out scanInfo.agcFill);

            scanInfo.msLevel = msLevel;
            scanInfo.isSim = IsSim(filter);
            scanInfo.isSim = false;

            // A profile filter marks the scan as profile-only; the only other outcome of
            // GetSignalType is centroid, which marks it centroid-only.
            if (signalType == SignalType.Profile)
            {
                scanInfo.hasProfile = true;
                scanInfo.hasCentroid = false;
            }
            else
            {
                scanInfo.hasProfile = false;
                scanInfo.hasCentroid = true;
            }

            scanInfo.positiveIonMode = IsPositiveIonMode(filter);
            GetMassRange(filter, out scanInfo.min, out scanInfo.max);

            scanInfo.analyzer = GetMassAnalyzer(filter);

            // Only MS2 scans get a parent m/z, fragmentation type and energy; MS1 and MS3 scans
            // get NaN, unknown and 0.
            if (scanInfo.msLevel == MsLevel.Ms2)
            {
                GetMs2ParentMass(filter, out scanInfo.ms2ParentMz);
                GetMs2FragmentationType(filter, out scanInfo.energy, out scanInfo.ms2FragType);
            }

            else
            {
                scanInfo.ms2ParentMz = double.NaN;
                scanInfo.ms2FragType = FragmentationTypeEnum.unknown;
                scanInfo.energy = 0.0f;
            }

            int numPackets = -1;
            double retentionTime = -1.0;
            double lowMass = -1.0;
            double highMass = -1.0;
            double tic = -1.0;
            double basepeakMass = -1.0;
            double basepeakIntensity = -1.0;
            int numChannels = -1;
            int uniformTime = -1;
            double frequency = -1.0;
            // Of this header read, only the base peak intensity is used; TIC and retention time
            // are fetched again below through GetTic and GetRt.
            rawFile.GetScanHeaderInfoForScanNum(scanNumber, ref numPackets, ref retentionTime, ref lowMass, ref highMass, ref tic, ref basepeakMass, ref basepeakIntensity, ref numChannels, ref uniformTime, ref frequency);

            scanInfo.basepeakIntensity = (float)basepeakIntensity;
            scanInfo.resolution = GetResolution(labelsTrailerExtra, valuesTrailerExtra);
            scanInfo.elapsedTime = GetElapsedScanTime(labelsTrailerExtra, valuesTrailerExtra);

            double monoMz = GetMonoisotopicMz(labelsTrailerExtra, valuesTrailerExtra);
            double iso = GetMs2IsolationWindow(labelsTrailerExtra, valuesTrailerExtra);

            scanInfo.ionInjectionTime = GetIonInjectionTime(labelsTrailerExtra, valuesTrailerExtra);
            scanInfo.ms2MonoMz = monoMz;

            // The isolation window is centred on the parent m/z from the filter: a parent of 500.0
            // with width 2.0 gives 499.0 to 501.0. A missing width, or a non-MS2 scan whose parent
            // is NaN, makes both bounds NaN.
            scanInfo.ms2IsolationMin = scanInfo.ms2ParentMz - (iso / 2);
            scanInfo.ms2IsolationMax = scanInfo.ms2ParentMz + (iso / 2);

            scanInfo.tic = GetTic(scanNumber);
            scanInfo.rt = GetRt(scanNumber);

            return scanInfo;
        }



        /// <summary>
        /// Gets the resolution.
        /// </summary>
        /// <param name="labels">The labels.</param>
        /// <param name="values">The values.</param>
        /// <returns>Resolution if available else 0</returns>
        private static int GetResolution(IList<string> labels, IList<string> values)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                // Matched by prefix, so the label counts with or without its trailing colon. The
                // value is parsed as float and rounded, so "70000.00" gives 70000; a non-numeric
                // value throws.
                if (labels[i].StartsWith("FT Resolution"))
                {
                    return (int)System.Math.Round(float.Parse(values[i]));
                }
            }

            return 0;
        }

        /// <summary>
        /// Splits the reader's 2-by-N mass list, with masses in row 0 and intensities in row 1,
        /// into two parallel arrays. A null list, or any exception, gives a placeholder of masses
        /// 500 and 700 with zero intensity instead of failing.
        /// </summary>
        protected override void GetSpectrum(int scanNumber, bool readCentroids, out double[] masses, out float[] intensities)
        {
            try
            {
                double[,] massList = GetMassList(scanNumber, readCentroids);

                if (massList == null)
                {
                    masses = new double[] { 500, 700 };
                    intensities = new float[2];
                    return;
                }

                // When the reader call inside GetMassList throws, that method returns a 2-by-1
                // zero array, so this path yields a single point at mass 0 with zero intensity
                // rather than the placeholder.
                int size = massList.GetLength(1);
                masses = new double[size];
                intensities = new float[size];

                for (int i = 0; i < size; i++)
                {
                    masses[i] = massList[0, i];
                    intensities[i] = (float)massList[1, i];
                }
            }
            catch (System.Exception)
            {
                masses = new double[] { 500, 700 };
                intensities = new float[2];
            }

        }

        /// <summary>
        /// The finally clears the field even when Close throws, so a second Dispose skips Close; an
        /// exception from Close still propagates, and then base.Dispose is not reached.
        /// </summary>
        public override void Dispose()
        {
            if (rawFile != null)
            {
                try
                {
                    rawFile.Close();
                }
                finally
                {
                    rawFile = null;
                }
            }

            base.Dispose();
        }

        public override string Suffix
        {
            get
            {
                return ".raw";
            }
        }

        /// <summary>
        /// Opens the file on demand and narrows the reader's retention time for the scan to float.
        /// </summary>
        private float GetRt(int scanNumber)
        {
            if (!preInitialized)
            {
                PreInit();
            }

            double rt = double.NaN;
            rawFile.GetRetentionTimeForScanNum(scanNumber, ref rt);
            return (float)rt;
        }

        /// <summary>
        /// Reads the whole scan header but keeps only its TIC, narrowed to float.
        /// </summary>
        private float GetTic(int scanNumber)
        {
            if (!preInitialized)
            {
                PreInit();
            }

            int numPackets = 0;
            double retentionTime = 0.0;
            double lowMass = 0.0;
            double highMass = 0.0;
            double tic = 0.0;
            double basepeakMass = 0.0;
            double basepeakIntensity = 0.0;
            int numChannels = 0;
            int uniformTime = 0;
            double frequency = 0.0;
            rawFile.GetScanHeaderInfoForScanNum(scanNumber, ref numPackets, ref retentionTime, ref lowMass, ref highMass, ref tic, ref basepeakMass, ref basepeakIntensity, ref numChannels, ref uniformTime, ref frequency);

            return (float)tic;
        }

        /// <summary>
        /// The type comes from substring checks, while the energy is the digits right after the
        /// first regex4 token. For "... hcd35.00 ..." the energy is 35.0, and a token with no
        /// digits gives 0.
        /// </summary>
        private static void GetMs2FragmentationType(string filter, out float energy, out FragmentationTypeEnum frag)
        {
            frag = GetMs2FragmentationType(filter);

            float eTmp = 0.0f;

            // Only the first match is read before the break; with no match the energy stays 0.
            foreach (Match match in regex4.Matches(filter))
            {
                eTmp = string.IsNullOrEmpty(match.Groups[2].Value) ? 0.0f : float.Parse(match.Groups[2].Value);
                break;
            }

            energy = eTmp;
        }

        /// <summary>
        /// Tokens are checked case-insensitively in priority order: etd with hcd, etd with cid,
        /// then etd, hcd, cid and pqd alone. A filter with etd and hcd is ethcd, and one with cid
        /// and hcd but no etd counts as hcd.
        /// </summary>
        private static FragmentationTypeEnum GetMs2FragmentationType(string filter)
        {
            string ft = filter.ToLower();
            bool etd = ft.Contains("etd");
            bool hcd = ft.Contains("hcd");
            bool cid;
            bool pqd;

            if (etd && hcd)
            {
                return FragmentationTypeEnum.ethcd;
            }

            cid = ft.Contains("cid");

            if (etd && cid)
            {
                return FragmentationTypeEnum.etcid;
            }

            if (etd)
            {
                return FragmentationTypeEnum.etd;
            }
            if (hcd)
            {
                return FragmentationTypeEnum.hcd;
            }
            if (cid)
            {
                return FragmentationTypeEnum.cid;
            }
            pqd = ft.Contains("pqd");
            if (pqd)
            {
                return FragmentationTypeEnum.pqd;
            }
            return FragmentationTypeEnum.unknown;
        }

        /// <summary>
        /// Prefers the first time in a "Multi Inject Info" trailer, falls back to "Ion Injection
        /// Time (ms)", and gives NaN when neither label exists.
        /// </summary>
        private static float GetIonInjectionTime(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("Multi Inject Info"))
                {
                    // Takes the text after the first '=', or the whole value when there is none,
                    // since IndexOf then gives -1, and splits it on ';'. "IT=12.5;3.1" yields
                    // 12.5. Split always returns at least one entry, so once this label is found
                    // the first entry, or NaN if it does not parse, is returned.
                    string[] injectionTimeList = values[i].Substring(values[i].IndexOf('=') + 1).Split(';');
                    List<float> numericTimes = new List<float>();
                    foreach (string time in injectionTimeList)
                    {
                        float numericValue;
                        if (!float.TryParse(time, out numericValue))
                            numericValue = float.NaN;

                        numericTimes.Add(numericValue);
                    }

                    if (numericTimes.Count > 0)
                        return numericTimes[0];
                }
            }

            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("Ion Injection Time (ms)"))
                {
                    // float.Parse throws on a non-numeric value, unlike the TryParse used above.
                    return float.Parse(values[i]);
                }
            }

            return float.NaN;
        }

        /// <summary>
        /// Prefix match on the trailer label; NaN when the label is absent, and an exception when
        /// its value is not numeric.
        /// </summary>
        private static float GetElapsedScanTime(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("Elapsed Scan Time (sec)"))
                {
                    return float.Parse(values[i]);
                }
            }

            return float.NaN;
        }

        /// <summary>
        /// The prefix is the constant including its colon; NaN when the label is absent.
        /// </summary>
        private static double GetMonoisotopicMz(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith(RawfileConstants.TRAILER_LBL_MONOMZ))
                {
                    return double.Parse(values[i]);
                }
            }

            return double.NaN;
        }

        /// <summary>
        /// GetInfoForScanNumber puts half of this width on each side of the parent m/z; NaN when
        /// the label is absent.
        /// </summary>
        private static double GetMs2IsolationWindow(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("MS2 Isolation Width"))
                {
                    return double.Parse(values[i]);
                }
            }

            return double.NaN;
        }

        /// <summary>
        /// Opens the file on demand and returns the untyped value that the reader writes for the
        /// label in tune segment 0, or null if it writes nothing.
        /// </summary>
        public object GetTuneMethod(string bstrLabel)
        {
            if (!preInitialized)
            {
                PreInit();
            }

            object pvarValue = null;
            rawFile.GetTuneDataValue(0, bstrLabel, ref pvarValue);
            return pvarValue;
        }

        /// <summary>
        /// Case-sensitive search for "SIM" anywhere in the filter.
        /// </summary>
        private static bool IsSim(string filter)
        {
            return filter.Contains("SIM");
        }


        /// <summary>
        /// Requests the scan's mass list with a null filter and zeros for the next three arguments,
        /// centroided when readCentroids is true. A reader exception gives a 2-by-1 zero array so
        /// callers still see two rows; a null list from the reader passes through as null.
        /// </summary>
        protected double[,] GetMassList(int scanNumber, bool readCentroids)
        {
            if (!preInitialized)
            {
                PreInit();
            }

            object pvarMassList = null;
            object pvarPeakFlags = null;
            int pnArraySize = 0;
            double pdCentroidPeakWidth = 0.0;
            try
            {
                rawFile.GetMassListFromScanNum(ref scanNumber, null, 0, 0, 0, readCentroids ? 1 : 0, ref pdCentroidPeakWidth, ref pvarMassList, ref pvarPeakFlags, ref pnArraySize);
            }
            catch (System.Exception)
            {
                return new double[2, 1];
            }

            return (double[,])pvarMassList;
        }

        /// <summary>
        /// Same reader call as GetFilterForScanNum, but opens the file first; a null result is what
        /// GetInfoForScanNumber treats as a scan to skip.
        /// </summary>
        private string XfilterForScanNum(int scanNumber)
        {
            if (!preInitialized)
            {
                PreInit();
            }

            string filter = null;
            rawFile.GetFilterForScanNum(scanNumber, ref filter);
            return filter;
        }

        /// <summary>
        /// Tokens are matched with spaces on both sides so " ms2 " is not taken for " ms "; "FTMS +
        /// p NSI Full ms [400.00-2000.00]" gives Ms1. Levels above 3, or no token at all, throw.
        /// </summary>
        private static MsLevel GetMsLevel(string filter)
        {
            if (filter.IndexOf(" ms ", System.StringComparison.InvariantCulture) != -1)
            {
                return MsLevel.Ms1;
            }
            if (filter.IndexOf(" ms2 ", System.StringComparison.InvariantCulture) != -1)
            {
                return MsLevel.Ms2;
            }
            if (filter.IndexOf(" ms3 ", System.StringComparison.InvariantCulture) != -1)
            {
                return MsLevel.Ms3;
            }
            else
            {
                throw new System.Exception("Unknown MS level: " + filter);
            }
        }

        /// <summary>
        /// Parses the low-high pairs inside the text between the first '[' and the last ']', and
        /// the last pair wins. "[400.00-2000.00]" gives min 400 and max 2000; no brackets or no
        /// pair leaves both NaN.
        /// </summary>
        private static void GetMassRange(string filter, out double min, out double max)
        {
            string massRange = regex2.Match(filter).Groups[1].Value;

            min = double.NaN;
            max = double.NaN;

            foreach (Match match in regex1.Matches(massRange))
            {
                min = double.Parse(match.Groups[1].Value);
                max = double.Parse(match.Groups[2].Value);
            }
        }

        private static void GetMs2ParentMass(string filter, out double parentMz)
        {
            try
            {
                foreach (Match match in regex3.Matches(filter))
                {
                    parentMz = double.Parse(match.Groups[1].Value);
                    return;
                }
            }
            catch (System.Exception)
            {
                foreach (Match match in regex3.Matches(filter))
                {
                    parentMz = double.Parse(match.Groups[1].Value);
                    return;
                }
            }
            parentMz = double.NaN;
        }

        /// <summary>
        /// Positive only when a space-delimited '+' appears; every other filter, including one
        /// marked '-', counts as negative.
        /// </summary>
        private static bool IsPositiveIonMode(string filter)
        {
            return filter.IndexOf(" + ", System.StringComparison.InvariantCulture) != -1;
        }


        /// <summary>
        /// Looks for a space-delimited p token first, then c; a filter with neither throws.
        /// </summary>
        private static SignalType GetSignalType(string filter)
        {
            if (filter.IndexOf(" p ", System.StringComparison.InvariantCulture) != -1)
            {
                return SignalType.Profile;
            }
            if (filter.IndexOf(" c ", System.StringComparison.InvariantCulture) != -1)
            {
                return SignalType.Centroid;
            }
            else
            {
                throw new System.Exception("Unknown spectrum type: " + filter);
            }
        }

        /// <summary>
        /// Case-sensitive search with FTMS checked before ITMS; anything else is Unknown.
        /// </summary>
        private static MsmsMassAnalyzerEnum GetMassAnalyzer(string filter)
        {
            if (filter.IndexOf("FTMS", System.StringComparison.InvariantCulture) != -1)
            {
                return MsmsMassAnalyzerEnum.Ftms;
            }
            if (filter.IndexOf("ITMS", System.StringComparison.InvariantCulture) != -1)
            {
                return MsmsMassAnalyzerEnum.Itms;
            }
            else
            {
                return MsmsMassAnalyzerEnum.Unknown;
            }
        }

        /// <summary>
        /// Looks up each diagnostic trailer by its exact trimmed label, colon included, and gives
        /// NaN for each one that is absent; a present but non-numeric value throws. emIntenseComp
        /// prefers the CTCD Comp trailer and falls back to EM Intens Comp.
        /// </summary>
        private void GetDiagnosticData(int scanNumber, out double intenseCompFactor, out double emIntenseComp, out double rawOvFtT, out float agcFill)
        {
            Dictionary<string, string> trailers = GetTrailerExtraForScanNum(scanNumber);

            intenseCompFactor = trailers.ContainsKey(RawfileConstants.TRAILER_LBL_INTENSE_COMP_FACTOR) ? double.Parse(trailers[RawfileConstants.TRAILER_LBL_INTENSE_COMP_FACTOR]) : double.NaN;
            emIntenseComp = trailers.ContainsKey(RawfileConstants.TRAILER_LBL_CTCD_COMP) ? double.Parse(trailers[RawfileConstants.TRAILER_LBL_CTCD_COMP]) : trailers.ContainsKey(RawfileConstants.TRAILER_LBL_EM_INTENSE_COMP) ? double.Parse(trailers[RawfileConstants.TRAILER_LBL_EM_INTENSE_COMP]) : double.NaN;
            rawOvFtT = trailers.ContainsKey(RawfileConstants.TRAILER_LBL_RAW_OV_FT_T) ? double.Parse(trailers[RawfileConstants.TRAILER_LBL_RAW_OV_FT_T]) : double.NaN;
            agcFill = trailers.ContainsKey(RawfileConstants.TRAILER_LBL_AGC_FILL) ? float.Parse(trailers[RawfileConstants.TRAILER_LBL_AGC_FILL]) : float.NaN;
        }

        /// <summary>
        /// The wrappers from here down pass straight to the reader. Only GetSeqRowInstrumentMethod
        /// opens the file on demand, so the rest need a prior PreInit or Init1, or rawFile is null.
        /// </summary>
        public int GetControllerType(int index)
        {
            int ct = 0;
            rawFile.GetControllerType(index, ref ct);
            return ct;
        }

        /// <summary>
        /// Changes which controller later calls read from; PreInit selects MS controller 1 again
        /// whenever it runs.
        /// </summary>
        public void SetCurrentController(int controllerType, int controllerNumber)
        {
            rawFile.SetCurrentController(controllerType, controllerNumber);
        }

        public Controller GetCurrentController()
        {
            int ct = 0, cn = 0;
            rawFile.GetCurrentController(ref ct, ref cn);
            return new Controller(ct, cn);
        }

        public string[] GetFilters()
        {
            int pnArraySize = -1;
            object pvarFilterArray = null;
            rawFile.GetFilters(ref pvarFilterArray, ref pnArraySize);
            return (string[])pvarFilterArray;
        }

        public string GetFilterForScanNum(int scannumber)
        {
            string filter = null;
            rawFile.GetFilterForScanNum(scannumber, ref filter);
            return filter;
        }

        public int GetNumSpectra()
        {
            int pnSpectra = 0;
            rawFile.GetNumSpectra(ref pnSpectra);
            return pnSpectra;
        }

        public int GetNumInstMethods()
        {
            int pnNumInstMethods = 0;
            rawFile.GetNumInstMethods(ref pnNumInstMethods);
            return pnNumInstMethods;
        }

        public string GetInstMethod(int instMethodItem)
        {
            string method = null;
            rawFile.GetInstMethod(instMethodItem, ref method);
            return method;
        }

        public string GetInstName()
        {
            string name = null;
            rawFile.GetInstName(ref name);
            return name;
        }

        public string GetInstModel()
        {
            string model = null;
            rawFile.GetInstModel(ref model);
            return model;
        }

        public string GetInstSerialNumber()
        {
            string serial = null;
            rawFile.GetInstSerialNumber(ref serial);
            return serial;
        }

        public int GetFirstSpectrumNumber()
        {
            int scanNumber = -1;
            rawFile.GetFirstSpectrumNumber(ref scanNumber);
            return scanNumber;
        }

        public int GetLastSpectrumNumber()
        {
            int scanNumber = -1;
            rawFile.GetLastSpectrumNumber(ref scanNumber);
            return scanNumber;
        }

        public double GetRetentionTime(int scanNumber)
        {
            double retentionTime = 0.0;
            rawFile.GetRetentionTimeForScanNum(scanNumber, ref retentionTime);
            return retentionTime;
        }

        /// <summary>
        /// Builds a label-to-value map with the log's retention time stored first under RT, in its
        /// default string form. Labels and values are trimmed, and only the first entry for a
        /// repeated label is kept, so a log label equal to RT cannot replace the time.
        /// </summary>
        public Dictionary<string, string> GetStatusLogForScanNum(int scanNumber)
        {
            int nArraySize = -1;
            double pdRetTime = -1.0;
            object pvarLabels = null;
            object pvarValues = null;
            rawFile.GetStatusLogForScanNum(scanNumber, ref pdRetTime, ref pvarLabels, ref pvarValues, ref nArraySize);

            Dictionary<string, string> dictionary = new Dictionary<string, string> { { RawfileConstants.STATUS_LBL_RETENTIONTIME, pdRetTime + "" } };
            for (int i = 0; i < nArraySize; i++)
            {
                if (!dictionary.ContainsKey(((string[])pvarLabels)[i].Trim()))
                {
                    dictionary.Add(((string[])pvarLabels)[i].Trim(), ((string[])pvarValues)[i].Trim());
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Labels are added without a duplicate check, so trimmed labels must be unique or
        /// Dictionary.Add throws ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetTrailerExtraForScanNum(int scanNumber)
        {
            int nArraySize = -1;
            object pvarLabels = null;
            object pvarValues = null;
            rawFile.GetTrailerExtraForScanNum(scanNumber, ref pvarLabels, ref pvarValues, ref nArraySize);

            Dictionary<string, string> dictionary = new Dictionary<string, string> { };
            for (int i = 0; i < nArraySize; i++)
            {
                dictionary.Add(((string[])pvarLabels)[i].Trim(), ((string[])pvarValues)[i].Trim());
            }
            return dictionary;
        }

        public int GetNumTuneData()
        {
            int nArraySize = -1;
            rawFile.GetNumTuneData(ref nArraySize);
            return nArraySize;
        }


        /// <summary>
        /// Uses the same trimming and first-entry-wins rule as the status log map, for the given
        /// tune segment.
        /// </summary>
        public Dictionary<string, string> GetTuneData(int segmentNumber)
        {
            int nArraySize = -1;
            object pvarLabels = null;
            object pvarValues = null;
            rawFile.GetTuneData(segmentNumber, ref pvarLabels, ref pvarValues, ref nArraySize);

            Dictionary<string, string> dictionary = new Dictionary<string, string> { };
            for (int i = 0; i < nArraySize; i++)
            {
                if (!dictionary.ContainsKey(((string[])pvarLabels)[i].Trim()))
                {
                    dictionary.Add(((string[])pvarLabels)[i].Trim(), ((string[])pvarValues)[i].Trim());
                }
            }
            return dictionary;
        }

        public int GetNumErrorLog()
        {
            int nArraySize = -1;
            rawFile.GetNumErrorLog(ref nArraySize);
            return nArraySize;
        }

        /// <summary>
        /// Joins the message and its retention time into one string, such as "message @ RT: 1.5".
        /// </summary>
        public string GetErrorLogItem(int itemNumber)
        {
            string pbstrMessage = null;
            double retentionTime = -1.0;
            rawFile.GetErrorLogItem(itemNumber, ref retentionTime, ref pbstrMessage);
            return pbstrMessage + " @ RT: " + retentionTime;
        }

        public string GetInstFlags()
        {
            string pbstrFlags = null;
            rawFile.GetInstFlags(ref pbstrFlags);
            return pbstrFlags;
        }

        public double GetMaxIntegratedIntensity()
        {
            double pdChromMax = double.MaxValue;
            rawFile.GetMaxIntegratedIntensity(ref pdChromMax);
            return pdChromMax;
        }

        /// <summary>
        /// Passes an empty filter and 0 as the centroid argument, the value GetMassList uses when
        /// readCentroids is false. Unlike GetMassList, there is no exception handling, and the
        /// reader's array or null is returned as is.
        /// </summary>
        public double[,] GetMassListFromScanNum(int scanNumber)
        {
            double pdCentroidPeakWidth = -1.0;
            object pvarMassList = null;
            object pvarPeakFlags = null;
            int pnArraySize = -1;
            rawFile.GetMassListFromScanNum(ref scanNumber, "", 0, 0, 0, 0, ref pdCentroidPeakWidth, ref pvarMassList, ref pvarPeakFlags, ref pnArraySize);
            return (double[,])pvarMassList;
        }

        public double GetSeqRowInjectionVolume()
        {
            double pVal = -1.0;
            rawFile.GetSeqRowInjectionVolume(ref pVal);
            return pVal;
        }

        public string GetSeqRowInstrumentMethod()
        {
            if (!preInitialized)
            {
                PreInit();
            }

            string pVal = null;
            rawFile.GetSeqRowInstrumentMethod(ref pVal);
            return pVal;
        }
    }
}
