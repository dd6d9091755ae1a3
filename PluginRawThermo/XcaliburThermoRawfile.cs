/*
 * Adapts the XRAWFILE2Lib COM reader to IThermoFile, offering the same ref-parameter API as the
 * MSFileReaderLib-based reader so callers can use either. Open creates the COM object, casts it to
 * IXRawfile2 and opens the file, and every other member forwards to it. The wrapped object is the
 * only state, so the open file and the selected controller live inside it. Open must come first.
 * The members up to GetMassListFromScanNum dereference the field unchecked and throw
 * NullReferenceException before Open. GetLabelData and every member after it do nothing instead,
 * leaving their ref arguments as passed.
 */
using XRAWFILE2Lib;

namespace PluginRawThermo
{
    public class XcaliburThermoRawfile : IThermoFile
    {
        /// <summary>
        /// Typed as IXRawfile2 so the calls below resolve against that interface. It is null until
        /// Open runs, and each Open replaces it.
        /// </summary>
        private IXRawfile2 rawFile;

        public void Open(string filename)
        {
            // If the created object did not implement IXRawfile2, the cast would throw
            // InvalidCastException before the field is assigned.
            rawFile = (IXRawfile2) new XRawfileClass();
            rawFile.Open(filename);
        }

        public void Close()
        {
            // Close does not clear the field, so the null checks in later methods only detect that
            // Open never ran. They do not detect a closed file.
            rawFile.Close();
        }

        public void SetCurrentController(int controllerType, int controllerNumber)
        {
            rawFile.SetCurrentController(controllerType, controllerNumber);
        }

        public void GetControllerType(int index, ref int controllerType)
        {
            rawFile.GetControllerType(index, ref controllerType);
        }

        public void GetCurrentController(ref int controllerType, ref int controllerNumber)
        {
            rawFile.GetCurrentController(ref controllerType, ref controllerNumber);
        }

        public void GetNumSpectra(ref int numSpectra)
        {
            rawFile.GetNumSpectra(ref numSpectra);
        }

        public void GetFirstSpectrumNumber(ref int spectrumNumber)
        {
            rawFile.GetFirstSpectrumNumber(ref spectrumNumber);
        }

        public void GetLastSpectrumNumber(ref int spectrumNumber)
        {
            rawFile.GetLastSpectrumNumber(ref spectrumNumber);
        }

        public void GetFilters(ref object filterArray, ref int arraySize)
        {
            rawFile.GetFilters(ref filterArray, ref arraySize);
        }

        public void GetFilterForScanNum(int scannumber, ref string filter)
        {
            rawFile.GetFilterForScanNum(scannumber, ref filter);
        }

        public void GetRetentionTimeForScanNum(int scanNumber, ref double rt)
        {
            // The library calls this RTFromScanNum. The retention time for the given scan is
            // written into rt.
            rawFile.RTFromScanNum(scanNumber, ref rt);
        }

        public void GetMassListFromScanNum(ref int scanNumber,
            string filter,
            int intensityCutoffType,
            int intensityCutoffValue,
            int maxNumberPeaks,
            int centroidResults,
            ref double centroidPeakWidth,
            ref object massList,
            ref object peakFlags,
            ref int arraySize)
        {
            // The library may write back to scanNumber because it is passed by ref. massList and
            // peakFlags return as untyped objects, with the count in arraySize.
            rawFile.GetMassListFromScanNum(ref scanNumber,
                filter,
                intensityCutoffType,
                intensityCutoffValue,
                maxNumberPeaks,
                centroidResults,
                ref centroidPeakWidth,
                ref massList,
                ref peakFlags,
                ref arraySize);
        }

        public void GetLabelData(ref object pvarLabels, ref object pvarFlags, ref int pnScanNumber)
        {
            // From here on, each call is guarded. Before Open the method returns without calling
            // the library, so pvarLabels, pvarFlags and pnScanNumber keep the values the caller
            // passed.
            if (rawFile != null)
                rawFile.GetLabelData(ref pvarLabels, ref pvarFlags, ref pnScanNumber);
        }

