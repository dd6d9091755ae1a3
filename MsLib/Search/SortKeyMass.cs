/*
 * Holds an m/z, mass, charge, index and fragmentation type as one sortable record. Ordering
 * compares only Mass.
 */
using System;
using MsLib.Fragment;

namespace MsLib.Search
{
    public class SortKeyMass : IComparable<SortKeyMass>
    {
        public double Mz { get; set; }

        public double Mass { get; set; }

        public int Charge { get; set; }

        public int Ind { get; set; }

        public FragmentationTypeEnum FragType { get; set; }

        public int CompareTo(SortKeyMass other)
        {
            return Mass.CompareTo(other.Mass);
        }
    }
}
