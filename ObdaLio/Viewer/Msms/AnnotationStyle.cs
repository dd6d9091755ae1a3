/*
 * Three annotation levels: None, Regular and Expert.
 */
using System.Windows.Forms;

namespace ObdaLio.Viewer.Msms
{
	public enum AnnotationStyle
	{
		None, Regular, Expert
	}
}
