/*
 * Three modes for the Lfq setting: None, Lfq and Hybrid.
 */
namespace ObdaLio.Lfq
{
	public enum LfqMode
	{
		None,
		Lfq,
		Hybrid
	}
}
