/*
 * Extends canonical correlation regression with quadratic terms by overriding Expand, which the
 * base class calls on every training row and every test sample.
 */
namespace Utils.Num.OldRegression
{
    /// <summary>Canonical correlation regression on the features, their squares and pairwise products.</summary>
    public class QuadraticCanonicalCorrelation : CanonicalCorrelation
    {
        public QuadraticCanonicalCorrelation(int ncomponents) : base(ncomponents)
        {
        }

        protected override double[] Expand(double[] x)
        {
            int p = x.Length;
            // For p = 3 there are 3 linear terms plus 6 products with i <= j, 9 in all.
            double[] result = new double[p + p * (p + 1) / 2];
            x.CopyTo(result, 0);
            int k = p;
            for (int i = 0; i < p; i++)
            {
                for (int j = i; j < p; j++)
                {
                    result[k++] = x[i] * x[j];
                }
            }
            return result;
        }
    }
}
