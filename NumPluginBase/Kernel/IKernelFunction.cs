/*
 * Contract for a kernel: a similarity score computed from two float vectors.
 */
using BaseLib.Num.Vector;

namespace NumPluginBase.Kernel
{
    public interface IKernelFunction
    {
        double Evaluate(FloatArrayVector x, FloatArrayVector y);
    }
}
