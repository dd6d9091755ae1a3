using BaseLib.Mol;

namespace ObdaLio.Masses
{
    /// <summary>
    /// A small molecule of the mass lists: its formula and the charges up to which it is seen
    /// protonated ([M+zH]z+) in positive and deprotonated ([M-zH]z-) in negative mode.
    /// </summary>
    public class SmallMolecule
    {
        private readonly int maxPositiveCharge;
        private readonly int maxNegativeCharge;

        public SmallMolecule(string name, string formula, int maxPositiveCharge, int maxNegativeCharge)
        {
            Name = name;
            Molecule = new Molecule(formula);
            this.maxPositiveCharge = maxPositiveCharge;
            this.maxNegativeCharge = maxNegativeCharge;
        }

        public string Name { get; }
        public Molecule Molecule { get; }
        public double MonoIsotopicMass => Molecule.MonoIsotopicMass;

        public bool HasPositiveCharge(int charge)
        {
            return charge >= 1 && charge <= maxPositiveCharge;
        }

        public bool HasNegativeCharge(int charge)
        {
            return charge >= 1 && charge <= maxNegativeCharge;
        }

        public double GetPositiveMz(int charge)
        {
            return (MonoIsotopicMass + charge * Molecule.massProton) / charge;
        }

        public double GetNegativeMz(int charge)
        {
            return (MonoIsotopicMass - charge * Molecule.massProton) / charge;
        }

        /// <summary>
        /// Name and ion formula, e.g. "Glucose H13C6O6+" for [M+H]+ of glucose.
        /// </summary>
        public string GetComposition(int charge, bool positive)
        {
            Molecule h = new Molecule("H" + charge);
            Molecule ion = positive ? Molecule.Sum(Molecule, h) : Molecule.Subtract(Molecule, h);
            return Name + " " + ion.GetEmpiricalFormula(false) + (charge > 1 ? "" + charge : "") + (positive ? "+" : "-");
        }
    }
}
