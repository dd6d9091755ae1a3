using System;
using System.Collections.Generic;
using BaseLib.Num.Vector;
using NumPluginBase.Kernel;

namespace NumPluginSvm.Svm
{
    public static class SvmMain
    {
        private const double tau = 1e-12;

        /// <summary>
        /// Epsilon support vector regression solved by SMO with second-order working set
        /// selection: minimizes 1/2 a'Qa + p'a over the 2l variables (alpha+, alpha-), 0 &lt;= a &lt;= C.
        /// </summary>
        public static SvmModel SvmTrain(SvmProblem prob, SvmParameter param)
        {
            int l = prob.x.Length;
            int l2 = 2 * l;
            double c = param.c;
            IKernelFunction kernel = param.kernelFunction;
            FloatArrayVector[] x = prob.x;
            float[][] krows = new float[l][];
            float[] GetK(int i)
            {
                if (krows[i] == null)
                {
                    krows[i] = new float[l];
                    for (int j = 0; j < l; j++)
                    {
                        krows[i][j] = (float)kernel.Evaluate(x[i], x[j]);
                    }
                }
                return krows[i];
            }
            sbyte[] y = new sbyte[l2];
            double[] alpha = new double[l2];
            double[] g = new double[l2];
            double[] qd = new double[l2];
            for (int i = 0; i < l; i++)
            {
                y[i] = 1;
                y[i + l] = -1;
                g[i] = param.p - prob.y[i];
                g[i + l] = param.p + prob.y[i];
                qd[i] = qd[i + l] = kernel.Evaluate(x[i], x[i]);
            }
            double Q(int i, float[] ki, int j) => y[i] * y[j] * ki[j % l];
            int maxIter = Math.Max(10000000, 100 * l);
            for (int iter = 0; iter < maxIter && l > 0; iter++)
            {
                double gmax = double.NegativeInfinity;
                int wi = -1;
                for (int t = 0; t < l2; t++)
                {
                    if (y[t] == 1 ? alpha[t] < c : alpha[t] > 0)
                    {
                        double v = -y[t] * g[t];
                        if (v >= gmax)
                        {
                            gmax = v;
                            wi = t;
                        }
                    }
                }
                if (wi < 0)
                {
                    break;
                }
                float[] ki = GetK(wi % l);
                double gmax2 = double.NegativeInfinity;
                double objMin = double.PositiveInfinity;
                int wj = -1;
                for (int t = 0; t < l2; t++)
                {
                    if (y[t] == 1 ? alpha[t] > 0 : alpha[t] < c)
                    {
                        double v = y[t] * g[t];
                        gmax2 = Math.Max(gmax2, v);
                        double gradDiff = gmax + v;
                        if (gradDiff > 0)
                        {
                            double quad = qd[wi] + qd[t] - 2 * ki[t % l];
                            double obj = -gradDiff * gradDiff / (quad > 0 ? quad : tau);
                            if (obj <= objMin)
                            {
                                objMin = obj;
                                wj = t;
                            }
                        }
                    }
                }
                if (gmax + gmax2 < param.eps || wj < 0)
                {
                    break;
                }
                float[] kj = GetK(wj % l);
                double oldI = alpha[wi], oldJ = alpha[wj];
                double qij = Q(wi, ki, wj);
                if (y[wi] != y[wj])
                {
                    double quad = qd[wi] + qd[wj] + 2 * qij;
                    double delta = (-g[wi] - g[wj]) / (quad > 0 ? quad : tau);
                    double diff = alpha[wi] - alpha[wj];
                    alpha[wi] += delta;
                    alpha[wj] += delta;
                    if (diff > 0 && alpha[wj] < 0)
                    {
                        alpha[wj] = 0;
                        alpha[wi] = diff;
                    }
                    else if (diff <= 0 && alpha[wi] < 0)
                    {
                        alpha[wi] = 0;
                        alpha[wj] = -diff;
                    }
                    if (diff > 0 && alpha[wi] > c)
                    {
                        alpha[wi] = c;
                        alpha[wj] = c - diff;
                    }
                    else if (diff <= 0 && alpha[wj] > c)
                    {
                        alpha[wj] = c;
                        alpha[wi] = c + diff;
                    }
                }
                else
                {
                    double quad = qd[wi] + qd[wj] - 2 * qij;
                    double delta = (g[wi] - g[wj]) / (quad > 0 ? quad : tau);
                    double sum = alpha[wi] + alpha[wj];
                    alpha[wi] -= delta;
                    alpha[wj] += delta;
                    if (sum > c && alpha[wi] > c)
                    {
                        alpha[wi] = c;
                        alpha[wj] = sum - c;
                    }
                    else if (sum <= c && alpha[wj] < 0)
                    {
                        alpha[wj] = 0;
                        alpha[wi] = sum;
                    }
                    if (sum > c && alpha[wj] > c)
                    {
                        alpha[wj] = c;
                        alpha[wi] = sum - c;
                    }
                    else if (sum <= c && alpha[wi] < 0)
                    {
                        alpha[wi] = 0;
                        alpha[wj] = sum;
                    }
                }
                double dai = alpha[wi] - oldI, daj = alpha[wj] - oldJ;
                for (int t = 0; t < l2; t++)
                {
                    g[t] += Q(wi, ki, t) * dai + Q(wj, kj, t) * daj;
                }
            }
            return new SvmModel
            {
                rho = CalcRho(y, g, alpha, c),
                kernelFunction = kernel,
                sv = Support(x, alpha, l, out double[] coef),
                coef = coef
            };
        }

        private static double CalcRho(IList<sbyte> y, IList<double> g, IList<double> alpha, double c)
        {
            double ub = double.PositiveInfinity, lb = double.NegativeInfinity, sumFree = 0;
            int nFree = 0;
            for (int i = 0; i < y.Count; i++)
            {
                double yg = y[i] * g[i];
                if (alpha[i] >= c)
                {
                    if (y[i] == -1) ub = Math.Min(ub, yg);
                    else lb = Math.Max(lb, yg);
                }
                else if (alpha[i] <= 0)
                {
                    if (y[i] == 1) ub = Math.Min(ub, yg);
                    else lb = Math.Max(lb, yg);
                }
                else
                {
                    nFree++;
                    sumFree += yg;
                }
            }
            return nFree > 0 ? sumFree / nFree : (ub + lb) / 2;
        }

        private static FloatArrayVector[] Support(FloatArrayVector[] x, IList<double> alpha, int l, out double[] coef)
        {
            List<FloatArrayVector> sv = new List<FloatArrayVector>();
            List<double> cf = new List<double>();
            for (int i = 0; i < l; i++)
            {
                double a = alpha[i] - alpha[i + l];
                if (a != 0)
                {
                    sv.Add(x[i]);
                    cf.Add(a);
                }
            }
            coef = cf.ToArray();
            return sv.ToArray();
        }

        public static double SvmPredict(SvmModel model, FloatArrayVector x)
        {
            double sum = -model.rho;
            for (int i = 0; i < model.sv.Length; i++)
            {
                sum += model.coef[i] * model.kernelFunction.Evaluate(model.sv[i], x);
            }
            return sum;
        }
    }
}
