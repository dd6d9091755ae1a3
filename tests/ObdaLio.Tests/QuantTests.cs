/*
 * Checks that a two-curve fit splits a simulated mass shift into one part that depends on
 * retention time and another that depends on m/z.
 */
using System;
using System.Linq;
using BaseLib.Num;
using ObdaLio.Matching;
using Xunit;

namespace ObdaLio.Tests
{
    public class QuantTests
    {
        [Fact]
        public void RecalibrationFitRecoversMassShift()
        {
            var rand = new Random(1);
            int n = 200;
            double[] rt = new double[n], mz = new double[n], dm = new double[n];
            for (int i = 0; i < n; i++)
            {
                rt[i] = rand.NextDouble() * 120;
                mz[i] = 300 + rand.NextDouble() * 1200;
                // The shift is the sum of a term linear in rt and a term linear in m/z, so
                // piecewise-linear curves on both grids can reproduce it exactly.
                dm[i] = 3 + 0.02 * rt[i] - 0.004 * (mz[i] - 400);
            }
            double[] xGrid = {0, 30, 60, 90, 120}, yGrid = {300, 700, 1100, 1500};
            // 5 + 4 - 1 = 8 random starting values.
            double[] init = Enumerable.Range(0, xGrid.Length + yGrid.Length - 1).Select(i => rand.NextDouble()).ToArray();
            RecalibrationFit.SmoothCurves2D(rt, mz, dm, out double[] dmRt, out double[] dmMz, out LinearInterpolator rtCurve,
                out LinearInterpolator mzCurve, xGrid, yGrid, init);
            for (int i = 0; i < n; i++) Assert.Equal(dm[i], dmRt[i] + dmMz[i], 4);
            // At rt 60 and m/z 1100, m/z - 400 is 700, so the expected shift is 3 + 1.2 - 2.8 =
            // 1.4.
            Assert.Equal(3 + 0.02 * 60 - 0.004 * 700, rtCurve.Get(60) + mzCurve.Get(1100), 4);
            // The m/z curve must be zero at its first grid point, so the constant offset falls to
            // the rt curve.
            Assert.Equal(0, mzCurve.Get(300), 9);
        }
    }
}
