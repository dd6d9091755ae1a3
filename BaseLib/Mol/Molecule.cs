using System;
using System.Collections.Generic;
using System.Text;

namespace BaseLib.Mol
{
    /// <summary>
    /// An elemental composition (counts per element of <see cref="ChemElements.Elements"/>, may be
    /// negative) parsed from a formula such as "H3C2NO", "C(2) H(2) O" or "Cx6Nx4".
    /// </summary>
    public class Molecule
    {
        public const double massElectron = 0.00054857990946;
        public const double massProton = 1.00727646688;
        public const decimal massProtonM = 1.00727646688m;
        public const double massH = 1.00782503207;
        public const double massD = 2.0141017778;
        public const double massC = 12.0;
        public const double massN = 14.0030740048;
        public const double massO = 15.99491461956;
        public const double massP = 30.97376163;
        public const double massS = 31.972071;
        public const double massWater = 2 * massH + massO;
        public const double c13C12Diff = 1.0033548378;
        /// <summary>
        /// Abundances below this are dropped while an isotope distribution is built.
        /// </summary>
        private const double minAbundance = 1e-6;

        private readonly int[] counts;

        public double MonoIsotopicMass { get; }

        public Molecule(string formula) : this(Parse(formula))
        {
        }

        private Molecule(int[] counts)
        {
            this.counts = counts;
            double m = 0;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] != 0)
                {
                    m += counts[i] * ChemElements.Elements[i].MonoIsotopicMass;
                }
            }
            MonoIsotopicMass = m;
        }

        private static int[] Parse(string formula)
        {
            var c = new int[ChemElements.Elements.Length];
            ChemElements.ParseComposition(formula, (symbol, n) =>
            {
                if (!ChemElements.symbolToIndex.TryGetValue(symbol, out int ind))
                {
                    throw new FormatException("Unknown element " + symbol + " in " + formula);
                }
                c[ind] += n;
            });
            return c;
        }

        /// <summary>
        /// The same composition with every isotopic label replaced by its natural element.
        /// </summary>
        public Molecule NaturalVersion
        {
            get
            {
                var c = new int[counts.Length];
                for (int i = 0; i < counts.Length; i++)
                {
                    c[ChemElements.symbolToIndex[ChemElements.Elements[i].NaturalSymbol]] += counts[i];
                }
                return new Molecule(c);
            }
        }

        internal int GetCount(string symbol)
        {
            return counts[ChemElements.symbolToIndex[symbol]];
        }

        /// <summary>
        /// The formula in element order (H, C, N, O, ... by atomic number, labels after their element),
        /// as "H12C6O6", or with <paramref name="withSpaces"/> as "H(12) C(6) O(6)". Counts of 1 are
        /// written without number.
        /// </summary>
        public string GetEmpiricalFormula(bool withSpaces)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < counts.Length; i++)
            {
                int n = counts[i];
                if (n == 0)
                {
                    continue;
                }
                if (withSpaces && sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(ChemElements.Elements[i].Symbol);
                if (n != 1)
                {
                    sb.Append(withSpaces ? "(" + n + ")" : "" + n);
                }
            }
            return sb.ToString();
        }

        public static double CalcMonoMass(string formula)
        {
            return new Molecule(formula).MonoIsotopicMass;
        }

        public static Molecule Sum(Molecule a, Molecule b)
        {
            return Combine(a, b, (x, y) => x + y);
        }

        public static Molecule Subtract(Molecule a, Molecule b)
        {
            return Combine(a, b, (x, y) => x - y);
        }

        /// <summary>
        /// Element-wise maximum of the counts.
        /// </summary>
        public static Molecule Max(Molecule a, Molecule b)
        {
            return Combine(a, b, Math.Max);
        }

        /// <summary>
        /// Item1 holds what a has more than b, Item2 what b has more than a (both without negative counts).
        /// </summary>
        public static Tuple<Molecule, Molecule> GetDifferences(Molecule a, Molecule b)
        {
            return new Tuple<Molecule, Molecule>(Combine(a, b, (x, y) => Math.Max(x - y, 0)),
                Combine(a, b, (x, y) => Math.Max(y - x, 0)));
        }

        private static Molecule Combine(Molecule a, Molecule b, Func<int, int, int> f)
        {
            var c = new int[a.counts.Length];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = f(a.counts[i], b.counts[i]);
            }
            return new Molecule(c);
        }

        public static double ConvertToMz(double mass, int charge)
        {
            return (mass + charge * massProton) / Math.Abs(charge);
        }

        public static double ConvertToMass(double mz, int charge)
        {
            return mz * Math.Abs(charge) - charge * massProton;
        }

        /// <summary>
        /// The isotope distribution: [0] masses ascending, [1] abundances summing to about 1 (abundances
        /// below 1e-6 are dropped). Peaks closer than <paramref name="massPrecision"/> are merged into
        /// their weighted mean. Negative counts shift the masses by their monoisotopic masses.
        /// </summary>
        public double[][] GetIsotopeDistribution(double massPrecision)
        {
            double[][] result = {new[] {0.0}, new[] {1.0}};
            double shift = 0;
            for (int i = 0; i < counts.Length; i++)
            {
                int n = counts[i];
                if (n == 0)
                {
                    continue;
                }
                ChemElement e = ChemElements.Elements[i];
                if (n < 0 || e.IsotopeMasses.Length == 1)
                {
                    shift += n * e.MonoIsotopicMass;
                    continue;
                }
                double[][] p = {e.IsotopeMasses, e.IsotopeAbundances};
                // Binary powers of the element's distribution.
                while (true)
                {
                    if ((n & 1) == 1)
                    {
                        result = Convolute(result, p, massPrecision, minAbundance);
                    }
                    n >>= 1;
                    if (n == 0)
                    {
                        break;
                    }
                    p = Convolute(p, p, massPrecision, minAbundance);
                }
            }
            for (int i = 0; i < result[0].Length; i++)
            {
                result[0][i] += shift;
            }
            return result;
        }

        /// <summary>
        /// Profile spectrum [0] m/z, [1] intensity of the isotope pattern at the given charge: each
        /// isotope peak is a Gaussian of full width at half maximum m/z divided by
        /// <paramref name="resolution"/> and of height equal to its abundance.
        /// </summary>
        public double[][] GetIsotopeSpectrum(double resolution, int charge)
        {
            int z = Math.Abs(charge);
            double fwhm = ConvertToMz(MonoIsotopicMass, charge) / resolution;
            double[][] d = GetIsotopeDistribution(fwhm * z / 4);
            double sigma = fwhm / (2 * Math.Sqrt(2 * Math.Log(2)));
            double[] mz = new double[d[0].Length];
            for (int i = 0; i < mz.Length; i++)
            {
                mz[i] = ConvertToMz(d[0][i], charge);
            }
            double step = fwhm / 10;
            double min = mz[0] - 4 * fwhm;
            int n = (int) Math.Ceiling((mz[mz.Length - 1] + 4 * fwhm - min) / step) + 1;
            var x = new double[n];
            var y = new double[n];
            for (int j = 0; j < n; j++)
            {
                x[j] = min + j * step;
                for (int i = 0; i < mz.Length; i++)
                {
                    double u = (x[j] - mz[i]) / sigma;
                    if (u > -6 && u < 6)
                    {
                        y[j] += d[1][i] * Math.Exp(-0.5 * u * u);
                    }
                }
            }
            return new[] {x, y};
        }

        /// <summary>
        /// Convolution of two patterns ([0] masses, [1] weights): masses add and weights multiply; peaks
        /// closer than <paramref name="massPrecision"/> are merged and weights below
        /// <paramref name="minWeight"/> dropped.
        /// </summary>
        public static double[][] Convolute(double[][] pattern1, double[][] pattern2, double massPrecision,
            double minWeight = 0)
        {
            ConvoluteWithoutErrors(pattern1[0], pattern1[1], pattern2[0], pattern2[1], massPrecision, minWeight,
                out double[] masses, out double[] weights);
            return new[] {masses, weights};
        }

        /// <summary>
        /// Convolution of two patterns given as mass and weight arrays; see
        /// <see cref="Convolute(double[][], double[][], double, double)"/>. The result is sorted by mass;
        /// merged peaks get the weighted mean mass and the summed weight.
        /// </summary>
        public static void ConvoluteWithoutErrors(double[] masses1, double[] weights1, double[] masses2,
            double[] weights2, double massPrecision, double minWeight, out double[] masses, out double[] weights)
        {
            int n = masses1.Length * masses2.Length;
            var m = new double[n];
            var w = new double[n];
            int k = 0;
            for (int i = 0; i < masses1.Length; i++)
            {
                for (int j = 0; j < masses2.Length; j++)
                {
                    m[k] = masses1[i] + masses2[j];
                    w[k++] = weights1[i] * weights2[j];
                }
            }
            Array.Sort(m, w);
            var mm = new List<double>();
            var ww = new List<double>();
            for (int i = 0; i < n; i++)
            {
                int last = mm.Count - 1;
                if (last >= 0 && m[i] - mm[last] < massPrecision)
                {
                    double sw = ww[last] + w[i];
                    if (sw > 0)
                    {
                        mm[last] = (mm[last] * ww[last] + m[i] * w[i]) / sw;
                    }
                    ww[last] = sw;
                }
                else
                {
                    mm.Add(m[i]);
                    ww.Add(w[i]);
                }
            }
            var rm = new List<double>();
            var rw = new List<double>();
            for (int i = 0; i < mm.Count; i++)
            {
                if (ww[i] >= minWeight)
                {
                    rm.Add(mm[i]);
                    rw.Add(ww[i]);
                }
            }
            masses = rm.ToArray();
            weights = rw.ToArray();
        }
    }
}
