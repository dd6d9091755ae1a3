using NumPluginBase.Kernel;

namespace NumPluginSvm.Svm
{
    public class SvmParameter
    {
        public SvmType svmType = SvmType.EPSILON_SVR;
        public IKernelFunction kernelFunction = new LinearKernelFunction();
        /// <summary>Cost of a training point outside the tube.</summary>
        public double c = 1;
        /// <summary>Half width of the epsilon tube of the regression.</summary>
        public double p = 0.1;
        /// <summary>Stopping tolerance of the dual solver (kernels other than the linear one).</summary>
        public double eps = 0.001;
    }
}
