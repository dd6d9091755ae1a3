/*
 * Scan kinds numbered 0 to 3, with Unknown as the last member.
 */
namespace MsLib.Util
{
    public enum ScanType
    {
        FullScan,
        Sim,
        Ms2,
        Unknown
    }
}
