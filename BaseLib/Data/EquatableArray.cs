using System.Collections.Generic;
using BaseLib.Util;

namespace BaseLib.Data
{
    /// <summary>
    /// An array with element-wise equality, for use as a dictionary key or set element.
    /// </summary>
    public class EquatableArray<T>
    {
        public T[] Array { get; }

        public EquatableArray(T[] array)
        {
            Array = array;
        }

        public override bool Equals(object obj)
        {
            return obj is EquatableArray<T> other && ArrayUtils.EqualArrays(Array, other.Array);
        }

        public override int GetHashCode()
        {
            return Array == null ? 0 : Array.GetArrayHashCode();
        }
    }
}
