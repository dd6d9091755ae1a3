/*
 * Trains and applies epsilon support vector regression. SvmTrain picks the solver by kernel type:
 * a linear kernel goes to a primal Newton solver with a smoothed loss, for which Objective
 * supplies values and per-row loss derivatives, and every other kernel goes to dual coordinate
 * descent. Both produce an SvmModel whose coefficients times kernel values, minus rho, give the
 * prediction. The linear path also stores the weights, so SvmPredict evaluates it with one dot
 * product.
 */
using System;
using System.Collections.Generic;
using BaseLib.Num;
using BaseLib.Num.Vector;
using NumPluginBase.Kernel;

namespace NumPluginSvm.Svm
{
    /// <summary>
    /// Epsilon support vector regression: f minimizes 1/2 |w|^2 + C sum_i max(0, |y_i - f(x_i)| - p).
    /// </summary>
    public static class SvmMain
    {
        public static SvmModel SvmTrain(SvmProblem prob, SvmParameter param)
        {
            return param.kernelFunction is LinearKernelFunction ? TrainLinear(prob, param) : TrainKernel(prob, param);
        }

        /// <summary>
        /// Linear kernel, solved in the primal for w and the bias b by Newton's method on the loss
        /// smoothed quadratically over a width delta that shrinks towards zero.
        /// </summary>
        private static SvmModel TrainLinear(SvmProblem prob, SvmParameter param)
        {
            int l = prob.x.Length;
            int dim = l > 0 ? prob.x[0].Length : 0;
            // theta holds w in its first dim entries and the bias b in the last, hence n = dim +
            // 1.
            int n = dim + 1;
            double[] theta = new double[n];
            double[] deriv = new double[l];
            // delta starts at 1 and is divided by ten until it drops below 1e-7; each stage starts
            // from the previous theta and takes at most 50 Newton steps.
            for (double delta = 1; delta >= 1e-7; delta *= 0.1)
            {
                for (int iter = 0; iter < 50; iter++)
                {
                    double f = Objective(prob, param, theta, delta, deriv);
                    double[,] h = new double[n, n];
                    double[,] grad = new double[n, 1];
                    for (int j = 0; j < n; j++)
                    {
                        // The Hessian starts as the regulariser's identity on w; the bias, which
                        // the objective does not penalise, gets 1e-10 so that the matrix stays
                        // invertible when no row lies in the smoothing zone.
                        h[j, j] = j < dim ? 1 : 1e-10;
                        grad[j, 0] = j < dim ? theta[j] : 0;
                    }
                    for (int i = 0; i < l; i++)
                    {
                        float[] xi = prob.x[i].values;
                        // A magnitude strictly between 0 and 1 means the residual lies in the
                        // quadratic zone, where the loss has curvature c / delta; outside it the
                        // loss is linear or zero and adds nothing to the Hessian.
                        double a = Math.Abs(deriv[i]);
                        for (int j = 0; j < n; j++)
                        {
                            double xj = j < dim ? xi[j] : 1;
                            // Since the residual is y minus w.x plus b, the loss gradient per
                            // parameter is minus deriv times x_j, with x_j = 1 for the bias.
                            grad[j, 0] -= param.c * deriv[i] * xj;
                            if (a > 0 && a < 1)
                            {
                                // Only the lower triangle is filled here; the next loop mirrors it
                                // into the upper one.
                                for (int k = 0; k <= j; k++)
                                {
                                    h[j, k] += param.c / delta * xj * (k < dim ? xi[k] : 1);
                                }
                            }
                        }
                    }
                    for (int j = 0; j < n; j++)
                    {
                        for (int k = 0; k < j; k++)
                        {
                            h[k, j] = h[j, k];
                        }
                    }
                    // g keeps a copy of the gradient, because after Gaussj grad is used as the
                    // Newton step.
                    double[] g = new double[n];
                    for (int j = 0; j < n; j++)
                    {
                        g[j] = grad[j, 0];
                    }
                    NumUtils.Gaussj(h, n, grad, 1);
                    double slope = 0;
                    for (int j = 0; j < n; j++)
                    {
                        slope -= g[j] * grad[j, 0];
                    }
                    // slope is the directional derivative of f along the step; iteration stops
                    // once its magnitude is below 1e-12 times 1 + f.
                    if (-slope < 1e-12 * (1 + f))
                    {
                        break;
                    }
                    double[] trial = new double[n];
                    // Backtracking halves t until the sufficient-decrease test holds; if t falls
                    // to 1e-10 without success, theta stays as it was for this iteration.
                    for (double t = 1; t > 1e-10; t *= 0.5)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            trial[j] = theta[j] - t * grad[j, 0];
                        }
                        if (Objective(prob, param, trial, delta, null) <= f + 1e-4 * t * slope)
                        {
                            Array.Copy(trial, theta, n);
                            break;
                        }
                    }
                }
            }
            // Derivatives are recomputed at the final theta with the smallest width; rows with a
            // nonzero derivative, whose residual lies beyond the tube p, become support vectors
            // with coefficient c times that derivative.
            Objective(prob, param, theta, 1e-7, deriv);
            List<FloatArrayVector> sv = new List<FloatArrayVector>();
            List<double> coef = new List<double>();
            for (int i = 0; i < l; i++)
            {
                if (deriv[i] != 0)
                {
                    sv.Add(prob.x[i]);
                    coef.Add(param.c * deriv[i]);
                }
            }
            double[] w = new double[dim];
            Array.Copy(theta, w, dim);
            // rho is minus the bias, so the prediction w.x - rho equals w.x + b.
            return new SvmModel
            {
                sv = sv.ToArray(),
                coef = coef.ToArray(),
                rho = -theta[dim],
                kernelFunction = param.kernelFunction,
                linearWeights = w
            };
        }

        /// <summary>
        /// The smoothed objective at theta = (w, b); deriv (if given) receives the loss derivative
        /// with respect to f(x_i), in [-1, 1] (magnitude below 1 inside the smoothing zone).
        /// </summary>
        private static double Objective(SvmProblem prob, SvmParameter param, double[] theta, double delta, double[] deriv)
        {
            int dim = theta.Length - 1;
            double sum = 0;
            for (int j = 0; j < dim; j++)
            {
                sum += 0.5 * theta[j] * theta[j];
            }
            for (int i = 0; i < prob.x.Length; i++)
            {
                double r = prob.y[i] - Dot(theta, prob.x[i]) - theta[dim];
                double a = Math.Abs(r) - param.p;
                // With p = 0.1 and delta = 0.01, a residual of 0.105 gives a = 0.005 and loss
                // 0.005^2/0.02 = 0.00125, while a residual of 0.3 gives a = 0.2 and loss 0.195;
                // both pieces meet at a = delta with value delta/2 and slope 1.
                double loss = a <= 0 ? 0 : a < delta ? a * a / (2 * delta) : a - delta / 2;
                sum += param.c * loss;
                if (deriv != null)
                {
                    // Equals sign(r) times a slope that ramps from 0 at the tube edge to 1 at a =
                    // delta.
                    deriv[i] = a <= 0 ? 0 : Math.Sign(r) * Math.Min(a / delta, 1);
                }
            }
            return sum;
        }

        /// <summary>
        /// Other kernels, solved in the dual by coordinate descent: minimizes 1/2 b'Qb - y'b + p |b|_1
        /// with -C &lt;= b &lt;= C and Q(i, j) = k(x_i, x_j) + 1 (the constant carries the bias).
        /// </summary>
        private static SvmModel TrainKernel(SvmProblem prob, SvmParameter param)
        {
            int l = prob.x.Length;
            FloatArrayVector[] x = prob.x;
            IKernelFunction kernel = param.kernelFunction;
            double c = param.c;
            // q[i] tracks the sum over j of beta_j (k(x_i, x_j) + 1) and starts at 0 because every
            // beta starts at 0; qd is the diagonal of that matrix.
            double[] q = new double[l];
            double[] qd = new double[l];
            double[] beta = new double[l];
            int[] order = new int[l];
            for (int i = 0; i < l; i++)
            {
                qd[i] = kernel.Evaluate(x[i], x[i]) + 1;
                order[i] = i;
            }
            // Kernel rows are computed only for rows whose beta changes, and they are stored as
            // float.
            float[][] krows = new float[l][];
            // The fixed seed makes the visiting order, and so the model, repeatable.
            Random random = new Random(1);
            for (int epoch = 0; epoch < 1000; epoch++)
            {
                // The visiting order is shuffled afresh each epoch, Fisher-Yates style.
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
                    // g is the gradient of the quadratic part at i; gp and gn are the one-sided
                    // derivatives once p times |b| is added.
                    double g = q[i] - prob.y[i];
                    double gp = g + param.p, gn = g - param.p, b = beta[i];
                    // At b = 0 optimality needs gn <= 0 <= gp; at the upper bound only gp <= 0 is
                    // required, at the lower bound only gn >= 0, and inside the box the active
                    // one-sided derivative must be zero.
                    double violation = b == 0 ? Math.Max(0, Math.Max(-gp, gn)) :
                        b >= c ? Math.Max(0, gp) :
                        b <= -c ? Math.Max(0, -gn) : Math.Abs(b > 0 ? gp : gn);
                    maxViolation = Math.Max(maxViolation, violation);
                    double h = qd[i];
                    // Exact minimiser of h/2 z^2 + g z + p|b+z|: with h = 2, b = 0, g = -1 and p =
                    // 0.1, gp = -0.9 is below 0, so z = 0.45; the next line clips b + z into [-c,
                    // c].
                    double z = gp < h * b ? -gp / h : gn > h * b ? -gn / h : -b;
                    double delta = Math.Min(Math.Max(b + z, -c), c) - b;
                    if (violation == 0 || delta == 0)
                    {
                        continue;
                    }
                    beta[i] += delta;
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
                        // Keeps q consistent with the changed beta, including the bias constant 1.
                        q[j] += delta * (krows[i][j] + 1);
                    }
                }
                // The loop stops when every coordinate's violation in the epoch is below eps, or
                // after 1000 epochs.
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
            // Because Q carries the constant 1, the bias equals the sum of beta, so rho = -sum
            // gives f(x) = sum of beta k(x_i, x) + sum of beta.
            return new SvmModel { sv = sv.ToArray(), coef = coef.ToArray(), rho = -sum, kernelFunction = kernel };
        }

        /// <summary>
        /// Reads only as many weights as x has values, so w must be at least that long.
        /// </summary>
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
