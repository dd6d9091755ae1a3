/*
 * Sorts peptide keys by mass first, and on equal mass by an ordinal, culture-independent
 * comparison of the sequence. Equality and hashing use the same two fields.
 */
using System;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// Orders peptides by mass, then by sequence.
    /// </summary>
    public class PeptideSetKey : IComparable
    {
        private readonly double mass;
        private readonly string sequence;

        public PeptideSetKey(double mass, string sequence)
        {
            this.mass = mass;
            this.sequence = sequence;
        }

        public int CompareTo(object obj)
        {
            // An argument of any other type throws InvalidCastException.
            PeptideSetKey other = (PeptideSetKey)obj;
            int c = mass.CompareTo(other.mass);
            return c != 0 ? c : string.CompareOrdinal(sequence, other.sequence);
        }

        public override bool Equals(object obj)
        {
            PeptideSetKey other = obj as PeptideSetKey;
            return other != null && other.mass == mass && other.sequence == sequence;
        }

        public override int GetHashCode()
        {
            return mass.GetHashCode() * 31 + sequence.GetHashCode();
        }
    }
}
