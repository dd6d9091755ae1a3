/*
 * Gathers the file-name endings, fragments and fixed file names that the library uses to build
 * paths. Most members are public static strings that are not readonly, so assigning one changes
 * the name every later caller builds. Three methods choose an identification or dependency suffix
 * from a QueryType, and one builds the all-spectra name from a parameter string.
 */
using System;
using BaseLib.Mol;
using MsLib.Util;

namespace MsLib.Filenames
{
    public class Suffix
    {
        /// <summary>
        /// Each peaks suffix comes as a base form and, mostly, Sim and Full variants, written as
        /// one lowercase token after the dot; ".peaks" gives ".peakssim" and ".peaksfull".
        /// </summary>
        public static string Peaks = ".peaks";
        public static string PeaksSim = ".peakssim";
        public static string PeaksFull = ".peaksfull";
        public static string PeaksI = ".peaksi";
        public static string PeaksSimI = ".peakssimi";
        public static string PeaksFullI = ".peaksfulli";
        /// <summary>
        /// From here on the variants put an underscore tag between "peaks" and the variant word, as
        /// in ".peaks_mint", ".peaks_mintsim" and ".peaks_mintfull".
        /// </summary>
        public static string PeaksT2 = ".peaks_t2";
        public static string PeaksSimT2 = ".peakssim_t2";
        public static string PeaksFullT2 = ".peaksfull_t2";
        public static string PeaksMinT = ".peaks_mint";
        public static string PeaksMinTSim = ".peaks_mintsim";
        public static string PeaksMinTFull = ".peaks_mintfull";
        public static string PeaksMaxT = ".peaks_maxt";
        public static string PeaksMaxTSim = ".peaks_maxtsim";
        public static string PeaksMaxTFull = ".peaks_maxtfull";
        public static string PeaksCmz = ".peaks_cmz";
        public static string PeaksCmzSim = ".peaks_cmzsim";
        public static string PeaksCmzFull = ".peaks_cmzfull";
        public static string PeaksInt = ".peaks_int";
        public static string PeaksIntSim = ".peaks_intsim";
        public static string PeaksIntFull = ".peaks_intfull";
        public static string PeaksFilePos = ".peaks_filepos";
        public static string PeaksFilePosSim = ".peaks_filepossim";
        public static string PeaksFilePosFull = ".peaks_fileposfull";
        public static string PeaksIcl = ".peaks_icl";
        public static string PeaksIclSim = ".peaks_iclsim";
        public static string PeaksIclFull = ".peaks_iclfull";
        public static string Requant = ".requant";
        public static string Tags = ".tags";
        public static string MDiff = ".mdiff";
        /// <summary>
        /// The Apl family has plain, binary and index forms. The Full versions carry ".full" as an
        /// extra dotted segment in front of the same ending.
        /// </summary>
        public static string Apl = ".apl";
        public static string Apar = ".apar";
        public static string AplBin = ".aplbin";
        public static string AplInd = ".aplind";
        public static string FullAplBin = ".full.aplbin";
        public static string FullAplInd = ".full.aplind";
        public static string FullApl = ".full.apl";
        public static string FullApar = ".full.apar";

        /// <summary>
        /// These fragments have no leading dot because they are meant to be glued onto another
        /// name, not used as a complete extension.
        /// </summary>
        public static string I = "i";
        public static string T1 = "_t1";
        public static string T2 = "_t2";

        /// <summary>
        /// Sim and Full are the bare words used inside the variant suffixes above; FullUnderscore
        /// is the dotted form with a trailing underscore.
        /// </summary>
        public static string Sim = "sim";
        public static string Full = "full";
        public static string FullUnderscore = ".full_";
        public static string MbrFdr = "mbrfdr";
        public static string ErrNorm = ".errnorm";
        public static string CPairs = ".cpairs";
        public static string IntCor = ".intcor";
        /// <summary>
        /// Quart follows the same base/Sim/Full pattern as the peaks suffixes.
        /// </summary>
        public static string Quart = ".quart";
        public static string QuartSim = ".quartsim";
        public static string QuartFull = ".quartfull";
        /// <summary>
        /// MsmsMat has Sil and Sim variants but no Full one.
        /// </summary>
        public static string MsmsMat = ".msmsmat";
        public static string MsmsMatSil = ".msmsmatsil";
        public static string MsmsMatSim = ".msmsmatsim";

        /// <summary>
        /// DotVer is the extension form and Ver the bare word, so each can be used depending on
        /// whether a dot is already present.
        /// </summary>
        public static string DotVer = ".ver";
        public static string Ver = "ver";
        public static string Cal = ".cal";
        public static string If = ".if";
        public static string Ifm = ".ifm";
        public static string Pd = ".pd";
        public static string RMsms = ".rmsms";
        public static string Frfp = ".frfp";

        public static string Mt = ".mt";
        public static string MtFull = ".mtfull";

        /// <summary>
        /// The ScanInfo names start with an underscore, so they extend a base name instead of
        /// replacing its extension.
        /// </summary>
        public static string ScanInfoS = "_scaninfos";
        public static string ScanInfoI = "_scaninfoi";
        public static string ScanInfoP = "_scaninfop";
        public static string ScanInfoSSim = "_scaninfossim";
        public static string ScanInfoISim = "_scaninfoisim";
        public static string ScanInfoPSim = "_scaninfopsim";

