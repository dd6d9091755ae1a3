/*
 * Enumerates three named mass analyzer kinds plus Unknown, valued 0 to 3.
 */
using MsLib.Parse;
using MsLib.Raw;

namespace MsLib.Analyzer
{
    public enum MsmsMassAnalyzerEnum
    {
        Ftms,
        Itms,
        Tof,
        Unknown
    }
}
