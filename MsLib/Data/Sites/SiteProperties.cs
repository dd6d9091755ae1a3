/*
 * Holds a peptide sequence, a charge and modification counts as a value key with no setters
 * outside the constructor. Equality and hashing are overridden so that two instances with equal
 * parts collapse to one entry in a dictionary or set.
 */
using System;
using MsLib.Data.Peptide;

namespace MsLib.Data.Sites
{
    public class SiteProperties
    {
        public string Sequence { get; private set; }
        public PeptideModificationCounts Counts { get; private set; }
        public int Charge { get; private set; }

        public SiteProperties(string sequence, int charge, PeptideModificationCounts counts)
        {
            Sequence = sequence;
            Charge = charge;
            Counts = counts;
        }

        protected bool Equals(SiteProperties other)
        {
            // Counts goes through static object.Equals, so two null counts are equal and a single
            // null is not.
            return string.Equals(Sequence, other.Sequence) && Charge == other.Charge && Equals(Counts, other.Counts);
        }
        public override int GetHashCode()
        {
            unchecked
            {
                // A null sequence or null counts hashes as 0 instead of throwing. The multiply-xor
                // steps wrap on overflow inside unchecked.
                var hashCode = Sequence != null ? Sequence.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ Charge;
                hashCode = (hashCode * 397) ^ (Counts != null ? Counts.GetHashCode() : 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance with the same fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((SiteProperties) obj);
        }
    }
}
