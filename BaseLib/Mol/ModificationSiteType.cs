/*
 * Three site kinds for a modification: one residue, N-terminus or C-terminus.
 */
namespace BaseLib.Mol
{
    public enum ModificationSiteType
    {
        SingleAa,
        NTerm,
        CTerm
    }
}
