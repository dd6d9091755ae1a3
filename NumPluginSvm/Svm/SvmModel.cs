using BaseLib.Num.Vector;
using NumPluginBase.Kernel;

namespace NumPluginSvm.Svm
{
    /// <summary>f(x) = sum_i coef[i] k(sv[i], x) - rho; for the linear kernel f(x) = linearWeights . x - rho.</summary>
    public class SvmModel
    {
        public FloatArrayVector[] sv;
        public double[] coef;
        public double rho;
        public IKernelFunction kernelFunction;
        public double[] linearWeights;
    }
}
