/*
 * Callback taking parameters a, filling dyda, returning y and sig.
 */
namespace ObdaLio.Lfq
{
	public delegate void MrqminFunc2(int ind, double[] a, out double y, double[] dyda, int na, out double sig);
}
