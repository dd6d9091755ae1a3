/*
 * Wraps an ordered collection of MassList objects. Sort builds a new set ordered by average mass
 * and returns the masses in the same order, RemoveSingletons filters by entry count, and Remove
 * drops positions. Derived sets share the same MassList instances rather than copies.
 */
using System;
using System.Collections.Generic;
using BaseLib.Util;

namespace ObdaLio.Matching {
  public class MassListSet {
    private List<MassList> massLists = new List<MassList>();

    private MassListSet(List<MassList> massLists)
    {
      this.massLists = massLists;
    }

    public MassListSet()
    {
    }

    public int Count => massLists.Count;

    public void Add(MassList list)
    {
      massLists.Add(list);
    }

    public MassList this[int i] => massLists[i];

    private MassListSet SubList(int[] indices)
    {
      return new MassListSet(ArrayUtils.SubList(massLists, indices));
    }

    /// <summary>
    /// The returned masses are parallel to the returned set. This set's list is cleared, so callers
    /// must continue with the returned set.
    /// </summary>
    public MassListSet Sort(out double[] masses)
    {
      masses = new double[massLists.Count];
      for (int i = 0; i < masses.Length; i++)
      {
        masses[i] = massLists[i].AvMass;
      }
      // For AvMass values [5, 2, 9] and an ordering permutation [1, 0, 2], masses become [2, 5, 9]
      // and the lists are reordered the same way.
      var indices = ArrayUtils.Order(masses);
      masses = masses.SubArray(indices);
      var massLists1 = ArrayUtils.SubList(massLists, indices);
      massLists.Clear();
      return new MassListSet(massLists1);
    }

    public void AddRange(MassListSet lists)
    {
      for (int i = 0; i < lists.Count; i++)
      {
        massLists.Add(lists[i]);
      }
    }

    public MassListSet RemoveSingletons()
    {
      var indices = new List<int>();
      for (int i = 0; i < massLists.Count; i++)
      {
	      // A list is kept only when its primary and FDR entries together number more than one.
	      if (massLists[i].CountIncludeFdr <= 1) continue;
	      indices.Add(i);
      }
      return SubList(indices.ToArray());
    }

    public void Dispose()
    {
      massLists.Clear();
      massLists = null;
    }

    public void Remove(int[] ints)
    {
      // Sorting mutates the caller's array; it is needed so the binary search can test each
      // position. The remaining lists keep their relative order.
      Array.Sort(ints);
      var massLists1 = new List<MassList>();
      for (int i = 0; i < massLists.Count; i++)
      {
	      if (Array.BinarySearch(ints, i) >= 0) continue;
	      massLists1.Add(massLists[i]);
      }
      massLists.Clear();
      massLists = massLists1;
    }
  }
}
