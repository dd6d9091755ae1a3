/*
 * Wraps each training row in a FloatArrayVector for the solvers; the responses array is kept by
 * reference as given.
 */
using BaseLib.Num.Vector;

namespace NumPluginSvm.Svm
{
    /// <summary>Training rows x with their responses y.</summary>
    public class SvmProblem
    {
        public readonly FloatArrayVector[] x;
        public readonly float[] y;

        public SvmProblem(float[][] x, float[] y)
        {
            this.x = new FloatArrayVector[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                this.x[i] = new FloatArrayVector(x[i]);
            }
            this.y = y;
        }
    }
}
