/*
 * Computes the kernel value from the squared Euclidean distance of two vectors, scaled by minus
 * gamma and exponentiated.
 */
using System;
using BaseLib.Num.Vector;

namespace NumPluginBase.Kernel
{
    /// <summary>k(x, y) = exp(-gamma |x - y|^2)</summary>
    public class RbfKernelFunction : IKernelFunction
    {
        private readonly double gamma;

        public RbfKernelFunction(double gamma)
        {
            this.gamma = gamma;
        }

        public double Evaluate(FloatArrayVector x, FloatArrayVector y)
        {
            // Identical vectors give exactly 1.
            return Math.Exp(-gamma * x.SumSquaredDiffs(y));
        }
    }
}
