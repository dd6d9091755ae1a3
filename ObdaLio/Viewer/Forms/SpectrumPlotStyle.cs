/*
 * Three spectrum drawing styles: line, sticks, or lines with points.
 */
using System.Windows.Forms;
using ObdaLio.Viewer.Msms;

namespace ObdaLio.Viewer.Forms
{
	public enum SpectrumPlotStyle { Line, Sticks, LinesPoints }
}
