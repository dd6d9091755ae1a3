/*
 * Parses a composition into a labeled molecule, takes its natural-isotope counterpart, and records
 * the isotope combination computed from the first part of their differences.
 */
using BaseLib.Mol;

namespace ObdaLio.Masses {
    public class LabeledMolecule {
        private readonly Molecule labeled;
        private readonly Molecule unlabeled;
        private readonly IsotopeCombination combination;
        private string name;
        public LabeledMolecule(string composition, string name) {
            this.name = name;
            labeled = new Molecule(composition);
            unlabeled = labeled.NaturalVersion;
            combination = MassUtil.GetCombination(BaseLib.Mol.Molecule.GetDifferences(labeled, unlabeled).Item1);
        }
        public Molecule Unlabeled { get { return unlabeled; } }
        public Molecule Labeled { get { return labeled; } }

        public IsotopeCombination Combination { get { return combination; } }
    }
}
