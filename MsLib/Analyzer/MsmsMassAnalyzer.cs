/*
 * Holds a fixed set of four analyzer descriptors, each carrying default tolerances and
 * fragment-spectrum switches, and maps between them, their enum values and their names. Lookup by
 * enum, and conversion back to it, relies on each descriptor's Index matching its array position.
 * Lookup by name scans the array case-insensitively.
 */
using System;
using System.Linq;

namespace MsLib.Analyzer
{
    /// <summary>
    /// One shared instance per MS/MS analyzer with its default fragment-spectrum settings; the
    /// Index is the position in AllMassAnalyzers and in MsmsMassAnalyzerEnum.
    /// </summary>
    public class MsmsMassAnalyzer
    {
        /// <summary>
        /// Arguments run: index, name, match tolerance and its ppm flag, de novo tolerance and
        /// flag, deisotoping tolerance and flag, top-x count, deisotoping switch; e.g. ftms has
        /// match tolerance 20 with the ppm flag set and top-x 12.
        /// </summary>
        public static readonly MsmsMassAnalyzer ftms = new MsmsMassAnalyzer(0, "FTMS", 20, true, 10, true, 7, true, 12, true);
        public static readonly MsmsMassAnalyzer itms = new MsmsMassAnalyzer(1, "ITMS", 0.5, false, 0.25, false, 0.15, false, 8, false);
        public static readonly MsmsMassAnalyzer tof = new MsmsMassAnalyzer(2, "TOF", 40, true, 0.02, false, 0.01, false, 10, true);
        /// <summary>
        /// The unknown descriptor repeats the itms defaults exactly, differing only in index and
        /// name.
        /// </summary>
        public static readonly MsmsMassAnalyzer unknown = new MsmsMassAnalyzer(3, "Unknown", 0.5, false, 0.25, false, 0.15, false, 8, false);
        /// <summary>
        /// Static fields initialise in textual order, so this array must stay below the four
        /// instances; placed above them it would hold nulls.
        /// </summary>
        public static readonly MsmsMassAnalyzer[] AllMassAnalyzers = {ftms, itms, tof, unknown};

        private MsmsMassAnalyzer(int index, string name, double matchTol, bool matchTolPpm, double deNovoTol, bool deNovoTolPpm,
            double deisotopeTol, bool deisotopeTolPpm, int topx, bool deisotope)
        {
            Index = index;
            Name = name;
            MatchToleranceDefault = matchTol;
            MatchToleranceInPpmDefault = matchTolPpm;
            DeNovoToleranceDefault = deNovoTol;
            DeNovoToleranceInPpmDefault = deNovoTolPpm;
            DeisotopeToleranceDefault = deisotopeTol;
            DeisotopeToleranceInPpmDefault = deisotopeTolPpm;
            TopxDefault = topx;
            DeisotopeDefault = deisotope;
            // The remaining five defaults are not parameters: every descriptor gets the same
            // values.
            HigherChargesDefault = true;
            WaterDefault = true;
            AmmoniaDefault = true;
            DependentLossesDefault = true;
            RecalibrationDefault = false;
        }

        public int Index { get; private set; }
        public string Name { get; private set; }
        public double MatchToleranceDefault { get; private set; }
        public bool MatchToleranceInPpmDefault { get; private set; }
        public double DeNovoToleranceDefault { get; private set; }
        public bool DeNovoToleranceInPpmDefault { get; private set; }
        public double DeisotopeToleranceDefault { get; private set; }
        public bool DeisotopeToleranceInPpmDefault { get; private set; }
        public int TopxDefault { get; private set; }
        public bool DeisotopeDefault { get; private set; }
        public bool HigherChargesDefault { get; private set; }
        public bool WaterDefault { get; private set; }
        public bool AmmoniaDefault { get; private set; }
        public bool DependentLossesDefault { get; private set; }
        public bool RecalibrationDefault { get; private set; }

        public static MsmsMassAnalyzer FromEnum(MsmsMassAnalyzerEnum e)
        {
            // The enum's integer value is used directly as the array index, so a value outside 0
            // to 3 throws IndexOutOfRangeException.
            return AllMassAnalyzers[(int)e];
        }

        /// <summary>Case-insensitive; an unknown name throws.</summary>
        public static MsmsMassAnalyzer FromName(string name)
        {
            // A null or unmatched name leaves a null here and ends in the ArgumentException; "tof"
            // and "TOF" both find the same instance.
            MsmsMassAnalyzer a = AllMassAnalyzers.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (a == null)
            {
                throw new ArgumentException("Unknown mass analyzer: " + name);
            }
            return a;
        }

        public static MsmsMassAnalyzerEnum ToEnum(MsmsMassAnalyzer analyzer)
        {
            return (MsmsMassAnalyzerEnum)analyzer.Index;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
