/*
 * Kinds of MS data, Peptides, Metabolites or Unknown, numbered 0 to 2.
 */
namespace MsLib.Util
{
    public enum MsDataType
    {
        Peptides,
        Metabolites,
        Unknown
    }
}
