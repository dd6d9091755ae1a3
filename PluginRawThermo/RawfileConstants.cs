/*
 * Holds the controller type codes and the label strings used as keys in the status, tune and
 * trailer label/value maps read from raw files. It also has GetValue, which looks up a label in
 * such a map and converts its text to a requested type. Every label except RT ends in a colon,
 * which matches the trimmed labels that the reader wrappers store as keys.
 */
using System;
using System.Collections.Generic;

namespace PluginRawThermo
{
    public static class RawfileConstants
    {
        /// <summary>
        /// Tries the key as given, then again with every colon removed and the result trimmed, so
        /// "Charge State:" is tried next as "Charge State". When neither key exists, it returns NaN
        /// for double or float and int.MinValue for int. For any other type it returns whatever
        /// Convert.ChangeType gives for null: null for reference types, and an InvalidCastException
        /// for other value types.
        /// </summary>
        public static object GetValue(Dictionary<string, string> dictionary, string key, Type type)
        {
            if (dictionary.ContainsKey(key))
            {
                // Convert.ChangeType parses with the current culture, and throws FormatException
                // when the stored text does not fit the requested type.
                return Convert.ChangeType(dictionary[key], type);
            }

            // Remove the colon at the end and try again
            key = key.Replace(":", "").Trim();
            if (dictionary.ContainsKey(key))
            {
                return Convert.ChangeType(dictionary[key], type);
            }

            // These are the missing-value results for the three numeric types that get special
            // handling; a present value is never replaced by them.
            if (type == typeof(double))
            {
                return double.NaN;
            }
            if (type == typeof(float))
            {
                return float.NaN;
            }
            if (type == typeof(int))
            {
                return int.MinValue;
            }
            
            return Convert.ChangeType(null, type);
        }

        /// <summary>
        /// Controller type codes passed to SetCurrentController; PreInit selects CONTROLLER_MS with
        /// controller number 1.
        /// </summary>
        public static readonly int CONTROLLER_NO_DEVICE = -1;
        public static readonly int CONTROLLER_MS = 0;
        public static readonly int CONTROLLER_ANALOG = 1;
        public static readonly int CONTROLLER_AD_CARD = 2;
        public static readonly int CONTROLLER_PDA = 3;
        public static readonly int CONTROLLER_UV = 4;
    
        /// <summary>
        /// Three tune labels have the same text as status labels (capillary temperature, source
        /// voltage and source current), so one string can key either map.
        /// </summary>
        public static readonly string TUNE_LBL_FTMS_FULL_AGCTARGET = "FTMS Full AGC Target:";
        public static readonly string TUNE_LBL_FTMS_FULL_MAXIONTIME = "FTMS Full Max Ion Time (ms):";
        public static readonly string TUNE_LBL_FTMS_MSN_AGCTARGET = "FTMS MSn AGC Target:";
        public static readonly string TUNE_LBL_FTMS_MSN_MAXIONTIME = "FTMS MSn Max Ion Time (ms):";
        public static readonly string TUNE_LBL_IONTRAP_FULL_AGCTARGET = "Ion Trap Full AGC Target:";
        public static readonly string TUNE_LBL_IONTRAP_FULL_MAXIONTIME = "Ion Trap Full Max Ion Time (ms):";
        public static readonly string TUNE_LBL_IONTRAP_MSN_AGCTARGET = "Ion Trap MSn AGC Target:";
        public static readonly string TUNE_LBL_IONTRAP_MSN_MAXIONTIME = "Ion Trap MSn Max Ion Time (ms):";
        public static readonly string TUNE_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";
        public static readonly string TUNE_LBL_VOLTAGE = "Source Voltage (kV):";
        public static readonly string TUNE_LBL_CURRENT = "Source Current (uA):";

        /// <summary>
        /// RT is the key that GetStatusLogForScanNum adds itself for the log's retention time,
        /// ahead of the log's own labels.
        /// </summary>
        public static readonly string STATUS_LBL_RETENTIONTIME = "RT";
        public static readonly string STATUS_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";
        public static readonly string STATUS_LBL_VOLTAGE = "Source Voltage (kV):";
        public static readonly string STATUS_LBL_CURRENT = "Source Current (uA):";
        public static readonly string STATUS_LBL_VACCUM_OK = "Vacuum OK:";

        /// <summary>
        /// GetDiagnosticData looks up the comp, RawOvFtT and AGC Fill labels by exact key, and
        /// GetMonoisotopicMz matches the monoisotopic label as a prefix.
        /// </summary>
        public static readonly string TRAILER_LBL_BASE_PEAK_INTENSITY = "Base Peak Intensity:";
        public static readonly string TRAILER_LBL_IONINJECTTIME = "Ion Injection Time (ms):";
        public static readonly string TRAILER_LBL_MONOMZ = "Monoisotopic M/Z:";
        public static readonly string TRAILER_LBL_CHARGE = "Charge State:";
        public static readonly string TRAILER_LBL_FT_ANALYZER_SETTING = "FT Analyzer Settings:";
        public static readonly string TRAILER_LBL_SCAN_EVENT = "Scan Event:";
        public static readonly string TRAILER_LBL_RESOLUTION = "FT Resolution:";
        public static readonly string TRAILER_LBL_MULTIPLE = "Multiple Injection:";
        public static readonly string TRAILER_LBL_AGC = "AGC:";
        public static readonly string TRAILER_LBL_INTENSE_COMP_FACTOR = "Intens Comp Factor:";
        public static readonly string TRAILER_LBL_EM_INTENSE_COMP = "EM Intens Comp:";
        public static readonly string TRAILER_LBL_CTCD_COMP = "CTCD Comp:";
        public static readonly string TRAILER_LBL_RAW_OV_FT_T = "RawOvFtT:";
        public static readonly string TRAILER_LBL_AGC_FILL = "AGC Fill:";
    }
}
