namespace BaseLib.Api
{
    /// <summary>
    /// A trained regression model.
    /// </summary>
    public abstract class RegressionModel
    {
        public abstract double Predict(float[] x);
    }
}
