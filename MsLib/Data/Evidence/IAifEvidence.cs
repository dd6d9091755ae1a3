/*
 * Exposes one read-only AIF hit for evidence types that carry it.
 */
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public interface IAifEvidence
    {
        MsmsHitAif AifHit { get; }
    }
}
