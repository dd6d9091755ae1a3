/*
 * Holds the display settings for mass list overlays and answers m/z range queries against them. A
 * mode of None means nothing is shown, and the boolean flags and lists pick which sources are
 * used. Both query methods collect every m/z value in an index range derived from the given
 * bounds. They return that m/z array along with parallel data: a composition and charge per value,
 * or text per extra column.
 */
using System.Collections.Generic;
using BaseLib.Util;

namespace ObdaLio.Masses
{
    public class MassInfoData
    {
        public MassListMode mode = MassListMode.None;
        public bool showPeptides1 = false, showPeptides2 = false, showPeptides3 = false;
        public bool showFragmentsY1 = false, showFragmentsY2 = false, showFragmentsB1 = false, showFragmentsB2 = false;
        public bool showSmallMolecules1 = false, showSmallMolecules2 = false;
        public List<bool> showAndromeda = new List<bool>();
        public List<bool> showCustom = new List<bool>();
        public List<CustomMassListData> customData = new List<CustomMassListData>(); 

        public bool ShowAnything { get { return mode != MassListMode.None; } }

        /// <summary>
        /// Only the first small-molecule set is queried, and only when showSmallMolecules1 is set;
        /// otherwise all three arrays come back empty. Each hit gets charge +1 in positive mode and
        /// -1 otherwise, and the same index i picks the m/z, the molecule and the charge, so the
        /// three outputs stay aligned.
        /// </summary>
        public double[] GetSmallMoleculeMzvaluesBetween(double mz1, double mz2, bool positiveMode, out string[] comp, out int[] ch)
        {
            var mzvalues = new List<double>();
            var comps = new List<string>();
            var charges = new List<int>();

            if (showSmallMolecules1)
            {
                SmallMolecule[] listMolecules;
                var mzvals = SmallMolecules.GetData(1, positiveMode, out listMolecules);
                var index1 = ArrayUtils.CeilIndex(mzvals, mz1);
                var index2 = ArrayUtils.FloorIndex(mzvals, mz2);

                // A negative index from either lookup skips the loop, so no entry is added.
                if (index1 >= 0 && index2 >= 0)
                {
                    var charge = positiveMode ? 1 : -1;
                    for (var i = index1; i <= index2; ++i)
                    {
                        mzvalues.Add(mzvals[i]);
                        comps.Add(listMolecules[i].GetComposition(1, positiveMode));
                        charges.Add(charge);
                    }
                }
            }

            comp = comps.ToArray();
            ch = charges.ToArray();
            return mzvalues.ToArray();
        }

        /// <summary>
        /// Reads only the first entry of customData, so that list must not be empty. The others
        /// array gets one list per extra column, each filled in step with the returned m/z values,
        /// so others[j][k] belongs to the k-th returned m/z.
        /// </summary>
        public double[] GetCustomMzValuesBetween(double mz1, double mz2, out List<string>[] others)
        {
            var mzvalues = new List<double>();
            var customData = this.customData[0];
            others = new List<string>[customData.ColumnCount];
            for (var i = 0; i < others.Length; ++i) others[i] = new List<string>();
            var index1 = ArrayUtils.CeilIndex(customData.mzVals, mz1);
            var index2 = ArrayUtils.FloorIndex(customData.mzVals, mz2);

            if (index1 >= 0 && index2 >= 0)
            {
                for (var i = index1; i <= index2; ++i)
                {
                    mzvalues.Add(customData.mzVals[i]);
                    for (var j = 0; j < others.Length; ++j)
                    {
                        others[j].Add(customData.remainingCols[j][i]);
                    }
                }
            }

            return mzvalues.ToArray();
        }
    }
}
