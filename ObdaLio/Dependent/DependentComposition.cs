/*
 * Describes a named mass shift as a composition added minus a composition removed, tagged with a
 * type, and computes its monoisotopic mass once in the constructor.
 */
using System;
using BaseLib.Mol;

namespace ObdaLio.Dependent
{
    public class DependentComposition
    {
        public string Name { get; private set; }
        public double Mass { get; private set; }
        public double SpecialTolerance { get; set; } //search tolerance could be smaller than recalibration tol for ultra high ppm search

        public double WindowMin { get; set; }
        public double WindowMax { get; set; }
        public DepModType Type { get; private set; }
        public Molecule PlusComposition { get; private set; }
        public Molecule MinusComposition { get; private set; }

        /// <summary>
        /// NaN marks the tolerance and window bounds as unset. A null composition adds nothing to
        /// the mass, so if both are null the mass is 0.
        /// </summary>
        public DependentComposition(string name, Molecule plusComposition, Molecule minusComposition, DepModType type)
        {

            SpecialTolerance = double.NaN;
            WindowMin = double.NaN;
            WindowMax = double.NaN;

            Name = name;

            PlusComposition = plusComposition;
            MinusComposition = minusComposition;
            Type = type;
            Mass = 0.0;
            if (plusComposition != null)
                Mass += plusComposition.MonoIsotopicMass;
            if (minusComposition != null)
                Mass -= minusComposition.MonoIsotopicMass;

    }
}
}
