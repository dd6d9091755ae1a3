/*
 * A generic pair usable as a sort key and as a dictionary key. CompareTo orders by First and looks
 * at Second only on a tie. Equals and GetHashCode both use the default equality comparers of the
 * two element types, so equal pairs hash alike.
 */
using System;
using System.Collections.Generic;

namespace BaseLib.Util
{
    /// <summary>
    /// A pair with value equality, ordered by the first and then by the second element.
    /// </summary>
    public class PairC<T1, T2> : IComparable<PairC<T1, T2>>, IEquatable<PairC<T1, T2>>
        where T1 : IComparable<T1> where T2 : IComparable<T2>
    {
        public T1 First { get; }
        public T2 Second { get; }

        public PairC(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public int CompareTo(PairC<T1, T2> other)
        {
            int c = First.CompareTo(other.First);
            // Second decides only when First ties: (1, 9) sorts before (2, 0), and (1, 3) sorts
            // before (1, 4).
            return c != 0 ? c : Second.CompareTo(other.Second);
        }

        public bool Equals(PairC<T1, T2> other)
        {
            return other != null && EqualityComparer<T1>.Default.Equals(First, other.First) &&
                   EqualityComparer<T2>.Default.Equals(Second, other.Second);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PairC<T1, T2>);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so element hashes 1 and 2 give 397 ^ 2 = 399.
            return EqualityComparer<T1>.Default.GetHashCode(First) * 397 ^ EqualityComparer<T2>.Default.GetHashCode(Second);
        }
    }
}
