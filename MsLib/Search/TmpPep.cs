/*
 * Holds a peptide sequence with its offset and terminus flags, set once in the constructor;
 * equality and hashing use only sequence and offset.
 */
namespace MsLib.Search
{
    class TmpPep
    {
        internal TmpPep(string sequence, int offset, bool isNterm, bool isCterm)
        {
            Sequence = sequence;
            Offset = offset;
            IsNterm = isNterm;
            IsCterm = isCterm;
        }

        internal string Sequence { get; private set; }
        internal int Offset { get; private set; }
        internal bool IsNterm { get; private set; }
        internal bool IsCterm { get; private set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type TmpPep, so a subclass instance never compares equal,
            // even with matching fields.
            return obj.GetType() == typeof (TmpPep) && Equals((TmpPep) obj);
        }

        internal bool Equals(TmpPep other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // IsNterm and IsCterm are left out, so two entries that differ only in terminus flags
            // count as equal.
            return Equals(other.Sequence, Sequence) && other.Offset == Offset;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares.
            return (Sequence != null ? Sequence.GetHashCode() : 0)*397 ^ Offset;
        }
    }
}
