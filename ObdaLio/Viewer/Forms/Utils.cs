/*
 * Declares viewer event delegates and enums for mouse mode, peak colouring, peak display, MS/MS
 * site choice and data style. ShowMsmsFromSite sits in ObdaLio.Viewer; the rest sit in
 * ObdaLio.Viewer.Forms.
 */
using System;
using System.Windows.Forms;

namespace ObdaLio.Viewer.Forms
{
	public delegate void InvalidateDependantsHandler(object source, EventArgs e);

	public enum ZoomablePlaneMouseMode
	{
		Zoom,
		Move,
		Select,
		DefineWindow,
		None
	}

	public enum PeakColorMode
	{
		ByIsotopeCluster,
		ByMultiplet,
		ByCharge,
		ByChargePair,
		ByPeak,
		ByAifParent
	}

	public enum ShowPeakMode
	{
		None,
		All,
		Multiplet,
		ChargePair,
		Isotope
	}
}

namespace ObdaLio.Viewer
{
	public enum ShowMsmsFromSite
	{
		None,
		BestIdentified,
		BestLocalized
	}
}

namespace ObdaLio.Viewer.Forms
{
	public enum DataStyle
	{
		All,
		Raw,
		Filtered,
		Predicted,
		Aif
	}

	/// <summary>
	/// Carries the i and j index ranges plus a flag saying whether they are relative to the visible
	/// axis.
	/// </summary>
	public delegate void ViewZoom2DChangeHandler(object source, int imin, int imax, int jmin, int jmax, bool relativeToVisibleAxis);
}
