/*
 * Enumerates the combinations of element counts whose summed isotopic mass lies within a tolerance
 * of a measured mass. It then keeps those that pass a ring-plus-double-bond window and an optional
 * nitrogen rule. The constructor fixes the element list, tolerance, unit, rule, limits and charge;
 * Calc(mass) then fills the Results set with Composition objects for the caller to read.
 * Combinations are built from the last element backwards, each pass extending the partial tails
 * kept by the pass before. Finally the set is refilled, grouped by absolute deviation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;

namespace ObdaLio.Forms
{
    /// <summary>
    /// Class of calcualtion of elemental composition
    /// </summary>
    public class ElementalComposition
    {
        private readonly double bound;
        private readonly int charge;
        private readonly List<Element> elements;
        private readonly double maxRDB;
        private readonly double minRDB;
        private readonly NitrogenRule option;
        /// <summary>
        /// Calc fills this set and does not empty it at its start, so calling Calc twice on one
        /// instance keeps the candidates from both masses.
        /// </summary>
        private readonly HashSet<Composition> result;

        private readonly BoundUnit unit;

        public ElementalComposition(List<Element> elements, double bound, BoundUnit unit, NitrogenRule option,
            double[] RDBLimits, int charge)
        {
            this.elements = elements;
            this.bound = bound;
            this.unit = unit;
            this.option = option;
            this.charge = charge;
            // RDBLimits must hold at least two values: index 0 is the lowest and index 1 the
            // highest accepted unsaturation, both inclusive.
            minRDB = RDBLimits[0];
            maxRDB = RDBLimits[1];
            result = new HashSet<Composition>();
        }

        public HashSet<Composition> Results
        {
            get { return result; }
        }

        public IEnumerable Elements
        {
            get { return elements; }
        }

        /// <summary>
        /// calculate elemental Composition
        /// </summary>
        /// <param name="mass"></param>
        public void Calc(double mass)
        {
            // The first pass trims each element's upper count until count times isotopic mass is
            // at most 1.1 times the measured mass. For mass 300 and carbon at 12, Max 100 drops to
            // 27 (324 ≤ 330), giving counts 0..27 when Min is 0.
            var countPossibilities = new int[elements.Count][];
            var max = -1;
            for (var i = 0; i < elements.Count; i++)
            {
                var e = elements[i];
                var minE = e.Min;
                var maxE = e.Max;
                for (; maxE*e.IsotopicMass > 1.1*mass; maxE--)
                {
                }
                // If Min exceeds the trimmed Max, the element gets no counts; its pass then leaves
                // old empty, and no new results come from later passes.
                var numOfCounts = Math.Max(0, maxE - minE + 1);
                countPossibilities[i] = new int[numOfCounts];
                for (var j = 0; j < numOfCounts; j++)
                {
                    countPossibilities[i][j] = minE + j;
                }
            }

            // old holds the partial count arrays carried over from the element after i; neww
            // collects the ones to carry into the next, earlier element.
            int[][] old = null;
            var neww = new List<int[]>();

            for (var i = countPossibilities.Length - 1; i >= 0; i--)
            {
                var numOfCounts = countPossibilities[i].Length;
                // On the first pass old gets numOfCounts null entries. They are never read,
                // because for the last element the copy loop's index check fails before
                // old[j].Length is evaluated, and the repeated candidates this yields collapse in
                // the HashSet.
                if (old == null)
                {
                    old = new int[numOfCounts][];
                }
                neww.Clear();
                for (var j = 0; j < old.Length; j++)
                {
                    for (var k = 0; k < numOfCounts; k++)
                    {
                        // Each candidate is a fresh full-length array: element i gets count k, the
                        // later elements take their counts from the carried partial old[j], and
                        // earlier elements stay 0 for now.
                        var eNum = new int[elements.Count];
                        eNum[i] = countPossibilities[i][k];
                        var h = 0;
                        for (var l = i + 1; l < countPossibilities.Length && h < old[j].Length; l++)
                        {
                            eNum[l] = old[j][h];
                            h++;
                        }

                        var theo = CalcTheoreticalMass(eNum, elements.ToArray());
                        // tail is the slice of eNum from element i onward, taken before any charge
                        // adjustment; it becomes a carried partial if it stays under the mass cap.
                        var tail = ArrayUtils.SubArray(eNum, i, countPossibilities.Length);

                        // For a positive charge the mass becomes m/z through Molecule.ConvertToMz,
                        // and the first element whose symbol is H gets charge extra atoms in eNum.
                        // That adjusted eNum feeds the unsaturation and the stored Composition,
                        // while theo is not recomputed.
                        if (charge > 0)
                        {
                            theo = Molecule.ConvertToMz(theo, charge);
                            for (var o = 0; o < elements.Count; o++)
                            {
                                if (elements[o].Symbol == "H")
                                {
                                    eNum[o] += charge;
                                    break;
                                }
                            }
                        }

                        // diff is restated in the chosen unit for display; a unit other than these
                        // three keeps the plain mass difference, and InTolerance then throws.
                        var diff = mass - theo;

                        if (unit == BoundUnit.amu)
                        {
                            diff = CalcAMU(mass, theo);
                        }
                        else if (unit == BoundUnit.mmu)
                        {
                            diff = CalcMMU(mass, theo);
                        }
                        else if (unit == BoundUnit.ppm)
                        {
                            diff = CalcPPM(mass, theo);
                        }

                        if (InTolerance(unit, mass, theo, bound))
                        {
                            var unsaturation = CalcUnsaturation(eNum, elements.ToArray());
                            var c = new Composition(eNum, elements, theo, diff);

                            if (InUnsaturation(unsaturation))
                            {
                                // Unsaturation and nitrogen checks run only on candidates already
                                // within tolerance.
                                if (CalcNitrogenRule(c.GetCountOfElement("N"), theo, option))
                                {
                                    c.Unsaturation = unsaturation;
                                    result.Add(c);
                                }
                            }
                        }

                        // Counts rise with k and isotopic masses are positive, so once theo passes
                        // 1.1 times the target, any larger k is only heavier. Breaking here also
                        // keeps this tail out of neww.
                        if (theo > 1.1*mass)
                        {
                            break;
                        }
                        // At i == 0 no earlier element remains, so nothing is carried forward.
                        if (i > 0)
                        {
                            neww.Add(tail);
                        }
                    }
                }

                old = neww.ToArray();
            }

            // Candidates are regrouped by absolute deviation in a SortedList, so equal |Diff|
            // values share one key; the set is then cleared and refilled walking keys from
            // smallest to largest.
            var rs = ArrayUtils.ToArray(result);
            var list = new SortedList<double, List<Composition>>();
            for (var i = 0; i < result.Count; i++)
            {
                var diff = Math.Abs(rs[i].Diff);
                List<Composition> c;
                if (list.ContainsKey(diff))
                {
                    c = list[diff];
                }
                else
                {
                    c = new List<Composition>();
                    list.Add(diff, c);
                }
                c.Add(rs[i]);
            }

            result.Clear();

            foreach (double key in list.Keys)
            {
                foreach (var com in list[key])
                {
                    result.Add(com);
                }
            }
        }

        /// <summary>
        /// inercheck if the unsaturation is in the limit
        /// </summary>
        /// <param name="unsaturation"></param>
        /// <returns></returns>
        private bool InUnsaturation(double unsaturation)
        {
            if ((minRDB <= unsaturation) && (unsaturation <= maxRDB))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// calculate Nitrogen rule
        /// </summary>
        /// <param name="numOfNitrogen"></param>
        /// <param name="theoMass"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        private static bool CalcNitrogenRule(int numOfNitrogen, double theoMass, NitrogenRule option)
        {
            // The check rounds theoMass with Math.Round's default banker's rounding, so 78.05 and
            // 78.5 both give 78. With no nitrogen that passes even or both and fails odd; mixed
            // parity of mass and nitrogen count fails every option except none.
            if (option == NitrogenRule.none)
            {
                return true;
            }
            if ((option == NitrogenRule.even) || (option == NitrogenRule.both))
            {
                if ((Math.Round(theoMass, 0)%2 == 0) && (numOfNitrogen%2 == 0))
                {
                    return true;
                }
            }
            if ((option == NitrogenRule.odd) || (option == NitrogenRule.both))
            {
                if ((Math.Round(theoMass, 0)%2 != 0) && (numOfNitrogen%2 != 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// call elemental mass
        /// </summary>
        /// <param name="eNum"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        private static double CalcTheoreticalMass(int[] eNum, Element[] elements)
        {
            var theo = 0.0;
            for (var i = 0; i < eNum.Length; i++)
            {
                // Sums count times isotopic mass; elements must be at least as long as eNum and in
                // the same order.
                theo += eNum[i]*elements[i].IsotopicMass;
            }
            return theo;
        }

        /// <summary>
        /// calcualte differene in AMU
        /// </summary>
        /// <param name="measured"></param>
        /// <param name="theoretical"></param>
        /// <returns></returns>
        private static double CalcAMU(double measured, double theoretical)
        {
            return measured - theoretical;
        }

        /// <summary>
        /// calculate differene in PPM
        /// </summary>
        /// <param name="measured"></param>
        /// <param name="theoretical"></param>
        /// <returns></returns>
        private static double CalcPPM(double measured, double theoretical)
        {
            // All-zero counts give a theoretical mass of 0, and the resulting NaN makes
            // InTolerance's comparison false, so that candidate is dropped in ppm mode.
            if (theoretical == 0)
            {
                return double.NaN;
            }
            // Measured 300.0010 against theoretical 300.0000 gives 1e6 * 0.0010 / 300 ≈ 3.33 ppm.
            return 1.0*Math.Pow(10, 6)*(measured - theoretical)/theoretical;
        }

        /// <summary>
        /// calcualte differnece in MMU
        /// </summary>
        /// <param name="measured"></param>
        /// <param name="theoretical"></param>
        /// <returns></returns>
        private static double CalcMMU(double measured, double theoretical)
        {
            // With the same numbers, 0.0010 amu is 1.0 mmu.
            return Math.Pow(10, 3)*CalcAMU(measured, theoretical);
        }

        /// <summary>
        /// calculate RDBE
        /// </summary>
        /// <param name="eNum"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        private static double CalcUnsaturation(int[] eNum, Element[] elements)
        {
            var unsaturation = 0.0;
            for (var i = 0; i < eNum.Length; i++)
            {
                // Each atom adds valence minus 2: for benzene, 6 carbons add 6*2 and 6 hydrogens
                // add 6*(-1), so the result is 1 + 0.5*6 = 4.
                unsaturation += eNum[i]*(elements[i].Valence - 2);
            }
            return 1.0 + 0.5*unsaturation;
        }

        /// <summary>
        /// check if is inTolerance for the individual elements
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="measured"></param>
        /// <param name="theoretical"></param>
        /// <param name="bound"></param>
        /// <returns></returns>
        private static bool InTolerance(BoundUnit unit, double measured, double theoretical, double bound)
        {
            if (unit == BoundUnit.ppm)
            {
                // Compares the absolute deviation with bound, so the tolerance is symmetric and
                // inclusive.
                return Math.Abs(CalcPPM(measured, theoretical)) <= bound;
            }
            if (unit == BoundUnit.amu)
            {
                return Math.Abs(CalcAMU(measured, theoretical)) <= bound;
            }
            if (unit == BoundUnit.mmu)
            {
                return Math.Abs(CalcMMU(measured, theoretical)) <= bound;
            }
            // Reached for any BoundUnit other than ppm, amu or mmu.
            throw new Exception("Problems with Limiting mass");
        }
    }
}
