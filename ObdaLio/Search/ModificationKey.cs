/*
 * Turns a dictionary from (ushort, char) pairs to integers into a key that compares by content.
 * The constructor sorts the pairs and copies their values into a parallel array, so two
 * dictionaries with the same entries give equal keys whatever their enumeration order. The hash is
 * computed on first request and cached.
 */
using System;
using System.Collections.Generic;
using BaseLib.Util;

namespace ObdaLio.Search
    {
    public class ModificationKey
        {
        readonly Tuple<ushort, char>[] q1;
        readonly int[] q2;

        public ModificationKey(IDictionary<Tuple<ushort, char>, int> dict)
            {
            q1 = dict.GetKeys();
            // Sorting puts equal dictionaries into one canonical order; Tuple compares the ushort
            // first, then the char.
            Array.Sort(q1);
            q2 = new int[q1.Length];
            for (var i = 0; i < q2.Length; i++)
                q2[i] = dict[q1[i]];
            }

        public override bool Equals(object obj)
            {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            return obj.GetType() == typeof (ModificationKey) && Equals((ModificationKey) obj);
            }

        public bool Equals(ModificationKey other)
            {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // The element-wise comparison relies on both key arrays being sorted the same way in
            // the constructor.
            return other.q1.EqualArrays(q1) && other.q2.EqualArrays(q2);
            }

        public override int GetHashCode()
            {
            // Zero marks the hash as not yet computed, so a combined hash that really is zero is
            // recomputed on each call.
            if (hash == 0)
                hash = ((q1 != null ? q1.GetArrayHashCode() : 0)*397) ^
                       (q2 != null ? q2.GetArrayHashCode() : 0);
            return hash;
            }

        int hash;
        }
    }
