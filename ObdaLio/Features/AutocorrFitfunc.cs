/*
 * Holds a piecewise-linear curve, built from data, read back from a binary stream or held
 * constant, and evaluates it at a point; Write and the reader constructor share the interpolator's
 * binary layout.
 */
using System.IO;
using BaseLib.Num;

namespace ObdaLio.Features
{
	public class AutocorrFitfunc
	{
        #region Variables. 

        private readonly LinearInterpolator li;

        #endregion

        #region Construction. 

        public AutocorrFitfunc(BinaryReader reader)
        {
            this.li = new LinearInterpolator(reader);
        }

        public void Write(BinaryWriter writer)
        {
            this.li.Write(writer);
        }

		/// <summary>
		/// Knot i gets 1 plus the sum of z[k]² for every k ≥ i: z = {1, 2, 3} gives {15, 14, 10}.
		/// </summary>
		public AutocorrFitfunc(double[] x, System.Collections.Generic.IList<double> z)
		{
            int n = x.Length;
            double[] np2sum = new double[n];
            np2sum[n - 1] = 1 + z[n - 1] * z[n - 1];
            for (int i = n - 2; i >= 0; i--)
                np2sum[i] = np2sum[i + 1] + z[i] * z[i];
            this.li = new LinearInterpolator(x, np2sum);
            li.FlattenEnds();
		}

        public AutocorrFitfunc(double constant)
        {
            this.li = new LinearInterpolator(
                new double[] { 0, 1.0 }, new double[] { constant, constant } );
        }

		#endregion

		#region Methods. 

		public double Interpolate(double d)
		{
			return li.Get(d);
		}
		#endregion
	}
}