        /// <summary>
        /// Mixes underscore fragments such as "_scannum" with dotted extensions such as
        /// ".ioncounts".
        /// </summary>
        public static string scanNum = "_scannum";
        public static string MzRtInfo = "_mzrtinfo";
        public static string IonCounts = ".ioncounts";
        public static string Count = "_count";
        public static string CountSim = "_countsim";
        public static string CountFull = "_countfull";
        /// <summary>
        /// The Sil and Iso suffixes follow the base/Sim/Full pattern. The combined forms that
        /// follow nest ".iso" or ".sil0" in front of another extension.
        /// </summary>
        public static string Sil = ".sil";
        public static string SilSim = ".silsim";
        public static string SilFull = ".silfull";
        public static string Iso = ".iso";
        public static string IsoSim = ".isosim";
        public static string IsoFull = ".isofull";
        public static string IsoApar = ".iso.apar";
        public static string IsoUnderscore = ".iso_";
        public static string Sil0Apl = ".sil0.apl";
        public static string IsoApl = ".iso.apl";
        public static string PeakApl = ".peak.apl";
        public static string Tmp1 = "_tmp1";
        public static string Compl = ".compl";
        public static string Res = ".res";
        /// <summary>
        /// Single-character separators for assembling names from parts.
        /// </summary>
        public static string Underscore = "_";
        public static string Dot = ".";

        /// <summary>
        /// Maps a query type to its identification suffix. A QueryType value other than the three
        /// listed leaves suffix null, and null is returned.
        /// </summary>
        public static string Iden(QueryType type)
        {
            string suffix = null;
            switch (type)
            {
                case QueryType.Multiplet:
                    suffix = ".iden_sil";
                    break;
                case QueryType.Isotope:
                    suffix = ".iden_iso";
                    break;
                case QueryType.Peak:
                    suffix = ".iden_peak";
                    break;
            }
            return suffix;
        }

        /// <summary>
        /// Same mapping as Iden with an "idenfrf" stem, except that Peak has no such file and makes
        /// the method throw.
        /// </summary>
        public static string IdenFrf(QueryType type)
        {
            string suffix = null;
            switch (type)
            {
                case QueryType.Multiplet:
                    suffix = ".idenfrf_sil";
                    break;
                case QueryType.Isotope:
                    suffix = ".idenfrf_iso";
                    break;
                case QueryType.Peak:
                    // The throw stops a peak-level idenfrf name from ever being built; other
                    // unlisted types still fall through and return null.
                    throw new Exception("There should be no files ending with .idenfrf_peak");
            }
            return suffix;
        }

        /// <summary>
        /// Dependency-file counterpart of Iden, with ".dep_" endings and null for types not listed.
        /// </summary>
        public static string Dep(QueryType type)
        {
            string suffix = null;
            switch (type)
            {
                case QueryType.Multiplet:
                    suffix = ".dep_sil";
                    break;
                case QueryType.Isotope:
                    suffix = ".dep_iso";
                    break;
                case QueryType.Peak:
                    suffix = ".dep_peak";
                    break;
            }
            return suffix;
        }

        /// <summary>
        /// Complete file and folder names, not extensions, so they are combined with a directory
        /// rather than appended to a base name.
        /// </summary>
        public static string RunningTimes = "runningTimes.txt";
        public static string Recal = "recal.txt";
        public static string ProteinGroupsTxt = "proteinGroups.txt";
        public static string ProteinGroupsSer = "proteinGroups.ser";
        public static string Sites = "Sites.txt";
        public static string Summary = "summary.txt";
        public static string Parameters = "parameters.txt";
        public static string PeptidesTxt = "peptides.txt";
        public static string ModSpecificPeptides = "modificationSpecificPeptides.txt";
        public static string Evidence = "evidence.txt";
        public static string MsmsTxt = "msms.txt";
        public static string MsmsSer = "msms.ser";
        public static string MatchedFeatures = "matchedFeatures.txt";
        public static string AifMsms = "aifMsms.txt";
        public static string ProteinSummary = "proteinSummary.txt";
        public static string TmpPeptideFiles = "tmpPeptideFiles";
        public static string Peptides = "peptides";
        public static string PeptidesShort = "peptides.short";
        public static string PeptidesInd = "peptides.ind";
        public static string PeptidesStat = "peptides.stat";
        public static string PeptidesIndTmp = "peptides.ind_tmp";
        public static string TmpClusters = "_tmpclusters";
        public static string Shapes = "shapes";
        public static string Index = "index";
        public static string AnalysisBaf = "analysis.baf";
        /// <summary>
        /// Match has a dot on both sides because it sits between two other name parts.
        /// </summary>
        public static string Match = ".match.";
        public static string TmpMassLists = "tmpMassLists";
        public static string MatchesFilePos = "matchesFilePos";
        public static string RepQuant = ".repQuant";
        public static string AplFiles = "aplfiles";
        public static string IdenSp = ".idensp";
        public static string LibMatch = ".libMatch";

        /// <summary>
        /// Builds the all-spectra name. An empty parameter string gives "allSpectra" and "abc"
        /// gives "abc.allSpectra". A null argument throws on the Length check.
        /// </summary>
        public static string AppendAllSpectra(string parameterString)
        {
            if (parameterString.Length == 0) return "allSpectra";
            return parameterString + ".allSpectra";
        }
    }
}
