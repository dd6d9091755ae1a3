using System.Collections.Generic;
using System.IO;
using BaseLib.Mol;
using BaseLib.Parse;
using BaseLib.Util;

namespace Utils.Mol
{
    /// <summary>
    /// The known compounds of conf/chemCompounds.txt (tab-separated columns Name, CAS, Formula),
    /// keyed by their empirical formula as <see cref="Molecule.GetEmpiricalFormula"/> writes it.
    /// Without that file there are no known compounds.
    /// </summary>
    public static class ChemCompounds
    {
        public static readonly Dictionary<string, List<ChemCompound>> compositionToCompounds = Read();

        private static Dictionary<string, List<ChemCompound>> Read()
        {
            var result = new Dictionary<string, List<ChemCompound>>();
            string file = Path.Combine(FileUtils.GetConfigPath(), "chemCompounds.txt");
            if (!File.Exists(file))
            {
                return result;
            }
            string[][] cols = TabSep.GetColumns(new[] { "Name", "CAS", "Formula" }, file, 0, '\t');
            for (int i = 0; i < cols[0].Length; i++)
            {
                string key = new Molecule(cols[2][i]).GetEmpiricalFormula(false);
                if (!result.ContainsKey(key))
                {
                    result.Add(key, new List<ChemCompound>());
                }
                result[key].Add(new ChemCompound { name = cols[0][i], cas = cols[1][i] });
            }
            return result;
        }
    }
}
