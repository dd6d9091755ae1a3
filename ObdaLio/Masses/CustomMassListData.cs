/*
 * Holds a list of m/z values together with extra named text columns carried alongside them.
 */
namespace ObdaLio.Masses {
    public class CustomMassListData {
        public double[] mzVals;
        public string[] remainingColNames;
        public string[][] remainingCols;
        public CustomMassListData(double[] mzVals, string[] remainingColNames, string[][] remainingCols) {
            this.mzVals = mzVals;
            this.remainingColNames = remainingColNames;
            this.remainingCols = remainingCols;
        }
        /// <summary>
        /// Counts only the extra columns, not the m/z values.
        /// </summary>
        public int ColumnCount { get { return remainingColNames.Length; } }
    }
}
