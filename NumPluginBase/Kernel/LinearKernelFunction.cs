/*
 * Linear kernel: the plain dot product of the two vectors, with no parameters.
 */
using BaseLib.Num.Vector;

namespace NumPluginBase.Kernel
{
    /// <summary>k(x, y) = x . y</summary>
    public class LinearKernelFunction : IKernelFunction
    {
        public double Evaluate(FloatArrayVector x, FloatArrayVector y)
        {
            return x.Dot(y);
        }
    }
}
