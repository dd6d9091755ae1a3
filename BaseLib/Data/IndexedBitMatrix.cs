/*
 * Stores a rows-by-columns grid of booleans in one BitArray, laid out row after row.
 */
using System.Collections;

namespace BaseLib.Data
{
    /// <summary>
    /// A rows x columns matrix of bits.
    /// </summary>
    public class IndexedBitMatrix
    {
        private readonly BitArray bits;
        private readonly int columnCount;

        public int RowCount { get; }

        public IndexedBitMatrix(int rowCount, int columnCount)
        {
            RowCount = rowCount;
            this.columnCount = columnCount;
            bits = new BitArray(rowCount * columnCount);
        }

        public bool Get(int row, int column)
        {
            // Row-major index: in a 3 x 4 matrix, cell (1, 2) is bit 1 * 4 + 2 = 6.
            return bits[row * columnCount + column];
        }

        public void Set(int row, int column, bool value)
        {
            bits[row * columnCount + column] = value;
        }
    }
}
