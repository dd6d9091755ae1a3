using System.Linq;
using BaseLib.Mol;

namespace MsLib.Annot
{
    /// <summary>
    /// Immonium ion of a residue (residue - CO, protonated: 86.096 for L); modified forms carry the
    /// modification's composition.
    /// </summary>
    public class ImmoniumIon
    {
        private static readonly ImmoniumIon[] modified =
        {
            new ImmoniumIon("PhS", 'S', "HPO3"), new ImmoniumIon("PhT", 'T', "HPO3"), new ImmoniumIon("PhY", 'Y', "HPO3"),
            new ImmoniumIon("OxM", 'M', "O"), new ImmoniumIon("CaC", 'C', "C2H3NO")
        };

        private ImmoniumIon(string name, char aa, string modComposition)
        {
            Name = name;
            Aa = aa;
            Mz = AminoAcids.FromLetter(aa).MonoIsotopicMass - Molecule.massC - Molecule.massO + Molecule.massProton +
                 (modComposition == null ? 0 : new Molecule(modComposition).MonoIsotopicMass);
        }

        public string Name { get; private set; }
        public char Aa { get; private set; }
        public double Mz { get; private set; }

        /// <summary>A residue letter, or PhS, PhT, PhY, OxM, CaC.</summary>
        public static ImmoniumIon FindImmoniumIon(string name)
        {
            return modified.FirstOrDefault(i => i.Name == name) ?? new ImmoniumIon(name, name[0], null);
        }
    }
}
