/*
 * Tests numeric routines: interpolators and splines with binary round trips, nonlinear and linear
 * fits, a Pearson significance test, isotope-pattern alignment, epsilon-SVR training, a
 * two-dimensional error estimate and average-linkage clustering. RoundTrip is the shared helper.
 * It writes an object into a memory stream, rewinds it and hands a reader to a constructor, so a
 * type passes only when its reader restores what its writer produced. Every test uses fixed data
 * or a seeded generator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Num;
using BaseLib.Num.Test;
using BaseLib.Num.Vector;
using NumPluginBase.Kernel;
using NumPluginSvm.Svm;
using Utils.Num;
using Utils.Num.Clust;
using Xunit;

namespace BaseLib.Tests
{
    public class NumTests
    {
        private static T RoundTrip<T>(Action<BinaryWriter> write, Func<BinaryReader, T> read)
        {
            MemoryStream stream = new MemoryStream();
            write(new BinaryWriter(stream));
            // Rewinding is required; without it the reader would start at the end of the written
            // bytes.
            stream.Position = 0;
            return read(new BinaryReader(stream));
        }

        [Fact]
        public void LinearInterpolatorExtrapolatesFlattensAndRoundTrips()
        {
            // Knots (0,0), (1,2), (3,3) give slope 2 on the first segment and 0.5 on the second.
            // So Get(0.5) = 1, Get(2) = 2 + 0.5 × 1 = 2.5, and the first slope is extended to the
            // left, giving -2 at -1.
            var li = new LinearInterpolator(new[] { 0.0, 1, 3 }, new[] { 0.0, 2, 3 });
            Assert.Equal(1.0, li.Get(0.5), 12);
            Assert.Equal(2.5, li.Get(2), 12);
            Assert.Equal(-2.0, li.Get(-1), 12);
            double slope = 0;
            // The ref overload also reports the local slope, 0.5 on the segment that contains 2.
            Assert.Equal(2.5, li.Get(2, ref slope), 12);
            Assert.Equal(0.5, slope, 12);
            // dyda gives the weight of each knot's y value at x = 2, which lies halfway between
            // knots 1 and 3, hence 0, 0.5, 0.5.
            li.Get(2, out double[] dyda);
            Assert.Equal(new[] { 0, 0.5, 0.5 }, dyda);
            // After FlattenEnds, values outside the knot range are held at the end values 0 and 3,
            // and this survives the round trip.
            li.FlattenEnds();
            LinearInterpolator read = RoundTrip(li.Write, r => new LinearInterpolator(r));
            Assert.Equal(0.0, read.Get(-1), 12);
            Assert.Equal(3.0, read.Get(10), 12);
            Assert.Equal(2.5, read.Get(2), 12);
            // A single-value interpolator is constant everywhere.
            Assert.Equal(7.0, new LinearInterpolator(7.0).Get(-100));
        }

        [Fact]
        public void CubicSplineInterpolatesAndRoundTrips()
        {
            double[] x = new double[21];
            double[] y = new double[21];
            for (int i = 0; i < x.Length; i++)
            {
                // 21 samples of sin on [0, π], spaced π/20 apart.
                x[i] = i * Math.PI / 20;
                y[i] = Math.Sin(x[i]);
            }
            // The last two arguments, 1 and -1, equal the slopes of sin at 0 and π.
            var spline = new CubicSpline(x, y, 1, -1);
            spline.CalcSpline();
            for (double t = 0.05; t < Math.PI; t += 0.3)
            {
                // Eleven points, 0.05, 0.35 up to 3.05, must match sin within 1e-5.
                Assert.True(Math.Abs(Math.Sin(t) - spline.Interpolate(t)) < 1e-5);
            }
            CubicSpline read = RoundTrip(spline.Write, r => new CubicSpline(r));
            Assert.Equal(21, read.Length);
            Assert.Equal(spline.Interpolate(1.234), read.Interpolate(1.234), 14);
            // A spline of length 0 also survives the round trip.
            CubicSpline empty = RoundTrip(new CubicSpline(0).Write, r => new CubicSpline(r));
            Assert.Equal(0, empty.Length);
            // An empty spline gives no correction, and a constant spline of 2 gives 2e-6, so the
            // spline value is scaled by 1e-6.
            Assert.Equal(0.0, NumUtil.RelativeCorrectionSpline(500, new[] { empty }, 0, true));
            Assert.Equal(2e-6, NumUtil.RelativeCorrectionSpline(500, new[] { new CubicSpline(2.0) }, 0, true), 15);
        }

        [Fact]
        public void FitNonlinRecoversParametersWithinBounds()
        {
            double[] x = new double[30];
            double[] y = new double[30];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = i * 0.2;
                // The data follow y = 3·e^(-0.7x) + 0.5 exactly for x from 0 to 5.8, so a correct
                // fit reaches almost zero chi-square.
                y[i] = 3 * Math.Exp(-0.7 * x[i]) + 0.5;
            }
            Func<double, double[], double> f = (x1, a) => a[0] * Math.Exp(-a[1] * x1) + a[2];
            double[] par = { 1, 0.1, 0 };
            // par is refined in place from the start 1, 0.1, 0. The two nulls before chisq are the
            // lower and upper bounds that the second call supplies.
            NumUtils.FitNonlin(x, y, null, par, null, null, out double chisq, f, 1e-12, 2);
            Assert.Equal(3, par[0], 4);
            Assert.Equal(0.7, par[1], 4);
            Assert.Equal(0.5, par[2], 4);
            Assert.True(chisq < 1e-8);
            double[] bounded = { 1, 0.1, 0 };
            // The offset is capped at 0.2, below its true 0.5, so the fit ends on that bound.
            NumUtils.FitNonlin(x, y, null, bounded, new[] { 0.0, 0, 0 }, new[] { 10.0, 10, 0.2 }, out chisq, f, 1e-12, 1);
            Assert.Equal(0.2, bounded[2], 10);
        }

        [Fact]
        public void LinearSolveAndLinFitRecoverCoefficients()
        {
            double[,] a = { { 2, 1, -1 }, { -3, -1, 2 }, { -2, 1, 2 } };
            // The solution is (2, 3, -1). Check the first row: 2·2 + 3 - (-1) = 8.
            double[] solution = NumUtil.SolveLinearEquation(a, new double[] { 8, -11, -3 });
            Assert.Equal(2, solution[0], 10);
            Assert.Equal(3, solution[1], 10);
            Assert.Equal(-1, solution[2], 10);
            double[] x = { -2, -1, 0, 1, 2, 3 };
            double[] y = Array.ConvertAll(x, v => 1 - 2 * v + 0.5 * v * v);
            double[] coef = new double[3];
            // The callback fills the basis values 1, v and v² for each x, so LinFit2 returns the
            // coefficients of the quadratic.
            NumUtils.LinFit2(x, y, coef, (v, b) =>
            {
                b[0] = 1;
                b[1] = v;
                b[2] = v * v;
            });
            // Rounding to 10 places lets the exact array comparison absorb floating error.
            Assert.Equal(new[] { 1, -2, 0.5 }, Array.ConvertAll(coef, c => Math.Round(c, 10)));
        }

        [Fact]
        public void PearsonTestGivesStudentTPValue()
        {
            // For r = 0.5 and n = 20, df = n - 2 = 18 and t = r·√(df/(1 - r²)) = 0.5·√24 ≈ 2.449,
            // which gives a two-sided p of about 0.0248.
            PearsonCorrelationTest.Test(0.5, 20, out double t, out double p, out double df);
            Assert.Equal(18, df);
            Assert.Equal(2.4494897, t, 6);
            Assert.Equal(0.0247696, p, 6);
            PearsonCorrelationTest.Test(0.3, 50, out t, out p, out df);
            // For r = 0.3 and n = 50, t = 0.3·√(48/0.91) ≈ 2.179 with 48 degrees of freedom, so p
            // ≈ 0.0343.
            Assert.Equal(0.0342862, p, 6);
        }

        [Fact]
        public void IsotopePatternFitFindsStartOffset()
        {
            double[] theory = { 0.1, 0.4, 0.3, 0.2 };
            // Fit returns the offset at which the observed pattern best matches the theoretical
            // one; here the observed values equal the theory shifted by one.
            Assert.Equal(1, theory.Fit(new[] { 0.4, 0.3, 0.2 }, out double score));
            Assert.True(score > 0.95);
            // Here the observed pattern has an extra leading peak, so it starts one position
            // before the theory, giving -1.
            Assert.Equal(-1, NumUtils.Fit(new[] { 0.5, 0.3, 0.15 }, new[] { 0.05, 0.5, 0.3, 0.15 }, out score));
        }

        [Fact]
        public void SvrFitsLinearFunction()
        {
            var rnd = new Random2(7);
            float[][] x = new float[200][];
            float[] y = new float[200];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = new[] { (float)rnd.NextDouble() * 4, (float)rnd.NextDouble() * 4 };
                // The targets lie exactly on the plane y = 2a - b + 0.5.
                y[i] = 2 * x[i][0] - x[i][1] + 0.5f;
            }
            // The large c penalises points outside the tube heavily, so the linear model stays
            // close to the plane.
            var param = new SvmParameter { svmType = SvmType.EPSILON_SVR, kernelFunction = new LinearKernelFunction(), c = 100 };
            SvmModel model = SvmMain.SvmTrain(new SvmProblem(x, y), param);
            // Within the epsilon tube (0.1) of the true function.
            Assert.InRange(SvmMain.SvmPredict(model, new FloatArrayVector(new[] { 2f, 2f })), 2.4, 2.6);
            Assert.InRange(SvmMain.SvmPredict(model, new FloatArrayVector(new[] { 3f, 1f })), 5.4, 5.6);
            Assert.InRange(SvmMain.SvmPredict(model, new FloatArrayVector(new[] { 1f, 3f })), -0.6, -0.4);
        }

        [Fact]
        public void BayesianInversionGivesLowPepWhereNoTargetScoresHigher()
        {
            // Targets of length 12 reach score 200, those of length 7 only 110; decoys score below 30.
            var x = new List<double>();
            var y = new List<double>();
            var correct = new List<bool>();
            for (int i = 0; i < 100; i++)
            {
                x.Add(2 * i);
                y.Add(12);
                correct.Add(true);
                x.Add(1.1 * i);
                y.Add(7);
                correct.Add(true);
                x.Add(0.3 * i);
                y.Add(i % 2 == 0 ? 7 : 12);
                correct.Add(false);
            }
            var bi = new BayesianInversion2D(x, y, correct, 1);
            // At length 7, a score of 108.9 equals the best target there (1.1 × 99) and lies far
            // above every decoy, so the estimate is near zero. Near score 5, decoys at length 7
            // lie every 0.6 and targets every 1.1, so decoys dominate.
            Assert.InRange(bi.GetValue(108.9, 7), 0, 0.01);
            Assert.InRange(bi.GetValue(5, 7), 0.3, 1);
        }

        [Fact]
        public void AverageLinkageRefersToEarlierNodesByNegativeIndex()
        {
            // Only entries [i,j] with i > j are filled. Items 0–1 are 1 apart, items 2–3 are 2
            // apart, and the cross pairs are 10 or 11 apart.
            float[,] dist = new float[4, 4];
            dist[1, 0] = 1;
            dist[2, 0] = 10;
            dist[2, 1] = 10;
            dist[3, 0] = 11;
            dist[3, 1] = 11;
            dist[3, 2] = 2;
            ClusterNode[] nodes = new HierarchicalClustering().TreeCluster(dist, Linkage.Average, false, false, 2);
            // Merges come in order of distance, and non-negative left/right values are original
            // items.
            Assert.Equal(new[] { 0, 1 }, new[] { Math.Min(nodes[0].left, nodes[0].right), Math.Max(nodes[0].left, nodes[0].right) });
            Assert.Equal(new[] { 2, 3 }, new[] { Math.Min(nodes[1].left, nodes[1].right), Math.Max(nodes[1].left, nodes[1].right) });
            // The last node joins the two earlier nodes, shown as -1 and -2. Its distance is the
            // mean of the four cross distances, (10 + 10 + 11 + 11) / 4 = 10.5.
            Assert.Equal(new[] { -2, -1 }, new[] { Math.Min(nodes[2].left, nodes[2].right), Math.Max(nodes[2].left, nodes[2].right) });
            Assert.Equal(10.5, nodes[2].distance, 6);
        }
    }
}
