using System;
using System.Collections.Generic;
using BaseLib.Num.Vector;
using NumPluginBase.Kernel;

namespace NumPluginSvm.Svm
{
    public static class SvmMain
    {
        /// <summary>
        /// Epsilon support vector regression, solved in the dual by coordinate descent:
        /// minimizes 1/2 b'Qb - y'b + p |b|_1 with -C &lt;= b &lt;= C, Q(i, j) = k(x_i, x_j) + 1 (the
        /// constant carries the bias). For the linear kernel the weight vector is kept explicitly.
        /// </summary>
        public static SvmModel SvmTrain(SvmProblem prob, SvmParameter param)
        {
            int l = prob.x.Length;
            FloatArrayVector[] x = prob.x;
            IKernelFunction kernel = param.kernelFunction;
            double c = param.c;
            int dim = l > 0 ? x[0].Length : 0;
            double[] w = kernel is LinearKernelFunction ? new double[dim + 1] : null;
            double[] q = w == null ? new double[l] : null;
            double[] qd = new double[l];
            double[] beta = new double[l];
            int[] order = new int[l];
            for (int i = 0; i < l; i++)
            {
                qd[i] = kernel.Evaluate(x[i], x[i]) + 1;
                order[i] = i;
            }
            float[][] krows = new float[l][];
            Random random = new Random(1);
            for (int epoch = 0; epoch < 1000; epoch++)
            {
                for (int i = l - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    int t = order[i];
                    order[i] = order[j];
                    order[j] = t;
                }
                double maxViolation = 0;
                foreach (int i in order)
                {
                    double g = (w == null ? q[i] : Dot(w, x[i]) + w[dim]) - prob.y[i];
                    double gp = g + param.p, gn = g - param.p, b = beta[i];
                    double violation = b == 0 ? Math.Max(0, Math.Max(-gp, gn)) :
                        b >= c ? Math.Max(0, gp) :
                        b <= -c ? Math.Max(0, -gn) : Math.Abs(b > 0 ? gp : gn);
                    maxViolation = Math.Max(maxViolation, violation);
                    if (violation == 0)
                    {
                        continue;
                    }
                    double h = qd[i];
                    double z = gp < h * b ? -gp / h : gn > h * b ? -gn / h : -b;
                    double delta = Math.Min(Math.Max(b + z, -c), c) - b;
                    if (delta == 0)
                    {
                        continue;
                    }
                    beta[i] += delta;
                    if (w != null)
                    {
                        float[] xi = x[i].values;
                        for (int j = 0; j < dim; j++)
                        {
                            w[j] += delta * xi[j];
                        }
                        w[dim] += delta;
                    }
                    else
                    {
                        if (krows[i] == null)
                        {
                            krows[i] = new float[l];
                            for (int j = 0; j < l; j++)
                            {
                                krows[i][j] = (float)kernel.Evaluate(x[i], x[j]);
                            }
                        }
                        for (int j = 0; j < l; j++)
                        {
                            q[j] += delta * (krows[i][j] + 1);
                        }
                    }
                }
                if (maxViolation < param.eps)
                {
                    break;
                }
            }
            List<FloatArrayVector> sv = new List<FloatArrayVector>();
            List<double> coef = new List<double>();
            double sum = 0;
            for (int i = 0; i < l; i++)
            {
                if (beta[i] != 0)
                {
                    sv.Add(x[i]);
                    coef.Add(beta[i]);
                    sum += beta[i];
                }
            }
            if (w != null)
            {
                Array.Resize(ref w, dim);
            }
            return new SvmModel
            {
                sv = sv.ToArray(),
                coef = coef.ToArray(),
                rho = -sum,
                kernelFunction = kernel,
                linearWeights = w
            };
        }

        private static double Dot(double[] w, FloatArrayVector x)
        {
            double sum = 0;
            float[] v = x.values;
            for (int i = 0; i < v.Length; i++)
            {
                sum += w[i] * v[i];
            }
            return sum;
        }

        public static double SvmPredict(SvmModel model, FloatArrayVector x)
        {
            if (model.linearWeights != null)
            {
                return Dot(model.linearWeights, x) - model.rho;
            }
            double sum = -model.rho;
            for (int i = 0; i < model.sv.Length; i++)
            {
                sum += model.coef[i] * model.kernelFunction.Evaluate(model.sv[i], x);
            }
            return sum;
        }
    }
}
