/*
 * Builds, once in the static constructor, lookup tables of small-molecule ions for both polarities
 * and charges 1 and 2. The embedded records are parsed into molecules grouped by rounded mass.
 * Each molecule that passes a polarity and charge check adds its m/z to one of four list pairs.
 * Each pair is then sorted by m/z with a single permutation, so the m/z and molecule arrays stay
 * index-aligned. GetData with a charge hands back one stored pair, while the overload without a
 * charge merges charges 1 and 2 of one polarity into a single sorted array plus a parallel charge
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Util;

namespace ObdaLio.Masses
{
    public static partial class SmallMolecules
    {
        /// <summary>
        /// Keyed by rounded monoisotopic mass; molecules whose masses round to the same integer
        /// share one array.
        /// </summary>
        public static Dictionary<int, SmallMolecule[]> compositions;

        public static SmallMolecule[] unlabeledVersions;

        /// <summary>
        /// Each m/z array is index-aligned with the molecule array of the same polarity and charge,
        /// and is in Order sequence after the static constructor finishes.
        /// </summary>
        public static double[] mzPosCh1, mzPosCh2;
        public static SmallMolecule[] molPosCh1, molPosCh2;

        public static double[] mzNegCh1, mzNegCh2;
        public static SmallMolecule[] molNegCh1, molNegCh2;

        static SmallMolecules()
        {
            // Must run first, because the loops below read this dictionary to fill all other
            // tables.
            compositions = InitCompositions();

            List<double> posCharge1Mzs = new List<double>();
            List<SmallMolecule> posCharge1Mols = new List<SmallMolecule>();

            List<double> posCharge2Mzs = new List<double>();
            List<SmallMolecule> posCharge2Mols = new List<SmallMolecule>();

            List<double> negCharge1Mzs = new List<double>();
            List<SmallMolecule> negCharge1Mols = new List<SmallMolecule>();

            List<double> negCharge2Mzs = new List<double>();
            List<SmallMolecule> negCharge2Mols = new List<SmallMolecule>();

            foreach (KeyValuePair<int, SmallMolecule[]> pair in compositions)
            {
                foreach (SmallMolecule molecule in pair.Value)
                {
                    // The four checks are independent, so one molecule can be added to several
                    // lists, once for each polarity and charge it passes.
                    if (molecule.HasPositiveCharge(1))
                    {
                        posCharge1Mzs.Add(molecule.GetPositiveMz(1));
                        posCharge1Mols.Add(molecule);
                    }

                    if (molecule.HasPositiveCharge(2))
                    {
                        posCharge2Mzs.Add(molecule.GetPositiveMz(2));
                        posCharge2Mols.Add(molecule);
                    }

                    if (molecule.HasNegativeCharge(1))
                    {
                        negCharge1Mzs.Add(molecule.GetNegativeMz(1));
                        negCharge1Mols.Add(molecule);
                    }

                    if (molecule.HasNegativeCharge(2))
                    {
                        negCharge2Mzs.Add(molecule.GetNegativeMz(2));
                        negCharge2Mols.Add(molecule);
                    }
                }
            }


            mzPosCh1 = posCharge1Mzs.ToArray();
            molPosCh1 = posCharge1Mols.ToArray();
            // One index array reorders both the m/z values and the molecules; sorting them
            // separately would break the pairing by index.
            int[] order = mzPosCh1.Order();
            mzPosCh1 = mzPosCh1.SubArray(order);
            molPosCh1 = molPosCh1.SubArray(order);

            mzPosCh2 = posCharge2Mzs.ToArray();
            molPosCh2 = posCharge2Mols.ToArray();
            order = mzPosCh2.Order();
            mzPosCh2 = mzPosCh2.SubArray(order);
            molPosCh2 = molPosCh2.SubArray(order);

            mzNegCh1 = negCharge1Mzs.ToArray();
            molNegCh1 = negCharge1Mols.ToArray();
            order = mzNegCh1.Order();
            mzNegCh1 = mzNegCh1.SubArray(order);
            molNegCh1 = molNegCh1.SubArray(order);

            mzNegCh2 = negCharge2Mzs.ToArray();
            molNegCh2 = negCharge2Mols.ToArray();
            order = mzNegCh2.Order();
            mzNegCh2 = mzNegCh2.SubArray(order);
            molNegCh2 = molNegCh2.SubArray(order);
        }

        /* Get a sorted array of m/z values of absolutely all charge states */
        public static double[] GetData(bool positive, out SmallMolecule[] smallMolecules, out byte[] charges)
        {
            SmallMolecule[] s1;
            double[] data1 = GetData(1, positive, out s1);

            SmallMolecule[] s2;
            double[] data2 = GetData(2, positive, out s2);

            // Concatenating molecules and m/z in the same order keeps them at matching indices, so
            // one permutation can reorder both along with the charges.
            SmallMolecule[] s = ArrayUtils.Concat(s1, s2);
            double[] data = ArrayUtils.Concat(data1, data2);
            // Charges are assigned by position: the first data1.Length entries are charge 1 and
            // the rest charge 2. For example, 3 singly and 2 doubly charged values give 1,1,1,2,2
            // before sorting.
            byte[] c = new byte[data1.Length + data2.Length];

            for (int i = 0; i < data1.Length; i++)
            {
                c[i] = 1;
            }
            for (int i = 0; i < data2.Length; i++)
            {
                c[data1.Length + i] = 2;
            }

            // After this reordering, doubly and singly charged entries can interleave, and the
            // charges array is the only way to tell them apart.
            int[] order = data.Order();
            charges = c.SubArray(order);
            smallMolecules = s.SubArray(order);
            return data.SubArray(order);
        }

        /// <summary>
        /// The arrays returned for charges 1 and 2 are the static fields themselves, so writing
        /// into them changes the tables for every later caller.
        /// </summary>
        public static double[] GetData(byte charge, bool positive, out SmallMolecule[] smallMolecules)
        {
            if (positive)
            {
                switch (charge)
                {
                    case 1:
                        smallMolecules = molPosCh1;
                        return mzPosCh1;
                    case 2:
                        smallMolecules = molPosCh2;
                        return mzPosCh2;
                    // Any other charge, including 0, yields empty arrays instead of an error.
                    default:
                        {
                            smallMolecules = new SmallMolecule[0];
                            return new double[0];
                        }
                }
            }

            // Reached only when positive is false.
            switch (charge)
            {
                case 1:
                    smallMolecules = molNegCh1;
                    return mzNegCh1;
                case 2:
                    smallMolecules = molNegCh2;
                    return mzNegCh2;
                default:
                    {
                        smallMolecules = new SmallMolecule[0];
                        return new double[0];
                    }
            }
        }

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
            // Each record is split into name, formula, highest positive charge and highest
            // negative charge. int.Parse throws if a charge field is not an integer.
            return data.Select(line => line.Split('|'))
                .Select(w => new SmallMolecule(w[0], w[1], int.Parse(w[2]), int.Parse(w[3])))
                .GroupBy(m => (int)Math.Round(m.MonoIsotopicMass))
                .ToDictionary(g => g.Key, g => g.ToArray());
        }
    }
}