        public void GetScanHeaderInfoForScanNum(int scanNumber,
            ref int pnNumPackets,
            ref double pdStartTime,
            ref double pdLowMass,
            ref double pdHighMass,
            ref double pdTic,
            ref double pdBasePeakMass,
            ref double pdBasePeakIntensity,
            ref int pnNumChannels,
            ref int pbUniformTime,
            ref double pdFrequency)
        {
            // With no reader, all ten output parameters keep the values the caller passed in.
            if (rawFile != null)
                rawFile.GetScanHeaderInfoForScanNum(scanNumber,
                    ref pnNumPackets,
                    ref pdStartTime,
                    ref pdLowMass,
                    ref pdHighMass,
                    ref pdTic,
                    ref pdBasePeakMass,
                    ref pdBasePeakIntensity,
                    ref pnNumChannels,
                    ref pbUniformTime,
                    ref pdFrequency);
        }

        public void GetNumErrorLog(ref int numberErrorLogs)
        {
            // Before Open, numberErrorLogs is left as passed. For example, a caller that starts it
            // at 0 gets 0 back, so a loop over GetErrorLogItem runs zero times.
            if (rawFile != null)
                rawFile.GetNumErrorLog(ref numberErrorLogs);
        }

        public void GetErrorLogItem(int itemNumber,
            ref double retentionTime,
            ref string errorMessage)
        {
            if (rawFile != null)
                rawFile.GetErrorLogItem(itemNumber, ref retentionTime, ref errorMessage);
        }

        public void GetNumTuneData(ref int numTuneData)
        {
            if (rawFile != null)
                rawFile.GetNumTuneData(ref numTuneData);
        }

        public void GetTuneDataValue(int segmentNumber, string label, ref object value)
        {
            if (rawFile != null)
                rawFile.GetTuneDataValue(segmentNumber, label, ref value);
        }

        public void GetTuneData(int segmentNumber, ref object labels, ref object values, ref int arraySize)
        {
            // Labels and values come back as untyped objects, with their size in arraySize. The
            // call is skipped before Open.
            if (rawFile != null)
                rawFile.GetTuneData(segmentNumber, ref labels, ref values, ref arraySize);
        }

        public void GetStatusLogForScanNum(int scanNumber,
            ref double retentionTime,
            ref object labels,
            ref object values,
            ref int arraySize)
        {
            if (rawFile != null)
                rawFile.GetStatusLogForScanNum(scanNumber, ref retentionTime, ref labels, ref values, ref arraySize);
        }

        public void GetTrailerExtraForScanNum(int scanNumber,
            ref object labels,
            ref object values,
            ref int arraySize)
        {
            if (rawFile != null)
                rawFile.GetTrailerExtraForScanNum(scanNumber, ref labels, ref values, ref arraySize);
        }

        public void GetTrailerExtraValueForScanNum(int scanNumber,
            string label,
            ref object value)
        {
            // Fetches one trailer entry by its label, rather than the whole set returned by
            // GetTrailerExtraForScanNum.
            if (rawFile != null)
                rawFile.GetTrailerExtraValueForScanNum(scanNumber, label, ref value);
        }

        public void GetMaxIntegratedIntensity(ref double maxIntegIntensity)
        {
            if (rawFile != null)
                rawFile.GetMaxIntegratedIntensity(ref maxIntegIntensity);
        }

        public void GetNumInstMethods(ref int numberMethods)
        {
            if (rawFile != null)
                rawFile.GetNumInstMethods(ref numberMethods);
        }

        public void GetInstMethod(int instMethodItem,
            ref string value)
        {
            if (rawFile != null)
                rawFile.GetInstMethod(instMethodItem, ref value);
        }

        public void GetInstName(ref string value)
        {
            if (rawFile != null)
                rawFile.GetInstName(ref value);
        }

        public void GetInstModel(ref string value)
        {
            if (rawFile != null)
                rawFile.GetInstModel(ref value);
        }

        public void GetInstSerialNumber(ref string value)
        {
            if (rawFile != null)
                rawFile.GetInstSerialNumber(ref value);
        }

        public void GetInstFlags(ref string flags)
        {
            if (rawFile != null)
                rawFile.GetInstFlags(ref flags);
        }

        public void GetSeqRowInjectionVolume(ref double injVol)
        {
            // Like the other guarded members, this leaves injVol unchanged when no file has been
            // opened.
            if (rawFile != null)
                rawFile.GetSeqRowInjectionVolume(ref injVol);
        }

        public void GetSeqRowInstrumentMethod(ref string instrumentMethod)
        {
            if (rawFile != null)
                rawFile.GetSeqRowInstrumentMethod(ref instrumentMethod);
        }
    }
}
