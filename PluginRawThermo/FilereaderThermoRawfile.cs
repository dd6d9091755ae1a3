/*
 * Adapts a raw mass-spectrometry file reader from the MSFileReaderLib COM library to the
 * IThermoFile interface, so callers can read spectra, scan headers, logs, tune data and instrument
 * details without depending on that library directly. Open creates the COM object and opens the
 * file, and every other member forwards to that object. Results come back through the ref
 * parameters, not return values. The class keeps no state besides the wrapped object, so the open
 * file and the selected controller live inside the library object. Open must come first, because
 * most members dereference the field without a null check and throw NullReferenceException before
 * it.
 */
using System;
using MSFileReaderLib;

namespace PluginRawThermo
{
    class FilereaderThermoRawfile : IThermoFile
    {
        /// <summary>
        /// The wrapped reader, which is null until Open runs. Each later Open replaces it, so
        /// forwarding calls go to the most recently opened file.
        /// </summary>
        private MSFileReaderLib.IXRawfile rawFile;

        public void Open(string filename)
        {
            // The field is assigned before the library opens the file, so if the Open call below
            // throws, the field still holds the new, unopened reader.
            rawFile = new MSFileReaderLib.MSFileReader_XRawfileClass();
            rawFile.Open(filename);
        }

        public void Close()
        {
            // Close does not reset the field to null, so the reference stays set after the file is
            // closed. Calling Close before Open throws NullReferenceException.
            rawFile.Close();
        }

        public void SetCurrentController(int controllerType, int controllerNumber)
        {
            // Nothing is stored here. The selection lives in the wrapped reader, and
            // GetCurrentController reads it back from there.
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
            // Maps the library's RTFromScanNum onto a name matching the other per-scan getters.
            // The retention time is written into rt.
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
            // scanNumber is passed by ref, so the library can write a value back to the caller.
            // The mass list and peak flags arrive as untyped objects that the caller must cast,
            // with their size in arraySize.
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
            // This reader does not support label data, so any call throws NotSupportedException,
            // even after Open. XcaliburThermoRawfile forwards the same call instead.
            throw new NotSupportedException();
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
            rawFile.GetNumErrorLog(ref numberErrorLogs);
        }

        public void GetErrorLogItem(int itemNumber,
            ref double retentionTime,
            ref string errorMessage)
        {
            rawFile.GetErrorLogItem(itemNumber, ref retentionTime, ref errorMessage);
        }

        public void GetNumTuneData(ref int numTuneData)
        {
            rawFile.GetNumTuneData(ref numTuneData);
        }

        public void GetTuneDataValue(int segmentNumber, string label, ref object value)
        {
            rawFile.GetTuneDataValue(segmentNumber, label, ref value);
        }

        public void GetTuneData(int segmentNumber, ref object labels, ref object values, ref int arraySize)
        {
            rawFile.GetTuneData(segmentNumber, ref labels, ref values, ref arraySize);
        }

        public void GetStatusLogForScanNum(int scanNumber,
            ref double retentionTime,
            ref object labels,
            ref object values,
            ref int arraySize)
        {
            rawFile.GetStatusLogForScanNum(scanNumber, ref retentionTime, ref labels, ref values, ref arraySize);
        }

        public void GetTrailerExtraForScanNum(int scanNumber,
            ref object labels,
            ref object values,
            ref int arraySize)
        {
            rawFile.GetTrailerExtraForScanNum(scanNumber, ref labels, ref values, ref arraySize);
        }

        public void GetTrailerExtraValueForScanNum(int scanNumber,
            string label,
            ref object value)
        {
            rawFile.GetTrailerExtraValueForScanNum(scanNumber, label, ref value);
        }

        public void GetMaxIntegratedIntensity(ref double maxIntegIntensity)
        {
            rawFile.GetMaxIntegratedIntensity(ref maxIntegIntensity);
        }

        public void GetNumInstMethods(ref int numberMethods)
        {
            rawFile.GetNumInstMethods(ref numberMethods);
        }

        public void GetInstMethod(int instMethodItem,
            ref string value)
        {
            rawFile.GetInstMethod(instMethodItem, ref value);
        }

        public void GetInstName(ref string value)
        {
            rawFile.GetInstName(ref value);
        }

        public void GetInstModel(ref string value)
        {
            rawFile.GetInstModel(ref value);
        }

        public void GetInstSerialNumber(ref string value)
        {
            rawFile.GetInstSerialNumber(ref value);
        }

        public void GetInstFlags(ref string flags)
        {
            rawFile.GetInstFlags(ref flags);
        }

        public void GetSeqRowInjectionVolume(ref double injVol)
        {
            // Only this method and the next one check for a missing reader. Before Open they
            // return without calling the library, so injVol comes back with whatever value the
            // caller passed in.
            if (rawFile != null)
                rawFile.GetSeqRowInjectionVolume(ref injVol);
        }

        public void GetSeqRowInstrumentMethod(ref string instrumentMethod)
        {
            // Same guard as above: before Open, instrumentMethod keeps the string the caller
            // supplied.
            if (rawFile != null)
                rawFile.GetSeqRowInstrumentMethod(ref instrumentMethod);
        }
    }
}
