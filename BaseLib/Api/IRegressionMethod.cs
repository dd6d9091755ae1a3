using BaseLib.Param;

namespace BaseLib.Api
{
    /// <summary>
    /// A regression method that can be trained on feature vectors.
    /// </summary>
    public interface IRegressionMethod
    {
        /// <summary>
        /// The method's parameters with their default values.
        /// </summary>
        Parameters Parameters { get; }

        RegressionModel Train(float[][] x, float[] y, Parameters param, int nthreads);
    }
}
