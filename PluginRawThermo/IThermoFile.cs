/*
 * Defines the operations a Thermo raw file reader offers, so the plugin can use either of the two
 * COM-backed readers through one type. Every output is returned through a ref parameter, mirroring
 * the underlying libraries, and C# requires ref arguments to be assigned before the call, so
 * callers must initialise them. Array results are typed as object and must be cast by the caller.
 * Open precedes the other calls.
 */
namespace PluginRawThermo
{
    public interface IThermoFile
    {
        void Open(string filename);
        void Close();
        /// <summary>
        /// Changes the reader's current controller, which GetCurrentController then reports back.
        /// </summary>
        void SetCurrentController(int controllerType, int controllerNumber);
        void GetControllerType(int index, ref int controllerType);
        void GetCurrentController(ref int controllerType, ref int controllerNumber);
        void GetNumSpectra(ref int numSpectra);
        void GetFirstSpectrumNumber(ref int spectrumNumber);
        void GetLastSpectrumNumber(ref int spectrumNumber);
        /// <summary>
        /// Returns all filters as one untyped array object with its length in arraySize.
        /// GetFilterForScanNum gives the single filter string for one scan.
        /// </summary>
        void GetFilters(ref object filterArray, ref int arraySize);
        void GetFilterForScanNum(int scannumber, ref string filter);
        void GetRetentionTimeForScanNum(int scanNumber, ref double rt);
        /// <summary>
        /// The scan number is ref, so an implementation may write a value back through it.
        /// </summary>
        void GetMassListFromScanNum(ref int scanNumber,
            string filter,
            int intensityCutoffType,
            int intensityCutoffValue,
            int maxNumberPeaks,
            int centroidResults,
            ref double centroidPeakWidth,
            ref object massList,
            ref object peakFlags,
            ref int arraySize);
        /// <summary>
        /// The two implementations differ here: FilereaderThermoRawfile always throws
        /// NotSupportedException, while XcaliburThermoRawfile forwards the call once a file is
        /// open.
        /// </summary>
        void GetLabelData(ref object pvarLabels, ref object pvarFlags, ref int pnScanNumber);
        void GetScanHeaderInfoForScanNum(int scanNumber,
            ref int pnNumPackets,
            ref double pdStartTime,
            ref double pdLowMass,
            ref double pdHighMass,
            ref double pdTic,
            ref double pdBasePeakMass,
            ref double pdBasePeakIntensity,
            ref int pnNumChannels,
            ref int pbUniformTime,
            ref double pdFrequency);
        void GetNumErrorLog(ref int numberErrorLogs);
        void GetErrorLogItem(int itemNumber,
            ref double retentionTime,
            ref string errorMessage);
        void GetNumTuneData(ref int numTuneData);
        void GetTuneDataValue(int segmentNumber, string label, ref object value);
        void GetTuneData(int segmentNumber, ref object labels, ref object values, ref int arraySize);
        /// <summary>
        /// Both the labels and the values are untyped objects, and arraySize receives their size.
        /// </summary>
        void GetStatusLogForScanNum(int scanNumber, ref double retentionTime, ref object labels, ref object values, ref int arraySize);
        void GetTrailerExtraForScanNum(int scanNumber, ref object labels, ref object values, ref int arraySize);
        void GetTrailerExtraValueForScanNum(int scanNumber, string label, ref object value);
        void GetMaxIntegratedIntensity(ref double maxIntegIntensity);
        void GetNumInstMethods(ref int numberMethods);
        void GetInstMethod(int instMethodItem, ref string value);
        void GetInstName(ref string value);
        void GetInstModel(ref string value);
        void GetInstSerialNumber(ref string value);
        void GetInstFlags(ref string flags);
        void GetSeqRowInjectionVolume(ref double injVol);
        void GetSeqRowInstrumentMethod(ref string instrumentMethod);
    }
}
