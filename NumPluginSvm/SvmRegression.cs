/*
 * Exposes epsilon support vector regression as a regression method. Train reads C and a kernel
 * choice with its sub-parameters, builds the kernel, runs SvmMain.SvmTrain on the rows and wraps
 * the result in SvmRegressionModel. That model's Predict turns each query into a FloatArrayVector
 * and evaluates it. The tube width and the stopping tolerance keep the SvmParameter defaults.
 */
using BaseLib.Api;
using BaseLib.Num.Vector;
using BaseLib.Param;
using NumPluginBase.Kernel;
using NumPluginSvm.Svm;

namespace NumPluginSvm
{
    /// <summary>Epsilon support vector regression as a regression method.</summary>
    public class SvmRegression : IRegressionMethod
    {
        /// <summary>
        /// Kernel index 0 has no sub-parameters; indices 1 and 2 carry the polynomial and RBF
        /// settings, matching the switch in Train.
        /// </summary>
        public Parameters Parameters => new Parameters(new DoubleParam("C", 1),
            new SingleChoiceWithSubParams("Kernel")
            {
                Values = new[] { "Linear", "Polynomial", "RBF" },
                SubParams = new[]
                {
                    new Parameters(),
                    new Parameters(new IntParam("Degree", 3), new DoubleParam("Gamma", 0.01), new DoubleParam("Coef0", 0)),
                    new Parameters(new DoubleParam("Gamma", 0.01))
                }
            });

        public RegressionModel Train(float[][] x, float[] y, Parameters param, int nthreads)
        {
            SingleChoiceWithSubParams kp = param.GetSingleChoiceWithSubParams("Kernel");
            Parameters sub = kp.GetSubParameters();
            IKernelFunction kernel;
            // Any index other than 1 or 2 falls back to the linear kernel, which SvmTrain sends to
            // the primal solver.
            switch (kp.Value)
            {
                case 1:
                    kernel = new PolynomialKernelFunction(sub.GetIntParam("Degree").Value, sub.GetDoubleParam("Gamma").Value,
                        sub.GetDoubleParam("Coef0").Value);
                    break;
                case 2:
                    kernel = new RbfKernelFunction(sub.GetDoubleParam("Gamma").Value);
                    break;
                default:
                    kernel = new LinearKernelFunction();
                    break;
            }
            SvmParameter svmParam = new SvmParameter
            {
                svmType = SvmType.EPSILON_SVR,
                kernelFunction = kernel,
                c = param.GetDoubleParam("C").Value
            };
            return new SvmRegressionModel(SvmMain.SvmTrain(new SvmProblem(x, y), svmParam));
        }
    }

    public class SvmRegressionModel : RegressionModel
    {
        private readonly SvmModel model;

        public SvmRegressionModel(SvmModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// A new vector is wrapped around the query on each call.
        /// </summary>
        public override double Predict(float[] x)
        {
            return SvmMain.SvmPredict(model, new FloatArrayVector(x));
        }
    }
}
