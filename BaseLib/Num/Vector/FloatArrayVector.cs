/*
 * Holds a float array by reference and computes dot products and squared Euclidean distances with
 * another vector in double precision.
 */
namespace BaseLib.Num.Vector
{
    /// <summary>A dense vector of floats, the input format of the kernel machines.</summary>
    public class FloatArrayVector
    {
        public readonly float[] values;

        public FloatArrayVector(float[] values)
        {
            this.values = values;
        }

        public int Length => values.Length;

        public double Dot(FloatArrayVector other)
        {
            double sum = 0;
            // Loops over this vector's length, so other must have at least as many entries.
            for (int i = 0; i < values.Length; i++)
            {
                // Casts one factor to double, so both the product and the sum are computed in
                // double.
                sum += values[i] * (double)other.values[i];
            }
            return sum;
        }

        public double SumSquaredDiffs(FloatArrayVector other)
        {
            double sum = 0;
            for (int i = 0; i < values.Length; i++)
            {
                double d = values[i] - (double)other.values[i];
                sum += d * d;
            }
            return sum;
        }
    }
}
