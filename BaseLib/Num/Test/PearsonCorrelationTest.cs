/*
 * Turns a correlation coefficient into a t statistic and a two-sided p-value. The p-value comes
 * from the regularized incomplete beta function, which combines a log-gamma prefactor with a
 * continued fraction evaluated by BetaCf.
 */
using System;

namespace BaseLib.Num.Test
{
    public static class PearsonCorrelationTest
    {
        /// <summary>
        /// Significance of a correlation coefficient r from n pairs: t = r sqrt(df / (1 - r^2)) with
        /// df = n - 2 degrees of freedom and the two-sided Student-t p-value.
        /// </summary>
        public static void Test(double r, int n, out double t, out double p, out double df)
        {
            df = n - 2;
            // Fewer than three pairs, or an undefined r, give NaN for both t and p.
            if (df <= 0 || double.IsNaN(r))
            {
                t = double.NaN;
                p = double.NaN;
                return;
            }
            // A perfect correlation gives an infinite t with the sign of r, and p = 0.
            if (Math.Abs(r) >= 1)
            {
                t = r > 0 ? double.PositiveInfinity : double.NegativeInfinity;
                p = 0;
                return;
            }
            t = r * Math.Sqrt(df / (1 - r * r));
            // Only t squared enters, so p is two-sided. For r = 0.5 and n = 6: df = 4, t ≈ 1.155,
            // x = 0.75 and p = I_0.75(2, 0.5) = 0.3125.
            p = IncompleteBeta(df / (df + t * t), 0.5 * df, 0.5);
        }

        /// <summary>The regularized incomplete beta function I_x(a, b).</summary>
        public static double IncompleteBeta(double x, double a, double b)
        {
            if (x <= 0)
            {
                return 0;
            }
            if (x >= 1)
            {
                return 1;
            }
            // The prefactor x^a (1-x)^b / B(a, b) is built in log space so that large a or b do
            // not overflow.
            double bt = Math.Exp(LnGamma(a + b) - LnGamma(a) - LnGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
            // The continued fraction converges fast below (a+1)/(a+b+2). Above that limit,
            // I_x(a,b) = 1 - I_(1-x)(b,a) is used instead, as for x = 0.75 in the example, where
            // the limit is 0.667.
            return x < (a + 1) / (a + b + 2) ? bt * BetaCf(x, a, b) / a : 1 - bt * BetaCf(1 - x, b, a) / b;
        }

        private static double BetaCf(double x, double a, double b)
        {
            const double fpmin = 1e-300;
            double qab = a + b, qap = a + 1, qam = a - 1;
            double c = 1;
            double d = 1 - qab * x / qap;
            d = Math.Abs(d) < fpmin ? fpmin : d;
            d = 1 / d;
            double h = d;
            // Each pass applies one even and one odd term. It stops once a step changes h by under
            // 1e-15 relatively, or after 10000 passes with the current h.
            for (int m = 1; m <= 10000; m++)
            {
                int m2 = 2 * m;
                double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
                d = 1 + aa * d;
                d = Math.Abs(d) < fpmin ? fpmin : d;
                c = 1 + aa / c;
                c = Math.Abs(c) < fpmin ? fpmin : c;
                d = 1 / d;
                h *= d * c;
                aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
                d = 1 + aa * d;
                d = Math.Abs(d) < fpmin ? fpmin : d;
                c = 1 + aa / c;
                c = Math.Abs(c) < fpmin ? fpmin : c;
                d = 1 / d;
                double del = d * c;
                h *= del;
                if (Math.Abs(del - 1) < 1e-15)
                {
                    break;
                }
            }
            return h;
        }

        private static readonly double[] lanczos =
        {
            57.1562356658629235, -59.5979603554754912, 14.1360979747417471, -0.491913816097620199,
            .339946499848118887e-4, .465236289270485756e-4, -.983744753048795646e-4, .158088703224912494e-3,
            -.210264441724104883e-3, .217439618115212643e-3, -.164318106536763890e-3, .844182239838527433e-4,
            -.261908384015814087e-4, .368991826595316234e-5
        };

        private static double LnGamma(double xx)
        {
            double x = xx, y = xx;
            double tmp = x + 5.24218750000000000;
            tmp = (x + 0.5) * Math.Log(tmp) - tmp;
            double ser = 0.999999999999997092;
            foreach (double c in lanczos)
            {
                ser += c / ++y;
            }
            return tmp + Math.Log(2.5066282746310005 * ser / x);
        }
    }
}
