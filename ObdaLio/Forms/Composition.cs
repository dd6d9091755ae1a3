/*
 * Holds one candidate formula found by ElementalComposition.Calc. It pairs a per-element count
 * array, by index, with a shared element list, and adds the candidate's theoretical mass, its
 * deviation from the measured mass and its ring-plus-double-bond value. Equals and GetHashCode let
 * candidates with the same numbers and the same Name collapse into one entry when they are stored
 * in a HashSet.
 */
using System.Collections.Generic;

namespace ObdaLio.Forms
{
    /// <summary>
    /// Composition class for calcualting elemental Composition
    /// </summary>
    [System.Serializable()]
    public class Composition
    {
        /// <summary>
        /// Counts line up by index with elements, so comp[i] is the count of elements[i].
        /// </summary>
        private readonly int[] comp;
        private readonly List<Element> elements;

        /// <summary>
        /// unsaturation stays 0 until it is set through its property after construction; the
        /// constructor does not take it.
        /// </summary>
        private double diff, mass, unsaturation;

        public Composition(int[] comp, List<Element> elements, double mass, double diff)
        {
            this.comp = comp;
            this.elements = elements;
            this.mass = mass;
            this.diff = diff;
        }

        public string Name
        {
            get
            {
                // Builds one count-then-symbol token per element, each followed by a space,
                // skipping zero counts and leaving out a count of 1; counts {6, 12, 0, 1} over C,
                // H, N, O give "6C 12H O ".
                var name = "";
                for (var i = 0; i < comp.Length; i++)
                {
                    if (comp[i] != 0)
                    {
                        if (comp[i] != 1)
                        {
                            name += comp[i];
                        }
                        name += elements[i].Symbol;
                        name += " ";
                    }
                }
                return name;
            }
        }

        public double Mass
        {
            get { return mass; }
            set { mass = value; }
        }

        public double Diff
        {
            get { return diff; }
            set { diff = value; }
        }

        public double Unsaturation
        {
            get { return unsaturation; }
            set { unsaturation = value; }
        }

        public int GetCountOfElement(string e)
        {
            for (var i = 0; i < elements.Count; i++)
            {
                if (e.Equals(elements[i].Symbol))
                {
                    return comp[i];
                }
            }
            // int.MinValue marks a symbol that is not in the list; it is even, so the
            // nitrogen-rule check treats a missing N as an even count.
            return int.MinValue;
        }

        public override bool Equals(object obj)
        {
            var c = obj as Composition;
            if (c == null)
            {
                return false;
            }
            // Doubles are compared exactly, so candidates whose mass, diff or unsaturation differ
            // only by rounding stay distinct.
            if (mass != c.Mass)
            {
                return false;
            }
            if (diff != c.Diff)
            {
                return false;
            }
            if (unsaturation != c.Unsaturation)
            {
                return false;
            }
            if (Name != c.Name)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var s = 0;
            // Each double is truncated to int, so values that are equal under Equals get equal
            // hashes, and nearby values share buckets.
            s = 31 * s + (int)mass;
            s = 31 * s + (int)diff;
            s = 31 * s + (int)unsaturation;
            s = 31 * s + Name.GetHashCode();
            return s;
        }
    }
}
