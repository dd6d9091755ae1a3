using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio.Masses
{
    public static partial class SmallMolecules
    {
        /// <summary>
        /// Name, formula, highest positive and highest negative charge of common metabolites and
        /// LC-MS background ions.
        /// </summary>
        private static readonly string[] data =
        {
            "Urea|CH4N2O|1|0", "Glycine|C2H5NO2|1|1", "Alanine|C3H7NO2|1|1", "Lactate|C3H6O3|0|1",
            "Serine|C3H7NO3|1|1", "Creatinine|C4H7N3O|1|0", "Proline|C5H9NO2|1|1", "Valine|C5H11NO2|1|1",
            "Threonine|C4H9NO3|1|1", "Cysteine|C3H7NO2S|1|1", "Leucine|C6H13NO2|1|1", "Asparagine|C4H8N2O3|1|1",
            "Aspartate|C4H7NO4|1|1", "Glutamine|C5H10N2O3|1|1", "Lysine|C6H14N2O2|1|1", "Glutamate|C5H9NO4|1|1",
            "Methionine|C5H11NO2S|1|1", "Histidine|C6H9N3O2|1|1", "Phenylalanine|C9H11NO2|1|1",
            "Arginine|C6H14N4O2|1|1", "Glucose|C6H12O6|1|1", "Tyrosine|C9H11NO3|1|1", "Citrate|C6H8O7|0|1",
            "Tryptophan|C11H12N2O2|1|1", "Dibutyl phthalate|C16H22O4|1|0", "Glutathione|C10H17N3O6S|2|2",
            "Polysiloxane D6|C12H36O6Si6|1|0", "ATP|C10H16N5O13P3|1|2", "NAD|C21H27N7O14P2|2|2",
            "Coenzyme A|C21H36N7O16P3S|2|2"
        };

        /// <summary>The molecules grouped by nominal (rounded monoisotopic) mass.</summary>
        private static Dictionary<int, SmallMolecule[]> InitCompositions()
        {
            return data.Select(line => line.Split('|'))
                .Select(w => new SmallMolecule(w[0], w[1], int.Parse(w[2]), int.Parse(w[3])))
                .GroupBy(m => (int)Math.Round(m.MonoIsotopicMass))
                .ToDictionary(g => g.Key, g => g.ToArray());
        }
    }
}
