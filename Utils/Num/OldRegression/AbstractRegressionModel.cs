namespace Utils.Num.OldRegression
{
    public abstract class AbstractRegressionModel
    {
        /// <summary>Fits the model to the rows of x (samples) and the responses y.</summary>
        public abstract void Train(double[,] x, double[] y);

        /// <summary>The prediction for one sample.</summary>
        public abstract double Test(double[] x);

        /// <summary>The predictions for the rows of x.</summary>
        public double[] Test(double[,] x)
        {
            int n = x.GetLength(0);
            int p = x.GetLength(1);
            double[] result = new double[n];
            double[] row = new double[p];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    row[j] = x[i, j];
                }
                result[i] = Test(row);
            }
            return result;
        }
    }
}
