// Stand-in for Thermo's MSFileReader COM library (namespace MSFileReaderLib), which cannot be had
// here. It offers the members that PluginRawThermo calls and reads a plain text format of its own
// in place of the vendor's binary .raw files:
//
//   ThermoStandInRaw 1                        first line
//   Info<TAB>label<TAB>value                  instrument data: "Instrument name", "Instrument model",
//                                             "Serial number", "Instrument flags", "Injection volume"
//   Method<TAB>text                           one instrument method
//   Tune<TAB>label<TAB>value                  tune data (segment 0)
//   Error<TAB>rt<TAB>message                  error log entry
//   Scan<TAB>n                                starts scan n; scan numbers ascend
//   Filter<TAB>filter                         Thermo filter string, e.g.
//                                             "FTMS + p NSI Full ms [350.00-1800.00]" or
//                                             "FTMS + c NSI d Full ms2 523.7745@hcd28.00 [100.00-1060.00]";
//                                             a scan without it has no filter
//   RT<TAB>minutes                            retention time
//   Trailer<TAB>label<TAB>value               trailer extra value, e.g. "Monoisotopic M/Z:", "Charge State:",
//                                             "Ion Injection Time (ms):", "FT Resolution:", "MS2 Isolation Width:"
//   Status<TAB>label<TAB>value                status log value
//   Peaks<TAB>count                           followed by count lines "m/z<TAB>intensity", ascending m/z
//
// The precursor of an MS2 scan is the m/z before '@' in its filter, with its monoisotopic m/z and
// charge in the trailer. Numbers use '.' as decimal point; lines that are empty or start with '#'
// are skipped. The whole file is read on Open. TIC, base peak and the mass range of the scan header
// come from the peaks (the range from the filter where it has one). A profile scan read as
// centroids gives its local maxima, at the intensity-weighted m/z of the maximum and its two
// neighbours.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MSFileReaderLib
{
    public interface IXRawfile
    {
        void Open(string szFileName);
        void Close();
        void SetCurrentController(int nControllerType, int nControllerNumber);
        void GetControllerType(int nIndex, ref int pnControllerType);
        void GetCurrentController(ref int pnControllerType, ref int pnControllerNumber);
        void GetNumSpectra(ref int pnNumberOfSpectra);
        void GetFirstSpectrumNumber(ref int pnFirstSpectrum);
        void GetLastSpectrumNumber(ref int pnLastSpectrum);
        void GetFilters(ref object pvarFilterArray, ref int pnArraySize);
        void GetFilterForScanNum(int nScanNumber, ref string pbstrFilter);
        void RTFromScanNum(int nScanNumber, ref double pdRT);
        void GetMassListFromScanNum(ref int pnScanNumber, string bstrFilter, int nIntensityCutoffType,
            int nIntensityCutoffValue, int nMaxNumberOfPeaks, int bCentroidResult, ref double pdCentroidPeakWidth,
            ref object pvarMassList, ref object pvarPeakFlags, ref int pnArraySize);
        void GetScanHeaderInfoForScanNum(int nScanNumber, ref int pnNumPackets, ref double pdStartTime,
            ref double pdLowMass, ref double pdHighMass, ref double pdTIC, ref double pdBasePeakMass,
            ref double pdBasePeakIntensity, ref int pnNumChannels, ref int pbUniformTime, ref double pdFrequency);
        void GetNumErrorLog(ref int pnNumErrorLogs);
        void GetErrorLogItem(int nItemNumber, ref double pdRT, ref string pbstrErrorMessage);
        void GetNumTuneData(ref int pnNumTuneData);
        void GetTuneDataValue(int nSegmentNumber, string bstrLabel, ref object pvarValue);
        void GetTuneData(int nSegmentNumber, ref object pvarLabels, ref object pvarValues, ref int pnArraySize);
        void GetStatusLogForScanNum(int nScanNumber, ref double pdStatusLogRT, ref object pvarLabels,
            ref object pvarValues, ref int pnArraySize);
        void GetTrailerExtraForScanNum(int nScanNumber, ref object pvarLabels, ref object pvarValues,
            ref int pnArraySize);
        void GetTrailerExtraValueForScanNum(int nScanNumber, string bstrLabel, ref object pvarValue);
        void GetMaxIntegratedIntensity(ref double pdMaxIntegIntensity);
        void GetNumInstMethods(ref int pnNumInstMethods);
        void GetInstMethod(int nInstMethodItem, ref string pbstrInstMethod);
        void GetInstName(ref string pbstrInstName);
        void GetInstModel(ref string pbstrInstModel);
        void GetInstSerialNumber(ref string pbstrInstSerialNumber);
        void GetInstFlags(ref string pbstrInstFlags);
        void GetSeqRowInjectionVolume(ref double pdInjVol);
        void GetSeqRowInstrumentMethod(ref string pbstrInstMethod);
    }

    public class MSFileReader_XRawfileClass : IXRawfile
    {
        protected class Scan
        {
            internal string filter;
            internal double rt;
            internal readonly List<string[]> trailer = new List<string[]>();
            internal readonly List<string[]> status = new List<string[]>();
            internal double[] mz = new double[0];
            internal double[] intensity = new double[0];
        }

        private static readonly Regex rangeRegex = new Regex(@"\[([0-9.]+)-([0-9.]+)\]");
        private readonly SortedDictionary<int, Scan> scans = new SortedDictionary<int, Scan>();
        private readonly Dictionary<string, string> info = new Dictionary<string, string>();
        private readonly List<string> methods = new List<string>();
        private readonly List<string[]> tune = new List<string[]>();
        private readonly List<string[]> errors = new List<string[]>();
        /// <summary>
        /// Why no file is open: before Open, after Close, or the failure of Open.
        /// </summary>
        private string notOpen = "Open has not been called.";
        private int controllerType = -1;
        private int controllerNumber = -1;

        public void Open(string szFileName)
        {
            scans.Clear();
            info.Clear();
            methods.Clear();
            tune.Clear();
            errors.Clear();
            try
            {
                Read(szFileName);
            }
            catch (Exception e)
            {
                notOpen = "The raw file " + szFileName + " could not be opened: " + e.Message;
                throw;
            }
            notOpen = null;
        }

        private void Read(string szFileName)
        {
            string[] lines = File.ReadAllLines(szFileName);
            if (lines.Length == 0 || !lines[0].StartsWith("ThermoStandInRaw"))
            {
                throw new IOException("The file " + szFileName + " is not a raw file.");
            }
            Scan scan = null;
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0 || lines[i].StartsWith("#")) continue;
                string[] w = lines[i].Split('\t');
                switch (w[0])
                {
                    case "Info": info[w[1]] = w[2]; break;
                    case "Method": methods.Add(w[1]); break;
                    case "Tune": tune.Add(new[] {w[1], w[2]}); break;
                    case "Error": errors.Add(new[] {w[1], w[2]}); break;
                    case "Scan": scans.Add(int.Parse(w[1]), scan = new Scan()); break;
                    case "Filter": scan.filter = w[1]; break;
                    case "RT": scan.rt = Num(w[1]); break;
                    case "Trailer": scan.trailer.Add(new[] {w[1], w[2]}); break;
                    case "Status": scan.status.Add(new[] {w[1], w[2]}); break;
                    case "Peaks":
                        int n = int.Parse(w[1]);
                        scan.mz = new double[n];
                        scan.intensity = new double[n];
                        for (int k = 0; k < n; k++)
                        {
                            string[] p = lines[++i].Split('\t');
                            scan.mz[k] = Num(p[0]);
                            scan.intensity[k] = Num(p[1]);
                        }
                        break;
                    default: throw new IOException("Line " + (i + 1) + " of " + szFileName + " is not understood: " + lines[i]);
                }
            }
        }

        private static double Num(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        public void Close()
        {
            scans.Clear();
            notOpen = "The raw file has been closed.";
        }

        protected void CheckOpen()
        {
            if (notOpen != null) throw new InvalidOperationException(notOpen);
        }

        /// <summary>
        /// An unknown scan number gives an empty scan without filter.
        /// </summary>
        protected Scan GetScan(int scanNumber)
        {
            CheckOpen();
            // A scan number not in the file is not an error here, unlike in the vendor library.
            // Each per-scan method gets zeros, empty arrays and a null filter for it.
            return scans.TryGetValue(scanNumber, out Scan s) ? s : new Scan();
        }

        /// <summary>
        /// Only stores the pair for GetCurrentController, and no reader method looks at it.
        /// Choosing another controller still gives the mass spectrometer data, where the vendor
        /// library would switch to that controller's data.
        /// </summary>
        public void SetCurrentController(int nControllerType, int nControllerNumber)
        {
            CheckOpen();
            controllerType = nControllerType;
            controllerNumber = nControllerNumber;
        }

        /// <summary>
        /// The file holds one controller, the mass spectrometer (type 0).
        /// </summary>
        public void GetControllerType(int nIndex, ref int pnControllerType)
        {
            CheckOpen();
            pnControllerType = nIndex == 0 ? 0 : -1;
        }

        public void GetCurrentController(ref int pnControllerType, ref int pnControllerNumber)
        {
            pnControllerType = controllerType;
            pnControllerNumber = controllerNumber;
        }

        public void GetNumSpectra(ref int pnNumberOfSpectra)
        {
            CheckOpen();
            pnNumberOfSpectra = scans.Count;
        }

        public void GetFirstSpectrumNumber(ref int pnFirstSpectrum)
        {
            CheckOpen();
            pnFirstSpectrum = scans.Count > 0 ? scans.Keys.First() : 1;
        }

        public void GetLastSpectrumNumber(ref int pnLastSpectrum)
        {
            CheckOpen();
            pnLastSpectrum = scans.Count > 0 ? scans.Keys.Last() : 0;
        }

        /// <summary>
        /// The distinct filters in the order of their first scan.
        /// </summary>
        public void GetFilters(ref object pvarFilterArray, ref int pnArraySize)
        {
            CheckOpen();
            string[] filters = scans.Values.Where(s => s.filter != null).Select(s => s.filter).Distinct().ToArray();
            pvarFilterArray = filters;
            pnArraySize = filters.Length;
        }

        public void GetFilterForScanNum(int nScanNumber, ref string pbstrFilter)
        {
            pbstrFilter = GetScan(nScanNumber).filter;
        }

        public void RTFromScanNum(int nScanNumber, ref double pdRT)
        {
            pdRT = GetScan(nScanNumber).rt;
        }

        /// <summary>
        /// The peaks as a [2, n] array, m/z in row 0 and intensity in row 1. The filter, cutoff and
        /// peak-count arguments are not applied.
        /// </summary>
        public void GetMassListFromScanNum(ref int pnScanNumber, string bstrFilter, int nIntensityCutoffType,
            int nIntensityCutoffValue, int nMaxNumberOfPeaks, int bCentroidResult, ref double pdCentroidPeakWidth,
            ref object pvarMassList, ref object pvarPeakFlags, ref int pnArraySize)
        {
            Scan s = GetScan(pnScanNumber);
            var inds = new List<int>();
            // A scan counts as profile only when its filter contains " p ". pdCentroidPeakWidth is
            // neither read nor set here.
            bool centroid = bCentroidResult != 0 && s.filter != null && s.filter.Contains(" p ");
            for (int i = 0; i < s.mz.Length; i++)
            {
                // A point is kept when it is above its left neighbour and at least its right one.
                // So the first and last points never are, and a flat top keeps its leftmost point:
                // intensities 1, 5, 5, 2 keep only index 1.
                if (!centroid || (i > 0 && i < s.mz.Length - 1 && s.intensity[i] > s.intensity[i - 1] &&
                                  s.intensity[i] >= s.intensity[i + 1]))
                {
                    inds.Add(i);
                }
            }
            var list = new double[2, inds.Count];
            for (int k = 0; k < inds.Count; k++)
            {
                int i = inds[k];
                list[0, k] = s.mz[i];
                list[1, k] = s.intensity[i];
                if (centroid)
                {
                    // Example: m/z 100.0, 100.1 and 100.2 with intensities 1, 2 and 1 give a sum
                    // of 4 and m/z (100.0 + 200.2 + 100.2) / 4 = 100.1.
                    double sum = s.intensity[i - 1] + s.intensity[i] + s.intensity[i + 1];
                    list[0, k] = (s.mz[i - 1] * s.intensity[i - 1] + s.mz[i] * s.intensity[i] +
                                  s.mz[i + 1] * s.intensity[i + 1]) / sum;
                }
            }
            pvarMassList = list;
            // Every peak's flag is 0 here, whatever its data.
            pvarPeakFlags = new byte[inds.Count];
            pnArraySize = inds.Count;
        }

        public void GetScanHeaderInfoForScanNum(int nScanNumber, ref int pnNumPackets, ref double pdStartTime,
            ref double pdLowMass, ref double pdHighMass, ref double pdTIC, ref double pdBasePeakMass,
            ref double pdBasePeakIntensity, ref int pnNumChannels, ref int pbUniformTime, ref double pdFrequency)
        {
            Scan s = GetScan(nScanNumber);
            pnNumPackets = s.mz.Length;
            pnNumChannels = s.mz.Length;
            pdStartTime = s.rt;
            Match range = rangeRegex.Match(s.filter ?? "");
            pdLowMass = range.Success ? Num(range.Groups[1].Value) : s.mz.DefaultIfEmpty(0).Min();
            pdHighMass = range.Success ? Num(range.Groups[2].Value) : s.mz.DefaultIfEmpty(0).Max();
            pdTIC = s.intensity.Sum();
            int top = 0;
            for (int i = 1; i < s.mz.Length; i++)
            {
                if (s.intensity[i] > s.intensity[top]) top = i;
            }
            pdBasePeakMass = s.mz.Length > 0 ? s.mz[top] : 0;
            pdBasePeakIntensity = s.mz.Length > 0 ? s.intensity[top] : 0;
            pbUniformTime = 0;
            pdFrequency = 0;
        }

        public void GetNumErrorLog(ref int pnNumErrorLogs)
        {
            CheckOpen();
            pnNumErrorLogs = errors.Count;
        }

        /// <summary>
        /// Items are numbered from 1.
        /// </summary>
        public void GetErrorLogItem(int nItemNumber, ref double pdRT, ref string pbstrErrorMessage)
        {
            CheckOpen();
            pdRT = Num(errors[nItemNumber - 1][0]);
            pbstrErrorMessage = errors[nItemNumber - 1][1];
        }

        public void GetNumTuneData(ref int pnNumTuneData)
        {
            CheckOpen();
            pnNumTuneData = tune.Count > 0 ? 1 : 0;
        }

        /// <summary>
        /// nSegmentNumber is not used: any segment number gives the one tune list read from the
        /// file. GetNumTuneData reports at most one segment, while real raw files can hold several.
        /// </summary>
        public void GetTuneDataValue(int nSegmentNumber, string bstrLabel, ref object pvarValue)
        {
            CheckOpen();
            pvarValue = tune.Where(t => t[0] == bstrLabel).Select(t => t[1]).FirstOrDefault();
        }

        public void GetTuneData(int nSegmentNumber, ref object pvarLabels, ref object pvarValues, ref int pnArraySize)
        {
            CheckOpen();
            Split(tune, ref pvarLabels, ref pvarValues, ref pnArraySize);
        }

        private static void Split(List<string[]> pairs, ref object labels, ref object values, ref int size)
        {
            labels = pairs.Select(p => p[0]).ToArray();
            values = pairs.Select(p => p[1]).ToArray();
            size = pairs.Count;
        }

        public void GetStatusLogForScanNum(int nScanNumber, ref double pdStatusLogRT, ref object pvarLabels,
            ref object pvarValues, ref int pnArraySize)
        {
            Scan s = GetScan(nScanNumber);
            pdStatusLogRT = s.rt;
            Split(s.status, ref pvarLabels, ref pvarValues, ref pnArraySize);
        }

        public void GetTrailerExtraForScanNum(int nScanNumber, ref object pvarLabels, ref object pvarValues,
            ref int pnArraySize)
        {
            Split(GetScan(nScanNumber).trailer, ref pvarLabels, ref pvarValues, ref pnArraySize);
        }

        public void GetTrailerExtraValueForScanNum(int nScanNumber, string bstrLabel, ref object pvarValue)
        {
            // Values are the strings from the file, never numbers, where the vendor library gives
            // numeric labels as numbers. A label the scan lacks gives null.
            pvarValue = GetScan(nScanNumber).trailer.Where(t => t[0] == bstrLabel).Select(t => t[1]).FirstOrDefault();
        }

        /// <summary>
        /// The largest total ion current of a scan.
        /// </summary>
        public void GetMaxIntegratedIntensity(ref double pdMaxIntegIntensity)
        {
            CheckOpen();
            pdMaxIntegIntensity = scans.Values.Select(s => s.intensity.Sum()).DefaultIfEmpty(0).Max();
        }

        public void GetNumInstMethods(ref int pnNumInstMethods)
        {
            CheckOpen();
            pnNumInstMethods = methods.Count;
        }

        public void GetInstMethod(int nInstMethodItem, ref string pbstrInstMethod)
        {
            CheckOpen();
            pbstrInstMethod = methods[nInstMethodItem];
        }

        public void GetInstName(ref string pbstrInstName)
        {
            pbstrInstName = Info("Instrument name");
        }

        public void GetInstModel(ref string pbstrInstModel)
        {
            pbstrInstModel = Info("Instrument model");
        }

        public void GetInstSerialNumber(ref string pbstrInstSerialNumber)
        {
            pbstrInstSerialNumber = Info("Serial number");
        }

        public void GetInstFlags(ref string pbstrInstFlags)
        {
            pbstrInstFlags = Info("Instrument flags");
        }

        public void GetSeqRowInjectionVolume(ref double pdInjVol)
        {
            string v = Info("Injection volume");
            pdInjVol = v.Length > 0 ? Num(v) : 0;
        }

        public void GetSeqRowInstrumentMethod(ref string pbstrInstMethod)
        {
            CheckOpen();
            // Gives the text of the first method from the file, or empty when there is none. The
            // vendor library gives the instrument method file name of the sequence row here.
            pbstrInstMethod = methods.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Empty when the file does not give the value.
        /// </summary>
        private string Info(string label)
        {
            CheckOpen();
            return info.TryGetValue(label, out string v) ? v : "";
        }
    }
}
