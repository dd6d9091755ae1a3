/*
 * Holds a group's basic peak-detection and matching settings as XML-serializable fields with
 * defaults. The instrument, intensity mode and match type are stored in XML as an int or a string,
 * and property accessors or GetMatchType and SetMatchType convert them.
 */
using MsLib.Instrument;
using MsLib.Util;
using System;
using System.Xml.Serialization;

namespace ObdaLio.Common
{
    [Serializable]
    [XmlRoot(ElementName = "BasicGroupParams", IsNullable = false)]
    public class BasicGroupParams
    {
        [XmlIgnore] public MsInstrument msInstrument = MsLib.Instrument.MsInstrument.thermoOrbi;
        /// <summary>
        /// Serialized as the instrument's Index; reading it back looks up AllInstruments[value], so
        /// the stored number must be a valid position there.
        /// </summary>
        [XmlElement(ElementName = "msInstrument")] public int MsInstrument { get { return msInstrument.Index; } set { msInstrument = MsLib.Instrument.MsInstrument.AllInstruments[value]; } }
        [XmlElement(ElementName = "maxCharge")] public int maxCharge = 7;
        [XmlElement(ElementName = "minPeakLen")] public int minPeakLen = 2;
        [XmlElement(ElementName = "useMs1Centroids")] public bool useMs1Centroids = true;
        [XmlElement(ElementName = "useMs2Centroids")] public bool useMs2Centroids = true;
        [XmlElement(ElementName = "slicePeaks")] public bool slicePeaks = true;
        /// <summary>
        /// Stored in XML as the enum's integer value and cast back on reading.
        /// </summary>
        [XmlElement(ElementName = "intensityDetermination")] public int IntensityDetermination { get { return (int)intensityDetermination; } set { intensityDetermination = (MsLib.Util.IntensityDetermination)value; } }
        [XmlIgnore] public MsLib.Util.IntensityDetermination intensityDetermination = MsLib.Util.IntensityDetermination.Maximum;
        [XmlElement(ElementName = "minTime")] public double minTime = Double.NaN;
        [XmlElement(ElementName = "maxTime")] public double maxTime = Double.NaN;
        
        [XmlElement(ElementName = "centroidMatchTol")] public double centroidMatchTol = 7.5;
        [XmlElement(ElementName = "centroidMatchTolInPpm")] public bool centroidMatchTolInPpm = true;
        [XmlElement(ElementName = "valleyFactor")] public double valleyFactor = 1.4;
        [XmlElement(ElementName = "advancedPeakSplitting")] public bool advancedPeakSplitting = true;
        [XmlElement(ElementName = "intensityThreshold")] public double intensityThreshold = 500;
        /// <summary>
        /// Kept as text for XML; it must be one of the four names handled in GetMatchType, or that
        /// call throws.
        /// </summary>
        [XmlElement(ElementName = "matchType")] public string matchType = "MatchFromAndTo";

        /// <summary>
        /// Maps the stored text to MatchType by exact, case-sensitive comparison, so "matchfrom"
        /// throws.
        /// </summary>
        public MatchType GetMatchType()
        {
            switch (matchType)
            {
                case "NoMatching":
                    return MatchType.NoMatching;
                case "MatchFrom":
                    return MatchType.MatchFrom;
                case "MatchTo":
                    return MatchType.MatchTo;
                case "MatchFromAndTo":
                    return MatchType.MatchFromAndTo;
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Inverse of GetMatchType: for each of the four members, SetMatchType followed by
        /// GetMatchType returns the same value.
        /// </summary>
        public void SetMatchType(MatchType type)
        {
            switch (type)
            {
                case MatchType.NoMatching:
                    matchType = "NoMatching";
                    break;
                case MatchType.MatchFrom:
                    matchType = "MatchFrom";
                    break;
                case MatchType.MatchTo:
                    matchType = "MatchTo";
                    break;
                case MatchType.MatchFromAndTo:
                    matchType = "MatchFromAndTo";
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }
    }
}
