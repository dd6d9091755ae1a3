/*
 * Polynomial kernel: raises gamma times the dot product, plus coef0, to the integer power degree;
 * all three parameters are fixed at construction.
 */
using System;
using BaseLib.Num.Vector;

namespace NumPluginBase.Kernel
{
    /// <summary>k(x, y) = (gamma x . y + coef0)^degree</summary>
    public class PolynomialKernelFunction : IKernelFunction
    {
        private readonly int degree;
        private readonly double gamma;
        private readonly double coef0;

        public PolynomialKernelFunction(int degree, double gamma, double coef0)
        {
            this.degree = degree;
            this.gamma = gamma;
            this.coef0 = coef0;
        }

        public double Evaluate(FloatArrayVector x, FloatArrayVector y)
        {
            // Example: degree 2, gamma 1, coef0 1 and a dot product of 3 give (3 + 1)^2 = 16.
            return Math.Pow(gamma * x.Dot(y) + coef0, degree);
        }
    }
}
