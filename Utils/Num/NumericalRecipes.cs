/*
 * Finds a root of a function with a known derivative inside a bracketing interval. It mixes Newton
 * steps with bisection so that each iterate stays inside a shrinking bracket. The caller supplies
 * a RtsaveFunc that returns the value and the derivative, and the method calls it at both ends and
 * then at each new estimate.
 */
using System;

namespace Utils.Num
{
    public static class NumericalRecipes
    {
        /// <summary>
        /// Root of func in [x1, x2] to accuracy xacc by Newton-Raphson safeguarded with bisection.
        /// Throws if the root is not bracketed or no convergence is reached.
        /// </summary>
        public static double Rtsafe(RtsaveFunc func, double x1, double x2, double xacc)
        {
            func(x1, out double fl, out double df);
            func(x2, out double fh, out df);
            // The same sign at both ends means there is no sign change, so the interval does not
            // bracket a root.
            if (fl > 0 && fh > 0 || fl < 0 && fh < 0)
            {
                throw new ArgumentException("Root must be bracketed in Rtsafe.");
            }
            if (fl == 0)
            {
                return x1;
            }
            if (fh == 0)
            {
                return x2;
            }
            double xl, xh;
            // Orient the bracket so that f(xl) < 0 and f(xh) > 0; the update at the end of the
            // loop keeps this.
            if (fl < 0)
            {
                xl = x1;
                xh = x2;
            }
            else
            {
                xh = x1;
                xl = x2;
            }
            double rts = 0.5 * (x1 + x2);
            double dxold = Math.Abs(x2 - x1);
            double dx = dxold;
            func(rts, out double f, out df);
            for (int j = 0; j < 100; j++)
            {
                // Bisect when the Newton step would leave [xl, xh] or would be larger than half
                // the step before last.
                if (((rts - xh) * df - f) * ((rts - xl) * df - f) > 0 || Math.Abs(2 * f) > Math.Abs(dxold * df))
                {
                    dxold = dx;
                    dx = 0.5 * (xh - xl);
                    rts = xl + dx;
                    if (xl == rts)
                    {
                        return rts;
                    }
                }
                else
                {
                    dxold = dx;
                    dx = f / df;
                    double temp = rts;
                    rts -= dx;
                    // An unchanged estimate means the step fell below the resolution of a double.
                    if (temp == rts)
                    {
                        return rts;
                    }
                }
                if (Math.Abs(dx) < xacc)
                {
                    return rts;
                }
                func(rts, out f, out df);
                if (f < 0)
                {
                    xl = rts;
                }
                else
                {
                    xh = rts;
                }
            }
            throw new ArithmeticException("Maximum number of iterations exceeded in Rtsafe.");
        }
    }
}
